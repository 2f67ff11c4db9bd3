using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Capability provider that bridges static pages into the agent. For every registered
/// static page whose model type is NOT currently live on the presentation surface —
/// i.e. a lazily-mounted page the agent is about to open — it contributes that page
/// MODEL type's static task capabilities (read-only plus route-handle actions, carrying
/// the target route in <see cref="BrinoRexAgentCapabilityActivation"/>).
///
/// Two-phase lifecycle: this provider contributes a page's templates only when that page
/// is NOT live, so as soon as the user opens an agent-opened page its descriptors drop
/// automatically. They therefore never duplicate the bound descriptors that the page's
/// ReflectionCapabilityProvider contributes while it is live. The model type is the
/// stable identity — it survives the agent's replacement presentation instance.
/// </summary>
public sealed class StaticPageCapabilityProvider : IBrinoRexAgentCapabilityProvider
{
    private readonly ISxAgentPageCatalog _catalog;
    private readonly ISxPresentationModelSurface _liveSurface;

    // The template list for a (model type, route) is a pure, fixed reflection of the
    // model and its route, so it is built once per pair and reused on every registry read.
    private static readonly ConcurrentDictionary<(Type ModelType, string Route),
            IReadOnlyList<BrinoRexAgentCapabilityDescriptor>> TemplateCache =
        new();

    public StaticPageCapabilityProvider(
        ISxAgentPageCatalog catalog,
        ISxPresentationModelSurface liveSurface)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _liveSurface = liveSurface ?? throw new ArgumentNullException(nameof(liveSurface));
    }

    public IReadOnlyList<BrinoRexAgentCapabilityDescriptor> GetCapabilities()
    {
        var registrations = _catalog.GetPageRegistrations();
        if (registrations.Count == 0) return Array.Empty<BrinoRexAgentCapabilityDescriptor>();

        // Snapshot of model types that are currently mounted and reporting on the surface.
        var liveModels = _liveSurface.Current();
        var capabilities = new List<BrinoRexAgentCapabilityDescriptor>();

        foreach (var registration in registrations)
        {
            var modelType = registration.ModelType;
            var route = registration.GetEffectiveRoute();
            // Pages without an effective route are skipped, since their templates would carry no
            // route to open.
            if (route is null || route.Length == 0) continue;

            // Page is mounted and reporting → its bound methods come through the page's
            // ReflectionCapabilityProvider. Excluding its static templates too avoids
            // duplicate, less-precise (already-open) descriptors.
            if (IsLive(liveModels, modelType)) continue;

            // Templates are cached per route, so one model type registered under two routes yields
            // two sets.
            capabilities.AddRange(TemplatesFor(modelType, route));
        }
        return capabilities;
    }

    private static bool IsLive(IReadOnlyList<SxPresentationModel> live, Type modelType)
    {
        for (var i = 0; i < live.Count; i++)
            if (modelType.IsInstanceOfType(live[i])) return true;
        return false;
    }

    /// <summary>
    /// The read-only <c>read-*</c> queries plus route-handle <c>open-*</c> actions for
    /// one static page. Cached per (model type, route) — pure, see TemplateCache.
    /// </summary>
    private static IReadOnlyList<BrinoRexAgentCapabilityDescriptor> TemplatesFor(Type modelType, string route) =>
        TemplateCache.GetOrAdd((modelType, route), static key =>
        {
            // Inactive with a required route and model type, so the agent must navigate before
            // these can run.
            var activation = new BrinoRexAgentCapabilityActivation(
                AlwaysAvailable: false,
                RequiresRoute: key.Route,
                OwnerType: key.ModelType);
            var all = new ReflectionCapabilityProvider(key.ModelType, activation)
                .GetCapabilities();

            var kept = new List<BrinoRexAgentCapabilityDescriptor>(all.Count);
            foreach (var descriptor in all)
            {
                switch (descriptor.Kind)
                {
                    case BrinoRexAgentCapabilityKind.Query:
                    case BrinoRexAgentCapabilityKind.Action:
                        // Read-only queries plus route-handle actions (e.g. open-*) are
                        // safe to surface for an unopened page: their required route makes
                        // the agent open the page before calling them. Other kinds stay
                        // excluded until the page is mounted.
                        kept.Add(descriptor);
                        break;
                }
            }
            // The cached list is shared across all providers and calls, so it must never be
            // mutated by callers.
            return (IReadOnlyList<BrinoRexAgentCapabilityDescriptor>)kept;
        });
}

/*
 * Keeps an ordered, lock-guarded list of page registrations, each pairing a model type with an
 * optional normalized route override. Add appends a new type or updates the override of an
 * existing one in place, and Remove deletes it. Readers get array snapshots, so they can enumerate
 * without holding the lock.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// One agent-routable page: a presentation-model type paired with an optional route template.
/// <see cref="RouteOverride"/>, when set, takes precedence over the type's <see cref="SxAgentRouteAttribute.Route"/>.
/// </summary>
public sealed record SxAgentPageRegistration(Type ModelType, string? RouteOverride = null)
{
    public string? GetEffectiveRoute()
    {
        // An explicit override wins; otherwise only an attribute declared directly on the type is
        // read, not one inherited from a base.
        var overrideRoute = RouteOverride ?? ModelType.GetCustomAttributes(typeof(SxAgentRouteAttribute), inherit: false)
            .OfType<SxAgentRouteAttribute>()
            .FirstOrDefault()?.Route;
        return SxAgentNavigablePageCatalog.NormalizeRoute(overrideRoute);
    }
}

/// <summary>
/// A mutable <see cref="ISxAgentPageCatalog"/> set of page registrations. <c>Add</c> registers a type or replaces its
/// route override; <c>Remove</c> drops it.
/// </summary>
public sealed class SxAgentPageCatalog : ISxAgentPageCatalog, ISxAgentPageRegistrationCatalog
{
    private readonly object _gate = new();
    /// <summary>
    /// Insertion order is preserved, and every read and write happens under _gate.
    /// </summary>
    private readonly List<SxAgentPageRegistration> _pageRegistrations = [];

    public IReadOnlyList<Type> PageModels
    {
        get
        {
            lock (_gate)
            {
                return _pageRegistrations.Select(registration => registration.ModelType).ToArray();
            }
        }
    }

    public IReadOnlyList<SxAgentPageRegistration> PageRegistrations
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy, so later Add or Remove calls do not affect what a caller is
                // enumerating.
                return [.. _pageRegistrations];
            }
        }
    }

    public void Add(Type modelType, string? routeOverride = null)
    {
        ArgumentNullException.ThrowIfNull(modelType);
        var normalizedOverride = SxAgentNavigablePageCatalog.NormalizeRoute(routeOverride);

        lock (_gate)
        {
            // At most one registration exists per type, so re-adding a type never creates
            // duplicates or changes its position.
            var existingIndex = _pageRegistrations.FindIndex(registration => registration.ModelType == modelType);
            if (existingIndex >= 0)
            {
                // A null or empty normalized override leaves the existing override unchanged, so
                // it can be replaced but not cleared through Add.
                if (normalizedOverride is { Length: > 0 })
                    _pageRegistrations[existingIndex] = _pageRegistrations[existingIndex] with { RouteOverride = normalizedOverride };
                return;
            }

            _pageRegistrations.Add(new SxAgentPageRegistration(modelType, normalizedOverride));
        }
    }

    public void Remove(Type modelType)
    {
        ArgumentNullException.ThrowIfNull(modelType);
        lock (_gate)
        {
            // Removing a type that was never registered does nothing.
            _pageRegistrations.RemoveAll(registration => registration.ModelType == modelType);
        }
    }
}

using System.Collections.Concurrent;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Projects every <see cref="SxPresentationModel"/> currently mounted on the foreground
/// <see cref="ISxPresentationModelSurface"/> into <see cref="BrinoRexAgentCapabilityDescriptor"/>
/// actions and state and publishes them via <see cref="IBrinoRexAgentCapabilityProvider"/>.
///
/// <para>
/// <see cref="ReflectionCapabilityProvider"/> hands back unbound descriptors (Owner = null) because
/// it presents the "contract" for a capability class rather than any concrete instance. This
/// provider snapshots a template per model type via <see cref="ReflectionCapabilityProvider"/>,
/// then wraps each template with a per-instance invoke that re-checks the live
/// <see cref="SxPresentationModel"/> at invoke time — a model owned by another run scope or one that
/// has been disposed rejects with an error result instead of running a stale capability.
/// </para>
/// </summary>
public sealed class PresentationModelCapabilityProvider : IBrinoRexAgentCapabilityProvider
{
    /// <summary>
    /// Templates depend only on the model type, so they are shared by every instance and every
    /// provider.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, IReadOnlyList<BrinoRexAgentCapabilityDescriptor>> TemplateCache = new();

    private readonly ISxPresentationModelSurface _surface;
    private readonly IServiceProvider? _ownerScope;

    /// <param name="surface">Surface the provider projects from.</param>
    /// <param name="ownerScope">Scope this provider is bound to (usually the app's root service
    /// provider). Models and tools owned by a different scope are excluded from the capabilities
    /// and reject invocation. Pass <see langword="null"/> to disable scope filtering.</param>
    public PresentationModelCapabilityProvider(ISxPresentationModelSurface surface, IServiceProvider? ownerScope = null)
    {
        _surface = surface ?? throw new ArgumentNullException(nameof(surface));
        _ownerScope = ownerScope;
    }

    public IReadOnlyList<BrinoRexAgentCapabilityDescriptor> GetCapabilities()
    {
        // While another scope's agent run is active, no presentation model capabilities are
        // published at all.
        if (IsForeignRunActive())
            return Array.Empty<BrinoRexAgentCapabilityDescriptor>();

        IReadOnlyList<SxPresentationModel> models = _surface.Current();
        if (models.Count == 0)
            return Array.Empty<BrinoRexAgentCapabilityDescriptor>();

        List<BrinoRexAgentCapabilityDescriptor> projection = new();
        foreach (SxPresentationModel model in models)
        {
            IReadOnlyList<BrinoRexAgentCapabilityDescriptor> templates = TemplatesFor(model.GetType());
            foreach (BrinoRexAgentCapabilityDescriptor template in templates)
                projection.Add(BindToInstance(template, model));
        }

        return projection;
    }

    private BrinoRexAgentCapabilityDescriptor BindToInstance(
        BrinoRexAgentCapabilityDescriptor template,
        SxPresentationModel instance)
    {
        // Captured before the with-expression so the wrapper calls the template's unbound invoke
        // rather than itself.
        Func<object?, IReadOnlyDictionary<string, object?>, CancellationToken, ValueTask<BrinoRexToolResult>>? baseInvoke = template.Invoke;
        return template with
        {
            BoundOwner = instance,
            Invoke = baseInvoke is null
                ? null
                : (_, args, cancellationToken) => InvokeBoundAsync(baseInvoke, instance, args, cancellationToken),
        };
    }

    private async ValueTask<BrinoRexToolResult> InvokeBoundAsync(
        Func<object?, IReadOnlyDictionary<string, object?>, CancellationToken, ValueTask<BrinoRexToolResult>> invoke,
        SxPresentationModel instance,
        IReadOnlyDictionary<string, object?> args,
        CancellationToken cancellationToken)
    {
        // Checked at invoke time, not only at listing time, because a descriptor can outlive the
        // run or the model it was listed for.
        if (IsForeignRunActive(instance))
        {
            return new BrinoRexToolResult(string.Empty, string.Empty, false)
            {
                Error = "capability owner unavailable",
                ErrorCode = "ExecutionFailed",
            };
        }

        if (instance.IsDisposed)
        {
            return new BrinoRexToolResult(string.Empty, string.Empty, false)
            {
                Error = "presentation model disposed",
                ErrorCode = "ExecutionFailed",
            };
        }

        // The live instance is passed as owner, replacing the null owner the caller passes in.
        return await invoke(instance, args, cancellationToken).ConfigureAwait(false);
    }

    private bool IsForeignRunActive()
    {
        if (_ownerScope is null)
            return false;
        IServiceProvider? active = AgentRunScope.Current;
        // No active run, or no owner scope configured, means nothing is filtered.
        return active is not null && !ReferenceEquals(active, _ownerScope);
    }

    private bool IsForeignRunActive(SxPresentationModel instance)
    {
        IServiceProvider? active = AgentRunScope.Current;
        if (active is null)
            return false;
        // The model's own owner scope takes precedence over the provider's. With neither set,
        // invocation is never rejected on scope.
        IServiceProvider? owner = instance.AgentOwnerScope ?? _ownerScope;
        return owner is not null && !ReferenceEquals(active, owner);
    }

    private static IReadOnlyList<BrinoRexAgentCapabilityDescriptor> TemplatesFor(Type modelType)
    {
        return TemplateCache.GetOrAdd(modelType, static type =>
        {
            BrinoRexAgentCapabilityActivation activation = new(
                AlwaysAvailable: true,
                RequiresRoute: null,
                OwnerType: type);

            ReflectionCapabilityProvider provider = new(type, activation);
            IReadOnlyList<BrinoRexAgentCapabilityDescriptor> all = provider.GetCapabilities();
            List<BrinoRexAgentCapabilityDescriptor> bound = new(all.Count);
            foreach (BrinoRexAgentCapabilityDescriptor descriptor in all)
            {
                // Only actions and state are kept; any other descriptor kind is dropped.
                switch (descriptor.Kind)
                {
                    case BrinoRexAgentCapabilityKind.Action:
                    case BrinoRexAgentCapabilityKind.State:
                        bound.Add(descriptor);
                        break;
                }
            }

            return (IReadOnlyList<BrinoRexAgentCapabilityDescriptor>)bound;
        });
    }
}

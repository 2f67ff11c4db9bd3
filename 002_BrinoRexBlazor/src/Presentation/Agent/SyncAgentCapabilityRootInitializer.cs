/*
 * At app start, registers the sync capability bundle with the agent registry through a
 * reflection-based provider, with an activation marked always available and needing no route.
 */
#nullable enable

using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Root initializer that registers <see cref="SyncAgentCapabilities"/>.
/// </summary>
public sealed class SyncAgentCapabilityRootInitializer : ISxAppRootInitializer
{
    private readonly IBrinoRexAgentCapabilityRegistry _registry;

    public SyncAgentCapabilityRootInitializer(IBrinoRexAgentCapabilityRegistry registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // OwnerType and the provider's type are both SyncAgentCapabilities; keep them the same if
        // the bundle type changes.
        var activation = new BrinoRexAgentCapabilityActivation(
            AlwaysAvailable: true,
            RequiresRoute: null,
            OwnerType: typeof(SyncAgentCapabilities));
        _registry.Register(new ReflectionCapabilityProvider(typeof(SyncAgentCapabilities), activation));
        // All work is synchronous, so a completed task is returned and the cancellation token is
        // never observed.
        return Task.CompletedTask;
    }
}

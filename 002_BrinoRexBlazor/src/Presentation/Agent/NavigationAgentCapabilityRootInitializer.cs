using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Registers <see cref="NavigationAgentCapabilities"/> in the root <see cref="IBrinoRexAgentCapabilityRegistry"/>.
/// Lives in BrinoRex.Blazor because the capability bundle depends on navigation contracts; the registry it
/// targets is still owned by the runtime.
/// </summary>
public sealed class NavigationAgentCapabilityRootInitializer : ISxAppRootInitializer
{
    private readonly IBrinoRexAgentCapabilityRegistry _registry;

    public NavigationAgentCapabilityRootInitializer(IBrinoRexAgentCapabilityRegistry registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    /// <summary>
    /// The bundle is registered by type with its owner set; no instance is built here.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Actions are exposed without extra opt-in, and the owner is the bundle type itself.
        BrinoRexAgentCapabilityActivation activation = new(
            AlwaysAvailable: true,
            RequiresRoute: null,
            OwnerType: typeof(NavigationAgentCapabilities));

        _registry.Register(new ReflectionCapabilityProvider(
            typeof(NavigationAgentCapabilities),
            activation));
        return Task.CompletedTask;
    }
}

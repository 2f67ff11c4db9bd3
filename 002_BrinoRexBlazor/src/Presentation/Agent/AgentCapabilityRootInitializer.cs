using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Generated;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Registers every non-presentation capability host into the app-root registry
/// at startup. Page and component hosts are owned by presentation-model
/// initialization instead.
/// </summary>
public sealed class AgentCapabilityRootInitializer : ISxAppRootInitializer
{
    private readonly IBrinoRexAgentCapabilityRegistry _registry;

    public AgentCapabilityRootInitializer(IBrinoRexAgentCapabilityRegistry registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Every generated owner type is considered except those skipped below.
        foreach (Type ownerType in GeneratedAgentCapabilities_BrinoRex_Blazor.OwnerTypes)
        {
            // The built-in capability models and presentation models are not
            // registered at the app root.
            if (ownerType == typeof(NavigationAgentCapabilities)
                || ownerType == typeof(DiscoveryAgentCapabilities)
                || ownerType == typeof(AgentObjectCapabilities)
                || ownerType == typeof(SyncAgentCapabilities)
                || ownerType == typeof(VirtualInputAgentCapabilities)
                || typeof(SxPresentationModel).IsAssignableFrom(ownerType))
            {
                continue;
            }

            IBrinoRexAgentCapabilityProvider? provider = GeneratedAgentCapabilities_BrinoRex_Blazor.CreateProvider(
                ownerType,
                new BrinoRexAgentCapabilityActivation(true, null, ownerType));
            // A type the generator cannot produce a provider for is silently skipped.
            if (provider is not null)
            {
                _registry.Register(provider);
            }
        }

        return Task.CompletedTask;
    }
}

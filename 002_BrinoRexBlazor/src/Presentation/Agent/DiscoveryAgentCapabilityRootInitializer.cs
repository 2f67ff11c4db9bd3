/*
 * Registers the app discovery capability bundle in the shared agent capability registry when the
 * app root initializes, using a reflection-based provider over DiscoveryAgentCapabilities, and
 * completes synchronously.
 */
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Registers <see cref="DiscoveryAgentCapabilities"/> at the root scope —
/// the discovery page's tile list is global, not view-scoped.
/// </summary>
public sealed class DiscoveryAgentCapabilityRootInitializer : ISxAppRootInitializer
{
    private readonly IBrinoRexAgentCapabilityRegistry _registry;

    public DiscoveryAgentCapabilityRootInitializer(IBrinoRexAgentCapabilityRegistry registry) =>
        _registry = registry ?? throw new System.ArgumentNullException(nameof(registry));

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var activation = new BrinoRexAgentCapabilityActivation(true, null, typeof(DiscoveryAgentCapabilities));
        // The handle returned by Register is not kept, so this class never removes the provider.
        _registry.Register(new ReflectionCapabilityProvider(typeof(DiscoveryAgentCapabilities), activation));
        return Task.CompletedTask;
    }
}

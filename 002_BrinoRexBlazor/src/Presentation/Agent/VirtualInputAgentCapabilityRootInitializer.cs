/*
 * At app-root initialization, wraps the VirtualInputAgentCapabilities type in a reflection-based
 * capability provider with an activation descriptor and registers it; nothing is awaited, so a
 * completed task is returned.
 */
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Registers the virtual-input agent capabilities with the agent capability registry.
/// </summary>
public sealed class VirtualInputAgentCapabilityRootInitializer : ISxAppRootInitializer
{
    private readonly IBrinoRexAgentCapabilityRegistry _registry;

    public VirtualInputAgentCapabilityRootInitializer(IBrinoRexAgentCapabilityRegistry registry)
    {
        // Fails fast at construction so InitializeAsync never runs against a missing registry.
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    /// <inheritdoc />
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var activation = new BrinoRexAgentCapabilityActivation(
            true,
            null,
            typeof(VirtualInputAgentCapabilities));
        var provider = new ReflectionCapabilityProvider(typeof(VirtualInputAgentCapabilities), activation);
        _registry.Register(provider);
        return Task.CompletedTask;
    }
}

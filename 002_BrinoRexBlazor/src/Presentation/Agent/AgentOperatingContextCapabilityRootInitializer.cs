using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Registers reflection-discovered tool methods on <c>AgentOperatingContextCapabilities</c>.
/// </summary>
public sealed class AgentOperatingContextCapabilityRootInitializer : ISxAppRootInitializer
{
    private readonly IBrinoRexAgentCapabilityRegistry _registry;

    /// <summary>
    /// Captures the capability registry that operating-context tools are appended to.
    /// </summary>
    public AgentOperatingContextCapabilityRootInitializer(IBrinoRexAgentCapabilityRegistry registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    /// <summary>
    /// Registers a reflection provider for <c>AgentOperatingContextCapabilities</c>.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Included by default and keyed only by the capabilities type, so these tools are offered
        // unless some activation rule turns them off.
        var ctxOrg = new BrinoRexAgentCapabilityActivation(
            AlwaysAvailable: true,
            RequiresRoute: null,
            OwnerType: typeof(AgentOperatingContextCapabilities));
        // The provider finds tool methods on AgentOperatingContextCapabilities by reflection.
        // Registration runs once at startup and completes synchronously.
        _registry.Register(new ReflectionCapabilityProvider(typeof(AgentOperatingContextCapabilities), ctxOrg));
        return Task.CompletedTask;
    }
}

/*
 * Wires the capability services into dependency injection with TryAdd, so any registration made
 * earlier for the same service type stays in place. The registry is one instance per app,
 * reachable both as its concrete type and as its interface. One tool surface per scope serves as
 * the tool registry, the tool executor and the capability exporter.
 */
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BrinoRex.AI.Runtime.Capabilities;

public static class AgentCapabilitiesServiceCollectionExtensions
{
    /// <summary>
    /// Registers the capability registry (one per app), the capability tool surface (the registry
    /// as tools and their executor, per scope) and the pending-approval store.
    /// </summary>
    public static IServiceCollection AddBrinoRexAgentCapabilities(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddSingleton<DefaultBrinoRexAgentCapabilityRegistry>();
        // Forwarding to the concrete singleton makes the interface and the concrete type resolve
        // to the same registry, so providers and change events are shared.
        services.TryAddSingleton<IBrinoRexAgentCapabilityRegistry>(static sp => sp.GetRequiredService<DefaultBrinoRexAgentCapabilityRegistry>());
        // The activator is optional (GetService may return null), and the scope's own provider is
        // passed in so the surface can resolve capability owners from it when no run scope is
        // pushed.
        services.TryAddScoped<BrinoRexCapabilityToolSurface>(static sp => new BrinoRexCapabilityToolSurface(
            sp.GetRequiredService<IBrinoRexAgentCapabilityRegistry>(),
            sp.GetService<IBrinoRexAgentCapabilityActivator>(),
            sp));
        // These three registrations each fetch the same scoped surface, so in one scope the
        // registry, the executor and the exporter are a single object.
        services.TryAddScoped<IBrinoRexToolRegistry>(static sp => sp.GetRequiredService<BrinoRexCapabilityToolSurface>());
        services.TryAddScoped<IBrinoRexToolExecutor>(static sp => sp.GetRequiredService<BrinoRexCapabilityToolSurface>());
        services.TryAddScoped<IBrinoRexAgentCapabilityExporter>(static sp => sp.GetRequiredService<BrinoRexCapabilityToolSurface>());
        // The approval store is scoped, so each scope gets its own in-memory pending approvals.
        services.TryAddScoped<IBrinoRexPendingApprovalStore, InMemoryBrinoRexPendingApprovalStore>();
        return services;
    }
}

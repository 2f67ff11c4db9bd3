using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Runtime;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Ambient <see cref="IServiceProvider"/> for the current agent/tool execution scope.
/// </summary>
public static class AgentRunScope
{
    /// <summary>
    /// Ambient service provider for the current agent flow, or null when not in a run scope.
    /// </summary>
    public static IServiceProvider? Current => BrinoRexAgentRunScope.Current;

    /// <summary>
    /// Sets the current service provider for the async call chain; pops when the returned registration is disposed.
    /// </summary>
    public static IDisposable Push(IServiceProvider scopedServices) => BrinoRexAgentRunScope.Push(scopedServices);
}

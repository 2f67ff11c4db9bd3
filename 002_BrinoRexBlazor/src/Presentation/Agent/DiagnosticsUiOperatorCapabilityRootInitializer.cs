/*
 * At app root startup, registers a reflection-based capability provider for the partial
 * DiagnosticsUiOperatorCapabilities class with the agent capability registry.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.AI;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Presentation.Agent;

public sealed partial class DiagnosticsUiOperatorCapabilities
{
}

public sealed class DiagnosticsUiOperatorCapabilityRootInitializer : ISxAppRootInitializer
{
    private readonly IBrinoRexAgentCapabilityRegistry _registry;
    public DiagnosticsUiOperatorCapabilityRootInitializer(IBrinoRexAgentCapabilityRegistry registry)
    {
        // A null registry fails here at construction, not later when InitializeAsync runs.
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var activation = new BrinoRexAgentCapabilityActivation(true, null, typeof(DiagnosticsUiOperatorCapabilities));
        // The same capabilities type is passed to both the activation and the provider.
        _registry.Register(new ReflectionCapabilityProvider(typeof(DiagnosticsUiOperatorCapabilities), activation));
        // Registration is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }
}

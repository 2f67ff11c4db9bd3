/*
 * Wraps a provider's CLI agent harness behind the harness interface, claiming any context whose
 * harness id equals its own id, ignoring case. On each run it takes the services of the ambient
 * AgentRunScope when one is set. Otherwise it opens its own async DI scope for the run. Within
 * those services it builds the provider harness and streams its events through unchanged.
 */
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Abstractions;
using BrinoRex.Core.Services;

namespace BrinoRex.Blazor.Presentation.Agent;

public sealed class ScopedCliAgentHarness : IBrinoRexAgentHarness
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly string _providerId;
    private readonly IBrinoRexToolDispatcher _dispatcher;

    public ScopedCliAgentHarness(
        IServiceScopeFactory scopeFactory,
        string providerId,
        string id,
        IBrinoRexToolDispatcher dispatcher)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _providerId = providerId ?? throw new ArgumentNullException(nameof(providerId));
        Id = id ?? throw new ArgumentNullException(nameof(id));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    public string Id { get; }

    /// <summary>
    /// Only the id decides support, so "BRINOREX.CLI2:x" and "brinorex.cli2:x" are treated as the
    /// same harness.
    /// </summary>
    public bool Supports(BrinoRexAgentHarnessContext context)
        => string.Equals(context.HarnessId, Id, StringComparison.OrdinalIgnoreCase);

    public async IAsyncEnumerable<BrinoRexAgentEvent> RunAsync(
        BrinoRexPreparedAgentTurn turn,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // With an ambient scope, the inner harness shares the surrounding run's scoped services,
        // and this method neither creates nor disposes a scope.
        if (AgentRunScope.Current is { } scopedServices)
        {
            await foreach (var item in RunWithServicesAsync(scopedServices, turn, cancellationToken)
                .WithCancellation(cancellationToken))
            {
                yield return item;
            }

            // Without this, enumeration would fall through and run the turn a second time in a new
            // scope.
            yield break;
        }

        // The scope stays alive until the consumer finishes or abandons the enumeration, so scoped
        // services remain valid while events stream.
        await using var scope = _scopeFactory.CreateAsyncScope();
        await foreach (var item in RunWithServicesAsync(scope.ServiceProvider, turn, cancellationToken)
            .WithCancellation(cancellationToken))
        {
            yield return item;
        }
    }

    private async IAsyncEnumerable<BrinoRexAgentEvent> RunWithServicesAsync(
        IServiceProvider services,
        BrinoRexPreparedAgentTurn turn,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var backend = services.GetRequiredService<IAgentBackendFactory>();
        // Ids with the "brinorex.cli2:" prefix, matched ignoring case, get the structured harness
        // wired to the tool dispatcher. All other ids get the plain provider harness.
        var harness = IsStructuredId
            ? backend.CreateStructuredCliHarnessForProvider(_providerId, _dispatcher)
            : backend.CreateHarnessForProvider(_providerId);
        // A null harness throws on the first MoveNext, before any event is yielded.
        if (harness is null)
        {
            throw new InvalidOperationException($"Provider '{_providerId}' did not resolve to a CLI agent harness for id '{Id}'.");
        }

        await foreach (var item in harness.RunAsync(turn, cancellationToken)
            .WithCancellation(cancellationToken))
        {
            yield return item;
        }
    }

    private bool IsStructuredId
        => Id.StartsWith("brinorex.cli2:", StringComparison.OrdinalIgnoreCase);
}

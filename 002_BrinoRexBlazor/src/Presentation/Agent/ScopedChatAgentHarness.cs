/*
 * Streams agent events for a turn by building a provider-specific chat harness from dependency
 * injection and passing its events through. RunAsync uses the service provider in
 * AgentRunScope.Current when one is set. Otherwise it creates its own async scope, which lasts
 * until enumeration ends. Before resolving anything, the AI config service is initialized if it
 * supports that. The factory then builds the inner harness from the stored provider id, the
 * dispatcher and the turn's model id.
 */
using System.Runtime.CompilerServices;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Abstractions;
using BrinoRex.Core.Services;

namespace BrinoRex.Blazor.Presentation.Agent;

public sealed class ScopedChatAgentHarness : IBrinoRexAgentHarness
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly string _providerId;
    private readonly IBrinoRexToolDispatcher _dispatcher;

    public ScopedChatAgentHarness(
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
    /// The harness id is matched case-insensitively, so "Chat" and "chat" both select this harness.
    /// </summary>
    public bool Supports(BrinoRexAgentHarnessContext context) =>
        string.Equals(context.HarnessId, Id, StringComparison.OrdinalIgnoreCase);

    public async IAsyncEnumerable<BrinoRexAgentEvent> RunAsync(
        BrinoRexPreparedAgentTurn turn,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // A scope supplied by the caller is reused and not disposed here, and yield break stops a
        // second scope from being created.
        if (AgentRunScope.Current is { } services)
        {
            await foreach (var chunk in RunWithServicesAsync(services, turn, cancellationToken).WithCancellation(cancellationToken))
            {
                yield return chunk;
            }

            yield break;
        }

        // The scope is disposed only once the consumer finishes or abandons enumeration, so
        // services resolved from it stay alive for the whole stream.
        await using var scope = _scopeFactory.CreateAsyncScope();
        await foreach (var chunk in RunWithServicesAsync(scope.ServiceProvider, turn, cancellationToken).WithCancellation(cancellationToken))
        {
            yield return chunk;
        }
    }

    private async IAsyncEnumerable<BrinoRexAgentEvent> RunWithServicesAsync(
        IServiceProvider services,
        BrinoRexPreparedAgentTurn turn,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await EnsureAiConfigInitializedAsync(services);

        var factory = services.GetRequiredService<IAgentBackendFactory>();
        // A null from the factory becomes an InvalidOperationException, raised when enumeration
        // starts rather than when RunAsync is called.
        var harness = factory.CreateChatHarnessForProvider(_providerId, _dispatcher, turn.Input.ModelId)
            ?? throw new InvalidOperationException($"Provider '{_providerId}' did not resolve to an OpenAI-compatible chat harness. "
                + "Check API key, endpoint, and model settings.");

        await foreach (var chunk in harness.RunAsync(turn, cancellationToken).WithCancellation(cancellationToken))
        {
            yield return chunk;
        }
    }

    private static async Task EnsureAiConfigInitializedAsync(IServiceProvider services)
    {
        // Only config services that implement the initializable interface are initialized; if none
        // is registered, nothing happens. This check runs on every turn.
        if (services.GetService<IAiConfigService>() is IInitializableAiConfigService initializable)
        {
            await initializable.InitializeAsync();
        }
    }
}

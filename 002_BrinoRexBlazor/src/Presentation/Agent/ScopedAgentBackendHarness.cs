/*
 * Runs an agent turn through a harness built from a scoped service provider instead of the root
 * one. RunAsync reuses the ambient run scope when AgentRunScope.Current is set; otherwise it
 * creates an async scope that lives as long as the event stream. Inside that provider it
 * initializes the AI config service when it supports that, resolves the backend factory and picks
 * a factory method by the prefix of Id. The inner harness's events are passed through unchanged.
 * The provider id and tool dispatcher given to the constructor are handed to the factory.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Abstractions;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Core.Services;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Harness bridge that creates agent harnesses within scoped services
/// instead of resolving from the root service provider.
/// </summary>
public sealed class ScopedAgentBackendHarness : IBrinoRexAgentHarness
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly string _providerId;
    private readonly IBrinoRexToolDispatcher _dispatcher;

    /// <summary>
    /// Every argument is required; a null one throws ArgumentNullException before any field is
    /// used.
    /// </summary>
    public ScopedAgentBackendHarness(IServiceScopeFactory scopeFactory, string providerId, string id, IBrinoRexToolDispatcher dispatcher)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _providerId = providerId ?? throw new ArgumentNullException(nameof(providerId));
        Id = id ?? throw new ArgumentNullException(nameof(id));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    public string Id { get; }

    public bool Supports(BrinoRexAgentHarnessContext context)
    {
        // The match ignores case, so a context HarnessId of "BrinoRex.Chat:x" is supported by an
        // Id of "brinorex.chat:x".
        return string.Equals(context.HarnessId, Id, StringComparison.OrdinalIgnoreCase);
    }

    public async IAsyncEnumerable<BrinoRexAgentEvent> RunAsync(
        BrinoRexPreparedAgentTurn turn,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Use the current run scope when one is present.
        if (AgentRunScope.Current is { } runScopedProvider)
        {
            await foreach (BrinoRexAgentEvent item in RunWithServicesAsync(runScopedProvider, turn, cancellationToken).WithCancellation(cancellationToken))
            {
                yield return item;
            }
            // Ends the stream here so that a run already served by the ambient scope does not also
            // create a new scope.
            yield break;
        }

        // Otherwise create a new scope from the scope factory
        await using AsyncServiceScope scope = _scopeFactory.CreateAsyncScope();
        // The scope is disposed only after this loop completes or the consumer disposes the
        // enumerator, so resolved services stay alive for the whole stream.
        await foreach (BrinoRexAgentEvent item in RunWithServicesAsync(scope.ServiceProvider, turn, cancellationToken).WithCancellation(cancellationToken))
        {
            yield return item;
        }
    }

    private async IAsyncEnumerable<BrinoRexAgentEvent> RunWithServicesAsync(
        IServiceProvider services,
        BrinoRexPreparedAgentTurn turn,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // This is awaited on each run, before the factory is resolved from the same provider.
        await EnsureAiConfigInitializedAsync(services);
        IAgentBackendFactory factory = services.GetRequiredService<IAgentBackendFactory>();
        // An Id with no known prefix yields null, which becomes an InvalidOperationException
        // naming the provider and Id.
        IBrinoRexAgentHarness inner = ResolveInnerHarness(factory, turn)
            ?? throw new InvalidOperationException($"Provider '{_providerId}' did not resolve to a BrinoRex AI harness for id '{Id}'.");

        await foreach (BrinoRexAgentEvent item in inner.RunAsync(turn, cancellationToken).WithCancellation(cancellationToken))
        {
            yield return item;
        }
    }

    private IBrinoRexAgentHarness? ResolveInnerHarness(IAgentBackendFactory factory, BrinoRexPreparedAgentTurn turn)
    {
        // Checked before "brinorex.cli:" as a matter of order; the two prefixes differ ("cli2:"
        // versus "cli:"), so neither matches the other, but the more specific engine stays first.
        if (Id.StartsWith("brinorex.cli2:", StringComparison.OrdinalIgnoreCase))
        {
            return factory.CreateStructuredCliHarnessForProvider(_providerId, _dispatcher);
        }

        if (Id.StartsWith("brinorex.cli:", StringComparison.OrdinalIgnoreCase))
        {
            return factory.CreateHarnessForProvider(_providerId);
        }

        if (Id.StartsWith("brinorex.chat:", StringComparison.OrdinalIgnoreCase))
        {
            // Only the chat engine receives the model id, taken from the prepared turn's input.
            return factory.CreateChatHarnessForProvider(_providerId, _dispatcher, turn.Input.ModelId);
        }

        if (Id.StartsWith("brinorex.openclaw:", StringComparison.OrdinalIgnoreCase))
        {
            return factory.CreateOpenClawHarnessForProvider(_providerId);
        }

        return null;
    }

    private static async Task EnsureAiConfigInitializedAsync(IServiceProvider services)
    {
        // Initialization is skipped when no config service is registered or when it does not
        // implement the initializable interface.
        if (services.GetService<IAiConfigService>() is IInitializableAiConfigService initializable)
        {
            await initializable.InitializeAsync();
        }
    }
}

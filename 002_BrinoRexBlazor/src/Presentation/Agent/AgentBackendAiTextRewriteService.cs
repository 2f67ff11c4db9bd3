/*
 * Rewrites a draft text by running a single tool-free agent turn through a chat harness and
 * collecting the streamed reply. RewriteAsync builds a dispatcher over a fresh tool registry and
 * asks the optional backend factory for a resolution. ResolveChatHarness then picks a harness for
 * that resolution, and if none is found the call throws with a message listing the backends that
 * were tried. The turn carries a fixed system prompt with no tool schemas and no history. The
 * completed message content is preferred over the concatenated text deltas.
 */
using System.Runtime.CompilerServices;
using System.Text;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Services;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Rewrites markdown source text through the app's real AI backend.
/// The rewrite request flows through the harness/tool pipeline and aggregates
/// the streamed no-tool response.
/// </summary>
public sealed class AgentBackendAiTextRewriteService : IAiTextRewriteService
{
    private readonly IAgentBackendFactory? _backendFactory;
    private readonly IBrinoRexAgentPermissionPolicy? _permissionPolicy;

    public AgentBackendAiTextRewriteService(
        IAgentBackendFactory? backendFactory = null,
        IBrinoRexAgentPermissionPolicy? permissionPolicy = null)
    {
        _backendFactory = backendFactory;
        _permissionPolicy = permissionPolicy;
    }

    public async Task<string> RewriteAsync(string text, CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace-only input is returned as given and never reaches a backend.
        string source = text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(source))
        {
            return text!;
        }

        var registry = new BrinoRexToolRegistry();
        var dispatcher = new DefaultBrinoRexToolDispatcher(
            registry,
            toolExecutor: registry,
            permissionPolicy: _permissionPolicy);

        AgentBackendResolution? resolution = _backendFactory?.ResolveBackendWithDiagnostics();
        // With no factory or no usable chat harness, this throws InvalidOperationException instead
        // of returning text.
        IBrinoRexAgentHarness harness = ResolveChatHarness(dispatcher, resolution) ?? throw new InvalidOperationException(BuildUnavailableMessage(resolution));

        // The "N" format gives 32 hex digits without hyphens, so each call gets a distinct turn id
        // such as "rewrite-" followed by those digits.
        string turnId = "rewrite-" + Guid.NewGuid().ToString("N");
        var message = new BrinoRexAgentMessage(BrinoRexAgentRole.User, source);
        // These options keep the turn to this one message, with no earlier history and no tool
        // schemas in the assembled context.
        var input = new BrinoRexAgentTurnInput("sx-ai-markdown-rewrite", message)
        {
            TurnId = turnId,
            ContextOptions = new BrinoRexContextAssemblyOptions
            {
                IncludeToolSchemas = false,
                MaxHistoryMessages = 0,
            },
        };
        // The empty tool list matches IncludeToolSchemas = false, so the model is only given the
        // prompt and the draft.
        var prepared = new BrinoRexPreparedAgentTurn(
            turnId,
            input,
            BuildRewriteSystemPrompt(),
            Messages: [message],
            Tools: Array.Empty<BrinoRexToolDefinition>());

        var deltas = new StringBuilder();
        string? completed = null;
        // Only text deltas and completed messages are used; every other event type is skipped.
        await foreach (BrinoRexAgentEvent evt in harness.RunAsync(prepared, cancellationToken).WithCancellation(cancellationToken))
        {
            if (evt is BrinoRexAgentTextDeltaEvent delta &&
                !string.IsNullOrEmpty(delta.Delta))
            {
                deltas.Append(delta.Delta);
            }
            else if (evt is BrinoRexAgentMessageCompletedEvent completedEvent &&
                     !string.IsNullOrWhiteSpace(completedEvent.Message.Content))
            {
                completed = completedEvent.Message.Content;
            }
        }

        // The completed content wins when it is non-blank. For example, deltas "Hel" and "lo" with
        // no completed event return "Hello".
        return string.IsNullOrWhiteSpace(completed) ? deltas.ToString() : completed!;
    }

    /// <summary>
    /// Selects a chat-capable harness for the resolved primary provider.
    /// </summary>
    private IBrinoRexAgentHarness? ResolveChatHarness(IBrinoRexToolDispatcher dispatcher, AgentBackendResolution? resolution)
    {
        if (_backendFactory is null)
        {
            return null;
        }

        AgentBackendSelection? selection = resolution?.Selection;
        // An explicit chat selection pins both the provider and the model id. Otherwise the first
        // harness from CreateChatHarnesses is used, or null if there is none.
        if (selection is not null && selection.IsChatBackend)
        {
            return _backendFactory.CreateChatHarnessForProvider(selection.ProviderId, dispatcher, selection.ModelId);
        }

        return _backendFactory.CreateChatHarnesses(dispatcher).FirstOrDefault();
    }

    private static string BuildRewriteSystemPrompt()
    {
        return "Rewrite the user's draft into clear, concise Markdown in the same language.\n" +
            "Preserve intent, concrete details, names, and constraints.\n" +
            "Remove filler words and obvious speech disfluency.\n" +
            "Do not add explanations, headings, quotes, code fences, or any preamble.\n" +
            "Return only the rewritten text.";
    }

    private static string BuildUnavailableMessage(AgentBackendResolution? resolution)
    {
        IReadOnlyList<AgentBackendAttempt>? attempts = resolution?.Attempts;
        if (attempts is null || attempts.Count == 0)
        {
            return "AI rewrite is unavailable. Configure a usable AI API backend in AI settings.";
        }

        // For example, attempts A (succeeded) and B (failed with reason "no key") produce "A:
        // available; B: no key". A failure without a reason reads "unavailable".
        string tried = string.Join("; ", attempts.Select(attempt => $"{attempt.DisplayName}: {(attempt.Succeeded ? "available" : attempt.Reason ?? "unavailable")}"));
        return "AI rewrite is unavailable. Configure a usable AI API backend in AI settings. Tried: " + tried;
    }
}

/*
 * Runs one agent turn as a child process whose stdout is read as JSON lines and turned into agent
 * events. RunAsync starts the process with BuildArguments, lets OnStartedAsync feed it, then reads
 * lines until a subclass's Translate marks the shared CliTurnState finished or output ends.
 * HandleRequestAsync sees every line first, so request/response CLIs can answer over stdin.
 * Finish, Fail, ToolStarted and ToolEnded build events for subclasses and record text, tool names,
 * results and the finished flag in that same state. If output ends without a finishing line, the
 * exit code decides between success and failure.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Harnesses.Cli;

/// <summary>
/// Runs a turn through an agent CLI: starts the process, hands it the prompt and turns each line of
/// its structured (JSON lines) output into agent events. Subclasses name the arguments and read
/// their CLI's dialect.
/// </summary>
public abstract class StructuredCliHarness : IBrinoRexAgentHarness
{
    /// <summary>
    /// A second name that Supports accepts besides Id.
    /// </summary>
    private readonly string _providerId;

    protected StructuredCliHarness(string commandPath, string? workingDirectory, string providerId, string? harnessId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(commandPath);
        CommandPath = commandPath;
        WorkingDirectory = workingDirectory;
        _providerId = providerId;
        // Without a harness id, the provider id doubles as Id.
        Id = string.IsNullOrWhiteSpace(harnessId) ? providerId : harnessId;
    }

    public string Id { get; }

    public string CommandPath { get; }

    public string? WorkingDirectory { get; }

    /// <summary>
    /// Matches when the context's harness id (or, failing that, its provider id) equals Id, or when
    /// its provider id equals this harness's provider id. Example: with Id "claude-work" and
    /// provider "claude-code", a context with ProviderId "claude-code" matches whatever its
    /// HarnessId is.
    /// </summary>
    public bool Supports(BrinoRexAgentHarnessContext context) =>
        string.Equals(context.HarnessId ?? context.ProviderId, Id, StringComparison.OrdinalIgnoreCase)
        || string.Equals(context.ProviderId, _providerId, StringComparison.OrdinalIgnoreCase);

    /// <summary>The command line after the program path.</summary>
    protected abstract IEnumerable<string> BuildArguments(BrinoRexPreparedAgentTurn turn);

    /// <summary>Events for one parsed output line; sets <see cref="CliTurnState.Finished"/> once the CLI reports the turn's end.</summary>
    protected abstract IEnumerable<BrinoRexAgentEvent> Translate(JsonObject line, CliTurnState state);

    /// <summary>Called once the process runs; the default writes the prompt to stdin and closes it.</summary>
    protected virtual async Task OnStartedAsync(Process process, BrinoRexPreparedAgentTurn turn, CancellationToken cancellationToken)
    {
        await process.StandardInput.WriteAsync(BuildPrompt(turn).AsMemory(), cancellationToken).ConfigureAwait(false);
        process.StandardInput.Close();
    }

    /// <summary>Answers a line the CLI sent (a request it waits on); the default answers none.</summary>
    protected virtual IAsyncEnumerable<BrinoRexAgentEvent>? HandleRequestAsync(Process process, JsonObject line, CliTurnState state, CancellationToken cancellationToken) => null;

    /// <summary>The user's new message; CLIs keep their own history.</summary>
    protected static string BuildPrompt(BrinoRexPreparedAgentTurn turn) =>
        turn.Messages.LastOrDefault(m => m.Role == BrinoRexAgentRole.User)?.Content ?? turn.Input.UserMessage.Content;

    /// <summary>
    /// The MCP session the run bound to its page ("brinorex.agent.mcpSessionId"); the CLI names it on
    /// its calls to the app's MCP endpoint, so they act on that page.
    /// </summary>
    protected static string? McpSessionId(BrinoRexPreparedAgentTurn turn) =>
        Text(turn.Input.Metadata.GetValueOrDefault("brinorex.agent.mcpSessionId"))?.Trim() is { Length: > 0 } id ? id : null;

    /// <summary>
    /// A process that cannot start is reported as a CliStartFailed event rather than thrown.
    /// </summary>
    public async IAsyncEnumerable<BrinoRexAgentEvent> RunAsync(
        BrinoRexPreparedAgentTurn turn,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(turn);
        var state = new CliTurnState(turn.TurnId, turn.Input.SessionId);
        // ArgumentList passes each argument as-is, so values such as inline JSON configs or system
        // prompts need no quoting.
        var start = new ProcessStartInfo(CommandPath)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8,
        };
        if (!string.IsNullOrWhiteSpace(WorkingDirectory))
            start.WorkingDirectory = WorkingDirectory;
        foreach (var argument in BuildArguments(turn))
            start.ArgumentList.Add(argument);

        Process? process = null;
        string? startError = null;
        try
        {
            process = Process.Start(start);
        }
        catch (Exception ex)
        {
            startError = ex.Message;
        }

        // Process.Start can return null without throwing, which is why the message falls back to
        // "no process".
        if (process is null)
        {
            yield return new BrinoRexAgentTurnFailedEvent(turn.TurnId, new BrinoRexAgentError($"Could not start '{CommandPath}': {startError ?? "no process"}", "CliStartFailed"));
            yield break;
        }

        using var _ = process;
        // Cancellation kills the whole process tree, which ends stdout and lets the blocking read
        // below return; InvalidOperationException means the process had already exited.
        using var kill = cancellationToken.Register(() =>
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        });
        // stderr is drained in the background from the start, so a CLI that writes a lot to it
        // cannot stall on a full pipe; its text is used only when the process fails.
        var stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);
        await OnStartedAsync(process, turn, cancellationToken).ConfigureAwait(false);

        // Reads use CancellationToken.None and rely on the kill above to stop them; the loop ends
        // once a line has marked the turn finished or stdout reaches end of stream.
        while (!state.Finished && await process.StandardOutput.ReadLineAsync(CancellationToken.None).ConfigureAwait(false) is { } text)
        {
            if (cancellationToken.IsCancellationRequested)
                break;
            // Blank, non-object and malformed lines are skipped.
            if (ParseLine(text) is not { } line)
                continue;

            // A line handled as a request is never also translated.
            if (HandleRequestAsync(process, line, state, cancellationToken) is { } answered)
            {
                await foreach (var evt in answered.ConfigureAwait(false))
                    yield return evt;
                continue;
            }

            foreach (var evt in Translate(line, state))
                yield return evt;
        }

        // Cancellation wins over any finished state or exit code.
        if (cancellationToken.IsCancellationRequested)
        {
            yield return new BrinoRexAgentTurnCancelledEvent(turn.TurnId, "Stopped by the user.");
            yield break;
        }

        // A turn ended by its output ends here without waiting for exit; closing stdin lets a CLI
        // still reading it, as the Codex app server does since its stdin stays open, see end of
        // input.
        if (state.Finished)
        {
            try { process.StandardInput.Close(); } catch (InvalidOperationException) { }
            yield break;
        }

        // Output ended without a finishing line: exit code 0 finishes with whatever text streamed;
        // otherwise the trimmed stderr, or when that is empty a message such as "'claude' exited
        // with code 2.", fails the turn.
        await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        var errorText = (await stderr.ConfigureAwait(false)).Trim();
        foreach (var evt in process.ExitCode == 0
                     ? Finish(state)
                     : Fail(state, string.IsNullOrEmpty(errorText) ? $"'{CommandPath}' exited with code {process.ExitCode}." : errorText))
            yield return evt;
    }

    private static JsonObject? ParseLine(string text)
    {
        // Only lines whose first non-space character is '{' are parsed, so plain-text log lines
        // are dropped cheaply; JSON arrays and scalars also return null.
        if (string.IsNullOrWhiteSpace(text) || text.TrimStart()[0] != '{')
            return null;
        try
        {
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The turn ends well: the final text (or what streamed) becomes the assistant's message.</summary>
    protected static IEnumerable<BrinoRexAgentEvent> Finish(CliTurnState state, string? finalText = null)
    {
        // Being an iterator, this sets the flag only once the events are enumerated, which
        // RunAsync always does; the read loop then stops after this line.
        state.Finished = true;
        // A non-empty final text replaces what streamed, so a Claude result line's text wins over
        // the concatenated deltas.
        var text = string.IsNullOrEmpty(finalText) ? state.Text.ToString() : finalText;
        var message = new BrinoRexAgentMessage(BrinoRexAgentRole.Assistant, text);
        yield return new BrinoRexAgentMessageCompletedEvent(state.TurnId, message);
        yield return new BrinoRexAgentTurnCompletedEvent(state.TurnId, new BrinoRexAgentTurnResult(state.TurnId, state.SessionId, BrinoRexAgentTurnStatus.Completed)
        {
            Message = message,
            ToolResults = state.ToolResults.ToArray(),
        });
    }

    protected static IEnumerable<BrinoRexAgentEvent> Fail(CliTurnState state, string error)
    {
        // Like Finish, takes effect when enumerated and ends the read loop.
        state.Finished = true;
        yield return new BrinoRexAgentTurnFailedEvent(state.TurnId, new BrinoRexAgentError(error, "CliFailed"));
    }

    protected static BrinoRexAgentEvent ToolStarted(CliTurnState state, string callId, string toolName, JsonNode? arguments)
    {
        // Recording the name lets ToolEnded name the call when the result line carries only its
        // id; a repeated id overwrites the earlier name.
        state.ToolNames[callId] = toolName;
        return new BrinoRexAgentToolCallStartedEvent(state.TurnId, new BrinoRexToolCall(callId, toolName, arguments as JsonObject));
    }

    protected static BrinoRexAgentEvent ToolEnded(CliTurnState state, string callId, bool succeeded, string? output)
    {
        // Unknown ids fall back to the id as the name; failed calls are not added to ToolResults,
        // so the turn result lists only successes.
        var toolName = state.ToolNames.GetValueOrDefault(callId) ?? callId;
        if (!succeeded)
            return new BrinoRexAgentToolCallFailedEvent(state.TurnId, callId, toolName, new BrinoRexAgentError(output ?? "The tool failed."));
        var result = new BrinoRexToolResult(callId, toolName, true) { Summary = output };
        state.ToolResults.Add(result);
        return new BrinoRexAgentToolCallCompletedEvent(state.TurnId, result);
    }

    /// <summary>
    /// Only a JSON true counts; strings such as "true", numbers and missing nodes give false.
    /// </summary>
    protected static bool Flag(JsonNode? node) => node is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;

    /// <summary>
    /// Strings come back unquoted; arrays join their items' text with newlines, taking an object
    /// item's "text" and skipping items that give null; anything else becomes its JSON text.
    /// Example: [{"type":"text","text":"a"},{"type":"image"},"b"] gives "a" and "b" on two lines,
    /// and 42 gives "42".
    /// </summary>
    protected static string? Text(JsonNode? node) => node switch
    {
        null => null,
        JsonValue value when value.TryGetValue<string>(out var s) => s,
        JsonArray array => string.Join("\n", array.Select(item => item is JsonObject o ? Text(o["text"]) : Text(item)).Where(t => t is not null)),
        _ => node.ToJsonString(),
    };

    /// <summary>
    /// The stream-json dialect of Claude Code (and of Cursor's agent CLI, which follows it):
    /// "assistant" lines carry text and tool_use blocks, "user" lines tool_result blocks, "result" ends the turn.
    /// </summary>
    protected static IEnumerable<BrinoRexAgentEvent> TranslateClaudeStreamJson(JsonObject line, CliTurnState state)
    {
        switch (Text(line["type"]))
        {
            case "assistant":
                // One assistant line may hold several blocks: text is appended to state and
                // streamed, thinking is only streamed, and tool_use goes through ToolStarted with
                // a GUID when its id is missing.
                foreach (var block in (line["message"]?["content"] as JsonArray ?? []).OfType<JsonObject>())
                {
                    switch (Text(block["type"]))
                    {
                        case "text" when Text(block["text"]) is { Length: > 0 } delta:
                            state.Text.Append(delta);
                            yield return new BrinoRexAgentTextDeltaEvent(state.TurnId, delta);
                            break;
                        case "thinking" when Text(block["thinking"]) is { Length: > 0 } thought:
                            yield return new BrinoRexAgentReasoningDeltaEvent(state.TurnId, thought);
                            break;
                        case "tool_use":
                            yield return ToolStarted(state, Text(block["id"]) ?? Guid.NewGuid().ToString("N"), Text(block["name"]) ?? "tool", block["input"]?.DeepClone());
                            break;
                    }
                }

                break;
            case "user":
                foreach (var block in (line["message"]?["content"] as JsonArray ?? []).OfType<JsonObject>())
                {
                    // A tool_result block is a failure only when is_error is true; its content may
                    // be a string or a block array, which Text flattens.
                    if (Text(block["type"]) == "tool_result")
                        yield return ToolEnded(state, Text(block["tool_use_id"]) ?? string.Empty, !Flag(block["is_error"]), Text(block["content"]));
                }

                break;
            case "result":
                // A result fails when is_error is true or a subtype other than success is present;
                // a missing subtype alone does not fail it. On success the result text, if any,
                // becomes the final message.
                var failed = Flag(line["is_error"]) || (Text(line["subtype"]) is { } subtype && subtype != "success");
                foreach (var evt in failed
                             ? Fail(state, Text(line["result"]) ?? Text(line["subtype"]) ?? "The CLI reported an error.")
                             : Finish(state, Text(line["result"])))
                    yield return evt;
                break;
        }
    }
}

/// <summary>What a CLI turn has produced so far.</summary>
public sealed class CliTurnState(string turnId, string sessionId)
{
    public string TurnId { get; } = turnId;
    public string SessionId { get; } = sessionId;
    /// <summary>
    /// Streamed assistant text; Finish uses it when no final text is given.
    /// </summary>
    public StringBuilder Text { get; } = new();
    /// <summary>
    /// Tool call id to name, filled by ToolStarted and read by ToolEnded.
    /// </summary>
    public Dictionary<string, string> ToolNames { get; } = new(StringComparer.Ordinal);
    public List<BrinoRexToolResult> ToolResults { get; } = new();
    /// <summary>
    /// Set by Finish or Fail; RunAsync stops reading output once it is true.
    /// </summary>
    public bool Finished { get; set; }
}

/*
 * Runs Gemini CLI through the base class's default flow, where the prompt is written to stdin and
 * stdin is then closed, and maps its stream-json lines onto agent events. Only the output-format
 * flag is passed.
 */
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Harnesses.Cli.Gemini;

/// <summary>
/// Gemini CLI headless (<c>gemini --output-format stream-json</c>, the prompt on stdin): "message" lines
/// stream the assistant's text, "tool_use"/"tool_result" lines its tool calls, "result" ends the turn.
/// </summary>
public sealed class GeminiStreamJsonHarness : StructuredCliHarness
{
    public GeminiStreamJsonHarness(string commandPath, string? workingDirectory, string? harnessId = null)
        : base(commandPath, workingDirectory, "gemini-cli", harnessId)
    {
    }

    protected override IEnumerable<string> BuildArguments(BrinoRexPreparedAgentTurn turn)
    {
        yield return "--output-format";
        yield return "stream-json";
    }

    protected override IEnumerable<BrinoRexAgentEvent> Translate(JsonObject line, CliTurnState state)
    {
        switch (Text(line["type"]))
        {
            // Only non-empty assistant content counts; user echoes and empty chunks fall through
            // and yield nothing.
            case "message" when Text(line["role"]) == "assistant" && Text(line["content"]) is { Length: > 0 } delta:
                state.Text.Append(delta);
                yield return new BrinoRexAgentTextDeltaEvent(state.TurnId, delta);
                break;
            case "tool_use":
                // A missing tool_id gets a fresh GUID; the name is recorded so the matching
                // tool_result can be named.
                yield return ToolStarted(state, Text(line["tool_id"]) ?? Guid.NewGuid().ToString("N"), Text(line["tool_name"]) ?? "tool", line["parameters"]?.DeepClone());
                break;
            case "tool_result":
                // Any status but success is a failure, reported with the error message or, failing
                // that, the output.
                var ok = Text(line["status"]) == "success";
                yield return ToolEnded(state, Text(line["tool_id"]) ?? string.Empty, ok, ok ? Text(line["output"]) : Text(line["error"]?["message"]) ?? Text(line["output"]));
                break;
            case "error":
                foreach (var evt in Fail(state, Text(line["message"]) ?? "The CLI reported an error."))
                    yield return evt;
                break;
            case "result":
                // A result line always ends the turn: success finishes with the streamed text,
                // anything else fails it.
                foreach (var evt in Text(line["status"]) == "success"
                             ? Finish(state)
                             : Fail(state, Text(line["error"]?["message"]) ?? "The CLI reported an error."))
                    yield return evt;
                break;
        }
    }
}

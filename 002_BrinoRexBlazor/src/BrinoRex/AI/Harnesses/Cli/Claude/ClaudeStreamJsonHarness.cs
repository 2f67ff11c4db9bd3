/*
 * Builds the Claude Code command line for one turn and reads its stream-json output through the
 * shared Claude dialect in the base class. The prompt reaches the process through the base class's
 * default stdin write, so only flags are built here: print mode with stream-json output, the
 * system prompt appended when present, and an inline MCP config when an endpoint is set.
 */
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Runtime.Tools;

namespace BrinoRex.AI.Harnesses.Cli.Claude;

/// <summary>Claude Code in print mode (<c>claude -p --output-format stream-json --verbose</c>), the prompt on stdin.</summary>
public sealed class ClaudeStreamJsonHarness : StructuredCliHarness
{
    private readonly string? _mcpEndpointUrl;

    public ClaudeStreamJsonHarness(string commandPath, string? workingDirectory, string? harnessId = null, string? mcpEndpointUrl = null)
        : base(commandPath, workingDirectory, "claude-code", harnessId)
    {
        _mcpEndpointUrl = mcpEndpointUrl;
    }

    protected override IEnumerable<string> BuildArguments(BrinoRexPreparedAgentTurn turn)
    {
        yield return "-p";
        yield return "--output-format";
        yield return "stream-json";
        yield return "--verbose";
        if (!string.IsNullOrWhiteSpace(turn.SystemPrompt))
        {
            yield return "--append-system-prompt";
            yield return turn.SystemPrompt;
        }

        if (!string.IsNullOrWhiteSpace(_mcpEndpointUrl))
        {
            // The app's tools reach Claude Code through the BrinoRex MCP endpoint, in the run's session.
            var server = new JsonObject { ["type"] = "http", ["url"] = _mcpEndpointUrl };
            if (McpSessionId(turn) is { } session)
                server["headers"] = new JsonObject { [BrinoRexMcpHttpEndpoint.SessionHeader] = session };
            // The config travels inline as one JSON argument, for example
            // {"mcpServers":{"brinorex":{"type":"http","url":"…","headers":{…}}}}; the headers key
            // appears only when the turn carries an MCP session id.
            yield return "--mcp-config";
            yield return new JsonObject { ["mcpServers"] = new JsonObject { ["brinorex"] = server } }.ToJsonString();
        }
    }

    protected override IEnumerable<BrinoRexAgentEvent> Translate(JsonObject line, CliTurnState state) => TranslateClaudeStreamJson(line, state);
}

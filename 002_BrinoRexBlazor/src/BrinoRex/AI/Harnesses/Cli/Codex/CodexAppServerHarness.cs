/*
 * Drives one Codex app-server turn as a JSON-RPC exchange over the process's stdin and stdout.
 * Once the process starts, OnStartedAsync writes initialize (id 1) and turn/start (id 2) without
 * waiting for replies and leaves stdin open, because the server's own requests need answers on it.
 * The base class's read loop hands each line first to HandleRequestAsync, which answers server
 * requests (tool calls, command approvals, anything else refused). Every other line goes to
 * Translate, which turns notifications into text, reasoning and end-of-turn events. All writes go
 * through SendAsync, one JSON object per line.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Runtime;
using BrinoRex.AI.Runtime.Tools;

namespace BrinoRex.AI.Harnesses.Cli.Codex;

/// <summary>
/// Codex through its app server (<c>codex app-server</c>): JSON-RPC lines over stdio. The harness
/// sends <c>initialize</c> and <c>turn/start</c>; the server streams notifications (message deltas,
/// items, <c>turn/completed</c>) and asks back for tool calls (<c>item/tool/call</c>, run through the
/// BrinoRex dispatcher) and command approvals (<c>item/commandExecution/requestApproval</c>, put to
/// the permission broker).
/// </summary>
public sealed class CodexAppServerHarness : StructuredCliHarness
{
    /// <summary>
    /// Null means every command approval is declined.
    /// </summary>
    private readonly ResolvingPermissionBroker? _permissionBroker;
    private readonly string? _mcpEndpointUrl;
    /// <summary>
    /// Null means no tools are offered, and any tool call is answered with an error result.
    /// </summary>
    private readonly IBrinoRexToolDispatcher? _dispatcher;

    public CodexAppServerHarness(
        string commandPath,
        ResolvingPermissionBroker? permissionBroker,
        string? workingDirectory,
        string? harnessId = null,
        string? mcpEndpointUrl = null,
        IBrinoRexToolDispatcher? brinoRexMcpDispatcher = null)
        : base(commandPath, workingDirectory, "codex-cli", harnessId)
    {
        _permissionBroker = permissionBroker;
        _mcpEndpointUrl = mcpEndpointUrl;
        _dispatcher = brinoRexMcpDispatcher;
    }

    protected override IEnumerable<string> BuildArguments(BrinoRexPreparedAgentTurn turn)
    {
        yield return "app-server";
        if (!string.IsNullOrWhiteSpace(_mcpEndpointUrl))
        {
            yield return "-c";
            yield return $"mcp_servers.brinorex.url=\"{_mcpEndpointUrl}\"";
            if (McpSessionId(turn) is { } session)
            {
                // Its calls name the run's session, so they act on the run's page.
                yield return "-c";
                // The doubled braces in the interpolated string produce single literal braces, so
                // with session abc the override reads
                // mcp_servers.brinorex.http_headers={"<SessionHeader value>"="abc"}.
                yield return $"mcp_servers.brinorex.http_headers={{\"{BrinoRexMcpHttpEndpoint.SessionHeader}\"=\"{session}\"}}";
            }
        }
    }

    protected override async Task OnStartedAsync(Process process, BrinoRexPreparedAgentTurn turn, CancellationToken cancellationToken)
    {
        await SendAsync(process, new JsonObject
        {
            ["id"] = 1,
            ["method"] = "initialize",
            ["params"] = new JsonObject { ["clientInfo"] = new JsonObject { ["name"] = "brinorex" } },
        }).ConfigureAwait(false);
        // Each tool's parameter schema is re-parsed into a JsonNode so it is embedded as a JSON
        // object rather than a string. The array is built even without a dispatcher, but then an
        // empty list is sent, since any call would only get an error back.
        var tools = new JsonArray(turn.Tools.Select(tool => (JsonNode)new JsonObject
        {
            ["name"] = tool.Name,
            ["description"] = tool.Description,
            ["inputSchema"] = JsonNode.Parse(tool.Parameters.GetRawText()),
        }).ToArray());
        // Ids 1 and 2 are the only request ids this harness issues; an error reply to either is
        // caught in Translate and fails the turn.
        await SendAsync(process, new JsonObject
        {
            ["id"] = 2,
            ["method"] = "turn/start",
            ["params"] = new JsonObject
            {
                ["input"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = BuildPrompt(turn) }),
                ["instructions"] = turn.SystemPrompt,
                ["cwd"] = WorkingDirectory,
                ["dynamicTools"] = _dispatcher is null ? new JsonArray() : tools,
            },
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Returning null passes the line on to Translate; a non-null stream is drained by the base
    /// loop, and Translate is skipped for that line.
    /// </summary>
    protected override IAsyncEnumerable<BrinoRexAgentEvent>? HandleRequestAsync(Process process, JsonObject line, CliTurnState state, CancellationToken cancellationToken)
    {
        // A request carries both an id and a method; the server waits for its answer.
        if (line["id"] is null || Text(line["method"]) is not { } method)
            return null;
        // Unknown methods still get an answer, since the server waits on every request it sends.
        return method switch
        {
            "item/tool/call" => CallToolAsync(process, line, state, cancellationToken),
            "item/commandExecution/requestApproval" => ApproveCommandAsync(process, line, state, cancellationToken),
            _ => RefuseAsync(process, line, method),
        };
    }

    /// <summary>
    /// Reports the call as started, runs it through the dispatcher when there is one, reports its
    /// end, then replies to the server with the same output text. A missing callId gets a fresh
    /// GUID so the started and ended events still pair up; a missing tool name becomes empty.
    /// </summary>
    private async IAsyncEnumerable<BrinoRexAgentEvent> CallToolAsync(Process process, JsonObject request, CliTurnState state, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var parameters = request["params"] as JsonObject ?? new JsonObject();
        var callId = Text(parameters["callId"]) ?? Guid.NewGuid().ToString("N");
        var toolName = Text(parameters["tool"]) ?? string.Empty;
        // The arguments are deep-cloned because a JsonNode can belong to only one parent, and the
        // event and the dispatched call each keep their own copy.
        yield return ToolStarted(state, callId, toolName, parameters["arguments"]?.DeepClone());

        BrinoRexToolResult result;
        if (_dispatcher is null)
        {
            result = new BrinoRexToolResult(callId, toolName, false) { Error = "No BrinoRex tools are offered to this agent." };
        }
        else
        {
            // The call is tagged with this harness's Id and with the session and turn ids from the
            // shared state.
            var call = new BrinoRexToolCall(callId, toolName, parameters["arguments"]?.DeepClone() as JsonObject, new BrinoRexToolCallContext(state.SessionId, state.TurnId)) { RequestedBy = Id };
            result = await _dispatcher.DispatchAsync(call, cancellationToken).ConfigureAwait(false);
        }

        // Success prefers the summary, then the data's JSON, then an empty string; failure uses
        // the error or a fixed message. The same text goes into the event and back to Codex.
        var output = result.Succeeded ? result.Summary ?? result.Data?.ToJsonString() ?? string.Empty : result.Error ?? "The tool failed.";
        yield return ToolEnded(state, callId, result.Succeeded, output);
        // The reply reuses the request's id, cloned because that node still belongs to the
        // request.
        await SendAsync(process, new JsonObject
        {
            ["id"] = request["id"]!.DeepClone(),
            ["result"] = new JsonObject
            {
                ["success"] = result.Succeeded,
                ["contentItems"] = new JsonArray(new JsonObject { ["type"] = "inputText", ["text"] = output }),
            },
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Presents the command to the broker as a high-risk call of a synthetic "shell" tool whose
    /// only argument is the command text, so it reads like any other permission request. The
    /// itemId, or a fresh GUID, becomes the call id, while the approval gets its own new id.
    /// </summary>
    private async IAsyncEnumerable<BrinoRexAgentEvent> ApproveCommandAsync(Process process, JsonObject request, CliTurnState state, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var parameters = request["params"] as JsonObject ?? new JsonObject();
        var command = Text(parameters["command"]) ?? string.Empty;
        var call = new BrinoRexToolCall(Text(parameters["itemId"]) ?? Guid.NewGuid().ToString("N"), "shell", new JsonObject { ["command"] = command }, new BrinoRexToolCallContext(state.SessionId, state.TurnId)) { RequestedBy = Id };
        var tool = new BrinoRexToolDefinition("shell", $"Run: {command}", JsonDocument.Parse("{}").RootElement)
        {
            RequiresPermission = true,
            RiskLevel = BrinoRexToolRiskLevel.High,
        };
        var approval = new BrinoRexPendingApproval(Guid.NewGuid().ToString("N"), call, tool, Text(parameters["reason"]), DateTimeOffset.UtcNow);
        // Yielded before the broker is awaited, so consumers see the pending approval before this
        // method blocks on the answer.
        yield return new BrinoRexAgentPermissionRequestedEvent(state.TurnId, approval);
        // With no broker to ask, the command is declined rather than run unseen.
        var approved = _permissionBroker is not null && await _permissionBroker.RequestAsync(approval, cancellationToken).ConfigureAwait(false);
        // Codex only ever hears accept or decline; a refusal from the broker becomes decline.
        await SendAsync(process, new JsonObject
        {
            ["id"] = request["id"]!.DeepClone(),
            ["result"] = new JsonObject { ["decision"] = approved ? "accept" : "decline" },
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Answers with JSON-RPC's method-not-found code and yields no events; as an async iterator it
    /// sends nothing until the base loop enumerates it.
    /// </summary>
    private static async IAsyncEnumerable<BrinoRexAgentEvent> RefuseAsync(Process process, JsonObject request, string method)
    {
        await SendAsync(process, new JsonObject
        {
            ["id"] = request["id"]!.DeepClone(),
            ["error"] = new JsonObject { ["code"] = -32601, ["message"] = $"'{method}' is not handled by this client." },
        }).ConfigureAwait(false);
        yield break;
    }

    /// <summary>
    /// Message deltas accumulate in state.Text, which Finish later turns into the final message;
    /// reasoning deltas are passed on but not kept.
    /// </summary>
    protected override IEnumerable<BrinoRexAgentEvent> Translate(JsonObject line, CliTurnState state)
    {
        // An error answer to initialize or turn/start ends the turn.
        if (line["id"] is not null && line["error"] is JsonObject error)
            return Fail(state, Text(error["message"]) ?? "The app server refused the request.");

        var parameters = line["params"] as JsonObject;
        var delta = Text(parameters?["delta"]);
        var item = parameters?["item"] as JsonObject;
        // Success replies to initialize and turn/start have no method, fall to the default case
        // and yield nothing.
        switch (Text(line["method"]))
        {
            case "item/agentMessage/delta" when !string.IsNullOrEmpty(delta):
                state.Text.Append(delta);
                return [new BrinoRexAgentTextDeltaEvent(state.TurnId, delta)];
            case "item/reasoning/textDelta" when !string.IsNullOrEmpty(delta):
                return [new BrinoRexAgentReasoningDeltaEvent(state.TurnId, delta)];
            // A completed agentMessage item supplies the text only when no deltas streamed, so
            // streamed text is never doubled.
            case "item/completed" when item is not null && Text(item["type"]) == "agentMessage" && state.Text.Length == 0:
                state.Text.Append(Text(item["text"]));
                return [];
            case "error":
                return Fail(state, Text(parameters?["error"]?["message"]) ?? Text(parameters?["message"]) ?? "The app server reported an error.");
            case "turn/completed":
                var turn = parameters?["turn"] as JsonObject;
                // Any status other than failed finishes the turn with the text gathered so far.
                return (Text(turn?["status"]) == "failed")
                    ? Fail(state, Text(turn?["error"]?["message"]) ?? "The turn failed.")
                    : Finish(state);
            default:
                return [];
        }
    }

    /// <summary>
    /// Each message is one line of JSON, flushed at once so the server can read it without waiting
    /// for a buffer to fill.
    /// </summary>
    private static async Task SendAsync(Process process, JsonObject message)
    {
        await process.StandardInput.WriteLineAsync(message.ToJsonString()).ConfigureAwait(false);
        await process.StandardInput.FlushAsync().ConfigureAwait(false);
    }
}

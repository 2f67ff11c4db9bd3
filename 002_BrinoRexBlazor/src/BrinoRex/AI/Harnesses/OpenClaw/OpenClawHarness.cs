/*
 * Connects to an OpenClaw gateway over a WebSocket and runs one agent turn per RunAsync call.
 * GatewayAddress checks the options first, mapping the endpoint to a ws or wss address and
 * refusing non-local hosts unless allowed. RunAsync then reads frames in one loop: a challenge
 * event triggers the connect request, a successful connect response triggers the agent request,
 * and agent events stream text and tool activity into local buffers. Approval events are answered
 * through the permission broker, and the agent request's final response completes the turn. A
 * close, refusal or error response ends the turn with a failed event; cancellation ends it with a
 * cancelled one.
 */
using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Runtime;

namespace BrinoRex.AI.Harnesses.OpenClaw;

/// <summary>Where the OpenClaw gateway is and how to reach it.</summary>
public sealed class OpenClawHarnessOptions
{
    /// <summary>The gateway's WebSocket address (ws://127.0.0.1:18789); http(s) addresses are taken as ws(s).</summary>
    public Uri? Endpoint { get; init; }

    /// <summary>The gateway token (<c>gateway.auth.token</c>).</summary>
    public string? Token { get; init; }

    /// <summary>The gateway agent that runs the turns; empty leaves it to the gateway.</summary>
    public string? AgentId { get; init; }

    /// <summary>
    /// Harness id matched by Supports; blank means "openclaw".
    /// </summary>
    public string? Id { get; init; }

    /// <summary>A gateway off this machine is refused unless this is set.</summary>
    public bool DangerouslyAllowRemote { get; init; }
}

/// <summary>
/// Runs turns on an OpenClaw gateway over its WebSocket protocol (v3): answers the
/// <c>connect.challenge</c> with a <c>connect</c> request as an operator, sends the turn as an
/// <c>agent</c> request and turns the gateway's <c>agent</c> events (assistant, tool and lifecycle
/// streams) into agent events until the request's final response. Exec approvals the gateway asks
/// for (<c>exec.approval.requested</c>) go to the permission broker and are answered with
/// <c>exec.approval.resolve</c>; without a broker they are denied.
/// </summary>
public sealed class OpenClawHarness : IBrinoRexAgentHarness
{
    /// <summary>
    /// Sent as both minimum and maximum, so the connect request asks for exactly this version.
    /// </summary>
    private const int ProtocolVersion = 3;
    private readonly OpenClawHarnessOptions _options;
    /// <summary>
    /// Null means every exec approval is denied.
    /// </summary>
    private readonly ResolvingPermissionBroker? _permissionBroker;

    public OpenClawHarness(OpenClawHarnessOptions options, ResolvingPermissionBroker? permissionBroker = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _permissionBroker = permissionBroker;
        Id = string.IsNullOrWhiteSpace(options.Id) ? "openclaw" : options.Id;
    }

    public string Id { get; }

    /// <summary>
    /// Matches only on the harness id, or on the provider id when no harness id is given; unlike
    /// the CLI harnesses there is no separate provider match.
    /// </summary>
    public bool Supports(BrinoRexAgentHarnessContext context) =>
        string.Equals(context.HarnessId ?? context.ProviderId, Id, StringComparison.OrdinalIgnoreCase);

    public async IAsyncEnumerable<BrinoRexAgentEvent> RunAsync(
        BrinoRexPreparedAgentTurn turn,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(turn);
        // An unusable or refused endpoint fails before any connection is tried, with code
        // OpenClawRefused.
        if (GatewayAddress(out var refusal) is not { } address)
        {
            yield return Failed(turn.TurnId, refusal!, "OpenClawRefused");
            yield break;
        }

        using var socket = new ClientWebSocket();
        string? connectError = null;
        try
        {
            await socket.ConnectAsync(address, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or HttpRequestException or IOException or OperationCanceledException)
        {
            connectError = ex.Message;
        }

        // Checked before the connect error, so a connect aborted by cancellation is reported as
        // cancelled, not as unreachable.
        if (cancellationToken.IsCancellationRequested)
        {
            yield return new BrinoRexAgentTurnCancelledEvent(turn.TurnId, "Stopped by the user.");
            yield break;
        }

        if (connectError is not null)
        {
            yield return Failed(turn.TurnId, $"Could not reach the OpenClaw gateway at {address}: {connectError}", "OpenClawUnreachable");
            yield break;
        }

        // Per-turn buffers, playing the part CliTurnState plays for the CLI harnesses: streamed
        // text, successful tool results and tool names by call id.
        var text = new StringBuilder();
        var toolResults = new List<BrinoRexToolResult>();
        var toolNames = new Dictionary<string, string>(StringComparer.Ordinal);
        // Fresh ids for the connect and agent requests let their responses be told apart in the
        // loop below.
        var connectId = Guid.NewGuid().ToString("N");
        var agentId = Guid.NewGuid().ToString("N");
        // Keeps a later challenge from triggering a second connect once the connection is
        // established.
        var connected = false;
        while (true)
        {
            JsonObject? frame;
            try
            {
                // Cancellation and socket errors both yield a null frame; the checks below tell
                // the two apart.
                frame = await ReceiveAsync(socket, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or WebSocketException)
            {
                frame = null;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                yield return new BrinoRexAgentTurnCancelledEvent(turn.TurnId, "Stopped by the user.");
                yield break;
            }

            if (frame is null)
            {
                yield return Failed(turn.TurnId, "The OpenClaw gateway closed the connection before the turn ended.", "OpenClawClosed");
                yield break;
            }

            var type = Text(frame["type"]);
            var payload = frame["payload"] as JsonObject;
            // Events never end the turn by themselves; only responses do.
            if (type == "event")
            {
                switch (Text(frame["event"]))
                {
                    case "connect.challenge" when !connected:
                        await SendAsync(socket, Request(connectId, "connect", ConnectParams()), cancellationToken).ConfigureAwait(false);
                        break;
                    case "exec.approval.requested" when payload is not null:
                        await foreach (var evt in ApproveExecAsync(socket, turn, payload, cancellationToken).ConfigureAwait(false))
                            yield return evt;
                        break;
                    case "agent" when payload is not null:
                        foreach (var evt in TranslateAgentEvent(turn.TurnId, payload, text, toolResults, toolNames))
                            yield return evt;
                        break;
                }

                continue;
            }

            // Frames that are neither events nor responses are ignored, as are responses to other
            // ids, such as those answering exec.approval.resolve requests.
            if (type != "res")
                continue;
            var id = Text(frame["id"]);
            // ok counts only when it is the JSON boolean true.
            var ok = frame["ok"] is JsonValue okValue && okValue.TryGetValue<bool>(out var flag) && flag;
            if (id == connectId)
            {
                if (!ok)
                {
                    yield return Failed(turn.TurnId, $"The OpenClaw gateway refused the connection: {ErrorText(frame)}", "OpenClawUnauthorized");
                    yield break;
                }

                // The agent request is sent only after the connect response succeeds.
                connected = true;
                await SendAsync(socket, Request(agentId, "agent", AgentParams(turn)), cancellationToken).ConfigureAwait(false);
            }
            else if (id == agentId)
            {
                if (!ok || Text(payload?["status"]) is "error" or "failed")
                {
                    yield return Failed(turn.TurnId, ErrorText(frame), "OpenClawFailed");
                    yield break;
                }

                // The agent request is answered twice: "accepted" at once, the final answer when the run ends.
                if (Text(payload?["status"]) == "accepted")
                    continue;
                // Streamed deltas win; otherwise the final payload's non-empty texts are joined
                // with newlines, so payloads [{"text":"a"},{"text":""},{"text":"b"}] give "a" and
                // "b" on two lines.
                var finalText = text.Length > 0
                    ? text.ToString()
                    : string.Join("\n", (payload?["result"]?["payloads"] as JsonArray ?? []).Select(p => Text(p?["text"])).Where(t => !string.IsNullOrEmpty(t)));
                var message = new BrinoRexAgentMessage(BrinoRexAgentRole.Assistant, finalText);
                yield return new BrinoRexAgentMessageCompletedEvent(turn.TurnId, message);
                yield return new BrinoRexAgentTurnCompletedEvent(turn.TurnId, new BrinoRexAgentTurnResult(turn.TurnId, turn.Input.SessionId, BrinoRexAgentTurnStatus.Completed)
                {
                    Message = message,
                    ToolResults = toolResults,
                });
                // Only the sending side is closed, and close errors are ignored; the socket itself
                // is disposed by the using above when the method returns.
                try
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "turn done", CancellationToken.None).ConfigureAwait(false);
                }
                catch (WebSocketException)
                {
                }

                yield break;
            }
        }
    }

    /// <summary>The ws(s) address of the gateway, or null with the reason it is refused.</summary>
    private Uri? GatewayAddress(out string? refusal)
    {
        refusal = null;
        var endpoint = _options.Endpoint;
        if (endpoint is null || !endpoint.IsAbsoluteUri)
        {
            refusal = "No OpenClaw gateway endpoint is configured.";
            return null;
        }

        var scheme = endpoint.Scheme switch
        {
            "ws" or "http" => "ws",
            "wss" or "https" => "wss",
            _ => null,
        };
        if (scheme is null)
        {
            refusal = $"'{endpoint}' is not a WebSocket address.";
            return null;
        }

        // Only the host is checked, without name resolution; port and path are kept as given.
        if (!_options.DangerouslyAllowRemote && !IsLoopback(endpoint.Host))
        {
            refusal = $"The OpenClaw gateway at {endpoint.Host} is not on this machine; remote gateways are refused unless DangerouslyAllowRemote is set.";
            return null;
        }

        return new UriBuilder(endpoint) { Scheme = scheme }.Uri;
    }

    private static bool IsLoopback(string host) =>
        string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
        || (IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip));

    private JsonObject ConnectParams()
    {
        // Connects as an operator with read, write and approvals scopes.
        var parameters = new JsonObject
        {
            ["minProtocol"] = ProtocolVersion,
            ["maxProtocol"] = ProtocolVersion,
            ["client"] = new JsonObject { ["id"] = "brinorex", ["version"] = "1.0.0", ["platform"] = Environment.OSVersion.Platform.ToString(), ["mode"] = "backend" },
            ["role"] = "operator",
            ["scopes"] = new JsonArray("operator.read", "operator.write", "operator.approvals"),
        };
        // The auth object is sent only when a token is configured.
        if (!string.IsNullOrEmpty(_options.Token))
            parameters["auth"] = new JsonObject { ["token"] = _options.Token };
        return parameters;
    }

    private JsonObject AgentParams(BrinoRexPreparedAgentTurn turn)
    {
        // The message is the last user message, or the input's user message when there is none,
        // the same choice the CLI harnesses make; the turn id serves as the idempotency key.
        var parameters = new JsonObject
        {
            ["message"] = turn.Messages.LastOrDefault(m => m.Role == BrinoRexAgentRole.User)?.Content ?? turn.Input.UserMessage.Content,
            // One gateway session per BrinoRex session, so the gateway keeps the conversation.
            ["sessionKey"] = $"brinorex:{turn.Input.SessionId}",
            ["idempotencyKey"] = turn.TurnId,
        };
        // Agent id and extra system prompt are included only when set.
        if (!string.IsNullOrWhiteSpace(_options.AgentId))
            parameters["agentId"] = _options.AgentId;
        if (!string.IsNullOrWhiteSpace(turn.SystemPrompt))
            parameters["extraSystemPrompt"] = turn.SystemPrompt;
        return parameters;
    }

    private async IAsyncEnumerable<BrinoRexAgentEvent> ApproveExecAsync(
        ClientWebSocket socket,
        BrinoRexPreparedAgentTurn turn,
        JsonObject payload,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The gateway's approval id serves as both call id and approval id and is echoed back in
        // the resolve request; a fresh GUID is used when it is missing.
        var approvalId = Text(payload["id"]) ?? Guid.NewGuid().ToString("N");
        var command = Text(payload["request"]?["command"]) ?? string.Empty;
        var call = new BrinoRexToolCall(approvalId, "exec", new JsonObject { ["command"] = command }, new BrinoRexToolCallContext(turn.Input.SessionId, turn.TurnId)) { RequestedBy = Id };
        var tool = new BrinoRexToolDefinition("exec", $"Run: {command}", JsonDocument.Parse("{}").RootElement);
        var approval = new BrinoRexPendingApproval(approvalId, call, tool, Text(payload["request"]?["cwd"]), DateTimeOffset.UtcNow);
        // Yielded before the broker is awaited, so consumers see the pending approval first.
        yield return new BrinoRexAgentPermissionRequestedEvent(turn.TurnId, approval);

        var approved = _permissionBroker is not null && await _permissionBroker.RequestAsync(approval, cancellationToken).ConfigureAwait(false);
        // Approval only ever grants a single run (allow-once); without a broker the answer is
        // deny.
        var parameters = new JsonObject { ["id"] = approvalId, ["decision"] = approved ? "allow-once" : "deny" };
        // The resolve request gets its own id; its response matches neither tracked id and is
        // ignored by RunAsync.
        await SendAsync(socket, Request(Guid.NewGuid().ToString("N"), "exec.approval.resolve", parameters), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Works on the buffers RunAsync owns: assistant deltas go into text, successful tool results
    /// into toolResults and names into toolNames. Other streams, and tool phases other than start
    /// and result, yield nothing.
    /// </summary>
    private static IEnumerable<BrinoRexAgentEvent> TranslateAgentEvent(
        string turnId,
        JsonObject payload,
        StringBuilder text,
        List<BrinoRexToolResult> toolResults,
        Dictionary<string, string> toolNames)
    {
        var data = payload["data"] as JsonObject;
        switch (Text(payload["stream"]))
        {
            case "assistant" when Text(data?["delta"]) is { Length: > 0 } delta:
                text.Append(delta);
                yield return new BrinoRexAgentTextDeltaEvent(turnId, delta);
                break;
            case "thinking" when Text(data?["delta"]) is { Length: > 0 } thought:
                yield return new BrinoRexAgentReasoningDeltaEvent(turnId, thought);
                break;
            case "tool" when data is not null:
                var callId = Text(data["toolCallId"]) ?? Guid.NewGuid().ToString("N");
                // A result frame without a name takes the one recorded at start, else "tool".
                var name = Text(data["name"]) ?? toolNames.GetValueOrDefault(callId) ?? "tool";
                if (Text(data["phase"]) == "start")
                {
                    toolNames[callId] = name;
                    yield return new BrinoRexAgentToolCallStartedEvent(turnId, new BrinoRexToolCall(callId, name, data["args"]?.DeepClone() as JsonObject));
                }
                else if (Text(data["phase"]) == "result")
                {
                    var output = Text(data["result"]);
                    // A failed result gets a failed event and is left out of toolResults.
                    if (data["isError"] is JsonValue isError && isError.TryGetValue<bool>(out var failed) && failed)
                    {
                        yield return new BrinoRexAgentToolCallFailedEvent(turnId, callId, name, new BrinoRexAgentError(output ?? "The tool failed."));
                    }
                    else
                    {
                        var result = new BrinoRexToolResult(callId, name, true) { Summary = output };
                        toolResults.Add(result);
                        yield return new BrinoRexAgentToolCallCompletedEvent(turnId, result);
                    }
                }

                break;
        }
    }

    /// <summary>
    /// Every request has the shape {"type":"req","id":…,"method":…,"params":…}.
    /// </summary>
    private static JsonObject Request(string id, string method, JsonObject parameters) =>
        new() { ["type"] = "req", ["id"] = id, ["method"] = method, ["params"] = parameters };

    private static BrinoRexAgentTurnFailedEvent Failed(string turnId, string message, string code) =>
        new(turnId, new BrinoRexAgentError(message, code));

    /// <summary>
    /// Tries the frame's error message, then the payload's error, then its summary, then a fixed
    /// text.
    /// </summary>
    private static string ErrorText(JsonObject frame) =>
        Text(frame["error"]?["message"]) ?? Text(frame["payload"]?["error"]) ?? Text(frame["payload"]?["summary"]) ?? "The OpenClaw gateway reported an error.";

    /// <summary>
    /// Unlike the CLI helper, arrays and objects come back as raw JSON text.
    /// </summary>
    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var s) ? s : node?.ToJsonString();

    /// <summary>
    /// Each frame goes out as one complete UTF-8 text message.
    /// </summary>
    private static async Task SendAsync(ClientWebSocket socket, JsonObject frame, CancellationToken cancellationToken) =>
        await socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);

    /// <summary>The next text frame as JSON; null once the gateway closes.</summary>
    private static async Task<JsonObject?> ReceiveAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // One 8 KB buffer is reused for every read; larger messages arrive in several reads,
        // appended to the stream until EndOfMessage.
        var buffer = new byte[8192];
        while (true)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
                // A close frame returns null even in the middle of a message.
                if (result.MessageType == WebSocketMessageType.Close)
                    return null;
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            // Binary messages, non-object JSON and unparsable text are skipped, and the next
            // message is read.
            if (result.MessageType != WebSocketMessageType.Text)
                continue;
            try
            {
                if (JsonNode.Parse(message.ToArray()) is JsonObject frame)
                    return frame;
            }
            catch (JsonException)
            {
            }
        }
    }
}

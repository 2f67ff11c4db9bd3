// Stands in for: the OpenClaw gateway (`openclaw gateway`), which OpenClawHarness reaches over its
// WebSocket protocol and which is not installed on this machine. Started as
// `brinorex-agent-cli-stub gateway [--token T]`, it listens on a free loopback port, prints its
// ws:// address as the first stdout line, and serves until stdin closes. Per connection it sends
// connect.challenge, checks the connect request (protocol 3, the token when one is set), and runs
// each "agent" request from its message: "accepted", then agent events (lifecycle, tool,
// assistant deltas) and the final response. "use exec command=…" asks the operator for an exec
// approval first (exec.approval.requested / exec.approval.resolve); it never runs the command.
// Another "use NAME" is a tool the gateway lacks; an empty message is refused.

using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

internal static class OpenClawGateway
{
    public static async Task<int> RunAsync(IReadOnlyList<string> arguments)
    {
        var tokenAt = arguments.ToList().IndexOf("--token");
        var token = tokenAt >= 0 && tokenAt + 1 < arguments.Count ? arguments[tokenAt + 1] : null;

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.Out.WriteLine($"ws://127.0.0.1:{port}/");
        Console.Out.Flush();

        var stop = Task.Run(() => Console.In.ReadToEnd());
        while (true)
        {
            var next = listener.GetContextAsync();
            if (await Task.WhenAny(next, stop) == stop)
                return 0;
            var context = await next;
            if (!context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                continue;
            }

            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            _ = Task.Run(() => ServeAsync(socket, token));
        }
    }

    private static async Task ServeAsync(WebSocket socket, string? token)
    {
        await SendAsync(socket, new JsonObject { ["type"] = "event", ["event"] = "connect.challenge", ["payload"] = new JsonObject { ["nonce"] = Guid.NewGuid().ToString("N"), ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() } });
        var connected = false;
        var approvals = 0;
        while (await ReceiveAsync(socket) is { } frame)
        {
            if (frame["type"]?.GetValue<string>() != "req")
                continue;
            var id = frame["id"]?.DeepClone();
            var parameters = frame["params"] as JsonObject ?? new JsonObject();
            var method = frame["method"]?.GetValue<string>();
            if (!connected)
            {
                var min = parameters["minProtocol"]?.GetValue<int>() ?? 0;
                var max = parameters["maxProtocol"]?.GetValue<int>() ?? 0;
                var error = method != "connect" ? "The first request must be connect."
                    : min > 3 || max < 3 ? $"Protocol {min}-{max} is not supported; this gateway speaks 3."
                    : token is not null && parameters["auth"]?["token"]?.GetValue<string>() != token ? "Unauthorized: the gateway token does not match."
                    : null;
                if (error is not null)
                {
                    await SendAsync(socket, Error(id, error));
                    await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "connect refused", CancellationToken.None);
                    return;
                }

                connected = true;
                await SendAsync(socket, Ok(id, new JsonObject { ["type"] = "hello-ok", ["protocol"] = 3, ["policy"] = new JsonObject { ["tickIntervalMs"] = 15000 } }));
                continue;
            }

            if (method != "agent")
            {
                await SendAsync(socket, Error(id, $"Unknown method {method}."));
                continue;
            }

            var message = (parameters["message"]?.GetValue<string>() ?? string.Empty).Trim();
            if (message.Length == 0)
            {
                await SendAsync(socket, Error(id, "The agent request has no message."));
                continue;
            }

            var runId = "run-" + Guid.NewGuid().ToString("N")[..8];
            var seq = 0;
            Task Agent(string stream, JsonObject data) => SendAsync(socket, new JsonObject
            {
                ["type"] = "event",
                ["event"] = "agent",
                ["payload"] = new JsonObject { ["runId"] = runId, ["seq"] = ++seq, ["stream"] = stream, ["data"] = data },
            });

            await SendAsync(socket, Ok(id, new JsonObject { ["runId"] = runId, ["status"] = "accepted" }));
            await Agent("lifecycle", new JsonObject { ["phase"] = "start" });
            var words = message.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Unlike an agent run on a real gateway, the reply here is built from the message
            // alone: its word count and the message quoted back.
            var reply = $"You wrote {words.Length} word{(words.Length == 1 ? string.Empty : "s")}: \"{message}\".";
            if (Regex.Match(message, @"\buse\s+(?<tool>[\w-]+)", RegexOptions.IgnoreCase) is { Success: true } use)
            {
                var tool = use.Groups["tool"].Value;
                var args = new JsonObject();
                foreach (Match m in Regex.Matches(message, @"(?<k>[\w-]+)\s*=\s*(?:""(?<v>[^""]*)""|(?<v>[^\s,;]+))"))
                    args[m.Groups["k"].Value] = m.Groups["v"].Value;
                string result;
                var failed = true;
                if (tool == "exec")
                {
                    var command = args["command"]?.GetValue<string>() ?? string.Empty;
                    var approvalId = $"approval-{++approvals}";
                    await SendAsync(socket, new JsonObject { ["type"] = "event", ["event"] = "exec.approval.requested", ["payload"] = new JsonObject { ["id"] = approvalId, ["request"] = new JsonObject { ["command"] = command, ["cwd"] = Environment.CurrentDirectory } } });
                    var decision = await AwaitDecisionAsync(socket, approvalId);
                    failed = decision is not ("allow-once" or "allow-always");
                    result = failed ? $"The operator denied: {command}" : $"Allowed to run {command} (the stand-in does not run it).";
                }
                else
                {
                    result = $"{tool} is not available on this gateway.";
                }

                await Agent("tool", new JsonObject { ["phase"] = "start", ["name"] = tool, ["toolCallId"] = "tool-1", ["args"] = args });
                await Agent("tool", new JsonObject { ["phase"] = "result", ["name"] = tool, ["toolCallId"] = "tool-1", ["isError"] = failed, ["result"] = result });
                reply = result + " " + reply;
            }

            var parts = reply.Split(' ');
            for (var i = 0; i < parts.Length; i += 4)
                await Agent("assistant", new JsonObject { ["delta"] = string.Join(' ', parts.Skip(i).Take(4)) + (i + 4 < parts.Length ? " " : string.Empty) });
            await Agent("lifecycle", new JsonObject { ["phase"] = "end" });
            await SendAsync(socket, Ok(id, new JsonObject { ["runId"] = runId, ["status"] = "ok", ["result"] = new JsonObject { ["payloads"] = new JsonArray(new JsonObject { ["text"] = reply }) } }));
        }
    }

    /// <summary>Reads frames until the operator resolves <paramref name="approvalId"/>; the decision, or null if the client leaves.</summary>
    private static async Task<string?> AwaitDecisionAsync(WebSocket socket, string approvalId)
    {
        while (await ReceiveAsync(socket) is { } frame)
        {
            if (frame["method"]?.GetValue<string>() != "exec.approval.resolve")
                continue;
            var parameters = frame["params"] as JsonObject;
            if (parameters?["id"]?.GetValue<string>() != approvalId)
            {
                await SendAsync(socket, Error(frame["id"]?.DeepClone(), "No such approval."));
                continue;
            }

            await SendAsync(socket, Ok(frame["id"]?.DeepClone(), new JsonObject { ["id"] = approvalId }));
            return parameters["decision"]?.GetValue<string>();
        }

        return null;
    }

    private static JsonObject Ok(JsonNode? id, JsonObject payload) => new() { ["type"] = "res", ["id"] = id?.DeepClone(), ["ok"] = true, ["payload"] = payload };

    private static JsonObject Error(JsonNode? id, string message) => new() { ["type"] = "res", ["id"] = id?.DeepClone(), ["ok"] = false, ["error"] = new JsonObject { ["message"] = message } };

    private static Task SendAsync(WebSocket socket, JsonObject frame) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);

    private static async Task<JsonObject?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        try
        {
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return null;
                }

                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
        }
        catch (WebSocketException)
        {
            return null;
        }

        return JsonNode.Parse(message.ToArray()) as JsonObject;
    }
}

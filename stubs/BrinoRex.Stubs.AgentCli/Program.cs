// Stands in for: the agent CLIs the BrinoRex harnesses start (Codex's app server, Claude Code and
// Cursor's agent CLI in stream-json print mode, Gemini CLI in stream-json mode), none of which is
// installed on this machine. It speaks each one's structured output and answers from its input:
//   - "app-server" as first argument: Codex's JSON-RPC over stdio. A prompt that names one of the
//     dynamic tools offered with turn/start ("use set-mode mode=dark") becomes an item/tool/call
//     request with name=value arguments; the client's answer is reported back in the reply. Another
//     tool named there ("use NAME …") is called on the MCP server given with
//     -c mcp_servers.NAME.url=… (and .http_headers={…}), if any.
//   - "-p" (Claude Code, Cursor): stream-json lines of type system/assistant/user/result.
//   - otherwise (Gemini CLI): stream-json lines of type init/message/tool_use/tool_result/result.
// In the print modes the prompt comes on stdin; a tool named there ("use NAME …") is reported as a
// tool call, run on the MCP server given with --mcp-config (Claude Code: initialize, then tools/call
// in the session it answers with), whose answer is reported; with no MCP server the call fails. An
// empty prompt is an error.
//   - "gateway": the OpenClaw gateway (see OpenClawGateway.cs).

using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var arguments = args.ToList();
var mcp = McpServer(arguments);
if (arguments.FirstOrDefault() == "app-server")
    return AppServer(mcp);
if (arguments.FirstOrDefault() == "gateway")
    return await OpenClawGateway.RunAsync(arguments);

var prompt = Console.In.ReadToEnd().Trim();
var claudeDialect = arguments.Contains("-p");
if (prompt.Length == 0)
{
    if (claudeDialect)
        Write(new JsonObject { ["type"] = "result", ["subtype"] = "error_during_execution", ["is_error"] = true, ["result"] = "No prompt was given on stdin." });
    else
        Console.Error.WriteLine("No prompt was given on stdin.");
    return 1;
}

var session = Guid.NewGuid().ToString("N")[..12];
var toolRequest = Regex.Match(prompt, @"\buse\s+(?<tool>[\w-]+)", RegexOptions.IgnoreCase);
var answer = Digest(prompt);
if (claudeDialect)
{
    Write(new JsonObject { ["type"] = "system", ["subtype"] = "init", ["session_id"] = session, ["cwd"] = Environment.CurrentDirectory });
    if (toolRequest.Success)
    {
        var tool = toolRequest.Groups["tool"].Value;
        Write(new JsonObject { ["type"] = "assistant", ["message"] = new JsonObject { ["content"] = new JsonArray(new JsonObject { ["type"] = "tool_use", ["id"] = "toolu_1", ["name"] = tool, ["input"] = ParseArguments(prompt) }) } });
        var (ok, output) = mcp is { } server ? CallMcpTool(server, tool, ParseArguments(prompt)) : (false, $"{tool} is not available: no MCP server is connected.");
        Write(new JsonObject { ["type"] = "user", ["message"] = new JsonObject { ["content"] = new JsonArray(new JsonObject { ["type"] = "tool_result", ["tool_use_id"] = "toolu_1", ["is_error"] = !ok, ["content"] = output }) } });
        answer = mcp is null ? $"I could not run {tool}. " + answer : $"{tool} {(ok ? "returned" : "failed")}: {output}";
    }

    foreach (var chunk in Chunks(answer))
        Write(new JsonObject { ["type"] = "assistant", ["message"] = new JsonObject { ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = chunk }) } });
    Write(new JsonObject { ["type"] = "result", ["subtype"] = "success", ["is_error"] = false, ["result"] = answer, ["session_id"] = session });
    return 0;
}

Write(new JsonObject { ["type"] = "init", ["session_id"] = session });
Write(new JsonObject { ["type"] = "message", ["role"] = "user", ["content"] = prompt });
if (toolRequest.Success)
{
    var tool = toolRequest.Groups["tool"].Value;
    Write(new JsonObject { ["type"] = "tool_use", ["tool_name"] = tool, ["tool_id"] = "tool-1", ["parameters"] = ParseArguments(prompt) });
    Write(new JsonObject { ["type"] = "tool_result", ["tool_id"] = "tool-1", ["status"] = "error", ["error"] = new JsonObject { ["message"] = $"{tool} is not available: no MCP server is connected." } });
    answer = $"I could not run {tool}. " + answer;
}

foreach (var chunk in Chunks(answer))
    Write(new JsonObject { ["type"] = "message", ["role"] = "assistant", ["content"] = chunk, ["delta"] = true });
Write(new JsonObject { ["type"] = "result", ["status"] = "success" });
return 0;

static int AppServer((string Url, JsonObject Headers)? mcp)
{
    var nextId = 100;
    while (Console.ReadLine() is { } line)
    {
        if (JsonNode.Parse(line) is not JsonObject message || message["method"] is null)
            continue;
        var id = message["id"]?.DeepClone();
        switch (message["method"]!.GetValue<string>())
        {
            case "initialize":
                Write(new JsonObject { ["id"] = id, ["result"] = new JsonObject { ["serverInfo"] = new JsonObject { ["name"] = "agent-cli-stand-in" } } });
                break;
            case "turn/start":
                var parameters = message["params"] as JsonObject ?? new JsonObject();
                var text = string.Join(" ", (parameters["input"] as JsonArray ?? []).OfType<JsonObject>().Select(i => i["text"]?.GetValue<string>())).Trim();
                var turnId = "turn-" + Guid.NewGuid().ToString("N")[..8];
                Write(new JsonObject { ["id"] = id, ["result"] = new JsonObject { ["turn"] = new JsonObject { ["id"] = turnId, ["status"] = "inProgress" } } });
                if (text.Length == 0)
                {
                    Write(new JsonObject { ["method"] = "turn/completed", ["params"] = new JsonObject { ["turn"] = new JsonObject { ["id"] = turnId, ["status"] = "failed", ["error"] = new JsonObject { ["message"] = "The turn has no input text." } } } });
                    break;
                }

                var offered = (parameters["dynamicTools"] as JsonArray ?? []).OfType<JsonObject>().Select(t => t["name"]?.GetValue<string>()).OfType<string>().ToList();
                var tool = offered.Where(name => Regex.IsMatch(text, $@"(?<![\w-]){Regex.Escape(name)}(?![\w-])", RegexOptions.IgnoreCase)).OrderByDescending(n => n.Length).FirstOrDefault();
                var reply = Digest(text);
                if (tool is not null)
                {
                    var requestId = nextId++;
                    Write(new JsonObject { ["id"] = requestId, ["method"] = "item/tool/call", ["params"] = new JsonObject { ["threadId"] = "thread-1", ["turnId"] = turnId, ["callId"] = "call-" + requestId, ["tool"] = tool, ["arguments"] = ParseArguments(text) } });
                    reply = AwaitAnswer(requestId) is { } answer
                        ? $"{tool} {(answer["success"]?.GetValue<bool>() == true ? "returned" : "failed")}: {(answer["contentItems"] as JsonArray)?.OfType<JsonObject>().Select(c => c["text"]?.GetValue<string>()).FirstOrDefault()}"
                        : $"{tool} got no answer.";
                }
                else if (mcp is { } server && Regex.Match(text, @"\buse\s+(?<tool>[\w-]+)", RegexOptions.IgnoreCase) is { Success: true } named)
                {
                    var (ok, output) = CallMcpTool(server, named.Groups["tool"].Value, ParseArguments(text));
                    reply = $"{named.Groups["tool"].Value} {(ok ? "returned" : "failed")}: {output}";
                }

                foreach (var chunk in Chunks(reply))
                    Write(new JsonObject { ["method"] = "item/agentMessage/delta", ["params"] = new JsonObject { ["turnId"] = turnId, ["delta"] = chunk } });
                Write(new JsonObject { ["method"] = "item/completed", ["params"] = new JsonObject { ["item"] = new JsonObject { ["type"] = "agentMessage", ["text"] = reply } } });
                Write(new JsonObject { ["method"] = "turn/completed", ["params"] = new JsonObject { ["turn"] = new JsonObject { ["id"] = turnId, ["status"] = "completed" } } });
                break;
            default:
                if (id is not null)
                    Write(new JsonObject { ["id"] = id, ["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Unknown method." } });
                break;
        }
    }

    return 0;
}

static JsonObject? AwaitAnswer(int requestId)
{
    while (Console.ReadLine() is { } line)
    {
        if (JsonNode.Parse(line) is JsonObject message && message["method"] is null && message["id"]?.GetValue<int>() == requestId)
            return message["result"] as JsonObject;
    }

    return null;
}

/// <summary>
/// The MCP server the CLI was given: the first of Claude Code's --mcp-config servers, or Codex's
/// -c mcp_servers.NAME.url="…" with its -c mcp_servers.NAME.http_headers={"Header"="value"}.
/// </summary>
static (string Url, JsonObject Headers)? McpServer(List<string> arguments)
{
    var config = arguments.IndexOf("--mcp-config") is var at and >= 0 && at + 1 < arguments.Count ? arguments[at + 1] : null;
    if (config is not null && (JsonNode.Parse(config)?["mcpServers"] as JsonObject)?.FirstOrDefault().Value is JsonObject server && server["url"]?.GetValue<string>() is { } url)
        return (url, server["headers"] as JsonObject ?? new JsonObject());

    var settings = arguments.Where((_, index) => index > 0 && arguments[index - 1] == "-c").ToList();
    var codexUrl = settings.Select(setting => Regex.Match(setting, @"^mcp_servers\.[\w-]+\.url=""(?<url>[^""]+)""$")).FirstOrDefault(match => match.Success);
    if (codexUrl is null)
        return null;
    var headers = new JsonObject();
    foreach (var setting in settings.Where(setting => Regex.IsMatch(setting, @"^mcp_servers\.[\w-]+\.http_headers=")))
    {
        foreach (Match header in Regex.Matches(setting, @"""(?<k>[^""]+)""\s*=\s*""(?<v>[^""]*)"""))
            headers[header.Groups["k"].Value] = header.Groups["v"].Value;
    }

    return (codexUrl.Groups["url"].Value, headers);
}

/// <summary>
/// Runs the tool on the MCP server as an MCP client does: initialize (with the configured headers),
/// then tools/call in the session the server answered with. Whether it succeeded, and its text.
/// </summary>
static (bool Ok, string Output) CallMcpTool((string Url, JsonObject Headers) server, string tool, JsonObject arguments)
{
    // A call the app holds for the user's approval is answered when the user decides.
    using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    static bool IsSessionHeader(string name) => name.Equals("Mcp-Session-Id", StringComparison.OrdinalIgnoreCase);
    var session = server.Headers.FirstOrDefault(header => IsSessionHeader(header.Key)).Value?.GetValue<string>();
    JsonObject? Post(JsonObject message)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, server.Url) { Content = new StringContent(message.ToJsonString(), Encoding.UTF8, "application/json") };
        foreach (var (name, value) in server.Headers.Where(header => !IsSessionHeader(header.Key)))
            request.Headers.TryAddWithoutValidation(name, value?.GetValue<string>());
        if (session is not null)
            request.Headers.TryAddWithoutValidation("Mcp-Session-Id", session);
        using var response = http.Send(request);
        if (response.Headers.TryGetValues("Mcp-Session-Id", out var ids))
            session = ids.First();
        return JsonNode.Parse(response.Content.ReadAsStream()) as JsonObject;
    }

    try
    {
        var init = Post(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "initialize", ["params"] = new JsonObject { ["protocolVersion"] = "2025-06-18", ["capabilities"] = new JsonObject(), ["clientInfo"] = new JsonObject { ["name"] = "agent-cli-stand-in" } } });
        if (init?["error"]?["message"]?.GetValue<string>() is { } initError)
            return (false, initError);
        var reply = Post(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 2, ["method"] = "tools/call", ["params"] = new JsonObject { ["name"] = tool, ["arguments"] = arguments } });
        if (reply?["result"] is not JsonObject result)
            return (false, reply?["error"]?["message"]?.GetValue<string>() ?? "The MCP server sent no answer.");
        var text = string.Join("\n", (result["content"] as JsonArray ?? []).OfType<JsonObject>().Select(c => c["text"]?.GetValue<string>()).OfType<string>());
        return (result["isError"]?.GetValue<bool>() != true, text);
    }
    catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException)
    {
        return (false, $"The MCP server at {server.Url} could not be reached: {ex.Message}");
    }
}

static string Digest(string text)
{
    var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    return $"You wrote {words.Length} word{(words.Length == 1 ? string.Empty : "s")}: \"{text}\".";
}

/// <summary>Arguments written as name=value (or name="two words", name='with "quotes"').</summary>
static JsonObject ParseArguments(string text)
{
    var result = new JsonObject();
    foreach (Match match in Regex.Matches(text, @"(?<k>[\w-]+)\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s,;]+))"))
        result[match.Groups["k"].Value] = match.Groups["v"].Value;
    return result;
}

static IEnumerable<string> Chunks(string text)
{
    // Streams the reply a few words at a time, as the CLIs do.
    var words = text.Split(' ');
    for (var i = 0; i < words.Length; i += 4)
        yield return string.Join(' ', words.Skip(i).Take(4)) + (i + 4 < words.Length ? " " : string.Empty);
}

static void Write(JsonObject line)
{
    Console.Out.WriteLine(line.ToJsonString());
    Console.Out.Flush();
}

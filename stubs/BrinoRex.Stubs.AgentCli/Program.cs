// Stands in for: the agent CLIs the BrinoRex harnesses start (Codex's app server, Claude Code and
// Cursor's agent CLI in stream-json print mode, Gemini CLI in stream-json mode), none of which is
// installed on this machine. It speaks each one's structured output and answers from its input:
//   - "app-server" as first argument: Codex's JSON-RPC over stdio. A prompt that names one of the
//     dynamic tools offered with turn/start ("use set-mode mode=dark") becomes an item/tool/call
//     request with name=value arguments; the client's answer is reported back in the reply.
//   - "-p" (Claude Code, Cursor): stream-json lines of type system/assistant/user/result.
//   - otherwise (Gemini CLI): stream-json lines of type init/message/tool_use/tool_result/result.
// In the print modes the prompt comes on stdin; a tool named there ("use NAME …") is reported as a
// tool call that fails, as the stand-in has no MCP client to run it. An empty prompt is an error.
//   - "gateway": the OpenClaw gateway (see OpenClawGateway.cs).

using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var arguments = args.ToList();
if (arguments.FirstOrDefault() == "app-server")
    return AppServer();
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
        Write(new JsonObject { ["type"] = "user", ["message"] = new JsonObject { ["content"] = new JsonArray(new JsonObject { ["type"] = "tool_result", ["tool_use_id"] = "toolu_1", ["is_error"] = true, ["content"] = $"{tool} is not available: no MCP server is connected." }) } });
        answer = $"I could not run {tool}. " + answer;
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

static int AppServer()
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

static string Digest(string text)
{
    var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    return $"You wrote {words.Length} word{(words.Length == 1 ? string.Empty : "s")}: \"{text}\".";
}

/// <summary>Arguments written as name=value (or name="two words").</summary>
static JsonObject ParseArguments(string text)
{
    var result = new JsonObject();
    foreach (Match match in Regex.Matches(text, @"(?<k>[\w-]+)\s*=\s*(?:""(?<v>[^""]*)""|(?<v>[^\s,;]+))"))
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

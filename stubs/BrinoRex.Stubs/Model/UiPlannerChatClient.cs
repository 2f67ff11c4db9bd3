// Stands in for: the language model that plans the diagnostics UI operator's work (behind IChatClient), which is not
// reachable from this machine. It plans from what it is sent: the task line and the planning context JSON. With page
// controls in the context it picks the control whose name shares the most words with the task and types the task's
// quoted text into it (or clicks it); with only a route catalog it picks the page whose name or route the task names.

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.AI;

namespace BrinoRex.Stubs.Model;

public sealed class UiPlannerChatClient : IChatClient
{
    public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        var text = messages.LastOrDefault(m => m.Role == ChatRole.User)?.Text ?? string.Empty;
        var task = Regex.Match(text, @"^Task:\s*(.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();
        var start = text.IndexOf('{');
        var context = start < 0 ? null : JsonNode.Parse(text[start..]) as JsonObject;
        var words = Words(task);
        var quoted = Regex.Match(task, "\"([^\"]+)\"");

        // Quoted text is typed, so only a control that takes typing can receive it.
        var control = Objects(context, "controls")
            .Where(c => c["selector"] is not null || c["objectId"] is not null)
            .Where(c => !quoted.Success || c["actions"] is not JsonArray actions || actions.Any(a => a?.ToString() == "type"))
            .Select(c => (Control: c, Score: Words(c["name"]?.ToString()).Count(words.Contains)))
            .Where(c => c.Score > 0)
            .OrderByDescending(c => c.Score)
            .Select(c => c.Control)
            .FirstOrDefault();
        var page = Objects(context, "pages").Concat(Objects(context, "staticPages"))
            .Select(p => (Route: p["route"]?.ToString(), Score: Words((p["name"] ?? p["displayName"])?.ToString() + " " + p["route"]).Count(words.Contains)))
            .Where(p => p.Route is not null && p.Score > 0)
            .OrderByDescending(p => p.Score)
            .Select(p => p.Route)
            .FirstOrDefault();

        var reply = new JsonObject { ["operationKind"] = "virtualInput", ["targetRoute"] = page, ["confidence"] = control is null && page is null ? 0.2 : 0.8 };
        if (control is not null)
        {
            var target = control["objectId"] is { } id ? new JsonObject { ["objectId"] = id.ToString() } : new JsonObject { ["selector"] = control["selector"]!.ToString() };
            var action = quoted.Success
                ? new JsonObject { ["type"] = "type", ["target"] = target, ["text"] = quoted.Groups[1].Value }
                : new JsonObject { ["type"] = "click", ["target"] = target };
            reply["planJson"] = new JsonObject { ["actions"] = new JsonArray(action) }.ToJsonString();
        }

        return Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, reply.ToJsonString())));
    }

    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var response = await GetResponseAsync(messages, options, cancellationToken).ConfigureAwait(false);
        foreach (var update in response.ToChatResponseUpdates())
            yield return update;
    }

    public object? GetService(Type serviceType, object? serviceKey = null) =>
        serviceKey is null && serviceType.IsInstanceOfType(this) ? this : null;

    public void Dispose()
    {
    }

    private static HashSet<string> Words(string? text) =>
        Regex.Matches(text?.ToLowerInvariant() ?? string.Empty, @"[\p{L}\p{N}]+").Select(m => m.Value).Where(w => w.Length > 2).ToHashSet();

    // Every object in the named arrays anywhere in the context.
    private static IEnumerable<JsonObject> Objects(JsonNode? node, string arrayName) => node switch
    {
        JsonObject obj => obj.SelectMany(p => p.Key == arrayName && p.Value is JsonArray array
            ? array.OfType<JsonObject>()
            : Objects(p.Value, arrayName)),
        JsonArray array => array.SelectMany(item => Objects(item, arrayName)),
        _ => [],
    };
}

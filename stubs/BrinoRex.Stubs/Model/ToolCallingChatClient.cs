// Stands in for: the language model behind IChatClient (an OpenAI-compatible chat endpoint), which
// is not reachable from this machine. It answers from what it is sent: a user message that names one
// of the offered tools ("use set-mode mode=Dark") becomes a tool call with those arguments; tool
// results sent back are summed up in the reply; any other message is answered with a digest of it.

using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.AI;

namespace BrinoRex.Stubs.Model;

public sealed class ToolCallingChatClient : IChatClient
{
    public Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var history = messages.ToList();
        var last = history.LastOrDefault();
        if (last is null)
            return Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, "I was sent no messages.")));

        // Tool results came back: report them.
        var results = last.Contents.OfType<FunctionResultContent>().ToList();
        if (results.Count > 0)
        {
            var reply = new StringBuilder();
            foreach (var result in results)
            {
                var name = FindCallName(history, result.CallId) ?? result.CallId;
                reply.Append(reply.Length == 0 ? string.Empty : " ").Append($"{name} returned: {FirstLine(result.Result?.ToString())}");
            }

            return Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, reply.ToString())));
        }

        var text = last.Text ?? string.Empty;
        var tool = options?.Tools?.OfType<AIFunctionDeclaration>()
            .Where(t => Regex.IsMatch(text, $@"(?<![\w-]){Regex.Escape(t.Name)}(?![\w-])", RegexOptions.IgnoreCase))
            .OrderByDescending(t => t.Name.Length)
            .FirstOrDefault();
        if (tool is not null)
        {
            var call = new FunctionCallContent("call-" + Guid.NewGuid().ToString("N")[..8], tool.Name, ParseArguments(text, tool));
            return Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, [call])));
        }

        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var system = history.Where(m => m.Role == ChatRole.System).Select(m => m.Text).FirstOrDefault();
        var answer = $"You wrote {words.Length} word{(words.Length == 1 ? string.Empty : "s")}: \"{text.Trim()}\"."
            + (options?.Tools is { Count: > 0 } tools ? $" I can use {tools.Count} tool{(tools.Count == 1 ? string.Empty : "s")}." : string.Empty)
            + (string.IsNullOrWhiteSpace(system) ? string.Empty : $" Instructions: {FirstLine(system)}");
        return Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, answer)));
    }

    /// <summary>
    /// A real streaming chat endpoint sends the reply in pieces as it is produced. This stub builds
    /// the whole response first and only then splits it into updates, so no update arrives before
    /// the full answer exists.
    /// </summary>
    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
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

    /// <summary>Arguments written as <c>name=value</c> (or <c>name="two words"</c>, <c>name='with "quotes"'</c>) for the tool's declared properties.</summary>
    private static Dictionary<string, object?> ParseArguments(string text, AIFunctionDeclaration tool)
    {
        var arguments = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (!tool.JsonSchema.TryGetProperty("properties", out var properties) || properties.ValueKind != JsonValueKind.Object)
            return arguments;

        foreach (var property in properties.EnumerateObject())
        {
            var match = Regex.Match(text, $@"(?<![\w-]){Regex.Escape(property.Name)}\s*[=:]\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s,;]+))", RegexOptions.IgnoreCase);
            if (!match.Success)
                continue;
            var raw = match.Groups["v"].Value;
            var type = property.Value.TryGetProperty("type", out var t) ? t.GetString() : "string";
            arguments[property.Name] = type switch
            {
                "integer" when long.TryParse(raw, out var whole) => whole,
                "number" when double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) => number,
                "boolean" when bool.TryParse(raw, out var flag) => flag,
                _ => raw,
            };
        }

        return arguments;
    }

    private static string? FindCallName(IEnumerable<ChatMessage> history, string callId) =>
        history.SelectMany(m => m.Contents).OfType<FunctionCallContent>().FirstOrDefault(c => c.CallId == callId)?.Name;

    private static string FirstLine(string? text)
    {
        var value = (text ?? string.Empty).Trim();
        var end = value.IndexOf('\n');
        return end < 0 ? value : value[..end].Trim();
    }
}

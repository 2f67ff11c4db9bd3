using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.JSInterop;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// JS-invokable bridge exposing the object registry to the browser terminal, so the terminal can discover the live agent
/// objects and call their members. All the work is delegated to the injected agent object registry
/// (such as <see cref="SxAgentObjectRegistry"/>).
/// </summary>
public sealed class SxAgentObjectTerminalBridge
{
    private static readonly IReadOnlyDictionary<string, object?> EmptyArguments = new Dictionary<string, object?>(0, StringComparer.Ordinal);

    private readonly IBrinoRexAgentObjectRegistry _registry;

    public SxAgentObjectTerminalBridge(IBrinoRexAgentObjectRegistry registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    [JSInvokable]
    public IReadOnlyList<BrinoRexAgentObjectDescriptor> ListAgentObjects() => _registry.ListObjects();

    [JSInvokable]
    public BrinoRexAgentObjectDescriptor? FindAgentObject(string? query)
    {
        // A blank query returns null here instead of reaching the registry.
        return string.IsNullOrWhiteSpace(query) ? null : _registry.FindObject(query);
    }

    [JSInvokable]
    public async ValueTask<BrinoRexToolResult> InvokeAgentObject(string objectQuery, string memberName, JsonElement arguments)
    {
        // The JS side supplies no cancellation token, so invocations run to completion.
        return await _registry.InvokeAsync(objectQuery, memberName, ToArguments(arguments)).ConfigureAwait(false);
    }

    private static IReadOnlyDictionary<string, object?>? ToArguments(JsonElement arguments)
    {
        // Missing, null and non-object argument payloads all become an empty map, so an array or
        // scalar is silently ignored rather than rejected.
        if (arguments.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return EmptyArguments;
        }

        if (arguments.ValueKind != JsonValueKind.Object)
        {
            return EmptyArguments;
        }

        // Argument names are case-sensitive; a repeated JSON property keeps its last value.
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var property in arguments.EnumerateObject())
        {
            // Each non-null argument is passed on as a System.Text.Json.Nodes value.
            values[property.Name] = property.Value.ValueKind == JsonValueKind.Null ? null : JsonNode.Parse(property.Value.GetRawText()!);
        }

        return values;
    }
}

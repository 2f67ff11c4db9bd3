/*
 * Exposes the app's tools over the MCP JSON-RPC protocol and binds MCP session ids to the services
 * of the agent run that owns them. An agent run calls Bind on the session-scope registry and
 * disposes the handle when it ends. While a session is bound, BrinoRexMcpServer lists that run's
 * tool surface and routes tools/call through a dispatcher built from the run's services, inside
 * that run's scope. Unbound or unknown sessions fall back to the exporter's tool list and the
 * shared dispatcher. HandleAsync returns one reply object per request, or null for a notification.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.AI.Runtime.Tools;

/// <summary>A session's tool surface, bound while an agent run that owns the session is active.</summary>
public sealed record BrinoRexMcpSessionScope(string SessionId, IServiceProvider Services, IBrinoRexToolRegistry? ToolSurface);

/// <summary>Maps MCP session ids to the scope (and tool surface) of the run that owns them.</summary>
public interface IBrinoRexMcpSessionScopeRegistry
{
    IDisposable Bind(string sessionId, IServiceProvider services, IBrinoRexToolRegistry? toolSurface);

    BrinoRexMcpSessionScope? Find(string? sessionId);
}

public sealed class InMemoryBrinoRexMcpSessionScopeRegistry : IBrinoRexMcpSessionScopeRegistry
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, BrinoRexMcpSessionScope> _scopes = new(StringComparer.Ordinal);

    public IDisposable Bind(string sessionId, IServiceProvider services, IBrinoRexToolRegistry? toolSurface)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentNullException.ThrowIfNull(services);
        var scope = new BrinoRexMcpSessionScope(sessionId, services, toolSurface);
        // Binding an id that is already bound replaces the earlier scope.
        _scopes[sessionId] = scope;
        return new Unbind(this, scope);
    }

    public BrinoRexMcpSessionScope? Find(string? sessionId) =>
        sessionId is not null && _scopes.TryGetValue(sessionId, out var scope) ? scope : null;

    private sealed class Unbind(InMemoryBrinoRexMcpSessionScopeRegistry owner, BrinoRexMcpSessionScope scope) : IDisposable
    {
        /// <summary>
        /// Removes the entry only if it still holds an equal scope. This is an atomic
        /// compare-and-remove on the concurrent dictionary, so disposing an older handle does not
        /// drop a later Bind of the same id.
        /// </summary>
        public void Dispose() =>
            ((ICollection<KeyValuePair<string, BrinoRexMcpSessionScope>>)owner._scopes).Remove(new(scope.SessionId, scope));
    }
}

/// <summary>
/// MCP server (JSON-RPC 2.0, protocol 2025-06-18) over the app's tools: <c>initialize</c>,
/// <c>ping</c>, <c>tools/list</c> (the exported capabilities) and <c>tools/call</c> (through the
/// dispatcher, so the permission policy applies; in a bound session, the approval rule of the run
/// that owns it).
/// </summary>
public sealed class BrinoRexMcpServer
{
    public const string ProtocolVersion = "2025-06-18";

    private readonly IBrinoRexAgentCapabilityExporter _exporter;
    private readonly IBrinoRexToolDispatcher _dispatcher;
    private readonly IBrinoRexMcpSessionScopeRegistry? _sessionScopeRegistry;

    public BrinoRexMcpServer(
        IBrinoRexAgentCapabilityExporter exporter,
        IBrinoRexToolDispatcher dispatcher,
        IBrinoRexMcpSessionScopeRegistry? sessionScopeRegistry = null)
    {
        _exporter = exporter ?? throw new ArgumentNullException(nameof(exporter));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _sessionScopeRegistry = sessionScopeRegistry;
    }

    /// <summary>Handles one JSON-RPC message; null for a notification (no reply).</summary>
    public async ValueTask<JsonObject?> HandleAsync(JsonObject request, string? sessionId = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cloned because a JsonNode can have only one parent; the original still belongs to the
        // request and could not be placed in the reply.
        var id = request["id"]?.DeepClone();
        var method = request["method"] is JsonValue m && m.TryGetValue<string>(out var text) ? text : null;
        // A message without a string method gets an error reply even when it has no id.
        if (method is null)
            return Error(id, -32600, "Invalid request: missing method.");

        // Only an absent id key marks a notification; an explicit "id": null still gets a reply.
        var isNotification = !request.ContainsKey("id");
        var parameters = request["params"] as JsonObject;
        try
        {
            // Methods under notifications/ give a null result, which becomes an empty result
            // object for a request that has an id. tools/call runs even for a notification; only
            // its reply is dropped. Exceptions other than the two caught below propagate to the
            // caller.
            JsonNode? result = method switch
            {
                "initialize" => Initialize(parameters),
                "ping" => new JsonObject(),
                "tools/list" => ListTools(sessionId),
                "tools/call" => await CallToolAsync(parameters, sessionId, cancellationToken).ConfigureAwait(false),
                _ when method.StartsWith("notifications/", StringComparison.Ordinal) => null,
                _ => throw new McpMethodNotFoundException(method),
            };

            if (isNotification)
                return null;
            return new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result ?? new JsonObject() };
        }
        catch (McpMethodNotFoundException ex)
        {
            return isNotification ? null : Error(id, -32601, $"Method not found: {ex.Message}");
        }
        catch (McpInvalidParamsException ex)
        {
            return isNotification ? null : Error(id, -32602, ex.Message);
        }
    }

    private static JsonObject Initialize(JsonObject? parameters)
    {
        // Echoes the client's protocolVersion when it is a string, else answers with
        // ProtocolVersion.
        var requested = parameters?["protocolVersion"] is JsonValue v && v.TryGetValue<string>(out var p) ? p : ProtocolVersion;
        return new JsonObject
        {
            ["protocolVersion"] = requested,
            ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = true } },
            ["serverInfo"] = new JsonObject { ["name"] = "brinorex", ["version"] = "1.0" },
        };
    }

    private JsonObject ListTools(string? sessionId)
    {
        var tools = new JsonArray();
        foreach (var tool in ToolsFor(sessionId))
        {
            // The tool's raw JSON parameter schema is reparsed into a fresh node, so each listing
            // has its own copy. High and Critical risk levels are reported as destructive, and
            // every other level as not.
            tools.Add(new JsonObject
            {
                ["name"] = tool.Name,
                ["description"] = tool.Description,
                ["inputSchema"] = JsonNode.Parse(tool.Parameters.GetRawText()),
                ["annotations"] = new JsonObject
                {
                    ["readOnlyHint"] = tool.IsReadOnly,
                    ["destructiveHint"] = tool.RiskLevel is BrinoRexToolRiskLevel.High or BrinoRexToolRiskLevel.Critical,
                },
            });
        }

        return new JsonObject { ["tools"] = tools };
    }

    private IReadOnlyList<BrinoRexToolDefinition> ToolsFor(string? sessionId)
    {
        var scope = _sessionScopeRegistry?.Find(sessionId);
        // A bound session with a tool surface lists that surface's tools for a turn holding an
        // empty user message. sessionId is non-null here because Find returns a scope only for a
        // non-null id.
        return scope?.ToolSurface is { } surface
            ? surface.GetTools(new BrinoRexAgentTurnInput(sessionId!, new BrinoRexAgentMessage(BrinoRexAgentRole.User, string.Empty)))
            : _exporter.ExportTools();
    }

    private async ValueTask<JsonObject> CallToolAsync(JsonObject? parameters, string? sessionId, CancellationToken cancellationToken)
    {
        var name = parameters?["name"] is JsonValue n && n.TryGetValue<string>(out var s) ? s : null;
        if (string.IsNullOrWhiteSpace(name))
            throw new McpInvalidParamsException("tools/call needs a tool name.");
        // parameters is non-null here because a name was found in it. Missing arguments become an
        // empty object, and an object is cloned so the call does not take it from the request.
        // Anything else is invalid params (-32602).
        var arguments = parameters!["arguments"] switch
        {
            null => new JsonObject(),
            JsonObject obj => (JsonObject)obj.DeepClone(),
            _ => throw new McpInvalidParamsException("tools/call arguments must be an object."),
        };

        var call = new BrinoRexToolCall("mcp-" + Guid.NewGuid().ToString("N"), name!, arguments, new BrinoRexToolCallContext(sessionId))
        {
            RequestedBy = "mcp",
        };

        // The run scope is pushed only for bound sessions and is popped when the method returns,
        // after dispatch has finished.
        var scope = _sessionScopeRegistry?.Find(sessionId);
        // A bound session's call runs in the scope of the run that owns it, so owners resolve there.
        using var runScope = scope is null ? null : BrinoRexAgentRunScope.Push(scope.Services);
        var result = await (scope is null ? _dispatcher : RunDispatcher(scope, name!)).DispatchAsync(call, cancellationToken).ConfigureAwait(false);

        // Success text prefers Summary, then Data as JSON, then "ok". A failure with only
        // ErrorCode "Timeout" set reads "Timeout: tool failed".
        var text = result.Succeeded
            ? result.Summary ?? result.Data?.ToJsonString() ?? "ok"
            : $"{result.ErrorCode ?? "Error"}: {result.Error ?? "tool failed"}";
        var reply = new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
            ["isError"] = !result.Succeeded,
        };
        // Only object data becomes structuredContent; it is cloned because it still belongs to the
        // result.
        if (result.Data is JsonObject data)
            reply["structuredContent"] = data.DeepClone();
        return reply;
    }

    /// <summary>
    /// The run's own approval rule: its page's permission policy, with held calls waiting in that
    /// page's review queue, over the run's tool surface when that offers the tool, else the page's tools.
    /// </summary>
    private static DefaultBrinoRexToolDispatcher RunDispatcher(BrinoRexMcpSessionScope scope, string toolName)
    {
        // The run's surface is used only when it is also an executor and knows the tool. Otherwise
        // both registry and executor come from the run's services, which must provide them. A
        // missing policy or approval store is passed as null.
        var surface = scope.ToolSurface is IBrinoRexToolExecutor && scope.ToolSurface.Find(toolName) is not null ? scope.ToolSurface : null;
        return new DefaultBrinoRexToolDispatcher(
            surface ?? scope.Services.GetRequiredService<IBrinoRexToolRegistry>(),
            surface as IBrinoRexToolExecutor ?? scope.Services.GetRequiredService<IBrinoRexToolExecutor>(),
            permissionPolicy: scope.Services.GetService<IBrinoRexAgentPermissionPolicy>(),
            pendingApprovalStore: scope.Services.GetService<IBrinoRexPendingApprovalStore>());
    }

    private static JsonObject Error(JsonNode? id, int code, string message) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id,
        ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
    };

    private sealed class McpMethodNotFoundException(string method) : Exception(method);

    private sealed class McpInvalidParamsException(string message) : Exception(message);
}

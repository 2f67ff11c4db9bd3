/*
 * Holds tools as an ordered list of definition and handler pairs behind one lock. Register
 * replaces by name, ignoring case. GetTools and Find expose only the definitions. ExecuteAsync
 * finds the handler by trimmed, case-insensitive name, runs it outside the lock and stamps the
 * call's id on the result. Unknown tools and failing handlers come back as failed results rather
 * than exceptions, while cancellation still reaches the caller.
 */
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime;

/// <summary>In-memory tool registry that also runs its tools: each tool is registered with its handler.</summary>
public sealed class BrinoRexToolRegistry : IBrinoRexToolRegistry, IBrinoRexToolExecutor
{
    private readonly object _gate = new();
    private readonly List<(BrinoRexToolDefinition Definition, Func<BrinoRexToolCall, CancellationToken, ValueTask<BrinoRexToolResult>> Handler)> _tools = new();

    /// <summary>Adds a tool; a tool of the same name is replaced.</summary>
    public void Register(
        BrinoRexToolDefinition definition,
        Func<BrinoRexToolCall, CancellationToken, ValueTask<BrinoRexToolResult>> handler)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(handler);
        if (string.IsNullOrWhiteSpace(definition.Name))
            throw new ArgumentException("A tool needs a name.", nameof(definition));
        lock (_gate)
        {
            // Removing before adding keeps at most one entry per name ignoring case. Registering
            // "search" after "Search" replaces it and moves the tool to the end of the list.
            _tools.RemoveAll(t => string.Equals(t.Definition.Name, definition.Name, StringComparison.OrdinalIgnoreCase));
            _tools.Add((definition, handler));
        }
    }

    /// <summary>
    /// The turn input is not consulted; every registered tool is returned for every turn.
    /// </summary>
    public IReadOnlyList<BrinoRexToolDefinition> GetTools(BrinoRexAgentTurnInput input)
    {
        lock (_gate)
        {
            return _tools.Select(t => t.Definition).ToArray();
        }
    }

    public BrinoRexToolDefinition? Find(string toolName) => Lookup(toolName)?.Definition;

    public async ValueTask<BrinoRexToolResult> ExecuteAsync(BrinoRexToolCall call, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(call);
        if (Lookup(call.ToolName) is not { } tool)
        {
            return new BrinoRexToolResult(call.Id, call.ToolName, false)
            {
                Error = $"Unknown tool '{call.ToolName}'.",
                ErrorCode = "NotFound",
            };
        }

        // The filter lets OperationCanceledException escape so the caller sees cancellation. Any
        // other exception becomes an ExecutionFailed result carrying the exception's message.
        try
        {
            // Lookup has already released the lock, so a slow handler does not block Register or
            // other lookups.
            var result = await tool.Handler(call, cancellationToken).ConfigureAwait(false);
            // The result's Id is replaced with the call's id, so it pairs with its call whatever
            // the handler put there.
            return result with { Id = call.Id };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new BrinoRexToolResult(call.Id, call.ToolName, false) { Error = ex.Message, ErrorCode = "ExecutionFailed" };
        }
    }

    private (BrinoRexToolDefinition Definition, Func<BrinoRexToolCall, CancellationToken, ValueTask<BrinoRexToolResult>> Handler)? Lookup(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        lock (_gate)
        {
            foreach (var tool in _tools)
            {
                // Only the requested name is trimmed, so " Search " finds a tool registered as
                // "search".
                if (string.Equals(tool.Definition.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
                    return tool;
            }
        }

        return null;
    }
}

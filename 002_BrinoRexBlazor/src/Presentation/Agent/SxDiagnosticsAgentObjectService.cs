/*
 * Puts the diagnostics agent object service on top of the agent object registry. Listing and
 * invoking go to the registry, and every exception except cancellation becomes a failed result
 * carrying its message.
 */
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// <see cref="IDiagnosticsAgentObjectService"/> over the scope's <see cref="IBrinoRexAgentObjectRegistry"/>.
/// Failures of the registry come back as failed results, never as exceptions.
/// </summary>
public sealed class SxDiagnosticsAgentObjectService : IDiagnosticsAgentObjectService
{
    private readonly IBrinoRexAgentObjectRegistry _registry;

    public SxDiagnosticsAgentObjectService(IBrinoRexAgentObjectRegistry registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    public Task<DiagnosticsAgentObjectsResult> ListObjectsAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once, before listing; it is the only failure that surfaces as an
        // exception.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            return Task.FromResult(new DiagnosticsAgentObjectsResult(true, _registry.ListObjects()));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Task.FromResult(new DiagnosticsAgentObjectsResult(false, [], ex.Message));
        }
    }

    public async Task<DiagnosticsAgentObjectInvokeResult> InvokeAsync(DiagnosticsAgentObjectInvokeRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Blank object or member names are refused before the registry is touched; both names are
        // trimmed before use.
        if (string.IsNullOrWhiteSpace(request.ObjectName) || string.IsNullOrWhiteSpace(request.MemberName))
        {
            return new DiagnosticsAgentObjectInvokeResult(false, "objectName and memberName are required.", null);
        }

        var query = request.ObjectName.Trim();
        // With a scope key, an object of that name must be listed with exactly that case-sensitive
        // context key, or the call fails before anything is invoked.
        if (!string.IsNullOrWhiteSpace(request.ScopeKey))
        {
            var scoped = _registry.ListObjects().FirstOrDefault(item =>
                string.Equals(item.Name, query, StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.AgentContextKey, request.ScopeKey, StringComparison.Ordinal));
            if (scoped is null)
            {
                return new DiagnosticsAgentObjectInvokeResult(false, $"No live agent object '{query}' has scope key '{request.ScopeKey}'.", null);
            }
        }

        try
        {
            // Each argument value is deep-cloned, so the registry receives nodes separate from the
            // request's own.
            var arguments = request.Arguments?.ToDictionary(pair => pair.Key, pair => (object?)pair.Value?.DeepClone());
            var result = await _registry.InvokeAsync(query, request.MemberName.Trim(), arguments, cancellationToken).ConfigureAwait(false);
            return new DiagnosticsAgentObjectInvokeResult(result.Succeeded, result.Error, result);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new DiagnosticsAgentObjectInvokeResult(false, ex.Message, null);
        }
    }
}

using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Calls member <see cref="MemberName"/> of live agent object <see cref="ObjectName"/>;
/// <see cref="ScopeKey"/>, when given, picks the object with that agent context key among
/// objects of the same name.
/// </summary>
public sealed record DiagnosticsAgentObjectInvokeRequest(
    string ObjectName,
    string MemberName,
    JsonObject? Arguments = null,
    string? ScopeKey = null);

public sealed record DiagnosticsAgentObjectInvokeResult(bool Succeeded, string? Error, BrinoRexToolResult? Result)
{
    public static DiagnosticsAgentObjectInvokeResult Failed(string error) => new(false, error, null);
}

public sealed record DiagnosticsAgentObjectsResult(
    bool Succeeded,
    IReadOnlyList<BrinoRexAgentObjectDescriptor> Objects,
    string? Error = null);

/// <summary>Lists the live agent objects of the foreground surface and calls their members for diagnostics tools.</summary>
public interface IDiagnosticsAgentObjectService
{
    Task<DiagnosticsAgentObjectsResult> ListObjectsAsync(CancellationToken cancellationToken = default);

    Task<DiagnosticsAgentObjectInvokeResult> InvokeAsync(DiagnosticsAgentObjectInvokeRequest request, CancellationToken cancellationToken = default);
}

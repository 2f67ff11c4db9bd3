namespace BrinoRex.Core.Services.Diagnostics;

public sealed record DiagnosticsNavigationRequest(string Route, bool Replace = false, bool ForceBrowserSync = false);

public sealed record DiagnosticsNavigationResult(bool Succeeded, string? Route, string? CurrentRoute, string? Error = null)
{
    public static DiagnosticsNavigationResult Failed(string error) => new(false, null, null, error);
}

/// <summary>Moves the app to a route on behalf of diagnostics tools.</summary>
public interface IDiagnosticsNavigationService
{
    Task<DiagnosticsNavigationResult> NavigateAsync(DiagnosticsNavigationRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Used when the host registers no navigation: every request fails with the reason.</summary>
public sealed class NullDiagnosticsNavigationService : IDiagnosticsNavigationService
{
    public static NullDiagnosticsNavigationService Instance { get; } = new();

    public Task<DiagnosticsNavigationResult> NavigateAsync(DiagnosticsNavigationRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(DiagnosticsNavigationResult.Failed("navigation is not available in this host"));
}

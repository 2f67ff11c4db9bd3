namespace BrinoRex.Blazor.Services;

/// <summary>
/// No-op implementation used when the current host platform does not expose
/// a native edit command bridge.
/// </summary>
public sealed class NullSxNativeEditDebugService : ISxNativeEditDebugService
{
    public bool IsSupported => false;

    /// <summary>
    /// Completes with null and ignores the command and text, as there is no native edit bridge
    /// here.
    /// </summary>
    public Task<string?> PerformTerminalEditCommandAsync(string command, string? text = null, CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(null);
}

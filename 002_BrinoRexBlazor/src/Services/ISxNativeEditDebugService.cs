namespace BrinoRex.Blazor.Services;

/// <summary>
/// Narrow bridge from a browser-hosted UI to the native terminal inside SX.
/// Browsers cannot programmatically trigger the built-in Edit menu clipboard/find
/// commands, so diagnostics UI routes those debug commands back to the native host.
/// </summary>
public interface ISxNativeEditDebugService
{
    bool IsSupported { get; }

    /// <summary>
    /// The command is sent to the native host, and the host returns a result string.
    /// </summary>
    Task<string> PerformTerminalEditCommandAsync(
        string command,
        string? text = null,
        CancellationToken cancellationToken = default);
}

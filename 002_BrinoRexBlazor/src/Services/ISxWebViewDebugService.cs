namespace BrinoRex.Blazor.Services;

/// <summary>
/// Narrow native-host bridge for Inspector commands that must execute against the
/// native WebView itself, for example "webview:eval" on Apple platforms.
/// </summary>
public interface ISxWebViewDebugService
{
    bool IsSupported { get; }

    /// <summary>
    /// Runs script in the native WebView, and only when IsSupported is true.
    /// </summary>
    Task<string> EvaluateAsync(string javaScript, CancellationToken cancellationToken = default);
}

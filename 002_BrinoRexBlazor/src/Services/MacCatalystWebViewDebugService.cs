namespace BrinoRex.Blazor.Services;

/// <summary>
/// Reports Mac Catalyst as supporting JavaScript evaluation in the
/// underlying <c>WKWebView</c>.
/// </summary>
public sealed class MacCatalystWebViewDebugService : ISxWebViewDebugService
{
    public bool IsSupported => true;

    public Task<string> EvaluateAsync(
        string javaScript,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is passed straight to the helper; this class adds no handling of its own.
        return MacCatalystWebViewHelper.EvaluateJavaScriptForDebugAsync(javaScript, cancellationToken);
    }
}

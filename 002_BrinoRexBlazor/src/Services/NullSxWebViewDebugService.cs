namespace BrinoRex.Blazor.Services;

/// <summary>
/// No-op implementation used when the current host platform does not expose
/// a WebView devtools bridge.
/// </summary>
public sealed class NullSxWebViewDebugService : ISxWebViewDebugService
{
    public bool IsSupported => false;

    /// <summary>
    /// Always completes with null, since there is no devtools bridge to evaluate the script.
    /// </summary>
    public Task<string?> EvaluateAsync(string javaScript, CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(null);
}

namespace BrinoRex.Blazor.Services;

/// <summary>
/// No-op implementation used when the current host platform does not expose
/// native child-window controls.
/// </summary>
public sealed class NullSxWindowService : ISxWindowService
{
    public bool IsSupported => false;

    /// <summary>
    /// Returns false so callers can tell that no child window was opened.
    /// </summary>
    public Task<bool> OpenInNewWindowAsync(SxNewWindowRequest request)
        => Task.FromResult(false);

    public Task CloseActiveWindowAsync()
        => Task.CompletedTask;
}

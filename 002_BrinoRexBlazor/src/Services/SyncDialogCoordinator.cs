namespace BrinoRex.Blazor.Services;

/// <summary>
/// Scoped relay for requests to open the sync dialog or start a sync login.
/// </summary>
public sealed class SyncDialogCoordinator : ISyncDialogCoordinator
{
    /// <inheritdoc />
    public event Action? OpenRequested;

    /// <inheritdoc />
    public event Action? LoginRequested;

    /// <inheritdoc />
    public void RequestOpen() => OpenRequested?.Invoke();

    /// <inheritdoc />
    public void RequestLogin() => LoginRequested?.Invoke();
}

/*
 * Backs a sync dialog that shows per-entity sync status and the latest sync result. From it the
 * user can start a manual sync, dismiss the result, open the full log or go to server
 * configuration. On initialization it subscribes to the status service's StateChanged event and
 * reloads the entity list whenever the service reports a change. Dispose removes that
 * subscription. Visibility is two-way bound through Visible and VisibleChanged, and each path that
 * closes the dialog updates both.
 */
using BrinoRex.Core;
using BrinoRex.Core.Sync;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

public partial class SxSyncDialog : IDisposable
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IBrinoRexLocalizer L { get; set; } = null!;
    [Inject] private ISyncStatusService StatusService { get; set; } = null!;
    [CascadingParameter] private SxAppShellNavigationContext? ShellNav { get; set; }

    [Parameter] public bool Visible { get; set; }
    [Parameter] public EventCallback<bool> VisibleChanged { get; set; }
    [Parameter] public EventCallback OnViewFullLog { get; set; }
    [Parameter] public EventCallback OnLogin { get; set; }
    [Parameter] public EventCallback OnConfigServer { get; set; }

    private IReadOnlyList<SyncEntityStatus> _entities = Array.Empty<SyncEntityStatus>();
    private bool _isSyncing;
    /// <summary>
    /// Holds the timestamp of the result the user dismissed. A result stays hidden only while
    /// LastResult keeps this exact timestamp, so a newer sync result appears again.
    /// </summary>
    private DateTimeOffset? _dismissedResultAt;

    /// <summary>
    /// A sync counts as active if this dialog started one or the service reports Syncing, so a sync
    /// started elsewhere also blocks a new one.
    /// </summary>
    private bool IsSyncActive => _isSyncing || StatusService.DisplayState == SyncDisplayState.Syncing;
    private bool CanTriggerSync => !IsSyncActive && StatusService.CheckPreconditions().CanSync;

    protected override void OnInitialized()
    {
        StatusService.StateChanged += HandleStateChanged;
        _entities = StatusService.GetEntityStatuses();
    }

    private async Task HandleSyncNow()
    {
        if (!CanTriggerSync)
        {
            return;
        }

        // The flag is set and rendered before awaiting, so the dialog shows progress for the whole
        // ManualSyncAsync call.
        _isSyncing = true;
        StateHasChanged();

        await StatusService.ManualSyncAsync();

        _isSyncing = false;
        _entities = StatusService.GetEntityStatuses();
        StateHasChanged();
    }

    private async Task HandleViewFullLog()
    {
        await OnViewFullLog.InvokeAsync();

        // If the callback already left the dialog hidden, VisibleChanged is not raised a second
        // time.
        if (!Visible)
        {
            return;
        }

        Visible = false;
        await VisibleChanged.InvokeAsync(false);
    }

    private async Task HandleVisibleChanged(bool visible)
    {
        Visible = visible;
        await VisibleChanged.InvokeAsync(visible);
    }

    private void HandleStateChanged()
    {
        _entities = StatusService.GetEntityStatuses();
        // Rendering is routed through InvokeAsync because the service may raise the event outside
        // the renderer's context; the returned task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    private SyncResult? GetVisibleResult()
    {
        if (IsSyncActive)
        {
            return null;
        }

        var result = StatusService.LastResult;
        return result is null || result.Timestamp == _dismissedResultAt ? null : result;
    }

    /// <summary>
    /// Combines every result field, so two results with the same timestamp but different counts or
    /// errors still get different keys.
    /// </summary>
    private string GetResultKey(SyncResult result)
        => $"{result.Timestamp.UtcTicks}:{result.Success}:{result.PushedCount}:{result.PulledCount}:{result.ErrorMessage}";

    private Task HandleResultDismiss()
    {
        _dismissedResultAt = StatusService.LastResult?.Timestamp;
        return Task.CompletedTask;
    }

    private string GetResultMessage(SyncResult result)
    {
        if (result.Success)
        {
            return string.Format(L["Sync.Log.Success"], result.PushedCount, result.PulledCount);
        }

        // Server configuration errors are found by a case-insensitive text match on ErrorMessage,
        // for example "No server configured", and get a dedicated message instead of the raw error
        // text.
        return IsServerConfigurationError(result.ErrorMessage)
            ? L["Sync.Issue.NoServer"]
            : string.Format(L["Sync.Log.Failed"], result.ErrorMessage ?? "Unknown error");
    }

    private bool ShouldShowConfigServerAction(SyncResult result)
        => !result.Success && IsServerConfigurationError(result.ErrorMessage);

    private static bool IsServerConfigurationError(string? errorMessage)
        => !string.IsNullOrWhiteSpace(errorMessage)
            && (errorMessage.Contains("data server not configured", StringComparison.OrdinalIgnoreCase)
                || errorMessage.Contains("no server configured", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A bound parent handler takes over completely. Otherwise the dialog closes itself and
    /// navigates to /servers, preferring the shell navigation context over NavigationManager.
    /// </summary>
    private async Task HandleConfigServerAction()
    {
        if (OnConfigServer.HasDelegate)
        {
            await OnConfigServer.InvokeAsync();
            return;
        }

        if (Visible)
        {
            Visible = false;
            await VisibleChanged.InvokeAsync(false);
        }

        if (ShellNav is not null)
        {
            await ShellNav.NavigateAsync(new SxAppShellNavigateRequest { Href = "/servers" });
            return;
        }

        Navigation.NavigateTo("/servers", forceLoad: false, replace: false);
    }

    public void Dispose()
    {
        // Without this, the service would keep calling the handler of a disposed component.
        StatusService.StateChanged -= HandleStateChanged;
    }
}

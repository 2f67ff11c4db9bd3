/*
 * Renders a compact sync status indicator whose icon and CSS class follow the status service's
 * DisplayState. It redraws on every StateChanged event until it is disposed. A click invokes the
 * parent's OnClick when one is bound; otherwise it calls the shell context's OpenSync action, if
 * present.
 */
using BrinoRex.Core.Sync;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

public partial class SxSyncIndicator : IDisposable
{
    [Inject] private ISyncStatusService StatusService { get; set; } = null!;

    [Parameter]
    public EventCallback OnClick { get; set; }

    [CascadingParameter]
    private SxAppShellContext? ShellContext { get; set; }

    protected override void OnInitialized()
    {
        StatusService.StateChanged += HandleStateChanged;
    }

    private string GetIconName()
    {
        // Pending and Syncing share the rotating arrows and Error uses cloud-bolt. Every other
        // state uses the plain cloud.
        return StatusService.DisplayState switch
        {
            SyncDisplayState.Local => "cloud",
            SyncDisplayState.Pending => "arrows-rotate",
            SyncDisplayState.Syncing => "arrows-rotate",
            SyncDisplayState.Error => "cloud-bolt",
            SyncDisplayState.Offline => "cloud",
            SyncDisplayState.Disabled => "cloud",
            _ => "cloud"
        };
    }

    private string GetRootClass()
    {
        // Error has no modifier class here, so it differs from Local only by its icon.
        return StatusService.DisplayState switch
        {
            SyncDisplayState.Syncing => "sx-sync-indicator sx-sync-indicator--syncing",
            SyncDisplayState.Pending => "sx-sync-indicator sx-sync-indicator--pending",
            SyncDisplayState.Offline => "sx-sync-indicator sx-sync-indicator--offline",
            SyncDisplayState.Disabled => "sx-sync-indicator sx-sync-indicator--disabled",
            _ => "sx-sync-indicator"
        };
    }

    private async Task HandleClick(MouseEventArgs e)
    {
        if (OnClick.HasDelegate)
        {
            await OnClick.InvokeAsync();
            return;
        }

        if (ShellContext?.OpenSync is not null)
        {
            await ShellContext.OpenSync.Invoke();
        }
    }

    private void HandleStateChanged()
    {
        // Routed through InvokeAsync because the event may arrive outside the renderer's context.
        _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        StatusService.StateChanged -= HandleStateChanged;
    }
}

/*
 * Code-behind for a Blazor sync page that shows per-entity sync status, a filterable sync log and
 * the latest sync result, all read from an injected sync status service. It subscribes to the
 * service's StateChanged event when initialized and unsubscribes in Dispose. Each notification and
 * each finished manual sync reloads entities and logs and then re-renders. A local syncing flag
 * and the service's display state together block new syncs and hide the result banner while a sync
 * runs. Config-server actions use the supplied callback first, then the cascaded shell navigation,
 * then direct navigation.
 */
using Microsoft.AspNetCore.Components;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

public partial class SxSyncPage : IDisposable
{
    /// <summary>
    /// Optional app-shell navigation bridge. When the page renders inside
    /// SxAppShell, the shared navigation context is cascaded; config-server
    /// actions route through it so the shell keeps owning route state. When
    /// the page is hosted standalone, <see cref="OnConfigServer"/> may be
    /// supplied directly and the raw navigation manager is used as a fallback.
    /// </summary>
    [CascadingParameter]
    private SxAppShellNavigationContext? ShellNav { get; set; }

    /// <summary>Fires when the login action is triggered (caller handles navigation).</summary>
    [Parameter] public EventCallback OnLogin { get; set; }

    /// <summary>Fires when the no-data-server affordance is triggered (caller handles navigation).</summary>
    [Parameter] public EventCallback OnConfigServer { get; set; }

    /// <summary>Whether automatic sync is currently enabled.</summary>
    [Parameter] public bool AutoSyncEnabled { get; set; }

    /// <summary>Periodic sync interval.</summary>
    [Parameter] public TimeSpan SyncInterval { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>Lifecycle-driven idle check interval.</summary>
    [Parameter] public TimeSpan IdleCheckInterval { get; set; } = TimeSpan.FromMinutes(5);

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private ILocaleState Locale { get; set; } = null!;

    [Inject]
    private IBrinoRexLocalizer L { get; set; } = null!;

    [Inject]
    private BrinoRex.Core.Sync.ISyncStatusService SyncStatus { get; set; } = null!;

    /// <summary>
    /// Set before the manual sync is awaited, so the page counts as busy even before the service
    /// reports the Syncing state.
    /// </summary>
    private bool _isSyncing;
    /// <summary>
    /// Holds the timestamp of the result the user dismissed. A later result with a different
    /// timestamp is shown again.
    /// </summary>
    private DateTimeOffset? _dismissedResultAt;
    private string _activeFilterTab = "filter-all";
    /// <summary>
    /// Null lists every entry, true lists successes only and false lists failures only. The value
    /// is set from the tab id in HandleFilterChanged.
    /// </summary>
    private bool? _logFilter;
    private IReadOnlyList<BrinoRex.Core.Sync.SyncLogEntry>? _filteredLogs;
    private IReadOnlyList<BrinoRex.Core.Sync.SyncEntityStatus> _entities = Array.Empty<BrinoRex.Core.Sync.SyncEntityStatus>();

    private bool IsSyncActive => _isSyncing || SyncStatus.DisplayState == BrinoRex.Core.Sync.SyncDisplayState.Syncing;

    private bool CanTriggerSync => !IsSyncActive && SyncStatus.CheckPreconditions().CanSync;

    private string PageTitle => Locale.CultureName switch
    {
        "zh-CN" => "同步",
        "zh-TW" => "同步",
        "ja-JP" => "同期",
        "ar" => "المزامنة",
        _ => "Sync",
    };

    protected override void OnInitialized()
    {
        SyncStatus.StateChanged += HandleStateChanged;
        RefreshEntities();
        RefreshLogs();
    }

    private async Task HandleSyncNow()
    {
        // Also blocks a second click while a sync is in flight, because _isSyncing makes
        // IsSyncActive true.
        if (!CanTriggerSync)
        {
            return;
        }

        _isSyncing = true;
        // Renders before the await so the busy state is visible for the whole sync.
        StateHasChanged();

        await SyncStatus.ManualSyncAsync();

        _isSyncing = false;
        RefreshEntities();
        RefreshLogs();
        StateHasChanged();
    }

    private void HandleFilterChanged(string tabId)
    {
        _activeFilterTab = tabId;
        _logFilter = tabId switch
        {
            "filter-success" => true,
            "filter-failed" => false,
            _ => null
        };
        RefreshLogs();
        StateHasChanged();
    }

    private void RefreshLogs()
    {
        // When the All tab is selected, no filter object is passed.
        var filter = _logFilter is null ? null : new BrinoRex.Core.Sync.SyncLogFilter { SuccessOnly = _logFilter };
        _filteredLogs = SyncStatus.GetFullLog(filter);
    }

    private void RefreshEntities()
    {
        _entities = SyncStatus.GetEntityStatuses();
    }

    private string FormatInterval(TimeSpan interval)
    {
        // Whole units are truncated. For example, 90 minutes gives TotalHours 1.5 and is formatted
        // as 1 hour, and 45 minutes is formatted as 45 minutes.
        if (interval.TotalHours >= 1)
        {
            return string.Format(L["Sync.Settings.Hours"], (int)interval.TotalHours);
        }
        return string.Format(L["Sync.Settings.Minutes"], (int)interval.TotalMinutes);
    }

    private BrinoRex.Core.Sync.SyncResult? GetVisibleResult()
    {
        // No result is shown while a sync runs, so an old outcome is never displayed next to the
        // busy state.
        if (IsSyncActive)
        {
            return null;
        }

        var result = SyncStatus.LastResult;
        if (result is not null
            && _dismissedResultAt.HasValue
            && result.Timestamp == _dismissedResultAt.Value)
        {
            return null;
        }

        return result;
    }

    /// <summary>
    /// Builds a key from every displayed field, so any change in timestamp, outcome, counts or
    /// error produces a distinct string.
    /// </summary>
    private string GetResultKey(BrinoRex.Core.Sync.SyncResult result)
        => $"{result.Timestamp.UtcTicks}:{result.Success}:{result.PushedCount}:{result.PulledCount}:{result.ErrorMessage}";

    private Task HandleResultDismiss()
    {
        // If there is no last result, this stores null, so nothing stays dismissed.
        _dismissedResultAt = SyncStatus.LastResult?.Timestamp;
        return Task.CompletedTask;
    }

    private string GetResultMessage(BrinoRex.Core.Sync.SyncResult result)
    {
        if (result.Success)
        {
            return string.Format(L["Sync.Log.Success"], result.PushedCount, result.PulledCount);
        }

        // A missing-server failure shows the localized no-server message instead of the raw error
        // text.
        if (IsServerConfigurationError(result.ErrorMessage))
        {
            return L["Sync.Issue.NoServer"];
        }

        return string.Format(L["Sync.Log.Failed"], result.ErrorMessage ?? "Unknown error");
    }

    private bool ShouldShowConfigServerAction(BrinoRex.Core.Sync.SyncResult result)
        => !result.Success && IsServerConfigurationError(result.ErrorMessage);

    private static bool IsServerConfigurationError(string? errorMessage)
    {
        if (string.IsNullOrWhiteSpace(errorMessage))
        {
            return false;
        }

        // Uses a case-insensitive substring match on two fixed phrases. Null or blank messages
        // were already rejected above.
        return errorMessage.Contains("data server not configured", StringComparison.OrdinalIgnoreCase) ||
               errorMessage.Contains("no server configured", StringComparison.OrdinalIgnoreCase);
    }

    private Task HandleConfigServerAction()
    {
        // The callback takes priority, so a standalone host can handle navigation itself even when
        // a shell context is also cascaded.
        if (OnConfigServer.HasDelegate)
        {
            return OnConfigServer.InvokeAsync();
        }

        if (ShellNav is not null)
        {
            return ShellNav.NavigateAsync(new SxAppShellNavigateRequest { Href = "/servers" });
        }

        Navigation.NavigateTo("/servers");
        return Task.CompletedTask;
    }

    private void HandleStateChanged()
    {
        RefreshEntities();
        RefreshLogs();
        // Marshals the re-render through InvokeAsync because the event may be raised outside the
        // renderer's synchronization context.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Detaches the handler so the service no longer calls into this component after it is
        // disposed.
        SyncStatus.StateChanged -= HandleStateChanged;
    }
}

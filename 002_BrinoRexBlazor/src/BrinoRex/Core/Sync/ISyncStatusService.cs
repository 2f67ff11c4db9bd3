namespace BrinoRex.Core.Sync;

/// <summary>
/// State of the data sync and the manual "sync now" action, for the sync page, dialog, indicator
/// and the agent capabilities.
/// </summary>
public interface ISyncStatusService
{
    SyncDisplayState DisplayState { get; }
    /// <summary>Progress of the running sync; null when none runs.</summary>
    SyncProgress? CurrentProgress { get; }
    DateTimeOffset? LastSyncAt { get; }
    SyncResult? LastResult { get; }
    /// <summary>Why sync is disabled; null when it is not.</summary>
    string? DisabledReason { get; }
    bool HasPendingChanges { get; }
    bool HasLocalPendingChanges { get; }
    bool HasRemotePendingChanges { get; }
    /// <summary>The latest log entries, newest first.</summary>
    IReadOnlyList<SyncLogEntry> RecentLogs { get; }

    /// <summary>Raised on every change of the state above, possibly off the UI thread.</summary>
    event Action? StateChanged;

    SyncPrecheck CheckPreconditions();
    IReadOnlyList<SyncEntityStatus> GetEntityStatuses();
    /// <summary>The whole log, newest first, narrowed by <paramref name="filter"/>.</summary>
    IReadOnlyList<SyncLogEntry> GetFullLog(SyncLogFilter? filter = null);
    /// <summary>Pulls and pushes every table now. Failures come back as a failed result.</summary>
    Task<SyncResult> ManualSyncAsync();
}

/// <summary>Outcome of an e-mail action started for sync.</summary>
public sealed class SyncEmailActionResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Starts the e-mail verification or e-mail change that sync waits for, in the app. Optional:
/// without it the sync panel links to the precheck's addresses.
/// </summary>
public interface ISyncEmailActionService
{
    Task<SyncEmailActionResult> BeginVerifyEmailAsync();
    Task<SyncEmailActionResult> BeginChangeEmailAsync();
}

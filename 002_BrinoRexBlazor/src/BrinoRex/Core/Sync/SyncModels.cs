namespace BrinoRex.Core.Sync;

/// <summary>
/// What the sync surfaces show: one state, worked out by <see cref="ISyncStatusService"/>.
/// </summary>
public enum SyncDisplayState
{
    Idle,
    Pending,
    Syncing,
    Error,
    Offline,
    Disabled,
    /// <summary>Only a local data server is configured, so there is nothing remote to sync with.</summary>
    Local
}

/// <summary>The step a running sync is in.</summary>
public enum SyncPhase
{
    Checking,
    Pulling,
    Pushing,
    Completed
}

/// <summary>Which way a table's records move.</summary>
public enum SyncStrategy
{
    Bidirectional,
    PushOnly,
    PullOnly
}

/// <summary>Why a sync cannot run; <see cref="None"/> when it can.</summary>
public enum SyncPrecheckIssue
{
    None,
    GuestUser,
    EmailNotVerified,
    NoToken,
    TokenExpired,
    NoServer,
    LocalServerOnly,
    EncryptionKeyRequired,
    Unknown
}

/// <summary>Progress of the running sync.</summary>
public sealed class SyncProgress
{
    public SyncPhase Phase { get; init; }
    /// <summary>The table being processed, or null between tables.</summary>
    public string? CurrentTable { get; init; }
    public int TotalItems { get; init; }
    public int ProcessedItems { get; init; }
}

/// <summary>Outcome of one sync run.</summary>
public sealed class SyncResult
{
    public bool Success { get; init; }
    public int PushedCount { get; init; }
    public int PulledCount { get; init; }
    public string? ErrorMessage { get; init; }
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>One line of the sync log: the outcome of one run.</summary>
public sealed class SyncLogEntry
{
    public DateTimeOffset Timestamp { get; init; }
    public bool Success { get; init; }
    public int PushedCount { get; init; }
    public int PulledCount { get; init; }
    public string? ErrorMessage { get; init; }

    public static SyncLogEntry From(SyncResult result) => new()
    {
        Timestamp = result.Timestamp,
        Success = result.Success,
        PushedCount = result.PushedCount,
        PulledCount = result.PulledCount,
        ErrorMessage = result.ErrorMessage
    };
}

/// <summary>Narrows <see cref="ISyncStatusService.GetFullLog"/>.</summary>
public sealed class SyncLogFilter
{
    /// <summary>True: successful runs only; false: failed runs only; null: all.</summary>
    public bool? SuccessOnly { get; init; }

    public bool Matches(SyncLogEntry entry) => SuccessOnly is not { } success || entry.Success == success;
}

/// <summary>Sync state of one table.</summary>
public sealed class SyncEntityStatus
{
    public required string TableName { get; init; }
    public SyncStrategy Strategy { get; init; }
    public DateTimeOffset? LastSyncAt { get; init; }
    public bool HasError { get; init; }
    /// <summary>Local changes not yet pushed.</summary>
    public int PendingCount { get; init; }
    /// <summary>The server holds changes not yet pulled.</summary>
    public bool HasRemoteChanges { get; init; }
}

/// <summary>Whether a sync can run now, and if not, why and where the user can fix it.</summary>
public sealed class SyncPrecheck
{
    public SyncPrecheckIssue Issue { get; init; }
    public bool CanSync => Issue == SyncPrecheckIssue.None;
    /// <summary>Link for the main fix (for example verifying the e-mail address).</summary>
    public string? ActionHref { get; init; }
    /// <summary>Link for the second fix (for example changing the e-mail address).</summary>
    public string? SecondaryActionHref { get; init; }

    public static SyncPrecheck Ok { get; } = new() { Issue = SyncPrecheckIssue.None };

    public static SyncPrecheck Blocked(SyncPrecheckIssue issue, string? actionHref = null, string? secondaryActionHref = null) => new()
    {
        Issue = issue,
        ActionHref = actionHref,
        SecondaryActionHref = secondaryActionHref
    };
}

/*
 * Coordinates two-way sync between a local store and an optional server, and exposes its state to
 * the UI. ManualSyncAsync checks preconditions and starts RunAsync in the background. RunAsync
 * registers the tables the server reports, then for each table pulls (unless push-only) and pushes
 * pending rows (unless pull-only), reporting progress as it goes. Finish records every result,
 * newest first, in a capped log. StateChanged is raised on each of these steps and whenever the
 * store, the server's tables or the user change. Shared fields are guarded by _gate, and Dispose
 * detaches the handlers the constructor attached.
 */
using BrinoRex.Core.Identity;

namespace BrinoRex.Core.Sync;

/// <summary>
/// Syncs the tables of a <see cref="SyncLocalStore"/> with an <see cref="ISyncServer"/>: pulls the
/// server's changes, then pushes the local ones, table by table, and keeps the status, progress,
/// per-table state and log the sync surfaces show.
/// </summary>
public sealed class SyncStatusService : ISyncStatusService, IDisposable
{
    public const int RecentLogCount = 10;
    public const int MaxLogCount = 200;
    public const string NoServerMessage = "No server configured.";

    /// <summary>
    /// RemoteVersion is the highest server version seen, from pulls or change notifications, and
    /// never decreases because both updates take the maximum.
    /// </summary>
    private sealed class TableState
    {
        public DateTimeOffset? LastSyncAt;
        public bool HasError;
        public long RemoteVersion;
    }

    private readonly SyncLocalStore _store;
    private readonly ISyncServer? _server;
    private readonly ICurrentUser? _user;
    private readonly object _gate = new();
    private readonly Dictionary<string, TableState> _tables = new(StringComparer.Ordinal);
    private readonly List<SyncLogEntry> _log = new();
    private Task<SyncResult>? _running;
    /// <summary>
    /// Written only by RunAsync: set after a server-unavailable or HTTP failure, cleared by a run
    /// that reaches the end.
    /// </summary>
    private bool _offline;

    public SyncStatusService(SyncLocalStore store, ISyncServer? server = null, ICurrentUser? user = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _server = server;
        _user = user;
        _store.Changed += RaiseStateChanged;
        if (_server is not null)
            _server.TableChanged += OnRemoteTableChanged;
        if (_user is not null)
            _user.Changed += RaiseStateChanged;
    }

    public event Action? StateChanged;

    public SyncProgress? CurrentProgress { get; private set; }
    public SyncResult? LastResult { get; private set; }
    public DateTimeOffset? LastSyncAt { get; private set; }

    public SyncDisplayState DisplayState
    {
        get
        {
            // States are checked in priority order: an active sync first, then blocked
            // preconditions, offline, the last failure, and finally pending work.
            if (CurrentProgress is not null)
                return SyncDisplayState.Syncing;
            var precheck = CheckPreconditions();
            if (precheck.Issue == SyncPrecheckIssue.LocalServerOnly)
                return SyncDisplayState.Local;
            if (!precheck.CanSync)
                return SyncDisplayState.Disabled;
            if (_offline)
                return SyncDisplayState.Offline;
            if (LastResult is { Success: false })
                return SyncDisplayState.Error;
            return HasPendingChanges ? SyncDisplayState.Pending : SyncDisplayState.Idle;
        }
    }

    /// <summary>
    /// Any issue other than no server or guest reaches the last arm, which names the issue.
    /// </summary>
    public string? DisabledReason => CheckPreconditions().Issue switch
    {
        SyncPrecheckIssue.None => null,
        SyncPrecheckIssue.NoServer => NoServerMessage,
        SyncPrecheckIssue.GuestUser => "Sign in to sync.",
        var issue => $"Sync is blocked: {issue}."
    };

    public bool HasPendingChanges => HasLocalPendingChanges || HasRemotePendingChanges;

    /// <summary>
    /// Both pending checks scan every table on each read.
    /// </summary>
    public bool HasLocalPendingChanges => AllTables().Any(t => _store.GetPendingCount(t) > 0);

    public bool HasRemotePendingChanges => AllTables().Any(HasRemoteChanges);

    public IReadOnlyList<SyncLogEntry> RecentLogs
    {
        // The log is kept newest first, so this returns up to the ten latest entries.
        get { lock (_gate) return _log.Take(RecentLogCount).ToArray(); }
    }

    public SyncPrecheck CheckPreconditions()
    {
        if (_server is null)
            return SyncPrecheck.Blocked(SyncPrecheckIssue.NoServer);
        // Signed out, or signed in as the local guest account (role "guest"), is a guest.
        if (_user is { IsAuthenticated: false } || _user?.IsInRole("guest") == true)
            return SyncPrecheck.Blocked(SyncPrecheckIssue.GuestUser);
        return SyncPrecheck.Ok;
    }

    public IReadOnlyList<SyncEntityStatus> GetEntityStatuses()
    {
        return AllTables().Select(table =>
        {
            // A table never synced or notified has no state, so its time is null and HasError is
            // false.
            var state = GetTableState(table);
            return new SyncEntityStatus
            {
                TableName = table,
                Strategy = _store.GetStrategy(table),
                LastSyncAt = state?.LastSyncAt,
                HasError = state?.HasError ?? false,
                PendingCount = _store.GetPendingCount(table),
                HasRemoteChanges = HasRemoteChanges(table)
            };
        }).ToArray();
    }

    public IReadOnlyList<SyncLogEntry> GetFullLog(SyncLogFilter? filter = null)
    {
        lock (_gate)
            return filter is null ? _log.ToArray() : _log.Where(filter.Matches).ToArray();
    }

    /// <summary>A call while a sync runs waits for that sync rather than starting another.</summary>
    public Task<SyncResult> ManualSyncAsync()
    {
        lock (_gate)
        {
            // A sync still running is returned as it is, so concurrent callers share one result.
            if (_running is { IsCompleted: false })
                return _running;
            var precheck = CheckPreconditions();
            if (!precheck.CanSync)
                return Task.FromResult(Finish(new SyncResult { Success = false, ErrorMessage = DisabledReason }));
            // Progress is set under the lock before the task starts, so DisplayState reports
            // Syncing at once.
            CurrentProgress = new SyncProgress { Phase = SyncPhase.Checking };
            _running = Task.Run(RunAsync);
        }
        RaiseStateChanged();
        return _running;
    }

    private async Task<SyncResult> RunAsync()
    {
        // RunAsync starts only after the precheck has passed, and the precheck needs a server.
        var server = _server!;
        int pushed = 0, pulled = 0;
        var errors = new List<string>();
        try
        {
            foreach (var remote in await server.GetTablesAsync().ConfigureAwait(false))
            {
                // Tables the server has but the store lacks are registered first, so the loop
                // below covers them.
                if (!_store.Tables.Contains(remote, StringComparer.Ordinal))
                    _store.RegisterTable(remote);
            }

            foreach (var table in AllTables())
            {
                var strategy = _store.GetStrategy(table);
                var state = GetOrAddTableState(table);
                try
                {
                    if (strategy != SyncStrategy.PushOnly)
                    {
                        Report(SyncPhase.Pulling, table, 0, 0);
                        // Pulls the changes since the last version applied locally; RemoteVersion
                        // then rises to at least the response version.
                        var response = await server.PullAsync(table, _store.GetPulledVersion(table)).ConfigureAwait(false);
                        var applied = _store.ApplyPulled(table, response.Records, response.Version);
                        pulled += applied;
                        lock (_gate) state.RemoteVersion = Math.Max(state.RemoteVersion, response.Version);
                        // Progress shows the records received, which can differ from the applied
                        // count added to pulled.
                        Report(SyncPhase.Pulling, table, response.Records.Count, response.Records.Count);
                    }

                    if (strategy != SyncStrategy.PullOnly)
                    {
                        var pending = _store.GetPending(table);
                        if (pending.Count > 0)
                        {
                            Report(SyncPhase.Pushing, table, pending.Count, 0);
                            // Read just before the push so it can be compared with the server's
                            // version afterwards.
                            var before = _store.GetPulledVersion(table);
                            var response = await server.PushAsync(table, pending).ConfigureAwait(false);
                            _store.ApplyPushed(table, pending, response.Accepted);
                            // Nobody else wrote in between when the server's version moved by exactly the pushed count.
                            if (response.Version == before + response.Accepted.Count)
                                _store.AdvancePulledVersion(table, before, response.Version);
                            // Counts accepted rows, not every pending one.
                            pushed += response.Accepted.Count;
                            Report(SyncPhase.Pushing, table, pending.Count, response.Accepted.Count);
                        }
                    }

                    lock (_gate)
                    {
                        state.HasError = false;
                        state.LastSyncAt = DateTimeOffset.UtcNow;
                    }
                }
                catch (SyncServerUnavailableException)
                {
                    // An unavailable server aborts the whole sync instead of marking only one
                    // table.
                    throw;
                }
                catch (Exception ex)
                {
                    // Other failures mark only this table, and the loop continues; the result then
                    // fails, with each table's message joined by semicolons.
                    lock (_gate) state.HasError = true;
                    errors.Add($"{table}: {ex.Message}");
                }
            }

            _offline = false;
            Report(SyncPhase.Completed, null, 0, 0);
            return Finish(new SyncResult
            {
                Success = errors.Count == 0,
                PushedCount = pushed,
                PulledCount = pulled,
                ErrorMessage = errors.Count == 0 ? null : string.Join("; ", errors)
            });
        }
        catch (Exception ex)
        {
            // Only unavailability and HTTP errors mark the service offline; any other exception
            // clears the flag.
            _offline = ex is SyncServerUnavailableException or HttpRequestException;
            // Counts reached before the failure are kept in the result.
            return Finish(new SyncResult { Success = false, PushedCount = pushed, PulledCount = pulled, ErrorMessage = ex.Message });
        }
    }

    private SyncResult Finish(SyncResult result)
    {
        lock (_gate)
        {
            LastResult = result;
            // LastSyncAt moves only on success, so a failure leaves the last good time.
            if (result.Success)
                LastSyncAt = result.Timestamp;
            CurrentProgress = null;
            // New entries go first, and past 200 the oldest are trimmed.
            _log.Insert(0, SyncLogEntry.From(result));
            if (_log.Count > MaxLogCount)
                _log.RemoveRange(MaxLogCount, _log.Count - MaxLogCount);
        }
        RaiseStateChanged();
        return result;
    }

    private void Report(SyncPhase phase, string? table, int total, int processed)
    {
        lock (_gate)
            CurrentProgress = new SyncProgress { Phase = phase, CurrentTable = table, TotalItems = total, ProcessedItems = processed };
        RaiseStateChanged();
    }

    private bool HasRemoteChanges(string table)
    {
        var state = GetTableState(table);
        lock (_gate)
            return state is not null && state.RemoteVersion > _store.GetPulledVersion(table)
                && _store.GetStrategy(table) != SyncStrategy.PushOnly;
    }

    private void OnRemoteTableChanged(string table, long version)
    {
        // A notification for a table without state creates that state, so its version counts even
        // before any sync.
        var state = GetOrAddTableState(table);
        lock (_gate) state.RemoteVersion = Math.Max(state.RemoteVersion, version);
        RaiseStateChanged();
    }

    private IReadOnlyList<string> AllTables() => _store.Tables;

    private TableState? GetTableState(string table)
    {
        lock (_gate) return _tables.GetValueOrDefault(table);
    }

    private TableState GetOrAddTableState(string table)
    {
        lock (_gate)
        {
            if (!_tables.TryGetValue(table, out var state))
                _tables[table] = state = new TableState();
            return state;
        }
    }

    private void RaiseStateChanged() => StateChanged?.Invoke();

    public void Dispose()
    {
        _store.Changed -= RaiseStateChanged;
        if (_server is not null)
            _server.TableChanged -= OnRemoteTableChanged;
        if (_user is not null)
            _user.Changed -= RaiseStateChanged;
    }
}

/*
 * Records AI operation runs in memory. Start creates a run object with a fresh id and start time
 * but stores nothing; CompleteAsync turns that run plus its outcome into an immutable record
 * placed at the front of a capacity-bounded list. GetSnapshot, MarkRead and DismissMessageBar read
 * or replace records under one lock, and every real change raises Changed after the lock is left.
 */
namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// In-memory operation audit: keeps the newest completed records up to a fixed capacity and raises
/// <see cref="Changed"/> after every completion, read or dismissal.
/// </summary>
public sealed class DiagnosticsOperationAuditService : IDiagnosticsOperationAuditService
{
    public const int DefaultCapacity = 200;

    private static readonly HashSet<string> KnownStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "succeeded", "partial", "failed", "cancelled"
    };

    private readonly object _gate = new();
    private readonly List<DiagnosticsOperationAuditRecord> _records = [];
    private readonly int _capacity;
    private readonly TimeProvider _time;

    public DiagnosticsOperationAuditService() : this(DefaultCapacity, TimeProvider.System)
    {
    }

    public DiagnosticsOperationAuditService(int capacity, TimeProvider time)
    {
        // Capacity must be at least 1; the parameterless constructor uses 200 and the system
        // clock.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _capacity = capacity;
        _time = time;
    }

    public event Action? Changed;

    public DiagnosticsOperationRun Start(DiagnosticsOperationStartRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The id is "op-" plus the first 12 hex digits of a new GUID. Text fields are trimmed and
        // blanks become null, with Source defaulting to "ai".
        return new DiagnosticsOperationRun(
            "op-" + Guid.NewGuid().ToString("N")[..12],
            Blank(request.TaskId),
            Blank(request.CorrelationId),
            Blank(request.Source) ?? "ai",
            Blank(request.PromptSummary),
            Blank(request.TargetRoute),
            Blank(request.Model),
            request.TokenUsage ?? DiagnosticsOperationTokenUsage.Empty,
            _time.GetUtcNow().UtcDateTime);
    }

    public Task CompleteAsync(DiagnosticsOperationRun run, DiagnosticsOperationCompleteRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation is checked once, before anything is stored. Statuses match
        // case-insensitively and are stored lowercase: "Succeeded" is kept as "succeeded", while
        // null or "done" becomes "failed".
        cancellationToken.ThrowIfCancellationRequested();

        // An unknown status is kept as "failed" so the bar never shows an operation as fine by accident.
        var status = request.Status is not null && KnownStatuses.Contains(request.Status)
            ? request.Status.ToLowerInvariant()
            : "failed";
        var completedAt = _time.GetUtcNow().UtcDateTime;
        // TaskId and CorrelationId fall back to the run id. The duration is clamped at zero so a
        // clock that moves backwards gives no negative value, and steps are sorted by OrderIndex.
        var record = new DiagnosticsOperationAuditRecord(
            run.Id,
            run.TaskId ?? run.Id,
            run.CorrelationId ?? run.Id,
            status,
            run.Source,
            Blank(request.Summary),
            Blank(request.Error),
            run.PromptSummary,
            run.TargetRoute,
            run.Model,
            run.Tokens,
            run.StartedAtUtc,
            completedAt,
            Math.Max(0d, (completedAt - run.StartedAtUtc).TotalMilliseconds),
            request.Steps?.OrderBy(step => step.OrderIndex).ToArray() ?? [],
            IsRead: false,
            IsDismissed: false);

        lock (_gate)
        {
            // Completing the same run again replaces its earlier record instead of adding a second
            // one.
            _records.RemoveAll(item => string.Equals(item.Id, run.Id, StringComparison.Ordinal));
            _records.Insert(0, record);
            if (_records.Count > _capacity)
            {
                // With capacity 200 and 201 records, the one at index 200, the oldest, is removed.
                _records.RemoveRange(_capacity, _records.Count - _capacity);
            }
        }

        Changed?.Invoke();
        return Task.CompletedTask;
    }

    public DiagnosticsOperationNotificationSnapshot GetSnapshot(int maxRecords = 20)
    {
        lock (_gate)
        {
            // A negative maxRecords takes nothing. The banner record is the newest one not yet
            // dismissed, and the unread count covers all stored records, not just those taken.
            return new DiagnosticsOperationNotificationSnapshot(
                _records.Take(Math.Max(0, maxRecords)).ToArray(),
                _records.FirstOrDefault(record => !record.IsDismissed),
                _records.Count(record => !record.IsRead));
        }
    }

    public bool MarkRead(string id)
    {
        if (!Update(id, record => record.IsRead ? null : record with { IsRead = true }))
        {
            return false;
        }

        Changed?.Invoke();
        return true;
    }

    public bool DismissMessageBar(string? id, string dismissedBy, bool markRead)
    {
        string? target;
        lock (_gate)
        {
            target = id ?? _records.FirstOrDefault(record => !record.IsDismissed)?.Id;
        }

        // A null id targets the newest undismissed record. The change is skipped, returning false
        // without an event, when the record is already dismissed and either markRead is false or
        // the record is already read.
        if (target is null || !Update(target, record => record.IsDismissed && (!markRead || record.IsRead)
                ? null
                : record with { IsDismissed = true, IsRead = record.IsRead || markRead }))
        {
            return false;
        }

        Changed?.Invoke();
        return true;
    }

    private bool Update(string id, Func<DiagnosticsOperationAuditRecord, DiagnosticsOperationAuditRecord?> change)
    {
        lock (_gate)
        {
            var index = _records.FindIndex(record => string.Equals(record.Id, id, StringComparison.Ordinal));
            if (index < 0)
            {
                return false;
            }

            // change returns null when there is nothing to change. Records are immutable, so a
            // change replaces the list entry with a new copy.
            var changed = change(_records[index]);
            if (changed is null)
            {
                return false;
            }

            _records[index] = changed;
            return true;
        }
    }

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

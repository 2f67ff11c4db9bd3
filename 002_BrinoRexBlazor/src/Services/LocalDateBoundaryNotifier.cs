/*
 * Watches the local calendar date through a TimeProvider and raises LocalDateChanged with the
 * previous and current dates when it changes. A one-shot timer is set for just after the next
 * local midnight. Each firing, like a manual CheckNow, compares dates under the lock, records the
 * new date and rearms the timer. After Dispose, checks only return the date.
 */
namespace BrinoRex.Blazor.Services;

public sealed record LocalDateChangedEventArgs(DateOnly PreviousDate, DateOnly CurrentDate);

internal sealed class LocalDateBoundaryNotifier : ILocalDateBoundaryNotifier
{
    /// <summary>
    /// Aiming one second past midnight makes the date read when the timer fires already the new
    /// one.
    /// </summary>
    private static readonly TimeSpan BoundaryGrace = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Minimum due time: if the target is already past, the negative delay becomes 1 s instead of
    /// firing at once or failing.
    /// </summary>
    private static readonly TimeSpan MinTimerDueTime = TimeSpan.FromSeconds(1);

    private readonly TimeProvider _timeProvider;
    private readonly object _gate = new();

    private Timer? _timer;
    private DateOnly _observedDate;
    private bool _disposed;

    public LocalDateBoundaryNotifier(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        _observedDate = GetCurrentDate();
        ScheduleNextBoundary(_observedDate);
    }

    public DateOnly CurrentDate => GetCurrentDate();

    public event EventHandler<LocalDateChangedEventArgs>? LocalDateChanged;

    public DateOnly CheckNow()
    {
        LocalDateChangedEventArgs? changedEvent = null;
        var current = GetCurrentDate();

        lock (_gate)
        {
            if (_disposed)
                return current;

            if (current != _observedDate)
            {
                changedEvent = new LocalDateChangedEventArgs(_observedDate, current);
                _observedDate = current;
            }

            // Rearmed on every check, even when the date did not change.
            ScheduleNextBoundary(current);
        }

        // Raised after the lock is released, so subscribers run outside it.
        if (changedEvent is not null)
            LocalDateChanged?.Invoke(this, changedEvent);

        return current;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;

            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }
    }

    private DateOnly GetCurrentDate() => DateOnly.FromDateTime(_timeProvider.GetLocalNow().Date);

    private void OnTimerElapsed(object? state)
    {
        try
        {
            CheckNow();
        }
        catch
        {
            // A best-effort date refresh must never turn into an app-level failure.
        }
    }

    /// <summary>
    /// Reuses the timer through Change; the infinite period keeps it one-shot.
    /// </summary>
    private void ScheduleNextBoundary(DateOnly current)
    {
        var delay = GetDelayUntilNextBoundary(current);
        if (_timer is null)
        {
            _timer = new Timer(OnTimerElapsed, null, delay, Timeout.InfiniteTimeSpan);
            return;
        }

        _timer.Change(delay, Timeout.InfiniteTimeSpan);
    }

    private TimeSpan GetDelayUntilNextBoundary(DateOnly current)
    {
        var now = _timeProvider.GetLocalNow();
        // Builds the next day's midnight as local wall time and takes the zone's offset at that
        // moment, so a daylight-saving shift is counted. At 23:59:58 the delay comes to about 3 s.
        var nextMidnight = current.AddDays(1)
            .ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        var offset = _timeProvider.LocalTimeZone.GetUtcOffset(nextMidnight);
        var target = new DateTimeOffset(nextMidnight, offset).Add(BoundaryGrace);
        var delay = target - now;

        return delay < MinTimerDueTime ? MinTimerDueTime : delay;
    }
}

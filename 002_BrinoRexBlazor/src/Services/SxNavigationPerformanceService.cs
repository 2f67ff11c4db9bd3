using System;
using System.Collections.Generic;

namespace BrinoRex.Blazor.Services;

/// <summary>A single navigation timing entry.</summary>
public sealed record SxNavigationPerformanceEvent(
    long NavigationId,
    string Route,
    SxNavigationPerformanceStage Stage,
    double ElapsedMilliseconds,
    string? CacheIdentity,
    string? Detail,
    DateTimeOffset Timestamp);

/// <summary>
/// Bounded in-memory navigation timing log. Subscribe to <see cref="EventRecorded"/>
/// for live dashboards; this service does not render its own UI.
/// </summary>
public sealed class SxNavigationPerformanceService
{
    /// <summary>
    /// Once this count is exceeded, the oldest entries are dropped first.
    /// </summary>
    private const int MaxRetainedEvents = 512;
    private readonly object _gate = new();
    private readonly Queue<SxNavigationPerformanceEvent> _events = new();

    /// <summary>Raised after each event is stored (oldest entries are pruned).</summary>
    public event EventHandler<SxNavigationPerformanceEvent>? EventRecorded;

    /// <summary>Current log snapshot in chronological order.</summary>
    public IReadOnlyList<SxNavigationPerformanceEvent> Events
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy, so callers can enumerate it while new events are being recorded.
                return [.. _events];
            }
        }
    }

    /// <summary>Clears all retained events.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _events.Clear();
        }
    }

    internal void Record(SxNavigationPerformanceEvent navigationEvent)
    {
        lock (_gate)
        {
            _events.Enqueue(navigationEvent);
            // A loop rather than a single Dequeue keeps the cap correct even if the count has
            // already overshot.
            while (_events.Count > MaxRetainedEvents)
            {
                _events.Dequeue();
            }
        }

        // Raised outside the lock so handlers can read Events or call Clear without deadlocking.
        EventRecorded?.Invoke(this, navigationEvent);
    }
}

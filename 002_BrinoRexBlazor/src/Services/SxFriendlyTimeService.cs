/*
 * Refreshes components that show relative times every 60 seconds from one timer. Components are
 * held by weak reference, so registering does not keep them alive, and dead entries are pruned
 * during lookups and refreshes. The timer is created on the first registration and disposed once
 * the list is empty; list and timer access happens under one lock.
 */
namespace BrinoRex.Blazor.Services;

/// <summary>
/// Keeps relative friendly-time components fresh with a single shared timer.
/// </summary>
public class SxFriendlyTimeService : IDisposable
{
    private readonly List<WeakReference<ISxFriendlyTimeComponent>> _components = [];
    private readonly object _lock = new();
    private Timer? _timer;

    /// <summary>
    /// Counts entries that may include targets already collected but not yet pruned.
    /// </summary>
    public int RegisteredCount
    {
        get
        {
            lock (_lock)
            {
                return _components.Count;
            }
        }
    }

    public void RegisterComponent(ISxFriendlyTimeComponent component)
    {
        if (component is null)
        {
            return;
        }

        lock (_lock)
        {
            // A second registration of the same instance, compared by reference, is ignored, so a
            // component is refreshed at most once per tick.
            if (Contains(component))
            {
                return;
            }

            _components.Add(new WeakReference<ISxFriendlyTimeComponent>(component));
            EnsureTimerStarted();
        }
    }

    public void UnregisterComponent(ISxFriendlyTimeComponent component)
    {
        if (component is null)
        {
            return;
        }

        lock (_lock)
        {
            Remove(component);
            EnsureTimerStoppedIfEmpty();
        }
    }

    /// <summary>
    /// Live targets are copied out under the lock and refreshed after it is released, so component
    /// code never runs while the lock is held.
    /// </summary>
    public void RefreshAll()
    {
        List<ISxFriendlyTimeComponent> components = [];
        lock (_lock)
        {
            // Walks backwards so that RemoveAt does not shift indices still to be visited; the
            // snapshot therefore lists components in reverse registration order.
            for (var i = _components.Count - 1; i >= 0; i--)
            {
                if (_components[i].TryGetTarget(out var component))
                {
                    components.Add(component);
                }
                else
                {
                    _components.RemoveAt(i);
                }
            }

            EnsureTimerStoppedIfEmpty();
        }

        foreach (var component in components)
        {
            // An exception from one component is swallowed so the others still refresh and the
            // timer callback does not throw.
            try
            {
                component.Refresh();
            }
            catch
            {
            }
        }
    }

    private bool Contains(ISxFriendlyTimeComponent component)
    {
        for (var i = _components.Count - 1; i >= 0; i--)
        {
            if (!_components[i].TryGetTarget(out var existing))
            {
                _components.RemoveAt(i);
                continue;
            }

            if (ReferenceEquals(existing, component))
            {
                return true;
            }
        }

        return false;
    }

    private void Remove(ISxFriendlyTimeComponent component)
    {
        for (var i = _components.Count - 1; i >= 0; i--)
        {
            if (!_components[i].TryGetTarget(out var existing))
            {
                _components.RemoveAt(i);
                continue;
            }

            if (ReferenceEquals(existing, component))
            {
                _components.RemoveAt(i);
            }
        }
    }

    private void EnsureTimerStarted()
    {
        // The first tick fires 60 seconds after creation, and ??= keeps an existing timer running
        // on its current schedule.
        _timer ??= new Timer(
            _ => RefreshAll(),
            null,
            TimeSpan.FromSeconds(60),
            TimeSpan.FromSeconds(60));
    }

    private void EnsureTimerStoppedIfEmpty()
    {
        if (_components.Count != 0 || _timer is null)
        {
            return;
        }

        _timer.Dispose();
        _timer = null;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _timer?.Dispose();
            _timer = null;
            _components.Clear();
        }

        GC.SuppressFinalize(this);
    }
}

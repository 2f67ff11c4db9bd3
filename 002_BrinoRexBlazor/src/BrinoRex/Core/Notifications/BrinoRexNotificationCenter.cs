/*
 * Keeps the app's in-memory notification list and drives what happens around it.
 * BrinoRexNotificationCenter holds the items newest first under a lock, folds repeats into one
 * entry, and raises Published for new items and Changed for any change. The presentation
 * coordinator listens to Published and shows system notifications; their activation arguments come
 * back through the activation service, which runs an action or marks the item read and then asks
 * for navigation. The global-entry coordinator listens to Changed and pushes a summary of counts
 * and the newest item to its presenters. Both coordinators act only between StartAsync and
 * StopAsync.
 */
namespace BrinoRex.Core.Notifications;

/// <summary>
/// In-memory notification list. A repeat of a standing notification (same source, title and
/// message) counts up its OccurrenceCount and marks it unread instead of adding a second entry.
/// </summary>
public sealed class BrinoRexNotificationCenter : IBrinoRexNotificationCenter
{
    private readonly object _gate = new();
    private readonly List<BrinoRexNotificationItem> _items = [];

    public IReadOnlyList<BrinoRexNotificationItem> Current
    {
        // Returns a copy taken under the lock, so callers can enumerate it while others publish or
        // dismiss.
        get { lock (_gate) return _items.ToArray(); }
    }

    public int ActiveCount
    {
        get { lock (_gate) return _items.Count; }
    }

    public event Action? Changed;

    public event Action<BrinoRexNotificationItem>? Published;

    public BrinoRexNotificationItem Publish(BrinoRexNotificationItem notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        ArgumentException.ThrowIfNullOrWhiteSpace(notification.Title);
        BrinoRexNotificationItem? repeat;
        lock (_gate)
        {
            // Repeats are matched by ordinal equality of source, title and message. On a match the
            // incoming object is dropped and the standing entry, with its own Id, is returned.
            repeat = _items.FirstOrDefault(item =>
                string.Equals(item.Source, notification.Source, StringComparison.Ordinal) &&
                string.Equals(item.Title, notification.Title, StringComparison.Ordinal) &&
                string.Equals(item.Message, notification.Message, StringComparison.Ordinal));
            if (repeat is not null)
            {
                // Each repeat adds one to OccurrenceCount, marks the entry unread, restamps it and
                // moves it to index 0. This keeps the list newest first, which BuildState relies
                // on.
                repeat.OccurrenceCount++;
                repeat.IsRead = false;
                repeat.CreatedAt = DateTimeOffset.UtcNow;
                _items.Remove(repeat);
                _items.Insert(0, repeat);
            }
            else
            {
                _items.Insert(0, notification);
            }
        }

        // Published fires only for new entries, so presenters are not asked to show a repeat
        // again; Changed fires either way. Both are raised after the lock is released, so handlers
        // never run while holding _gate.
        if (repeat is null)
        {
            Published?.Invoke(notification);
        }

        Changed?.Invoke();
        return repeat ?? notification;
    }

    public bool MarkRead(Guid notificationId)
    {
        lock (_gate)
        {
            var item = _items.FirstOrDefault(i => i.Id == notificationId);
            // Unknown or already-read ids return false and raise no event.
            if (item is null || item.IsRead)
            {
                return false;
            }

            item.IsRead = true;
        }

        Changed?.Invoke();
        return true;
    }

    public void MarkAllRead()
    {
        var changed = false;
        lock (_gate)
        {
            foreach (var item in _items.Where(i => !i.IsRead))
            {
                item.IsRead = true;
                changed = true;
            }
        }

        // Changed is raised only if at least one item went from unread to read.
        if (changed)
        {
            Changed?.Invoke();
        }
    }

    public bool Dismiss(Guid notificationId)
    {
        bool removed;
        lock (_gate)
        {
            removed = _items.RemoveAll(i => i.Id == notificationId) > 0;
        }

        if (removed)
        {
            Changed?.Invoke();
        }

        return removed;
    }

    /// <summary>
    /// Runs the action and dismisses its notification. An unknown notification or action gives a
    /// failed result and changes nothing; the result leads to the action's NavigateTo, else the
    /// notification's.
    /// </summary>
    public async Task<BrinoRexNotificationActionResult> ExecuteActionAsync(Guid notificationId, string actionId, CancellationToken cancellationToken = default)
    {
        BrinoRexNotificationItem? item;
        lock (_gate)
        {
            item = _items.FirstOrDefault(i => i.Id == notificationId);
        }

        // The item is found under the lock, but the action runs outside it, so a slow action does
        // not block the list.
        var action = item?.Actions.FirstOrDefault(a => string.Equals(a.Id, actionId, StringComparison.Ordinal));
        if (item is null || action is null)
        {
            return new BrinoRexNotificationActionResult(false);
        }

        if (action.Execute is not null)
        {
            // If the action throws, the exception propagates and the notification is not
            // dismissed.
            await action.Execute(cancellationToken).ConfigureAwait(false);
        }

        Dismiss(notificationId);
        return new BrinoRexNotificationActionResult(true, action.NavigateTo ?? item.NavigateTo);
    }
}

/// <summary>
/// Turns a system-notification click into app work: with "actionId" it runs that action of the
/// notification named by "notificationId", else it marks the notification read; either way it
/// asks to navigate to where that leads (or to the "navigateTo" argument).
/// </summary>
public sealed class BrinoRexNotificationActivationService(IBrinoRexNotificationCenter center) : IBrinoRexNotificationActivationService
{
    public const string NotificationIdArgument = "notificationId";
    public const string ActionIdArgument = "actionId";
    public const string NavigateToArgument = "navigateTo";

    public event EventHandler<BrinoRexNotificationNavigationRequestedEventArgs>? NavigationRequested;

    public async Task ActivateAsync(IReadOnlyDictionary<string, string> arguments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        string? navigateTo = arguments.GetValueOrDefault(NavigateToArgument);
        // An absent or unparseable notificationId skips both branches, leaving only the navigateTo
        // argument.
        if (arguments.TryGetValue(NotificationIdArgument, out var rawId) && Guid.TryParse(rawId, out var id))
        {
            if (arguments.TryGetValue(ActionIdArgument, out var actionId) && !string.IsNullOrWhiteSpace(actionId))
            {
                var result = await center.ExecuteActionAsync(id, actionId, cancellationToken).ConfigureAwait(false);
                // With an action, its result's NavigateTo wins over the argument: argument "/a"
                // and action target "/b" lead to "/b".
                navigateTo = result.NavigateTo ?? navigateTo;
            }
            else
            {
                // The item is read before MarkRead so its NavigateTo is known. In this branch the
                // argument wins, and the item's target is only a fallback.
                var item = center.Current.FirstOrDefault(i => i.Id == id);
                center.MarkRead(id);
                navigateTo ??= item?.NavigateTo;
            }
        }

        if (!string.IsNullOrWhiteSpace(navigateTo))
        {
            NavigationRequested?.Invoke(this, new BrinoRexNotificationNavigationRequestedEventArgs(navigateTo));
        }
    }
}

/// <summary>
/// While started, hands each newly published notification to every registered presenter whose
/// permission is granted. A presenter that fails does not stop the others.
/// </summary>
public sealed class BrinoRexNotificationPresentationCoordinator(
    IBrinoRexNotificationCenter center,
    IEnumerable<IBrinoRexNotificationPresenter> presenters) : IBrinoRexNotificationPresentationCoordinator
{
    private readonly IBrinoRexNotificationPresenter[] _presenters = presenters.ToArray();
    private bool _started;

    /// <summary>
    /// Repeated starts subscribe only once.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (!_started)
        {
            center.Published += OnPublished;
            _started = true;
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (_started)
        {
            center.Published -= OnPublished;
            _started = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Presentation runs without being awaited, so Publish returns before any presenter finishes.
    /// </summary>
    private void OnPublished(BrinoRexNotificationItem notification) => _ = PresentAsync(notification);

    internal async Task PresentAsync(BrinoRexNotificationItem notification)
    {
        // Activation arguments carry the id in "D" form, which Guid.TryParse in ActivateAsync
        // accepts; the request id below uses the "N" form.
        var arguments = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [BrinoRexNotificationActivationService.NotificationIdArgument] = notification.Id.ToString("D"),
        };
        if (!string.IsNullOrWhiteSpace(notification.NavigateTo))
        {
            arguments[BrinoRexNotificationActivationService.NavigateToArgument] = notification.NavigateTo;
        }

        var request = new BrinoRexNotificationPresentationRequest(
            notification.Id.ToString("N"),
            notification.Title,
            notification.Message,
            notification,
            notification.NavigateTo,
            arguments);
        foreach (var presenter in _presenters)
        {
            try
            {
                // Presenters run one after another in registration order, and one whose permission
                // is not Granted is skipped.
                if (await presenter.GetPermissionStateAsync().ConfigureAwait(false) == BrinoRexNotificationPermissionState.Granted)
                {
                    await presenter.PresentAsync(request).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // Presentation is best effort: the notification still stands in the center.
            }
        }
    }
}

/// <summary>
/// While started, sends the center's summary (counts, latest notification) to every global entry
/// presenter, once at start and again on each change. Updates run one at a time, each built when
/// its turn comes, so the last one holds the current state.
/// </summary>
public sealed class BrinoRexNotificationGlobalEntryCoordinator(
    IBrinoRexNotificationCenter center,
    IEnumerable<IBrinoRexNotificationGlobalEntryPresenter> presenters) : IBrinoRexNotificationGlobalEntryCoordinator
{
    private readonly IBrinoRexNotificationGlobalEntryPresenter[] _presenters = presenters.ToArray();
    private readonly SemaphoreSlim _updateGate = new(1, 1);
    private bool _started;

    /// <summary>
    /// Subscribes before the first update, so a change during start still triggers another update.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_started)
        {
            return;
        }

        center.Changed += OnChanged;
        _started = true;
        await UpdateAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (_started)
        {
            center.Changed -= OnChanged;
            _started = false;
        }

        return Task.CompletedTask;
    }

    public static BrinoRexNotificationGlobalEntryState BuildState(IReadOnlyList<BrinoRexNotificationItem> items)
    {
        // items are newest first, so index 0 is the latest. For example, an unread "A" ahead of a
        // read "B" gives total 2, unread 1 and latest title "A".
        var latest = items.Count > 0 ? items[0] : null;
        return new BrinoRexNotificationGlobalEntryState(
            items.Count,
            items.Count(i => !i.IsRead),
            latest?.Title,
            latest?.Severity,
            DateTimeOffset.UtcNow);
    }

    private void OnChanged() => _ = UpdateAsync(CancellationToken.None);

    private async Task UpdateAsync(CancellationToken cancellationToken)
    {
        // The gate lets one update run at a time. The state is built after entering it, so a
        // queued update reads the center as it is at that moment.
        await _updateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = BuildState(center.Current);
            foreach (var presenter in _presenters)
            {
                try
                {
                    // Only IO, access and invalid-operation failures of a presenter are ignored.
                    // Any other exception leaves UpdateAsync after the finally block releases the
                    // gate.
                    await presenter.UpdateAsync(state, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                }
            }
        }
        finally
        {
            _updateGate.Release();
        }
    }
}

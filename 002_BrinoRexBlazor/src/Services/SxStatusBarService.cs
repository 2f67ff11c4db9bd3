/*
 * Keeps a set of status-bar messages keyed by Guid and exposes the one to display through Current,
 * chosen by highest Priority and then by most recent update. Show and the ShowInfo, ShowSuccess,
 * ShowWarning, ShowError and ShowProgress presets add an entry and return an SxStatusBarHandle,
 * whose calls route back to the service by id. Entries with Auto lifetime get a cancellable timer
 * that dismisses them after AutoHideMilliseconds, and every update restarts it. Each add, update
 * or removal raises Changed so a subscriber can read Current again; after Dispose, Show and Update
 * throw.
 */
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;
using System.ComponentModel.DataAnnotations;
using System.Collections.Concurrent;

namespace BrinoRex.Blazor.Services
{

    /// <summary>
    /// Immutable view of one entry, built each time Current is read; UpdatedAt is the time of the
    /// entry's last Show or Update.
    /// </summary>
    public sealed record SxStatusBarSnapshot(
        Guid Id,
        string? Title,
        string Message,
        string? Detail,
        MessageIntent Intent,
        string? Icon,
        double? Progress,
        bool ShowProgress,
        bool Dismissible,
        SxStatusBarLifetime Lifetime,
        int AutoHideMilliseconds,
        int Priority,
        DateTimeOffset UpdatedAt)
    {
        /// <summary>
        /// True when a bar is requested without a value (ShowProgress set, Progress null) or when a
        /// value is present without the flag.
        /// </summary>
        public bool HasProgress => ShowProgress || Progress.HasValue;
    }

    /// <summary>
    /// Holds only the id and the service, so every call looks the entry up again: once the entry is
    /// dismissed or cleared the calls do nothing, unless the service is disposed, in which case the
    /// update methods throw.
    /// </summary>
    public sealed class SxStatusBarHandle
    {
        private readonly ISxStatusBarService _statusBarService;

        internal SxStatusBarHandle(Guid id, ISxStatusBarService statusBarService)
        {
            Id = id;
            _statusBarService = statusBarService;
        }

        public Guid Id { get; }

        public void Update(Action<SxStatusBarOptions> update) => _statusBarService.Update(Id, update);

        /// <summary>
        /// Forces the bar on and sets Progress even when it is null; the message is replaced only
        /// when non-blank, while the detail is replaced whenever it is non-null, so an empty string
        /// overwrites the old detail.
        /// </summary>
        public void UpdateProgress(double? progress, string? message = null, string? detail = null)
        {
            _statusBarService.Update(Id, options =>
            {
                options.ShowProgress = true;
                options.Progress = progress;
                if (!string.IsNullOrWhiteSpace(message))
                {
                    options.Message = message;
                }

                if (detail is not null)
                {
                    options.Detail = detail;
                }
            });
        }

        /// <summary>
        /// Turns the entry into an auto-hiding success notice with progress, icon and Dismissible
        /// cleared; the Auto lifetime makes Update start a new timer, so with the default 2200 the
        /// entry disappears about 2.2 s after this call. A null detail keeps the existing one.
        /// </summary>
        public void Complete(string message, string? detail = null, int autoHideMilliseconds = 2200)
        {
            _statusBarService.Update(Id, options =>
            {
                options.Message = message;
                options.Detail = detail ?? options.Detail;
                options.Intent = MessageIntent.Success;
                options.Icon = null;
                options.Progress = null;
                options.ShowProgress = false;
                options.Dismissible = false;
                options.Lifetime = SxStatusBarLifetime.Auto;
                options.AutoHideMilliseconds = autoHideMilliseconds;
            });
        }

        /// <summary>
        /// Because the lifetime becomes Sticky, Update cancels any pending auto-hide timer and
        /// starts none, so the entry stays until Dismiss or Clear; AutoHideMilliseconds is left
        /// unchanged.
        /// </summary>
        public void Fail(string message, string? detail = null, bool dismissible = true)
        {
            _statusBarService.Update(Id, options =>
            {
                options.Message = message;
                options.Detail = detail ?? options.Detail;
                options.Intent = MessageIntent.Error;
                options.Icon = null;
                options.Progress = null;
                options.ShowProgress = false;
                options.Dismissible = dismissible;
                options.Lifetime = SxStatusBarLifetime.Sticky;
            });
        }

        public void Dismiss() => _statusBarService.Dismiss(Id);
    }

    public sealed class SxStatusBarService : ISxStatusBarService, IDisposable
    {
        /// <summary>
        /// The live state: Update edits StatusEntry.Options in place rather than replacing entries.
        /// </summary>
        private readonly Dictionary<Guid, StatusEntry> _entries = new();
        private bool _disposed;

        public event Action? Changed;

        /// <summary>
        /// Recomputed on every read and null when there are no entries. Example: an entry with
        /// Priority 1 updated just now loses to one with Priority 2 updated earlier, while between
        /// two Priority 0 entries the later-updated one wins.
        /// </summary>
        public SxStatusBarSnapshot? Current => _entries.Values
            .OrderByDescending(entry => entry.Options.Priority)
            .ThenByDescending(entry => entry.UpdatedAt)
            .Select(entry => entry.ToSnapshot())
            .FirstOrDefault();

        public SxStatusBarHandle Show(SxStatusBarOptions options)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Only the initial message is checked here; Update substitutes a space instead of
            // throwing.
            if (string.IsNullOrWhiteSpace(options.Message))
            {
                throw new ArgumentException("Status bar message cannot be empty.", nameof(options));
            }

            var entry = new StatusEntry(Guid.NewGuid(), options.Clone());
            // The key is a fresh Guid, so Show never replaces an existing entry; repeated calls
            // stack entries and Current picks among them.
            _entries[entry.Id] = entry;
            ScheduleAutoHide(entry);
            NotifyChanged();
            return new SxStatusBarHandle(entry.Id, this);
        }

        public SxStatusBarHandle ShowInfo(
            string message,
            string? title = null,
            string? detail = null,
            int autoHideMilliseconds = 2800)
            => Show(new SxStatusBarOptions
            {
                Title = title,
                Message = message,
                Detail = detail,
                Intent = MessageIntent.Info,
                Lifetime = SxStatusBarLifetime.Auto,
                AutoHideMilliseconds = autoHideMilliseconds
            });

        public SxStatusBarHandle ShowSuccess(
            string message,
            string? title = null,
            string? detail = null,
            int autoHideMilliseconds = 2200)
            => Show(new SxStatusBarOptions
            {
                Title = title,
                Message = message,
                Detail = detail,
                Intent = MessageIntent.Success,
                Lifetime = SxStatusBarLifetime.Auto,
                AutoHideMilliseconds = autoHideMilliseconds
            });

        /// <summary>
        /// The warning, error and progress presets are Sticky and set no AutoHideMilliseconds, so
        /// they stay until dismissed, cleared or changed through the handle.
        /// </summary>
        public SxStatusBarHandle ShowWarning(
            string message,
            string? title = null,
            string? detail = null,
            bool dismissible = true)
            => Show(new SxStatusBarOptions
            {
                Title = title,
                Message = message,
                Detail = detail,
                Intent = MessageIntent.Warning,
                Dismissible = dismissible,
                Lifetime = SxStatusBarLifetime.Sticky
            });

        public SxStatusBarHandle ShowError(
            string message,
            string? title = null,
            string? detail = null,
            bool dismissible = true)
            => Show(new SxStatusBarOptions
            {
                Title = title,
                Message = message,
                Detail = detail,
                Intent = MessageIntent.Error,
                Dismissible = dismissible,
                Lifetime = SxStatusBarLifetime.Sticky
            });

        /// <summary>
        /// Uses Info intent with the bar on; a null progress still shows the bar because
        /// HasProgress follows ShowProgress.
        /// </summary>
        public SxStatusBarHandle ShowProgress(
            string message,
            string? title = null,
            string? detail = null,
            double? progress = null)
            => Show(new SxStatusBarOptions
            {
                Title = title,
                Message = message,
                Detail = detail,
                Intent = MessageIntent.Info,
                ShowProgress = true,
                Progress = progress,
                Lifetime = SxStatusBarLifetime.Sticky
            });

        public void Update(Guid id, Action<SxStatusBarOptions> update)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // An unknown id, for example after the auto-hide timer already removed the entry, is
            // ignored without raising Changed.
            if (!_entries.TryGetValue(id, out var entry))
            {
                return;
            }

            update(entry.Options);
            // The callback may blank the message; a single space keeps the entry valid instead of
            // failing after the options were already changed.
            if (string.IsNullOrWhiteSpace(entry.Options.Message))
            {
                entry.Options.Message = " ";
            }

            // Refreshing the time lets this entry win ties in Current against others of the same
            // Priority.
            entry.UpdatedAt = DateTimeOffset.UtcNow;
            // Restarts an Auto timer from zero: a 2800 ms info entry updated at 2000 ms now hides
            // at about 4800 ms. If the callback switched to Sticky, the old timer is only
            // cancelled.
            ScheduleAutoHide(entry);
            NotifyChanged();
        }

        public void Dismiss(Guid id)
        {
            // Disposing the removed entry cancels its timer; an absent id changes nothing and
            // raises no event.
            if (_entries.Remove(id, out var entry))
            {
                entry.Dispose();
                NotifyChanged();
            }
        }

        public void Clear()
        {
            // Raises Changed even when there was nothing to remove.
            foreach (var entry in _entries.Values)
            {
                entry.Dispose();
            }

            _entries.Clear();
            NotifyChanged();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set before clearing so Show and Update throw from here on, while Dismiss
            // and Clear still work. Subscribers live in the scope being disposed, so they are no
            // longer told (a render there would resolve services from the disposed scope).
            _disposed = true;
            Changed = null;
            Clear();
        }

        private void ScheduleAutoHide(StatusEntry entry)
        {
            // The earlier timer is cancelled first, so each entry has at most one pending
            // auto-hide.
            entry.CancelAutoHide();
            // An Auto lifetime with a zero or negative delay gets no timer.
            if (entry.Options.Lifetime != SxStatusBarLifetime.Auto || entry.Options.AutoHideMilliseconds <= 0)
            {
                return;
            }

            entry.AutoHideCts = new CancellationTokenSource();
            // Not awaited; cancelling through the entry's token source is the only way to stop it.
            _ = AutoDismissAsync(entry.Id, entry.Options.AutoHideMilliseconds, entry.AutoHideCts.Token);
        }

        private async Task AutoDismissAsync(Guid id, int delayMilliseconds, CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(delayMilliseconds, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // A cancel can land after the delay has finished but before this check runs; skipping
            // then keeps a superseded timer from removing the entry.
            if (!cancellationToken.IsCancellationRequested)
            {
                // Goes through Dismiss by id, so an entry already removed by Clear or Dismiss
                // makes this a no-op.
                Dismiss(id);
            }
        }

        private void NotifyChanged() => Changed?.Invoke();

        /// <summary>
        /// Mutable per-message state owned by the service: the options that Update edits, the
        /// last-change time and the current auto-hide token source.
        /// </summary>
        private sealed class StatusEntry : IDisposable
        {
            public StatusEntry(Guid id, SxStatusBarOptions options)
            {
                Id = id;
                Options = options;
                UpdatedAt = DateTimeOffset.UtcNow;
            }

            public Guid Id { get; }

            public SxStatusBarOptions Options { get; }

            public DateTimeOffset UpdatedAt { get; set; }

            public CancellationTokenSource? AutoHideCts { get; set; }

            /// <summary>
            /// Cancels before disposing so the waiting AutoDismissAsync sees its token cancelled;
            /// resetting to null makes repeated calls harmless.
            /// </summary>
            public void CancelAutoHide()
            {
                AutoHideCts?.Cancel();
                AutoHideCts?.Dispose();
                AutoHideCts = null;
            }

            /// <summary>
            /// Reads the options at call time, so later updates do not alter a snapshot already
            /// handed out.
            /// </summary>
            public SxStatusBarSnapshot ToSnapshot()
                => new(
                    Id,
                    Options.Title,
                    Options.Message,
                    Options.Detail,
                    Options.Intent,
                    Options.Icon,
                    Options.Progress,
                    Options.ShowProgress,
                    Options.Dismissible,
                    Options.Lifetime,
                    Options.AutoHideMilliseconds,
                    Options.Priority,
                    UpdatedAt);

            public void Dispose()
            {
                CancelAutoHide();
            }
        }
    }
}

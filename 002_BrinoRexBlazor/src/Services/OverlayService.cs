using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Registration for an overlay stack entry.
/// </summary>
public class OverlayRegistration
{
    /// <summary>
    /// Unique identifier for this overlay instance.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// The type of overlay (Dialog, Drawer, Menu, etc.).
    /// </summary>
    public OverlayType Type { get; init; }

    /// <summary>
    /// Whether this overlay closes when Escape is pressed.
    /// </summary>
    public bool CloseOnEscape { get; init; } = true;

    /// <summary>
    /// Whether this overlay closes when clicking outside.
    /// </summary>
    public bool CloseOnOutsideClick { get; init; } = true;

    /// <summary>
    /// Callback invoked when the overlay is dismissed (e.g. Escape or outside click).
    /// </summary>
    public Action? OnDismiss { get; init; }
}

/// <summary>
/// Represents an overlay request to be rendered at the Shell level.
/// </summary>
public class OverlayRequest
{
    /// <summary>
    /// Unique identifier for this overlay instance.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// The type of overlay (Dialog, Drawer, Menu, etc.).
    /// </summary>
    public OverlayType Type { get; init; }

    /// <summary>
    /// The z-index for this overlay (higher values are rendered on top).
    /// </summary>
    public int ZIndex { get; internal set; }

    /// <summary>
    /// The content to render inside the overlay.
    /// </summary>
    public RenderFragment? Content { get; init; }

    /// <summary>
    /// The backdrop content (usually a dimmed background).
    /// </summary>
    public RenderFragment? Backdrop { get; init; }

    /// <summary>
    /// Whether this overlay has a backdrop.
    /// </summary>
    public bool HasBackdrop { get; init; }

    /// <summary>
    /// The scroll strategy for this overlay (defaults based on overlay type).
    /// </summary>
    public OverlayScrollStrategy ScrollStrategy { get; init; }

    /// <summary>
    /// The anchor element ID for positioned overlays (Popover, Tooltip, Select, DatePicker).
    /// </summary>
    public string? AnchorId { get; init; }

    /// <summary>
    /// Whether this overlay can be dismissed by clicking the backdrop.
    /// </summary>
    public bool CloseOnBackdropClick { get; init; } = true;

    /// <summary>
    /// Whether this overlay can be dismissed by pressing Escape.
    /// </summary>
    public bool CloseOnEscape { get; init; } = true;

    /// <summary>
    /// Callback invoked when the overlay is dismissed.
    /// </summary>
    public Action? OnDismiss { get; init; }

    /// <summary>
    /// Gets the default scroll strategy for a given overlay type.
    /// </summary>
    public static OverlayScrollStrategy GetDefaultScrollStrategy(OverlayType type) => type switch
    {
        OverlayType.Dialog => OverlayScrollStrategy.LockScroll,
        OverlayType.Drawer => OverlayScrollStrategy.LockScroll,
        OverlayType.Menu => OverlayScrollStrategy.DismissOnScroll,
        OverlayType.Select => OverlayScrollStrategy.DismissOnScroll,
        OverlayType.DatePicker => OverlayScrollStrategy.DismissOnScroll,
        OverlayType.Tooltip => OverlayScrollStrategy.Follow,
        OverlayType.Popover => OverlayScrollStrategy.Follow,
        OverlayType.Toast => OverlayScrollStrategy.Fixed,
        _ => OverlayScrollStrategy.None
    };
}

/// <summary>
/// Manages a stack of overlay requests to be rendered at the Shell level.
/// </summary>
public class OverlayService : IOverlayService
{
    /// <summary>
    /// Z-indexes start above 1000 and only grow, so a newer overlay always renders above older
    /// ones; values are never reused after dismissal.
    /// </summary>
    private int _nextZIndex = 1000;
    private readonly List<OverlayRegistration> _stack = [];
    private readonly List<OverlayRequest> _activeOverlays = [];
    private readonly object _lock = new();

    /// <summary>
    /// Event raised when the stack changes.
    /// </summary>
    public event Action? StackChanged;

    /// <summary>
    /// Gets the next available z-index for a new overlay.
    /// </summary>
    public int GetNextZIndex() => Interlocked.Increment(ref _nextZIndex);

    /// <summary>
    /// Pushes an overlay registration onto the stack.
    /// </summary>
    public string Push(OverlayRegistration registration)
    {
        lock (_lock)
        {
            _stack.Add(registration);
        }
        StackChanged?.Invoke();
        return registration.Id;
    }

    /// <summary>
    /// Removes an overlay from the stack without invoking its callback.
    /// </summary>
    public void Pop(string overlayId)
    {
        lock (_lock)
        {
            // Every entry with this id is removed, including duplicates, and the matching active
            // overlay is left in place without its callback running.
            _stack.RemoveAll(r => r.Id == overlayId);
        }
        StackChanged?.Invoke();
    }

    /// <summary>
    /// Gets the ID of the topmost overlay, or null if the stack is empty.
    /// </summary>
    public string? GetTopOverlayId()
    {
        lock (_lock)
        {
            return _stack.Count > 0 ? _stack[^1].Id : null;
        }
    }

    /// <summary>
    /// Gets a read-only snapshot of the current stack.
    /// </summary>
    public IReadOnlyList<OverlayRegistration> GetStack()
    {
        lock (_lock)
        {
            // Copies are returned so callers can iterate while overlays are pushed or dismissed on
            // other threads.
            return _stack.ToList().AsReadOnly();
        }
    }

    /// <summary>
    /// Shows an overlay by adding it to the stack.
    /// </summary>
    public string ShowOverlay(OverlayRequest request)
    {
        // The z-index is assigned outside the lock; Interlocked keeps it unique even when shows
        // race.
        request.ZIndex = GetNextZIndex();

        lock (_lock)
        {
            _activeOverlays.Add(request);
            // The stack entry copies the request's dismiss settings, mapping backdrop click onto
            // outside click, so key handling works only from the stack list.
            _stack.Add(new OverlayRegistration
            {
                Id = request.Id,
                Type = request.Type,
                CloseOnEscape = request.CloseOnEscape,
                CloseOnOutsideClick = request.CloseOnBackdropClick,
                OnDismiss = request.OnDismiss
            });
        }

        StackChanged?.Invoke();
        return request.Id;
    }

    /// <summary>
    /// Dismisses an overlay by its unique identifier and removes it from the stack.
    /// </summary>
    public void DismissOverlay(string overlayId)
    {
        Action? callback = null;

        lock (_lock)
        {
            // Only the first active overlay with this id is removed, while all stack entries with
            // it go.
            var overlay = _activeOverlays.Find(o => o.Id == overlayId);
            if (overlay != null)
            {
                callback = overlay.OnDismiss;
                _activeOverlays.Remove(overlay);
            }
            else
            {
                callback = _stack.FindLast(r => r.Id == overlayId)?.OnDismiss;
            }
            _stack.RemoveAll(r => r.Id == overlayId);
        }

        // The callback and event run after the lock is released, so handlers may call back into
        // this service without deadlocking.
        callback?.Invoke();
        StackChanged?.Invoke();
    }

    /// <summary>
    /// Dismisses the topmost overlay if it has CloseOnEscape enabled.
    /// </summary>
    public bool DismissTopOverlay()
    {
        string? overlayId;
        bool closeOnEscape;

        lock (_lock)
        {
            if (_stack.Count == 0)
                return false;

            // Only the top entry is checked; an Escape-blocking overlay on top also shields all
            // overlays beneath it.
            var top = _stack[^1];
            overlayId = top.Id;
            closeOnEscape = top.CloseOnEscape;
        }

        if (!closeOnEscape)
            return false;

        // The top may have changed since the lock was released; dismissal goes by the captured id,
        // so it closes that overlay wherever it now sits.
        DismissOverlay(overlayId);
        return true;
    }

    /// <summary>
    /// Gets all currently active overlays in the order they were shown.
    /// </summary>
    public IReadOnlyList<OverlayRequest> GetActiveOverlays()
    {
        lock (_lock)
        {
            return _activeOverlays.ToList().AsReadOnly();
        }
    }
}

/*
 * Keeps a back-navigation history for a Blazor app in one of two modes, chosen again on every
 * call. When a shell route registry supplies a primary navigation context with a non-blank current
 * route, reads and navigation calls are forwarded to it. Otherwise a local list of normalized URIs
 * is kept, updated in OnLocationChanged from NavigationManager events. NavigateTo therefore only
 * records a pending replace or reset that the next location event applies. Changed is raised after
 * local stack edits and, debounced, after shell navigation changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using BrinoRex.Blazor.Components;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Manages navigation history stack for BrinoRex applications.
/// Tracks navigation calls and provides back navigation support.
/// Supports both internal navigation via SxNavLink and external browser navigation.
/// </summary>
public sealed class NavStackService : INavStackService, IDisposable
{
    private readonly NavigationManager _nav;
    private readonly ISxAppShellRouteRegistry? _routeRegistry;
    private readonly ISxAppShellRouteRegistryChangeSource? _routeChangeSource;
    /// <summary>
    /// Local history, oldest first with the current page last; seeded in the constructor and capped
    /// at 100 entries by OnLocationChanged.
    /// </summary>
    private readonly List<string> _stack = [];
    /// <summary>
    /// Set only around GoBack's own NavigateTo call; OnLocationChanged skips location events raised
    /// while it is true, because GoBack has already adjusted the stack itself.
    /// </summary>
    private bool _isInternalNavigation;
    /// <summary>
    /// Replace request recorded by NavigateTo; OnLocationChanged overwrites the top entry with the
    /// next new location and then clears it.
    /// </summary>
    private string? _pendingReplaceUri;
    /// <summary>
    /// Reset request from NavigateTo; it is checked before the replace request, so a call asking
    /// for both resets.
    /// </summary>
    private bool _pendingResetStack;
    /// <summary>
    /// Holds 0 or 1 and is swapped with Interlocked, so a burst of shell navigation events within
    /// the 16 ms delay yields one Changed.
    /// </summary>
    private int _pendingShellChangeNotification;

    /// <summary>
    /// Event raised when the stack changes
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Gets whether back navigation is possible
    /// </summary>
    public bool CanGoBack
    {
        get
        {
            // Falls back to the local stack when no usable shell context exists; with only the
            // seeded entry, back is not possible.
            if (!TryGetShellNavigation(out var shellNavigation) || shellNavigation is null)
                return _stack.Count > 1;

            return shellNavigation.CanGoBack;
        }
    }

    /// <summary>
    /// Gets the count of items currently in the stack.
    /// </summary>
    public int StackCount
    {
        get
        {
            if (!TryGetShellNavigation(out var shellNavigation) || shellNavigation is null)
                return _stack.Count;

            return shellNavigation.StackCount;
        }
    }

    /// <summary>
    /// Gets the current URI at the top of the stack
    /// </summary>
    public string CurrentUri
    {
        get
        {
            if (!TryGetShellNavigation(out var shellNavigation) || shellNavigation is null)
                return _stack.LastOrDefault() ?? "/";

            return shellNavigation.CurrentRoute ?? "/";
        }
    }

    /// <summary>
    /// Gets the current path without query string (path only).
    /// </summary>
    public string CurrentPath
    {
        get
        {
            if (!TryGetShellNavigation(out var shellNavigation) || shellNavigation is null)
                return GetPathOnly(CurrentUri);

            return shellNavigation.CurrentPath;
        }
    }

    /// <summary>
    /// Gets the complete navigation stack (read-only).
    /// </summary>
    public IReadOnlyList<string> StackUris
    {
        get
        {
            if (!TryGetShellNavigation(out var shellNavigation) || shellNavigation is null)
                return _stack;

            return shellNavigation.StackUris;
        }
    }

    public NavStackService(NavigationManager nav)
        : this(nav, serviceProvider: null)
    {
    }

    public NavStackService(NavigationManager nav, IServiceProvider? serviceProvider)
    {
        _nav = nav;
        // Without a service provider or a registered registry, _routeRegistry stays null and every
        // member uses the local stack.
        _routeRegistry = serviceProvider?.GetService(typeof(ISxAppShellRouteRegistry)) as ISxAppShellRouteRegistry;
        _routeChangeSource = _routeRegistry as ISxAppShellRouteRegistryChangeSource;
        // Seeds the stack with the page the service was created on, so a later GoBack can return
        // to it.
        _stack.Add(Normalize(_nav.Uri));

        _nav.LocationChanged += OnLocationChanged;

        if (_routeChangeSource is not null)
        {
            _routeChangeSource.PrimaryNavigationChanged += OnShellNavigationChanged;
        }
    }

    /// <summary>
    /// Navigates back in history
    /// </summary>
    public void GoBack()
    {
        if (TryGetShellNavigation(out var shellNavigation) && shellNavigation is not null)
        {
            // Shell mode goes back when the shell can, otherwise home; the task is discarded and
            // failures are only logged.
            _ = InvokeShellNavigationAsync(shellNavigation.CanGoBack ? shellNavigation.GoBackAsync : shellNavigation.GoHomeAsync);
            return;
        }

        // A local stack with one entry or none has nothing to return to, so it is reset to "/".
        if (!CanGoBack)
        {
            GoHome();
            return;
        }

        // Pops the current page and navigates to the new top, e.g. ["/", "/a", "/b"] becomes ["/",
        // "/a"] and the browser goes to "/a".
        _stack.RemoveAt(_stack.Count - 1);
        var target = _stack[^1];

        // OnLocationChanged skips events raised while this flag is set; otherwise it would append
        // the target to the stack again.
        _isInternalNavigation = true;
        _nav.NavigateTo(target, forceLoad: false, replace: false);
        _isInternalNavigation = false;

        NotifyChanged();
    }

    /// <summary>
    /// Navigates to the home page
    /// </summary>
    public void GoHome()
    {
        ResetTo("/");
    }

    /// <summary>
    /// Navigates to a page, adding to history stack.
    /// Can optionally replace current entry or reset the entire stack.
    /// </summary>
    public void NavigateTo(string href, bool replace = false, bool resetStack = false)
    {
        var target = Normalize(href);

        // Absolute URLs outside the app base skip the shell and go straight to the browser.
        if (TryGetShellNavigation(out var shellNavigation) &&
            shellNavigation is not null &&
            !IsBrowserOnlyNavigation(href))
        {
            _ = InvokeShellNavigationAsync(() => shellNavigation.NavigateAsync(new SxAppShellNavigateRequest
            {
                Href = target,
                Replace = replace,
                ResetStack = resetStack
            }));
            return;
        }

        // The local stack is not touched here; the pending flags are applied when the resulting
        // location event reaches OnLocationChanged, which also raises Changed.
        if (resetStack)
        {
            _pendingResetStack = true;
        }
        else if (replace)
        {
            _pendingReplaceUri = target;
        }

        // Out-of-app URLs are passed unchanged because Normalize would turn them into "/"; either
        // replace or reset replaces the browser history entry.
        _nav.NavigateTo(IsBrowserOnlyNavigation(href) ? href : target, forceLoad: false, replace: replace || resetStack);
    }

    /// <summary>
    /// Resets the entire navigation stack to a new root page.
    /// Used for top-level navigation changes.
    /// </summary>
    public void ResetTo(string href)
    {
        var target = Normalize(href);

        if (TryGetShellNavigation(out var shellNavigation) &&
            shellNavigation is not null &&
            !IsBrowserOnlyNavigation(href))
        {
            _ = InvokeShellNavigationAsync(() => shellNavigation.NavigateAsync(new SxAppShellNavigateRequest
            {
                Href = target,
                ResetStack = true
            }));
            return;
        }

        // The stack is rebuilt before navigating, so the later location event for the same target
        // matches the top entry and is ignored.
        _stack.Clear();
        _stack.Add(target);

        _nav.NavigateTo(IsBrowserOnlyNavigation(href) ? href : target, forceLoad: false, replace: false);

        NotifyChanged();
    }

    private bool TryGetShellNavigation(out SxAppShellNavigationContext? shellNavigation)
    {
        SxAppShellNavigationContext? candidate = null;
        // A context whose CurrentRoute is blank counts as unavailable, which sends callers to the
        // local stack.
        shellNavigation =
            _routeRegistry is not null &&
            _routeRegistry.TryGetPrimaryNavigation(out candidate) &&
            candidate is not null &&
            !string.IsNullOrWhiteSpace(candidate.CurrentRoute)
                ? candidate
                : null;

        return shellNavigation is not null;
    }

    /// <summary>
    /// Callers discard the returned task, so exceptions are caught here and written to the console.
    /// </summary>
    private static async Task InvokeShellNavigationAsync(Func<Task> navigateAsync)
    {
        try
        {
            await navigateAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex] Shell navigation failed: {ex.Message}");
        }
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        if (_isInternalNavigation)
            return;

        var normalized = Normalize(e.Location);

        // A location equal to the top entry, ignoring case, changes nothing and raises no Changed.
        if (_stack.Count > 0 && string.Equals(_stack[^1], normalized, StringComparison.OrdinalIgnoreCase))
            return;

        if (_pendingResetStack)
        {
            _stack.Clear();
            _stack.Add(normalized);
            _pendingResetStack = false;
        }
        else if (!string.IsNullOrWhiteSpace(_pendingReplaceUri))
        {
            if (_stack.Count > 0)
            {
                _stack[^1] = normalized;
            }
            else
            {
                _stack.Add(normalized);
            }
            _pendingReplaceUri = null;
        }
        else
        {
            _stack.Add(normalized);
        }

        // Keeps at most 100 entries: the push that makes 101 drops the oldest.
        if (_stack.Count > 100)
        {
            _stack.RemoveAt(0);
        }

        NotifyChanged();
    }

    private string Normalize(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
            return "/";

        if (uri.StartsWith("http://") || uri.StartsWith("https://"))
        {
            try
            {
                var relative = _nav.ToBaseRelativePath(uri);
                return relative.StartsWith("/") ? relative : "/" + relative;
            }
            catch
            {
                return "/";
            }
        }

        if (!uri.StartsWith("/"))
            return "/" + uri;

        return uri;
    }

    /// <summary>
    /// Strips only the query string, e.g. "/orders?id=3" gives "/orders".
    /// </summary>
    private string GetPathOnly(string uri)
    {
        var queryIndex = uri.IndexOf('?');
        return queryIndex >= 0 ? uri[..queryIndex] : uri;
    }

    /// <summary>
    /// True only for an http or https URL that ToBaseRelativePath rejects, meaning it lies outside
    /// the app base; relative and blank hrefs give false.
    /// </summary>
    private bool IsBrowserOnlyNavigation(string? href)
    {
        if (string.IsNullOrWhiteSpace(href) ||
            (!href.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
             !href.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        try
        {
            _nav.ToBaseRelativePath(href);
            return false;
        }
        catch
        {
            return true;
        }
    }

    private void OnShellNavigationChanged()
    {
        // Only the first event while a notification is pending schedules one; later events are
        // dropped until the flag is reset.
        if (Interlocked.Exchange(ref _pendingShellChangeNotification, 1) == 1)
            return;

        _ = NotifyShellNavigationChangedAsync();
    }

    private async Task NotifyShellNavigationChangedAsync()
    {
        // The flag is reset after the delay, so events arriving during those 16 ms fold into this
        // single Changed.
        await Task.Delay(16);
        Interlocked.Exchange(ref _pendingShellChangeNotification, 0);
        NotifyChanged();
    }

    private void NotifyChanged()
    {
        Changed?.Invoke();
    }

    /// <summary>
    /// Unsubscribes from both event sources attached in the constructor.
    /// </summary>
    public void Dispose()
    {
        if (_routeChangeSource is not null)
        {
            _routeChangeSource.PrimaryNavigationChanged -= OnShellNavigationChanged;
        }

        _nav.LocationChanged -= OnLocationChanged;
    }
}

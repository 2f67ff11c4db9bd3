/*
 * Holds one primary navigation context and a map from registration ids to normalized route paths.
 * TryGetPrimaryNavigationRoute returns the context only when an href normalizes to one of the
 * registered paths. Every read and write goes through a single lock. PrimaryNavigationChanged
 * fires only after the lock is released, and only when the state actually changed.
 */
using BrinoRex.Blazor.Components;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Explicit primary-navigation owner registry. Routes remain owned by their own
/// components; this registry only makes the existing owner available.
/// </summary>
public sealed class SxAppShellRouteRegistry : ISxAppShellRouteRegistry, ISxAppShellRouteRegistryChangeSource
{
    private readonly object _gate = new();
    /// <summary>
    /// Keys are registration ids compared ordinally, and values are normalized paths. Several ids
    /// may register the same path.
    /// </summary>
    private readonly Dictionary<string, string> _routes = new(StringComparer.Ordinal);
    private SxAppShellNavigationContext? _primaryNavigation;
    /// <summary>
    /// Records CurrentRoute as it was at the last set. Re-setting the same instance with a changed
    /// route therefore still counts as a change.
    /// </summary>
    private string? _primaryNavigationRoute;

    public event Action? PrimaryNavigationChanged;

    public bool TryGetPrimaryNavigation(out SxAppShellNavigationContext? navigation)
    {
        lock (_gate)
        {
            navigation = _primaryNavigation;
            return navigation is not null;
        }
    }

    public bool TryGetPrimaryNavigationRoute(string? href, out SxAppShellNavigationContext? navigation)
    {
        var routeKey = NormalizeRouteKey(href);
        lock (_gate)
        {
            // Paths are compared case-insensitively by a linear scan over the values. A registered
            // path with no primary context still yields false.
            navigation = routeKey is not null && _routes.Values.Contains(routeKey, StringComparer.OrdinalIgnoreCase)
                ? _primaryNavigation
                : null;
            return navigation is not null;
        }
    }

    public void SetPrimaryNavigation(SxAppShellNavigationContext navigation)
    {
        var raisePrimaryNavigationChanged = false;
        lock (_gate)
        {
            // A change means either a different instance or a route that differs ignoring case.
            raisePrimaryNavigationChanged = !ReferenceEquals(_primaryNavigation, navigation) ||
                !string.Equals(_primaryNavigationRoute, navigation.CurrentRoute, StringComparison.OrdinalIgnoreCase);
            _primaryNavigation = navigation;
            _primaryNavigationRoute = navigation.CurrentRoute;
        }
        if (raisePrimaryNavigationChanged)
        {
            PrimaryNavigationChanged?.Invoke();
        }
    }

    public void ClearPrimaryNavigation(SxAppShellNavigationContext navigation)
    {
        var cleared = false;
        lock (_gate)
        {
            // Only the instance currently held can clear itself. A clear from a replaced context
            // is ignored and raises nothing.
            if (ReferenceEquals(_primaryNavigation, navigation))
            {
                _primaryNavigation = null;
                cleared = true;
            }
        }

        if (cleared)
            PrimaryNavigationChanged?.Invoke();
    }

    public void RegisterPrimaryNavigationRoute(string registrationId, string? href)
    {
        if (string.IsNullOrWhiteSpace(registrationId))
            return;

        var routeKey = NormalizeRouteKey(href);
        lock (_gate)
        {
            // A null key (blank href, an absolute http(s) URL, or a query or fragment only)
            // removes any earlier registration for this id.
            if (routeKey is null)
                _routes.Remove(registrationId);
            else
                _routes[registrationId] = routeKey;
        }
    }

    public void UnregisterPrimaryNavigationRoute(string registrationId)
    {
        if (string.IsNullOrWhiteSpace(registrationId))
            return;
        lock (_gate)
            _routes.Remove(registrationId);
    }

    /// <summary>
    /// Example: " Docs/Page/?x=1#top" is trimmed, cut at '#', then cut at '?' to "Docs/Page/". A
    /// leading slash is added and one trailing slash removed, giving "/Docs/Page". "/" itself is
    /// kept.
    /// </summary>
    private static string? NormalizeRouteKey(string? href)
    {
        if (string.IsNullOrWhiteSpace(href))
            return null;
        var value = href.Trim();
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var hash = value.IndexOf('#');
        if (hash >= 0)
            value = value[..hash];
        var query = value.IndexOf('?');
        if (query >= 0)
            value = value[..query];
        if (string.IsNullOrWhiteSpace(value))
            return null;
        if (!value.StartsWith("/", StringComparison.Ordinal))
            value = "/" + value;
        if (value.Length > 1 && value.EndsWith("/", StringComparison.Ordinal))
            value = value[..^1];
        return value;
    }
}

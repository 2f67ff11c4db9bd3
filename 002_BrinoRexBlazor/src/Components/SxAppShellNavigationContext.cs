/*
 * Exposes a shell's navigation and surface actions to components as one object that forwards each
 * call to a delegate supplied at construction. Optional delegates left null are replaced by
 * defaults: no-op tasks, false, a Page presentation, or a stack derived from the current route.
 * IsMatch and IsExactRoute compare a link against the current route after both pass through
 * NormalizeRoute. The two data classes at the end carry the arguments that the float and navigate
 * delegates receive.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components.Routing;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components;

public sealed class SxAppShellNavigationContext
{
    /// <summary>
    /// Delegates are invoked on every property read or method call rather than cached, so each read
    /// reflects the supplying shell's state at that moment.
    /// </summary>
    private readonly Func<SxAppShellNavigateRequest, Task> _navigateAsync;
    private readonly Func<Task> _goBackAsync;
    private readonly Func<Task> _goHomeAsync;
    private readonly Func<bool> _canGoBack;
    private readonly Func<int> _stackCount;
    private readonly Func<IReadOnlyList<string>> _stackUris;
    private readonly Func<SxAppShellSurfacePresentation> _currentSurfacePresentation;
    private readonly Func<bool> _canFloatCurrentSurface;
    private readonly Func<bool> _canCloseCurrentSurface;
    private readonly Func<SxAppShellSurfaceOptions?, Task> _floatCurrentSurfaceAsync;
    private readonly Func<Task> _expandCurrentSurfaceAsync;
    private readonly Func<Task> _closeCurrentSurfaceAsync;

    /// <summary>
    /// Passes null for the stack count and stack URIs so that the route-derived defaults apply, and
    /// leaves every surface delegate at its default.
    /// </summary>
    public SxAppShellNavigationContext(
        string currentRoute,
        Func<SxAppShellNavigateRequest, Task> navigateAsync,
        Func<Task>? goBackAsync = null,
        Func<Task>? goHomeAsync = null,
        Func<bool>? canGoBack = null)
        : this(currentRoute, navigateAsync, goBackAsync, goHomeAsync, canGoBack, null, null)
    {
    }

    public SxAppShellNavigationContext(
        string currentRoute,
        Func<SxAppShellNavigateRequest, Task> navigateAsync,
        Func<Task>? goBackAsync,
        Func<Task>? goHomeAsync,
        Func<bool>? canGoBack,
        Func<int>? stackCount,
        Func<IReadOnlyList<string>>? stackUris,
        Func<SxAppShellSurfacePresentation>? currentSurfacePresentation = null,
        Func<bool>? canFloatCurrentSurface = null,
        Func<bool>? canCloseCurrentSurface = null,
        Func<SxAppShellSurfaceOptions?, Task>? floatCurrentSurfaceAsync = null,
        Func<Task>? expandCurrentSurfaceAsync = null,
        Func<Task>? closeCurrentSurfaceAsync = null)
    {
        CurrentRoute = currentRoute;
        // Stored as given with no fallback, unlike the optional delegates below, so callers must
        // supply it.
        _navigateAsync = navigateAsync;
        _goBackAsync = goBackAsync ?? (() => Task.CompletedTask);
        _goHomeAsync = goHomeAsync ?? (() => Task.CompletedTask);
        _canGoBack = canGoBack ?? (() => false);
        // The default count agrees with GetDefaultStackUris: 1 for a non-blank route, 0 for a
        // blank one.
        _stackCount = stackCount ?? (() => string.IsNullOrWhiteSpace(currentRoute) ? 0 : 1);
        _stackUris = stackUris ?? GetDefaultStackUris;
        // With the default Page presentation, IsCurrentSurfaceFloating stays false unless a
        // supplied delegate reports Dialog.
        _currentSurfacePresentation = currentSurfacePresentation ?? (() => SxAppShellSurfacePresentation.Page);
        _canFloatCurrentSurface = canFloatCurrentSurface ?? (() => false);
        _canCloseCurrentSurface = canCloseCurrentSurface ?? (() => false);
        _floatCurrentSurfaceAsync = floatCurrentSurfaceAsync ?? (options => Task.CompletedTask);
        _expandCurrentSurfaceAsync = expandCurrentSurfaceAsync ?? (() => Task.CompletedTask);
        _closeCurrentSurfaceAsync = closeCurrentSurfaceAsync ?? (() => Task.CompletedTask);
    }

    public string CurrentRoute { get; }

    /// <summary>
    /// Cuts everything from the first '?', so "/orders?page=2" gives "/orders"; a blank route gives
    /// "/".
    /// </summary>
    public string CurrentPath => GetPathOnly(CurrentRoute);

    public bool CanGoBack => _canGoBack();

    public int StackCount => _stackCount();

    /// <summary>
    /// A supplied delegate that returns null also falls back to the route-derived list.
    /// </summary>
    public IReadOnlyList<string> StackUris => _stackUris() ?? GetDefaultStackUris();

    public SxAppShellSurfacePresentation CurrentSurfacePresentation => _currentSurfacePresentation();

    public bool IsCurrentSurfaceFloating => CurrentSurfacePresentation == SxAppShellSurfacePresentation.Dialog;

    public bool CanFloatCurrentSurface => _canFloatCurrentSurface();

    public bool CanCloseCurrentSurface => _canCloseCurrentSurface();

    public Task NavigateAsync(SxAppShellNavigateRequest request)
        => _navigateAsync(request);

    public Task GoBackAsync() => _goBackAsync();

    public Task GoHomeAsync() => _goHomeAsync();

    public Task FloatCurrentSurfaceAsync(SxAppShellSurfaceOptions? options = null)
        => _floatCurrentSurfaceAsync(options);

    public Task ExpandCurrentSurfaceAsync() => _expandCurrentSurfaceAsync();

    public Task CloseCurrentSurfaceAsync() => _closeCurrentSurfaceAsync();

    /// <summary>
    /// Prefix mode treats any route that starts with the href as active. Blank input on either side
    /// never matches.
    /// </summary>
    public bool IsMatch(string href, NavLinkMatch match)
    {
        if (string.IsNullOrWhiteSpace(href) || string.IsNullOrWhiteSpace(CurrentRoute))
        {
            return false;
        }

        // The query is compared only for exact matching when the href has one. Otherwise both
        // sides drop it, so "/orders" matches "/orders?page=2" under NavLinkMatch.All.
        var preserveQuery = match == NavLinkMatch.All && href.Contains('?', StringComparison.Ordinal);
        var normalizedHref = NormalizeRoute(href, preserveQuery);
        var normalizedCurrentRoute = NormalizeRoute(CurrentRoute, preserveQuery);

        if (match == NavLinkMatch.All)
        {
            return string.Equals(normalizedCurrentRoute, normalizedHref, StringComparison.OrdinalIgnoreCase);
        }

        if (string.Equals(normalizedCurrentRoute, normalizedHref, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The root href is excluded from prefix matching because every normalized route starts
        // with "/".
        return !string.Equals(normalizedHref, "/", StringComparison.OrdinalIgnoreCase) &&
               normalizedCurrentRoute.StartsWith(normalizedHref, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike IsMatch, queries are always compared, so "/orders" and "/orders?page=2" differ here.
    /// </summary>
    public bool IsExactRoute(string href)
    {
        if (string.IsNullOrWhiteSpace(href) || string.IsNullOrWhiteSpace(CurrentRoute))
        {
            return false;
        }

        return string.Equals(
            NormalizeRoute(href, preserveQuery: true),
            NormalizeRoute(CurrentRoute, preserveQuery: true),
            StringComparison.OrdinalIgnoreCase);
    }

    private IReadOnlyList<string> GetDefaultStackUris()
    {
        return string.IsNullOrWhiteSpace(CurrentRoute)
            ? Array.Empty<string>()
            : new[] { CurrentRoute };
    }

    /// <summary>
    /// Trims, drops the fragment, splits off the query, and adds a leading slash unless the value
    /// is an absolute http(s) URL. It then removes one trailing slash except on the root. Example
    /// with preserveQuery: " orders/?a=1#top" becomes "orders/?a=1", then the path "orders/"
    /// becomes "/orders/" and then "/orders", giving "/orders?a=1".
    /// </summary>
    private static string NormalizeRoute(string value, bool preserveQuery)
    {
        var normalized = value.Trim();
        var hashIndex = normalized.IndexOf('#');
        if (hashIndex >= 0)
        {
            normalized = normalized[..hashIndex];
        }

        var queryIndex = normalized.IndexOf('?');
        var query = preserveQuery && queryIndex >= 0
            ? normalized[queryIndex..]
            : string.Empty;
        var path = queryIndex >= 0
            ? normalized[..queryIndex]
            : normalized;

        if (!path.StartsWith("/", StringComparison.Ordinal) &&
            !path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            path = "/" + path;
        }

        if (path.Length > 1 && path.EndsWith("/", StringComparison.Ordinal))
        {
            path = path[..^1];
        }

        return path + query;
    }

    /// <summary>
    /// Does not trim or normalize, and keeps any fragment that comes before the query.
    /// </summary>
    private static string GetPathOnly(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
        {
            return "/";
        }

        var queryIndex = uri.IndexOf('?');
        return queryIndex >= 0 ? uri[..queryIndex] : uri;
    }
}

/// <summary>
/// Passed through to the float delegate by FloatCurrentSurfaceAsync; null properties mean the
/// caller set no value.
/// </summary>
public sealed class SxAppShellSurfaceOptions
{
    public string? Title { get; init; }

    public string? IconName { get; init; }

    public string? Width { get; init; }

    public string? Height { get; init; }

    public string? MaxWidth { get; init; }

    public string? MaxHeight { get; init; }

    public bool? CloseOnBackdrop { get; init; }
}

/// <summary>
/// This context only forwards the request. Its flags are acted on by whichever navigate delegate
/// was supplied.
/// </summary>
public sealed class SxAppShellNavigateRequest
{
    public string Href { get; init; }

    public string? TabKey { get; init; }

    public string? RouteCacheKey { get; init; }

    public SxAppShellRouteCacheMode? RouteCacheMode { get; init; }

    public bool Replace { get; init; }

    public bool ResetStack { get; init; }

    public bool ForceBrowserSync { get; init; }

    public SxNavMenuNavigationTarget? Target { get; init; }
}

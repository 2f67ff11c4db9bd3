/*
 * Keeps a per-tab navigation history for the app shell, where each tab holds an ordered list of
 * route entries and an active index into it. Navigation methods move or trim that index, build
 * real fragments for deferred entries, set the internal route, sync the browser URL, raise OnBack
 * or OnHome, and then re-render. Routes are normalized before they are compared, used as tab ids
 * or turned into cache identities. Each entry's cache key indexes shared notifier and
 * navigation-context maps, so the removal paths here call CleanupRouteEntry. The active entry can
 * float as a dialog over the entry beneath it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components;

public partial class SxAppShell
{
    /// <summary>
    /// Splits at the first '?' and parses the query into a case-insensitive map. For example
    /// "/orders?Id=5&amp;empty=&amp;x" gives path "/orders" and {Id: "5"}, because pairs with a
    /// missing or blank value are dropped. "?a=1" gives path "/". The '#' fragment is not stripped
    /// here.
    /// </summary>
    private static (string Path, Dictionary<string, string> Query) SplitRouteAndQuery(string? route)
    {
        var normalized = string.IsNullOrWhiteSpace(route)
            ? "/"
            : route!;
        var queryStart = normalized.IndexOf('?');
        var pathOnly = queryStart >= 0
            ? normalized[..queryStart]
            : normalized;
        var queryText = queryStart >= 0
            ? normalized[(queryStart + 1)..]
            : string.Empty;
        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var pair in queryText.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the first '=' separates key from value, so a value may itself contain '='.
            var separator = pair.IndexOf('=');
            var rawKey = separator >= 0
                ? pair[..separator]
                : pair;
            var rawValue = separator >= 0
                ? pair[(separator + 1)..]
                : string.Empty;
            var key = Uri.UnescapeDataString(rawKey);
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            var value = string.IsNullOrEmpty(rawValue)
                ? null
                : Uri.UnescapeDataString(rawValue);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // A later duplicate key overwrites an earlier one, and "ID" and "id" count as the same
            // key.
            query[key] = value!;
        }

        return (
            string.IsNullOrWhiteSpace(pathOnly) ? "/" : pathOnly,
            query);
    }

    /// <summary>
    /// Builds the reverse of SplitRouteAndQuery: it escapes each key and value and drops blank
    /// pairs. ("/a", {q: "x y"}) gives "/a?q=x%20y". With no usable pairs, the bare path comes back
    /// with no trailing '?'. Pair order follows the dictionary's enumeration.
    /// </summary>
    private static string ComposePathAndQuery(string path, IReadOnlyDictionary<string, string> values)
    {
        var normalizedPath = string.IsNullOrWhiteSpace(path)
            ? "/"
            : path;
        var query = string.Join(
            '&',
            values
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
                .Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}"));

        return string.IsNullOrEmpty(query)
            ? normalizedPath
            : $"{normalizedPath}?{query}";
    }

    /// <summary>
    /// Moves back one entry without removing the entries after it. It does nothing when no tab is
    /// current or the tab is already at its first entry.
    /// </summary>
    private async Task GoBackAsync()
    {
        var tab = GetCurrentTab();
        if (tab is null || tab.ActiveIndex <= 0)
        {
            return;
        }

        tab.ActiveIndex--;
        tab.LastActivated = DateTime.UtcNow;
        var nextEntry = tab.Entries[tab.ActiveIndex];
        // Entries restored from InitialHistory hold a no-op fragment until they are reached, so
        // the real fragment is built from the route now.
        if (nextEntry.IsDeferred)
        {
            var materializedEntry = CreateRouteEntry(nextEntry.Route);
            nextEntry.Fragment = materializedEntry.Fragment;
            nextEntry.IsDeferred = false;
        }

        // The browser sync below reads _internalRoute, so the internal route must be set first.
        SetInternalRoute(tab.ActiveRoute);
        if (!string.IsNullOrEmpty(_internalRoute))
        {
            TrySyncBrowserUrl(_internalRoute!, force: false);
        }

        if (OnBack.HasDelegate)
        {
            await OnBack.InvokeAsync();
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// If the chrome's route index lies strictly between 0 and the active index, this pops to the
    /// entry just below the chrome entry. With active index 4 and chrome index 2 it calls
    /// PopToIndexAsync(1). In every other case it takes a single GoBackAsync step.
    /// </summary>
    private Task GoBackFromChromeAsync()
    {
        var chromeIndex = GetChromeRouteIndex();
        var chromeDepthAboveStacked = chromeIndex > 0
            && chromeIndex < (GetCurrentTab()?.ActiveIndex ?? 0);

        return chromeDepthAboveStacked
            ? PopToIndexAsync(chromeIndex - 1)
            : GoBackAsync();
    }

    /// <summary>
    /// Home is the normalized InitialRoute, or "/" when that is blank. A tab whose HomeRoute
    /// matches, ignoring case, is reused by jumping to the first history entry with that route. If
    /// there is no such entry, one is appended. The entries after the jump target stay in the list.
    /// </summary>
    private async Task GoHomeAsync()
    {
        var homeRoute = NormalizeRoute(string.IsNullOrWhiteSpace(InitialRoute) ? "/" : InitialRoute);
        var existingHomeTab = _tabs.Values
            .FirstOrDefault(t => string.Equals(t.HomeRoute, homeRoute, StringComparison.OrdinalIgnoreCase));

        if (existingHomeTab is not null)
        {
            // Try to find the home route in the existing tab's history
            var historyIndex = existingHomeTab.Entries.FindIndex(
                entry => string.Equals(entry.Route, homeRoute, StringComparison.OrdinalIgnoreCase));

            if (historyIndex < 0)
            {
                // Home route not in history — append it
                var homeEntry = CreateRouteEntry(homeRoute);
                existingHomeTab.Entries.Add(homeEntry);
                historyIndex = existingHomeTab.Entries.Count - 1;
            }

            existingHomeTab.ActiveIndex = Math.Max(0, historyIndex);
            existingHomeTab.LastActivated = DateTime.UtcNow;
            _currentTabId = existingHomeTab.Id;
            SetInternalRoute(existingHomeTab.ActiveRoute);
        }
        else
        {
            // No home tab — navigate to the home route as a new tab
            await HandleInternalNavigateAsync(new SxAppShellNavigateRequest { Href = homeRoute });
            return;
        }

        if (!string.IsNullOrEmpty(_internalRoute))
        {
            TrySyncBrowserUrl(_internalRoute!, force: false);
        }

        if (OnHome.HasDelegate)
        {
            await OnHome.InvokeAsync();
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Uses the NavigationManager instead of the tab stacks, so this takes the router's navigation
    /// path. OnHome is raised after the navigation call.
    /// </summary>
    private async Task NavigateToInitialRouteAsync()
    {
        var target = NormalizeRoute(InitialRoute);
        NavigationManager.NavigateTo(target, forceLoad: false, replace: false);
        if (OnHome.HasDelegate)
        {
            await OnHome.InvokeAsync();
        }
    }

    /// <summary>
    /// Returns null both when no tab id is set and when the id no longer maps to a tab.
    /// </summary>
    private TabState? GetCurrentTab()
        => string.IsNullOrWhiteSpace(_currentTabId)
            ? null
            : _tabs.TryGetValue(_currentTabId!, out var tab)
                ? tab
                : null;

    /// <summary>
    /// Runs only with internal navigation enabled. With no tabs it seeds one. The browser path wins
    /// over InitialRoute only when it is not ignored for this shell and is not "/". With an
    /// InitialHistory such as ["/", "/orders"] and a browser path "/orders/5", the entries become
    /// [/ (deferred), /orders (deferred), /orders/5] with active index 2.
    /// </summary>
    private void EnsureInitialTab()
    {
        if (!UseInternalNavigation)
        {
            return;
        }

        if (_tabs.Count == 0)
        {
            string initialRoute;
            // When browser sync is enabled, let the current URL override InitialRoute
            // so that deep links and refreshes are preserved.
            if (SyncBrowserUrl)
            {
                var browserPath = GetCurrentBrowserPath();
                var syncedRoute = ShouldIgnoreBrowserRouteForThisShell(browserPath)
                    ? "/"
                    : NormalizeBrowserSyncRoute(browserPath);
                initialRoute = NormalizeRoute(
                    !string.IsNullOrWhiteSpace(syncedRoute) && syncedRoute != "/"
                        ? syncedRoute
                        : (string.IsNullOrWhiteSpace(InitialRoute) ? "/" : InitialRoute));
            }
            else
            {
                initialRoute = NormalizeRoute(
                    string.IsNullOrWhiteSpace(InitialRoute) ? "/" : InitialRoute);
            }

            var initialHistory = InitialHistory;
            if (initialHistory is { Count: > 0 })
            {
                // Preserve both the configured home route and the current deep link
                // so Back still restores the origin stack after a full refresh.
                var historyRoutes = initialHistory
                    .Select(NormalizeRoute)
                    .ToArray();
                var homeRoute = historyRoutes[0];
                // A TabKey is set on the request, so ResolveTabId returns it directly, and the tab
                // id equals the first history route.
                var tabId = ResolveTabId(
                    new SxAppShellNavigateRequest
                    {
                        Href = homeRoute,
                        TabKey = homeRoute
                    },
                    homeRoute);
                var tab = new TabState(tabId, homeRoute);
                foreach (var route in historyRoutes)
                {
                    // Deferred entries get a no-op fragment and skip navigation preparation. They
                    // are materialized only when they become active.
                    tab.Entries.Add(
                        new RouteEntry(route, _ => { }, GetRouteCacheIdentity(route)) { IsDeferred = true });
                }
                tab.Entries.Add(CreateRouteEntry(initialRoute));
                tab.ActiveIndex = tab.Entries.Count - 1;
                tab.LastActivated = DateTime.UtcNow;
                _tabs[tabId] = tab;
                _currentTabId = tabId;
                _internalRoute = initialRoute;
                _navigationChromeRoute = initialRoute;
            }
            else
            {
                var tabId = ResolveTabId(
                    new SxAppShellNavigateRequest
                    {
                        Href = initialRoute,
                        TabKey = initialRoute
                    },
                    initialRoute);
                GetOrCreateTab(tabId, initialRoute);
                _currentTabId = tabId;
                _internalRoute = initialRoute;
                _navigationChromeRoute = initialRoute;
            }
        }
        else if (string.IsNullOrWhiteSpace(_currentTabId))
        {
            // If tabs exist but none is current, the first key the dictionary enumerates becomes
            // current, and both routes follow that tab's active entry.
            _currentTabId = _tabs.Keys.FirstOrDefault();
            _internalRoute = GetCurrentTab()?.ActiveRoute;
            _navigationChromeRoute = _internalRoute;
        }
    }

    /// <summary>
    /// An existing tab is returned as is, and the route argument is ignored for it.
    /// </summary>
    private TabState GetOrCreateTab(string tabId, string route)
    {
        if (_tabs.TryGetValue(tabId, out var existing))
        {
            return existing;
        }

        var tab = new TabState(tabId, route);
        tab.Entries.Add(CreateRouteEntry(route));
        tab.ActiveIndex = 0;
        tab.LastActivated = DateTime.UtcNow;
        _tabs[tabId] = tab;
        return tab;
    }

    private RouteEntry CreateRouteEntry(string route)
        => CreateRouteEntry(route, 0, 0, null);

    /// <summary>
    /// The short overload passes zero ids and timestamps. A null cacheIdentity falls back to the
    /// identity derived from the route alone.
    /// </summary>
    private RouteEntry CreateRouteEntry(string route, long navigationId, long navigationStartedAt, string? cacheIdentity)
    {
        var entry = new RouteEntry(route, CreateRouteFragment(route), cacheIdentity ?? GetRouteCacheIdentity(route));
        PrepareRouteEntryForNavigation(entry, navigationId, navigationStartedAt);
        return entry;
    }

    /// <summary>
    /// A NavigationContent delegate takes precedence over the built-in router view. With neither
    /// one set, the fragment renders nothing.
    /// </summary>
    private RenderFragment CreateRouteFragment(string route)
    {
        if (NavigationContent is not null)
        {
            return NavigationContent(route);
        }

        if (RouteAppAssembly is not null)
        {
            return builder =>
            {
                // The sequence numbers are fixed constants so that the render tree diff matches
                // the same frames on each render.
                builder.OpenComponent<SxRouteView>(0);
                builder.AddComponentParameter(1, nameof(SxRouteView.Path), route);
                builder.AddComponentParameter(2, nameof(SxRouteView.AppAssembly), RouteAppAssembly);
                builder.AddComponentParameter(3, nameof(SxRouteView.AdditionalAssemblies), RouteAdditionalAssemblies);
                builder.AddComponentParameter(4, nameof(SxRouteView.DefaultLayout), RouteDefaultLayout);
                // The key is the normalized route, so the same route gets the same component key
                // even when it is written differently.
                builder.AddComponentParameter(5, nameof(SxRouteView.ComponentKey), GetRouteComponentKey(route));
                builder.AddComponentParameter(6, nameof(SxRouteView.Found), RouteFound);
                builder.AddComponentParameter(7, nameof(SxRouteView.NotFound), RouteNotFound);
                builder.CloseComponent();
            };
        }

        return _ => { };
    }

    /// <summary>
    /// Reuses an entry object for a new route. It resets the display metadata and sets the surface
    /// back to a page. Cleanup runs after the fields change, so it drops cached state under
    /// whatever CacheKey the updated entry reports.
    /// </summary>
    private void UpdateRouteEntry(RouteEntry entry, string route, string? routeCacheIdentity)
    {
        entry.Route = route;
        entry.CacheIdentity = routeCacheIdentity;
        entry.Fragment = CreateRouteFragment(route);
        entry.Title = null;
        entry.Subtitle = null;
        entry.Icon = null;
        entry.SurfacePresentation = SxAppShellSurfacePresentation.Page;
        entry.SurfaceOptions = null;
        CleanupRouteEntry(entry);
    }

    private void ClearRouteEntries(TabState tab)
    {
        foreach (var entry in tab.Entries)
        {
            CleanupRouteEntry(entry);
        }

        tab.Entries.Clear();
    }

    /// <summary>
    /// Does nothing when count is not positive or index is out of range. Otherwise it clamps count
    /// to the entries left, so 5 entries with index 3 and count 10 remove 2. ActiveIndex is not
    /// adjusted here, so the caller must do that.
    /// </summary>
    private void RemoveRouteEntries(TabState tab, int index, int count)
    {
        if (count <= 0 || index < 0 || index >= tab.Entries.Count)
        {
            return;
        }

        var actualCount = Math.Min(count, tab.Entries.Count - index);
        var removedEntries = tab.Entries.GetRange(index, actualCount);
        foreach (var entry in removedEntries)
        {
            CleanupRouteEntry(entry);
        }

        tab.Entries.RemoveRange(index, actualCount);
    }

    /// <summary>
    /// Drops every cached notifier and the navigation context stored under this entry's cache key,
    /// so no stale state outlives the entry.
    /// </summary>
    private void CleanupRouteEntry(RouteEntry entry)
    {
        _notifiers.Remove(entry.CacheKey);
        _slotNotifiers.Remove(entry.CacheKey);
        _statusSlotNotifiers.Remove(entry.CacheKey);
        _routeNavigationContexts.Remove(entry.CacheKey);
    }

    private static string GetRouteComponentKey(string route)
    {
        return NormalizeRoute(route);
    }

    /// <summary>
    /// Clearing FirstRenderReported lets the first render of this navigation be reported again, and
    /// the surface always starts as a page.
    /// </summary>
    private static void PrepareRouteEntryForNavigation(RouteEntry entry, long navigationId, long navigationStartedAt)
    {
        entry.NavigationId = navigationId;
        entry.NavigationStartedTimestamp = navigationStartedAt;
        entry.FirstRenderReported = false;
        entry.SurfacePresentation = SxAppShellSurfacePresentation.Page;
        entry.SurfaceOptions = null;
    }

    private string GetRouteCacheIdentity(string route)
        => GetRouteCacheIdentity(route, null);

    /// <summary>
    /// An explicit RouteCacheKey on the request wins and is trimmed. Only in
    /// ReuseParameterizedRoutes mode, with an assembly present, do routes that resolve to a
    /// parameterized template share one identity "template:&lt;type&gt;|&lt;template&gt;". In that
    /// case "/orders/1" and "/orders/2" can share a cache identity. A normalized route always
    /// starts with '/', so it cannot collide with the prefixed forms.
    /// </summary>
    private string GetRouteCacheIdentity(string route, SxAppShellNavigateRequest? request)
    {
        var normalizedRoute = NormalizeRoute(route);
        if (!string.IsNullOrWhiteSpace(request?.RouteCacheKey))
        {
            return "request:" + request!.RouteCacheKey!.Trim();
        }

        var routeCacheMode = request?.RouteCacheMode ?? RouteCacheMode;
        if (routeCacheMode != SxAppShellRouteCacheMode.ReuseParameterizedRoutes ||
            RouteAppAssembly is null)
        {
            return normalizedRoute;
        }

        if (!SxRouteView.TryResolveRouteDescriptor(
                normalizedRoute,
                RouteAppAssembly,
                RouteAdditionalAssemblies,
                out var descriptor) ||
            !descriptor.HasParameters)
        {
            return normalizedRoute;
        }

        return "template:" + descriptor.ComponentType.AssemblyQualifiedName + "|" + descriptor.Template;
    }

    /// <summary>
    /// Cuts the oldest entries from the front. With MaxHistoryDepth 10 and 13 entries at active
    /// index 12, it removes 3 entries and the active index becomes 9. After that the page cache is
    /// trimmed across all tabs.
    /// </summary>
    private void ApplyHistoryLimits(TabState tab)
    {
        if (MaxHistoryDepth is > 0 && tab.Entries.Count > MaxHistoryDepth)
        {
            var excess = tab.Entries.Count - MaxHistoryDepth.Value;
            RemoveRouteEntries(tab, 0, excess);
            tab.ActiveIndex = Math.Max(0, tab.ActiveIndex - excess);
        }

        if (MaxCachedPages is > 0)
        {
            TrimCache(MaxCachedPages.Value);
        }
    }

    /// <summary>
    /// Gathers the entries of all tabs, oldest LastActivated first, and evicts non-active ones
    /// until the count fits. The active entry of each tab is never evicted, so the loop can stop
    /// above the limit. For example, with a limit of 3 and 5 entries of which 2 are active, the 2
    /// oldest inactive entries go.
    /// </summary>
    private void TrimCache(int maxCachedPages)
    {
        var entries = _tabs.Values
            .SelectMany(tab => tab.Entries.Select(entry => new { Tab = tab, Entry = entry }))
            .OrderBy(item => item.Entry.LastActivated)
            .ToList();

        while (entries.Count > maxCachedPages)
        {
            var candidate = entries.FirstOrDefault(item => !IsActiveEntry(item.Tab, item.Entry));
            if (candidate is null)
            {
                break;
            }

            CleanupRouteEntry(candidate.Entry);
            var removedIndex = candidate.Tab.Entries.IndexOf(candidate.Entry);
            candidate.Tab.Entries.Remove(candidate.Entry);
            // Removing an entry that sits before the active one shifts the active index down by one.
            if (removedIndex >= 0 && removedIndex < candidate.Tab.ActiveIndex)
            {
                candidate.Tab.ActiveIndex--;
            }

            // Removing an entry that sits after the active one can leave the active index past the
            // end, so it is pulled back to the last entry.
            if (candidate.Tab.ActiveIndex >= candidate.Tab.Entries.Count)
            {
                candidate.Tab.ActiveIndex = candidate.Tab.Entries.Count - 1;
            }

            // Dropping the evicted item from the local list keeps the next search from picking it
            // again.
            entries.Remove(candidate);
        }
    }

    /// <summary>
    /// Uses reference equality because two entries in one tab can hold the same route.
    /// </summary>
    private bool IsActiveEntry(TabState tab, RouteEntry entry)
        => tab.ActiveIndex >= 0
           && tab.ActiveIndex < tab.Entries.Count
           && ReferenceEquals(tab.Entries[tab.ActiveIndex], entry);

    /// <summary>
    /// The tab is chosen in this order: an explicit TabKey, then a tab whose id or home route
    /// matches the route, then the current tab. If none applies, the route itself becomes the id.
    /// </summary>
    private string ResolveTabId(SxAppShellNavigateRequest request, string route)
    {
        if (!string.IsNullOrWhiteSpace(request.TabKey))
        {
            return request.TabKey!;
        }

        var existing = FindOwningTabId(route);
        if (!string.IsNullOrWhiteSpace(existing))
        {
            return existing!;
        }

        if (!string.IsNullOrWhiteSpace(_currentTabId))
        {
            return _currentTabId!;
        }

        return route;
    }

    /// <summary>
    /// Compares after normalization and ignores case. It returns the first matching tab in
    /// enumeration order.
    /// </summary>
    private string? FindOwningTabId(string route)
    {
        if (string.IsNullOrWhiteSpace(route))
        {
            return null;
        }

        var normalized = NormalizeRoute(route);
        foreach (var tab in _tabs.Values)
        {
            if (string.Equals(tab.Id, normalized, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(tab.HomeRoute, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return tab.Id;
            }
        }

        return null;
    }

    /// <summary>
    /// " orders/5/#top " becomes "orders/5/#top", then "orders/5/", then "/orders/5/", then
    /// "/orders/5". An empty string becomes "/". Only one trailing slash is removed, and a slash
    /// before a query such as "/a/?x=1" is kept.
    /// </summary>
    private static string NormalizeRoute(string route)
    {
        var normalized = route.Trim();

        // Strip fragment first (e.g. "/path#section" → "/path")
        var hashIndex = normalized.IndexOf('#');
        if (hashIndex >= 0)
        {
            normalized = normalized[..hashIndex];
        }

        if (!normalized.StartsWith("/", StringComparison.Ordinal))
        {
            normalized = $"/{normalized}";
        }

        if (normalized.Length > 1 && normalized.EndsWith("/", StringComparison.Ordinal))
        {
            normalized = normalized[..^1];
        }

        return normalized;
    }

    /// <summary>
    /// An explicit target is kept. Default resolves to External only when the shell's navigation
    /// mode is External, and to Self otherwise.
    /// </summary>
    private SxNavMenuNavigationTarget ResolveNavigationTarget(SxNavMenuNavigationTarget target)
    {
        if (target != SxNavMenuNavigationTarget.Default)
        {
            return target;
        }

        return NavigationMode == SxAppShellNavigationMode.External
            ? SxNavMenuNavigationTarget.External
            : SxNavMenuNavigationTarget.Self;
    }

    /// <summary>
    /// A new tab goes through the browser's window.open with "_blank". Otherwise the page does a
    /// full load through the NavigationManager.
    /// </summary>
    private async Task OpenExternalAsync(string href, bool newTab)
    {
        if (newTab)
        {
            await JS.InvokeVoidAsync("open", href, "_blank");
            return;
        }

        NavigationManager.NavigateTo(href, forceLoad: true);
    }

    private RouteEntry? GetCurrentRouteEntry()
    {
        var tab = GetCurrentTab();
        if (tab is null ||
            tab.ActiveIndex < 0 ||
            tab.ActiveIndex >= tab.Entries.Count)
        {
            return null;
        }

        return tab.Entries[tab.ActiveIndex];
    }

    /// <summary>
    /// Contexts are cached per cache key together with the index they were built for. Their
    /// delegates capture that index, so a cached context is reused only while the entry still sits
    /// at the same index. An out-of-range index gets a fresh context that is not cached.
    /// </summary>
    private SxAppShellNavigationContext CreateRouteNavigationContext(TabState tab, int entryIndex)
    {
        if (entryIndex >= 0 && entryIndex < tab.Entries.Count)
        {
            var cacheKey = tab.Entries[entryIndex].CacheKey;
            if (_routeNavigationContexts.TryGetValue(cacheKey, out var cached) &&
                cached.EntryIndex == entryIndex)
            {
                return cached.Context;
            }

            var context = BuildRouteNavigationContext(tab, entryIndex);
            _routeNavigationContexts[cacheKey] = (entryIndex, context);
            return context;
        }

        return BuildRouteNavigationContext(tab, entryIndex);
    }

    /// <summary>
    /// The delegates capture the tab and index and read the tab's state each time they are called.
    /// At index 2 in a 5-entry tab, the depth is 3 and the stack is the first three routes. Back is
    /// null at index 0.
    /// </summary>
    private SxAppShellNavigationContext BuildRouteNavigationContext(TabState tab, int entryIndex)
    {
        return new SxAppShellNavigationContext(
            entryIndex >= 0 && entryIndex < tab.Entries.Count ? tab.Entries[entryIndex].Route : tab.ActiveRoute,
            request => HandleInternalNavigateAsync(request),
            entryIndex > 0 ? () => PopToIndexAsync(entryIndex - 1) : null,
            GoHomeAsync,
            () => entryIndex > 0,
            () => Math.Clamp(entryIndex + 1, 0, tab.Entries.Count),
            () => GetStackUrisForIndex(tab, entryIndex),
            () => GetSurfacePresentationForIndex(tab, entryIndex),
            () => CanFloatSurfaceAtIndex(tab, entryIndex),
            () => CanCloseSurfaceAtIndex(tab, entryIndex),
            options => FloatSurfaceAtIndexAsync(tab, entryIndex, options),
            () => ExpandSurfaceAtIndexAsync(tab, entryIndex),
            () => CloseSurfaceAtIndexAsync(tab, entryIndex));
    }

    /// <summary>
    /// Returns the routes from the root entry through entryIndex, inclusive, clamped to the entries
    /// that exist.
    /// </summary>
    private static IReadOnlyList<string> GetStackUrisForIndex(TabState tab, int entryIndex)
    {
        if (entryIndex < 0)
        {
            return Array.Empty<string>();
        }

        return tab.Entries.Take(Math.Min(entryIndex + 1, tab.Entries.Count)).Select(entry => entry.Route).ToArray();
    }

    private static SxAppShellSurfacePresentation GetSurfacePresentationForIndex(TabState tab, int entryIndex)
    {
        return entryIndex < 0 || entryIndex >= tab.Entries.Count
            ? SxAppShellSurfacePresentation.Page
            : tab.Entries[entryIndex].SurfacePresentation;
    }

    /// <summary>
    /// Floating and closing are offered only when this context's tab is current and its index is
    /// the active one.
    /// </summary>
    private bool CanFloatSurfaceAtIndex(TabState tab, int entryIndex)
    {
        return string.Equals(tab.Id, _currentTabId, StringComparison.OrdinalIgnoreCase) &&
               tab.ActiveIndex == entryIndex &&
               CanFloatCurrentSurface();
    }

    private bool CanCloseSurfaceAtIndex(TabState tab, int entryIndex)
    {
        return string.Equals(tab.Id, _currentTabId, StringComparison.OrdinalIgnoreCase) &&
               tab.ActiveIndex == entryIndex &&
               CanCloseCurrentSurface();
    }

    /// <summary>
    /// A context whose entry is no longer the active one in the current tab has no effect. Expand
    /// and close below follow the same rule.
    /// </summary>
    private Task FloatSurfaceAtIndexAsync(TabState tab, int entryIndex, SxAppShellSurfaceOptions? options)
    {
        if (!string.Equals(tab.Id, _currentTabId, StringComparison.OrdinalIgnoreCase) ||
            tab.ActiveIndex != entryIndex)
        {
            return Task.CompletedTask;
        }

        return FloatCurrentSurfaceAsync(options);
    }

    private Task ExpandSurfaceAtIndexAsync(TabState tab, int entryIndex)
    {
        if (!string.Equals(tab.Id, _currentTabId, StringComparison.OrdinalIgnoreCase) ||
            tab.ActiveIndex != entryIndex)
        {
            return Task.CompletedTask;
        }

        return ExpandCurrentSurfaceAsync();
    }

    private Task CloseSurfaceAtIndexAsync(TabState tab, int entryIndex)
    {
        if (!string.Equals(tab.Id, _currentTabId, StringComparison.OrdinalIgnoreCase) ||
            tab.ActiveIndex != entryIndex)
        {
            return Task.CompletedTask;
        }

        return CloseCurrentSurfaceAsync();
    }

    private SxAppShellSurfacePresentation GetCurrentSurfacePresentation()
        => GetCurrentRouteEntry()?.SurfacePresentation ?? SxAppShellSurfacePresentation.Page;

    /// <summary>
    /// Floating needs a backing entry beneath the active one, and the active entry must not already
    /// be a dialog.
    /// </summary>
    private bool CanFloatCurrentSurface()
    {
        var tab = GetCurrentTab();
        if (tab is null ||
            tab.ActiveIndex <= 0 ||
            tab.ActiveIndex >= tab.Entries.Count)
        {
            return false;
        }

        return tab.Entries[tab.ActiveIndex].SurfacePresentation != SxAppShellSurfacePresentation.Dialog;
    }

    private bool CanCloseCurrentSurface()
    {
        var tab = GetCurrentTab();
        return tab is not null && tab.ActiveIndex > 0 && tab.ActiveIndex < tab.Entries.Count;
    }

    /// <summary>
    /// The overlay and the entry behind it are both rendered, so both are materialized. The options
    /// come from the call first, then the options already on the entry, then a default.
    /// </summary>
    private async Task FloatCurrentSurfaceAsync(SxAppShellSurfaceOptions? options = null)
    {
        var tab = GetCurrentTab();
        if (tab is null ||
            tab.ActiveIndex <= 0 ||
            tab.ActiveIndex >= tab.Entries.Count)
        {
            return;
        }

        var overlayEntry = tab.Entries[tab.ActiveIndex];
        var backingEntry = tab.Entries[tab.ActiveIndex - 1];
        MaterializeRouteEntry(overlayEntry);
        MaterializeRouteEntry(backingEntry);
        overlayEntry.SurfacePresentation = SxAppShellSurfacePresentation.Dialog;
        overlayEntry.SurfaceOptions = options ?? overlayEntry.SurfaceOptions ?? new SxAppShellSurfaceOptions();
        InvalidateNavigationContexts();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Turns the dialog back into a full page and leaves the entry in the stack.
    /// </summary>
    private async Task ExpandCurrentSurfaceAsync()
    {
        var entry = GetCurrentRouteEntry();
        if (entry is null || entry.SurfacePresentation == SxAppShellSurfacePresentation.Page)
        {
            return;
        }

        entry.SurfacePresentation = SxAppShellSurfacePresentation.Page;
        InvalidateNavigationContexts();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Unlike GoBackAsync, this removes the active entry. [a,b,c] at index 2 becomes [a,b] at index
    /// 1, and [a,b,c] at index 1 becomes [a,c] at index 0.
    /// </summary>
    private async Task CloseCurrentSurfaceAsync()
    {
        var tab = GetCurrentTab();
        if (tab is null ||
            tab.ActiveIndex <= 0 ||
            tab.ActiveIndex >= tab.Entries.Count)
        {
            return;
        }

        var overlayEntry = tab.Entries[tab.ActiveIndex];
        CleanupRouteEntry(overlayEntry);
        tab.Entries.RemoveAt(tab.ActiveIndex);
        tab.ActiveIndex = Math.Min(tab.ActiveIndex - 1, tab.Entries.Count - 1);
        tab.LastActivated = DateTime.UtcNow;

        var nextEntry = tab.ActiveIndex >= 0 && tab.ActiveIndex < tab.Entries.Count
            ? tab.Entries[tab.ActiveIndex]
            : null;
        if (nextEntry is not null)
        {
            MaterializeRouteEntry(nextEntry);
            nextEntry.LastActivated = tab.LastActivated;
        }

        SetInternalRoute(tab.ActiveRoute);
        if (!string.IsNullOrEmpty(_internalRoute))
        {
            TrySyncBrowserUrl(_internalRoute!, force: false);
        }

        InvalidateNavigationContexts();
        if (OnBack.HasDelegate)
        {
            await OnBack.InvokeAsync();
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The surface closes on a backdrop click unless its options explicitly set CloseOnBackdrop to
    /// false. Missing options also close it.
    /// </summary>
    private Task HandleSurfaceBackdropClickAsync()
    {
        var entry = GetCurrentRouteEntry();
        if (entry?.SurfaceOptions?.CloseOnBackdrop == false)
        {
            return Task.CompletedTask;
        }

        return CloseCurrentSurfaceAsync();
    }

    /// <summary>
    /// The title is the surface option title, then the entry title, then the route, with "/" for a
    /// blank route.
    /// </summary>
    private string GetSurfaceTitle(RouteEntry entry)
    {
        return entry.SurfaceOptions?.Title
            ?? entry.Title
            ?? (string.IsNullOrWhiteSpace(entry.Route) ? "/" : entry.Route);
    }

    private string? GetSurfaceIconName(RouteEntry entry)
    {
        return entry.SurfaceOptions?.IconName ?? entry.Icon;
    }

    /// <summary>
    /// A formatter result that is null or whitespace falls back to the raw title, which is the
    /// entry title or its route.
    /// </summary>
    private string FormatBackHistoryTitle(RouteEntry entry)
    {
        var title = entry.Title ?? entry.Route;
        if (BackHistoryTitleFormatter is null)
        {
            return title;
        }

        var formatted = BackHistoryTitleFormatter(entry.Route, title);
        return string.IsNullOrWhiteSpace(formatted) ? title : formatted;
    }

    /// <summary>
    /// Each size option is exposed as a CSS custom property, so the dialog's stylesheet can read
    /// it.
    /// </summary>
    private string GetSurfaceDialogStyle(RouteEntry entry)
    {
        var options = entry.SurfaceOptions;
        return CombineInlineStyle(
            ToCssVariable("--sx-shell-surface-width", options?.Width),
            ToCssVariable("--sx-shell-surface-height", options?.Height),
            ToCssVariable("--sx-shell-surface-max-width", options?.MaxWidth),
            ToCssVariable("--sx-shell-surface-max-height", options?.MaxHeight));
    }
}

/*
 * Runs the shell's in-app navigation. A navigate request either opens an external target or
 * becomes a route entry in a per-tab stack, after which the route is committed, optionally
 * mirrored into the browser URL, rendered and reported to the owner. Each navigation gets an id
 * from an interlocked counter and a start timestamp, so its stages can be recorded for timing and
 * the first render matched back to it. The task overview lists the tabs' stacks together with the
 * global pages, and selecting or popping an entry moves a tab's ActiveIndex and then commits,
 * syncs and notifies in the same order. The methods share _tabs, _currentTabId, _internalRoute and
 * _isTaskOverviewOpen.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Http;
using BrinoRex.Blazor.Components.App;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

public partial class SxAppShell : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Gives the navbar title an icon prefix only when an icon name is present. A null or
    /// whitespace icon returns null, so no prefix is rendered. The fixed scope "navbar-title" is
    /// one input to the icon's color key.
    /// </summary>
    private static RenderFragment? GetNavBarTitlePrefix(string? icon, string? title)
    {
        return !string.IsNullOrWhiteSpace(icon)
            ? RenderNavBarTitlePrefix(icon, title, "sx-navbar-title-icon", "navbar-title")
            : null;
    }

    /// <summary>
    /// Renders one 16 px SxIcon. The color key is derived from scope, title and icon together, so
    /// the same icon can get a different color in another scope. The sequence numbers 0 to 4 stay
    /// fixed because Blazor's render-tree diffing relies on stable sequence numbers per source
    /// position.
    /// </summary>
    private static RenderFragment RenderNavBarTitlePrefix(string icon, string? title, string cssClass, string scope)
    {
        return builder =>
        {
            builder.OpenComponent<SxIcon>(0);
            builder.AddAttribute(1, nameof(SxIcon.Name), icon);
            builder.AddAttribute(2, nameof(SxIcon.Size), IconSize.Size16);
            builder.AddAttribute(3, nameof(SxIcon.Class), cssClass);
            builder.AddAttribute(4, nameof(SxIcon.ColorKey), SxIconColorKey.From(scope, title, icon));
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// Does nothing once the shell is disposed. Otherwise it marks the status bar observer dirty
    /// and schedules a re-render through InvokeAsync. The returned task is discarded so the caller
    /// does not wait for the render.
    /// </summary>
    private void HandleStatusBarChanged()
    {
        if (_isDisposed)
            return;

        _statusBarObserverDirty = true;
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Uses the entry's route as the color scope, so the same icon on two different routes can be
    /// colored differently. A missing icon name yields no prefix.
    /// </summary>
    private RenderFragment? GetSurfaceTitlePrefix(RouteEntry entry)
    {
        string? icon = GetSurfaceIconName(entry);
        return string.IsNullOrWhiteSpace(icon)
            ? null
            : RenderNavBarTitlePrefix(icon!, GetSurfaceTitle(entry), "sx-shell-surface-title-icon", entry.Route);
    }

    /// <summary>
    /// The branches are tried in this order: external or new-tab target, no-op when the route is
    /// already showing, reset of the stack, reuse after a tab switch, restore of a keyed tab,
    /// in-place replace, and finally reuse or push by cache identity. Every internal branch sets
    /// the current tab and route before TrySyncBrowserUrl and ends in
    /// CompleteInternalNavigationAsync.
    /// </summary>
    private async Task HandleInternalNavigateAsync(SxAppShellNavigateRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Href))
            return;

        // External and new-tab targets return before any id is taken or any tab is touched, so
        // they leave the shell's state unchanged.
        var target = ResolveNavigationTarget(request.Target ?? SxNavMenuNavigationTarget.Default);
        if (target is SxNavMenuNavigationTarget.External or SxNavMenuNavigationTarget.NewTab)
        {
            await OpenExternalAsync(request.Href, target == SxNavMenuNavigationTarget.NewTab);
            return;
        }

        var route = NormalizeRoute(request.Href);
        // Interlocked.Increment gives each navigation a distinct, increasing id even when calls
        // overlap. HandleRouteRenderedAsync compares a render event against this id to tell the
        // current navigation from an earlier one.
        var navigationId = Interlocked.Increment(ref _navigationSequence);
        var navigationStartedAt = Stopwatch.GetTimestamp();
        RecordNavigationPerformance(
            navigationId,
            route,
            SxNavigationPerformanceStage.Requested,
            navigationStartedAt);
        var tabId = ResolveTabId(request, route);
        var tab = GetOrCreateTab(tabId, route);

        // The bounds checks make an empty tab, or an ActiveIndex of -1, count as not active. The
        // route comparison ignores case, so "/Orders" and "/orders" count as the same route.
        bool alreadyActive = tab.ActiveIndex >= 0 &&
                             tab.ActiveIndex < tab.Entries.Count &&
                             string.Equals(tab.Entries[tab.ActiveIndex].Route, route, StringComparison.OrdinalIgnoreCase);
        bool switchingTabs = !string.Equals(_currentTabId, tab.Id, StringComparison.OrdinalIgnoreCase);

        // Same route, same tab, and neither Replace nor ResetStack: only a Skipped stage is
        // recorded. The method returns before any state changes, so OnNavigate is not raised and
        // nothing re-renders.
        if (alreadyActive && !switchingTabs && !request.Replace && !request.ResetStack)
        {
            RecordNavigationPerformance(
                navigationId,
                route,
                SxNavigationPerformanceStage.Skipped,
                navigationStartedAt,
                detail: "already-active");
            return;
        }

        // The cache identity is computed before the entries are cleared. The tab then holds
        // exactly one entry at index 0, and it becomes the current tab whatever tab was current
        // before.
        if (request.ResetStack)
        {
            string resetCacheIdentity = GetRouteCacheIdentity(route, request);
            ClearRouteEntries(tab);
            var resetEntry = CreateRouteEntry(route, navigationId, navigationStartedAt, resetCacheIdentity);
            tab.Entries.Add(resetEntry);
            tab.ActiveIndex = 0;
            tab.LastActivated = DateTime.UtcNow;
            resetEntry.LastActivated = tab.LastActivated;
            _currentTabId = tab.Id;
            RecordNavigationPerformance(
                navigationId,
                route,
                SxNavigationPerformanceStage.EntryCreated,
                navigationStartedAt,
                resetCacheIdentity,
                "reset-stack");
            SetInternalRouteForNavigation(request, route);
            RecordNavigationPerformance(
                navigationId,
                route,
                SxNavigationPerformanceStage.ActiveRouteCommitted,
                navigationStartedAt,
                resetCacheIdentity);
            TrySyncBrowserUrl(route, request.ForceBrowserSync);
            await CompleteInternalNavigationAsync(
                request,
                route,
                navigationId,
                navigationStartedAt,
                resetEntry.CacheIdentity);
            return;
        }

        // When the target tab already shows this route, its entry is reused and only the tab
        // becomes current. This branch is reached only when switching tabs. Replace in the
        // current tab goes to the Replace branch below.
        if (alreadyActive && !(request.Replace && !switchingTabs))
        {
            // The reused entry keeps its cache identity. It is only prepared with this
            // navigation's id and start timestamp, so the later first-render report can be matched
            // to it.
            var activeEntry = tab.Entries[tab.ActiveIndex];
            PrepareRouteEntryForNavigation(activeEntry, navigationId, navigationStartedAt);
            RecordNavigationPerformance(
                navigationId,
                route,
                SxNavigationPerformanceStage.EntryReused,
                navigationStartedAt,
                activeEntry.CacheIdentity,
                "tab-switch");
            _currentTabId = tab.Id;
            SetInternalRouteForNavigation(request, route);
            tab.LastActivated = DateTime.UtcNow;
            activeEntry.LastActivated = tab.LastActivated;
            RecordNavigationPerformance(
                navigationId,
                route,
                SxNavigationPerformanceStage.ActiveRouteCommitted,
                navigationStartedAt,
                activeEntry.CacheIdentity);
            TrySyncBrowserUrl(route, request.ForceBrowserSync);
            await CompleteInternalNavigationAsync(
                request,
                route,
                navigationId,
                navigationStartedAt,
                activeEntry.CacheIdentity);
            return;
        }

        // Switching to a keyed tab shows that tab's own last route, or its home route, instead of
        // the requested one. If another tab owns that route, the requested route is used instead.
        // For example, a tab left on /orders/5 reopens at /orders/5 even when /orders was
        // requested. No entry is added here, and when the tab has no valid active entry, no reuse
        // stage is recorded and the cache identity passed on is null.
        if (switchingTabs && !string.IsNullOrWhiteSpace(request.TabKey))
        {
            string restoredRoute = tab.ActiveRoute ?? tab.HomeRoute;
            string? owningTabId = FindOwningTabId(restoredRoute);
            if (!string.IsNullOrWhiteSpace(owningTabId) &&
                !string.Equals(owningTabId, tab.Id, StringComparison.OrdinalIgnoreCase))
            {
                restoredRoute = route;
            }

            _currentTabId = tab.Id;
            SetInternalRouteForNavigation(request, restoredRoute);
            tab.LastActivated = DateTime.UtcNow;
            TrySyncBrowserUrl(restoredRoute, request.ForceBrowserSync);
            // The same bounds check as alreadyActive; a new or emptied tab has no entry to reuse.
            RouteEntry? tabActiveEntry = tab.ActiveIndex >= 0 && tab.ActiveIndex < tab.Entries.Count
                ? tab.Entries[tab.ActiveIndex]
                : null;
            if (tabActiveEntry != null)
            {
                PrepareRouteEntryForNavigation(tabActiveEntry, navigationId, navigationStartedAt);
                tabActiveEntry.LastActivated = tab.LastActivated;
                RecordNavigationPerformance(
                    navigationId,
                    restoredRoute,
                    SxNavigationPerformanceStage.EntryReused,
                    navigationStartedAt,
                    tabActiveEntry.CacheIdentity,
                    "restore-tab");
                RecordNavigationPerformance(
                    navigationId,
                    restoredRoute,
                    SxNavigationPerformanceStage.ActiveRouteCommitted,
                    navigationStartedAt,
                    tabActiveEntry.CacheIdentity);
            }

            await CompleteInternalNavigationAsync(
                request,
                restoredRoute,
                navigationId,
                navigationStartedAt,
                tabActiveEntry?.CacheIdentity);
            return;
        }

        // Overwrites the active entry in place. ActiveIndex is unchanged and later entries stay.
        // The entry is updated only when its route or cache identity differs. An ActiveIndex of -1
        // skips this branch, so the request falls through to a push.
        if (request.Replace && !switchingTabs && tab.ActiveIndex >= 0)
        {
            string replaceCacheIdentity = GetRouteCacheIdentity(route, request);
            var replacedEntry = tab.Entries[tab.ActiveIndex];
            if (!string.Equals(replacedEntry.Route, route, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(replacedEntry.CacheIdentity, replaceCacheIdentity, StringComparison.OrdinalIgnoreCase))
            {
                UpdateRouteEntry(replacedEntry, route, replaceCacheIdentity);
            }
            PrepareRouteEntryForNavigation(replacedEntry, navigationId, navigationStartedAt);
            tab.LastActivated = DateTime.UtcNow;
            replacedEntry.LastActivated = tab.LastActivated;
            RecordNavigationPerformance(
                navigationId,
                route,
                SxNavigationPerformanceStage.EntryReused,
                navigationStartedAt,
                replaceCacheIdentity,
                "replace");
            SetInternalRouteForNavigation(request, route);
            RecordNavigationPerformance(
                navigationId,
                route,
                SxNavigationPerformanceStage.ActiveRouteCommitted,
                navigationStartedAt,
                replaceCacheIdentity);
            TrySyncBrowserUrl(route, request.ForceBrowserSync);
            await CompleteInternalNavigationAsync(
                request,
                route,
                navigationId,
                navigationStartedAt,
                replacedEntry.CacheIdentity);
            return;
        }

        // Searches the whole stack by cache identity, not just the top. A match makes that entry
        // active and leaves the entries after it in place. With no match, entries after the active
        // one are dropped and the new entry is appended. For example, with [A, B, C] and
        // ActiveIndex 0, a new route D removes two entries starting at index 1, giving [A, D] with
        // ActiveIndex 1.
        string routeCacheIdentity = GetRouteCacheIdentity(route, request);
        int existingIndex = tab.Entries.FindIndex(e =>
            string.Equals(e.CacheIdentity, routeCacheIdentity, StringComparison.OrdinalIgnoreCase));
        RouteEntry activatedEntry;
        if (existingIndex >= 0)
        {
            // Two routes can share a cache identity; the matched entry is then moved to the new
            // route rather than duplicated.
            if (!string.Equals(tab.Entries[existingIndex].Route, route, StringComparison.OrdinalIgnoreCase))
                UpdateRouteEntry(tab.Entries[existingIndex], route, routeCacheIdentity);

            activatedEntry = tab.Entries[existingIndex];
            PrepareRouteEntryForNavigation(activatedEntry, navigationId, navigationStartedAt);
            RecordNavigationPerformance(
                navigationId,
                route,
                SxNavigationPerformanceStage.EntryReused,
                navigationStartedAt,
                routeCacheIdentity);
            tab.ActiveIndex = existingIndex;
            tab.LastActivated = DateTime.UtcNow;
            activatedEntry.LastActivated = tab.LastActivated;
        }
        else
        {
            // On an empty stack, -1 < -1 is false and nothing is removed. On a non-empty stack
            // with ActiveIndex -1, every entry is removed before the append.
            if (tab.ActiveIndex < tab.Entries.Count - 1)
                RemoveRouteEntries(tab, tab.ActiveIndex + 1, tab.Entries.Count - tab.ActiveIndex - 1);

            var newEntry = CreateRouteEntry(route, navigationId, navigationStartedAt, routeCacheIdentity);
            tab.Entries.Add(newEntry);
            tab.ActiveIndex = tab.Entries.Count - 1;
            tab.LastActivated = DateTime.UtcNow;
            newEntry.LastActivated = tab.LastActivated;
            activatedEntry = newEntry;
            RecordNavigationPerformance(
                navigationId,
                route,
                SxNavigationPerformanceStage.EntryCreated,
                navigationStartedAt,
                routeCacheIdentity);
        }

        // History limits are applied after the stack has changed and before the route is committed
        // and synced.
        ApplyHistoryLimits(tab);
        _currentTabId = tab.Id;
        SetInternalRouteForNavigation(request, route);
        RecordNavigationPerformance(
            navigationId,
            route,
            SxNavigationPerformanceStage.ActiveRouteCommitted,
            navigationStartedAt,
            routeCacheIdentity);
        TrySyncBrowserUrl(route, request.ForceBrowserSync);
        await CompleteInternalNavigationAsync(
            request,
            route,
            navigationId,
            navigationStartedAt,
            activatedEntry.CacheIdentity);
    }

    /// <summary>
    /// The fast path is taken when the shell does not sync the browser URL and the request does not
    /// force a sync. It renders first, pauses, finishes the deferred chrome, then raises OnNavigate
    /// and renders again. The other path raises OnNavigate before the single render.
    /// </summary>
    private async Task CompleteInternalNavigationAsync(
        SxAppShellNavigateRequest request,
        string route,
        long navigationId,
        long navigationStartedAt,
        string? cacheIdentity)
    {
        if (ShouldUseFastRouteActivation(request))
        {
            RecordNavigationPerformance(
                navigationId,
                route,
                SxNavigationPerformanceStage.RenderRequested,
                navigationStartedAt,
                cacheIdentity,
                "fast-route");
            await InvokeAsync(StateHasChanged);
            // The 16 ms pause lets the first render request run before the chrome completion and
            // the owner callback do their work.
            await Task.Delay(16);
            CompleteDeferredNavigationChromeRoute(route);

            // The owner navigation callback is intentionally deferred until after
            // the route has painted. Callers that own app identity or menu state
            // still receive the committed route, but their work cannot block the
            // first render of the destination page.
            if (OnNavigate.HasDelegate)
                await OnNavigate.InvokeAsync(route);

            RecordNavigationPerformance(
                navigationId,
                route,
                SxNavigationPerformanceStage.Completed,
                navigationStartedAt,
                cacheIdentity,
                "fast-route");
            // A second render picks up whatever the chrome completion and the owner callback
            // changed.
            await InvokeAsync(StateHasChanged);
            return;
        }

        // Compatibility route path: preserve synchronous owner callbacks for
        // browser-sync and externally synchronized flows that already rely on
        // callback ordering.
        if (OnNavigate.HasDelegate)
            await OnNavigate.InvokeAsync(route);

        RecordNavigationPerformance(
            navigationId,
            route,
            SxNavigationPerformanceStage.RenderRequested,
            navigationStartedAt,
            cacheIdentity);
        await InvokeAsync(StateHasChanged);
        RecordNavigationPerformance(
            navigationId,
            route,
            SxNavigationPerformanceStage.Completed,
            navigationStartedAt,
            cacheIdentity);
    }

    /// <summary>
    /// When a parent shell context supplies the tasks, its list replaces this shell's own list
    /// entirely. Otherwise tabs are listed only when internal navigation is on and tabs exist,
    /// global pages are always added, and the result is an array sorted with the most recently
    /// activated first.
    /// </summary>
    private IReadOnlyList<SxTaskOverviewTask> BuildTaskOverviewTasks()
    {
        if (ParentShellContext?.GetTaskOverviewTasks is not null)
            return ParentShellContext.GetTaskOverviewTasks();

        List<SxTaskOverviewTask> tasks = new();
        if (UseInternalNavigation && _tabs.Count > 0)
            tasks.AddRange(BuildShellTabTaskOverviewTasks());

        tasks.AddRange(BuildGlobalPageTaskOverviewTasks());

        return tasks
            .OrderByDescending(task => task.LastActivated)
            .ToArray();
    }

    /// <summary>
    /// Tabs whose ActiveIndex is out of range are left out. Only entries up to and including the
    /// active one are listed, so forward entries do not appear. Only the first entry's title may
    /// fall back to the tab's home route.
    /// </summary>
    private IEnumerable<SxTaskOverviewTask> BuildShellTabTaskOverviewTasks()
    {
        return _tabs.Values
            .Where(tab => tab.ActiveIndex >= 0 && tab.ActiveIndex < tab.Entries.Count)
            .Select(tab =>
            {
                RouteEntry activeEntry = tab.Entries[tab.ActiveIndex];
                IReadOnlyList<SxTaskOverviewEntry> entries = tab.Entries
                    .Take(tab.ActiveIndex + 1)
                    .Select((entry, index) => new SxTaskOverviewEntry(
                        entry.CacheKey,
                        index,
                        entry.Route,
                        GetTaskOverviewEntryTitle(entry, index == 0 ? tab.HomeRoute : null),
                        GetTaskOverviewEntrySubtitle(entry),
                        entry.Icon,
                        index == tab.ActiveIndex,
                        entry.IsDeferred))
                    .ToArray();

                return new SxTaskOverviewTask(
                    tab.Id,
                    GetTaskOverviewEntryTitle(activeEntry, tab.HomeRoute),
                    GetTaskOverviewEntrySubtitle(activeEntry),
                    activeEntry.Icon,
                    activeEntry.Route,
                    tab.ActiveIndex,
                    tab.LastActivated,
                    entries);
            });
    }

    /// <summary>
    /// Every global page except "main" becomes a task with a single entry at index 0. Its route
    /// comes from the definition's initial route, or "/" when there is none. Its title comes from
    /// the page, then the definition, then the page id. The route also serves as the subtitle.
    /// Prefixed ids keep these tasks apart from tab ids.
    /// </summary>
    private IEnumerable<SxTaskOverviewTask> BuildGlobalPageTaskOverviewTasks()
    {
        foreach (GlobalPageInfo page in GlobalPages.Pages.Where(page =>
                     !string.Equals(page.Id, "main", StringComparison.OrdinalIgnoreCase)))
        {
            var definition = GlobalPages.GetDefinition(page.Id);
            string route = NormalizeRoute(string.IsNullOrWhiteSpace(definition?.InitialRoute)
                ? "/"
                : definition!.InitialRoute!);
            string title = !string.IsNullOrWhiteSpace(page.Title)
                ? page.Title!
                : definition?.Title ?? page.Id;
            string? icon = !string.IsNullOrWhiteSpace(page.IconName)
                ? page.IconName
                : definition?.IconName;
            DateTime lastActivated = page.LastActivated == default
                ? DateTime.MinValue
                : page.LastActivated;
            var entry = new SxTaskOverviewEntry(
                GetGlobalPageTaskPreviewKey(page.Id),
                0,
                route,
                title,
                route,
                icon,
                string.Equals(page.Id, GlobalPages.ActivePageId, StringComparison.OrdinalIgnoreCase),
                false);

            yield return new SxTaskOverviewTask(
                GetGlobalPageTaskId(page.Id),
                title,
                route,
                icon,
                route,
                0,
                lastActivated,
                new[] { entry });
        }
    }

    /// <summary>
    /// Falls back in order: entry title, entry route, fallback route, and finally "/".
    /// </summary>
    private static string GetTaskOverviewEntryTitle(RouteEntry entry, string? fallbackRoute = null)
    {
        if (!string.IsNullOrWhiteSpace(entry.Title))
            return entry.Title!;

        string route = string.IsNullOrWhiteSpace(entry.Route) ? fallbackRoute! : entry.Route;
        return !string.IsNullOrWhiteSpace(route)
            ? route
            : "/";
    }

    /// <summary>
    /// Falls back to the route when the entry has no subtitle.
    /// </summary>
    private static string GetTaskOverviewEntrySubtitle(RouteEntry entry)
    {
        return !string.IsNullOrWhiteSpace(entry.Subtitle)
            ? entry.Subtitle!
            : entry.Route;
    }

    private static string GetGlobalPageTaskId(string pageId)
    {
        return TaskOverviewGlobalPageTabPrefix + pageId;
    }

    private static string GetGlobalPageTaskPreviewKey(string pageId)
    {
        return TaskOverviewGlobalPagePreviewPrefix + pageId;
    }

    /// <summary>
    /// Reverses GetGlobalPageTaskId. The prefix check is ordinal and case-sensitive. The id built
    /// from "help" gives true with pageId "help", while the bare prefix gives false because the
    /// remainder is empty.
    /// </summary>
    private static bool TryGetGlobalPageTaskId(string taskId, out string pageId)
    {
        if (!taskId.StartsWith(TaskOverviewGlobalPageTabPrefix, StringComparison.Ordinal))
        {
            pageId = string.Empty;
            return false;
        }

        pageId = taskId[TaskOverviewGlobalPageTabPrefix.Length..];
        return !string.IsNullOrWhiteSpace(pageId);
    }

    /// <summary>
    /// Opens the overview only when internal navigation is on; a second call while it is open does
    /// nothing.
    /// </summary>
    private async Task OpenTaskOverviewAsync()
    {
        if (!UseInternalNavigation || _isTaskOverviewOpen)
            return;

        _isTaskOverviewOpen = true;
        SetTaskOverviewNativeChromeHidden(true);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Does nothing when the overview is already closed, so it is safe to call after any overview
    /// action.
    /// </summary>
    private async Task CloseTaskOverviewAsync()
    {
        if (!_isTaskOverviewOpen)
            return;

        _isTaskOverviewOpen = false;
        SetTaskOverviewNativeChromeHidden(false);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Routing order: the parent shell context first, then global-page ids, then local tabs. An
    /// unknown tab, or one with an out-of-range ActiveIndex, only closes the overview. A local tab
    /// is reactivated at its current entry without raising OnBack.
    /// </summary>
    private async Task ActivateTaskFromOverviewAsync(string tabId)
    {
        if (ParentShellContext?.ActivateTaskOverviewTask is not null)
        {
            await ParentShellContext.ActivateTaskOverviewTask(tabId);
            await CloseTaskOverviewAsync();
            return;
        }

        if (TryGetGlobalPageTaskId(tabId, out string pageId))
        {
            await GlobalPages.RequestSwitchToAsync(pageId);
            await CloseTaskOverviewAsync();
            return;
        }

        if (!_tabs.TryGetValue(tabId, out TabState? tab) || tab.ActiveIndex < 0 || tab.ActiveIndex >= tab.Entries.Count)
        {
            await CloseTaskOverviewAsync();
            return;
        }

        await CompleteTaskOverviewNavigationAsync(tab, tab.ActiveIndex, notifyBack: false);
    }

    /// <summary>
    /// Pops the tab back to the chosen entry, discarding the entries after it. For example, with
    /// ActiveIndex 3 and entry 1 selected, two entries starting at index 2 are removed and entry 1
    /// becomes active. Selecting an index above the active one is clamped to the active one, and
    /// nothing is removed.
    /// </summary>
    private async Task PopTaskOverviewEntryAsync(SxTaskOverviewEntrySelection selection)
    {
        if (ParentShellContext?.PopTaskOverviewEntry is not null)
        {
            await ParentShellContext.PopTaskOverviewEntry(selection);
            await CloseTaskOverviewAsync();
            return;
        }

        if (TryGetGlobalPageTaskId(selection.TabId, out string pageId))
        {
            await GlobalPages.RequestSwitchToAsync(pageId);
            await CloseTaskOverviewAsync();
            return;
        }

        if (!_tabs.TryGetValue(selection.TabId, out TabState? tab) ||
            selection.EntryIndex < 0 ||
            selection.EntryIndex >= tab.Entries.Count ||
            tab.ActiveIndex < 0 ||
            tab.ActiveIndex >= tab.Entries.Count)
        {
            await CloseTaskOverviewAsync();
            return;
        }

        int targetIndex = Math.Min(selection.EntryIndex, tab.ActiveIndex);
        if (targetIndex < tab.ActiveIndex)
            RemoveRouteEntries(tab, targetIndex + 1, tab.ActiveIndex - targetIndex);

        await CompleteTaskOverviewNavigationAsync(
            tab,
            targetIndex,
            notifyBack: targetIndex < tab.ActiveIndex);
    }

    /// <summary>
    /// Sets the active entry and current tab, materializes the entry, commits its route without the
    /// fast path, syncs the URL, and returns to the "main" global page. It then closes the overview
    /// and raises OnBack before OnNavigate, then re-renders. An out-of-range target only closes the
    /// overview.
    /// </summary>
    private async Task CompleteTaskOverviewNavigationAsync(TabState tab, int targetIndex, bool notifyBack)
    {
        if (targetIndex < 0 || targetIndex >= tab.Entries.Count)
        {
            await CloseTaskOverviewAsync();
            return;
        }

        tab.ActiveIndex = targetIndex;
        tab.LastActivated = DateTime.UtcNow;
        _currentTabId = tab.Id;

        RouteEntry activeEntry = tab.Entries[tab.ActiveIndex];
        tab.LastActivated = DateTime.UtcNow;
        activeEntry.LastActivated = tab.LastActivated;
        MaterializeRouteEntry(activeEntry);
        SetInternalRoute(tab.ActiveRoute);

        // The URL is synced only when a route was actually committed.
        if (!string.IsNullOrEmpty(_internalRoute))
            TrySyncBrowserUrl(_internalRoute);

        // Tab stacks are shown on the "main" global page, so any other active page is switched
        // back before the overview closes.
        if (!string.Equals(GlobalPages.ActivePageId, "main", StringComparison.OrdinalIgnoreCase))
            await GlobalPages.RequestSwitchToAsync("main");

        _isTaskOverviewOpen = false;
        SetTaskOverviewNativeChromeHidden(false);

        if (notifyBack && OnBack.HasDelegate)
            await OnBack.InvokeAsync();

        if (OnNavigate.HasDelegate && tab.ActiveRoute is { } activeRoute)
            await OnNavigate.InvokeAsync(activeRoute);

        await InvokeAsync(StateHasChanged);
    }

    private static void SetTaskOverviewNativeChromeHidden(bool hidden)
    {
    }

    /// <summary>
    /// Fast activation applies only when the shell neither syncs the browser URL nor is asked to
    /// force a sync for this request.
    /// </summary>
    private bool ShouldUseFastRouteActivation(SxAppShellNavigateRequest request)
    {
        return !SyncBrowserUrl && !request.ForceBrowserSync;
    }

    /// <summary>
    /// Chooses the route setter that matches the completion path CompleteInternalNavigationAsync
    /// will take for the same request.
    /// </summary>
    private void SetInternalRouteForNavigation(SxAppShellNavigateRequest request, string route)
    {
        if (ShouldUseFastRouteActivation(request))
        {
            SetInternalRouteForFastActivation(route);
            return;
        }

        SetInternalRoute(route);
    }

    /// <summary>
    /// Records the first route render at most once per navigation. A render is ignored when there
    /// is no current entry, when it belongs to another navigation id, when the entry has no start
    /// timestamp, or when the render was already reported.
    /// </summary>
    private Task HandleRouteRenderedAsync(SxNavigationRenderCompletedEventArgs args)
    {
        var entry = GetCurrentRouteEntry();
        if (entry == null ||
            entry.NavigationId != args.NavigationId ||
            entry.NavigationStartedTimestamp <= 0 ||
            entry.FirstRenderReported)
        {
            return Task.CompletedTask;
        }

        entry.FirstRenderReported = true;
        RecordNavigationPerformance(
            entry.NavigationId,
            entry.Route,
            SxNavigationPerformanceStage.FirstRouteRenderCompleted,
            entry.NavigationStartedTimestamp,
            entry.CacheIdentity);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Skips when URL sync is off. Unless forced, it also skips while the browser URL names a
    /// global page this shell does not own. It skips when the composed URL already equals the
    /// current path and query, ignoring case. The internal-navigation flag and the parent's
    /// suppression are set before NavigateTo, so both are in place when that navigation's location
    /// change arrives.
    /// </summary>
    private void TrySyncBrowserUrl(string route, bool force = false)
    {
        if (!SyncBrowserUrl)
            return;

        if (!force && ShouldIgnoreBrowserRouteForThisShell(NavigationManager.Uri))
            return;

        string browserUrl = ComposeBrowserUrl(route);
        if (string.Equals(GetCurrentBrowserPath(), browserUrl, StringComparison.OrdinalIgnoreCase))
            return;

        _isInternalNavigation = true;
        ParentShellContext?.SuppressNextLocationChange();
        NavigationManager.NavigateTo(browserUrl, forceLoad: false);
    }

    /// <summary>
    /// Returns the current path and query; an empty result becomes "/".
    /// </summary>
    private string GetCurrentBrowserPath()
    {
        Uri uri = new(NavigationManager.Uri);
        string pathAndQuery = uri.PathAndQuery;
        return string.IsNullOrEmpty(pathAndQuery) ? "/" : pathAndQuery;
    }

    /// <summary>
    /// With no fixed query, no ignored keys and no route query key, the normalized route is
    /// returned as is. With a route query key, the shell route is stored as that key's value inside
    /// the current browser URL, keeping the current path and other parameters. For example, with
    /// key r and current URL /app?r=/a&amp;x=1, the route /b gives path /app with r set to /b and x
    /// kept. Without a route key, the route itself becomes the URL.
    /// </summary>
    private string ComposeBrowserUrl(string route)
    {
        string normalized = NormalizeRoute(route);
        bool hasFixedBrowserQuery = BrowserUrlFixedQuery is { Count: > 0 };
        bool hasIgnoredBrowserQuery = BrowserUrlIgnoredQueryKeys is { Count: > 0 };
        bool hasBrowserRouteQuery = !string.IsNullOrWhiteSpace(BrowserUrlRouteQueryKey);
        if (!hasFixedBrowserQuery && !hasIgnoredBrowserQuery && !hasBrowserRouteQuery)
            return normalized;

        if (hasBrowserRouteQuery)
        {
            (string currentPath, Dictionary<string, string> currentRouteQuery) =
                SplitRouteAndQuery(GetCurrentBrowserPath());
            (string routePath, Dictionary<string, string> routeQuery) =
                SplitRouteAndQuery(normalized);

            // Carries ignored-key values from the route currently stored in the query, but only
            // when that route has the same path as the new route.
            if (hasIgnoredBrowserQuery &&
                currentRouteQuery.TryGetValue(BrowserUrlRouteQueryKey!, out string? currentRouteValue) &&
                !string.IsNullOrWhiteSpace(currentRouteValue))
            {
                (string currentRoutePath, Dictionary<string, string> currentRouteValueQuery) =
                    SplitRouteAndQuery(currentRouteValue);
                if (string.Equals(currentRoutePath, routePath, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (string ignoredKey in BrowserUrlIgnoredQueryKeys!)
                    {
                        if (currentRouteValueQuery.TryGetValue(ignoredKey, out string? ignoredValue) &&
                            !string.IsNullOrWhiteSpace(ignoredValue))
                        {
                            routeQuery[ignoredKey] = ignoredValue;
                        }
                    }
                }
            }

            // Ignored keys found at the top level move into the route's query without overwriting
            // values already there. They are removed from the top level either way.
            if (hasIgnoredBrowserQuery)
            {
                foreach (string ignoredKey in BrowserUrlIgnoredQueryKeys!)
                {
                    if (!routeQuery.ContainsKey(ignoredKey) &&
                        currentRouteQuery.TryGetValue(ignoredKey, out string? ignoredValue) &&
                        !string.IsNullOrWhiteSpace(ignoredValue))
                    {
                        routeQuery[ignoredKey] = ignoredValue;
                    }

                    currentRouteQuery.Remove(ignoredKey);
                }
            }

            // An empty route query stores just the route path.
            currentRouteQuery[BrowserUrlRouteQueryKey!] = routeQuery.Count == 0
                ? routePath
                : ComposePathAndQuery(routePath, routeQuery);

            // Fixed query values are written last, so they override any current value under the
            // same key.
            if (hasFixedBrowserQuery)
            {
                foreach ((string key, string value) in BrowserUrlFixedQuery!)
                {
                    currentRouteQuery[key] = value;
                }
            }

            return currentRouteQuery.Count == 0
                ? currentPath
                : ComposePathAndQuery(currentPath, currentRouteQuery);
        }

        (string path, Dictionary<string, string> query) = SplitRouteAndQuery(normalized);

        if (hasIgnoredBrowserQuery)
        {
            (string currentPath, Dictionary<string, string> currentQuery) =
                SplitRouteAndQuery(GetCurrentBrowserPath());
            // Ignored-key values survive only while the path stays the same; a different path
            // drops them.
            if (string.Equals(currentPath, path, StringComparison.OrdinalIgnoreCase))
            {
                foreach (string ignoredKey in BrowserUrlIgnoredQueryKeys!)
                {
                    if (currentQuery.TryGetValue(ignoredKey, out string? ignoredValue) &&
                        !string.IsNullOrWhiteSpace(ignoredValue))
                    {
                        query[ignoredKey] = ignoredValue;
                    }
                }
            }
        }

        if (hasFixedBrowserQuery)
        {
            foreach ((string key, string value) in BrowserUrlFixedQuery!)
            {
                query[key] = value;
            }
        }

        if (query.Count == 0)
            return path;

        return ComposePathAndQuery(path, query);
    }

    /// <summary>
    /// Turns a browser URL back into a shell route, the reverse of ComposeBrowserUrl. With a route
    /// query key, the key's value becomes the route, or the initial route or "/" when it is absent.
    /// Fixed and ignored keys are then stripped, so /x?a=1&amp;globalPage=p with globalPage fixed
    /// becomes /x?a=1.
    /// </summary>
    private string NormalizeBrowserSyncRoute(string route)
    {
        string normalized = NormalizeRoute(route);
        if (!string.IsNullOrWhiteSpace(BrowserUrlRouteQueryKey))
        {
            (_, Dictionary<string, string> browserQuery) = SplitRouteAndQuery(normalized);
            if (browserQuery.TryGetValue(BrowserUrlRouteQueryKey!, out string? browserRouteValue) &&
                !string.IsNullOrWhiteSpace(browserRouteValue))
            {
                normalized = NormalizeRoute(browserRouteValue);
            }
            else
            {
                normalized = NormalizeRoute(string.IsNullOrWhiteSpace(InitialRoute) ? "/" : InitialRoute);
            }
        }

        bool hasFixedBrowserQuery = BrowserUrlFixedQuery is { Count: > 0 };
        bool hasIgnoredBrowserQuery = BrowserUrlIgnoredQueryKeys is { Count: > 0 };
        if (!hasFixedBrowserQuery && !hasIgnoredBrowserQuery)
            return normalized;

        (string path, Dictionary<string, string> query) = SplitRouteAndQuery(normalized);
        if (hasFixedBrowserQuery)
        {
            foreach ((string key, _) in BrowserUrlFixedQuery!)
            {
                query.Remove(key);
            }
        }

        if (hasIgnoredBrowserQuery)
        {
            foreach (string ignoredKey in BrowserUrlIgnoredQueryKeys!)
            {
                query.Remove(ignoredKey);
            }
        }

        return query.Count == 0
            ? path
            : ComposePathAndQuery(path, query);
    }

    /// <summary>
    /// Absolute URLs are recognized by "://" and reduced to their path and query. Only a non-empty
    /// globalPage parameter can make the route ignored, and only when this shell does not own that
    /// page.
    /// </summary>
    private bool ShouldIgnoreBrowserRouteForThisShell(string absoluteOrRelativeRoute)
    {
        string path = absoluteOrRelativeRoute.Contains("://", StringComparison.Ordinal)
            ? new Uri(absoluteOrRelativeRoute).PathAndQuery
            : absoluteOrRelativeRoute;

        (_, Dictionary<string, string> query) = SplitRouteAndQuery(path);
        if (!query.TryGetValue("globalPage", out string? pageId) ||
            string.IsNullOrWhiteSpace(pageId))
        {
            return false;
        }

        return !OwnsGlobalPage(pageId);
    }

    /// <summary>
    /// Ownership means the fixed browser query sets globalPage to the same id, compared ignoring
    /// case.
    /// </summary>
    private bool OwnsGlobalPage(string globalPageId)
    {
        return !string.IsNullOrWhiteSpace(globalPageId) &&
               BrowserUrlFixedQuery is { Count: > 0 } &&
               BrowserUrlFixedQuery.TryGetValue("globalPage", out string? ownedPageId) &&
               string.Equals(ownedPageId, globalPageId, StringComparison.OrdinalIgnoreCase);
    }

}

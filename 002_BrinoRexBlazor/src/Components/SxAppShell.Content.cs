/*
 * Renders the application shell's navigation chrome, its bottom bar and, in internal navigation
 * mode, one stack of cached route entries per tab. Dialog-style entries are drawn as an overlay
 * above the entry beneath them. Browser location changes become internal navigation requests
 * unless the shell caused them, a context consumed a suppression, or the route is one this shell
 * ignores. Two cached SxAppShellContext instances, a normal one and a never-collapsed one, are
 * rebuilt only when the layout values they carry change, so cascaded consumers see a new reference
 * only then. Each route change updates the primary-navigation registry, and a fast activation may
 * defer the chrome route until CompleteDeferredNavigationChromeRoute runs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Blazor.Components.App;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Services;
using System.Text.Json;
using Microsoft.AspNetCore.Components.Web;
using System.Diagnostics;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Root-level application shell.
/// Manages SxAppShellContext cascading, the adjacent bottom bar,
/// and an optional internal navigation mode for simple self-contained applications.
/// </summary>
public partial class SxAppShell : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Turns browser location changes into internal navigation requests. The checks run in order
    /// and each returns early, so an event stopped by an earlier check never reaches later ones;
    /// for example, a suppression stays unconsumed when the self-navigation flag already swallowed
    /// the event.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        if (_isDisposed || !UseInternalNavigation)
        {
            return;
        }

        // A set flag swallows exactly one location change and is reset here, so the next change is
        // handled normally. The flag is reset only while internal navigation is on, because the
        // earlier check returns first otherwise.
        if (_isInternalNavigation)
        {
            _isInternalNavigation = false;
            return;
        }

        // The `?. == true` form makes a missing context count as no suppression. Because `||`
        // short-circuits, when the main context consumes a suppression the drawer context's
        // ConsumeSuppression is not called for this event.
        if ((_shellContext?.ConsumeSuppression() == true) ||
            (_drawerShellContext?.ConsumeSuppression() == true))
        {
            return;
        }

        if (ShouldIgnoreBrowserRouteForThisShell(e.Location))
        {
            return;
        }

        var uri = new Uri(e.Location);
        var route = NormalizeBrowserSyncRoute(uri.PathAndQuery);
        // An empty normalized route falls back to the root route "/".
        if (string.IsNullOrEmpty(route) || route == "/")
        {
            route = "/";
        }

        // The event handler is synchronous, so navigation is dispatched to the component's
        // synchronization context through InvokeAsync, and the returned task is discarded rather
        // than awaited. The request always targets Self.
        _ = InvokeAsync(async () =>
        {
            await HandleInternalNavigateAsync(new SxAppShellNavigateRequest
            {
                Href = route,
                Target = SxNavMenuNavigationTarget.Self
            });
        });
    }

    /// <summary>
    /// Returns the cached main context. A new one is built when none exists or when the collapsed
    /// state, layout, always-show flag, inset style or internal-navigation mode differ from the
    /// cached values. Internal mode is read back from whether OpenTaskOverview was set, since the
    /// constructor receives OpenTaskOverviewAsync only in that mode. Handlers from the
    /// Get...Handler methods are captured at construction and are not compared, so they refresh
    /// only alongside a change in one of the compared values.
    /// </summary>
    private SxAppShellContext ShellContext => _shellContext is null ||
                                              _shellContext.Collapsed != IsEffectiveCollapsed ||
                                              _shellContext.IsSidebarLayout != IsSidebarLayout ||
                                              _shellContext.AlwaysShowSidebar != _alwaysShowSidebar ||
                                              _shellContext.IsInsetStyle != IsInsetStyle ||
                                              (_shellContext.OpenTaskOverview is not null) != UseInternalNavigation
        ? _shellContext = new SxAppShellContext(
            IsEffectiveCollapsed,
            IsSidebarLayout,
            _alwaysShowSidebar,
            IsInsetStyle,
            () => HandleCollapsedToggle(),
            HandleSetAlwaysShowSidebar,
            GetDiscoveryHandler(),
            GetSettingsHandler(),
            UseInternalNavigation ? OpenTaskOverviewAsync : null,
            GetProfileHandler(),
            GetDiagnosticsHandler(),
            GetSyncHandler(),
            GetSyncLoginHandler(),
            GetAboutHandler(),
            HandleCloseDrawerAfterNavigationAsync,
            BuildTaskOverviewTasks,
            ActivateTaskFromOverviewAsync,
            PopTaskOverviewEntryAsync)
        : _shellContext;

    /// <summary>
    /// Same as ShellContext, but always built with Collapsed false regardless of
    /// IsEffectiveCollapsed, so the drawer variant presents expanded navigation. The remaining
    /// comparisons match ShellContext.
    /// </summary>
    private SxAppShellContext DrawerShellContext => _drawerShellContext is null ||
                                                    _drawerShellContext.Collapsed ||
                                                    _drawerShellContext.IsSidebarLayout != IsSidebarLayout ||
                                                    _drawerShellContext.AlwaysShowSidebar != _alwaysShowSidebar ||
                                                    _drawerShellContext.IsInsetStyle != IsInsetStyle ||
                                                    (_drawerShellContext.OpenTaskOverview is not null) != UseInternalNavigation
        ? _drawerShellContext = new SxAppShellContext(
            false,
            IsSidebarLayout,
            _alwaysShowSidebar,
            IsInsetStyle,
            () => HandleCollapsedToggle(),
            HandleSetAlwaysShowSidebar,
            GetDiscoveryHandler(),
            GetSettingsHandler(),
            UseInternalNavigation ? OpenTaskOverviewAsync : null,
            GetProfileHandler(),
            GetDiagnosticsHandler(),
            GetSyncHandler(),
            GetSyncLoginHandler(),
            GetAboutHandler(),
            HandleCloseDrawerAfterNavigationAsync,
            BuildTaskOverviewTasks,
            ActivateTaskFromOverviewAsync,
            PopTaskOverviewEntryAsync)
        : _drawerShellContext;

    /// <summary>
    /// Keeps one registration context per primary/non-primary state. A new instance is created only
    /// when the primary flag flips, so otherwise the cascaded value keeps its identity between
    /// renders.
    /// </summary>
    private SxAppShellRouteRegistrationContext RouteRegistrationContext
    {
        get
        {
            var isPrimary = ShouldRegisterAsPrimaryNavigationShell;
            if (_routeRegistrationContext is null || _routeRegistrationIsPrimary != isPrimary)
            {
                _routeRegistrationIsPrimary = isPrimary;
                _routeRegistrationContext = new SxAppShellRouteRegistrationContext(isPrimary);
            }

            return _routeRegistrationContext;
        }
    }

    /// <summary>
    /// A shell is primary only in internal navigation mode, with no parent shell, and with no fixed
    /// browser query entries. The property pattern is true when BrowserUrlFixedQuery is null or has
    /// a Count of zero.
    /// </summary>
    private bool ShouldRegisterAsPrimaryNavigationShell =>
        UseInternalNavigation &&
        ParentShellContext is null &&
        (BrowserUrlFixedQuery is not { Count: > 0 });

    /// <summary>
    /// Registers this shell's NavigationContext as the primary navigation when the shell qualifies
    /// and has a context; otherwise it clears this shell's earlier registration. It runs after each
    /// route change, so the registry follows the current context.
    /// </summary>
    private void UpdatePrimaryNavigationRegistration()
    {
        // Without a registry service nothing is registered or cleared, and any earlier
        // registration is left as it is.
        var registry = ServiceProvider.GetService<ISxAppShellRouteRegistry>();
        if (registry is null)
        {
            return;
        }

        if (!ShouldRegisterAsPrimaryNavigationShell || NavigationContext is null)
        {
            ClearPrimaryNavigationRegistration();
            return;
        }

        _registeredPrimaryNavigation = NavigationContext;
        // The registry is remembered so that ClearPrimaryNavigationRegistration can reach it later
        // without resolving services again.
        _primaryNavigationRegistry = registry;
        registry.SetPrimaryNavigation(_registeredPrimaryNavigation);
    }

    private void ClearPrimaryNavigationRegistration()
    {
        // Nothing was registered by this shell, so there is nothing to clear. After a clear the
        // field is null, so repeated calls return here.
        if (_registeredPrimaryNavigation is null)
        {
            return;
        }

        // Only the context this shell registered is cleared, so another shell's registration is
        // passed over by identity. The registry it registered with is used, because a shell
        // disposed with its scope can no longer resolve services.
        _primaryNavigationRegistry?.ClearPrimaryNavigation(_registeredPrimaryNavigation);
        _registeredPrimaryNavigation = null;
    }

    /// <summary>
    /// On a normal route change the chrome route follows the internal route immediately and any
    /// pending deferral is cancelled. A later CompleteDeferredNavigationChromeRoute call then does
    /// nothing.
    /// </summary>
    private void SetInternalRoute(string route)
    {
        _internalRoute = route;
        _navigationChromeRoute = route;
        _deferNavigationChromeRoute = false;
        UpdatePrimaryNavigationRegistration();
    }

    /// <summary>
    /// Fast activation changes only the internal route. _navigationChromeRoute keeps its old value,
    /// and the deferral flag makes GetNavigationChromeRenderKey use it, so the chrome's render key
    /// stays unchanged until CompleteDeferredNavigationChromeRoute supplies the new route.
    /// </summary>
    private void SetInternalRouteForFastActivation(string route)
    {
        _internalRoute = route;
        // Keep the visible SxAppShell.Navigation fragment cached. Cascading route
        // values above it already update synchronously for the target route.
        _deferNavigationChromeRoute = true;
        UpdatePrimaryNavigationRegistration();
    }

    /// <summary>
    /// Ends a deferral begun by SetInternalRouteForFastActivation. With no deferral pending, it
    /// returns without touching the chrome route or the registration.
    /// </summary>
    private void CompleteDeferredNavigationChromeRoute(string route)
    {
        if (!_deferNavigationChromeRoute)
        {
            return;
        }

        _navigationChromeRoute = route;
        _deferNavigationChromeRoute = false;
        UpdatePrimaryNavigationRegistration();
    }

    /// <summary>
    /// Builds the key passed to SxRenderGate from the chrome route, the layout flags and the
    /// Navigation hash. Booleans format as "True"/"False", a null route becomes an empty first
    /// segment, and a null Navigation contributes 0. For example, route "/orders" with collapsed
    /// and sidebar layout true and every other flag false gives
    /// "/orders|True|True|False|False|False|False|False|" followed by the hash.
    /// </summary>
    private string GetNavigationChromeRenderKey() =>
        string.Join("|",
            (_deferNavigationChromeRoute ? _navigationChromeRoute : CurrentRoute) ?? string.Empty,
            IsEffectiveCollapsed,
            IsSidebarLayout,
            _alwaysShowSidebar,
            IsInsetStyle,
            ShouldUseDrawerMode,
            ShouldShowRail,
            ShouldShowRailPlaceholder,
            Navigation?.GetHashCode() ?? 0);

    /// <summary>
    /// Resolved lazily. When the service is not registered, the field stays null, so `??=` tries to
    /// resolve it again on each access and recording is skipped.
    /// </summary>
    private SxNavigationPerformanceService? NavigationPerformance =>
        _navigationPerformance ??= ServiceProvider.GetService<SxNavigationPerformanceService>();

    /// <summary>
    /// Records the elapsed time of one navigation stage. startedAt is a Stopwatch timestamp, and
    /// Stopwatch.GetElapsedTime converts the tick difference up to now into a TimeSpan. For
    /// example, at a frequency of 10,000,000 ticks per second, a timestamp 2,500,000 ticks old
    /// records 250 ms.
    /// </summary>
    private void RecordNavigationPerformance(
        long navigationId,
        string route,
        SxNavigationPerformanceStage stage,
        long startedAt,
        string? cacheIdentity = null,
        string? detail = null)
    {
        // Zero or negative ids or timestamps are treated as untracked and produce no event.
        if (navigationId <= 0 || startedAt <= 0)
        {
            return;
        }

        NavigationPerformance?.Record(new SxNavigationPerformanceEvent(
            navigationId,
            route,
            stage,
            Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds,
            cacheIdentity,
            detail,
            DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Builds the navigation chrome inside an SxRenderGate keyed by GetNavigationChromeRenderKey.
    /// From outside in, it nests the main shell context, a fixed named bool cascade marking the
    /// content as shell navigation, the route registration context and, in internal mode only, the
    /// chrome navigation context around Navigation. Sequence numbers are fixed literals so the
    /// renderer's diff matches frames across renders.
    /// </summary>
    private RenderFragment RenderNavigationContent() => builder =>
    {
        builder.OpenComponent<SxRenderGate>(401);
        builder.AddComponentParameter(402, "RenderKey", GetNavigationChromeRenderKey());
        builder.AddAttribute(403, "ChildContent", (RenderFragment)(childBuilder =>
        {
            childBuilder.OpenComponent<CascadingValue<SxAppShellContext>>(404);
            childBuilder.AddComponentParameter(405, "Value", ShellContext);
            childBuilder.AddComponentParameter(406, "ChildContent", (RenderFragment)(shellBuilder =>
            {
                shellBuilder.OpenComponent<CascadingValue<bool>>(407);
                shellBuilder.AddComponentParameter(408, "Name", "SxAppShell.ShellNavigation");
                shellBuilder.AddComponentParameter(409, "Value", true);
                // IsFixed tells CascadingValue that the value never changes, so descendants are
                // not subscribed for change notifications.
                shellBuilder.AddComponentParameter(410, "IsFixed", true);
                shellBuilder.AddComponentParameter(411, "ChildContent", (RenderFragment)(navigationBuilder =>
                {
                    // With no Navigation fragment, the gate and the outer cascades still render,
                    // but with empty content.
                    if (Navigation is not null)
                    {
                        navigationBuilder.OpenComponent<CascadingValue<SxAppShellRouteRegistrationContext>>(412);
                        navigationBuilder.AddComponentParameter(413, "Value", RouteRegistrationContext);
                        navigationBuilder.AddComponentParameter(414, "ChildContent", (RenderFragment)(innerBuilder =>
                        {
                            if (UseInternalNavigation)
                            {
                                innerBuilder.OpenComponent<CascadingValue<SxAppShellNavigationContext>>(415);
                                innerBuilder.AddComponentParameter(416, "Value", NavigationChromeContext);
                                innerBuilder.AddComponentParameter(417, "ChildContent", (RenderFragment)(routeContextBuilder =>
                                {
                                    routeContextBuilder.AddContent(418, Navigation);
                                }));
                                innerBuilder.CloseComponent();
                            }
                            else
                            {
                                innerBuilder.AddContent(419, Navigation);
                            }
                        }));
                        navigationBuilder.CloseComponent();
                    }
                }));
                shellBuilder.CloseComponent();
            }));
            childBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Renders the bottom bar inside a wrapper div, with the caller's shell context cascaded to it
    /// so the caller chooses which context instance applies. Nothing at all is emitted when
    /// BottomBar is null.
    /// </summary>
    private RenderFragment RenderBottomBar(SxAppShellContext shellContext) => builder =>
    {
        if (BottomBar is not null)
        {
            builder.OpenElement(420, "div");
            builder.AddAttribute(421, "class", "sx-sidebar-bottom-bar");
            // AddAttribute with only a name emits a boolean attribute whose value is true, which
            // renders as the bare attribute name.
            builder.AddAttribute(422, "brinorex-blazor");
            builder.OpenComponent<CascadingValue<SxAppShellContext>>(423);
            builder.AddComponentParameter(424, "Value", shellContext);
            builder.AddComponentParameter(425, "ChildContent", (RenderFragment)(shellBuilder =>
            {
                shellBuilder.AddContent(426, BottomBar);
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Renders every tab, active or not, as its own stack, so inactive tabs keep their entries in
    /// the render tree and are hidden only by class. Within a tab, non-deferred entries render in
    /// order, each with its own navigation context and its own title, nav bar and status bar
    /// notifiers.
    /// </summary>
    private RenderFragment RenderInternalContent() => builder =>
    {
        if (_tabs.Count == 0)
        {
            return;
        }

        foreach (var tab in _tabs.Values)
        {
            var isActiveTab = string.Equals(tab.Id, _currentTabId, StringComparison.OrdinalIgnoreCase);
            // An ActiveIndex outside the entry list yields no active entry, so no entry in this
            // tab is visible and no marker renders.
            var activeEntry = tab.ActiveIndex >= 0 && tab.ActiveIndex < tab.Entries.Count
                ? tab.Entries[tab.ActiveIndex]
                : null;
            // A dialog-presented active entry is drawn as an overlay only in the active tab and
            // only when an entry exists beneath it. For example, with entries [A, B], B a dialog
            // and ActiveIndex 1, the surface is B and the visible entry is A. The loop renders A
            // as visible and skips B, and the overlay renders B. At ActiveIndex 0 a dialog entry
            // renders as an ordinary page.
            var activeSurfaceEntry = isActiveTab &&
                                     activeEntry?.SurfacePresentation == SxAppShellSurfacePresentation.Dialog &&
                                     tab.ActiveIndex > 0
                ? activeEntry
                : null;
            var visibleEntry = activeSurfaceEntry is not null && tab.ActiveIndex > 0
                ? tab.Entries[tab.ActiveIndex - 1]
                : activeEntry;

            builder.OpenElement(427, "div");
            builder.AddAttribute(428, "class", CombineClass(
                "sx-shell-tab-stack",
                isActiveTab ? "sx-shell-tab-stack--active" : "sx-shell-tab-stack--hidden"));
            builder.AddAttribute(429, "brinorex-blazor");
            // Keys tie each stack and each entry div to its tab id or cache key. When tabs or
            // entries are added or removed, the renderer keeps the existing component instances
            // instead of matching them by position.
            builder.SetKey(tab.Id);

            for (var index = 0; index < tab.Entries.Count; index++)
            {
                var entry = tab.Entries[index];
                // Deferred entries are not rendered. The surface entry is skipped here because
                // RenderSurfaceDialog draws it after the loop.
                if (entry.IsDeferred || ReferenceEquals(entry, activeSurfaceEntry))
                {
                    continue;
                }

                var isVisibleEntry = ReferenceEquals(entry, visibleEntry);
                // The render marker goes only on the active entry when no surface is open. With a
                // surface open, the dialog renders the marker for the surface entry instead, so at
                // most one marker is rendered per tab.
                var shouldRenderMarker = ReferenceEquals(entry, activeEntry) && activeSurfaceEntry is null;

                builder.OpenElement(430, "div");
                builder.AddAttribute(431, "class", GetRouteClass(isVisibleEntry));
                builder.AddAttribute(432, "data-sx-task-preview-source", entry.CacheKey);
                builder.AddAttribute(433, "data-sx-task-tab-id", tab.Id);
                builder.AddAttribute(434, "data-sx-task-entry-index", index);
                builder.AddAttribute(435, "brinorex-blazor");
                builder.SetKey(entry.CacheKey);
                builder.OpenComponent<CascadingValue<SxAppShellNavigationContext>>(436);
                builder.AddComponentParameter(437, "Value", CreateRouteNavigationContext(tab, index));
                builder.AddComponentParameter(438, "ChildContent", (RenderFragment)(titleBuilder =>
                {
                    titleBuilder.OpenComponent<CascadingValue<SxPageTitleNotifier>>(439);
                    titleBuilder.AddComponentParameter(440, "Value", GetOrCreateNotifier(entry));
                    titleBuilder.AddComponentParameter(441, "ChildContent", (RenderFragment)(navBarBuilder =>
                    {
                        navBarBuilder.OpenComponent<CascadingValue<SxNavBarSlotNotifier>>(442);
                        navBarBuilder.AddComponentParameter(443, "Value", GetOrCreateSlotNotifier(entry));
                        navBarBuilder.AddComponentParameter(444, "ChildContent", (RenderFragment)(statusBarBuilder =>
                        {
                            statusBarBuilder.OpenComponent<CascadingValue<SxStatusBarSlotNotifier>>(445);
                            statusBarBuilder.AddComponentParameter(446, "Value", GetOrCreateStatusSlotNotifier(entry));
                            statusBarBuilder.AddComponentParameter(447, "ChildContent", (RenderFragment)(childBuilder =>
                            {
                                childBuilder.AddContent(448, entry.Fragment);
                                if (shouldRenderMarker)
                                {
                                    childBuilder.OpenComponent<SxNavigationRenderMarker>(449);
                                    childBuilder.AddComponentParameter(450, "NavigationId", entry.NavigationId);
                                    childBuilder.AddComponentParameter(451, "Route", entry.Route);
                                    childBuilder.AddComponentParameter(452, "OnRendered",
                                        EventCallback.Factory.Create<SxNavigationRenderCompletedEventArgs>(
                                            this,
                                            HandleRouteRenderedAsync));
                                    childBuilder.CloseComponent();
                                }
                            }));
                            statusBarBuilder.CloseComponent();
                        }));
                        navBarBuilder.CloseComponent();
                    }));
                    titleBuilder.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }

            // The overlay is appended inside the tab's stack after the regular entries. A deferred
            // surface entry renders nothing, neither here nor in the loop.
            if (activeSurfaceEntry is not null && !activeSurfaceEntry.IsDeferred)
            {
                builder.AddContent(453, RenderSurfaceDialog(tab, tab.ActiveIndex));
            }

            builder.CloseElement();
        }
    };

    /// <summary>
    /// Draws a surface entry as a dialog: an overlay whose clicks go to
    /// HandleSurfaceBackdropClickAsync, a section with its own nav bar built from the entry's slot
    /// notifier, and the entry's content under the same cascades as a regular entry. The same
    /// slotNotifier instance is read for the bar and cascaded to the content.
    /// </summary>
    private RenderFragment RenderSurfaceDialog(TabState tab, int entryIndex) => builder =>
    {
        var entry = tab.Entries[entryIndex];
        var slotNotifier = GetOrCreateSlotNotifier(entry);
        // The functional menu button is shown only when the entry's slot notifier holds a Menu
        // slot.
        var hasFunctionalMenu = slotNotifier.HasSlot(NavBarSlotZone.Menu);

        builder.OpenElement(454, "div");
        builder.AddAttribute(455, "class", "sx-shell-surface-overlay");
        builder.AddAttribute(456, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSurfaceBackdropClickAsync));
        builder.AddAttribute(457, "brinorex-blazor");

        builder.OpenElement(458, "section");
        builder.AddAttribute(459, "class", "sx-shell-surface-dialog");
        builder.AddAttribute(460, "style", GetSurfaceDialogStyle(entry));
        builder.AddAttribute(461, "role", "dialog");
        builder.AddAttribute(462, "aria-label", GetSurfaceTitle(entry));
        // Stopping propagation of clicks inside the section keeps them from reaching the overlay's
        // onclick, so only clicks on the backdrop itself invoke the backdrop handler.
        builder.AddEventStopPropagationAttribute(463, "onclick", true);
        builder.AddAttribute(464, "brinorex-blazor");

        builder.OpenElement(465, "div");
        builder.AddAttribute(466, "class", "sx-shell-surface-nav");
        builder.AddAttribute(467, "brinorex-blazor");
        builder.OpenComponent<SxNavBar>(468);
        builder.AddComponentParameter(469, "TitleText", GetSurfaceTitle(entry));
        builder.AddComponentParameter(470, "SubtitleText", entry.Subtitle);
        builder.AddComponentParameter(471, "TitlePrefix", GetSurfaceTitlePrefix(entry));
        builder.AddComponentParameter(472, "Appearance", SxNavBar.NavBarAppearance.Transparent);
        builder.AddComponentParameter(473, "Alignment", SxNavBar.NavBarAlignment.Start);
        builder.AddComponentParameter(474, "Size", ControlSize.None);
        builder.AddComponentParameter(475, "EnableAppStack", false);
        // The back button, home button and app stack are turned off. The dialog instead offers
        // expand and close actions through its right slot groups.
        builder.AddComponentParameter(476, "ShowBackButton", false);
        builder.AddComponentParameter(477, "AlwaysShowBackButton", false);
        builder.AddComponentParameter(478, "ShowHomeButton", false);
        builder.AddComponentParameter(479, "ShowFunctionalMenu", hasFunctionalMenu);
        builder.AddComponentParameter(480, "SlotControlSize", NavBarSlotControlSize);
        builder.AddComponentParameter(481, "SlotControlShape", NavBarSlotControlShape);
        builder.AddComponentParameter(482, "SlotControlsAdaptive", NavBarSlotControlsAdaptive);
        builder.AddComponentParameter(483, "LeftSlotGroups", slotNotifier.GetSlotGroups(NavBarSlotZone.Left));
        builder.AddComponentParameter(484, "LeftSlotGroupPriorityMode",
            GetSlotGroupPriorityMode(slotNotifier, NavBarSlotZone.Left));
        builder.AddComponentParameter(485, "CenterSlot", slotNotifier.GetSlot(NavBarSlotZone.Center));
        builder.AddComponentParameter(486, "TitleSuffix", slotNotifier.GetSlot(NavBarSlotZone.TitleSuffix));
        builder.AddComponentParameter(487, "RightSlotGroups",
            GetSurfaceRightSlotGroups(slotNotifier, GetSurfaceDialogActions(tab, entryIndex)));
        builder.AddComponentParameter(488, "RightSlotGroupPriorityMode",
            GetSlotGroupPriorityMode(slotNotifier, NavBarSlotZone.Right));
        builder.AddComponentParameter(489, "BottomSlot", slotNotifier.GetSlot(NavBarSlotZone.Bottom));
        builder.AddAttribute(490, "FunctionalMenu", (RenderFragment)(menuBuilder =>
        {
            menuBuilder.AddContent(491, GetGroupedFunctionalMenuSlotContent(slotNotifier));
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(492, "\n                ");
        builder.OpenElement(493, "div");
        builder.AddAttribute(494, "class", "sx-shell-surface-route");
        builder.AddAttribute(495, "data-sx-task-preview-source", entry.CacheKey);
        builder.AddAttribute(496, "data-sx-task-tab-id", tab.Id);
        builder.AddAttribute(497, "data-sx-task-entry-index", entryIndex);
        builder.AddAttribute(498, "brinorex-blazor");
        builder.OpenComponent<CascadingValue<SxAppShellNavigationContext>>(499);
        builder.AddComponentParameter(500, "Value", CreateRouteNavigationContext(tab, entryIndex));
        builder.AddComponentParameter(501, "ChildContent", (RenderFragment)(titleBuilder =>
        {
            titleBuilder.OpenComponent<CascadingValue<SxPageTitleNotifier>>(502);
            titleBuilder.AddComponentParameter(503, "Value", GetOrCreateNotifier(entry));
            titleBuilder.AddComponentParameter(504, "ChildContent", (RenderFragment)(navBarBuilder =>
            {
                navBarBuilder.OpenComponent<CascadingValue<SxNavBarSlotNotifier>>(505);
                navBarBuilder.AddComponentParameter(506, "Value", slotNotifier);
                navBarBuilder.AddComponentParameter(507, "ChildContent", (RenderFragment)(statusBarBuilder =>
                {
                    statusBarBuilder.OpenComponent<CascadingValue<SxStatusBarSlotNotifier>>(508);
                    statusBarBuilder.AddComponentParameter(509, "Value", GetOrCreateStatusSlotNotifier(entry));
                    statusBarBuilder.AddComponentParameter(510, "ChildContent", (RenderFragment)(childBuilder =>
                    {
                        childBuilder.AddContent(511, entry.Fragment);
                        childBuilder.AddMarkupContent(512, "\n                                    ");
                        // Unlike a regular entry, the surface always carries the render marker,
                        // because RenderInternalContent withholds the marker from the active entry
                        // while a surface is open.
                        childBuilder.OpenComponent<SxNavigationRenderMarker>(513);
                        childBuilder.AddComponentParameter(514, "NavigationId", entry.NavigationId);
                        childBuilder.AddComponentParameter(515, "Route", entry.Route);
                        childBuilder.AddComponentParameter(516, "OnRendered",
                            EventCallback.Factory.Create<SxNavigationRenderCompletedEventArgs>(
                                this,
                                HandleRouteRenderedAsync));
                        childBuilder.CloseComponent();
                    }));
                    statusBarBuilder.CloseComponent();
                }));
                navBarBuilder.CloseComponent();
            }));
            titleBuilder.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        // These close the section and then the overlay div opened at the top of the fragment.
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Takes the right-zone group with Index 0 (null when there is none) and combines its content
    /// with the dialog actions through CombineNavBarRightSlots. MergeNavBarSlotGroups then merges
    /// the result back into the group list.
    /// </summary>
    private IReadOnlyList<SxNavBarSlotGroup> GetSurfaceRightSlotGroups(
        SxNavBarSlotNotifier slotNotifier,
        RenderFragment dialogActions)
    {
        var groups = slotNotifier.GetSlotGroups(NavBarSlotZone.Right);
        var firstGroup = groups.FirstOrDefault(group => group.Index == 0)?.Content;
        var combinedRight = CombineNavBarRightSlots(null, firstGroup, dialogActions);
        return MergeNavBarSlotGroups(groups, combinedRight);
    }

    /// <summary>
    /// Builds the expand and close buttons for one surface. Each click handler captures the tab and
    /// entryIndex of the render that created it and passes them to ExpandSurfaceAtIndexAsync or
    /// CloseSurfaceAtIndexAsync. Sequence numbers start at 0 because this fragment builds its own
    /// frames.
    /// </summary>
    private RenderFragment GetSurfaceDialogActions(TabState tab, int entryIndex) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-shell-surface-actions");

        builder.OpenComponent<SxButton>(2);
        builder.AddAttribute(3, "Appearance", ButtonAppearance.Stealth);
        builder.AddAttribute(4, "Size", ControlSize.Small);
        builder.AddAttribute(5, "IconStart", "window-maximize");
        builder.AddAttribute(6, "AriaLabel", "Expand surface to page");
        builder.AddAttribute(7, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => ExpandSurfaceAtIndexAsync(tab, entryIndex)));
        builder.CloseComponent();

        builder.OpenComponent<SxButton>(8);
        builder.AddAttribute(9, "Appearance", ButtonAppearance.Stealth);
        builder.AddAttribute(10, "Size", ControlSize.Small);
        builder.AddAttribute(11, "IconStart", "xmark");
        builder.AddAttribute(12, "AriaLabel", "Close surface");
        builder.AddAttribute(13, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseSurfaceAtIndexAsync(tab, entryIndex)));
        builder.CloseComponent();

        builder.CloseElement();
    };
}

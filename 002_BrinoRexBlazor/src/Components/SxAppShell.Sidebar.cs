/*
 * Manages the shell sidebar in two modes. In drawer mode a toggle flips only the drawer-open flag
 * and keeps Collapsed true, marked as auto-collapsed. In docked mode Collapsed itself flips: it is
 * pushed to the DOM through JS first, then rendered, and saved as a preference when the user
 * toggled it. Drawer handlers set the explicit-interaction flag, and the drawer is forced shut
 * until that flag is set. The same partial builds the SxNavBar fragment, taking title, icons and
 * slots from the chrome route entry or the direct content, a back history from the current tab
 * stack, and right-side content merged from shell and page slot groups.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using System.Diagnostics;

namespace BrinoRex.Blazor.Components;

public partial class SxAppShell : SxComponentBase, IAsyncDisposable
{
    // ── Sidebar rendering ──

    private async Task HandleDrawerOpenChanged(bool isOpen)
    {
        // Opening the drawer counts as explicit interaction, so
        // EnsureDrawerClosedUntilFirstExplicitInteractionAsync stops forcing it shut. The docked
        // state is still kept collapsed and marked auto-collapsed, so it is not treated as a user
        // preference.
        if (isOpen)
        {
            _hasExplicitDrawerInteraction = true;

            if (!Collapsed)
            {
                Collapsed = true;
                _autoCollapsed = true;
                await CollapsedChanged.InvokeAsync(true);
            }
        }

        // Both branches raise CollapsedChanged only when Collapsed actually changes from false to
        // true, so bound parents get no redundant callbacks.
        if (!isOpen && !Collapsed)
        {
            Collapsed = true;
            _autoCollapsed = true;
            await CollapsedChanged.InvokeAsync(true);
        }

        // The open flag is written last, so while the CollapsedChanged callbacks above are awaited
        // it still holds the previous drawer state.
        _isDrawerOpen = isOpen;
    }

    /// <summary>
    /// Reconciles the drawer flag with the current layout mode synchronously and never raises
    /// CollapsedChanged. Outside drawer mode the flag is cleared, so a later return to drawer mode
    /// starts closed.
    /// </summary>
    private void NormalizeDrawerStateForCurrentBreakpoint()
    {
        if (!ShouldUseDrawerMode)
        {
            _isDrawerOpen = false;
            return;
        }

        // Do not apply the client JS default (expanded dock) for narrow/phone drawer mode.
        // Otherwise reload on a small window shows a full sidebar drawer until the shell closes it.
        if (!_initialDrawerStateSettled)
        {
            // The first drawer-mode pass always starts closed and collapsed. The settled flag
            // makes this happen once, and later passes respect an open drawer.
            _initialDrawerStateSettled = true;
            _isDrawerOpen = false;

            if (!Collapsed)
            {
                Collapsed = true;
                _autoCollapsed = true;
            }

            return;
        }

        // On later passes a closed drawer with an expanded dock is coerced to collapsed, and an
        // open drawer is left as it is.
        if (!_isDrawerOpen && !Collapsed)
        {
            Collapsed = true;
            _autoCollapsed = true;
        }
    }

    /// <summary>
    /// Dismisses the drawer after navigation. It does nothing outside drawer mode or when the
    /// drawer is not actually open. The re-render goes through InvokeAsync so it runs on the
    /// renderer's dispatcher.
    /// </summary>
    private async Task HandleCloseDrawerAfterNavigationAsync()
    {
        if (!ShouldUseDrawerMode)
            return;

        if (!IsDrawerActuallyOpen)
            return;

        await HandleDrawerOpenChanged(false);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// isManual marks a user-initiated toggle. Only manual toggles set the explicit-interaction
    /// flag, clear _autoCollapsed and persist the preference.
    /// </summary>
    private async Task ToggleCollapsedAsync(bool isManual = false)
    {
        if (IsDisabled)
            return;

        if (ShouldUseDrawerMode)
        {
            if (isManual)
                _hasExplicitDrawerInteraction = true;

            // In drawer mode the button flips drawer visibility, not Collapsed. Collapsed is
            // forced to true once here and flagged, so CollapsedChanged fires only for that
            // transition.
            _isDrawerOpen = !_isDrawerOpen;
            BeginCollapsePerf(_isDrawerOpen ? "drawer-open" : "drawer-close");
            var shouldNotifyCollapsed = false;
            if (!Collapsed)
            {
                Collapsed = true;
                _autoCollapsed = true; // drawer close should not persist or restore as a preference.
                shouldNotifyCollapsed = true;
            }

            // Renders and yields before the parent callback, so the drawer's visual change is not
            // held up by CollapsedChanged handlers.
            StateHasChanged();
            MarkCollapsePerf("state-changed");
            await Task.Yield();
            MarkCollapsePerf("yielded");

            if (shouldNotifyCollapsed)
            {
                await CollapsedChanged.InvokeAsync(true);
                MarkCollapsePerf("collapsed-callback");
            }

            return;
        }

        // Docked mode: for example, Collapsed false gives next true, logged as "collapse". The JS
        // call applies the new state to the DOM before Blazor re-renders.
        var next = !Collapsed;
        BeginCollapsePerf(next ? "collapse" : "expand");
        await ApplyFastCollapsedStateAsync(next);
        await Task.Yield();
        MarkCollapsePerf("fast-dom-yielded");
        // Collapsed is assigned after the fast DOM update, so the following render matches what JS
        // already applied.
        Collapsed = next;

        // Clearing _autoCollapsed marks the resulting state as a deliberate user choice rather
        // than a layout-forced collapse.
        if (isManual)
        {
            _hasExplicitDrawerInteraction = true;
            _autoCollapsed = false;
        }

        StateHasChanged();
        MarkCollapsePerf("state-changed");
        await Task.Yield();
        MarkCollapsePerf("yielded");
        // Only manual toggles are saved. Programmatic toggles change the state for this session
        // without touching stored preferences.
        if (isManual)
        {
            await PersistCollapsedPreferenceAsync(next);
            MarkCollapsePerf("persisted");
        }

        await CollapsedChanged.InvokeAsync(next);
        MarkCollapsePerf("collapsed-callback");
    }

    private async ValueTask ApplyFastCollapsedStateAsync(bool collapsed)
    {
        // Skipped unless the breakpoint observer flag is set. Every JS failure below is swallowed,
        // so the toggle still completes through component state and CollapsedChanged.
        if (!_hasBreakpointObserver)
            return;

        try
        {
            await JS.InvokeVoidAsync("sx_layout.applyShellCollapsedState", _shellId, collapsed);
            MarkCollapsePerf("fast-dom-applied");
        }
        catch (InvalidOperationException)
        {
            // The collapsed callback below is the fallback source of truth if JS is unavailable.
        }
        catch (JSDisconnectedException)
        {
            // The circuit may be disconnected during toggle.
        }
        catch (JSException)
        {
            // Keep the component state path authoritative when optional JS fails.
        }
    }

    /// <summary>
    /// Each measurement gets a new id from Interlocked.Increment and a start timestamp, and every
    /// later mark line is tagged with that id.
    /// </summary>
    private void BeginCollapsePerf(string action)
    {
        if (!IsCollapsePerfEnabled)
            return;

        var id = Interlocked.Increment(ref _collapsePerfSequence);
        _collapsePerfStartedAt = Stopwatch.GetTimestamp();
        _collapsePerfCurrentId = id;
        _collapsePerfPendingRenderId = id;
        Console.WriteLine($"[SxAppShellPerf] id={id} action={action} mark=start elapsedMs=0.00");
    }

    private void MarkCollapsePerf(string mark)
    {
        // An id of 0 means no measurement has started, so marks before the first BeginCollapsePerf
        // are dropped.
        if (!IsCollapsePerfEnabled || _collapsePerfCurrentId == 0)
            return;

        Console.WriteLine(
            $"[SxAppShellPerf] id={_collapsePerfCurrentId} mark={mark} elapsedMs={GetCollapsePerfElapsedMs():F2}");
    }

    private double GetCollapsePerfElapsedMs()
    {
        if (_collapsePerfStartedAt == 0)
            return 0;

        // Converts Stopwatch ticks to milliseconds. For example, a Frequency of 10,000,000 and
        // 25,000 elapsed ticks give 2.5 ms.
        var elapsed = Stopwatch.GetTimestamp() - _collapsePerfStartedAt;
        return elapsed * 1000d / Stopwatch.Frequency;
    }

    /// <summary>
    /// Constant false, so every Begin and Mark call returns immediately and nothing is logged.
    /// </summary>
    private static bool IsCollapsePerfEnabled => false;

    private async Task EnsureDrawerClosedUntilFirstExplicitInteractionAsync()
    {
        // Until the user first interacts with it, the drawer is kept closed and the dock
        // collapsed. A re-render is requested only if one of those actually changed.
        if (!ShouldUseDrawerMode || _hasExplicitDrawerInteraction)
            return;

        var stateChanged = false;

        if (_isDrawerOpen)
        {
            _isDrawerOpen = false;
            stateChanged = true;
        }

        if (!Collapsed)
        {
            Collapsed = true;
            _autoCollapsed = true;
            stateChanged = true;
            await CollapsedChanged.InvokeAsync(true);
        }

        if (stateChanged)
            await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Collapsed / rail density is a wide, non-drawer preference.
    /// </summary>
    private bool ShouldRestoreCollapsedPreference()
    {
        // Mirrors PersistCollapsedPreferenceAsync, which also ignores drawer mode, so
        // drawer-forced collapse is never saved or restored.
        return !ShouldUseDrawerMode;
    }

    private async ValueTask PersistCollapsedPreferenceAsync(bool collapsed)
    {
        if (!PersistState)
            return;

        if (ShouldUseDrawerMode)
            return;

        // The key falls back to the shell id. With PersistenceKey "main", the value is stored
        // under "main-collapsed".
        var key = PersistenceKey ?? _shellId;
        // Use IAsyncUserPreferences when available; otherwise fall back to IUserPreferences.
        if (AsyncPrefs is not null)
        {
            await AsyncPrefs.SetAsync(key + "-collapsed", collapsed);
        }
        else
        {
            Prefs.Set(key + "-collapsed", collapsed);
        }
    }

    private RenderFragment RenderDefaultNavBar(bool isSidebarMode) => __builder =>
    {
        // With internal navigation, back and home go through the shell's own stack. Otherwise the
        // nav bar's app stack is enabled, and home goes to InitialRoute when one is set, or gets a
        // delegate-less callback when none is.
        var enableAppStack = !UseInternalNavigation;
        EventCallback backCallback = UseInternalNavigation
            ? EventCallback.Factory.Create(this, GoBackFromChromeAsync)
            : default;
        var homeCallback = UseInternalNavigation
            ? EventCallback.Factory.Create(this, GoHomeAsync)
            : (string.IsNullOrWhiteSpace(InitialRoute)
                ? default
                : EventCallback.Factory.Create(this, NavigateToInitialRouteAsync));
        // In the non-sidebar bar the back button is hidden when a non-inset rail is shown. The
        // sidebar bar, a rail-less layout or inset style can show it.
        var showBackButton = ShowNavBarBackButton && UseInternalNavigation && CanGoBackForChrome &&
            (isSidebarMode || !ShouldShowRail || IsInsetStyle);
        var showHomeButton = ShowHomeButton && UseInternalNavigation && !IsAtHomeRoute;
        var chromeEntry = GetChromeRouteEntry();
        // A direct-content notifier is created only when no chrome route entry exists and Content
        // is set. The title falls back from the entry's title to the direct content title, then
        // Title, then an empty string.
        var directContentSlotNotifier = chromeEntry is null && Content is not null
            ? GetOrCreateDirectContentSlotNotifier()
            : null;
        var titleText = chromeEntry?.Title ?? _directContentTitle ?? Title ?? string.Empty;
        var subtitleText = chromeEntry?.Subtitle ?? _directContentSubtitle;
        var currentTabIcon = chromeEntry?.Icon ?? _directContentIcon;
        var slotNotifier = chromeEntry is not null
            ? GetOrCreateSlotNotifier(chromeEntry)
            : directContentSlotNotifier;

        // ── Build back history list from current stack ──
        List<SxNavBar.NavBarBackHistoryItem>? backHistory = null;
        // Lists the entries below the chrome route, newest first. For example, a chromeIdx of 3
        // yields items for indices 2, 1 and 0. The selected Index goes to PopToIndexAsync through
        // OnPopToHistory.
        if (ShowNavBarBackButton && UseInternalNavigation && CanGoBackForChrome)
        {
            var tab = GetCurrentTab();
            if (tab is not null)
            {
                var chromeIdx = GetChromeRouteIndex();
                backHistory = [];
                for (var i = chromeIdx - 1; i >= 0; i--)
                {
                    var e = tab.Entries[i];
                    backHistory.Add(new SxNavBar.NavBarBackHistoryItem
                    {
                        Title = FormatBackHistoryTitle(e),
                        Route = e.Route,
                        Index = i,
                    });
                }
            }
        }
        var onPopToHistory = EventCallback.Factory.Create<int>(this, PopToIndexAsync);

        // Sequence numbers are fixed literals so Blazor's diff can match frames across renders.
        // Keep them unique and unchanged when adding parameters.
        __builder.OpenComponent<SxNavBar>(321);
        __builder.AddComponentParameter(322, "IsSidebarMode", isSidebarMode);
        __builder.AddComponentParameter(323, "TitleText", titleText);
        __builder.AddComponentParameter(324, "SubtitleText", subtitleText);
        __builder.AddComponentParameter(325, "TitlePrefix", GetNavBarTitlePrefix(currentTabIcon, titleText));
        __builder.AddComponentParameter(326, "ToggleIcon", CollapseToggleIcon);
        __builder.AddComponentParameter(327, "ShowHamburger", isSidebarMode && ShowCollapseToggle);
        __builder.AddComponentParameter(328, "LeftActions", GetNavBarLeftActions(isSidebarMode));
        __builder.AddComponentParameter(329, "EnableAppStack", enableAppStack);
        __builder.AddComponentParameter(330, "ShowBackButton", showBackButton);
        // Unforced, the nav bar decides; an explicit false would hide its app-stack home button.
        __builder.AddComponentParameter(331, "ShowHomeButton", showHomeButton ? true : (bool?)null);
        __builder.AddComponentParameter(332, "ShowHomeButtonOnGlobalPage", ShowHomeButtonOnGlobalPage);
        __builder.AddComponentParameter(333, "ShowCloseButtonOnGlobalPage", ShowCloseButtonOnGlobalPage);
        __builder.AddComponentParameter(334, "ShowFloatButtonOnGlobalPage", ShowFloatButtonOnGlobalPage);
        __builder.AddComponentParameter(335, "AlwaysShowBackButton", AlwaysShowBackButton);
        __builder.AddComponentParameter(336, "OnBack", EventCallback.Factory.Create(this, backCallback));
        __builder.AddComponentParameter(337, "OnNavigateHome", EventCallback.Factory.Create(this, homeCallback));
        __builder.AddComponentParameter(338, "OnToggleSidebar",
            EventCallback.Factory.Create(this, HandleDefaultToggle));
        __builder.AddComponentParameter(339, "Appearance", NavBarAppearance);
        __builder.AddComponentParameter(340, "BackHistory", backHistory);
        __builder.AddComponentParameter(341, "OnPopToHistory", onPopToHistory);
        __builder.AddComponentParameter(342, "SlotControlSize", NavBarSlotControlSize);
        __builder.AddComponentParameter(343, "SlotControlShape", NavBarSlotControlShape);
        __builder.AddComponentParameter(344, "SlotControlsAdaptive", NavBarSlotControlsAdaptive);
        __builder.AddComponentParameter(345, "LeftSlotGroups", slotNotifier?.GetSlotGroups(NavBarSlotZone.Left));
        __builder.AddComponentParameter(346, "LeftSlotGroupPriorityMode", GetSlotGroupPriorityMode(slotNotifier, NavBarSlotZone.Left));
        __builder.AddComponentParameter(347, "CenterSlot", slotNotifier?.GetSlot(NavBarSlotZone.Center));
        __builder.AddComponentParameter(348, "TitleSuffix", slotNotifier?.GetSlot(NavBarSlotZone.TitleSuffix));
        __builder.AddComponentParameter(349, "RightSlotGroups", GetCombinedRightSlotGroups(slotNotifier));
        __builder.AddComponentParameter(350, "RightSlotGroupPriorityMode", GetSlotGroupPriorityMode(slotNotifier, NavBarSlotZone.Right));
        __builder.AddComponentParameter(351, "BottomSlot", slotNotifier?.GetSlot(NavBarSlotZone.Bottom));
        __builder.AddComponentParameter(352, "ShowFunctionalMenu", ShouldShowNavBarFunctionalMenu(slotNotifier));
        __builder.AddComponentParameter(353, "ShowAssistantTrigger", ShowNavBarAssistantTrigger);
        __builder.AddAttribute(354, "FunctionalMenu", (RenderFragment)(__builder2 =>
        {
            __builder2.AddContent(355, GetFunctionalMenuContent(slotNotifier));
        }));
        __builder.CloseComponent();
    };

    private IReadOnlyList<SxNavBarSlotGroup>? GetCombinedRightSlotGroups(SxNavBarSlotNotifier? slotNotifier)
    {
        // Takes the page's index-0 right group and wraps its content between the shell-level
        // NavBarRightContent and NavBarRightEndContent, then merges the result back with the other
        // page groups.
        var pageGroups = slotNotifier?.GetSlotGroups(NavBarSlotZone.Right) ?? Array.Empty<SxNavBarSlotGroup>();
        var pageDefaultSlot = pageGroups.FirstOrDefault(group => group.Index == 0)?.Content;
        var defaultSlot = CombineNavBarRightSlots(NavBarRightContent, pageDefaultSlot, NavBarRightEndContent);
        return MergeNavBarSlotGroups(pageGroups, defaultSlot);
    }

    private static RenderFragment? CombineNavBarRightSlots(
        RenderFragment? leadingSlot,
        RenderFragment? pageSlot,
        RenderFragment? trailingSlot)
    {
        // Returns the single non-null fragment unwrapped. The container div is built only when two
        // or more are present, for example leading plus page content.
        if (leadingSlot is null && pageSlot is null && trailingSlot is null)
            return null;

        if (leadingSlot is null && trailingSlot is null)
            return pageSlot;

        if (pageSlot is null && trailingSlot is null)
            return leadingSlot;

        if (leadingSlot is null && pageSlot is null)
            return trailingSlot;

        return BuildCombinedNavBarRightSlot(leadingSlot, pageSlot, trailingSlot);
    }

    private static RenderFragment BuildCombinedNavBarRightSlot(
        RenderFragment? leadingSlot,
        RenderFragment? pageSlot,
        RenderFragment? trailingSlot) => builder =>
    {
        // The sub-divs appear in global, page, end order, and each fragment writes directly into
        // the same builder inside its own div.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-shell-navbar-right-slot");

        if (leadingSlot is not null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "sx-shell-navbar-right-slot__global");
            leadingSlot(builder);
            builder.CloseElement();
        }

        if (pageSlot is not null)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "sx-shell-navbar-right-slot__page");
            pageSlot(builder);
            builder.CloseElement();
        }

        if (trailingSlot is not null)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "sx-shell-navbar-right-slot__end");
            trailingSlot(builder);
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    private static IReadOnlyList<SxNavBarSlotGroup>? MergeNavBarSlotGroups(
        IReadOnlyList<SxNavBarSlotGroup>? pageGroups,
        RenderFragment? defaultSlot)
    {
        // Index-0 groups and groups with null content are dropped first, because the combined
        // default slot already contains the page default's content. Keeping them would render it
        // twice.
        var mergedGroups = pageGroups?
            .Where(group => group.Index != 0 && group.Content is not null)
            .ToList() ?? [];

        var pageDefault = pageGroups?.FirstOrDefault(group => group.Index == 0);
        if (defaultSlot is not null)
        {
            // The combined slot takes index 0 and keeps the page default's priority. When there is
            // no combined slot, the page default is kept only if it has content.
            mergedGroups.Add(new SxNavBarSlotGroup(0, pageDefault?.Priority, defaultSlot));
        }
        else if (pageDefault?.Content is not null)
        {
            mergedGroups.Add(pageDefault);
        }

        // Groups are sorted by Index, and null is returned instead of an empty list when nothing
        // remains.
        return mergedGroups.Count == 0 ? null : mergedGroups.OrderBy(group => group.Index).ToArray();
    }

    private static NavBarSlotGroupPriorityMode GetSlotGroupPriorityMode(
        SxNavBarSlotNotifier? slotNotifier,
        NavBarSlotZone zone)
    {
        // Falls back to DefaultGroupFirst when there is no notifier or it reports no mode.
        return slotNotifier?.GetSlotGroupPriorityMode(zone) ?? NavBarSlotGroupPriorityMode.DefaultGroupFirst;
    }

    private bool ShouldShowNavBarFunctionalMenu(SxNavBarSlotNotifier? slotNotifier)
    {
        // The menu is shown when the global menu is enabled or the page supplies Menu slot
        // content.
        return ShowNavBarGlobalMenu || (slotNotifier?.HasSlot(NavBarSlotZone.Menu) ?? false);
    }

    private RenderFragment GetFunctionalMenuContent(SxNavBarSlotNotifier? slotNotifier) => builder =>
    {
        var additionalMenuContent = GetGroupedFunctionalMenuSlotContent(slotNotifier);

        // Without the global menu only the page's grouped menu content is rendered. With it, that
        // content is passed to SxAppGlobalMenu as AdditionalMenuItems.
        if (!ShowNavBarGlobalMenu)
        {
            additionalMenuContent?.Invoke(builder);
            return;
        }

        builder.OpenComponent<BrinoRex.Blazor.Components.App.SxAppGlobalMenu>(0);
        builder.AddAttribute(1, "Navigation", NavigationContext);
        builder.AddAttribute(2, "CanGoBack", CanGoBack);
        builder.AddAttribute(3, "AdditionalMenuItems", additionalMenuContent);
        // Override callbacks are added only when present, so SxAppGlobalMenu receives no attribute
        // for an unset override.
        if (HasDiscoveryOverride)
            builder.AddAttribute(4, "OnDiscovery", EffectiveDiscoveryOverride);
        if (HasSettingsOverride)
            builder.AddAttribute(5, "OnSettings", EffectiveSettingsOverride);
        var syncCallback = GetResolvedGlobalMenuSyncCallback();
        if (syncCallback.HasDelegate)
            builder.AddAttribute(6, "OnSync", syncCallback);
        if (HasAboutOverride)
            builder.AddAttribute(7, "OnAbout", EffectiveAboutOverride);
        builder.AddAttribute(8, "OnOpenColorPicker",
            EventCallback.Factory.Create<string>(this, HandleOpenColorPicker));
        builder.AddAttribute(9, "OnTaskOverview",
            EventCallback.Factory.Create(this, OpenTaskOverviewAsync));
        builder.CloseComponent();
    };

    private static RenderFragment? GetGroupedFunctionalMenuSlotContent(SxNavBarSlotNotifier? slotNotifier)
    {
        // Menu groups with content are ordered by Index. A null or empty result means no extra
        // menu content.
        var groups = slotNotifier?
            .GetSlotGroups(NavBarSlotZone.Menu)?
            .Where(group => group.Content is not null)
            .OrderBy(group => group.Index)
            .ToArray();
        if (groups is null || groups.Length == 0)
            return null;

        return builder =>
        {
            // The sequence counter advances by four per divider. With three groups, the two
            // dividers take 0–3 and 4–7, and each group's content renders between them.
            var sequence = 0;
            for (var i = 0; i < groups.Length; i++)
            {
                if (i > 0)
                {
                    builder.OpenElement(sequence++, "div");
                    builder.AddAttribute(sequence++, "class", "sx-menu-divider");
                    builder.AddAttribute(sequence++, "role", "separator");
                    builder.CloseElement();
                }

                groups[i].Content?.Invoke(builder);
            }
        };
    }

    private async Task HandleDefaultToggle()
    {
        // The nav bar hamburger delegates to ToggleSidebarAsync.
        await ToggleSidebarAsync();
    }
    private RenderFragment RenderDrawerToolbar => __builder =>
    {
        // The drawer bar's button closes through HandleDrawerClose, which counts as a manual
        // toggle.
        __builder.OpenElement(356, "div");
        __builder.AddAttribute(357, "class", "sx-shell-drawer-bar");
        __builder.AddAttribute(358, "brinorex-blazor", true);
        __builder.OpenComponent<SxButton>(359);
        __builder.AddComponentParameter(360, "Appearance", ButtonAppearance.Stealth);
        __builder.AddComponentParameter(361, "IconStart", CollapseToggleIcon);
        __builder.AddComponentParameter(362, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, HandleDrawerClose));
        __builder.AddComponentParameter(363, "Class", "sx-shell-drawer-toggle");
        __builder.CloseComponent();
        __builder.CloseElement();
    };
    private RenderFragment RenderWindowModeSidebarHeader => __builder =>
    {
        // The first span reserves header space. The circular button toggles through
        // ToggleSidebarAsync and takes its aria label from the localizer.
        __builder.OpenElement(364, "div");
        __builder.AddAttribute(365, "class", "sx-winmode-sidebar-header");
        __builder.AddAttribute(366, "brinorex-blazor", true);
        __builder.AddMarkupContent(367, "<span class=\"sx-winmode-traffic-reserve\" brinorex-blazor></span>\n            ");
        __builder.OpenComponent<SxButton>(368);
        __builder.AddComponentParameter(369, "Appearance", ButtonAppearance.Stealth);
        __builder.AddComponentParameter(370, "Shape", ButtonShape.Circular);
        __builder.AddComponentParameter(371, "Size", ControlSize.Small);
        __builder.AddComponentParameter(372, "IconOnly", true);
        __builder.AddComponentParameter(373, "IconStart", CollapseToggleIcon);
        __builder.AddComponentParameter(374, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSidebarAsync));
        __builder.AddComponentParameter(375, "AriaLabel", L["Shell.ToggleSidebar"]);
        __builder.AddComponentParameter(376, "Class", "sx-winmode-collapse-toggle");
        __builder.CloseComponent();
        __builder.CloseElement();
    };

    /// <summary>
    /// Passes isManual as true. In drawer mode this flips the open flag, so it closes the drawer
    /// only when the drawer is open. In docked mode it flips and persists Collapsed.
    /// </summary>
    private async Task HandleDrawerClose() => await ToggleCollapsedAsync(true);
}

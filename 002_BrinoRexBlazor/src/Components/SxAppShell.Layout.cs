/*
 * Works out how the app shell is laid out and renders its central regions. The layout (sidebar,
 * rail or sliding drawer) comes from the current breakpoint, the LayoutMode parameter and
 * SidebarStyle. Navigation state is read from the current tab's route stack, plus a separate
 * "chrome" view of that stack that looks past a dialog on top. Both views are exposed as cached
 * SxAppShellNavigationContext instances. The render fragments nest as workspace, then main body
 * and status host, with the assistant layout built beside them, and each cascades ShellContext to
 * its content.
 */
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrinoRex.Blazor.Components;

public partial class SxAppShell
{
    /// <summary>
    /// True when either the override callback or the plain callback is bound.
    /// </summary>
    private bool HasDiagnosticsOverride => OnDiagnosticsOverride.HasDelegate || OnDiagnostics.HasDelegate;
    private bool HasAboutOverride => OnAboutOverride.HasDelegate || OnAbout.HasDelegate;

    /// <summary>
    /// Each Effective* callback prefers the *Override parameter when it has a delegate and falls
    /// back to the plain callback otherwise. The result may be an empty callback if neither is
    /// bound.
    /// </summary>
    private EventCallback EffectiveDiscoveryOverride => OnDiscoveryOverride.HasDelegate ? OnDiscoveryOverride : OnDiscovery;
    private EventCallback EffectiveSettingsOverride => OnSettingsOverride.HasDelegate ? OnSettingsOverride : OnSettings;
    private EventCallback EffectiveSyncOverride => OnSyncOverride.HasDelegate ? OnSyncOverride : OnSync;
    private EventCallback EffectiveSyncLoginOverride => OnSyncLoginOverride.HasDelegate ? OnSyncLoginOverride : OnSyncLogin;
    private EventCallback EffectiveProfileOverride => OnProfileOverride.HasDelegate ? OnProfileOverride : OnProfile;
    private EventCallback EffectiveDiagnosticsOverride => OnDiagnosticsOverride.HasDelegate ? OnDiagnosticsOverride : OnDiagnostics;
    private EventCallback EffectiveAboutOverride => OnAboutOverride.HasDelegate ? OnAboutOverride : OnAbout;

    // ── SidebarStyle / window-mode helpers ──────────────────────────

    /// <summary>True when the sidebar should render as the card-style "inset" shell.</summary>
    private bool IsInsetStyle => SidebarStyle == SxAppShellSidebarStyle.Inset;

    /// <summary>
    /// Window-mode styling applies only with the inset sidebar style.
    /// </summary>
    private bool ApplyWindowMode => IsInsetStyle;

    /// <summary>
    /// Yields null rather than an empty string when window mode is off, so no class value is
    /// produced.
    /// </summary>
    private string? WindowModeClass => ApplyWindowMode ? "sx-winmode-card" : null;

    // ── Breakpoint-driven mode derivation ──────────────────────────

    private bool IsSmallBreakpoint => (int)_currentBreakpoint < (int)CollapseBreakpoint;
    /// <summary>
    /// A null LayoutMode and Auto both count as non-explicit. In those cases the breakpoint alone
    /// decides between sidebar and drawer.
    /// </summary>
    private bool IsExplicitMode => LayoutMode is not null and not SxAppShellLayoutMode.Auto;
    private bool IsExplicitSidebarMode => LayoutMode == SxAppShellLayoutMode.Sidebar;
    private bool IsExplicitDrawerMode => LayoutMode == SxAppShellLayoutMode.Drawer;

    /// <summary>
    /// Whether the sliding drawer is actually open. The drawer only counts as open in drawer
    /// mode after the user has explicitly interacted with it.
    /// </summary>
    private bool IsDrawerActuallyOpen => ShouldUseDrawerMode && _hasExplicitDrawerInteraction && _isDrawerOpen;

    /// <summary>
    /// Whether the sidebar/drawer is effectively collapsed.
    /// </summary>
    private bool IsEffectiveCollapsed
    {
        get
        {
            // Drawer mode always reports collapsed. In every other case, explicit or not, the
            // Collapsed parameter decides.
            if (ShouldUseDrawerMode)
                return true;
            if (IsExplicitDrawerMode)
                return Collapsed;
            if (IsExplicitSidebarMode)
                return Collapsed;
            return Collapsed;
        }
    }

    /// <summary>
    /// Uses the same resolver as ShouldShowRailPlaceholder, so the rail and its placeholder are
    /// always shown or hidden together.
    /// </summary>
    private bool ShouldShowRail => ResolveCollapsedRailVisible();

    /// <summary>
    /// The content nav bar is needed in inset style and in drawer mode. Otherwise it appears only
    /// when the sidebar is collapsed and ShowContentNavBarWhenCollapsed is set.
    /// </summary>
    private bool ShouldShowContentNavBar =>
        IsInsetStyle || ShouldUseDrawerMode || (IsEffectiveCollapsed && ShowContentNavBarWhenCollapsed);

    /// <summary>
    /// Whether the sidebar (or rail) should be part of the shell layout.
    /// False when on a small breakpoint without an explicit sidebar override.
    /// </summary>
    private bool IsSidebarLayout => !IsSmallBreakpoint || IsExplicitSidebarMode;
    /// <summary>
    /// Small breakpoints switch to drawer mode unless the layout is explicitly Sidebar. An explicit
    /// Drawer mode enables it at any breakpoint.
    /// </summary>
    private bool ShouldUseDrawerMode => (IsSmallBreakpoint && !IsExplicitSidebarMode) || IsExplicitDrawerMode;

    private bool ShouldShowRailPlaceholder => ResolveCollapsedRailVisible();

    /// <summary>
    /// In Auto mode, internal navigation switches on as soon as NavigationContent or
    /// RouteAppAssembly is supplied. External mode never uses it.
    /// </summary>
    private bool UseInternalNavigation =>
        NavigationMode == SxAppShellNavigationMode.Internal ||
        (NavigationMode == SxAppShellNavigationMode.Auto && (NavigationContent is not null || RouteAppAssembly is not null));

    private string? CurrentRoute => GetCurrentTab()?.ActiveRoute;
    /// <summary>
    /// A missing tab makes the comparison null, which counts as false.
    /// </summary>
    private bool CanGoBack => GetCurrentTab()?.ActiveIndex > 0;
    private int GetCurrentStackCount()
    {
        var tab = GetCurrentTab();
        // The count includes the active entry. For example, ActiveIndex 2 gives 3. A missing tab
        // or an ActiveIndex of -1 gives 0.
        return tab?.ActiveIndex >= 0 ? tab.ActiveIndex + 1 : 0;
    }
    private IReadOnlyList<string> GetCurrentStackUris()
    {
        var tab = GetCurrentTab();
        if (tab is null || tab.ActiveIndex < 0)
            return Array.Empty<string>();
        // Only entries up to and including the active one are returned. Any entries after the
        // active index are left out.
        return tab.Entries.Take(tab.ActiveIndex + 1).Select(entry => entry.Route).ToArray();
    }

    /// <summary>
    /// Finds the stack entry that the shell chrome (nav bar, back button) should reflect. Returns
    /// -1 when there is no tab or the active index is out of range.
    /// </summary>
    private int GetChromeRouteIndex()
    {
        var tab = GetCurrentTab();
        if (tab is null || tab.ActiveIndex < 0 || tab.ActiveIndex >= tab.Entries.Count)
            return -1;

        // A dialog-presented entry sits over the page beneath it, so the chrome reports that page
        // instead. With entries [/, /list, /edit as Dialog] and ActiveIndex 2, the chrome index is
        // 1. A dialog at index 0 has nothing beneath it and stays at 0.
        if (tab.Entries[tab.ActiveIndex].SurfacePresentation == SxAppShellSurfacePresentation.Dialog &&
            tab.ActiveIndex > 0)
        {
            return tab.ActiveIndex - 1;
        }

        return tab.ActiveIndex;
    }

    private RouteEntry? GetChromeRouteEntry()
    {
        var tab = GetCurrentTab();
        var chromeIndex = GetChromeRouteIndex();
        return tab is not null && chromeIndex >= 0 && chromeIndex < tab.Entries.Count
            ? tab.Entries[chromeIndex]
            : null;
    }

    private string? GetChromeRoute()
    {
        // Falls back to the active route when no chrome entry can be resolved.
        return GetChromeRouteEntry()?.Route ?? CurrentRoute;
    }

    /// <summary>
    /// Back is offered in the chrome only when the entry it reflects has something below it. In the
    /// dialog example above, index 1 allows back and index 0 does not.
    /// </summary>
    private bool CanGoBackForChrome => GetChromeRouteIndex() > 0;

    private int GetChromeStackCount()
    {
        var chromeIndex = GetChromeRouteIndex();
        return chromeIndex >= 0 ? chromeIndex + 1 : 0;
    }

    private IReadOnlyList<string> GetChromeStackUris()
    {
        var tab = GetCurrentTab();
        var chromeIndex = GetChromeRouteIndex();
        if (tab is null || chromeIndex < 0)
            return Array.Empty<string>();
        return tab.Entries.Take(chromeIndex + 1).Select(entry => entry.Route).ToArray();
    }
    /// <summary>
    /// No tab at all counts as being at home.
    /// </summary>
    private bool IsAtHomeRoute
    {
        get
        {
            var tab = GetCurrentTab();
            if (tab is null)
                return true;
            // A blank InitialRoute means "/". The home route is normalized, but ActiveRoute is
            // compared as stored, case-insensitively.
            var home = NormalizeRoute(string.IsNullOrWhiteSpace(InitialRoute) ? "/" : InitialRoute);
            return string.Equals(tab.ActiveRoute, home, StringComparison.OrdinalIgnoreCase);
        }
    }

    private SxAppShellNavigationContext? NavigationContext
    {
        get
        {
            if (!UseInternalNavigation)
                return null;

            var current = CurrentRoute;
            // The context is rebuilt only when the route changes. Renders with the same route
            // therefore cascade the same instance. The delegates read live state whenever they are
            // called, so the stack count and URIs are never stale.
            if (_navigationContext is null || _cachedNavigationRoute != current)
            {
                _cachedNavigationRoute = current;
                _navigationContext = new SxAppShellNavigationContext(
                    current,
                    request => HandleInternalNavigateAsync(request),
                    () => GoBackAsync(),
                    () => GoHomeAsync(),
                    () => CanGoBack,
                    GetCurrentStackCount,
                    GetCurrentStackUris,
                    GetCurrentSurfacePresentation,
                    CanFloatCurrentSurface,
                    CanCloseCurrentSurface,
                    options => FloatCurrentSurfaceAsync(options),
                    () => ExpandCurrentSurfaceAsync(),
                    () => CloseCurrentSurfaceAsync());
            }
            return _navigationContext;
        }
    }

    private SxAppShellNavigationContext? NavigationChromeContext
    {
        get
        {
            if (!UseInternalNavigation)
                return null;

            var current = GetChromeRoute();
            // While _deferNavigationChromeRoute is set, the chrome keeps showing
            // _navigationChromeRoute, and uses the current chrome route only if that field is
            // null.
            var rendered = _deferNavigationChromeRoute
                ? _navigationChromeRoute ?? current
                : current;
            if (_navigationChromeContext is null || _cachedNavigationChromeRoute != rendered)
            {
                _cachedNavigationChromeRoute = rendered;
                // Unlike the content context, this one exposes no surface float, expand or close
                // operations. Its back action goes through GoBackFromChromeAsync, and its back and
                // stack queries use the chrome index rather than the active one.
                _navigationChromeContext = new SxAppShellNavigationContext(
                    rendered,
                    request => HandleInternalNavigateAsync(request),
                    () => GoBackFromChromeAsync(),
                    () => GoHomeAsync(),
                    () => CanGoBackForChrome,
                    GetChromeStackCount,
                    GetChromeStackUris);
            }

            return _navigationChromeContext;
        }
    }

    private RenderFragment RenderMainBody()
    {
        // Renders the main element with ShellContext cascaded to its children. Internal navigation
        // wraps the internal content in the navigation context. Otherwise direct Content is
        // wrapped in title, nav bar slot and status bar slot notifiers. If neither applies, main
        // is left empty.
        return __builder =>
        {
            __builder.OpenElement(0, "main");
            __builder.AddAttribute(1, "class", "sx-shell-content");
            __builder.AddAttribute(2, "brinorex-blazor");
            __builder.OpenComponent<CascadingValue<SxAppShellContext>>(3);
            __builder.AddComponentParameter(4, "Value", ShellContext);
            __builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(shellBuilder =>
            {
                if (UseInternalNavigation)
                {
                    shellBuilder.OpenComponent<CascadingValue<SxAppShellNavigationContext>>(0);
                    shellBuilder.AddComponentParameter(1, "Value", NavigationContext);
                    shellBuilder.AddComponentParameter(2, "ChildContent", (RenderFragment)(navigationBuilder =>
                    {
                        navigationBuilder.AddContent(0, RenderInternalContent());
                    }));
                    shellBuilder.CloseComponent();
                }
                else if (Content is not null)
                {
                    // The two branches use different sequence numbers, so the diff treats the
                    // navigation subtree and the direct-content subtree as different frames.
                    shellBuilder.OpenComponent<CascadingValue<SxPageTitleNotifier>>(3);
                    shellBuilder.AddComponentParameter(4, "Value", GetOrCreateDirectContentTitleNotifier());
                    shellBuilder.AddComponentParameter(5, "ChildContent", (RenderFragment)(titleBuilder =>
                    {
                        titleBuilder.OpenComponent<CascadingValue<SxNavBarSlotNotifier>>(0);
                        titleBuilder.AddComponentParameter(1, "Value", GetOrCreateDirectContentSlotNotifier());
                        titleBuilder.AddComponentParameter(2, "ChildContent", (RenderFragment)(slotBuilder =>
                        {
                            slotBuilder.OpenComponent<CascadingValue<SxStatusBarSlotNotifier>>(0);
                            slotBuilder.AddComponentParameter(1, "Value", GetOrCreateDirectContentStatusSlotNotifier());
                            slotBuilder.AddComponentParameter(2, "ChildContent", (RenderFragment)(statusSlotBuilder =>
                            {
                                // Content receives true only at the XL breakpoint or larger.
                                statusSlotBuilder.AddContent(0, Content(_currentBreakpoint >= Breakpoint.XL));
                            }));
                            slotBuilder.CloseComponent();
                        }));
                        titleBuilder.CloseComponent();
                    }));
                    shellBuilder.CloseComponent();
                }
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
            // Overlay content renders as a sibling after main, outside it, but still receives
            // ShellContext through its own cascade.
            if (OverlayContent is not null)
            {
                __builder.OpenComponent<CascadingValue<SxAppShellContext>>(6);
                __builder.AddComponentParameter(7, "Value", ShellContext);
                __builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(overlayBuilder =>
                {
                    overlayBuilder.AddContent(0, OverlayContent);
                }));
                __builder.CloseComponent();
            }
        };
    }

    private RenderFragment RenderStatusHost()
    {
        return __builder =>
        {
            // A current status message takes precedence. The status slot is consulted only when
            // there is no status, and nothing is rendered when both are absent.
            var status = StatusBar.Current;
            var statusSlot = status is null ? GetCurrentStatusBarSlot() : null;
            if (status is null && statusSlot is null)
                return;

            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "sx-shell-status-host");
            __builder.AddAttribute(2, "brinorex-blazor");
            if (status is not null)
            {
                __builder.OpenElement(3, "div");
                __builder.AddAttribute(4, "class", GetStatusBarClass(status));
                __builder.AddAttribute(5, "brinorex-blazor");
                __builder.OpenElement(6, "div");
                __builder.AddAttribute(7, "class", "sx-shell-status-bar__icon");
                __builder.AddAttribute(8, "brinorex-blazor");
                __builder.OpenComponent<SxIcon>(9);
                __builder.AddComponentParameter(10, "Name", GetStatusBarIcon(status));
                __builder.AddComponentParameter(11, "IconStyle", IconStyle.Solid);
                // The spinning icon marks indeterminate progress: progress is flagged but has no
                // value.
                __builder.AddComponentParameter(12, "Class", status.HasProgress && status.Progress is null ? "sx-shell-status-bar__icon--spin" : null);
                __builder.AddComponentParameter(13, "ColorKey", SxIconColorKey.From(status.Id, status.Title, status.Message, status.Intent));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.OpenElement(14, "div");
                __builder.AddAttribute(15, "class", "sx-shell-status-bar__body");
                __builder.AddAttribute(16, "brinorex-blazor");
                if (!string.IsNullOrWhiteSpace(status.Title))
                {
                    __builder.OpenElement(17, "div");
                    __builder.AddAttribute(18, "class", "sx-shell-status-bar__title");
                    __builder.AddAttribute(19, "brinorex-blazor");
                    __builder.AddContent(20, status.Title);
                    __builder.CloseElement();
                }
                __builder.OpenElement(21, "div");
                __builder.AddAttribute(22, "class", "sx-shell-status-bar__message");
                __builder.AddAttribute(23, "brinorex-blazor");
                __builder.AddContent(24, status.Message);
                __builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(status.Detail))
                {
                    __builder.OpenElement(25, "div");
                    __builder.AddAttribute(26, "class", "sx-shell-status-bar__detail");
                    __builder.AddAttribute(27, "brinorex-blazor");
                    __builder.AddContent(28, status.Detail);
                    __builder.CloseElement();
                }
                if (status.HasProgress)
                {
                    __builder.OpenComponent<SxProgress>(29);
                    __builder.AddComponentParameter(30, "Value", status.Progress);
                    __builder.AddComponentParameter(31, "Size", ControlSize.Small);
                    __builder.AddComponentParameter(32, "Color", GetStatusBarProgressColor(status.Intent));
                    __builder.CloseComponent();
                }
                __builder.CloseElement();
                if (status.Dismissible)
                {
                    __builder.OpenElement(33, "button");
                    __builder.AddAttribute(34, "type", "button");
                    __builder.AddAttribute(35, "class", "sx-shell-status-bar__dismiss");
                    // The handler captures this status's Id, so it dismisses the status that was
                    // rendered even if a newer one has replaced it.
                    __builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StatusBar.Dismiss(status.Id)));
                    __builder.AddAttribute(37, "aria-label", "Dismiss status");
                    __builder.AddAttribute(38, "brinorex-blazor");
                    __builder.OpenComponent<SxIcon>(39);
                    __builder.AddComponentParameter(40, "Name", "xmark");
                    __builder.AddComponentParameter(41, "IconStyle", IconStyle.Regular);
                    __builder.AddComponentParameter(42, "ColorKey", SxIconColorKey.From(status.Id, status.Title, "status.dismiss"));
                    __builder.CloseComponent();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            else if (statusSlot is not null)
            {
                __builder.OpenElement(43, "div");
                __builder.AddAttribute(44, "class", "sx-shell-status-bar sx-shell-status-bar--slot");
                __builder.AddAttribute(45, "brinorex-blazor");
                __builder.AddContent(46, statusSlot);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        };
    }

    /// <summary>
    /// Hosting the assistant companion requires the nav bar trigger to be shown and the assistant
    /// to report itself available.
    /// </summary>
    private bool CanHostAssistantCompanion => ShowNavBarAssistantTrigger && _assistant?.IsAvailable == true;
    private bool IsAssistantCompanionRequested => CanHostAssistantCompanion &&
                                                  _assistant?.IsOpen == true &&
                                                  _assistant.Mode == SxAssistantPresentation.Docked;
    /// <summary>
    /// A docked request is shown as a side companion in sidebar layouts and as a drawer in drawer
    /// mode. Exactly one of these two is true whenever a docked assistant is requested.
    /// </summary>
    private bool IsAssistantCompanionDocked => IsAssistantCompanionRequested && !ShouldUseDrawerMode;
    private bool IsAssistantCompanionDrawer => IsAssistantCompanionRequested && ShouldUseDrawerMode;

    /// <summary>
    /// Defaults to the right side when no assistant is attached.
    /// </summary>
    private SxAssistantDockPlacement GetAssistantDockPlacement()
        => _assistant?.DockPlacement ?? SxAssistantDockPlacement.Right;

    private string GetShellBodyClass()
    {
        // The companion modifier and the placement modifier are added only while the assistant is
        // docked beside the body.
        return CombineClass(
            "sx-shell-body",
            IsAssistantCompanionDocked ? "sx-shell-body--has-companion" : null,
            IsAssistantCompanionDocked ? "sx-shell-body--assistant-" + GetAssistantDockPlacementName(GetAssistantDockPlacement()) : null);
    }

    private RenderFragment RenderShellBodyMain()
    {
        return __builder =>
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "sx-shell-body-main");
            __builder.AddAttribute(2, "brinorex-blazor");
            __builder.AddContent(3, RenderShellWorkspace());
            __builder.CloseElement();
        };
    }

    private RenderFragment RenderShellWorkspace()
    {
        return __builder =>
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "sx-shell-workspace");
            __builder.AddAttribute(2, "brinorex-blazor");
            // The error boundary wraps only the main body. The status host and sync dialogs sit
            // outside it as siblings, and a failure falls back to the route from
            // GetErrorBoundarySafeRoute.
            if (EnableErrorBoundary)
            {
                __builder.OpenComponent<SxErrorBoundary>(3);
                __builder.AddComponentParameter(4, "SafeRoute", GetErrorBoundarySafeRoute());
                __builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(boundaryBuilder =>
                {
                    boundaryBuilder.AddContent(0, RenderMainBody());
                }));
                __builder.CloseComponent();
            }
            else
            {
                __builder.AddContent(6, RenderMainBody());
            }
            __builder.AddContent(7, RenderStatusHost());
            // Each sync dialog renders only while its flag is set, and both can be open at once.
            // Their VisibleChanged handlers receive the dialog's new visibility, and ShellContext
            // is cascaded to both.
            if (_showBuiltInSyncDialog || _showBuiltInSyncLoginDialog)
            {
                __builder.OpenComponent<CascadingValue<SxAppShellContext>>(8);
                __builder.AddComponentParameter(9, "Value", ShellContext);
                __builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(dialogBuilder =>
                {
                    if (_showBuiltInSyncDialog)
                    {
                        dialogBuilder.OpenComponent<SxSyncDialog>(0);
                        dialogBuilder.AddComponentParameter(1, "Visible", _showBuiltInSyncDialog);
                        dialogBuilder.AddComponentParameter(2, "VisibleChanged", EventCallback.Factory.Create<bool>(this, HandleBuiltInSyncDialogVisibleChanged));
                        dialogBuilder.AddComponentParameter(3, "OnViewFullLog", EventCallback.Factory.Create(this, HandleOpenSyncGlobalPage));
                        dialogBuilder.AddComponentParameter(4, "OnLogin", EventCallback.Factory.Create(this, HandleSyncLoginRequested));
                        dialogBuilder.AddComponentParameter(5, "OnConfigServer", EventCallback.Factory.Create(this, HandleConfigServerFromDialog));
                        dialogBuilder.CloseComponent();
                    }

                    if (_showBuiltInSyncLoginDialog)
                    {
                        dialogBuilder.OpenComponent<SxSyncSignInDialog>(6);
                        dialogBuilder.AddComponentParameter(7, "Visible", _showBuiltInSyncLoginDialog);
                        dialogBuilder.AddComponentParameter(8, "VisibleChanged", EventCallback.Factory.Create<bool>(this, HandleBuiltInSyncLoginDialogVisibleChanged));
                        dialogBuilder.CloseComponent();
                    }
                }));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        };
    }

    private RenderFragment RenderAssistantDockedLayout(SxAssistantDockPlacement placement)
    {
        // Gives the docked assistant its own body-main wrapper with a docked modifier, and hands
        // the placement to the splitter fragment that lays out the body and the assistant.
        return __builder =>
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "sx-shell-body-main sx-shell-body-main--assistant-docked");
            __builder.AddAttribute(2, "brinorex-blazor");
            __builder.AddContent(3, RenderAssistantDockedSplitter(placement));
            __builder.CloseElement();
        };
    }
}

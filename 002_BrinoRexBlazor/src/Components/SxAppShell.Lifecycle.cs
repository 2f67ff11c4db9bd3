/*
 * Runs the shell's lifecycle and event wiring. On each parameter set it registers the built-in
 * global pages once, restores the persisted collapsed state and sidebar width from Prefs, and
 * normalizes the drawer. After the first render it attaches JavaScript observers for breakpoints,
 * navbar and status bar heights and sidebar dragging, then repeats the restore through the async
 * prefs store. The JavaScript callbacks and event handlers only set fields or dirty flags, and
 * OnAfterRenderAsync reads those flags to re-attach observers and sync heights. The menu handler
 * getters return an override callback when one is set, or a built-in page or dialog otherwise.
 * DisposeAsync removes every subscription and detaches each observer, ignoring JavaScript
 * failures, with _shellId as the shared key.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Identity;
using BrinoRex.AI.Abstractions;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BrinoRex.Core.Sync;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Application shell managing sidebar navigation, tab-based content views, and layout modes.
/// </summary>
public partial class SxAppShell : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Returns the navbar's leading collapse toggle button, or null when none should show. Sidebar
    /// mode never gets one, and inset style gets none while the window-mode sidebar header is
    /// shown. Otherwise the button appears only when the shell is effectively collapsed, no rail is
    /// shown and the rail mode is not Hidden.
    /// </summary>
    private RenderFragment? GetNavBarLeftActions(bool isSidebarMode)
    {
        if (isSidebarMode)
            return null;

        if (IsInsetStyle)
        {
            if (ShowWindowModeSidebarHeader)
                return null;

            // Same condition as the non-inset branch below; the only difference for inset style is
            // the header check above.
            return IsEffectiveCollapsed && !ShouldShowRail && CollapsedRailMode != SxAppShellCollapsedRailMode.Hidden
                ? builder =>
                {
                    builder.OpenComponent<SxButton>(0);
                    builder.AddComponentParameter(1, "Appearance", ButtonAppearance.Stealth);
                    builder.AddComponentParameter(2, "IconStart", CollapseToggleIcon);
                    builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCollapsedToggle));
                    builder.AddComponentParameter(4, "Class", "sx-navbar-icon-btn");
                    builder.CloseComponent();
                }
                : null;
        }

        return IsEffectiveCollapsed && !ShouldShowRail && CollapsedRailMode != SxAppShellCollapsedRailMode.Hidden
            ? builder =>
            {
                builder.OpenComponent<SxButton>(0);
                builder.AddComponentParameter(1, "Appearance", ButtonAppearance.Stealth);
                builder.AddComponentParameter(2, "IconStart", CollapseToggleIcon);
                builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCollapsedToggle));
                builder.AddComponentParameter(4, "Class", "sx-navbar-icon-btn");
                builder.CloseComponent();
            }
            : null;
    }

    /// <summary>
    /// Clicks are ignored while the shell is disabled; isManual: true marks the toggle as
    /// user-initiated.
    /// </summary>
    private async Task HandleCollapsedToggle()
    {
        if (IsDisabled)
            return;

        await ToggleCollapsedAsync(isManual: true);
    }

    private SxDrawerOverlayMode GetDrawerOverlayMode()
    {
        // Every shell overlay mode other than Hidden maps to Transparent.
        return DrawerOverlayMode switch
        {
            SxAppShellDrawerOverlayMode.Hidden => SxDrawerOverlayMode.Hidden,
            _ => SxDrawerOverlayMode.Transparent
        };
    }

    /// <summary>
    /// Precedence: rail mode Hidden always hides the rail, then the always-show preference forces
    /// it visible, then mode Show forces it. For any other mode it is visible on every breakpoint
    /// except small ones. Example: mode neither Hidden nor Show, preference false and
    /// IsSmallBreakpoint true gives false.
    /// </summary>
    private bool ResolveCollapsedRailVisible()
    {
        if (CollapsedRailMode == SxAppShellCollapsedRailMode.Hidden)
            return false;

        if (_alwaysShowSidebar)
            return true;

        return CollapsedRailMode == SxAppShellCollapsedRailMode.Show
            || !IsSmallBreakpoint;
    }

    private void HandleSetAlwaysShowSidebar(bool value)
    {
        _alwaysShowSidebar = value;
        // Stored under a fixed key rather than the per-shell persistence key, so the setting is
        // shared by every shell that reads this Prefs store.
        Prefs.Set("always_show_sidebar", value);
        // Clears the cached shell context so the old value is not reused on the next render.
        _shellContext = null;
        StateHasChanged();
    }

    #region Menu handlers

    private Func<Task>? GetDiscoveryHandler()
    {
        // Discovery has no built-in fallback; without an override this returns null.
        return HasDiscoveryOverride
            ? () => EffectiveDiscoveryOverride.InvokeAsync()
            : null;
    }

    private Func<Task>? GetSettingsHandler()
    {
        // Settings, profile, diagnostics and about follow one pattern: use the override callback
        // if one is set, else open the matching global page.
        if (HasSettingsOverride)
            return () => EffectiveSettingsOverride.InvokeAsync();

        return HandleOpenSettingsGlobalPage;
    }

    private Task HandleOpenSettingsGlobalPage()
    {
        // L may be null, so the English title is the fallback; the page id, icon and route match
        // the definition registered in OnParametersSet.
        var title = L?["UserBar.Settings"] ?? "Settings";
        GlobalPages.Open(new GlobalPageOpenRequest("settings", title, "gear", "/settings"));
        return Task.CompletedTask;
    }

    private Func<Task>? GetProfileHandler()
    {
        if (HasProfileOverride)
            return () => EffectiveProfileOverride.InvokeAsync();

        return HandleOpenProfileGlobalPage;
    }

    private Task HandleOpenProfileGlobalPage()
    {
        var title = L?["UserBar.Profile"] ?? "Profile";
        GlobalPages.Open(new GlobalPageOpenRequest("profile", title, "circle-user", "/profile"));
        return Task.CompletedTask;
    }

    private Func<Task>? GetDiagnosticsHandler()
    {
        if (HasDiagnosticsOverride)
            return () => EffectiveDiagnosticsOverride.InvokeAsync();

        return HandleOpenDiagnosticsGlobalPage;
    }

    private Task HandleOpenDiagnosticsGlobalPage()
    {
        var title = L?["Settings.More.Diagnostics"] ?? "Diagnostics";
        GlobalPages.Open(new GlobalPageOpenRequest("diagnostics", title, "stethoscope", "/diagnostics"));
        return Task.CompletedTask;
    }

    private Func<Task>? GetSyncHandler()
    {
        // Sync resolves in this order: override, then the built-in dialog when ISyncStatusService
        // is registered, else null.
        if (HasSyncOverride)
            return () => EffectiveSyncOverride.InvokeAsync();

        return HasBuiltInSyncSupport()
            ? HandleOpenBuiltInSyncDialog
            : null;
    }

    private EventCallback GetResolvedGlobalMenuSyncCallback()
    {
        // Returns a default EventCallback (HasDelegate false) when sync is unavailable. The
        // handler is looked up again at click time, so the current override is used.
        return GetSyncHandler() is not null
            ? EventCallback.Factory.Create(this, HandleResolvedGlobalMenuSyncAsync)
            : default;
    }

    private async Task HandleResolvedGlobalMenuSyncAsync()
    {
        var handler = GetSyncHandler();
        if (handler is not null)
            await handler();
    }

    private Func<Task>? GetSyncLoginHandler()
    {
        // Sync login never resolves to null: override, then the built-in login dialog when
        // IRemoteIdentityBindingService is registered, then the profile page.
        if (HasSyncLoginOverride)
            return () => EffectiveSyncLoginOverride.InvokeAsync();

        if (HasRemoteSyncBindingSupport())
            return HandleOpenBuiltInSyncLoginDialog;

        return HandleOpenProfileGlobalPage;
    }

    private Func<Task>? GetAboutHandler()
    {
        if (HasAboutOverride)
            return () => EffectiveAboutOverride.InvokeAsync();

        return HandleOpenAboutGlobalPage;
    }

    private Task HandleOpenBuiltInSyncDialog()
    {
        // The sync and sync login dialogs are mutually exclusive; opening one closes the other
        // before re-rendering.
        _showBuiltInSyncLoginDialog = false;
        _showBuiltInSyncDialog = true;
        StateHasChanged();
        return Task.CompletedTask;
    }

    private Task HandleOpenBuiltInSyncLoginDialog()
    {
        _showBuiltInSyncDialog = false;
        _showBuiltInSyncLoginDialog = true;
        StateHasChanged();
        return Task.CompletedTask;
    }

    private Task HandleOpenSyncGlobalPage()
    {
        // The sync dialog is closed before the sync global page opens, so both are not visible at
        // once.
        _showBuiltInSyncDialog = false;
        var title = L?["Menu.Sync"] ?? "Sync";
        GlobalPages.Open(new GlobalPageOpenRequest("sync", title, "arrows-rotate", "/sync"));
        StateHasChanged();
        return Task.CompletedTask;
    }

    private Task HandleOpenAboutGlobalPage()
    {
        var title = L?["Menu.About"] ?? "About";
        GlobalPages.Open(new GlobalPageOpenRequest("about", title, "info-circle", "/about"));
        return Task.CompletedTask;
    }

    private async Task HandleSyncLoginRequested()
    {
        var handler = GetSyncLoginHandler();
        if (handler is not null)
            await handler();
    }

    private async Task HandleConfigServerFromDialog()
    {
        // Both dialogs are closed before navigating away to the server list.
        _showBuiltInSyncDialog = false;
        _showBuiltInSyncLoginDialog = false;

        // Prefers the shell's own navigation context when present. The return stops
        // NavigationManager from also navigating.
        if (NavigationContext is not null)
        {
            await NavigationContext.NavigateAsync(new SxAppShellNavigateRequest
            {
                Href = "/servers"
            });
            return;
        }

        NavigationManager.NavigateTo("/servers");
    }

    private Task HandleBuiltInSyncDialogVisibleChanged(bool visible)
    {
        // Two-way binding callback; InvokeAsync runs StateHasChanged on the component's
        // dispatcher.
        _showBuiltInSyncDialog = visible;
        return InvokeAsync(StateHasChanged);
    }

    private Task HandleBuiltInSyncLoginDialogVisibleChanged(bool visible)
    {
        _showBuiltInSyncLoginDialog = visible;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// async void because it is an event handler for the coordinator, which cannot await it. Any
    /// exception is therefore caught here, and the handler is run through InvokeAsync because the
    /// event may be raised off the dispatcher.
    /// </summary>
    private async void HandleExternalSyncOpenRequested()
    {
        try
        {
            var handler = GetSyncHandler();
            if (handler is not null)
                await InvokeAsync(handler);
        }
        catch
        {
            // Swallow to prevent unhandled async exceptions in ASP.NET Core shutdown
        }
    }

    private async void HandleExternalSyncLoginRequested()
    {
        try
        {
            var handler = GetSyncLoginHandler();
            if (handler is not null)
                await InvokeAsync(handler);
        }
        catch
        {
            // Swallow to prevent unhandled async exceptions in ASP.NET Core shutdown
        }
    }

    private bool HasBuiltInSyncSupport()
    {
        // Support is decided by whether the service is registered. It is checked on every call and
        // not cached.
        return ServiceProvider.GetService<ISyncStatusService>() is not null;
    }

    private bool HasRemoteSyncBindingSupport()
    {
        return ServiceProvider.GetService<IRemoteIdentityBindingService>() is not null;
    }

    /// <summary>
    /// Lazily resolved BrinoRex.App assembly used to route the automatic global pages.
    /// </summary>
    private static Assembly? BrinoRexAppAssembly
    {
        // The loaded assemblies are searched once per process because the fields are static. A
        // null result is cached too, so an assembly loaded after the first access is not picked
        // up.
        get
        {
            if (!_brinoRexAppAssemblySearched)
            {
                _brinoRexAppAssemblySearched = true;
                _brinoRexAppAssembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "BrinoRex.App");
            }
            return _brinoRexAppAssembly;
        }
    }

    /// <summary>
    /// Renders Diagnostics sidebar navigation links (Diagnostics, Device Info).
    /// </summary>
    private RenderFragment RenderDiagnosticsNav => builder =>
    {
        // A collapsible nav menu with two links, each matching only its exact route.
        builder.OpenComponent<SxNavMenu>(0);
        builder.AddComponentParameter(1, nameof(SxNavMenu.Collapsible), true);
        builder.AddAttribute(2, nameof(SxNavMenu.ChildContent), (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<SxNavMenuLink>(0);
            __builder2.AddComponentParameter(1, nameof(SxNavMenuLink.Text), L?["Settings.More.Diagnostics"] ?? "Diagnostics");
            __builder2.AddComponentParameter(2, nameof(SxNavMenuLink.Href), "/diagnostics");
            __builder2.AddComponentParameter(3, nameof(SxNavMenuLink.IconName), "stethoscope");
            __builder2.AddComponentParameter(4, nameof(SxNavMenuLink.Match), NavLinkMatch.All);
            __builder2.CloseComponent();

            // Whitespace text between the two links.
            __builder2.AddMarkupContent(5, "\n            ");

            __builder2.OpenComponent<SxNavMenuLink>(6);
            __builder2.AddComponentParameter(7, nameof(SxNavMenuLink.Text), L?["DeviceInfo.Title"] ?? "Device Info");
            __builder2.AddComponentParameter(8, nameof(SxNavMenuLink.Href), "/device-info");
            __builder2.AddComponentParameter(9, nameof(SxNavMenuLink.IconName), "microchip");
            __builder2.AddComponentParameter(10, nameof(SxNavMenuLink.Match), NavLinkMatch.All);
            __builder2.CloseComponent();
        }));
        builder.CloseComponent();
    };

    #endregion

    /// <summary>
    /// JS interop callback from the sizing observer when sidebar width changes.
    /// </summary>
    /// <param name="newWidth">New clamped width in CSS pixels.</param>
    [JSInvokable]
    public void OnSidebarWidthChanged(double newWidth)
    {
        // Callbacks that arrive after disposal are ignored.
        if (_isDisposed)
            return;

        // Clamps to the allowed range. Example: with MinWidth 200 and MaxWidth 480, a reported 520
        // is stored as 480.
        newWidth = Math.Max(MinWidth, Math.Min(MaxWidth, newWidth));
        _sidebarWidth = newWidth;

        if (PersistState)
        {
            // When neither PersistenceKey nor Id is set, the key contains the random suffix
            // generated in OnParametersSet.
            var key = PersistenceKey ?? _shellId;
            Prefs.Set($"{key}-width", newWidth);
        }
        // NOTE: No StateHasChanged() here; the width is only stored.
    }

    /// <summary>
    /// Re-reads persisted state when the prefs scope changes, and does nothing unless PersistState
    /// is set.
    /// </summary>
    private void OnPrefsScopeChanged()
    {
        if (!PersistState)
            return;

        var key = PersistenceKey ?? _shellId;

        // Do not override an explicitly bound Collapsed value (critical for sync middleware)
        if (!CollapsedChanged.HasDelegate && ShouldRestoreCollapsedPreference())
        {
            Collapsed = Prefs.Get($"{key}-collapsed", Collapsed);
        }

        var savedWidth = Prefs.Get($"{key}-width", _sidebarWidth);
        // An out-of-range saved width is ignored and the current width is kept.
        if (savedWidth >= MinWidth && savedWidth <= MaxWidth)
        {
            _sidebarWidth = savedWidth;
        }

        NormalizeDrawerStateForCurrentBreakpoint();
        // Not awaited; InvokeAsync schedules the re-render on the component's dispatcher.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// JS interop callback from the sizing observer when breakpoint changes.
    /// </summary>
    /// <param name="bp">New resolved breakpoint name (e.g., "SM", "LG", "XL").</param>
    [JSInvokable]
    public async Task OnBreakpointChanged(string bp)
    {
        if (_isDisposed)
            return;

        // Names that do not parse as a Breakpoint are ignored entirely, and an unchanged
        // breakpoint returns before any re-render.
        if (Enum.TryParse<Breakpoint>(bp, out var newBreakpoint))
        {
            var oldBreakpoint = _currentBreakpoint;

            if (oldBreakpoint == newBreakpoint)
                return;

            _currentBreakpoint = newBreakpoint;

            // In explicit mode there is no automatic collapse or expand, but drawer normalization
            // and the notification below still run.
            if (!IsExplicitMode)
            {
                // Crossing down past CollapseBreakpoint: auto-collapse
                if (oldBreakpoint >= CollapseBreakpoint
                    && newBreakpoint < CollapseBreakpoint)
                {
                    if (!Collapsed)
                    {
                        Collapsed = true;
                        _autoCollapsed = true;
                        // The drawer is closed together with the automatic collapse.
                        _isDrawerOpen = false;
                        await CollapsedChanged.InvokeAsync(true);
                    }
                }
                // Crossing up past CollapseBreakpoint: auto-expand if we auto-collapsed
                else if (oldBreakpoint < CollapseBreakpoint
                         && newBreakpoint >= CollapseBreakpoint
                         && Collapsed
                         && _autoCollapsed)
                {
                    Collapsed = false;
                    _autoCollapsed = false;
                    await CollapsedChanged.InvokeAsync(false);
                }
            }

            NormalizeDrawerStateForCurrentBreakpoint();
            // The navbar may reflow at the new size, so its height observer is re-attached after
            // the next render.
            _navbarObserverDirty = true;
            // Fire-and-forget: the parent's handler is not awaited before the re-render.
            _ = BreakpointChanged.InvokeAsync(_currentBreakpoint);
            StateHasChanged();
        }
    }

    /// <inheritdoc/>
    protected override void OnInitialized()
    {
        // Each subscription made here is removed in DisposeAsync.
        SyncDialogCoordinator.OpenRequested += HandleExternalSyncOpenRequested;
        SyncDialogCoordinator.LoginRequested += HandleExternalSyncLoginRequested;
        StatusBar.Changed += HandleStatusBarChanged;

        // Auto-wire assistant controller if available (no hard BrinoRex.App dependency)
        _assistant = ServiceProvider.GetService<ISxAssistantController>();
        if (_assistant != null)
        {
            _assistant.Changed += HandleAssistantChanged;
        }
    }

    /// <inheritdoc/>
    protected override void OnParametersSet()
    {
        // Assigned only once, so a later change to Id does not change the key used for JavaScript
        // observers and prefs. Without an Id the value is "sx-shell-" plus the first 8 hex
        // characters of a new GUID.
        _shellId ??= string.IsNullOrEmpty(Id) ? $"sx-shell-{Guid.NewGuid().ToString("N")[..8]}" : Id;

        // Each global page definition is registered once per component instance. Titles are
        // captured at registration time.
        if (!_settingsPageRegistered)
        {
            _settingsPageRegistered = true;
            var settingsTitle = L?["UserBar.Settings"] ?? "Settings";
            GlobalPages.RegisterDefinition(new GlobalPageDefinition
            {
                PageId = "settings",
                Title = settingsTitle,
                IconName = "gear",
                InitialRoute = "/settings",
                BrowserUrlIgnoredQueryKeys = ["section"],
                RouteAppAssembly = RouteAppAssembly,
                RouteAdditionalAssemblies = BrinoRexAppAssembly != null && BrinoRexAppAssembly != RouteAppAssembly
                    ? [BrinoRexAppAssembly]
                    : null
            });
        }

        if (!_profilePageRegistered)
        {
            _profilePageRegistered = true;
            var profileTitle = L?["UserBar.Profile"] ?? "Profile";
            GlobalPages.RegisterDefinition(new GlobalPageDefinition
            {
                PageId = "profile",
                Title = profileTitle,
                IconName = "circle-user",
                InitialRoute = "/profile",
                RouteAppAssembly = BrinoRexAppAssembly ?? RouteAppAssembly
            });
        }

        if (!_diagnosticsPageRegistered)
        {
            _diagnosticsPageRegistered = true;
            var diagTitle = L?["Settings.More.Diagnostics"] ?? "Diagnostics";
            GlobalPages.RegisterDefinition(new GlobalPageDefinition
            {
                PageId = "diagnostics",
                Title = diagTitle,
                IconName = "stethoscope",
                InitialRoute = "/diagnostics",
                RouteAppAssembly = BrinoRexAppAssembly ?? RouteAppAssembly,
                Navigation = RenderDiagnosticsNav
            });
        }

        if (!_backgroundTasksPageRegistered)
        {
            _backgroundTasksPageRegistered = true;
            var taskTitle = L?["Menu.BackgroundTasks"] ?? "Background Tasks";
            GlobalPages.RegisterDefinition(new GlobalPageDefinition
            {
                PageId = "background-tasks",
                Title = taskTitle,
                IconName = "list-check",
                InitialRoute = "/background-tasks",
                RouteAppAssembly = BrinoRexAppAssembly ?? RouteAppAssembly
            });
        }

        if (!_syncPageRegistered)
        {
            _syncPageRegistered = true;
            var syncTitle = L?["Menu.Sync"] ?? "Sync";
            GlobalPages.RegisterDefinition(new GlobalPageDefinition
            {
                PageId = "sync",
                Title = syncTitle,
                IconName = "arrows-rotate",
                InitialRoute = "/sync",
                RouteAppAssembly = typeof(SxSyncPage).Assembly
            });
        }

        if (!_aboutPageRegistered)
        {
            _aboutPageRegistered = true;
            var aboutTitle = L?["Menu.About"] ?? "About";
            GlobalPages.RegisterDefinition(new GlobalPageDefinition
            {
                PageId = "about",
                Title = aboutTitle,
                IconName = "info-circle",
                InitialRoute = "/about",
                RouteAppAssembly = BrinoRexAppAssembly ?? RouteAppAssembly
            });
        }

        // The config is compared through its JSON form, so a new object with equal content does
        // not count as a change. A real change sets the flag that re-attaches the breakpoint
        // observer after the next render.
        var newConfigJson = BreakpointConfig == null
            ? null
            : System.Text.Json.JsonSerializer.Serialize(BreakpointConfig);

        if (newConfigJson != _breakpointConfigJson)
        {
            _breakpointConfigJson = newConfigJson;
            _breakpointConfigChanged = true;
        }

        // An explicit AlwaysShowSidebar parameter wins over the stored preference, and this is
        // re-evaluated on every parameter set.
        _alwaysShowSidebar = AlwaysShowSidebar ?? Prefs.Get("always_show_sidebar", false);

        // Runs once per instance; the ScopeChanged subscription is removed in DisposeAsync.
        if (PersistState && !_persistStateInitialized)
        {
            _persistStateInitialized = true;
            Prefs.ScopeChanged += OnPrefsScopeChanged;

            // Apply persisted values locally so they override the defaults from parameters.
            // Do NOT overwrite bound parameters (critical for sync/sticky server layout state)
            var key = PersistenceKey ?? _shellId;
            // Collapsed is restored only when it is unbound, the rail mode is not Hidden, and
            // ShouldRestoreCollapsedPreference allows it.
            if (!CollapsedChanged.HasDelegate && CollapsedRailMode != SxAppShellCollapsedRailMode.Hidden && ShouldRestoreCollapsedPreference())
            {
                Collapsed = Prefs.Get($"{key}-collapsed", Collapsed);
            }

            var savedWidth = Prefs.Get($"{key}-width", _sidebarWidth);
            // Saved widths outside MinWidth to MaxWidth are ignored.
            if (savedWidth >= MinWidth && savedWidth <= MaxWidth)
            {
                _sidebarWidth = savedWidth;
            }
        }

        // Runs after the restore above so the drawer state reflects the restored Collapsed value.
        NormalizeDrawerStateForCurrentBreakpoint();
        EnsureInitialTab();
        WarnIfNativeBrowserUrlSyncEnabled();
        UpdatePrimaryNavigationRegistration();
    }

    private static Breakpoint GetInitialBreakpoint()
    {
        return Breakpoint.LG;
    }

    private static bool GetDefaultSyncBrowserUrl()
    {
        return true;
    }

    private void WarnIfNativeBrowserUrlSyncEnabled()
    {
    }

    private static bool ShouldUseContainerBreakpoints() => true;

    /// <inheritdoc/>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Both heights are synced on the first render and whenever their observers are re-attached
        // further down.
        var shouldSyncNavbarHeight = firstRender;
        var shouldSyncStatusBarHeight = firstRender;
        // Reads and clears the pending id in one atomic step, so each pending collapse measurement
        // gets its start and end marks only once.
        var collapsePerfRenderId = Interlocked.Exchange(ref _collapsePerfPendingRenderId, 0);

        if (collapsePerfRenderId != 0)
        {
            MarkCollapsePerf("after-render-start");
        }

        if (firstRender)
        {
            // If JavaScript interop is unavailable, InvalidOperationException is swallowed.
            // _hasBreakpointObserver then stays false, and all later observer and height-sync
            // calls in this method are skipped.
            try
            {
                _objRef = DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync("sx_layout.observeBreakpoints",
                    _shellId,
                    _objRef,
                    BreakpointConfig,
                    SizingMode == SxAppShellSizingMode.Container && ShouldUseContainerBreakpoints());

                // The .NET reference is passed only when PersistState is set; otherwise null is
                // passed.
                await JS.InvokeVoidAsync("sx_layout.initShellDragging",
                    _shellId,
                    _sidebarWidth,
                    MinWidth,
                    MaxWidth,
                    PersistState ? _objRef : null);

                await JS.InvokeVoidAsync("sx_layout.observeNavbarHeight", _shellId);
                await JS.InvokeVoidAsync("sx_layout.observeStatusBarHeight", _shellId);
                _hasBreakpointObserver = true;
                // Records the splitter visibility so that drag setup below runs only when it
                // changes from hidden to visible.
                _wasSplitterVisible = !IsEffectiveCollapsed && !ShouldUseDrawerMode;
            }
            catch (InvalidOperationException)
            {
                // JS interop is not available at this point, ignore
            }

            // A second restore pass reads the async prefs store, which is only used after the
            // first render. It re-renders only if the collapsed state, width or drawer state
            // actually changed.
            if (PersistState && AsyncPrefs != null)
            {
                var key = PersistenceKey ?? _shellId;
                var stateChanged = false;

                // Do not override bound Collapsed (critical for sticky sync state in BrinoRex.App)
                if (!CollapsedChanged.HasDelegate && CollapsedRailMode != SxAppShellCollapsedRailMode.Hidden && ShouldRestoreCollapsedPreference())
                {
                    var persistedCollapsed = await AsyncPrefs.GetAsync($"{key}-collapsed", Collapsed);
                    if (persistedCollapsed != Collapsed)
                    {
                        Collapsed = persistedCollapsed;
                        stateChanged = true;
                    }
                }

                var persistedWidth = await AsyncPrefs.GetAsync($"{key}-width", _sidebarWidth);
                if (persistedWidth >= MinWidth
                    && persistedWidth <= MaxWidth
                    && persistedWidth != _sidebarWidth)
                {
                    _sidebarWidth = persistedWidth;
                    stateChanged = true;
                }

                var drawerCollapsedBefore = Collapsed;
                var drawerOpenBefore = _isDrawerOpen;
                NormalizeDrawerStateForCurrentBreakpoint();

                if (Collapsed != drawerCollapsedBefore || _isDrawerOpen != drawerOpenBefore)
                    stateChanged = true;

                if (stateChanged)
                    StateHasChanged();
            }

            // Subscribes to LocationChanged once, and only for a root shell (no parent context)
            // using internal navigation with browser URL sync.
            if (UseInternalNavigation
                && !_hasSubscribedLocationChanged
                && SyncBrowserUrl
                && ParentShellContext == null)
            {
                NavigationManager.LocationChanged += OnLocationChanged;
                _hasSubscribedLocationChanged = true;
            }
        }
        else if (_breakpointConfigChanged && _hasBreakpointObserver)
        {
            _breakpointConfigChanged = false;
            _objRef ??= DotNetObjectReference.Create(this);

            await JS.InvokeVoidAsync("sx_layout.unobserveBreakpoints", _shellId);
            await JS.InvokeVoidAsync("sx_layout.observeBreakpoints",
                _shellId,
                _objRef,
                BreakpointConfig,
                SizingMode == SxAppShellSizingMode.Container && ShouldUseContainerBreakpoints());

            // Re-observe navbar height since breakpoint config change,
            // especially with Container mode, can change element widths.
            await JS.InvokeVoidAsync("sx_layout.unobserveNavbarHeight", _shellId);
            await JS.InvokeVoidAsync("sx_layout.observeNavbarHeight", _shellId);

            // Same for status bar — mobile width changes trigger wrap height changes
            await JS.InvokeVoidAsync("sx_layout.unobserveStatusBarHeight", _shellId);
            await JS.InvokeVoidAsync("sx_layout.observeStatusBarHeight", _shellId);

            shouldSyncNavbarHeight = true;
            shouldSyncStatusBarHeight = true;
        }

        // Called after every render, not only the first.
        await EnsureDrawerClosedUntilFirstExplicitInteractionAsync();

        // Set by OnBreakpointChanged; the navbar observer is re-attached once and the flag
        // cleared.
        if (_navbarObserverDirty && _hasBreakpointObserver)
        {
            _navbarObserverDirty = false;
            await JS.InvokeVoidAsync("sx_layout.unobserveNavbarHeight", _shellId);
            await JS.InvokeVoidAsync("sx_layout.observeNavbarHeight", _shellId);
            shouldSyncNavbarHeight = true;
        }

        if (_navbarHeightSyncDirty)
        {
            _navbarHeightSyncDirty = false;
            shouldSyncNavbarHeight = true;
        }

        // Re-observe status bar when flagged dirty.
        if (_statusBarObserverDirty)
        {
            _statusBarObserverDirty = false;
            await JS.InvokeVoidAsync("sx_layout.unobserveStatusBarHeight", _shellId);
            await JS.InvokeVoidAsync("sx_layout.observeStatusBarHeight", _shellId);
            shouldSyncStatusBarHeight = true;
        }

        if (shouldSyncNavbarHeight && _hasBreakpointObserver)
            await JS.InvokeVoidAsync("sx_layout.syncNavbarHeight", _shellId);

        if (shouldSyncStatusBarHeight && _hasBreakpointObserver)
            await JS.InvokeVoidAsync("sx_layout.syncStatusBarHeight", _shellId);

        // Drag setup is repeated only when the splitter goes from hidden to visible, such as on
        // expanding or leaving drawer mode.
        var isSplitterVisible = !IsEffectiveCollapsed && !ShouldUseDrawerMode;
        if (isSplitterVisible && !_wasSplitterVisible && _hasBreakpointObserver)
        {
            await JS.InvokeVoidAsync("sx_layout.initShellDragging", _shellId, _sidebarWidth, MinWidth, MaxWidth, PersistState ? _objRef : null);
        }
        _wasSplitterVisible = isSplitterVisible;

        if (collapsePerfRenderId != 0)
        {
            MarkCollapsePerf("after-render-end");
        }
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        // Set first so that JavaScript callbacks arriving during teardown return early.
        _isDisposed = true;

        // If the task overview is still open, native chrome is made visible again.
        if (_isTaskOverviewOpen)
        {
            SetTaskOverviewNativeChromeHidden(false);
        }

        ClearPrimaryNavigationRegistration();
        SyncDialogCoordinator.OpenRequested -= HandleExternalSyncOpenRequested;
        SyncDialogCoordinator.LoginRequested -= HandleExternalSyncLoginRequested;
        StatusBar.Changed -= HandleStatusBarChanged;

        if (_assistant != null)
        {
            _assistant.Changed -= HandleAssistantChanged;
        }

        Prefs.ScopeChanged -= OnPrefsScopeChanged;

        if (_hasSubscribedLocationChanged)
        {
            NavigationManager.LocationChanged -= OnLocationChanged;
            _hasSubscribedLocationChanged = false;
        }

        // Wrap in try/catch: JS may already be disposed during teardown.
        try
        {
            await JS.InvokeVoidAsync("sx_layout.unobserveBreakpoints", _shellId);
        }
        catch { }

        try
        {
            await JS.InvokeVoidAsync("sx_layout.unobserveNavbarHeight", _shellId);
        }
        catch { }

        try
        {
            await JS.InvokeVoidAsync("sx_layout.unobserveStatusBarHeight", _shellId);
        }
        catch { }

        _objRef?.Dispose();
    }
}

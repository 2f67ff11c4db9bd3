namespace BrinoRex.Blazor.Components;

using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using BrinoRex.AI.Abstractions;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Components.App;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Hierarchical navigation and content shell with calm, polished defaults for Blazor applications.
/// </summary>
public partial class SxAppShell : SxComponentBase, IAsyncDisposable
{
    // State
    private bool _isDrawerOpen;
    /// <summary>
    /// Records that the collapse came from the breakpoint and not from the user, so widening the
    /// viewport can undo only that kind of collapse.
    /// </summary>
    private bool _autoCollapsed;
    /// <summary>
    /// Reference handed to JavaScript for callbacks. It has to be disposed with the shell, or the
    /// browser side keeps this instance alive.
    /// </summary>
    private DotNetObjectReference<SxAppShell>? _objRef;

    // Constants
    private const double MinWidth = 160;
    /// <summary>
    /// Upper bound for the sidebar width. It pairs with MinWidth 160, so a width can range from 160
    /// to 600.
    /// </summary>
    private const double MaxWidth = 600;
    /// <summary>
    /// Lower bound for the assistant pane. Together with the maximum it allows 320 to 720.
    /// </summary>
    private const double AssistantPaneMinSize = 320;
    private const double AssistantPaneMaxSize = 720;
    
    // Internal routing
    private string? _internalRoute;
    private string? _currentTabId;
    private string? _navigationChromeRoute;
    /// <summary>
    /// While set, the navigation chrome keeps showing the previous route until the deferred update
    /// is applied.
    /// </summary>
    private bool _deferNavigationChromeRoute;
    /// <summary>
    /// Marks a navigation the shell started itself, so its own location change handler can tell it
    /// apart from one started by the browser or the user.
    /// </summary>
    private bool _isInternalNavigation;
    private bool _hasSubscribedLocationChanged;
    /// <summary>
    /// Increases with each navigation. A stale async step can compare it with the current value and
    /// stop.
    /// </summary>
    private long _navigationSequence;
    private SxNavigationPerformanceService? _navigationPerformance;
    private int _collapsePerfSequence;
    private int _collapsePerfCurrentId;
    private int _collapsePerfPendingRenderId;
    private long _collapsePerfStartedAt;
    private ColorPickerTarget? _colorPickerMode;
    private const string CollapseToggleIcon = "table-columns";
    /// <summary>
    /// A compile-time true. Branches guarded by it are always taken.
    /// </summary>
    private const bool MacShellChromeApplies = true;

    /// <summary>
    /// Starts empty and is used for the root id and the drawer key. It must be a unique, non-empty
    /// value before two shells share a page.
    /// </summary>
    private string _shellId = string.Empty;
    private bool _isDisposed;
    private string? _breakpointConfigJson;
    /// <summary>
    /// Set when the serialized breakpoint config differs from the last one, so the browser-side
    /// observer is only reconfigured when the config actually changed.
    /// </summary>
    private bool _breakpointConfigChanged;
    private bool _hasBreakpointObserver;
    private bool _navbarObserverDirty;
    private bool _navbarHeightSyncDirty;
    private bool _statusBarObserverDirty;
    private bool _alwaysShowSidebar;
    private bool _persistStateInitialized;
    private bool _initialDrawerStateSettled;
    /// <summary>
    /// Once the user has opened or closed the drawer, automatic breakpoint changes should not
    /// override that choice.
    /// </summary>
    private bool _hasExplicitDrawerInteraction;
    private bool _wasSplitterVisible;
    private bool _settingsPageRegistered;
    private bool _profilePageRegistered;
    private bool _diagnosticsPageRegistered;
    private bool _backgroundTasksPageRegistered;
    private bool _syncPageRegistered;
    private bool _aboutPageRegistered;
    private static Assembly? _brinoRexAppAssembly;
    private static bool _brinoRexAppAssemblySearched;
    private SxAppShellContext? _shellContext;
    private SxAppShellContext? _drawerShellContext;
    private SxAppShellNavigationContext? _navigationContext;
    private SxAppShellNavigationContext? _navigationChromeContext;
    private SxAppShellNavigationContext? _registeredPrimaryNavigation;
    private ISxAppShellRouteRegistry? _primaryNavigationRegistry;
    private SxAppShellRouteRegistrationContext? _routeRegistrationContext;
    private bool? _routeRegistrationIsPrimary;
    private string? _cachedNavigationRoute;
    private string? _cachedNavigationChromeRoute;
    private SxPageTitleNotifier? _directContentTitleNotifier;
    private SxNavBarSlotNotifier? _directContentSlotNotifier;
    private SxStatusBarSlotNotifier? _directContentStatusSlotNotifier;
    private string? _directContentTitle;
    private string? _directContentSubtitle;
    private string? _directContentIcon;
    /// <summary>
    /// Prefixes for task overview ids. The tab and preview forms differ, so one id cannot be
    /// mistaken for the other.
    /// </summary>
    private const string TaskOverviewGlobalPageTabPrefix = "global:";
    private const string TaskOverviewGlobalPagePreviewPrefix = "global-page:";
    private bool _showBuiltInSyncDialog;
    private bool _showBuiltInSyncLoginDialog;
    private bool _isTaskOverviewOpen;
    private ISxAssistantController? _assistant;

    /// <summary>
    /// Content shown between the sidebar and main content. Supports Avalonia-style hierarchical navigation.
    /// </summary>
    [Parameter]
    public RenderFragment? Navigation { get; set; }

    /// <summary>
    /// Custom navbar template. Argument indicates whether the navbar is rendered inside the sidebar.
    /// </summary>
    [Parameter]
    public RenderFragment<bool>? NavBarTemplate { get; set; }

    /// <summary>
    /// Scrollable content section. Argument indicates whether scrolling is hosted inside a drawer/splitter pane.
    /// </summary>
    [Parameter]
    public RenderFragment<bool>? Content { get; set; }

    /// <summary>
    /// Floating overlay layer. Stays fixed in place; set pointer-events:none on decoration, enable on interactive items.
    /// </summary>
    [Parameter]
    public RenderFragment? OverlayContent { get; set; }

    /// <summary>
    /// Navigation content for the sidebar. Replaces the default back button + Navigation combo.
    /// The current navigation title is passed so the rendered view can stay synchronized with
    /// the shell-owned route state. Construct the header yourself and place the back button wherever you like.
    /// Pair with Collapsed and BreakpointConfig.
    /// </summary>
    [Parameter]
    public RenderFragment<string>? NavigationContent { get; set; }

    /// <summary>
    /// App assembly for route discovery. Pass <c>typeof(Program).Assembly</c>.
    /// </summary>
    [Parameter]
    public Assembly? RouteAppAssembly { get; set; }

    /// <summary>
    /// Additional assemblies for route discovery.
    /// </summary>
    [Parameter]
    public IEnumerable<Assembly>? RouteAdditionalAssemblies { get; set; }

    /// <summary>
    /// Default layout type for route discovery.
    /// </summary>
    [Parameter]
    public Type? RouteDefaultLayout { get; set; }

    /// <summary>
    /// Custom content when a route is found.
    /// When provided, bypasses the default Router and uses this fragment instead.
    /// The <see cref="RouteData"/> contains information about the matched route.
    /// </summary>
    [Parameter]
    public RenderFragment<RouteData>? RouteFound { get; set; }
    
    /// <summary>Content when no route is found (Blazor Web App / Server).</summary>
    [Parameter]
    public RenderFragment? RouteNotFound { get; set; }
    
    /// <summary>Default route when exception occurs inside Router (optional).</summary>
    [Parameter]
    public string? ErrorBoundarySafeRoute { get; set; }

    /// <summary>Fired when the viewport crosses a breakpoint threshold.</summary>
    [Parameter]
    public EventCallback<Breakpoint> BreakpointChanged { get; set; }

    /// <summary>Controls how the root shell participates in host-provided sizing.</summary>
    [Parameter]
    public SxAppShellSizingMode SizingMode { get; set; } = SxAppShellSizingMode.Viewport;

    /// <summary>Binds to the sidebar collapse state.</summary>
    [Parameter]
    public bool Collapsed { get; set; }

    /// <summary>Raised when collapse state changes (for two-way binding).</summary>
    [Parameter]
    public EventCallback<bool> CollapsedChanged { get; set; }

    /// <summary>Width when collapsed.</summary>
    [Parameter]
    public string? CollapsedWidth { get; set; }

    /// <summary>
    /// Controls how the shell visually blocks app content behind the modal drawer. Defaults to
    /// <see cref="SxAppShellDrawerOverlayMode.Transparent"/>. See <see cref="SxDrawer.OverlayMode"/> for the
    /// effect of each mode. Only applies to the shell's auto-modal drawer
    /// (<see cref="ShouldUseDrawerMode"/>); the expanded primary pane stays in normal document flow.
    /// </summary>
    [Parameter]
    public SxAppShellDrawerOverlayMode DrawerOverlayMode { get; set; } = SxAppShellDrawerOverlayMode.Transparent;

    /// <summary>
    /// Breakpoint thresholds + optional JSInvokable handler name.
    /// </summary>
    [Parameter]
    public SxAppShellBreakpointConfig? BreakpointConfig { get; set; }

    /// <summary>Controls whether the shell uses a persistent sidebar or the legacy auto-modal layout.</summary>
    [Parameter]
    public SxAppShellLayoutMode? LayoutMode { get; set; }

    /// <summary>
    /// Controls whether a collapsed sidebar keeps a dedicated rail or replaces it entirely with a modal drawer.
    /// HamburgerOnly leaves the shell header visible and expands the sidebar on demand.
    /// </summary>
    [Parameter]
    public SxAppShellCollapsedRailMode CollapsedRailMode { get; set; } = SxAppShellCollapsedRailMode.Auto;

    /// <summary>
    /// When true, shows a bottom, non-interactive operation status bar for diagnostics recorded by the registered
    /// <see cref="IDiagnosticsOperationAuditService"/>.
    /// </summary>
    [Parameter]
    public bool ShowDiagnosticsOperationMessageBar { get; set; }

    /// <summary>
    /// Resolved from the container on every read. It never caches, so it follows whatever the
    /// scoped provider returns each time.
    /// </summary>
    private bool HasDiagnosticsOperationAuditService =>
        ServiceProvider.GetService<IDiagnosticsOperationAuditService>() is not null;

    /// <summary>Sidebar visual style. Defaults to Standard; Inset sets the sidebar in from the edges.</summary>
    [Parameter]
    public SxAppShellSidebarStyle SidebarStyle { get; set; } = SxAppShellSidebarStyle.Standard;

    /// <summary>Optional NavBar slot configuration used while building the top, left, or right navigation lane.</summary>
    [Parameter]
    public SxNavBar.NavBarAppearance? NavBarAppearance { get; set; }

    /// <summary>Optional shell-level control size for the navbar slot. Falls back to the current density mode when not specified.</summary>
    [Parameter]
    public NavBarControlSize NavBarSlotControlSize { get; set; }

    /// <summary>When true, the Back button stays visible even on the root page.</summary>
    [Parameter]
    public bool AlwaysShowBackButton { get; set; }

    /// <summary>When true, shows a Home button that navigates to the configured home destination.</summary>
    [Parameter]
    public bool ShowHomeButton { get; set; }

    /// <summary>
    /// When true, keeps compact but text-visible Home buttons available on discovery-style global pages.
    /// </summary>
    [Parameter]
    public bool ShowHomeButtonOnGlobalPage { get; set; }

    /// <summary>
    /// When true, keeps the left sidebar visible on every layout instead of replacing it with the modal shell sidebar.
    /// This preserves the original Material-style behavior for consumers that still want a persistent drawer.
    /// </summary>
    [Parameter]
    public bool? AlwaysShowSidebar { get; set; }

    /// <summary>Hierarchical navigation behavior mode.</summary>
    [Parameter]
    public SxAppShellNavigationMode NavigationMode { get; set; } = SxAppShellNavigationMode.Auto;

    /// <summary>Optional: initial route to display. If null, renders Content with empty title.</summary>
    [Parameter]
    public string? InitialRoute { get; set; }

    /// <summary>Optional: initial back history. Ensures back button works from first load.</summary>
    [Parameter]
    public IReadOnlyList<string>? InitialHistory { get; set; }

    /// <summary>Optional configured maximum navigation history depth.</summary>
    [Parameter]
    public int? MaxHistoryDepth { get; set; }

    /// <summary>Optional configured maximum retained page cache item count.</summary>
    [Parameter]
    public int? MaxCachedPages { get; set; }

    /// <summary>Optional configured retained page cache strategy.</summary>
    [Parameter]
    public SxAppShellRouteCacheMode RouteCacheMode { get; set; } = SxAppShellRouteCacheMode.FullRoute;

    /// <summary>Optional: format back history entries for display. (currentTitle, backEntry) => string</summary>
    [Parameter]
    public Func<string, string, string>? BackHistoryTitleFormatter { get; set; }

    /// <summary>
    /// Invoked when the shell resolves a navigation target. If <see cref="BrowserUrlFixedQuery"/> or
    /// <see cref="BrowserUrlRouteQueryKey"/> changes the displayed browser query, this receives the shell's
    /// route/navigation key rather than the complete browser URL; use the page route, title, or
    /// <see cref="BrinoRex.Blazor.Services.ISxAppShellNavigationService.CurrentRoute"/> for navigation identity.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnNavigate { get; set; }

    /// <summary>Invoked when Back is successfully applied, whether it was triggered by the shell button or navigation service.</summary>
    [Parameter]
    public EventCallback OnBack { get; set; }

    /// <summary>Invoked when Home navigation runs.</summary>
    [Parameter]
    public EventCallback OnHome { get; set; }

    /// <summary>
    /// Optional policy for presentation query parameters in the browser URL.
    /// Values are URL-encoded. When empty (default), no shell query parameters are added.
    /// </summary>
    [Parameter]
    public IReadOnlyDictionary<string, string>? BrowserUrlFixedQuery { get; set; }

    /// <summary>
    /// Optional policy that omits pass-through URL query parameters (e.g. tracking keys). When null or empty, all original query keys are forwarded.
    /// Internal navigation query keys (current route, optional history) are always omitted from the forwarded set.
    /// </summary>
    [Parameter]
    public IReadOnlyCollection<string>? BrowserUrlIgnoredQueryKeys { get; set; }

    /// <summary>
    /// When set (for example <c>"route"</c>), mirrors the active shell route in one query parameter while the pass-through set
    /// omits it — useful for <c>?route=home&amp;…</c>.
    /// </summary>
    [Parameter]
    public string? BrowserUrlRouteQueryKey { get; set; }

    /// <summary>Optional bottom bar section rendered below the sidebar (inside the sidebar column).</summary>
    [Parameter]
    public RenderFragment? BottomBar { get; set; }

    /// <summary>Whether to persist and restore shell state (navigation history, drawer state) to localStorage.</summary>
    [Parameter]
    public bool PersistState { get; set; }

    /// <summary>Key used for persisted state. Defaults to the shell ID when not specified.</summary>
    [Parameter]
    public string? PersistenceKey { get; set; }

    /// <summary>
    /// Cascaded shell context from a parent SxAppShell. Used for nested shells to inherit settings
    /// and hide their header when a parent shell (e.g., app-level Desktop NavBar) is active.
    /// </summary>
    [CascadingParameter]
    private SxAppShellContext? ParentShellContext { get; set; }

    /// <summary>
    /// Deprecated. Overriding built-in actions can bypass default navigation and persistence behavior.
    /// Prefer the built-in route shell navigation instead.
    /// </summary>
    [Obsolete("Overriding the built-in Discovery action can bypass default shell behavior. Prefer the default implementation, or use OnDiscoveryOverride if the override is intentional.")]
    [Parameter]
    public EventCallback OnDiscovery { get; set; }

    /// <summary>Optional Discovery override. Leave empty to use the built-in Discovery action.</summary>
    [Parameter]
    public EventCallback OnDiscoveryOverride { get; set; }

    /// <summary>
    /// Deprecated. Overriding built-in actions can bypass default navigation and persistence behavior.
    /// Prefer the built-in route shell navigation instead.
    /// </summary>
    [Obsolete("Overriding the built-in Settings action can bypass default shell behavior. Prefer the default implementation, or use OnSettingsOverride if the override is intentional.")]
    [Parameter]
    public EventCallback OnSettings { get; set; }

    /// <summary>Optional Settings override. Leave empty to use the built-in Settings action.</summary>
    [Parameter]
    public EventCallback OnSettingsOverride { get; set; }

    /// <summary>
    /// Deprecated. Overriding built-in actions can bypass default navigation and persistence behavior.
    /// Prefer the default implementation, or use OnSyncOverride instead when an explicit override is intentional.
    /// </summary>
    [Obsolete("Overriding the built-in Sync action can bypass default shell behavior. Prefer the default implementation, or use OnSyncOverride if the override is intentional.")]
    [Parameter]
    public EventCallback OnSync { get; set; }

    /// <summary>Optional Sync override. Leave empty to use the built-in Sync action.</summary>
    [Parameter]
    public EventCallback OnSyncOverride { get; set; }

    /// <summary>
    /// Deprecated. Overriding built-in actions can bypass default navigation and persistence behavior.
    /// Prefer the default implementation, or use OnSyncLoginOverride instead when an explicit override is intentional.
    /// </summary>
    [Obsolete("Overriding the built-in Sync sign-in action can bypass default shell behavior. Prefer the default implementation, or use OnSyncLoginOverride if the override is intentional.")]
    [Parameter]
    public EventCallback OnSyncLogin { get; set; }

    /// <summary>Optional Sync-login override. Leave empty to use the built-in Sync-login action.</summary>
    [Parameter]
    public EventCallback OnSyncLoginOverride { get; set; }

    /// <summary>
    /// Deprecated. Overriding built-in actions can bypass default navigation and persistence behavior.
    /// Prefer the built-in route shell navigation instead.
    /// </summary>
    [Obsolete("Overriding the built-in Profile action can bypass default shell behavior. Prefer the default implementation, or use OnProfileOverride if the override is intentional.")]
    [Parameter]
    public EventCallback OnProfile { get; set; }

    /// <summary>Optional Profile override. Leave empty to use the built-in Profile action.</summary>
    [Parameter]
    public EventCallback OnProfileOverride { get; set; }

    /// <summary>
    /// Deprecated. Overriding built-in actions can bypass default navigation and persistence behavior.
    /// Prefer the built-in route shell navigation instead.
    /// </summary>
    [Obsolete("Overriding the built-in Diagnostics action can bypass default shell behavior. Prefer the default implementation, or use OnDiagnosticsOverride if the override is intentional.")]
    [Parameter]
    public EventCallback OnDiagnostics { get; set; }

    /// <summary>Optional Diagnostics override. Leave empty to use the built-in Diagnostics action.</summary>
    [Parameter]
    public EventCallback OnDiagnosticsOverride { get; set; }

    /// <summary>
    /// Deprecated. Overriding built-in actions can bypass default navigation and persistence behavior.
    /// Prefer the built-in route shell navigation instead.
    /// </summary>
    [Obsolete("Overriding the built-in About action can bypass default shell behavior. Prefer the default implementation, or use OnAboutOverride if the override is intentional.")]
    [Parameter]
    public EventCallback OnAbout { get; set; }

    /// <summary>Optional About override. Leave empty to use the built-in About action.</summary>
    [Parameter]
    public EventCallback OnAboutOverride { get; set; }

    /// <summary>Optional right-aligned navbar content rendered through the shell slot pipeline.</summary>
    [Parameter]
    public RenderFragment? NavBarRightContent { get; set; }

    /// <summary>Optional right end navbar content rendered through the shell slot pipeline.</summary>
    [Parameter]
    public RenderFragment? NavBarRightEndContent { get; set; }

    /// <summary>
    /// Only the exact string "background" picks the background target. Every other value, including
    /// an empty string, opens the picker for the brand color.
    /// </summary>
    private void HandleOpenColorPicker(string mode) =>
        _colorPickerMode = mode == "background" ? ColorPickerTarget.Background : ColorPickerTarget.Brand;

    /// <summary>
    /// An override counts if either the new *Override callback or the obsolete one has a delegate.
    /// Setting only the old one still replaces the built-in action.
    /// </summary>
    private bool HasDiscoveryOverride => OnDiscoveryOverride.HasDelegate || OnDiscovery.HasDelegate;
    private bool HasSettingsOverride => OnSettingsOverride.HasDelegate || OnSettings.HasDelegate;
    private bool HasSyncOverride => OnSyncOverride.HasDelegate || OnSync.HasDelegate;
    private bool HasSyncLoginOverride => OnSyncLoginOverride.HasDelegate || OnSyncLogin.HasDelegate;
    private bool HasProfileOverride => OnProfileOverride.HasDelegate || OnProfile.HasDelegate;

    /// <summary>
    /// Hand-written render tree. Every sequence number is a fixed literal, and each branch has its
    /// own range. Blazor diffs by these numbers, so when inserting or moving a node, give it a new
    /// number rather than renumbering the rest. Reusing a number in another branch makes the diff
    /// treat different nodes as the same one, and it may reuse or patch the wrong element or
    /// component.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", _shellId);
        __builder.AddAttribute(2, "class", GetShellClass());
        __builder.AddAttribute(3, "style", GetShellStyle());
        __builder.AddAttribute(4, "title", Title);
        // Added after the shell's own attributes, so a matching key in AdditionalAttributes takes
        // the later value and overrides id, class, style or title.
        __builder.AddMultipleAttributes(5, AdditionalAttributes);
        // A valueless marker attribute that matches the scoped-CSS selector. The same marker is on
        // every element this method opens, and leaving it off stops the scoped styles from
        // applying.
        __builder.AddAttribute(6, "brinorex-blazor");
        if (ShowWindowModeSidebarHeader)
        {
            __builder.AddContent(7, RenderWindowModeSidebarHeader);
        }
        // The layout has three exclusive cases. When collapsed, show the rail only if
        // ShouldShowRail, otherwise nothing. When expanded in drawer mode, show at most an empty
        // placeholder aside. Otherwise show the full sidebar followed by the splitter. Only one
        // sidebar aside can be in the tree at a time.
        if (IsEffectiveCollapsed)
        {
            // When this is false, nothing takes the sidebar's place here. Navigation is then
            // reachable only through the drawer below.
            if (ShouldShowRail)
            {
                __builder.OpenElement(8, "aside");
                __builder.AddAttribute(9, "class", GetSidebarClass(false));
                __builder.AddAttribute(10, "style", GetSidebarStyle());
                __builder.AddAttribute(11, "brinorex-blazor");
                // Inset style puts the navbar somewhere else, so the sidebar never hosts it in
                // that style. The template gets true here because the navbar sits inside the
                // sidebar.
                if (ShowShellNavBar && !IsInsetStyle)
                {
                    __builder.OpenComponent<CascadingValue<SxAppShellContext>>(12);
                    __builder.AddComponentParameter(13, "Value", ShellContext);
                    __builder.AddComponentParameter(14, "ChildContent", (RenderFragment)delegate (RenderTreeBuilder __builder2)
                    {
                        __builder2.OpenElement(15, "div");
                        __builder2.AddAttribute(16, "class", "sx-sidebar-nav-container");
                        __builder2.AddAttribute(17, "brinorex-blazor");
                        if (NavBarTemplate != null)
                        {
                            // True because this template copy is placed in the sidebar column.
                            __builder2.AddContent(18, this.NavBarTemplate(true));
                        }
                        else
                        {
                            __builder2.AddContent(19, RenderDefaultNavBar(true));
                        }
                        __builder2.CloseElement();
                    });
                    __builder.CloseComponent();
                }
                __builder.OpenElement(20, "nav");
                __builder.AddAttribute(21, "class", "sx-sidebar-nav-content");
                __builder.AddAttribute(22, "brinorex-blazor");
                __builder.AddContent(23, RenderNavigationContent());
                __builder.CloseElement();
                // Keeps the whitespace text node that the markup had between the nav and the
                // bottom bar. Removing it can change inline spacing.
                __builder.AddMarkupContent(24, "\n                ");
                __builder.AddContent(25, RenderBottomBar(ShellContext));
                __builder.CloseElement();
            }
        }
        else
        {
            if (ShouldUseDrawerMode)
            {
                // The placeholder aside has no children. It only keeps the collapsed width in the
                // layout, through GetCollapsedSidebarStyle, so the main area does not jump while
                // the modal drawer covers it.
                if (ShouldShowRailPlaceholder)
                {
                    __builder.OpenElement(26, "aside");
                    __builder.AddAttribute(27, "class", GetSidebarClass(true));
                    __builder.AddAttribute(28, "style", GetCollapsedSidebarStyle());
                    __builder.AddAttribute(29, "brinorex-blazor");
                    __builder.CloseElement();
                }
            }
            else
            {
                __builder.OpenElement(30, "aside");
                __builder.AddAttribute(31, "class", GetSidebarClass(false));
                __builder.AddAttribute(32, "style", GetSidebarStyle());
                __builder.AddAttribute(33, "brinorex-blazor");
                if (ShowShellNavBar && !IsInsetStyle)
                {
                    __builder.OpenComponent<CascadingValue<SxAppShellContext>>(34);
                    __builder.AddComponentParameter(35, "Value", ShellContext);
                    __builder.AddComponentParameter(36, "ChildContent", (RenderFragment)delegate (RenderTreeBuilder __builder2)
                    {
                        __builder2.OpenElement(37, "div");
                        __builder2.AddAttribute(38, "class", "sx-sidebar-nav-container");
                        __builder2.AddAttribute(39, "brinorex-blazor");
                        if (NavBarTemplate != null)
                        {
                            __builder2.AddContent(40, this.NavBarTemplate(true));
                        }
                        else
                        {
                            __builder2.AddContent(41, RenderDefaultNavBar(true));
                        }
                        __builder2.CloseElement();
                    });
                    __builder.CloseComponent();
                }
                __builder.OpenElement(42, "nav");
                __builder.AddAttribute(43, "class", "sx-sidebar-nav-content");
                __builder.AddAttribute(44, "brinorex-blazor");
                __builder.AddContent(45, RenderNavigationContent());
                __builder.CloseElement();
                __builder.AddMarkupContent(46, "\n            ");
                __builder.AddContent(47, RenderBottomBar(ShellContext));
                __builder.CloseElement();
                // The splitter exists only with the expanded, in-flow sidebar. Drawer and
                // collapsed layouts have nothing to resize.
                __builder.AddMarkupContent(48, "<div class=\"sx-shell-splitter\" brinorex-blazor></div>");
            }
        }
        if (IsDrawerActuallyOpen)
        {
            __builder.OpenComponent<SxDrawer>(49);
            // Inside this branch IsDrawerActuallyOpen is always true, so the drawer is only ever
            // created open. It closes by leaving the tree on the next render, after
            // HandleDrawerOpenChanged has updated the shell state.
            __builder.AddComponentParameter(50, "IsOpen", IsDrawerActuallyOpen);
            __builder.AddComponentParameter(51, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, HandleDrawerOpenChanged));
            __builder.AddComponentParameter(52, "Position", DrawerPlacement.Left);
            __builder.AddComponentParameter(53, "Width", "var(--sx-shell-sidebar-width)");
            __builder.AddComponentParameter(54, "BodyPadding", "0");
            __builder.AddComponentParameter(55, "OverlayMode", GetDrawerOverlayMode());
            __builder.AddComponentParameter(56, "PositioningMode", SxDrawerPositioningMode.Absolute);
            __builder.AddComponentParameter(57, "Class", "sx-shell-drawer");
            __builder.AddAttribute(58, "ChildContent", (RenderFragment)delegate(RenderTreeBuilder __builder2)
            {
                __builder2.OpenComponent<CascadingValue<SxAppShellContext>>(59);
                // The drawer cascades DrawerShellContext, not ShellContext. Children inside the
                // drawer can then act differently from the same children in the sidebar or header.
                // The bottom bar below gets the same drawer context.
                __builder2.AddComponentParameter(60, "Value", DrawerShellContext);
                __builder2.AddComponentParameter(61, "ChildContent", (RenderFragment)delegate (RenderTreeBuilder __builder3)
                {
                    __builder3.OpenComponent<CascadingValue<bool>>(62);
                    // This named cascade makes navigation inside the drawer render in its expanded
                    // form, even though the shell itself is collapsed or in drawer mode. Consumers
                    // must ask for it by this exact name, so renaming it quietly breaks them.
                    __builder3.AddComponentParameter(63, "Name", "SxAppShell.ForceExpandedNavigation");
                    __builder3.AddComponentParameter(64, "Value", true);
                    __builder3.AddComponentParameter(65, "ChildContent", (RenderFragment)delegate (RenderTreeBuilder __builder4)
                    {
                        __builder4.OpenElement(66, "div");
                        __builder4.AddAttribute(67, "class", "sx-shell-drawer-body");
                        __builder4.AddAttribute(68, "brinorex-blazor");
                        if (ShowCollapseToggle)
                        {
                            __builder4.AddContent(69, RenderDrawerToolbar);
                        }
                        __builder4.OpenElement(70, "nav");
                        __builder4.AddAttribute(71, "class", "sx-sidebar-nav-content");
                        __builder4.AddAttribute(72, "brinorex-blazor");
                        __builder4.AddContent(73, RenderNavigationContent());
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(74, "\n                            ");
                        __builder4.AddContent(75, RenderBottomBar(DrawerShellContext));
                        __builder4.CloseElement();
                    });
                    __builder3.CloseComponent();
                });
                __builder2.CloseComponent();
            });
            // The key ties the drawer instance to this shell's id. If the id changes, Blazor
            // throws away the old drawer and builds a new one instead of patching it. Nested
            // shells each get their own key.
            __builder.SetKey("sx-shell-drawer-" + _shellId);
            __builder.CloseComponent();
        }
        __builder.OpenElement(76, "div");
        __builder.AddAttribute(77, "class", GetMainClass());
        __builder.AddAttribute(78, "brinorex-blazor");
        if (ShowShellNavBar && ShouldShowContentNavBar)
        {
            __builder.OpenElement(79, "header");
            __builder.AddAttribute(80, "class", "sx-shell-header");
            __builder.AddAttribute(81, "brinorex-blazor");
            __builder.OpenComponent<CascadingValue<SxAppShellContext>>(82);
            __builder.AddComponentParameter(83, "Value", ShellContext);
            __builder.AddComponentParameter(84, "ChildContent", (RenderFragment)delegate (RenderTreeBuilder __builder2)
            {
                if (NavBarTemplate != null)
                {
                    // The argument is false because this copy of the navbar is in the content
                    // header, not the sidebar.
                    __builder2.AddContent(85, this.NavBarTemplate(false));
                }
                else
                {
                    __builder2.AddContent(86, RenderDefaultNavBar(false));
                }
            });
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        __builder.OpenElement(87, "div");
        __builder.AddAttribute(88, "class", GetShellBodyClass());
        __builder.AddAttribute(89, "brinorex-blazor");
        // The docked and non-docked bodies are separate fragments under different sequence
        // numbers. Switching the dock mode rebuilds the main body instead of patching it.
        if (IsAssistantCompanionDocked)
        {
            __builder.AddContent(90, RenderAssistantDockedLayout(GetAssistantDockPlacement()));
        }
        else
        {
            __builder.AddContent(91, RenderShellBodyMain());
        }
        __builder.CloseElement();
        // The assistant drawer is in the tree only while IsAssistantCompanionDrawer is true. Like
        // the shell drawer, it is always created open and closes through
        // HandleAssistantDrawerOpenChanged.
        if (IsAssistantCompanionDrawer)
        {
            __builder.OpenComponent<SxDrawer>(92);
            __builder.AddComponentParameter(93, "IsOpen", IsAssistantCompanionDrawer);
            __builder.AddComponentParameter(94, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, HandleAssistantDrawerOpenChanged));
            __builder.AddComponentParameter(95, "Position", DrawerPlacement.Right);
            __builder.AddComponentParameter(96, "Width", GetAssistantDrawerWidth());
            __builder.AddComponentParameter(97, "BodyPadding", "0");
            __builder.AddComponentParameter(98, "OverlayMode", SxDrawerOverlayMode.Transparent);
            __builder.AddComponentParameter(99, "PositioningMode", SxDrawerPositioningMode.Absolute);
            __builder.AddComponentParameter(100, "Class", "sx-shell-assistant-drawer");
            __builder.AddAttribute(101, "ChildContent", (RenderFragment)delegate(RenderTreeBuilder __builder2)
            {
                // With no assistant controller the placement falls back to the enum's default
                // value, so the companion still renders rather than throwing.
                SxAssistantDockPlacement dockPlacement = _assistant?.DockPlacement ?? default;
                __builder2.AddContent(102, RenderAssistantCompanion("drawer", dockPlacement));
            });
            __builder.CloseComponent();
        }
        __builder.CloseElement();
        // The task overview is added only while open. Its task list is rebuilt from
        // BuildTaskOverviewTasks on every render where it shows.
        if (_isTaskOverviewOpen)
        {
            __builder.OpenComponent<BrinoRex.Blazor.Components.App.SxTaskOverview>(103);
            __builder.AddComponentParameter(104, "Tasks", BuildTaskOverviewTasks());
            __builder.AddComponentParameter(105, "OnClose", EventCallback.Factory.Create(this, CloseTaskOverviewAsync));
            __builder.AddComponentParameter(106, "OnActivateTask", EventCallback.Factory.Create<string>(this, ActivateTaskFromOverviewAsync));
            __builder.AddComponentParameter(107, "OnPopToEntry", EventCallback.Factory.Create<BrinoRex.Blazor.Components.App.SxTaskOverviewEntrySelection>(this, PopTaskOverviewEntryAsync));
            __builder.CloseComponent();
        }
        // The bar needs both the opt-in flag and a registered audit service. Setting only the flag
        // shows nothing.
        if (ShowDiagnosticsOperationMessageBar && HasDiagnosticsOperationAuditService)
        {
            __builder.OpenComponent<SxDiagnosticsOperationMessageBar>(108);
            __builder.CloseComponent();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(109, "\n\n");

        // The color picker sits after the root div closes, so it is a sibling of the shell, not a
        // child. It is always in the tree, and only IsOpen changes with _colorPickerMode. Closing
        // it sets the mode back to null, which is the only "closed" state.
        __builder.OpenComponent<SxColorPickerDrawer>(110);
        __builder.AddComponentParameter(111, "IsOpen", _colorPickerMode is not null);
        __builder.AddComponentParameter(112, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, v => { if (!v) _colorPickerMode = null; }));
        __builder.AddComponentParameter(113, "L", L);
        __builder.AddComponentParameter(114, "Theme", Theme);
        __builder.AddComponentParameter(115, "OverlayMode", SxDrawerOverlayMode.Hidden);
        // Any mode other than Background, including null while closed, is passed as "brand".
        __builder.AddComponentParameter(116, "Mode", _colorPickerMode == ColorPickerTarget.Background ? "background" : "brand");
        __builder.CloseComponent();
    }
}

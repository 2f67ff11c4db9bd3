/*
 * Hosts a main content layer, the open global pages and an optional assistant dock inside a device
 * emulation wrapper, and keeps IGlobalPageService and the browser URL in step in both directions.
 * URL changes are parsed into a background route plus the globalPage and globalPageRoute query
 * values and pushed into the service. Service changes first re-render, then rewrite the URL from
 * the active page. _suppressLocationSync stops the host's own navigation from being read back, and
 * _returnRoutes remembers, per page, which background URL to restore when that page is left.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Services;
using BrinoRex.Blazor.Components.App;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Renders the always-mounted main content layer + zero or more
/// global page layers + a single optionally-mounted assistant dock.
/// Only the active layer is visible; the main content layer keeps its component
/// state (so list search text, scroll positions, drill-down pages survive a switch).
/// </summary>
public class SxGlobalPageHost : ComponentBase, IDisposable
{
    /// <summary>
    /// Query key whose value names the active global page, e.g. "?globalPage=reports".
    /// </summary>
    private const string GlobalPageQueryKey = "globalPage";
    /// <summary>
    /// Query key holding the route inside the global page. It is also the default route key handed
    /// to each page's shell when the definition sets none.
    /// </summary>
    private const string GlobalPageRouteQueryKey = "globalPageRoute";
    /// <summary>
    /// Set just before this host calls NavigateTo, so the LocationChanged that follows only
    /// re-renders instead of parsing the URL back into the service. The handler clears it.
    /// </summary>
    private bool _suppressLocationSync;
    /// <summary>
    /// Resolved once at initialization. The dock is rendered only when an ISxAssistantController is
    /// registered.
    /// </summary>
    private bool _hasAssistant;

    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public EventCallback OnDiscovery { get; set; }
    [Parameter] public string? ShellStyle { get; set; }

    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private IGlobalPageService GlobalPages { get; set; } = default!;

    /// <summary>
    /// Per global page id, the background (non-global) route to return to when that page stops
    /// being active. Keys compare case-insensitively, like the page id checks elsewhere.
    /// </summary>
    private readonly Dictionary<string, string> _returnRoutes = new(StringComparer.OrdinalIgnoreCase);

    protected override void OnInitialized()
    {
        // All three subscriptions are removed in Dispose.
        GlobalPages.Changed += HandleChanged;
        GlobalPages.CloseWindowRequested += HandleCloseWindowRequested;
        NavigationManager.LocationChanged += HandleLocationChanged;
        _hasAssistant = Services.GetService(typeof(ISxAssistantController)) is not null;
        // Solo mode is read before syncing, because the first render already depends on IsSoloMode
        // to decide whether the main layer exists.
        UpdateSoloMode();
        SyncServiceFromBrowser();
    }

    private void UpdateSoloMode()
    {
        try
        {
            var uri = new Uri(NavigationManager.Uri);
            // This is a plain case-insensitive substring test on the raw query, not a parsed key
            // lookup. For example, "?solo=1&tab=2" sets solo mode.
            GlobalPages.IsSoloMode = uri.Query.Contains("solo=1", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any failure while reading the URI falls back to the non-solo layout.
            GlobalPages.IsSoloMode = false;
        }
    }

    private void HandleCloseWindowRequested()
    {
        // The event may be raised off the renderer's context, so the work is marshalled through
        // InvokeAsync without awaiting. If no ISxWindowService is registered, the request does
        // nothing.
        _ = InvokeAsync(async () =>
        {
            var windowService = Services.GetService(typeof(ISxWindowService)) as ISxWindowService;
            if (windowService is not null)
            {
                await windowService.CloseActiveWindowAsync();
            }
        });
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // Only the first render re-reads the URL. Later renders are driven by the service and
        // location events.
        if (!firstRender)
        {
            return;
        }

        SyncServiceFromBrowser();
    }

    /// <summary>
    /// Sequence numbers are fixed literals, and each layer is keyed by its page id, so Blazor keeps
    /// each page's component instance when pages are added, removed or reordered.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<SxDeviceEmulationHost>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(2, "div");
            __builder2.AddAttribute(3, "class", "sx-global-page-host");
            __builder2.AddAttribute(4, "brinorex-blazor");
            // In solo mode the main layer is not rendered at all, leaving only global pages and
            // the dock.
            if (!GlobalPages.IsSoloMode)
            {
                __builder2.OpenElement(5, "div");
                __builder2.AddAttribute(6, "class", GetPageClass("main"));
                __builder2.AddAttribute(7, "brinorex-blazor");
                __builder2.SetKey((object?)"main");
                __builder2.AddContent(8, ChildContent);
                __builder2.CloseElement();
            }
            // "main" is skipped because the main layer is emitted separately above. Pages with no
            // registered definition render nothing.
            foreach (var page in GlobalPages.Pages.Where(p => p.Id != "main"))
            {
                GlobalPageDefinition? def = GlobalPages.GetDefinition(page.Id);
                if (def is not null)
                {
                    // The active page with dialog presentation is drawn as an overlay surface. A
                    // dialog page that is not active still gets an ordinary layer, which
                    // GetPageClass marks hidden.
                    if (IsActiveFloatingGlobalPage(page))
                    {
                        __builder2.AddContent(9, RenderGlobalPageSurface(page, def));
                    }
                    else
                    {
                        __builder2.OpenElement(10, "div");
                        __builder2.AddAttribute(11, "class", GetPageClass(page.Id));
                        __builder2.AddAttribute(12, "data-sx-task-preview-source", GetGlobalPageTaskPreviewKey(page.Id));
                        __builder2.AddAttribute(13, "brinorex-blazor");
                        __builder2.SetKey((object?)page.Id);
                        __builder2.AddContent(14, RenderGlobalPageShell(page, def));
                        __builder2.CloseElement();
                    }
                }
            }
            // The dock comes after every layer, so it sits last in the host element.
            if (_hasAssistant)
            {
                __builder2.OpenComponent<BrinoRex.Blazor.Components.App.SxAssistantDock>(15);
                __builder2.CloseComponent();
            }
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Service events can arrive from any thread, so the update is queued onto the renderer via
    /// InvokeAsync.
    /// </summary>
    private void HandleChanged() => _ = InvokeAsync(ApplyServiceChangeAsync);

    /// <summary>
    /// Renders the new service state, yields so that render can run, then writes the URL from the
    /// service and renders again to pick up any state the navigation changed.
    /// </summary>
    private async Task ApplyServiceChangeAsync()
    {
        StateHasChanged();
        await Task.Yield();
        SyncBrowserFromService();
        StateHasChanged();
    }

    private void HandleLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // This event was caused by NavigateToGlobalRoute, and the service already matches the URL,
        // so only the flag is reset and a render is queued.
        if (_suppressLocationSync)
        {
            _suppressLocationSync = false;
            _ = InvokeAsync(StateHasChanged);
            return;
        }

        UpdateSoloMode();
        SyncServiceFromBrowser();
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The main layer also counts as active while the active global page is a dialog, so it stays
    /// visible behind the overlay. For example, with active page "reports" as a Dialog, both "main"
    /// and the reports surface show.
    /// </summary>
    private string GetPageClass(string pageId)
        => pageId == GlobalPages.ActivePageId || (pageId == "main" && IsActiveGlobalPageFloating())
            ? "sx-global-page-layer sx-global-page-layer--active"
            : "sx-global-page-layer sx-global-page-layer--hidden";

    /// <summary>
    /// True when some open page matches the active id (case-insensitive) and uses dialog
    /// presentation.
    /// </summary>
    private bool IsActiveGlobalPageFloating()
        => GlobalPages.Pages.Any(page =>
            string.Equals(page.Id, GlobalPages.ActivePageId, StringComparison.OrdinalIgnoreCase)
            && page.Presentation == GlobalPagePresentation.Dialog);

    private static bool IsFloatingGlobalPage(GlobalPageInfo page)
        => page.Presentation == GlobalPagePresentation.Dialog;

    private bool IsActiveFloatingGlobalPage(GlobalPageInfo page)
        => string.Equals(page.Id, GlobalPages.ActivePageId, StringComparison.OrdinalIgnoreCase)
           && IsFloatingGlobalPage(page);

    /// <summary>
    /// Builds the page's app shell inside a theme scope seeded from the definition. With
    /// insideSurface true, the home, close, float, back and global-menu controls are turned off and
    /// the surface's expand/close buttons go into the nav bar's right end instead.
    /// </summary>
    private RenderFragment RenderGlobalPageShell(GlobalPageInfo page, GlobalPageDefinition def, bool insideSurface = false) => builder =>
    {
        builder.OpenComponent<SxThemeScope>(16);
        builder.AddComponentParameter(17, "BackgroundSeedHex", def.BackgroundSeedHex);
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(builder2 =>
        {
            builder2.OpenComponent<SxAppShell>(19);
            builder2.AddComponentParameter(20, "Navigation", def.Navigation);
            builder2.AddComponentParameter(21, "Class", "sx-global-page-shell");
            builder2.AddComponentParameter(22, "Title", GetGlobalPageSurfaceTitle(page, def));
            // When the host has no OnDiscovery handler, the override is a callback with no
            // delegate.
            builder2.AddComponentParameter(23, "OnDiscoveryOverride", EventCallback.Factory.Create(this, GetGlobalPageDiscoveryCallback()));
            // Either direct content or routing assemblies are supplied, never both. A definition
            // with RouteContent gets content and null assemblies; one without gets its assemblies
            // and no content.
            builder2.AddComponentParameter(24, "Content", GetGlobalPageDirectContent(def));
            builder2.AddComponentParameter(25, "RouteAppAssembly", GetGlobalPageRouteAppAssembly(def));
            builder2.AddComponentParameter(26, "RouteAdditionalAssemblies", GetGlobalPageRouteAdditionalAssemblies(def));
            builder2.AddComponentParameter(27, "Style", ShellStyle);
            builder2.AddComponentParameter(28, "SyncBrowserUrl", true);
            // Pins globalPage=<id> in every URL the shell writes, so its own route updates keep
            // the page selected.
            builder2.AddComponentParameter(29, "BrowserUrlFixedQuery", GetBrowserUrlFixedQuery(page.Id));
            builder2.AddComponentParameter(30, "BrowserUrlIgnoredQueryKeys", def.BrowserUrlIgnoredQueryKeys);
            builder2.AddComponentParameter(31, "BrowserUrlRouteQueryKey", def.BrowserUrlRouteQueryKey ?? GlobalPageRouteQueryKey);
            builder2.AddComponentParameter(32, "SizingMode", SxAppShellSizingMode.Container);
            builder2.AddComponentParameter(33, "InitialRoute", def.InitialRoute);
            builder2.AddComponentParameter(34, "PersistState", true);
            // Each page persists under its own key, e.g. "global-reports" for page "reports".
            builder2.AddComponentParameter(35, "PersistenceKey", "global-" + page.Id);
            builder2.AddComponentParameter(36, "SidebarStyle", SxAppShellSidebarStyle.Inset);
            builder2.AddComponentParameter(37, "ShowShellNavBar", true);
            builder2.AddComponentParameter(38, "NavBarAppearance", SxNavBar.NavBarAppearance.Transparent);
            // A definition with no navigation starts collapsed with the rail hidden; otherwise the
            // rail mode is Auto.
            builder2.AddComponentParameter(39, "Collapsed", def.Navigation is null);
            builder2.AddComponentParameter(40, "CollapsedRailMode", def.Navigation is null ? SxAppShellCollapsedRailMode.Hidden : SxAppShellCollapsedRailMode.Auto);
            builder2.AddComponentParameter(41, "ShowNavBarAssistantTrigger", def.ShowAssistantTrigger);
            builder2.AddComponentParameter(42, "ShowHomeButtonOnGlobalPage", !insideSurface && def.ShowHomeButton);
            builder2.AddComponentParameter(43, "ShowCloseButtonOnGlobalPage", !insideSurface && def.ShowCloseButton);
            builder2.AddComponentParameter(44, "ShowFloatButtonOnGlobalPage", !insideSurface);
            builder2.AddComponentParameter(45, "ShowNavBarBackButton", !insideSurface);
            builder2.AddComponentParameter(46, "ShowNavBarGlobalMenu", !insideSurface);
            builder2.AddComponentParameter(47, "NavBarRightEndContent", insideSurface ? RenderGlobalPageSurfaceActions(page, def) : null);
            builder2.AddComponentParameter(48, "EnableSafeArea", true);
            builder2.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// The bool argument passed in by the shell is ignored. The content always renders RouteContent
    /// for the definition's current InitialRoute.
    /// </summary>
    private static RenderFragment<bool>? GetGlobalPageDirectContent(GlobalPageDefinition def)
        => def.RouteContent is null
            ? null
            : _ => builder => builder.AddContent(0, def.RouteContent(def.InitialRoute));

    private static System.Reflection.Assembly? GetGlobalPageRouteAppAssembly(GlobalPageDefinition def)
        => def.RouteContent is null ? def.RouteAppAssembly : null;

    private static IEnumerable<System.Reflection.Assembly>? GetGlobalPageRouteAdditionalAssemblies(GlobalPageDefinition def)
        => def.RouteContent is null ? def.RouteAdditionalAssemblies : null;

    private RenderFragment RenderGlobalPageSurface(GlobalPageInfo page, GlobalPageDefinition def) => builder =>
    {
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "sx-global-page-surface-overlay");
        // A click on the overlay backdrop may close the page.
        // HandleGlobalPageSurfaceBackdropClickAsync decides.
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleGlobalPageSurfaceBackdropClickAsync(page)));
        builder.AddAttribute(52, "brinorex-blazor");
        builder.SetKey("surface-" + page.Id);

        builder.OpenElement(53, "section");
        builder.AddAttribute(54, "class", "sx-global-page-surface-dialog");
        builder.AddAttribute(55, "style", GetGlobalPageSurfaceStyle(page));
        builder.AddAttribute(56, "role", "dialog");
        builder.AddAttribute(57, "aria-label", GetGlobalPageSurfaceTitle(page, def));
        builder.AddAttribute(58, "data-sx-task-preview-source", GetGlobalPageTaskPreviewKey(page.Id));
        // Stops clicks inside the dialog from bubbling to the overlay's onclick, which would
        // otherwise close the surface.
        builder.AddEventStopPropagationAttribute(59, "onclick", true);
        builder.AddAttribute(60, "brinorex-blazor");

        builder.AddContent(61, RenderGlobalPageShell(page, def, insideSurface: true));

        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Its sequence numbers restart at 0 because this is a separate fragment with its own frame
    /// range.
    /// </summary>
    private RenderFragment RenderGlobalPageSurfaceActions(GlobalPageInfo page, GlobalPageDefinition def) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-global-page-surface-actions");

        builder.OpenComponent<SxButton>(2);
        builder.AddAttribute(3, "Appearance", ButtonAppearance.Stealth);
        builder.AddAttribute(4, "Size", ControlSize.Small);
        builder.AddAttribute(5, "IconStart", "window-maximize");
        builder.AddAttribute(6, "AriaLabel", "Expand global page to page");
        builder.AddAttribute(7, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ExpandGlobalPage(page.Id)));
        builder.CloseComponent();
        // The close button appears only when the definition allows closing. The expand button is
        // always shown.
        if (def.ShowCloseButton)
        {
            builder.OpenComponent<SxButton>(8);
            builder.AddAttribute(9, "Appearance", ButtonAppearance.Stealth);
            builder.AddAttribute(10, "Size", ControlSize.Small);
            builder.AddAttribute(11, "IconStart", "xmark");
            builder.AddAttribute(12, "AriaLabel", "Close global page surface");
            builder.AddAttribute(13, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => CloseGlobalPageSurfaceAsync(page.Id)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    };

    private Task HandleGlobalPageSurfaceBackdropClickAsync(GlobalPageInfo page)
    {
        // Only an explicit CloseOnBackdrop of false keeps the surface open. Null options or a null
        // flag close it.
        return page.SurfaceOptions?.CloseOnBackdrop == false
            ? Task.CompletedTask
            : CloseGlobalPageSurfaceAsync(page.Id);
    }

    /// <summary>
    /// When the host has no OnDiscovery handler, this returns default, so the shell receives a
    /// callback with no delegate.
    /// </summary>
    private EventCallback GetGlobalPageDiscoveryCallback()
        => OnDiscovery.HasDelegate
            ? EventCallback.Factory.Create(this, HandleGlobalPageDiscoveryAsync)
            : default;

    /// <summary>
    /// Discovery always runs from the main layer. If the service refuses the switch and the active
    /// page is still not "main", discovery is not raised. The second check lets it go ahead when
    /// the switch returned false but main is active anyway.
    /// </summary>
    private async Task HandleGlobalPageDiscoveryAsync()
    {
        if (!string.Equals(GlobalPages.ActivePageId, "main", StringComparison.OrdinalIgnoreCase))
        {
            if (!await GlobalPages.RequestSwitchToAsync("main")
                && !string.Equals(GlobalPages.ActivePageId, "main", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        await OnDiscovery.InvokeAsync();
    }

    private void ExpandGlobalPage(string pageId)
    {
        GlobalPages.Expand(pageId);
    }

    private async Task CloseGlobalPageSurfaceAsync(string pageId)
    {
        await GlobalPages.RequestCloseAsync(pageId);
    }

    /// <summary>
    /// The first non-null value wins: the surface option title, then the page title, then the
    /// definition title, then the raw id. For example, with no titles set, page "reports" is titled
    /// "reports".
    /// </summary>
    private static string GetGlobalPageSurfaceTitle(GlobalPageInfo page, GlobalPageDefinition def)
        => page.SurfaceOptions?.Title ?? page.Title ?? def.Title ?? page.Id;

    /// <summary>
    /// Uses the same precedence as the title, but yields null when none of the three icon names is
    /// set.
    /// </summary>
    private static string? GetGlobalPageSurfaceIconName(GlobalPageInfo page, GlobalPageDefinition def)
        => page.SurfaceOptions?.IconName ?? page.IconName ?? def.IconName;

    /// <summary>
    /// The layer div and the dialog section share this attribute value, e.g. "global-page:reports",
    /// so either form of the page maps to the same task preview source.
    /// </summary>
    private static string GetGlobalPageTaskPreviewKey(string pageId)
        => "global-page:" + pageId;

    /// <summary>
    /// With Width "640px" and MaxHeight "80vh", this yields "--sx-global-page-surface-width: 640px;
    /// --sx-global-page-surface-max-height: 80vh;". Unset sizes are dropped, and with none set the
    /// style is empty.
    /// </summary>
    private static string GetGlobalPageSurfaceStyle(GlobalPageInfo page)
    {
        var options = page.SurfaceOptions;
        return CombineInlineStyle(
            ToCssVariable("--sx-global-page-surface-width", options?.Width),
            ToCssVariable("--sx-global-page-surface-height", options?.Height),
            ToCssVariable("--sx-global-page-surface-max-width", options?.MaxWidth),
            ToCssVariable("--sx-global-page-surface-max-height", options?.MaxHeight));
    }

    private static string? ToCssVariable(string name, string? value)
        => string.IsNullOrWhiteSpace(value) ? null : name + ": " + value;

    /// <summary>
    /// Blank entries are skipped. The rest are trimmed, given a trailing ';' if they lack one, and
    /// joined with single spaces.
    /// </summary>
    private static string CombineInlineStyle(params string?[] styles)
    {
        var parts = styles
            .Where(style => !string.IsNullOrWhiteSpace(style))
            .Select(style => style!.Trim())
            .Select(style => style.EndsWith(';') ? style : style + ";")
            .ToArray();

        return parts.Length == 0 ? string.Empty : string.Join(' ', parts);
    }

    /// <summary>
    /// A new case-insensitive dictionary is built on every call.
    /// </summary>
    private IReadOnlyDictionary<string, string?> GetBrowserUrlFixedQuery(string pageId)
        => new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            [GlobalPageQueryKey] = pageId,
        };

    /// <summary>
    /// Reads the URL into the service. For
    /// "/orders?globalPage=reports&amp;globalPageRoute=%2Fsummary", the background is "/orders",
    /// the page is "reports" and the route is "/summary". The route becomes the definition's
    /// InitialRoute, "/orders" is remembered as the return route, and the page is opened if not yet
    /// open, otherwise switched to.
    /// </summary>
    private void SyncServiceFromBrowser()
    {
        var (backgroundRoute, pageId, pageRoute) = ParseGlobalRoute(NavigationManager.Uri);
        if (string.IsNullOrWhiteSpace(pageId))
        {
            // The URL names no page but a global page is active. Its current background is
            // remembered before returning to main.
            if (!string.Equals(GlobalPages.ActivePageId, "main", StringComparison.OrdinalIgnoreCase))
            {
                _returnRoutes[GlobalPages.ActivePageId] = backgroundRoute;
                GlobalPages.SwitchTo("main");
            }
            return;
        }

        GlobalPageDefinition? definition = GlobalPages.GetDefinition(pageId);
        if (definition is null)
        {
            // An unknown page id is ignored, and the service and URL are left as they are.
            return;
        }

        var normalizedBackgroundRoute = backgroundRoute;
        var normalizedPageRoute = pageRoute;
        // Query keys the page declares as ignored are carried from the background part into the
        // page's own route.
        if (definition.BrowserUrlIgnoredQueryKeys is { Count: > 0 })
        {
            (normalizedBackgroundRoute, normalizedPageRoute) = MoveIgnoredBackgroundQueryToPageRoute(
                normalizedBackgroundRoute,
                normalizedPageRoute,
                definition.InitialRoute,
                definition.BrowserUrlIgnoredQueryKeys);
        }

        // If the URL carries no page route and its background path equals the page's initial route
        // path, the whole background is treated as the page route. For example,
        // "/reports?globalPage=reports" with InitialRoute "/reports" gives page route "/reports"
        // and background "/".
        if (string.IsNullOrWhiteSpace(normalizedPageRoute) && IsLegacyGlobalPageRoute(backgroundRoute, definition.InitialRoute))
        {
            normalizedPageRoute = backgroundRoute;
            normalizedBackgroundRoute = "/";
        }

        if (!string.IsNullOrWhiteSpace(normalizedPageRoute))
        {
            // This writes into the shared definition object, so the new route is what later
            // renders and SyncBrowserFromService see.
            definition.InitialRoute = normalizedPageRoute;
        }

        _returnRoutes[pageId] = normalizedBackgroundRoute;

        // The page is not open yet. Opening it goes through the service, which raises Changed and
        // so leads back into SyncBrowserFromService.
        if (GlobalPages.Pages.All(page => !string.Equals(page.Id, pageId, StringComparison.OrdinalIgnoreCase)))
        {
            GlobalPages.Open(new GlobalPageOpenRequest(pageId, definition.Title, definition.IconName, definition.InitialRoute));
            return;
        }

        if (!string.Equals(GlobalPages.ActivePageId, pageId, StringComparison.OrdinalIgnoreCase))
        {
            GlobalPages.SwitchTo(pageId);
        }
    }

    /// <summary>
    /// Writes the service state into the URL. This is the mirror of SyncServiceFromBrowser.
    /// </summary>
    private void SyncBrowserFromService()
    {
        var (backgroundRoute, pageId, pageRoute) = ParseGlobalRoute(NavigationManager.Uri);

        // With main active, any leftover page keys are stripped. The URL goes back to the
        // background saved for that page, or, if none was saved, to the current background without
        // the page keys.
        if (string.Equals(GlobalPages.ActivePageId, "main", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(pageId))
            {
                var returnRoute = _returnRoutes.TryGetValue(pageId, out var savedBackgroundRoute)
                    ? savedBackgroundRoute
                    : backgroundRoute;
                NavigateToGlobalRoute(returnRoute, pageId: null, pageRoute: null);
            }
            return;
        }

        GlobalPageDefinition? definition = GlobalPages.GetDefinition(GlobalPages.ActivePageId);
        if (definition is null)
        {
            return;
        }

        // The URL has no page yet, so the current URL becomes the active page's return route,
        // replacing any earlier one.
        if (string.IsNullOrWhiteSpace(pageId))
        {
            _returnRoutes[GlobalPages.ActivePageId] = backgroundRoute;
        }

        var effectiveBackgroundRoute = _returnRoutes.TryGetValue(GlobalPages.ActivePageId, out var activeBackgroundRoute)
            ? activeBackgroundRoute
            : backgroundRoute;
        // A blank InitialRoute is written as "/", which matches how ComposeGlobalRoute fills a
        // missing route.
        var effectivePageRoute = string.IsNullOrWhiteSpace(definition.InitialRoute) ? "/" : definition.InitialRoute;
        // Navigates only when the page id, background or page route differs from what the URL
        // shows. All comparisons are case-insensitive.
        if (!string.Equals(pageId, GlobalPages.ActivePageId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(backgroundRoute, effectiveBackgroundRoute, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(pageRoute, effectivePageRoute, StringComparison.OrdinalIgnoreCase))
        {
            NavigateToGlobalRoute(effectiveBackgroundRoute, GlobalPages.ActivePageId, effectivePageRoute);
        }
    }

    private void NavigateToGlobalRoute(string? backgroundRoute, string? pageId, string? pageRoute)
    {
        var nextUrl = ComposeGlobalRoute(backgroundRoute, pageId, pageRoute);
        // The early exit comes before the flag is set. A navigation that never happens would
        // otherwise leave _suppressLocationSync set, and the next real location change would be
        // swallowed.
        if (string.Equals(new Uri(NavigationManager.Uri).PathAndQuery, nextUrl, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _suppressLocationSync = true;
        NavigationManager.NavigateTo(nextUrl, forceLoad: false);
    }

    private static (string BackgroundRoute, string? PageId, string? PageRoute) ParseGlobalRoute(string absoluteUri)
    {
        var uri = new Uri(absoluteUri);
        var relative = string.IsNullOrEmpty(uri.PathAndQuery) ? "/" : uri.PathAndQuery;
        var queryStart = relative.IndexOf('?');
        var path = queryStart >= 0 ? relative[..queryStart] : relative;
        var query = queryStart >= 0 ? relative[(queryStart + 1)..] : string.Empty;
        var values = ParseQueryValues(query);

        string? pageId = values.TryGetValue(GlobalPageQueryKey, out var globalPage) ? globalPage : null;
        string? pageRoute = values.TryGetValue(GlobalPageRouteQueryKey, out var globalPageRoute) ? globalPageRoute : null;

        var backgroundValues = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in values)
        {
            if (!string.Equals(pair.Key, GlobalPageQueryKey, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(pair.Key, GlobalPageRouteQueryKey, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(pair.Value))
            {
                backgroundValues[pair.Key] = pair.Value;
            }
        }

        // The background query is rebuilt and re-escaped by ComposePathAndQuery, so its order and
        // encoding may differ from the original URL.
        var backgroundUrl = backgroundValues.Count == 0 ? path : ComposePathAndQuery(path, backgroundValues);
        return (string.IsNullOrWhiteSpace(backgroundUrl) ? "/" : backgroundUrl, pageId, string.IsNullOrWhiteSpace(pageRoute) ? null : pageRoute);
    }

    /// <summary>
    /// For ("/orders", "reports", null) this produces
    /// "/orders?globalPage=reports&amp;globalPageRoute=%2F". With a blank pageId, both page keys
    /// are removed from the background's own query.
    /// </summary>
    private static string ComposeGlobalRoute(string? backgroundRoute, string? pageId, string? pageRoute)
    {
        var relative = string.IsNullOrWhiteSpace(backgroundRoute) ? "/" : backgroundRoute;
        var queryStart = relative.IndexOf('?');
        var path = queryStart >= 0 ? relative[..queryStart] : relative;
        var query = queryStart >= 0 ? relative[(queryStart + 1)..] : string.Empty;
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // ParseQueryValues returns a case-insensitive dictionary, so the Remove calls below match
        // the keys in any casing.
        values = ParseQueryValues(query);

        if (string.IsNullOrWhiteSpace(pageId))
        {
            values.Remove(GlobalPageQueryKey);
            values.Remove(GlobalPageRouteQueryKey);
        }
        else
        {
            values[GlobalPageQueryKey] = pageId;
            values[GlobalPageRouteQueryKey] = string.IsNullOrWhiteSpace(pageRoute) ? "/" : pageRoute;
        }

        // ComposePathAndQuery drops empty values, so a query holding only empty values also
        // reduces to the bare path.
        return values.Count == 0 ? path : ComposePathAndQuery(path, values);
    }

    /// <summary>
    /// Compares only the paths, case-insensitively, with blanks read as "/". For example,
    /// "/reports?tab=1" against "/Reports" is true.
    /// </summary>
    private static bool IsLegacyGlobalPageRoute(string? backgroundRoute, string? initialRoute)
    {
        var background = string.IsNullOrWhiteSpace(backgroundRoute) ? "/" : backgroundRoute;
        var pageRoute = string.IsNullOrWhiteSpace(initialRoute) ? "/" : initialRoute;
        var backgroundPath = background.Split('?', 2)[0];
        var pagePath = pageRoute.Split('?', 2)[0];

        return string.Equals(backgroundPath, pagePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With background "/orders?filter=x&amp;tab=2", no page route, fallback "/reports" and ignored
    /// key "tab", this returns ("/orders?filter=x", "/reports?tab=2"). If no key moves, the inputs
    /// come back unchanged and the fallback is not applied.
    /// </summary>
    private static (string BackgroundRoute, string? PageRoute) MoveIgnoredBackgroundQueryToPageRoute(
        string? backgroundRoute,
        string? pageRoute,
        string? fallbackPageRoute,
        IReadOnlyCollection<string> ignoredQueryKeys)
    {
        var (backgroundPath, backgroundValues) = SplitRouteAndQuery(backgroundRoute);
        var (pagePath, pageValues) = SplitRouteAndQuery(string.IsNullOrWhiteSpace(pageRoute)
            ? string.IsNullOrWhiteSpace(fallbackPageRoute) ? "/" : fallbackPageRoute
            : pageRoute);

        var moved = false;
        foreach (var key in ignoredQueryKeys)
        {
            if (backgroundValues.TryGetValue(key, out var value)
                && !string.IsNullOrWhiteSpace(value))
            {
                pageValues[key] = value;
                backgroundValues.Remove(key);
                moved = true;
            }
        }

        return moved
            ? (ComposePathAndQuery(backgroundPath, backgroundValues), ComposePathAndQuery(pagePath, pageValues))
            : (backgroundRoute!, pageRoute);
    }

    /// <summary>
    /// Splits a route at its first '?' into a path, with blank read as "/", and its parsed query
    /// values.
    /// </summary>
    private static (string Path, Dictionary<string, string?> Values) SplitRouteAndQuery(string? route)
    {
        var relative = string.IsNullOrWhiteSpace(route) ? "/" : route;
        var queryStart = relative.IndexOf('?');
        var path = queryStart >= 0 ? relative[..queryStart] : relative;
        var query = queryStart >= 0 ? relative[(queryStart + 1)..] : string.Empty;
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        values = ParseQueryValues(query);

        return (string.IsNullOrWhiteSpace(path) ? "/" : path, values);
    }

    /// <summary>
    /// Pairs with a blank key or value are dropped, and both parts are percent-escaped. For
    /// example, path "/a" with {q: "a b"} gives "/a?q=a%20b". With no pairs left, the path alone is
    /// returned.
    /// </summary>
    private static string ComposePathAndQuery(string? path, IReadOnlyDictionary<string, string?> values)
    {
        var normalizedPath = string.IsNullOrWhiteSpace(path) ? "/" : path;
        var query = string.Join("&", values
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value!)}"));
        return string.IsNullOrEmpty(query) ? normalizedPath : normalizedPath + "?" + query;
    }

    /// <summary>
    /// Parses a query string into a dictionary, preserving keys even when
    /// their value is empty (e.g. "?solo" or "?solo=").
    /// Keys are case-insensitive; the last occurrence wins for duplicates.
    /// </summary>
    private static Dictionary<string, string?> ParseQueryValues(string queryString)
    {
        var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(queryString))
        {
            return result;
        }

        // Expects the query without its leading '?'. Empty segments such as those in "a=1&&b=2"
        // are skipped.
        var pairs = queryString.Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (var pair in pairs)
        {
            var eqIndex = pair.IndexOf('=');
            var key = eqIndex >= 0 ? pair[..eqIndex] : pair;
            var rawValue = eqIndex >= 0 ? pair[(eqIndex + 1)..] : string.Empty;

            var unescapedKey = Uri.UnescapeDataString(key);
            // A segment with no key, such as "=x", is ignored.
            if (string.IsNullOrWhiteSpace(unescapedKey))
            {
                continue;
            }

            // An empty raw value is stored as null, so callers that drop null or blank values
            // (ParseGlobalRoute, ComposePathAndQuery) discard such keys.
            string? value = string.IsNullOrEmpty(rawValue) ? null : Uri.UnescapeDataString(rawValue);
            result[unescapedKey] = value;
        }

        return result;
    }

    public void Dispose()
    {
        // Detaches every handler attached in OnInitialized, so the service and NavigationManager
        // no longer call into this disposed component.
        GlobalPages.Changed -= HandleChanged;
        GlobalPages.CloseWindowRequested -= HandleCloseWindowRequested;
        NavigationManager.LocationChanged -= HandleLocationChanged;
    }
}

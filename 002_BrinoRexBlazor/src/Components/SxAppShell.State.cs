using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Core;
using Markdig;
using BrinoRex.AI.Abstractions;
using BrinoRex.Blazor.Services;
using System.Text.Json;
using System.Net.Http.Json;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// App Shell layout: sidebar nav + optional top/bottom bars + content area.
/// </summary>
public partial class SxAppShell : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Ordered from narrowest to widest, so a numeric comparison against CollapseBreakpoint tells
    /// whether the current width is at or below the collapse point.
    /// </summary>
    public enum Breakpoint
    {
        XS = 0,
        SM = 1,
        MD = 2,
        LG = 3,
        XL = 4
    }

    private enum ColorPickerTarget
    {
        Background = 0,
        Brand = 1
    }

    /// <summary>
    /// Fixed order of the four dock placements, used wherever the shell lists or steps through
    /// placements.
    /// </summary>
    private static readonly SxAssistantDockPlacement[] AssistantDockPlacements =
    {
        SxAssistantDockPlacement.Top,
        SxAssistantDockPlacement.Right,
        SxAssistantDockPlacement.Bottom,
        SxAssistantDockPlacement.Left
    };

    private static readonly bool ShowWindowModeSidebarHeader = false;

    private static readonly bool HasNativeWindowModeHeader = false;

    [Parameter] public bool EnableErrorBoundary { get; set; } = true;

    [Inject] private ISxStatusBarService StatusBar { get; set; } = default!;

    // ── Dependency Injection ──────────────────────────────────────────

    [Inject] private ISyncDialogCoordinator SyncDialogCoordinator { get; set; } = default!;
    [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;
    [Inject] private IGlobalPageService GlobalPages { get; set; } = default!;
    [Inject] private IMenuService MenuService { get; set; } = default!;
    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;
    [Inject] private IThemeState Theme { get; set; } = default!;
    [Inject] private IAsyncUserPreferences AsyncPrefs { get; set; } = default!;
    [Inject] private IUserPreferences Prefs { get; set; } = default!;
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    // ── Slot inputs ────────────────────────────────────────────────────

    [Parameter] public bool ShowContentNavBarWhenCollapsed { get; set; } = true;

    /// <summary>
    /// Global shape for controls rendered directly in the slot when the sidebar is
    /// collapsed.
    /// </summary>
    [Parameter] public ButtonShape NavBarSlotControlShape { get; set; } = ButtonShape.Circular;

    /// <summary>
    /// Determines whether slot controls adapt to compact navigation state.
    /// </summary>
    [Parameter] public bool NavBarSlotControlsAdaptive { get; set; } = true;

    [Parameter] public bool ShowShellNavBar { get; set; } = true;
    /// <summary>
    /// Shows the close button overlaid on the global page presentation.
    /// </summary>
    [Parameter] public bool ShowCloseButtonOnGlobalPage { get; set; } = true;

    /// <summary>
    /// Shows the detached management trigger when a global page is active.
    /// </summary>
    [Parameter] public bool ShowFloatButtonOnGlobalPage { get; set; } = true;

    /// <summary>
    /// Shows the Back button in the nav bar.
    /// </summary>
    [Parameter]
    public bool ShowNavBarBackButton { get; set; } = true;
    /// <summary>
    /// Shows the global menu in the nav bar.
    /// </summary>
    [Parameter] public bool ShowNavBarGlobalMenu { get; set; } = true;
    /// <summary>
    /// Shows the assistant trigger in the nav bar.
    /// </summary>
    [Parameter] public bool ShowNavBarAssistantTrigger { get; set; } = true;
    [Parameter] public bool ShowCollapseToggle { get; set; } = true;

    /// <summary>
    /// The <see cref="Breakpoint"/> at which the sidebar collapses.
    /// </summary>
    [Parameter] public Breakpoint CollapseBreakpoint { get; set; } = Breakpoint.MD;
    /// <summary>
    /// Keeps the app route/back state in the browser URL.
    /// </summary>
    [Parameter] public bool SyncBrowserUrl { get; set; } = GetDefaultSyncBrowserUrl();

    [Parameter] public bool EnableSafeArea { get; set; } = true;

    // ── State ─────────────────────────────────────────────────────────

    private Breakpoint _currentBreakpoint = GetInitialBreakpoint();
    /// <summary>
    /// Initial sidebar width; the shell works in pixels, and this value holds until a different
    /// width is applied.
    /// </summary>
    private double _sidebarWidth = 260;
    private static string? ToCssVariable(string name, string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : name + ": " + value;

    /// <summary>
    /// Drops null or blank pieces, trims each, ensures one trailing semicolon and joins with
    /// spaces. For example, "a: 1" and " b: 2; " become "a: 1; b: 2;". If no piece is left, the
    /// result is an empty string.
    /// </summary>
    private static string? CombineInlineStyle(params string?[] styles) =>
        string.Join(' ', styles
            .Where(static style => !string.IsNullOrWhiteSpace(style))
            .Select(static style =>
            {
                var value = style!.Trim();

                return value.EndsWith(';') ? value : value + ";";
            }));

    /// <summary>
    /// Navigation state for one tab: the home route, a back stack of entries and the index of the
    /// entry shown.
    /// </summary>
    private sealed class TabState
    {
        public TabState(string id, string homeRoute)
        {
            Id = id;
            HomeRoute = homeRoute;
        }

        public string Id { get; }
        public string HomeRoute { get; }
        public List<RouteEntry> Entries { get; } = new();
        /// <summary>
        /// -1 means no entry is active yet, and ActiveRoute is then null. Any other value must
        /// index into Entries.
        /// </summary>
        public int ActiveIndex { get; set; } = -1;
        public DateTime LastActivated { get; set; }
        public string? ActiveRoute =>
            ActiveIndex >= 0 && ActiveIndex < Entries.Count
                ? Entries[ActiveIndex].Route
                : null;
    }

    /// <summary>
    /// Tab ids are matched case-insensitively, so "Home" and "home" refer to the same tab.
    /// </summary>
    private readonly Dictionary<string, TabState> _tabs = new(StringComparer.OrdinalIgnoreCase);

    // ── Inner types ───────────────────────────────────────────────────

    private sealed class RouteEntry
    {
        public RouteEntry(string route, RenderFragment fragment, string? cacheIdentity)
        {
            Route = route; Fragment = fragment;
            // CacheKey is a fresh GUID for each entry, so two entries for the same route still get
            // separate notifiers.
            CacheIdentity = cacheIdentity; CacheKey = Guid.NewGuid().ToString("N");
            LastActivated = DateTime.UtcNow;
        }
        public string Route { get; set; }
        public RenderFragment Fragment { get; set; }
        public string? CacheIdentity { get; set; }
        public string CacheKey { get; }
        public DateTime LastActivated { get; set; }
        public long NavigationId { get; set; }
        public long NavigationStartedTimestamp { get; set; }
        public bool FirstRenderReported { get; set; }
        /// <summary>
        /// Title/subtitle/icon reported by the mounted page. These are runtime-only
        /// and never serialized.
        /// </summary>
        public string? Title { get; set; }
        public string? Subtitle { get; set; }
        public string? Icon { get; set; }
        public bool IsDeferred { get; set; }
        public SxAppShellSurfacePresentation SurfacePresentation { get; set; }
        public SxAppShellSurfaceOptions? SurfaceOptions { get; set; }
    }

    /// <summary>
    /// A deferred entry holds only its route. Its fragment is built the first time it is needed,
    /// and entries that are not deferred are left unchanged.
    /// </summary>
    private void MaterializeRouteEntry(RouteEntry entry)
    {
        if (!entry.IsDeferred)
        {
            return;
        }
        var route = CreateRouteEntry(entry.Route);
        entry.Fragment = route.Fragment;
        entry.IsDeferred = false;
    }

    /// <summary>
    /// Drops every cached navigation context so the next read rebuilds it from the current route
    /// and tab state.
    /// </summary>
    private void InvalidateNavigationContexts()
    {
        _navigationContext = null;
        _navigationChromeContext = null;
        _cachedNavigationRoute = null;
        _cachedNavigationChromeRoute = null;
        _routeNavigationContexts.Clear();
    }

    /// <summary>
    /// Per-route cache of <see cref="SxPageTitleNotifier"/> instances. Keyed by
    /// <see cref="RouteEntry.CacheKey"/> so registrations survive across re-renders of
    /// the mounted page.
    /// </summary>
    private readonly Dictionary<string, SxPageTitleNotifier> _notifiers = new();

    /// <summary>
    /// Per-route cache of <see cref="SxNavBarSlotNotifier"/>. Lets the mounted view
    /// request host bar slot changes.
    /// </summary>
    private readonly Dictionary<string, SxNavBarSlotNotifier> _slotNotifiers = new();
    private readonly Dictionary<string, SxStatusBarSlotNotifier> _statusSlotNotifiers = new();
    /// <summary>
    /// Keyed by route. The int is stored next to each context and is used to decide whether the
    /// cached context still applies.
    /// </summary>
    private readonly Dictionary<string, (int EntryIndex, SxAppShellNavigationContext Context)> _routeNavigationContexts = new();

    /// <summary>Creates or returns the notifier for the default content.
    /// Callbacks write the direct shell-content chrome fields and request a render.</summary>
    private SxPageTitleNotifier GetOrCreateDirectContentTitleNotifier()
    {
        // Created once and then reused, so the direct content keeps the same notifier across
        // renders.
        _directContentTitleNotifier ??= new SxPageTitleNotifier((title, subtitle, icon) =>
        {
            var changed = false;
            // Ordinal comparison of all three values means a re-render is scheduled only when
            // something really changed, and at most once per callback.
            if (!string.Equals(_directContentTitle, title, StringComparison.Ordinal))
            {
                _directContentTitle = title; changed = true;
            }
            if (!string.Equals(_directContentSubtitle, subtitle, StringComparison.Ordinal))
            {
                _directContentSubtitle = subtitle; changed = true;
            }
            if (!string.Equals(_directContentIcon, icon, StringComparison.Ordinal))
            {
                _directContentIcon = icon; changed = true;
            }
            if (changed)
            {
                // Fire-and-forget through InvokeAsync, so the callback may be raised from any
                // thread.
                _ = InvokeAsync(StateHasChanged);
            }
        });
        return _directContentTitleNotifier;
    }

    /// <summary>
    /// Returns the status bar slot currently declared by the visible shell content.
    /// SPA routes have route entries with notifiers; default content uses the direct
    /// content notifier.
    /// </summary>
    private RenderFragment? GetCurrentStatusBarSlot()
    {
        var entry = GetCurrentRouteEntry();
        if (entry == null)
        {
            // With no route entry there is a slot only when direct Content is shown and internal
            // navigation is off. Otherwise the result is null.
            if (UseInternalNavigation || Content == null)
            {
                return null;
            }
            return _directContentStatusSlotNotifier?.Content;
        }

        return _statusSlotNotifiers.TryGetValue(entry.CacheKey, out var notifier)
            ? notifier.Content
            : null;
    }

    private SxStatusBarSlotNotifier GetOrCreateStatusSlotNotifier(RouteEntry entry)
    {
        if (_statusSlotNotifiers.TryGetValue(entry.CacheKey, out var existing))
        {
            return existing;
        }

        var created = new SxStatusBarSlotNotifier(() =>
        {
            // Marks the status bar as dirty before the render so the next render picks up the new
            // slot content.
            _statusBarObserverDirty = true;
            _ = InvokeAsync(StateHasChanged);
        });
        _statusSlotNotifiers[entry.CacheKey] = created;
        return created;
    }

    private SxStatusBarSlotNotifier GetOrCreateDirectContentStatusSlotNotifier()
    {
        _directContentStatusSlotNotifier ??= new SxStatusBarSlotNotifier(() =>
        {
            _statusBarObserverDirty = true;
            _ = InvokeAsync(StateHasChanged);
        });
        return _directContentStatusSlotNotifier;
    }

    /// <summary>
    /// Returns (or lazily creates) the notifier for <paramref name="entry"/>. The callbacks
    /// update that entry's title/subtitle/icon and schedule a re-render when a value changes.
    /// </summary>
    private SxPageTitleNotifier GetOrCreateNotifier(RouteEntry entry)
    {
        // Each CacheKey gets at most one notifier. Reusing it keeps the page's registration valid
        // across re-renders.
        if (_notifiers.TryGetValue(entry.CacheKey, out var existing)) return existing;

        // The closure captures this entry, so reports from the mounted page update only that
        // entry's title, subtitle and icon.
        var created = new SxPageTitleNotifier((title, subtitle, icon) =>
        {
            var changed = false;
            if (!string.Equals(entry.Title, title, StringComparison.Ordinal))
            {
                entry.Title = title;
                changed = true;
            }
            if (!string.Equals(entry.Subtitle, subtitle, StringComparison.Ordinal))
            {
                entry.Subtitle = subtitle;
                changed = true;
            }
            if (!string.Equals(entry.Icon, icon, StringComparison.Ordinal))
            {
                entry.Icon = icon;
                changed = true;
            }
            if (changed)
            {
                _ = InvokeAsync(StateHasChanged);
            }
        });
        _notifiers[entry.CacheKey] = created;
        return created;
    }

    /// <summary>
    /// Returns (or lazily creates) the nav bar slot notifier for <paramref name="entry"/>.
    /// </summary>
    private SxNavBarSlotNotifier GetOrCreateSlotNotifier(RouteEntry entry)
    {
        if (_slotNotifiers.TryGetValue(entry.CacheKey, out var existing))
        {
            return existing;
        }

        var created = new SxNavBarSlotNotifier(() =>
        {
            // The notifier can fire outside the Blazor renderer thread;
            // marshal it onto the component's sync context.
            _ = InvokeAsync(StateHasChanged);
        });
        _slotNotifiers[entry.CacheKey] = created;
        return created;
    }

    private SxNavBarSlotNotifier GetOrCreateDirectContentSlotNotifier()
    {
        _directContentSlotNotifier ??= new SxNavBarSlotNotifier(() =>
        {
            _ = InvokeAsync(StateHasChanged);
        });
        return _directContentSlotNotifier;
    }

    /// <summary>
    /// Activates the entry at <paramref name="targetIndex"/> in the current tab,
    /// syncs the route and invokes <c>OnBack</c>. Out-of-range indexes are ignored.
    /// </summary>
    private async Task PopToIndexAsync(int targetIndex)
    {
        var tab = GetCurrentTab();
        // A missing tab or an index outside 0..Count-1 leaves all state unchanged and raises no
        // OnBack.
        if (tab is null || targetIndex < 0 || targetIndex >= tab.Entries.Count)
        {
            return;
        }

        // Only the active index moves. Entries after the target stay in the list, so navigating
        // forward to them again is still possible.
        tab.ActiveIndex = targetIndex;
        tab.LastActivated = DateTime.UtcNow;

        var entry = tab.Entries[tab.ActiveIndex];
        // A deferred entry has no real fragment yet, so one is built before the entry is shown.
        if (entry.IsDeferred)
        {
            var route = CreateRouteEntry(entry.Route);
            entry.Fragment = route.Fragment;
            entry.IsDeferred = false;
        }

        // The internal route is set before the URL sync, because the sync reads _internalRoute. An
        // empty route skips the sync, and false is passed as the second argument.
        SetInternalRoute(tab.ActiveRoute);
        if (!string.IsNullOrEmpty(_internalRoute))
        {
            TrySyncBrowserUrl(_internalRoute!, false);
        }

        // OnBack runs after the state and URL are updated, so handlers see the entry that was
        // popped to.
        if (OnBack.HasDelegate)
        {
            await OnBack.InvokeAsync();
        }

        // Goes through InvokeAsync so the render runs on the renderer's sync context even after
        // the awaited OnBack.
        await InvokeAsync(StateHasChanged);
    }
}

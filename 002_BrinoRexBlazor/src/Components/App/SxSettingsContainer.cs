/*
 * Hosts a two-pane settings page in which registered groups appear as sidebar links beside a
 * detail area, and the selected group is kept in step with a URL query value. Child groups call
 * RegisterGroup and UnregisterGroup, which keep the list sorted and may reset the selection. The
 * container cascades itself, the selected group id and a narrow-layout flag to its content. A
 * selection read from the URL is held as pending until after a render, so groups registering
 * during that render can confirm it before an unknown id falls back to the overview. A JavaScript
 * breakpoint observer switches the narrow layout, and a draggable splitter resizes the sidebar and
 * stores the width in user preferences.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Core;
using Microsoft.JSInterop;
using System.Globalization;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Services;
using System.Text.Json;

namespace BrinoRex.Blazor.Components.App;

/// <summary>
/// As ISxSettingsSurfaceController it lets outer code ask about narrow mode and overview state,
/// read the current title and move the selection.
/// </summary>
public class SxSettingsContainer : SxComponentBase, IDisposable, ISxSettingsSurfaceController
{
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private IUserPreferences Prefs { get; set; } = null!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public string Heading { get; set; } = "Settings";
    [Parameter] public string AllLabel { get; set; } = "All";
    [Parameter] public EventCallback OnBack { get; set; }
    [Parameter] public string? BackLabel { get; set; }
    [Parameter] public RenderFragment? NarrowNavBar { get; set; }
    /// <summary>
    /// Query key that carries the selected group id; when blank or whitespace, URL syncing is off
    /// and BuildSelectionHref returns the current URI unchanged.
    /// </summary>
    [Parameter] public string SelectionQueryKey { get; set; } = "section";

    /// <summary>
    /// "all" is the sentinel for the overview page; any other value is a group id.
    /// </summary>
    private string _selectedId = "all";
    /// <summary>
    /// Sidebar width in rem, written into the --sx-sidebar-width CSS variable.
    /// </summary>
    private double _sidebarWidth = 18;
    private bool _isDragging;
    private bool _isNarrow;
    /// <summary>
    /// Set when the selection came from the URL before groups could confirm it; while set,
    /// NormalizeSelection leaves an unknown id alone and FinalizePendingSelection decides after the
    /// next render.
    /// </summary>
    private bool _selectionPendingValidation;
    private List<SxSettingsGroup> _groups = new();
    /// <summary>
    /// Registration sequence per group, used as the tie-breaker when groups share the same Order.
    /// </summary>
    private readonly Dictionary<SxSettingsGroup, int> _registrationOrder = new();
    /// <summary>
    /// Set by register and unregister so OnAfterRenderAsync triggers one more render with the
    /// updated sidebar.
    /// </summary>
    private bool _groupsChanged;
    private int _nextRegistrationOrder;

    /// <summary>
    /// Null for the overview, so cascading consumers see "no group" rather than the sentinel.
    /// </summary>
    internal string? SelectedGroupId => _selectedId == "all" ? null : _selectedId;

    internal bool IsNarrow => _isNarrow;

    internal bool IsGroupSelected(string id)
        => string.Equals(_selectedId, id, StringComparison.OrdinalIgnoreCase);

    public bool IsNarrowMode => _isNarrow;

    public bool IsOverviewSelected => string.Equals(_selectedId, "all", StringComparison.OrdinalIgnoreCase);

    public string CurrentTitle => GetCurrentTitle();

    /// <summary>
    /// Returns false without doing anything when already on the overview; otherwise switches to it,
    /// re-renders, then queues the URL update.
    /// </summary>
    public async Task<bool> TryResetToOverviewAsync()
    {
        if (IsOverviewSelected)
        {
            return false;
        }

        _selectedId = "all";
        _selectionPendingValidation = false;
        await InvokeAsync(StateHasChanged);
        QueueSelectionLocationSync();
        return true;
    }

    public void SelectGroup(string id)
    {
        SelectNavItem(id);
    }

    /// <summary>
    /// Random eight-hex-character id that lets the JavaScript breakpoint observer find this
    /// container's element; the same id is passed when observing stops on dispose.
    /// </summary>
    private string _containerId = $"sx-settings-{Guid.NewGuid().ToString("N")[..8]}";
    private DotNetObjectReference<SxSettingsContainer>? _objRef;
    private bool _hasBreakpointObserver;
    private bool _isDisposed;

    private const string GlobalPageRouteQueryKey = "globalPageRoute";
    private const string CssScopeAttribute = "brinorex-blazor";

    /// <summary>
    /// Wraps everything in three nested cascades: this container, then the selected group id, then
    /// the narrow flag, the last two named so consumers can bind to them separately.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<SxSettingsContainer>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)BuildSelectedGroupCascade);
        builder.CloseComponent();
    }

    private void BuildSelectedGroupCascade(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<string?>>(0);
        builder.AddComponentParameter(1, "Value", SelectedGroupId);
        builder.AddComponentParameter(2, "Name", "SxSettings.SelectedGroupId");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildNarrowCascade);
        builder.CloseComponent();
    }

    private void BuildNarrowCascade(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<bool>>(0);
        builder.AddComponentParameter(1, "Value", _isNarrow);
        builder.AddComponentParameter(2, "Name", "SxSettings.IsNarrow");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildLayout);
        builder.CloseComponent();
    }

    private void BuildLayout(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxPageTitle>(0);
        builder.AddComponentParameter(1, "Title", GetCurrentTitle());
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "id", _containerId);
        builder.AddAttribute(4, "class", "sx-settings-container " + CombineClass());
        // Invariant culture keeps the decimal point a period, so a width like 18.5 stays valid CSS
        // in locales that use a comma.
        builder.AddAttribute(5, "style", "--sx-sidebar-width: " + _sidebarWidth.ToString(CultureInfo.InvariantCulture) + "rem; " + Style);
        builder.AddMultipleAttributes(6, AdditionalAttributes);
        builder.AddAttribute(7, CssScopeAttribute);

        // While dragging, a full overlay receives mouse moves so the drag continues when the
        // pointer passes over child content; releasing the button or leaving the overlay ends the
        // drag.
        if (_isDragging)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "sx-drag-overlay");
            builder.AddAttribute(10, "onmousemove", EventCallback.Factory.Create<MouseEventArgs>(this, OnDragging));
            builder.AddAttribute(11, "onmouseup", EventCallback.Factory.Create<MouseEventArgs>(this, StopDragging));
            builder.AddAttribute(12, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, StopDragging));
            builder.AddAttribute(13, CssScopeAttribute);
            builder.CloseElement();
        }

        // The region gives the narrow nav its own sequence numbers starting at zero.
        builder.OpenRegion(14);
        BuildNarrowNav(builder);
        builder.CloseRegion();

        // Cascades a null shell context to the sidebar, so the nav menu inside finds this null
        // value instead of an enclosing app shell's context.
        builder.OpenComponent<CascadingValue<SxAppShellContext>>(15);
        builder.AddComponentParameter(16, "Value", null);
        builder.AddComponentParameter(17, "ChildContent", (RenderFragment)BuildSidebar);
        builder.CloseComponent();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "sx-settings-splitter " + (_isDragging ? "dragging" : ""));
        builder.AddAttribute(20, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, StartDragging));
        builder.AddAttribute(21, CssScopeAttribute);
        builder.AddMarkupContent(22, "<div class=\"sx-settings-splitter-handle\" " + CssScopeAttribute + "></div>");
        builder.CloseElement();

        builder.OpenElement(23, "main");
        builder.AddAttribute(24, "class", "sx-settings-main");
        builder.AddAttribute(25, CssScopeAttribute);
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "sx-settings-detail-scroll");
        builder.AddAttribute(28, CssScopeAttribute);
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", GetDetailLayoutClass());
        builder.AddAttribute(31, CssScopeAttribute);
        builder.AddContent(32, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildNarrowNav(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-settings-narrow-nav");
        builder.AddAttribute(2, CssScopeAttribute);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sx-settings-narrow-nav-left");
        // The back area drills up to the overview from a group page, or raises OnBack when already
        // on the overview.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleNarrowBack));
        builder.AddAttribute(6, CssScopeAttribute);
        builder.OpenComponent<SxIcon>(7);
        builder.AddComponentParameter(8, "Name", "chevron-left");
        builder.AddComponentParameter(9, "ColorKey", SxIconColorKey.From(new object[] { _selectedId, Heading, "settings.back" }));
        builder.CloseComponent();
        builder.AddMarkupContent(10, " ");
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, CssScopeAttribute);
        builder.AddContent(13, GetNarrowBackLabel());
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<SxTypography>(14);
        builder.AddComponentParameter(15, "Variant", TypographyVariant.BodyStrong);
        builder.AddComponentParameter(16, "Class", "sx-settings-narrow-title");
        builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(0, GetNarrowTitle())));
        builder.CloseComponent();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "sx-settings-narrow-nav-right");
        builder.AddAttribute(20, CssScopeAttribute);
        builder.AddContent(21, NarrowNavBar);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildSidebar(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "sx-settings-sidebar");
        builder.AddAttribute(2, CssScopeAttribute);
        builder.OpenComponent<SxNavMenu>(3);
        builder.AddComponentParameter(4, "ShowFilter", false);
        builder.AddComponentParameter(5, "OnAction", EventCallback.Factory.Create<SxNavMenuActionArgs>(this, HandleNavAction));
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)BuildSidebarLinks);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildSidebarLinks(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxNavMenuLink>(0);
        builder.AddComponentParameter(1, "Text", AllLabel);
        builder.AddComponentParameter(2, "IconName", "layer-group");
        // Links carry a real href for the selection but do not navigate on click; selection goes
        // through the menu's OnAction instead, and enhanced navigation is turned off for them.
        builder.AddComponentParameter(3, "Href", BuildSelectionHref("all"));
        builder.AddComponentParameter(4, "data-enhance-nav", "false");
        builder.AddComponentParameter(5, "NavigateOnClick", false);
        builder.AddComponentParameter(6, "Value", "all");
        builder.AddComponentParameter(7, "Selected", _selectedId == "all");
        builder.CloseComponent();

        foreach (var group in GetSidebarGroups())
        {
            builder.OpenComponent<SxNavMenuLink>(8);
            builder.AddComponentParameter(9, "Text", group.Title);
            builder.AddComponentParameter(10, "IconName", group.Icon);
            builder.AddComponentParameter(11, "Href", BuildSelectionHref(group.Id));
            builder.AddComponentParameter(12, "data-enhance-nav", "false");
            builder.AddComponentParameter(13, "NavigateOnClick", false);
            builder.AddComponentParameter(14, "Value", group.Id);
            // A group may point its highlight at another sidebar entry through
            // EffectiveSidebarSelectionId, so the highlighted link can differ from the selected
            // id.
            builder.AddComponentParameter(15, "Selected", GetSelectedSidebarValue() == group.Id);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Duplicates are ignored. Each new group gets the next registration number, the list is
    /// re-sorted and the selection checked, while the extra render is left to OnAfterRenderAsync.
    /// </summary>
    internal void RegisterGroup(SxSettingsGroup group)
    {
        if (!_groups.Contains(group))
        {
            _groups.Add(group);
            _registrationOrder[group] = _nextRegistrationOrder++;
            SortGroups();
            NormalizeSelection();
            _groupsChanged = true;
        }
    }

    /// <summary>
    /// Removing the selected group resets the selection to the overview, unless it is still pending
    /// validation or no groups remain.
    /// </summary>
    internal void UnregisterGroup(SxSettingsGroup group)
    {
        if (_groups.Remove(group))
        {
            _registrationOrder.Remove(group);
            SortGroups();
            NormalizeSelection();
            _groupsChanged = true;
        }
    }

    protected override void OnInitialized()
    {
        // Width comes from preferences, defaulting to 18 rem.
        _sidebarWidth = Prefs.Get("sx_settings_sidebar_width", 18d);
        Prefs.ScopeChanged += OnPrefsScopeChanged;
        NavigationManager.LocationChanged += OnLocationChanged;
        // Reads the selection from the URL before the first render; a group id found there stays
        // pending because no groups have registered yet.
        SyncSelectionFromLocation();
    }

    /// <summary>
    /// The disposed flag is set first so queued render and location callbacks skip their work.
    /// </summary>
    public void Dispose()
    {
        _isDisposed = true;
        Prefs.ScopeChanged -= OnPrefsScopeChanged;
        NavigationManager.LocationChanged -= OnLocationChanged;
        if (_hasBreakpointObserver)
        {
            // The unobserve call is fire-and-forget because Dispose is synchronous.
            _ = JSRuntime.InvokeVoidAsync("sx_layout.unobserveBreakpoints", _containerId);
            _hasBreakpointObserver = false;
        }
        _objRef?.Dispose();
    }

    private void OnPrefsScopeChanged()
    {
        var storedWidth = Prefs.Get("sx_settings_sidebar_width", 18d);
        // A stored width outside 10 to 40 rem inclusive is ignored and the current width kept.
        if (storedWidth >= 10d && storedWidth <= 40d)
        {
            _sidebarWidth = storedWidth;
            _ = InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// On first render this creates the .NET reference the JavaScript observer calls back through
    /// and starts the observer without awaiting it. Every render then settles deferred work: a
    /// group list change, or a pending URL selection that proved unknown, triggers one more render;
    /// both flags are cleared first, so this stops after that render.
    /// </summary>
    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _objRef = DotNetObjectReference.Create(this);
            _ = InitializeBreakpointObserverAsync();
        }

        var shouldRender = _groupsChanged;
        _groupsChanged = false;

        if (FinalizePendingSelection())
        {
            shouldRender = true;
        }

        if (shouldRender)
        {
            StateHasChanged();
        }

        return Task.CompletedTask;
    }

    private async Task InitializeBreakpointObserverAsync()
    {
        try
        {
            // Passes the container id and the callback reference; on success the observer is
            // marked active so Dispose knows to remove it, unless the component was disposed
            // meanwhile.
            await JSRuntime.InvokeVoidAsync("sx_layout.observeBreakpoints", _containerId, _objRef, null, false);
            if (_isDisposed)
            {
                return;
            }

            _hasBreakpointObserver = true;
        }
        catch (JSDisconnectedException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Called from JavaScript with a breakpoint name; XS and SM in any case count as narrow, and a
    /// render happens only when the narrow state flips.
    /// </summary>
    [JSInvokable]
    public Task OnBreakpointChanged(string breakpoint)
    {
        var oldNarrow = _isNarrow;
        _isNarrow = string.Equals(breakpoint, "XS", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(breakpoint, "SM", StringComparison.OrdinalIgnoreCase);
        if (_isNarrow != oldNarrow)
        {
            StateHasChanged();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// A sidebar choice clears pending validation, renders at once and defers the URL update.
    /// </summary>
    private void SelectNavItem(string id)
    {
        _selectedId = id;
        _selectionPendingValidation = false;
        RequestSelectionRender();
        QueueSelectionLocationSync();
    }

    private void HandleNavAction(SxNavMenuActionArgs args)
    {
        // Only string values are treated as group ids; other action values are ignored.
        if (args.Value is string selectedId)
        {
            SelectNavItem(selectedId);
        }
    }

    private async Task HandleNarrowBack()
    {
        if (_selectedId != "all")
        {
            // Drill up within settings: return to the "All" landing page.
            _selectedId = "all";
            RequestSelectionRender();
            QueueSelectionLocationSync();
        }
        else
        {
            await OnBack.InvokeAsync();
        }
    }

    private string GetNarrowTitle()
    {
        return GetCurrentTitle();
    }

    /// <summary>
    /// From a group page the back label names the settings heading it returns to; on the overview
    /// it shows BackLabel or nothing.
    /// </summary>
    private string GetNarrowBackLabel()
    {
        if (_selectedId != "all")
        {
            return Heading;
        }
        return BackLabel ?? "";
    }

    private string GetCurrentTitle()
    {
        if (string.Equals(_selectedId, "all", StringComparison.OrdinalIgnoreCase))
            return Heading;
        // Falls back to the heading when the id matches no registered group, for example while a
        // URL selection is still pending.
        return _groups.FirstOrDefault(g => string.Equals(g.Id, _selectedId, StringComparison.OrdinalIgnoreCase))?.Title ?? Heading;
    }

    private IEnumerable<SxSettingsGroup> GetSidebarGroups()
        => _groups.Where(group => group.ShowInSidebar);

    private string GetSelectedSidebarValue()
    {
        if (string.Equals(_selectedId, "all", StringComparison.OrdinalIgnoreCase))
        {
            return "all";
        }

        return _groups
            .FirstOrDefault(g => string.Equals(g.Id, _selectedId, StringComparison.OrdinalIgnoreCase))
            ?.EffectiveSidebarSelectionId ?? _selectedId;
    }

    private string GetDetailLayoutClass()
    {
        // The wide overview gets its own layout; every group page, and the overview in narrow
        // mode, is centered.
        if (_selectedId == "all" && !_isNarrow)
        {
            return "sx-settings-overview";
        }
        return "sx-settings-centered";
    }

    /// <summary>
    /// Records the pointer X and the width at drag start, so each move computes the width from the
    /// total offset rather than from accumulated steps.
    /// </summary>
    private void StartDragging(MouseEventArgs e)
    {
        _isDragging = true;
        _dragStartX = e.ClientX;
        _dragStartWidth = _sidebarWidth;
    }

    private void StopDragging()
    {
        if (_isDragging)
        {
            _isDragging = false;
            // The width is persisted once per drag, when it ends.
            Prefs.Set("sx_settings_sidebar_width", _sidebarWidth);
        }
    }

    private double _dragStartX;
    private double _dragStartWidth;

    private void OnDragging(MouseEventArgs e)
    {
        if (_isDragging)
        {
            // Converts the pixel offset to rem at 16 px per rem: starting at 18 rem and moving 64
            // px right gives 18 + 4 = 22. Widths at or beyond 10 or 40 are rejected, leaving the
            // last accepted width.
            var deltaPx = e.ClientX - _dragStartX;
            var deltaRem = deltaPx / 16.0;
            var newWidth = _dragStartWidth + deltaRem;
            
            if (newWidth > 10 && newWidth < 40)
            {
                _sidebarWidth = newWidth;
            }
        }
    }

    /// <summary>
    /// Every navigation, including ones this component starts, re-reads the selection from the URL
    /// and re-renders.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        SyncSelectionFromLocation();
        RequestSelectionRender();
    }

    private void RequestSelectionRender()
    {
        // Marshals onto the renderer's dispatcher, since this is reached from the LocationChanged
        // event as well as from UI handlers.
        _ = InvokeAsync(() =>
        {
            if (_isDisposed)
            {
                return;
            }

            StateHasChanged();
        });
    }

    private void QueueSelectionLocationSync()
    {
        _ = InvokeAsync(async () =>
        {
            // Let navigation update urgent UI first, then sync location off the critical path.
            await Task.Yield();
            if (!_isDisposed)
            {
                SyncSelectionToLocation();
            }
        });
    }

    /// <summary>
    /// An absent or blank query value means the overview. A group id is marked pending so it
    /// survives until groups have had a render to register.
    /// </summary>
    private void SyncSelectionFromLocation()
    {
        if (string.IsNullOrWhiteSpace(SelectionQueryKey))
        {
            return;
        }

        var uri = new Uri(NavigationManager.Uri);
        // Reads from the nested route's query when a globalPageRoute value is present, otherwise
        // from the page's own query.
        var values = GetSelectionScopeQueryValues(uri);
        values.TryGetValue(SelectionQueryKey, out var selectedValue);
        _selectedId = string.IsNullOrWhiteSpace(selectedValue) ? "all" : selectedValue;
        _selectionPendingValidation = !string.Equals(_selectedId, "all", StringComparison.OrdinalIgnoreCase);

        NormalizeSelection();
    }

    private void SyncSelectionToLocation()
    {
        if (string.IsNullOrWhiteSpace(SelectionQueryKey))
        {
            return;
        }

        // Compares with the current path and query ignoring case and skips navigating when they
        // already match, which stops the LocationChanged round trip from repeating. The navigation
        // pushes a history entry rather than replacing one.
        var targetHref = BuildSelectionHref(_selectedId);
        var currentUri = new Uri(NavigationManager.Uri);
        var currentPathAndQuery = string.IsNullOrEmpty(currentUri.PathAndQuery) ? "/" : currentUri.PathAndQuery;
        if (string.Equals(currentPathAndQuery, targetHref, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        NavigationManager.NavigateTo(targetHref, forceLoad: false, replace: false);
    }

    /// <summary>
    /// Builds a path-and-query href: the selection key is removed from the top-level query, then
    /// written into the nested globalPageRoute value when present, otherwise into the top-level
    /// query. For /settings?globalPageRoute=%2Fapp%3Fx%3D1 and "theme", the route becomes
    /// /app?x=1&amp;section=theme and is escaped back into globalPageRoute.
    /// </summary>
    private string BuildSelectionHref(string selectedId)
    {
        if (string.IsNullOrWhiteSpace(SelectionQueryKey))
        {
            // With syncing off the full absolute URI is returned, not a path.
            return NavigationManager.Uri;
        }

        var currentUri = new Uri(NavigationManager.Uri);
        var updatedValues = ParseQueryValues(currentUri.Query);
        updatedValues.Remove(SelectionQueryKey);

        if (updatedValues.TryGetValue(GlobalPageRouteQueryKey, out var globalPageRoute)
            && !string.IsNullOrWhiteSpace(globalPageRoute))
        {
            updatedValues[GlobalPageRouteQueryKey] = UpdateSelectionInRoute(globalPageRoute, selectedId);
        }
        else
        {
            ApplySelectionToQueryValues(updatedValues, selectedId);
        }

        return ComposePathAndQuery(currentUri.AbsolutePath, updatedValues);
    }

    private Dictionary<string, string?> GetSelectionScopeQueryValues(Uri uri)
    {
        var values = ParseQueryValues(uri.Query);
        if (values.TryGetValue(GlobalPageRouteQueryKey, out var globalPageRoute)
            && !string.IsNullOrWhiteSpace(globalPageRoute))
        {
            var (_, nestedQuery) = SplitRouteAndQuery(globalPageRoute);
            return nestedQuery;
        }

        return values;
    }

    private string UpdateSelectionInRoute(string route)
        => UpdateSelectionInRoute(route, _selectedId);

    /// <summary>
    /// Rewrites the selection inside a nested route string, keeping its path and other query
    /// values.
    /// </summary>
    private string UpdateSelectionInRoute(string route, string selectedId)
    {
        var (path, queryValues) = SplitRouteAndQuery(route);
        ApplySelectionToQueryValues(queryValues, selectedId);
        return ComposePathAndQuery(path, queryValues);
    }

    private void ApplySelectionToQueryValues(Dictionary<string, string?> values)
        => ApplySelectionToQueryValues(values, _selectedId);

    /// <summary>
    /// The overview is expressed by removing the key, so "all" is never written into a URL.
    /// </summary>
    private void ApplySelectionToQueryValues(Dictionary<string, string?> values, string selectedId)
    {
        if (string.Equals(selectedId, "all", StringComparison.OrdinalIgnoreCase))
        {
            values.Remove(SelectionQueryKey);
            return;
        }

        values[SelectionQueryKey] = selectedId;
    }

    /// <summary>
    /// Resets an unknown id to the overview, but leaves the selection untouched while pending
    /// validation, on the overview, or when no groups are registered.
    /// </summary>
    private void NormalizeSelection()
    {
        if (_selectionPendingValidation || string.Equals(_selectedId, "all", StringComparison.OrdinalIgnoreCase) || _groups.Count == 0)
        {
            return;
        }

        // Hidden groups should not block confirmed selection; only truly unknown IDs should normalize.
        var selectedKnown = _groups.Any(g => string.Equals(g.Id, _selectedId, StringComparison.OrdinalIgnoreCase));
        if (!selectedKnown)
        {
            _selectedId = "all";
        }
    }

    /// <summary>
    /// Runs after a render: clears the pending flag, then, if the URL id matches no registered
    /// group, falls back to the overview, rewrites the URL and returns true so the caller
    /// re-renders. With no groups registered at all, the id is kept.
    /// </summary>
    private bool FinalizePendingSelection()
    {
        if (!_selectionPendingValidation)
        {
            return false;
        }

        _selectionPendingValidation = false;
        if (string.Equals(_selectedId, "all", StringComparison.OrdinalIgnoreCase) || _groups.Count == 0)
        {
            return false;
        }

        var selectedKnown = _groups.Any(g => string.Equals(g.Id, _selectedId, StringComparison.OrdinalIgnoreCase));
        if (selectedKnown)
        {
            return false;
        }

        _selectedId = "all";
        SyncSelectionToLocation();
        return true;
    }

    private void SortGroups()
    {
        // Sorts by Order, then by registration number; a group missing from the registration map
        // sorts last within its Order.
        _groups = _groups
            .OrderBy(group => group.Order)
            .ThenBy(group =>
                _registrationOrder.TryGetValue(group, out var registrationOrder)
                    ? registrationOrder
                    : int.MaxValue)
            .ToList();
    }

    /// <summary>
    /// Parses a query string, with or without a leading "?", into a case-insensitive map. A key
    /// with no "=" or an empty value maps to null, a repeated key keeps its last value, and blank
    /// keys are dropped: "?a=1&amp;b&amp;a=2" gives a=2 and b=null.
    /// </summary>
    private static Dictionary<string, string?> ParseQueryValues(string? queryString)
    {
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(queryString))
        {
            return values;
        }

        var raw = queryString.StartsWith("?", StringComparison.Ordinal) ? queryString[1..] : queryString;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return values;
        }

        foreach (var pair in raw.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            var keyPart = separator >= 0 ? pair[..separator] : pair;
            var valuePart = separator >= 0 ? pair[(separator + 1)..] : string.Empty;
            var key = Uri.UnescapeDataString(keyPart);
            var value = string.IsNullOrEmpty(valuePart) ? null : Uri.UnescapeDataString(valuePart);
            if (!string.IsNullOrWhiteSpace(key))
            {
                values[key] = value;
            }
        }

        return values;
    }

    /// <summary>
    /// Entries with null or whitespace values are dropped, so keys parsed as null disappear on
    /// rewrite; keys and values are percent-escaped, and no "?" is added when nothing remains.
    /// </summary>
    private static string ComposePathAndQuery(string absolutePath, IReadOnlyDictionary<string, string?> values)
    {
        var path = string.IsNullOrWhiteSpace(absolutePath) ? "/" : absolutePath;
        var pairs = values
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value!)}");

        var query = string.Join("&", pairs);
        return string.IsNullOrEmpty(query) ? path : $"{path}?{query}";
    }

    /// <summary>
    /// Splits at the first "?", and a blank route or blank path becomes "/": "app?x=1" gives path
    /// "app" and {x: "1"}.
    /// </summary>
    private static (string Path, Dictionary<string, string?> Query) SplitRouteAndQuery(string route)
    {
        var normalized = string.IsNullOrWhiteSpace(route) ? "/" : route;
        var separator = normalized.IndexOf('?');
        var path = separator >= 0 ? normalized[..separator] : normalized;
        var queryString = separator >= 0 ? normalized[(separator + 1)..] : string.Empty;
        var query = ParseQueryValues(queryString);
        return (string.IsNullOrWhiteSpace(path) ? "/" : path, query);
    }
}

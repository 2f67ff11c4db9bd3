/*
 * Renders a navigation tree inside a cascading SxNavMenuContext, with an optional toolbar that
 * holds an expander button and a quick filter. Expansion is kept locally unless ExpandedChanged is
 * bound, in which case the Expanded parameter drives it. A Collapsed parameter or a collapsed
 * shell overrides both, unless the shell forces the menu open. Filter text and the filter toggle
 * live here and reach child items only through the context object, which UpdateFilterContext
 * rebuilds after state changes. When the menu is collapsed, the filter becomes a button with a
 * flyout; a JS module imported after the first render positions the flyout, and leaving it with
 * the mouse hides it after a delay.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Models;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Implements IAsyncDisposable because it holds a cancellation source for the delayed flyout close
/// and an imported JS module reference.
/// </summary>
public class SxNavMenu : SxComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    /// <summary>
    /// L supplies the fallback filter placeholder and aria label under the keys NavMenu.Filter and
    /// NavMenu.FilterNavigation.
    /// </summary>
    [Inject] private IBrinoRexLocalizer L { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;

    [Parameter] public Orientation Orientation { get; set; } = Orientation.Vertical;
    /// <summary>
    /// Read on every parameter set only when ExpandedChanged has a delegate; otherwise it only
    /// seeds the local state once, together with InitiallyExpanded.
    /// </summary>
    [Parameter] public bool Expanded { get; set; } = true;
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public bool ShowFilter { get; set; } = true;
    [Parameter] public bool Collapsible { get; set; }
    /// <summary>
    /// Forces the collapsed look through EffectiveCollapsed without touching the local expanded
    /// flag, so clearing it restores the earlier local state.
    /// </summary>
    [Parameter] public bool Collapsed { get; set; }
    [Parameter] public EventCallback<bool> ExpandedChanged { get; set; }
    [Parameter] public bool InitiallyExpanded { get; set; }
    [Parameter] public bool ReNavigate { get; set; }
    /// <summary>
    /// Applied in pixels and only while expanded; the collapsed width comes from CollapsedWidth
    /// through a CSS variable.
    /// </summary>
    [Parameter] public int? Width { get; set; }
    [Parameter] public bool ShowIndentLine { get; set; }
    /// <summary>
    /// Emitted unchanged as the value of the --sx-nav-menu-indent custom property, so it must be a
    /// valid CSS length.
    /// </summary>
    [Parameter] public string? IndentWidth { get; set; }
    [Parameter] public TreeIndentMode IndentMode { get; set; }
    [Parameter] public RenderFragment? ExpanderContent { get; set; }
    [Parameter] public EventCallback<SxNavMenuActionArgs> OnAction { get; set; }
    [Parameter] public string? FilterPlaceholder { get; set; }
    /// <summary>
    /// Used only when FilterPlaceholder is blank and the current UI culture name starts with "zh".
    /// </summary>
    [Parameter] public string? FilterPlaceholderZh { get; set; }
    [Parameter] public string? FilterAriaLabel { get; set; }
    [Parameter] public string? FilterAriaLabelZh { get; set; }
    [Parameter] public NavMenuExpanderPosition ExpanderPosition { get; set; }
    [Parameter] public string? CollapsedWidth { get; set; }
    [Parameter] public NavMenuTextOverflow TextOverflow { get; set; }
    [Parameter] public int MaxTextLines { get; set; } = 2;
    [Parameter] public NavMenuItemLayout ItemLayout { get; set; }

    [CascadingParameter] private SxAppShellContext? ShellContext { get; set; }
    /// <summary>
    /// Gates every use of ShellContext, so a menu that is not the shell's navigation ignores the
    /// shell's collapse state and toggle.
    /// </summary>
    [CascadingParameter(Name = "SxAppShell.ShellNavigation")] private bool IsShellNavigation { get; set; }
    /// <summary>
    /// When true, EffectiveCollapsed is false whatever Collapsed or the shell says.
    /// </summary>
    [CascadingParameter(Name = "SxAppShell.ForceExpandedNavigation")] private bool ForceExpandedNavigation { get; set; }

    /// <summary>
    /// Gets whether the menu is collapsed.
    /// </summary>
    private bool EffectiveCollapsed => !ForceExpandedNavigation && (Collapsed || (IsShellNavigation && (ShellContext?.Collapsed ?? false)));

    /// <summary>
    /// Local expansion flag; it can be true while the menu still renders collapsed, because
    /// IsExpanded also requires EffectiveCollapsed to be false.
    /// </summary>
    private bool _expanded;
    /// <summary>
    /// Makes the seeding from Expanded and InitiallyExpanded run only on the first OnParametersSet.
    /// </summary>
    private bool _initialized;
    private string? _filterText;
    /// <summary>
    /// Whether the quick filter toggle is active. The filter text remains component-owned state.
    /// </summary>
    private bool _filterEnabled = true;
    /// <summary>
    /// Rebuilt as a new instance by UpdateFilterContext. It is null until the first
    /// OnParametersSet, which Blazor runs before the first render.
    /// </summary>
    private SxNavMenuContext _context = null!;
    private bool _showFilterFlyout;
    /// <summary>
    /// Set whenever the flyout is shown; OnAfterRenderAsync consumes it once the flyout element
    /// exists in the DOM and the JS module has loaded.
    /// </summary>
    private bool _pendingFilterFlyoutPosition;
    /// <summary>
    /// Empty until the first position is calculated, so the flyout's first render carries no inline
    /// position.
    /// </summary>
    private string _filterFlyoutStyle = "";
    /// <summary>
    /// Holds the pending delayed close of the flyout; cancelling it keeps the flyout open.
    /// </summary>
    private CancellationTokenSource? _filterFlyoutCts;
    /// <summary>
    /// Stays null if the import fails, and then the flyout is never positioned.
    /// </summary>
    private IJSObjectReference? _jsPositionModule;
    private bool _isDisposed;

    /// <summary>
    /// The Guid suffix in "N" format keeps these ids distinct when several menus share a page; the
    /// JS positioning finds the anchor and the flyout by these ids.
    /// </summary>
    private readonly string _filterAnchorId = $"sx-nav-menu-filter-anchor-{Guid.NewGuid():N}";
    private readonly string _filterFlyoutId = $"sx-nav-menu-filter-flyout-{Guid.NewGuid():N}";

    /// <summary>
    /// Example: with _expanded true and the shell collapsed this is false; with
    /// ForceExpandedNavigation set it simply equals _expanded.
    /// </summary>
    private bool IsExpanded => _expanded && !EffectiveCollapsed;

    /// <summary>
    /// Whitespace-only text does not count as filtering; this only drives CSS classes.
    /// </summary>
    private bool IsFiltering => _filterEnabled && !string.IsNullOrWhiteSpace(_filterText);
    private bool ShowTopExpander => Collapsible && ExpanderPosition == NavMenuExpanderPosition.Top;
    private bool ShowToolbar => ShowFilter || ShowTopExpander;

    /// <summary>
    /// Sequence numbers are hard-coded constants, because Blazor's diffing needs them stable per
    /// source position; keep each one constant when editing. The tree is wrapped in a
    /// CascadingValue so nested items receive the context.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<SxNavMenuContext>>(0);
        builder.AddComponentParameter(1, "Value", _context);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(childBuilder =>
        {
            childBuilder.OpenElement(3, "nav");
            childBuilder.AddAttribute(4, "id", Id);
            childBuilder.AddAttribute(5, "class", GetClass());
            childBuilder.AddAttribute(6, "style", GetStyle());
            childBuilder.AddAttribute(7, "title", Title);
            // The cast to object? selects the object overload, so a null TabIndex renders no
            // attribute.
            childBuilder.AddAttribute(8, "tabindex", (object?)TabIndex);
            childBuilder.AddAttribute(9, "accesskey", AccessKey);
            childBuilder.AddAttribute(10, "aria-disabled", IsDisabled);
            childBuilder.AddMultipleAttributes(11, AdditionalAttributes);
            childBuilder.AddAttribute(12, "brinorex-blazor", true);
            childBuilder.AddContent(13, RenderToolbar());
            childBuilder.AddMarkupContent(14, "\n        ");

            childBuilder.OpenElement(15, "ul");
            childBuilder.AddAttribute(16, "class", "sx-nav-menu-tree");
            childBuilder.AddAttribute(17, "role", "tree");
            childBuilder.AddAttribute(18, "aria-label", Title);
            childBuilder.AddAttribute(19, "brinorex-blazor", true);
            childBuilder.AddContent(20, ChildContent);
            childBuilder.CloseElement();

            // The bottom expander goes inside the nav, after the tree; the top expander is
            // rendered by the toolbar instead.
            if (Collapsible && ExpanderPosition == NavMenuExpanderPosition.Bottom)
            {
                childBuilder.AddContent(21, RenderExpanderButton());
            }

            childBuilder.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        if (!_initialized)
        {
            // Example: Expanded false with InitiallyExpanded true starts the menu expanded.
            _expanded = Expanded || InitiallyExpanded;
            _initialized = true;
        }

        // When bound, the parent's value wins on every parameter set and overwrites any local
        // change that the parent did not echo back.
        if (ExpandedChanged.HasDelegate)
        {
            _expanded = Expanded;
        }

        // A collapsed state from the parameter or the shell always wins over both bound and local
        // expansion. IsExpanded applies it, so the local flag survives the outer collapse.

        UpdateFilterContext();
    }

    /// <summary>
    /// Typing non-blank text turns a disabled filter back on, but clearing the text never turns it
    /// off.
    /// </summary>
    private void HandleFilterChanged(string? value)
    {
        _filterText = value;
        if (!_filterEnabled && !string.IsNullOrWhiteSpace(value))
        {
            _filterEnabled = true;
        }

        UpdateFilterContext();
        StateHasChanged();
    }

    /// <summary>
    /// Turning the filter off keeps the typed text; the context then receives null, and turning it
    /// back on reapplies the same text.
    /// </summary>
    private void SetFilterActive(bool active)
    {
        _filterEnabled = active;
        UpdateFilterContext();
        StateHasChanged();
    }

    /// <summary>
    /// A click enables the filter and opens the flyout, whereas hovering only opens it.
    /// </summary>
    private void OpenCollapsedFilterFlyout()
    {
        _filterEnabled = true;
        UpdateFilterContext();
        ShowFilterFlyout();
        StateHasChanged();
    }

    /// <summary>
    /// The collapsed value is captured from IsExpanded at build time, so this must run after any
    /// change to expansion or filter state, or items see stale values. treeLevel 1 marks the top
    /// level, and setExpanded lets items change the menu's expansion.
    /// </summary>
    private void UpdateFilterContext()
    {
        var filterText = _filterEnabled ? _filterText : null;
        _context = new SxNavMenuContext(
            NavigationManager,
            ReNavigate,
            collapsed: !IsExpanded,
            disabled: IsDisabled,
            showIndentLine: ShowIndentLine,
            treeLevel: 1,
            filterText: filterText,
            onAction: OnAction,
            setExpanded: SetExpandedAsync,
            textOverflow: TextOverflow,
            maxTextLines: MaxTextLines,
            indentMode: IndentMode,
            itemLayout: ItemLayout);
    }

    /// <summary>
    /// Expands the menu when expansion is available.
    /// </summary>
    public async Task ExpandAsync()
    {
        // Under an outer collapse IsExpanded is false, so this still sets _expanded to true, but
        // nothing becomes visible until EffectiveCollapsed clears.
        if (!Collapsible || IsExpanded)
        {
            return;
        }

        await SetExpandedAsync(true);
    }

    /// <summary>
    /// Collapses the menu when expansion is available.
    /// </summary>
    public async Task CollapseAsync()
    {
        if (!Collapsible || !IsExpanded)
        {
            return;
        }

        await SetExpandedAsync(false);
    }

    /// <summary>
    /// Toggles the expanded state when expansion is available.
    /// </summary>
    public async Task ToggleAsync()
    {
        // Flips based on IsExpanded rather than _expanded; under a forced collapse this therefore
        // sets _expanded to true.
        if (!Collapsible)
        {
            return;
        }

        await SetExpandedAsync(!IsExpanded);
    }

    /// <summary>
    /// When bound, the value is only handed to the parent and nothing re-renders here; the new
    /// state arrives through OnParametersSet, which also overwrites _expanded, so a parent that
    /// ignores the callback reverts the change.
    /// </summary>
    private Task SetExpandedAsync(bool value)
    {
        _expanded = value;
        if (ExpandedChanged.HasDelegate)
        {
            return ExpandedChanged.InvokeAsync(value);
        }

        UpdateFilterContext();
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Handler for the expander button. Inside the shell it toggles the shell's collapse and leaves
    /// _expanded alone; the result comes back through the cascaded ShellContext.
    /// </summary>
    private async Task ToggleExpanded()
    {
        if (!Collapsible)
        {
            return;
        }

        if (IsShellNavigation && ShellContext?.ToggleCollapsed != null)
        {
            ShellContext.ToggleCollapsed.Invoke();
            return;
        }

        await SetExpandedAsync(!IsExpanded);
    }

    /// <summary>
    /// Renders nothing when there is neither a filter nor a top expander.
    /// </summary>
    private RenderFragment RenderToolbar() => builder =>
    {
        if (!ShowToolbar) return;

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", GetToolbarClass());
        builder.AddAttribute(24, "brinorex-blazor", true);

        if (ShowTopExpander)
        {
            builder.AddContent(25, RenderExpanderButton());
        }

        if (ShowFilter)
        {
            // Expanded menus show the filter inline; collapsed ones show a button with a flyout.
            if (IsExpanded)
            {
                builder.AddContent(26, RenderFilterInline());
            }
            else
            {
                builder.AddContent(27, RenderFilterCollapsed());
            }
        }

        builder.CloseElement();
    };

    /// <summary>
    /// The toggle and the search box share _filterEnabled and _filterText. The search style lets it
    /// fill the remaining row width, and its zero minimum width lets it shrink instead of
    /// overflowing.
    /// </summary>
    private RenderFragment RenderFilterInline() => builder =>
    {
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "sx-nav-menu-filter-inline");
        builder.AddAttribute(30, "brinorex-blazor", true);

        builder.OpenComponent<SxToggleButton>(31);
        builder.AddComponentParameter(32, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(33, "IconStart", "filter");
        builder.AddComponentParameter(34, "Size", ControlSize.Small);
        builder.AddComponentParameter(35, "Shape", ButtonShape.Circular);
        builder.AddComponentParameter(36, "IconOnly", true);
        builder.AddComponentParameter(37, "Value", _filterEnabled);
        builder.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<bool>(this, SetFilterActive));
        builder.AddComponentParameter(39, "Class", GetFilterToggleClass());
        builder.AddComponentParameter(40, "AriaLabel", _filterEnabled ? "Disable filter" : "Enable filter");
        builder.CloseComponent();

        builder.AddMarkupContent(41, "\n            ");

        builder.OpenComponent<SxSearch>(42);
        builder.AddComponentParameter(43, "Value", _filterText);
        builder.AddComponentParameter(44, "ValueChanged", EventCallback.Factory.Create<string>(this, HandleFilterChanged));
        builder.AddComponentParameter(45, "Borderless", true);
        builder.AddComponentParameter(46, "HideIcon", true);
        builder.AddComponentParameter(47, "Placeholder", ResolvedFilterPlaceholder);
        builder.AddComponentParameter(48, "AriaLabel", ResolvedFilterAriaLabel);
        builder.AddComponentParameter(49, "Class", GetFilterInputClass());
        builder.AddComponentParameter(50, "Style", "flex: 1 1 0; min-width: 0; width: 0");
        builder.CloseComponent();

        builder.CloseElement();
    };

    /// <summary>
    /// The hover handlers sit on the wrapper around the button and the flyout; the flyout has its
    /// own handlers so that entering it cancels a pending close.
    /// </summary>
    private RenderFragment RenderFilterCollapsed() => builder =>
    {
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "sx-nav-menu-filter-collapsed");
        builder.AddAttribute(53, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, HandleFilterMouseEnter));
        builder.AddAttribute(54, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, HandleFilterMouseLeave));
        builder.AddAttribute(55, "brinorex-blazor", true);

        builder.OpenComponent<SxButton>(56);
        builder.AddComponentParameter(57, "Id", _filterAnchorId);
        builder.AddComponentParameter(58, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(59, "IconStart", "filter");
        builder.AddComponentParameter(60, "Size", ControlSize.Small);
        builder.AddComponentParameter(61, "Shape", ButtonShape.Circular);
        builder.AddComponentParameter(62, "IconOnly", true);
        builder.AddComponentParameter(63, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCollapsedFilterFlyout));
        builder.AddComponentParameter(64, "Class", GetCollapsedFilterToggleClass());
        builder.AddComponentParameter(65, "AriaLabel", ResolvedFilterAriaLabel);
        builder.CloseComponent();

        // Rendered only while shown; positioning happens in OnAfterRenderAsync after this element
        // exists.
        if (_showFilterFlyout)
        {
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "id", _filterFlyoutId);
            builder.AddAttribute(68, "class", "sx-nav-menu-filter-flyout");
            builder.AddAttribute(69, "style", _filterFlyoutStyle);
            builder.AddAttribute(70, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, HandleFilterFlyoutMouseEnter));
            builder.AddAttribute(71, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, HandleFilterFlyoutMouseLeave));
            builder.AddAttribute(72, "brinorex-blazor", true);

            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "sx-nav-menu-filter-flyout-content");
            builder.AddAttribute(75, "brinorex-blazor", true);

            builder.OpenComponent<SxSearch>(76);
            builder.AddComponentParameter(77, "Value", _filterText);
            builder.AddComponentParameter(78, "ValueChanged", EventCallback.Factory.Create<string>(this, HandleFilterChanged));
            builder.AddComponentParameter(79, "Borderless", true);
            builder.AddComponentParameter(80, "HideIcon", true);
            builder.AddComponentParameter(81, "Autofocus", true);
            builder.AddComponentParameter(82, "Placeholder", ResolvedFilterPlaceholder);
            builder.AddComponentParameter(83, "AriaLabel", ResolvedFilterAriaLabel);
            builder.AddComponentParameter(84, "Class", GetFilterInputClass());
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>
    /// Inset-style shell navigation uses a different icon from the default "bars".
    /// </summary>
    private string ExpanderIconName =>
        IsShellNavigation && (ShellContext?.IsInsetStyle ?? false)
            ? "table-columns"
            : "bars";

    private RenderFragment RenderExpanderButton() => builder =>
    {
        builder.OpenComponent<SxButton>(85);
        builder.AddComponentParameter(86, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(87, "Shape", ButtonShape.Circular);
        builder.AddComponentParameter(88, "Size", ControlSize.Small);
        builder.AddComponentParameter(89, "IconOnly", true);
        // A custom ExpanderContent replaces the icon rather than adding to it.
        builder.AddComponentParameter(90, "IconStart", ExpanderContent == null ? ExpanderIconName : null);
        builder.AddComponentParameter(91, "AriaLabel", Title);
        builder.AddComponentParameter(92, "Disabled", IsDisabled);
        builder.AddComponentParameter(93, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleExpanded));
        builder.AddComponentParameter(94, "Class", "sx-nav-menu-expander");
        builder.AddComponentParameter(95, "aria-expanded", IsExpanded ? "true" : "false");

        builder.AddAttribute(96, "ChildContent", (RenderFragment)(childBuilder =>
        {
            if (ExpanderContent != null)
            {
                childBuilder.AddContent(97, ExpanderContent);
            }
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Example: Orientation.Vertical yields "sx-nav-menu--vertical", because ToString returns the
    /// member name, which is then lower-cased.
    /// </summary>
    private string GetClass()
    {
        return CombineClass(
            "sx-nav-menu",
            $"sx-nav-menu--{Orientation.ToString().ToLower()}",
            IsExpanded ? "sx-nav-menu--expanded" : "sx-nav-menu--collapsed",
            ExpanderPosition == NavMenuExpanderPosition.Bottom ? "sx-nav-menu--expander-bottom" : null,
            IsDisabled ? "sx-is-disabled" : null,
            IsFiltering ? "sx-nav-menu--filtering" : null,
            IndentMode == TreeIndentMode.Flat ? "sx-nav-menu--flat" : null);
    }

    private string GetStyle()
    {
        // Example: Width 280 while expanded gives "width: 280px"; while collapsed no width is
        // emitted.
        var widthStyle = IsExpanded && Width.HasValue ? $"width: {Width}px" : null;
        var indentStyle = string.IsNullOrWhiteSpace(IndentWidth) ? null : $"--sx-nav-menu-indent: {IndentWidth}";
        var collapsedStyle = string.IsNullOrWhiteSpace(CollapsedWidth) ? null : $"--sx-nav-menu-collapsed-width: {CollapsedWidth}";
        return CombineStyle(widthStyle, indentStyle, collapsedStyle);
    }

    private string GetToolbarClass()
    {
        return CombineClass(
            "sx-nav-menu-toolbar",
            IsExpanded ? "sx-is-expanded" : "sx-is-collapsed",
            ShowTopExpander ? "sx-nav-menu-toolbar--with-expander" : null);
    }

    private string GetFilterInputClass()
    {
        return CombineClass(
            "sx-nav-menu-filter-input",
            !_filterEnabled ? "sx-nav-menu-filter-input--inactive" : null);
    }

    /// <summary>
    /// Example: while filtering, with the extra class, this returns "sx-nav-menu-filter-toggle
    /// sx-nav-menu-filter-toggle--active sx-nav-menu-filter-trigger".
    /// </summary>
    private string GetFilterToggleClass(string? extraClass = null)
    {
        var classes = "sx-nav-menu-filter-toggle";
        if (IsFiltering)
        {
            classes += " sx-nav-menu-filter-toggle--active";
        }

        if (!string.IsNullOrWhiteSpace(extraClass))
        {
            classes += " " + extraClass;
        }

        return classes;
    }

    private string GetCollapsedFilterToggleClass() => GetFilterToggleClass("sx-nav-menu-filter-trigger");

    /// <summary>
    /// Resolution order: explicit placeholder, then the zh variant under a zh UI culture, then the
    /// localized default.
    /// </summary>
    private string ResolvedFilterPlaceholder
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(FilterPlaceholder))
            {
                return FilterPlaceholder!;
            }

            return !string.IsNullOrWhiteSpace(FilterPlaceholderZh) && IsZhCulture
                ? FilterPlaceholderZh!
                : L["NavMenu.Filter"];
        }
    }

    private string ResolvedFilterAriaLabel
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(FilterAriaLabel))
            {
                return FilterAriaLabel!;
            }

            return !string.IsNullOrWhiteSpace(FilterAriaLabelZh) && IsZhCulture
                ? FilterAriaLabelZh!
                : L["NavMenu.FilterNavigation"];
        }
    }

    /// <summary>
    /// Matches names such as "zh-CN" or "zh-Hant" without regard to case; any other culture falls
    /// through to the localizer.
    /// </summary>
    private bool IsZhCulture =>
        System.Globalization.CultureInfo.CurrentUICulture.Name
            .StartsWith("zh", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The import is started without awaiting so the first render is not held up; once loaded, it
    /// triggers a re-render that can apply a pending position. The flag is cleared before awaiting,
    /// so the re-render caused by positioning does not position again.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _ = InitializePositionModuleAsync();
        }

        if (_showFilterFlyout && _pendingFilterFlyoutPosition && _jsPositionModule != null)
        {
            _pendingFilterFlyoutPosition = false;
            await UpdateFilterFlyoutPositionAsync();
        }
    }

    /// <summary>
    /// On failure the error is only logged and the module stays null, so the flyout keeps its
    /// unpositioned style.
    /// </summary>
    private async Task InitializePositionModuleAsync()
    {
        try
        {
            _jsPositionModule = await JSRuntime.InvokeAsync<IJSObjectReference>("import", BrinoRexJsModulePaths.MenuPositionForHost);
            // Skips the re-render if the component was disposed while the import was in flight.
            if (!_isDisposed) await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Failed to load menu position module: " + ex.Message);
        }
    }

    private void HandleFilterMouseEnter()
    {
        ShowFilterFlyout();
        StateHasChanged();
    }

    /// <summary>
    /// Cancelling here means re-entering within the close delay keeps the flyout open; callers must
    /// request the re-render themselves.
    /// </summary>
    private void ShowFilterFlyout()
    {
        _filterFlyoutCts?.Cancel();
        _filterFlyoutCts = null;
        _showFilterFlyout = true;
        _pendingFilterFlyoutPosition = true;
    }

    /// <summary>
    /// Each leave replaces any pending close with a new 150 ms delay; if nothing cancels it, the
    /// flyout hides. Cancellation makes Task.Delay throw TaskCanceledException, which is caught
    /// below.
    /// </summary>
    private async Task HandleFilterMouseLeave()
    {
        _filterFlyoutCts?.Cancel();
        _filterFlyoutCts = new CancellationTokenSource();
        var ct = _filterFlyoutCts.Token;

        try
        {
            await Task.Delay(150, ct);

            if (!ct.IsCancellationRequested)
            {
                _showFilterFlyout = false;
                _pendingFilterFlyoutPosition = false;
                StateHasChanged();
            }
        }
        catch (TaskCanceledException)
        {
            // Expected when mouse re-enters.
        }
    }

    /// <summary>
    /// Entering the flyout cancels the close started when the mouse left the button area.
    /// </summary>
    private void HandleFilterFlyoutMouseEnter()
    {
        _filterFlyoutCts?.Cancel();
        _filterFlyoutCts = null;
    }

    private async Task HandleFilterFlyoutMouseLeave()
    {
        await HandleFilterMouseLeave();
    }

    /// <summary>
    /// Asks the JS module to place the flyout to the right of the anchor, aligned at its start; the
    /// two token values name CSS custom properties for the offset and the viewport padding.
    /// </summary>
    private async Task UpdateFilterFlyoutPositionAsync()
    {
        if (_isDisposed || _jsPositionModule == null) return;

        try
        {
            var position = await _jsPositionModule.InvokeAsync<FilterFlyoutPosition>(
                "calculateMenuPosition",
                _filterAnchorId,
                _filterFlyoutId,
                new Dictionary<string, object?>
                {
                    ["preferredPlacement"] = "right",
                    ["preferredAlignment"] = "start",
                    ["offsetToken"] = "--sx-nav-menu-flyout-offset",
                    ["viewportPaddingToken"] = "--sx-spacing-s"
                });

            // Invariant formatting keeps "." as the decimal separator in any culture, e.g. 12.5
            // stays "12.5px" and does not become "12,5px".
            _filterFlyoutStyle = FormattableString.Invariant($"position: fixed; top: {position.Top}px; left: {position.Left}px;");
            StateHasChanged();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Filter flyout positioning error: " + ex.Message);
            // If positioning fails, the flyout falls back to a fixed spot 100px from the top and
            // left of the viewport.
            _filterFlyoutStyle = $"position: fixed; top: 100px; left: 100px;";
            StateHasChanged();
        }
    }

    /// <summary>
    /// The flag is set first so an in-flight import or positioning call skips its re-render; errors
    /// from disposing the JS module are ignored.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _isDisposed = true;
        _filterFlyoutCts?.Cancel();

        if (_jsPositionModule != null)
        {
            try { await _jsPositionModule.DisposeAsync(); }
            catch { }
        }
    }

    /// <summary>
    /// Receives the top and left values returned by calculateMenuPosition, in pixels.
    /// </summary>
    private sealed class FilterFlyoutPosition
    {
        public double Top { get; set; }
        public double Left { get; set; }
    }
}

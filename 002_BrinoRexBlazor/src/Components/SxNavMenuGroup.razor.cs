/*
 * Renders one expandable group of a tree-style navigation menu as an li holding a header (an
 * anchor when Href is set, otherwise a button-role div), a nested child list and, while the menu
 * is collapsed, a hover flyout that renders the same children again. Each parameter set decides
 * expansion (uncontrolled, controlled through ExpandedChanged, forced shut by Collapsed, or forced
 * open when a filter query starts or changes), rebuilds the child and flyout menu contexts, and
 * registers Href with an optional route registry. Header clicks and keys either toggle expansion
 * or run ActivateAsync, which raises the selection and action callbacks and then navigates through
 * the app shell or NavigationManager. Flyout placement comes from a JavaScript module imported
 * after the first render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Components;

public class SxNavMenuGroup : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Menu-wide state cascaded from the enclosing menu or parent group: level, filter text,
    /// collapsed and disabled flags, layout and the shared OnAction callback. When it is null, the
    /// level falls back to 1 and no child contexts are built.
    /// </summary>
    [CascadingParameter]
    private SxNavMenuContext? MenuContext { get; set; }

    /// <summary>
    /// Used only to resolve the optional ISxAppShellRouteRegistry, so the component still works
    /// when no registry is registered.
    /// </summary>
    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = default!;

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    /// <summary>
    /// When present, route matching and navigation go through the shell; when null, IsActive
    /// compares URIs itself and ActivateAsync calls NavigationManager directly.
    /// </summary>
    [CascadingParameter]
    private SxAppShellNavigationContext? AppShellNavigation { get; set; }

    /// <summary>
    /// Only read for its CloseDrawerAfterNavigation delegate, which runs after a route-backed
    /// activation.
    /// </summary>
    [CascadingParameter]
    private SxAppShellContext? ShellContext { get; set; }

    /// <summary>
    /// Decides whether this group's Href is registered as a primary navigation route in
    /// UpdateRouteRegistration.
    /// </summary>
    [CascadingParameter]
    private SxAppShellRouteRegistrationContext? RouteRegistrationContext { get; set; }

    // ---- parameters ----

    [Parameter]
    public string? Text { get; set; }

    /// <summary>
    /// When set, the header renders as an anchor, a click activates (navigates) instead of
    /// toggling, and the separate expander icon becomes the only way to expand by mouse.
    /// </summary>
    [Parameter]
    public string? Href { get; set; }

    [Parameter]
    public string? IconName { get; set; }

    [Parameter]
    public IconStyle IconStyle { get; set; } = IconStyle.Regular;

    [Parameter]
    public RenderFragment? IconContent { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Combined with route matching in IsSelected, so a group can show as selected while this stays
    /// false.
    /// </summary>
    [Parameter]
    public bool Selected { get; set; }

    [Parameter]
    public EventCallback<bool> SelectedChanged { get; set; }

    /// <summary>
    /// Controls whether the group is expanded. Supports both controlled (with ExpandedChanged)
    /// and uncontrolled (initial value only) usage.
    /// </summary>
    [Parameter]
    public bool Expanded { get; set; }

    /// <summary>
    /// Having any delegate here switches the group to controlled mode: OnParametersSet copies
    /// Expanded into the internal state on every parameter set.
    /// </summary>
    [Parameter]
    public EventCallback<bool> ExpandedChanged { get; set; }

    /// <summary>
    /// Read only on the first parameter set; after that only Expanded (in controlled mode) or user
    /// toggles change the state.
    /// </summary>
    [Parameter]
    public bool InitiallyExpanded { get; set; }

    /// <summary>Collapses this group regardless of <see cref="Expanded"/>.</summary>
    [Parameter]
    public bool Collapsed { get; set; }

    /// <summary>Width of the group header in pixels.</summary>
    [Parameter]
    public int? Width { get; set; }

    /// <summary>
    /// Either this flag or the menu-wide ShowIndentLine turns the indent line on; this one cannot
    /// turn off a line the menu asked for.
    /// </summary>
    [Parameter]
    public bool ShowIndentLine { get; set; }

    /// <summary>Value associated with this item (e.g. fruit:apple).</summary>
    [Parameter]
    public object? Value { get; set; }

    /// <summary>Aliases used by filtering in addition to Text, Title, Href and Value.</summary>
    [Parameter]
    public IEnumerable<string>? SearchAliases { get; set; }

    /// <summary>
    /// Raised before the menu-level OnAction when the group activates, with the same args instance.
    /// </summary>
    [Parameter]
    public EventCallback<SxNavMenuActionArgs> OnAction { get; set; }

    /// <summary>Optional fixed actions rendered in the header.</summary>
    [Parameter]
    public RenderFragment? HeaderActions { get; set; }

    /// <summary>Controls where header actions are rendered relative to the icon.</summary>
    [Parameter]
    public TreeItemActionsPlacement HeaderActionsPlacement { get; set; } = TreeItemActionsPlacement.BeforeAndAfterIcon;

    /// <summary>
    /// Optional context menu rendered for the header. When provided, the existing header content is used as trigger.
    /// </summary>
    [Parameter]
    public RenderFragment? HeaderContextMenu { get; set; }

    /// <summary>Accessible label for the generated header context menu trigger.</summary>
    [Parameter]
    public string? HeaderContextMenuAriaLabel { get; set; }

    /// <summary>
    /// Controls whether opening the header context menu should activate the header content.
    /// </summary>
    [Parameter]
    public bool ActivateOnContextMenuOpen { get; set; }

    /// <summary>
    /// Optional application-defined tab or navigation key. When omitted, route-backed groups use Href for compatibility.
    /// </summary>
    [Parameter]
    public string? TabKey { get; set; }

    /// <summary>Optional tri-state navigation target passed to shell or standalone navigation.</summary>
    [Parameter]
    public SxNavMenuNavigationTarget NavigationTarget { get; set; }

    /// <summary>Icon name used for generated header context menu triggers. Defaults to vertical dots.</summary>
    [Parameter]
    public string HeaderContextMenuIcon { get; set; } = "ellipsis-vertical";

    /// <summary>Matches NavLink behavior for href-based groups.</summary>
    [Parameter]
    public NavLinkMatch Match { get; set; } = NavLinkMatch.All;

    /// <summary>Per-instance override of the menu's <see cref="SxNavMenu.IndentMode"/>.</summary>
    [Parameter]
    public TreeIndentMode? IndentModeOverride { get; set; }

    /// <summary>
    /// True whenever ChildContent is supplied, even if that content renders no items; this alone
    /// enables expansion, the expander and the flyout.
    /// </summary>
    private bool HasChildren => ChildContent is not null;
    /// <summary>
    /// Whitespace-only filter text counts as not filtering, which matches IsMatch treating a
    /// trimmed empty query as matching everything.
    /// </summary>
    private bool IsFiltering => !string.IsNullOrWhiteSpace(MenuContext?.FilterText);

    /// <summary>
    /// Resolution order is the per-instance override, then the menu's mode, then Normal when there
    /// is no menu context.
    /// </summary>
    private TreeIndentMode EffectiveIndentMode => IndentModeOverride ?? MenuContext?.IndentMode ?? TreeIndentMode.Normal;
    /// <summary>
    /// The component's own expansion state, seeded once from Expanded or InitiallyExpanded and
    /// later overwritten by controlled parameters, Collapsed or user toggles.
    /// </summary>
    private bool _expanded;
    private bool _initialized;
    /// <summary>
    /// Flyout visibility and a flag asking OnAfterRenderAsync to measure it once it exists in the
    /// DOM.
    /// </summary>
    private bool _showFlyout;
    private bool _pendingFlyoutPosition;
    /// <summary>
    /// Pending hide delay; cancelling it keeps the flyout open when the pointer moves between the
    /// header and the flyout.
    /// </summary>
    private CancellationTokenSource? _flyoutCts;
    /// <summary>
    /// Inline position for the flyout, filled by UpdateFlyoutPositionAsync; empty until the first
    /// measurement.
    /// </summary>
    private string _flyoutStyle = "";
    /// <summary>
    /// Contexts cascaded to the inline child list and to the flyout copy of the children; rebuilt
    /// on every parameter set from MenuContext.
    /// </summary>
    private SxNavMenuContext? _childContext;
    private SxNavMenuContext? _flyoutContext;
    /// <summary>
    /// Set asynchronously after the first render; until then flyout positioning uses a fixed
    /// fallback.
    /// </summary>
    private IJSObjectReference? _jsPositionModule;
    /// <summary>
    /// Per-instance DOM ids so the JavaScript positioning call can find this header and its flyout,
    /// and a per-instance key for route registration.
    /// </summary>
    private readonly string _anchorId = $"sx-nav-menu-anchor-{Guid.NewGuid():N}";
    private readonly string _flyoutId = $"sx-nav-menu-flyout-{Guid.NewGuid():N}";
    private readonly string _routeRegistrationId = $"nav-group-{Guid.NewGuid():N}";
    private bool _isDisposed;
    /// <summary>
    /// Filtering state from the previous parameter set, used to detect when filtering starts, when
    /// its text changes and when it ends.
    /// </summary>
    private bool _wasFiltering;
    /// <summary>
    /// While filtering, this overrides _expanded so search results open groups without touching the
    /// state the user had before filtering; null means no override.
    /// </summary>
    private bool? _filterExpandedOverride;
    /// <summary>
    /// Records whether the parent passed IconStyle at all, so a default Regular can be told apart
    /// from an explicit Regular.
    /// </summary>
    private bool _hasExplicitIconStyle;
    private string? _lastFilterText;

    /// <summary>
    /// Collapsed always wins; otherwise a filter override, when present, wins over the stored
    /// state.
    /// </summary>
    private bool IsExpanded => !Collapsed && (_filterExpandedOverride ?? _expanded);

    /// <summary>
    /// True when the whole menu is in its narrow collapsed mode, which hides the inline children
    /// and enables the hover flyout.
    /// </summary>
    private bool IsCollapsedMode => MenuContext?.IsCollapsed == true;

    private bool IsActive
    {
        get
        {
            if (AppShellNavigation is null)
            {
                return !string.IsNullOrWhiteSpace(Href) &&
                       (NavigationManager.Uri.Equals(NavigationManager.ToAbsoluteUri(Href).ToString(),
                            Match == NavLinkMatch.All ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) ||
                        (Match == NavLinkMatch.Prefix && Href != "/" &&
                         NavigationManager.Uri.StartsWith(NavigationManager.ToAbsoluteUri(Href).ToString(), StringComparison.OrdinalIgnoreCase)));
            }

            return AppShellNavigation.IsMatch(Href, Match);
        }
    }

    private bool IsSelected => Selected || IsActive;

    /// <summary>
    /// Null when there are no children, so the aria-expanded attribute is left out for groups that
    /// cannot expand.
    /// </summary>
    private string? AriaExpanded => HasChildren ? IsExpanded ? "true" : "false" : null;

    /// <summary>
    /// Builds the li; the fixed sequence numbers let Blazor diff the anchor and div branches as
    /// distinct structures, so each branch keeps its own numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", GetItemClass());
        builder.AddAttribute(2, "style", GetItemStyle());
        builder.AddAttribute(3, "role", "treeitem");
        builder.AddAttribute(4, "aria-expanded", AriaExpanded);
        builder.AddAttribute(5, "aria-selected", IsSelected ? "true" : "false");
        builder.AddAttribute(6, "aria-disabled", IsDisabled || MenuContext?.IsDisabled == true);
        builder.AddAttribute(7, "aria-level", GetAriaLevel());
        // A null value leaves the attribute out, so data-show-line appears only when the line is
        // on.
        builder.AddAttribute(8, "data-show-line", ShouldShowIndentLine() ? "true" : null);
        builder.AddAttribute(9, "data-level", GetAriaLevel());
        // Only marks whether this group matches the current filter; hiding is left to styles.
        builder.AddAttribute(10, "data-filter-match", IsMatch() ? "true" : "false");
        // Hover handlers sit on the li rather than the header, so moving onto the flyout (a child
        // of the li) does not count as leaving.
        builder.AddAttribute(11, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, HandleMouseEnter));
        builder.AddAttribute(12, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, HandleMouseLeave));
        builder.AddAttribute(13, "brinorex-blazor");

        if (!string.IsNullOrWhiteSpace(Href))
        {
            builder.OpenElement(14, "a");
            builder.AddAttribute(15, "id", _anchorId);
            builder.AddAttribute(16, "class", GetHeaderClass());
            builder.AddAttribute(17, "style", GetStyle());
            builder.AddAttribute(18, "title", IsCollapsedMode && HasChildren ? Text : Title);
            builder.AddAttribute(19, "tabindex", TabIndex.GetValueOrDefault());
            builder.AddAttribute(20, "accesskey", AccessKey);
            builder.AddAttribute(21, "role", "link");
            builder.AddAttribute(22, "href", Href);
            builder.AddAttribute(23, "aria-current", IsSelected ? "page" : null);
            builder.AddAttribute(24, "aria-expanded", AriaExpanded);
            builder.AddAttribute(25, "aria-disabled", IsDisabled || MenuContext?.IsDisabled == true);
            builder.AddMultipleAttributes(26, AdditionalAttributes);
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleHeaderClick));
            // Stops the browser from following the href itself; ActivateAsync performs navigation
            // so callbacks, shell routing and drawer closing run first.
            builder.AddEventPreventDefaultAttribute(28, "onclick", true);
            builder.AddAttribute(29, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
            builder.AddAttribute(30, "brinorex-blazor");
            builder.AddContent(31, RenderHeaderContent());
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "id", _anchorId);
            builder.AddAttribute(34, "class", GetHeaderClass());
            builder.AddAttribute(35, "style", GetStyle());
            builder.AddAttribute(36, "title", IsCollapsedMode && HasChildren ? Text : Title);
            builder.AddAttribute(37, "tabindex", TabIndex.GetValueOrDefault());
            builder.AddAttribute(38, "accesskey", AccessKey);
            builder.AddAttribute(39, "role", "button");
            builder.AddAttribute(40, "aria-expanded", AriaExpanded);
            builder.AddAttribute(41, "aria-disabled", IsDisabled || MenuContext?.IsDisabled == true);
            builder.AddMultipleAttributes(42, AdditionalAttributes);
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleHeaderClick));
            builder.AddAttribute(44, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
            builder.AddAttribute(45, "brinorex-blazor");
            builder.AddContent(46, RenderHeaderContent());
            builder.CloseElement();
        }

        // The child list is always rendered when children exist and is only hidden, so child
        // components keep their state across toggles.
        if (HasChildren)
        {
            builder.AddMarkupContent(47, "<span class=\"sx-nav-menu-line-vertical\" aria-hidden=\"true\" brinorex-blazor></span>\n        ");
            // Children receive _childContext, which carries the next level, so nested groups and
            // items report their depth from it.
            builder.OpenComponent<CascadingValue<SxNavMenuContext>>(48);
            builder.AddComponentParameter(49, nameof(CascadingValue<SxNavMenuContext>.Value), _childContext);
            builder.AddComponentParameter(50, nameof(CascadingValue<SxNavMenuContext>.ChildContent), (RenderFragment)(itemsBuilder =>
            {
                itemsBuilder.OpenElement(51, "ul");
                itemsBuilder.AddAttribute(52, "class", GetGroupItemsClass());
                itemsBuilder.AddAttribute(53, "role", "group");
                // Hidden when collapsed, and also in collapsed menu mode, where the flyout shows
                // the children instead.
                itemsBuilder.AddAttribute(54, "hidden", !IsExpanded || IsCollapsedMode);
                itemsBuilder.AddAttribute(55, "data-show-line", ShouldShowIndentLine() ? "true" : null);
                itemsBuilder.AddAttribute(56, "brinorex-blazor");
                itemsBuilder.AddContent(57, ChildContent);
                itemsBuilder.CloseElement();
            }));
            builder.CloseComponent();
        }

        // The flyout renders ChildContent a second time with _flyoutContext, which turns off
        // collapsed mode and indent lines so the items show in full.
        if (HasChildren && IsCollapsedMode && _showFlyout)
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "id", _flyoutId);
            builder.AddAttribute(60, "class", "sx-nav-menu-flyout");
            builder.AddAttribute(61, "style", _flyoutStyle);
            builder.AddAttribute(62, "role", "menu");
            builder.AddAttribute(63, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, HandleFlyoutMouseEnter));
            builder.AddAttribute(64, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, HandleFlyoutMouseLeave));
            builder.AddAttribute(65, "brinorex-blazor");
            builder.OpenElement(66, "button");
            builder.AddAttribute(67, "type", "button");
            builder.AddAttribute(68, "class", "sx-nav-menu-flyout-header");
            builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissFlyout));
            // Keeps the dismiss click from bubbling to ancestor handlers.
            builder.AddEventStopPropagationAttribute(70, "onclick", true);
            builder.AddAttribute(71, "brinorex-blazor");
            builder.AddContent(72, Text);
            builder.CloseElement();
            builder.AddMarkupContent(73, "\n            ");
            builder.OpenComponent<CascadingValue<SxNavMenuContext>>(74);
            builder.AddComponentParameter(75, nameof(CascadingValue<SxNavMenuContext>.Value), _flyoutContext);
            builder.AddComponentParameter(76, nameof(CascadingValue<SxNavMenuContext>.ChildContent), (RenderFragment)(flyoutBuilder =>
            {
                // Re-cascades the app shell navigation context around the flyout copy of the
                // children.
                flyoutBuilder.OpenComponent<CascadingValue<SxAppShellNavigationContext>>(77);
                flyoutBuilder.AddComponentParameter(78, nameof(CascadingValue<SxAppShellNavigationContext>.Value), AppShellNavigation);
                flyoutBuilder.AddComponentParameter(79, nameof(CascadingValue<SxAppShellNavigationContext>.ChildContent), (RenderFragment)(shellBuilder =>
                {
                    shellBuilder.OpenElement(80, "ul");
                    shellBuilder.AddAttribute(81, "class", "sx-nav-menu-flyout-items");
                    shellBuilder.AddAttribute(82, "role", "group");
                    shellBuilder.AddAttribute(83, "brinorex-blazor");
                    shellBuilder.AddContent(84, ChildContent);
                    shellBuilder.CloseElement();
                }));
                flyoutBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// ParameterView only holds the parameters the parent supplied in this render, so the flag
    /// resets if the parent later stops passing IconStyle.
    /// </summary>
    public override Task SetParametersAsync(ParameterView parameters)
    {
        _hasExplicitIconStyle = parameters.TryGetValue<IconStyle>(nameof(IconStyle), out _);
        return base.SetParametersAsync(parameters);
    }

    /// <summary>
    /// Runs on every parameter set, so the order of steps below decides which source of expansion
    /// wins: seed once, then controlled value, then Collapsed forcing false.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!_initialized)
        {
            _expanded = Expanded || InitiallyExpanded;
            _initialized = true;
        }

        if (ExpandedChanged.HasDelegate)
        {
            // Controlled mode: the parent's value replaces any local toggle on each render.
            _expanded = Expanded;
        }

        if (Collapsed)
        {
            _expanded = false;
        }

        // Filter handling only matters for groups that can expand; leaf-like groups skip it.
        if (HasChildren)
        {
            var filterText = MenuContext?.FilterText;
            if (IsFiltering)
            {
                // Forces the group open when filtering begins or the query text changes, even if
                // the user closed it for the previous query. Example: typing "ap" opens the group;
                // closing it and then typing "app" opens it again.
                if (!_wasFiltering || !string.Equals(filterText, _lastFilterText, StringComparison.Ordinal))
                {
                    _filterExpandedOverride = true;
                }
            }
            else if (_wasFiltering)
            {
                // Ending the filter drops the override, so the group returns to the state it had
                // before filtering.
                _filterExpandedOverride = null;
            }

            _lastFilterText = filterText;
            _wasFiltering = IsFiltering;
        }

        // Both contexts are new instances on every parameter set, which gives the cascading values
        // a new reference each time.
        if (MenuContext is not null)
        {
            _childContext = new SxNavMenuContext(
                MenuContext.NavigationManager,
                MenuContext.ReNavigate,
                MenuContext.IsCollapsed,
                MenuContext.IsDisabled,
                MenuContext.ShowIndentLine,
                MenuContext.Level + 1,
                MenuContext.FilterText,
                MenuContext.OnAction,
                MenuContext.SetExpanded,
                MenuContext.TextOverflow,
                MenuContext.MaxTextLines,
                EffectiveIndentMode,
                MenuContext.ItemLayout);
            // Flyout children are rendered as if the menu were expanded, without indent lines and
            // with Normal indentation, whatever this group's indent mode is.
            _flyoutContext = new SxNavMenuContext(
                MenuContext.NavigationManager,
                MenuContext.ReNavigate,
                false,
                MenuContext.IsDisabled,
                false,
                MenuContext.Level + 1,
                MenuContext.FilterText,
                MenuContext.OnAction,
                MenuContext.SetExpanded,
                MenuContext.TextOverflow,
                MenuContext.MaxTextLines,
                TreeIndentMode.Normal,
                MenuContext.ItemLayout);
        }

        // Registration runs on every parameter set so a changed Href or tree context is reflected
        // in the registry.
        UpdateRouteRegistration();
    }

    /// <summary>
    /// Flyout measurement waits until after render because the flyout element only exists in the
    /// DOM once _showFlyout has been rendered.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // The module import is started without awaiting, so first render completes at once;
            // the import re-renders this component itself when it finishes.
            _ = InitializePositionModuleAsync();
        }

        if (_showFlyout && _pendingFlyoutPosition)
        {
            // Cleared before the await so a render triggered during positioning does not start a
            // second measurement.
            _pendingFlyoutPosition = false;
            await UpdateFlyoutPositionAsync();
        }
    }

    private async Task InitializePositionModuleAsync()
    {
        try
        {
            _jsPositionModule = await JSRuntime.InvokeAsync<IJSObjectReference>(
                "import", BrinoRexJsModulePaths.MenuPositionForHost);
            // Skips the re-render when the component was disposed while the import was in flight.
            if (!_isDisposed)
            {
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Failed to load menu position module: " + ex.Message);
        }
    }

    /// <summary>
    /// Only acts in collapsed menu mode for groups with children; cancels any pending hide and asks
    /// for a new position after the next render.
    /// </summary>
    private void HandleMouseEnter()
    {
        if (!IsCollapsedMode || !HasChildren)
        {
            return;
        }

        _flyoutCts?.Cancel();
        _flyoutCts = null;
        _showFlyout = true;
        _pendingFlyoutPosition = true;
        StateHasChanged();
    }

    /// <summary>
    /// Hides the flyout after a 150 ms delay unless something cancels the token first. The delay
    /// gives the pointer time to reach the flyout, whose mouseenter cancels it.
    /// </summary>
    private async Task HandleMouseLeave()
    {
        if (!IsCollapsedMode || !HasChildren)
        {
            return;
        }

        _flyoutCts?.Cancel();
        // Replacing the source means only the latest leave can hide the flyout; earlier delays are
        // cancelled.
        _flyoutCts = new CancellationTokenSource();
        var token = _flyoutCts.Token;

        try
        {
            await Task.Delay(150, token);
            if (!token.IsCancellationRequested)
            {
                _showFlyout = false;
                _pendingFlyoutPosition = false;
                StateHasChanged();
            }
        }
        catch (TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// Keeps the flyout open while the pointer is over it by cancelling the pending hide from the
    /// header leave.
    /// </summary>
    private void HandleFlyoutMouseEnter()
    {
        _flyoutCts?.Cancel();
        _flyoutCts = null;
    }

    /// <summary>
    /// Leaving the flyout follows the same delayed hide as leaving the header, including the
    /// collapsed-mode check.
    /// </summary>
    private async Task HandleFlyoutMouseLeave()
    {
        await HandleMouseLeave();
    }

    /// <summary>
    /// Hides at once, with no delay; there is no explicit StateHasChanged call here, so the hidden
    /// state shows on the next render.
    /// </summary>
    private void DismissFlyout()
    {
        _flyoutCts?.Cancel();
        _flyoutCts = null;
        _showFlyout = false;
        _pendingFlyoutPosition = false;
    }

    /// <summary>
    /// Asks the JavaScript module to place the flyout to the right of the header, aligned to its
    /// start, with offset and viewport padding given as CSS custom property names.
    /// </summary>
    private async Task UpdateFlyoutPositionAsync()
    {
        if (_isDisposed)
        {
            return;
        }

        // Before the module has loaded, the flyout is shown at a fixed fallback position.
        if (_jsPositionModule is null)
        {
            _flyoutStyle = "position: fixed; top: 100px; left: 100px;";
            StateHasChanged();
            return;
        }

        try
        {
            FlyoutPosition? position = await _jsPositionModule.InvokeAsync<FlyoutPosition>(
                "calculateMenuPosition",
                _anchorId,
                _flyoutId,
                new
                {
                    preferredPlacement = "right",
                    preferredAlignment = "start",
                    offsetToken = "--sx-nav-menu-flyout-offset",
                    viewportPaddingToken = "--sx-spacing-s"
                });

            // Formatted with the invariant culture so decimal coordinates always use a dot.
            // Example: Top 42.5 and Left 240 give "position: fixed; top: 42.5px; left: 240px;".
            _flyoutStyle = FormattableString.Invariant($"position: fixed; top: {position.Top}px; left: {position.Left}px;");
            StateHasChanged();
        }
        catch (Exception ex)
        {
            Console.WriteLine("NavMenu flyout positioning error: " + ex.Message);
            _flyoutStyle = "position: fixed; top: 100px; left: 100px;";
            StateHasChanged();
        }
    }

    /// <summary>
    /// Sets _isDisposed first so an import or positioning call still in flight sees it and skips
    /// further renders.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _isDisposed = true;

        UnregisterRoute();

        if (_jsPositionModule is not null)
        {
            try
            {
                // Cancellation and disconnection are swallowed because the JavaScript side may
                // already be gone when the component is torn down.
                await _jsPositionModule.DisposeAsync();
            }
            catch (TaskCanceledException)
            {
            }
            catch (JSDisconnectedException)
            {
            }
        }
    }

    /// <summary>
    /// Ignored for groups without children or when this group or the whole menu is disabled.
    /// </summary>
    private async Task ToggleExpanded()
    {
        if (!HasChildren || IsDisabled || MenuContext?.IsDisabled == true)
        {
            return;
        }

        var nextExpanded = !IsExpanded;
        // While filtering, a toggle only changes the filter override, so the pre-filter state and
        // any ExpandedChanged binding stay untouched until filtering ends.
        if (IsFiltering)
        {
            _filterExpandedOverride = nextExpanded;
            StateHasChanged();
            return;
        }

        _expanded = nextExpanded;
        if (ExpandedChanged.HasDelegate)
        {
            // In controlled mode the next parameter set copies the parent's value back, so a
            // parent that ignores the callback keeps the group in its previous state.
            await ExpandedChanged.InvokeAsync(nextExpanded);
        }
    }

    /// <summary>
    /// Route-backed groups activate on header click; groups without Href toggle when they have
    /// children and otherwise activate so OnAction still fires.
    /// </summary>
    private async Task HandleHeaderClick()
    {
        if (IsDisabled || MenuContext?.IsDisabled == true)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(Href))
        {
            await ActivateAsync();
        }
        else if (HasChildren)
        {
            await ToggleExpanded();
        }
        else
        {
            await ActivateAsync();
        }
    }

    private async Task ActivateAsync()
    {
        // With a shell, the shell decides whether Href is the exact current route; without one,
        // the broader IsSelected check is used.
        var routeExactlyActive = AppShellNavigation?.IsExactRoute(Href) ?? IsSelected;
        // Clicking the current route does nothing but close the drawer, unless the menu allows
        // re-navigation.
        if (!string.IsNullOrWhiteSpace(Href) && routeExactlyActive && MenuContext is { ReNavigate: false })
        {
            await CloseDrawerAfterNavigationIfNeededAsync();
            return;
        }

        // The args below report the group as selected right away, even if the parent never binds
        // SelectedChanged; the Selected parameter itself stays owned by the parent.

        if (SelectedChanged.HasDelegate)
        {
            await SelectedChanged.InvokeAsync(true);
        }

        // TabKey falls back to Href when blank, so route-backed groups get a usable key without
        // setting one.
        var tabKey = string.IsNullOrWhiteSpace(TabKey) ? Href : TabKey!;
        var args = new SxNavMenuActionArgs
        {
            ItemKind = SxNavMenuItemKind.Group,
            ItemId = Id,
            Text = Text,
            Href = Href,
            Value = Value,
            Selected = true,
            TabKey = tabKey,
            Target = NavigationTarget
        };

        // The group's own OnAction runs before the menu-level OnAction, and both run before any
        // navigation.
        if (OnAction.HasDelegate)
        {
            await OnAction.InvokeAsync(args);
        }

        if (MenuContext?.OnAction.HasDelegate == true)
        {
            await MenuContext.OnAction.InvokeAsync(args);
        }

        if (!string.IsNullOrWhiteSpace(Href))
        {
            if (AppShellNavigation is not null)
            {
                // Shell navigation gets the same TabKey and target as the action args; the drawer
                // closes after the shell has navigated.
                await AppShellNavigation.NavigateAsync(new SxAppShellNavigateRequest
                {
                    Href = Href!,
                    TabKey = tabKey,
                    Target = NavigationTarget
                });

                await CloseDrawerAfterNavigationIfNeededAsync();
            }
            else
            {
                // External and NewTab targets pass true as NavigateTo's second argument
                // (forceLoad). Here the drawer is closed before NavigateTo is called.
                var openInNewTab = NavigationTarget is SxNavMenuNavigationTarget.External or SxNavMenuNavigationTarget.NewTab;
                await CloseDrawerAfterNavigationIfNeededAsync();
                NavigationManager.NavigateTo(Href!, openInNewTab);
            }
        }
    }

    /// <summary>
    /// Does nothing for groups without Href or when no shell context supplies a close delegate.
    /// </summary>
    private Task CloseDrawerAfterNavigationIfNeededAsync()
    {
        if (string.IsNullOrWhiteSpace(Href))
        {
            return Task.CompletedTask;
        }

        return ShellContext?.CloseDrawerAfterNavigation is { } closeDrawer
            ? closeDrawer()
            : Task.CompletedTask;
    }

    /// <summary>
    /// Enter on a route-backed header is left to the anchor, whose native click then reaches
    /// HandleHeaderClick; handling it here too would activate twice. Space and Enter otherwise act
    /// like a click, and the arrow keys only expand or collapse.
    /// </summary>
    private Task HandleKeyDown(KeyboardEventArgs args) => args.Key switch
    {
        "Enter" when !string.IsNullOrWhiteSpace(Href) => Task.CompletedTask,
        "Enter" or " " or "Spacebar" => HandleHeaderClick(),
        "ArrowRight" => HasChildren && !IsExpanded ? ToggleExpanded() : Task.CompletedTask,
        "ArrowLeft" => HasChildren && IsExpanded ? ToggleExpanded() : Task.CompletedTask,
        _ => Task.CompletedTask,
    };

    /// <summary>
    /// Flat mode adds the flat-hierarchy classes below and the custom properties in GetItemStyle.
    /// </summary>
    private bool IsFlat => EffectiveIndentMode == TreeIndentMode.Flat;

    /// <summary>
    /// Combines state classes; null entries are passed for classes that do not apply.
    /// </summary>
    private string GetItemClass() => CombineClass("sx-nav-menu-item",
                                                  "sx-nav-menu-group",
                                                  IsSelected ? "sx-nav-menu-item--selected" : null,
                                                  IsExpanded ? "sx-nav-menu-group--expanded" : "sx-nav-menu-group--collapsed",
                                                  IsCollapsedMode ? "sx-nav-menu-group--menu-collapsed" : null,
                                                  IsDisabled || MenuContext?.IsDisabled == true ? "sx-is-disabled" : null,
                                                  ShouldShowIndentLine() ? "sx-nav-menu-item--lined" : null,
                                                  IsFlat ? "sx-nav-menu-item--flat" : null,
                                                  IsFlat ? "sx-flat-hierarchy-item" : null,
                                                  IsFlat && HasChildren && IsExpanded ? "sx-flat-hierarchy-parent" : null,
                                                  IsFlat && IsSelected ? "sx-flat-hierarchy-item--active" : null);

    /// <summary>
    /// The two-line layout class is left out while the menu is collapsed, since the text is hidden
    /// then.
    /// </summary>
    private string GetHeaderClass() => CombineClass("sx-nav-menu-item-link",
                                                    "sx-nav-menu-group-header",
                                                    IsFlat ? "sx-flat-hierarchy-row" : null,
                                                    IsFlat && IsSelected ? "sx-flat-hierarchy-row--active" : null,
                                                    HasChildren ? "sx-nav-menu-group-header--has-children" : null,
                                                    MenuContext?.IsCollapsed == true ? "sx-nav-menu-item-link--collapsed" : null,
                                                    IsDisabled || MenuContext?.IsDisabled == true ? "sx-is-disabled" : null,
                                                    MenuContext?.ItemLayout == NavMenuItemLayout.TwoLine && MenuContext?.IsCollapsed != true
                                                        ? "sx-nav-menu-group-header--two-line"
                                                        : null);

    private string GetGroupItemsClass() => CombineClass("sx-nav-menu-group-items", IsFlat ? "sx-flat-hierarchy-children" : null);

    private string GetTextClass()
    {
        var wrap = MenuContext?.TextOverflow == NavMenuTextOverflow.Wrap;
        return CombineClass("sx-nav-menu-item-text",
                            MenuContext?.IsCollapsed == true ? "sx-nav-menu-item-text--collapsed" : null,
                            wrap ? "sx-nav-menu-item-text--wrap" : "sx-nav-menu-item-text--truncate");
    }

    /// <summary>
    /// A line limit only applies to wrapped text and only when MaxTextLines is positive; otherwise
    /// no inline style is emitted.
    /// </summary>
    private string? GetTextStyle()
    {
        if (MenuContext?.TextOverflow == NavMenuTextOverflow.Wrap && MenuContext.MaxTextLines > 0)
        {
            return $"--sx-nav-menu-max-lines: {MenuContext.MaxTextLines}";
        }

        return null;
    }

    private string GetExpanderClass() => CombineClass("sx-nav-menu-group-expander",
                                                     MenuContext?.IsCollapsed == true ? "sx-nav-menu-group-expander--hidden" : null);

    /// <summary>
    /// Actions sit in a span that stops click propagation so they never toggle or activate the
    /// header, and prevents default only inside an anchor so the link is not followed.
    /// </summary>
    private RenderFragment RenderHeaderActions() => builder =>
    {
        var className = CombineClass("sx-nav-menu-group-actions",
                                     HeaderActionsPlacement == TreeItemActionsPlacement.BeforeAndAfterIcon
                                         ? "sx-nav-menu-group-actions--after-icon"
                                         : "sx-nav-menu-group-actions--end");
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", className);
        builder.AddEventStopPropagationAttribute(2, "onclick", true);
        builder.AddEventPreventDefaultAttribute(3, "onclick", !string.IsNullOrWhiteSpace(Href));
        builder.AddAttribute(4, "brinorex-blazor");
        builder.AddContent(5, HeaderActions);
        builder.CloseElement();
    };

    /// <summary>
    /// The icon slot shows, in priority order, the header context menu, custom IconContent, a named
    /// icon, or an empty placeholder that keeps text aligned.
    /// </summary>
    private RenderFragment RenderHeaderContent() => builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "sx-nav-menu-icon-slot");
        builder.AddAttribute(2, "brinorex-blazor");

        if (ShouldRenderHeaderContextMenu())
        {
            builder.AddContent(3, RenderHeaderContextMenu());
        }
        else if (IconContent is not null)
        {
            builder.AddContent(4, RenderIconContent("sx-nav-menu-icon-content"));
        }
        else if (!string.IsNullOrEmpty(IconName))
        {
            builder.AddContent(5, RenderIconButton());
        }
        else
        {
            builder.AddMarkupContent(6, "<span class=\"sx-nav-menu-icon-placeholder\" aria-hidden=\"true\" brinorex-blazor></span>");
        }

        builder.AddMarkupContent(7, "<span class=\"sx-nav-menu-line-horizontal\" aria-hidden=\"true\" brinorex-blazor></span>");

        // In collapsed menu mode a small caret marks groups that open a flyout.
        if (HasChildren && IsCollapsedMode)
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "sx-nav-menu-children-indicator");
            builder.AddAttribute(10, "aria-hidden", "true");
            builder.AddAttribute(11, "brinorex-blazor");
            builder.OpenComponent<SxIcon>(12);
            builder.AddComponentParameter(13, nameof(SxIcon.Name), "caret-right");
            builder.AddComponentParameter(14, nameof(SxIcon.Size), IconSize.Size10);
            builder.AddComponentParameter(15, nameof(SxIcon.IconStyle), Components.IconStyle.Regular);
            builder.AddComponentParameter(16, nameof(SxIcon.ColorKey), GetIconColorKey("caret-right"));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();

        // BeforeAndAfterIcon places the actions after the icon slot and before the text; End
        // places them after the text.
        if (HeaderActions is not null && HeaderActionsPlacement == TreeItemActionsPlacement.BeforeAndAfterIcon)
        {
            builder.AddContent(17, RenderHeaderActions());
        }

        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", GetTextClass());
        builder.AddAttribute(20, "style", GetTextStyle());
        builder.AddAttribute(21, "brinorex-blazor");
        builder.AddContent(22, Text);
        builder.CloseElement();

        if (HeaderActions is not null && HeaderActionsPlacement == TreeItemActionsPlacement.End)
        {
            builder.AddContent(23, RenderHeaderActions());
        }

        // Route-backed groups get a regular caret, plain groups a solid chevron.
        if (HasChildren)
        {
            var expanderIcon = !string.IsNullOrWhiteSpace(Href)
                ? "caret-down"
                : "chevron-down";
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", GetExpanderClass());
            // The expander stops propagation and prevents default so toggling never reaches the
            // header's click handler or follows the anchor.
            builder.AddEventStopPropagationAttribute(26, "onclick", true);
            builder.AddEventPreventDefaultAttribute(27, "onclick", true);
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleExpanded));
            builder.AddAttribute(29, "brinorex-blazor");
            builder.OpenComponent<SxIcon>(30);
            builder.AddComponentParameter(31, nameof(SxIcon.Name), expanderIcon);
            builder.AddComponentParameter(32, nameof(SxIcon.Size), IconSize.Size12);
            builder.AddComponentParameter(33, nameof(SxIcon.IconStyle), !string.IsNullOrWhiteSpace(Href) ? Components.IconStyle.Regular : Components.IconStyle.Solid);
            builder.AddComponentParameter(34, nameof(SxIcon.ColorKey), GetIconColorKey(expanderIcon));
            builder.CloseComponent();
            builder.CloseElement();
        }
    };

    /// <summary>
    /// The context menu replaces the icon slot only while the menu is expanded; in collapsed mode
    /// the normal icon shows.
    /// </summary>
    private bool ShouldRenderHeaderContextMenu() => HeaderContextMenu is not null && !IsCollapsedMode;

    private RenderFragment RenderHeaderContextMenu() => builder =>
    {
        // The accessible label falls back to Text when no explicit label is set.
        var label = string.IsNullOrWhiteSpace(HeaderContextMenuAriaLabel)
            ? Text
            : HeaderContextMenuAriaLabel;
        var disabled = IsDisabled || MenuContext?.IsDisabled == true;

        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "sx-nav-menu-context-host");
        // Click and keydown are stopped at this host so opening the menu does not also run the
        // header's click or keyboard handlers.
        builder.AddEventStopPropagationAttribute(2, "onclick", true);
        builder.AddEventPreventDefaultAttribute(3, "onclick", true);
        builder.AddEventStopPropagationAttribute(4, "onkeydown", true);
        builder.AddAttribute(5, "brinorex-blazor");
        builder.OpenComponent<SxMenuButton>(6);
        builder.AddComponentParameter(7, nameof(SxMenuButton.Placement), MenuPlacement.Bottom);
        builder.AddComponentParameter(8, nameof(SxMenuButton.Alignment), MenuAlignment.Start);
        builder.AddComponentParameter(9, nameof(SxMenuButton.Class), "sx-nav-menu-context-menu");
        builder.AddComponentParameter(10, nameof(SxMenuButton.Disabled), disabled);
        builder.AddComponentParameter(11, nameof(SxMenuButton.StopPropagation), true);
        builder.AddComponentParameter(12, nameof(SxMenuButton.PreventDefault), true);
        // Asks the menu button to call OnTriggerClick after it toggles, which is where optional
        // activation happens.
        builder.AddComponentParameter(13, nameof(SxMenuButton.InvokeTriggerClickAfterToggle), true);
        builder.AddComponentParameter(14, nameof(SxMenuButton.OnTriggerClick), EventCallback.Factory.Create(this, HandleHeaderContextMenuTriggerClick));
        builder.AddAttribute(15, nameof(SxMenuButton.Trigger), (RenderFragment)(triggerBuilder =>
        {
            triggerBuilder.OpenElement(16, "span");
            triggerBuilder.AddAttribute(17, "class", "sx-nav-menu-context-trigger");
            triggerBuilder.AddAttribute(18, "role", "button");
            // tabindex -1 keeps the trigger out of the tab order; the header itself stays the
            // focus target.
            triggerBuilder.AddAttribute(19, "tabindex", "-1");
            triggerBuilder.AddAttribute(20, "aria-label", label);
            triggerBuilder.AddAttribute(21, "aria-disabled", disabled);
            triggerBuilder.AddAttribute(22, "brinorex-blazor");
            triggerBuilder.AddContent(23, RenderHeaderContextTriggerIcon());
            triggerBuilder.AddMarkupContent(24, "\n                        ");
            triggerBuilder.OpenComponent<SxIcon>(25);
            triggerBuilder.AddComponentParameter(26, nameof(SxIcon.Name), HeaderContextMenuIcon);
            triggerBuilder.AddComponentParameter(27, nameof(SxIcon.IconStyle), Components.IconStyle.Regular);
            triggerBuilder.AddComponentParameter(28, nameof(SxIcon.Size), IconSize.Size12);
            triggerBuilder.AddComponentParameter(29, nameof(SxIcon.Class), "sx-nav-menu-context-trigger-dots");
            triggerBuilder.AddComponentParameter(30, nameof(SxIcon.ColorKey), GetIconColorKey(HeaderContextMenuIcon));
            triggerBuilder.CloseComponent();
            triggerBuilder.CloseElement();
        }));
        builder.AddAttribute(31, nameof(SxMenuButton.ChildContent), (RenderFragment)(menuBuilder =>
        {
            menuBuilder.AddContent(32, HeaderContextMenu);
        }));
        builder.CloseComponent();
        builder.CloseElement();
    };

    /// <summary>
    /// Activates only when ActivateOnContextMenuOpen is set and nothing is disabled. Unlike
    /// ActivateAsync, the already-current check here uses IsSelected, and it returns without
    /// closing the drawer.
    /// </summary>
    private async Task HandleHeaderContextMenuTriggerClick()
    {
        if (!ActivateOnContextMenuOpen || IsDisabled || MenuContext?.IsDisabled == true)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(Href) && IsSelected && MenuContext is { ReNavigate: false })
        {
            return;
        }

        await ActivateAsync();
    }

    /// <summary>
    /// Inside the trigger the item's own icon is shown next to the dots icon, using the same
    /// IconContent, IconName or placeholder order as the icon slot.
    /// </summary>
    private RenderFragment RenderHeaderContextTriggerIcon() => builder =>
    {
        if (IconContent is not null)
        {
            builder.AddContent(0, RenderIconContent("sx-nav-menu-context-trigger-custom-icon"));
        }
        else if (string.IsNullOrEmpty(IconName))
        {
            builder.OpenElement(1, "span");
            builder.AddAttribute(2, "class", "sx-nav-menu-context-trigger-placeholder");
            builder.AddAttribute(3, "aria-hidden", "true");
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<SxIcon>(4);
            builder.AddAttribute(5, nameof(SxIcon.Name), IconName);

            // IconStyle is passed only when the parent set it, so otherwise SxIcon's own default
            // applies.
            if (_hasExplicitIconStyle)
            {
                builder.AddAttribute(6, nameof(SxIcon.IconStyle), IconStyle);
            }

            builder.AddAttribute(7, nameof(SxIcon.Class), "sx-nav-menu-context-trigger-icon");
            builder.AddAttribute(8, nameof(SxIcon.ColorKey), GetIconColorKey(IconName));
            builder.CloseComponent();
        }
    };

    private RenderFragment RenderIconContent(string className) => builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", className);
        builder.AddAttribute(2, "aria-hidden", "true");
        builder.AddAttribute(3, "brinorex-blazor");
        builder.AddContent(4, IconContent);
        builder.CloseElement();
    };

    /// <summary>
    /// Two branches differ only in whether IconStyle is passed, for the same reason as in the
    /// context trigger icon.
    /// </summary>
    private RenderFragment RenderIconButton() => builder =>
    {
        if (_hasExplicitIconStyle)
        {
            builder.OpenComponent<SxIcon>(0);
            builder.AddComponentParameter(1, nameof(SxIcon.Name), IconName);
            builder.AddComponentParameter(2, nameof(SxIcon.IconStyle), IconStyle);
            builder.AddComponentParameter(3, nameof(SxIcon.Class), "sx-nav-menu-icon-button");
            builder.AddComponentParameter(4, nameof(SxIcon.ColorKey), GetIconColorKey(IconName));
            builder.AddComponentParameter(5, "aria-hidden", "true");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<SxIcon>(0);
            builder.AddComponentParameter(1, nameof(SxIcon.Name), IconName);
            builder.AddComponentParameter(2, nameof(SxIcon.Class), "sx-nav-menu-icon-button");
            builder.AddComponentParameter(3, nameof(SxIcon.ColorKey), GetIconColorKey(IconName));
            builder.AddComponentParameter(4, "aria-hidden", "true");
            builder.CloseComponent();
        }
    };

    /// <summary>
    /// Passes the group's identifying values and the icon name to SxIconColorKey.From, which
    /// produces the color key for each icon this group renders.
    /// </summary>
    private string GetIconColorKey(string iconName)
        => SxIconColorKey.From(TabKey, Href, Value, Text, Title, Id, iconName);

    private string? GetStyle()
    {
        // Example: Width 240 gives "width: 240px"; no Width gives null, so only the combined base
        // styles remain.
        var widthStyle = Width.HasValue ? $"width: {Width}px" : null;

        return CombineStyle(widthStyle);
    }

    /// <summary>
    /// Flat mode exposes the nesting level as CSS custom properties. Example: level 3 gives depth
    /// 2, segments 3, segment block "33.333%", rail opacity "0.36" and "36%". Level 1 gives depth
    /// 0, one segment and "100%".
    /// </summary>
    private string? GetItemStyle()
    {
        if (IsFlat)
        {
            var level = GetAriaLevel();
            // Depth is clamped at 0 and segments at 1, so a level of 0 still yields valid values
            // instead of a division by zero.
            var depth = Math.Max(level - 1, 0);
            var segments = Math.Max(level, 1);
            var segmentBlock = FormattableString.Invariant($"{100d / segments:0.###}%");
            var opacity = 0.36;
            var opacityToken = FormattableString.Invariant($"{opacity:0.###}");
            var opacityPercentToken = FormattableString.Invariant($"{opacity * 100:0.#}%");
            return $"--sx-flat-hierarchy-level: {level}" +
                   $";--sx-flat-hierarchy-depth: {depth}" +
                   $";--sx-flat-hierarchy-segments: {segments}" +
                   $";--sx-flat-hierarchy-segment-block: {segmentBlock}" +
                   $";--sx-flat-hierarchy-rail-opacity: {opacityToken}" +
                   $";--sx-flat-hierarchy-rail-opacity-percent: {opacityPercentToken}";
        }

        return null;
    }

    /// <summary>
    /// Groups outside any menu context report level 1.
    /// </summary>
    private int GetAriaLevel()
    {
        return MenuContext?.Level ?? 1;
    }

    private bool ShouldShowIndentLine()
    {
        return ShowIndentLine || MenuContext?.ShowIndentLine == true;
    }

    /// <summary>
    /// An empty or whitespace filter matches everything. Otherwise this is a case-insensitive
    /// substring match against the trimmed query over Text, Title, Href, Value and the aliases. The
    /// result only sets data-filter-match; brinorex.css hides a non-matching item while the menu filters.
    /// </summary>
    private bool IsMatch()
    {
        // Trimming makes a query such as " apple " behave like "apple".
        var query = MenuContext?.FilterText?.Trim();

        if (string.IsNullOrEmpty(query))
        {
            return true;
        }

        // Checks short-circuit in this order; Value is compared through its ToString form.
        // Example: Value "fruit:apple" matches the query "APP".
        return MatchesFilterCandidate(Text, query) ||
               MatchesFilterCandidate(Title, query) ||
               MatchesFilterCandidate(Href, query) ||
               MatchesFilterCandidate(Value?.ToString(), query) ||
               MatchesSearchAliases(query);
    }

    private bool MatchesSearchAliases(string query)
    {
        if (SearchAliases is null)
        {
            return false;
        }

        foreach (var alias in SearchAliases)
        {
            if (MatchesFilterCandidate(alias, query))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Null or whitespace candidates never match, so missing Title or Href values cannot match a
    /// query.
    /// </summary>
    private static bool MatchesFilterCandidate(string? candidate, string query)
    {
        return !string.IsNullOrWhiteSpace(candidate) && candidate.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Without a registry service this is a no-op. Inside the primary navigation tree the Href is
    /// registered under this instance's id; anywhere else that id is removed, so moving out of the
    /// tree clears an earlier registration.
    /// </summary>
    private void UpdateRouteRegistration()
    {
        if (ServiceProvider.GetService(typeof(ISxAppShellRouteRegistry)) is not ISxAppShellRouteRegistry routeRegistry)
        {
            return;
        }

        if (RouteRegistrationContext?.IsPrimaryNavigationTree == true)
        {
            routeRegistry.RegisterPrimaryNavigationRoute(_routeRegistrationId, Href);
        }
        else
        {
            routeRegistry.UnregisterPrimaryNavigationRoute(_routeRegistrationId);
        }
    }

    /// <summary>
    /// Called from DisposeAsync so a disposed group leaves no route behind in the registry.
    /// </summary>
    private void UnregisterRoute()
    {
        if (ServiceProvider.GetService(typeof(ISxAppShellRouteRegistry)) is ISxAppShellRouteRegistry routeRegistry)
        {
            routeRegistry.UnregisterPrimaryNavigationRoute(_routeRegistrationId);
        }
    }

    /// <summary>
    /// Receives the coordinates returned by the JavaScript positioning call; used as pixel offsets
    /// for the fixed-position flyout.
    /// </summary>
    private sealed class FlyoutPosition
    {
        public double Top { get; set; }
        public double Left { get; set; }
    }
}

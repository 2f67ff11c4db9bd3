using Microsoft.AspNetCore.Components;
using BrinoRex.Blazor.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Represents an individual selectable entry within a menu.
///
/// <para>
/// Items may include icons, keyboard shortcut hints, and custom arbitrary content
/// such as nested links or badges.
/// </para>
///
/// <para>
/// <c>SxMenuItem</c> renders as a link when <see cref="Href"/> is supplied, as a button
/// for disclosure items, and as a block element otherwise.
/// </para>
/// </summary>
[SxAgentInteractive("Menu item")]
public partial class SxMenuItem : SxComponentBase, IDisposable
{
    private bool _handledPointerActivation;
    private SxMenuSelectionGroup? _registeredSelectionGroup;
    private readonly string _tooltipAnchorId = $"sx-menu-item-tooltip-anchor-{Guid.NewGuid():N}";

    [CascadingParameter] private SxMenu? ParentMenu { get; set; }

    [CascadingParameter] private SxAppShellNavigationContext? AppShellNavigation { get; set; }

    [CascadingParameter] private SxMenuSelectionGroup? SelectionGroup { get; set; }
    [CascadingParameter] private SxTooltipContext? TooltipContext { get; set; }

    /// <summary>
    /// Gets or sets the primary display text of the item.
    /// </summary>
    [Parameter]
    public string Text { get; set; } = "";

    /// <summary>
    /// Gets or sets the name of the Font Awesome icon to display before the text.
    /// </summary>
    [Parameter]
    public string? Icon { get; set; }

    /// <summary>
    /// Gets or sets the Font Awesome icon set/style prefix. Defaults to <c>"fa"</c>.
    /// </summary>
    [Parameter]
    public string IconSet { get; set; } = "fa";

    /// <summary>
    /// Gets or sets the Font Awesome icon style. Defaults to <see cref="IconStyle.Regular"/>.
    /// </summary>
    [Parameter]
    public IconStyle IconStyle { get; set; } = IconStyle.Regular;

    /// <summary>
    /// Gets or sets an optional keyboard shortcut hint displayed to the right of the text.
    /// </summary>
    [Parameter]
    public string? Shortcut { get; set; }

    /// <summary>
    /// Gets or sets an arbitrary value associated with this item.
    /// Use this to carry meaningful data (for example, a route path or identifier)
    /// that can be read from your menu-selection handler via <c>item.Value</c>.
    /// </summary>
    [Parameter]
    public object? Value { get; set; }

    /// <summary>
    /// Gets or sets an optional navigation URI rendered as an underlying
    /// <c>&lt;a&gt;</c> element. Ctrl-click, middle-click, and browser
    /// native context menu actions use this href directly.
    ///
    /// <para>
    /// Ordinary primary clicks on in-app links activate the item first and then
    /// navigate through the application's navigation.
    /// </para>
    /// </summary>
    [Parameter]
    public string? Href { get; set; }

    /// <summary>
    /// Gets or sets the navigation target forwarded to the underlying
    /// <c>&lt;a&gt;</c> element when <see cref="Href"/> is supplied.
    ///
    /// <para>
    /// Native target behavior is preserved; a target other than <c>_self</c>
    /// leaves navigation to the browser.
    /// </para>
    /// </summary>
    [Parameter]
    public string? Target { get; set; }

    /// <summary>
    /// Gets or sets the relationship forwarded to the underlying
    /// <c>&lt;a&gt;</c> element. When <see cref="Href"/> uses
    /// <c>target="_blank"</c> and this value is omitted, BrinoRex renders
    /// <c>rel="noopener noreferrer"</c>.
    /// </summary>
    [Parameter]
    public string? Rel { get; set; }

    /// <summary>
    /// Gets or sets the checked state for selection items.
    /// Supplying a non-null value enables single or multiple selection semantics.
    /// </summary>
    [Parameter]
    public bool? Checked { get; set; }

    /// <summary>
    /// Event raised when the checked state changes.
    /// </summary>
    [Parameter]
    public EventCallback<bool?> CheckedChanged { get; set; }

    /// <summary>
    /// Gets or sets the expanded state for disclosure items.
    /// Supplying a value renders the item with submenu semantics. Apps own visible
    /// submenu rendering and may bind this value to Blazor layout state.
    /// </summary>
    [Parameter]
    public bool? Expanded { get; set; }

    /// <summary>
    /// Gets or sets where the selection indicator is rendered for checkbox/radio items.
    /// </summary>
    [Parameter]
    public SxMenuItemCheckPlacement CheckPlacement { get; set; }

    /// <summary>
    /// Gets or sets explicit selection semantics for this item.
    /// </summary>
    [Parameter]
    public SxMenuSelectionMode SelectionMode { get; set; }

    /// <summary>
    /// Gets or sets whether this item is visually selected.
    /// </summary>
    [Parameter]
    public bool Selected { get; set; }

    /// <summary>
    /// Gets or sets whether selecting this item closes the surrounding submenu chain
    /// and its root menu.
    ///
    /// <para>
    /// When unset, BrinoRex closes on ordinary commands and single selections,
    /// while multiple-selection toggles remain open. Set this to
    /// <see langword="false"/> to keep an overlay open, or to <see langword="true"/>
    /// to close it even for multiple-selection toggles.
    /// </para>
    /// </summary>
    [Parameter]
    public bool? CloseOnClick { get; set; }

    /// <summary>
    /// Gets or sets arbitrary content rendered before the text/icon.
    /// </summary>
    [Parameter]
    public RenderFragment? StartContent { get; set; }

    /// <summary>
    /// Gets or sets arbitrary content rendered after the text, shortcut, and selection end indicator.
    /// </summary>
    [Parameter]
    public RenderFragment? EndContent { get; set; }

    /// <summary>
    /// Gets or sets arbitrary content rendered in place of the default icon/text layout.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Event raised when the user activates the item via mouse or keyboard.
    /// </summary>
    [Parameter]
    public EventCallback OnClick { get; set; }

    internal bool IsCheckable => IsSelectionItem;

    internal SxMenuSelectionMode EffectiveSelectionModeForGroup => EffectiveSelectionMode;

    /// <summary>
    /// When CloseOnClick is unset, only multiple-selection toggles keep the menu open. An explicit
    /// value overrides that, except for disclosure items, which never close.
    /// </summary>
    internal bool ShouldCloseMenuOnActivation => !IsDisclosureItem
        && (CloseOnClick ?? EffectiveSelectionMode != SxMenuSelectionMode.Multiple);

    /// <summary>
    /// An explicit SelectionMode (any but the default Auto) wins, then the cascading group's mode.
    /// Otherwise a non-null Checked implies Multiple, and None applies when nothing is set.
    /// </summary>
    private SxMenuSelectionMode EffectiveSelectionMode =>
        SelectionMode != SxMenuSelectionMode.Auto
            ? SelectionMode
            : SelectionGroup?.EffectiveMode
                ?? (Checked is not null ? SxMenuSelectionMode.Multiple : SxMenuSelectionMode.None);

    private bool IsSelectionItem => EffectiveSelectionMode is SxMenuSelectionMode.Single or SxMenuSelectionMode.Multiple;

    private bool IsDisclosureItem => Expanded is not null;

    private bool IsChecked => Checked == true;

    private string? MenuItemRole => EffectiveSelectionMode switch
    {
        SxMenuSelectionMode.Single => "menuitemradio",
        SxMenuSelectionMode.Multiple => "menuitemcheckbox",
        _ => "menuitem"
    };

    private string? AriaChecked => IsSelectionItem ? IsChecked ? "true" : "false" : null;

    private string? AriaExpanded => IsDisclosureItem ? Expanded == true ? "true" : "false" : null;

    private string? SelectionModeAttribute => IsSelectionItem ? EffectiveSelectionMode.ToString().ToLowerInvariant() : null;

    private string? EffectiveTooltipContent => TooltipContext?.ResolveContent(Title, Text);

    private bool HasAmbientTooltip => EffectiveTooltipContent is not null;

    /// <summary>
    /// An explicit Id always wins. The generated id is used only when a tooltip needs an anchor, so
    /// items without a tooltip render no id.
    /// </summary>
    private string? EffectiveElementId => Id ?? (HasAmbientTooltip ? _tooltipAnchorId : null);

    /// <summary>
    /// With an ambient tooltip context the native title is dropped, so the browser tooltip does not
    /// duplicate the custom one.
    /// </summary>
    private string? NativeTitle => TooltipContext is null ? Title : null;

    /// <summary>
    /// When Rel is blank and Target is "_blank" in any case, "noopener noreferrer" is used. A
    /// non-blank Rel is passed through unchanged.
    /// </summary>
    private string? EffectiveRel =>
        string.IsNullOrWhiteSpace(Rel)
            ? string.Equals(Target, "_blank", StringComparison.OrdinalIgnoreCase) ? "noopener noreferrer" : null
            : Rel;

    /// <summary>
    /// Default link navigation is suppressed when the item is disabled or will navigate through
    /// Blazor. This stops the browser doing a full page load on top of the in-app navigation.
    /// </summary>
    private bool ShouldPreventDefaultNavigation => IsDisabled || ShouldUseBlazorNavigation;

    /// <summary>
    /// Blazor navigation is used only for in-app hrefs that open in the current browsing context on
    /// non-disclosure items. Everything else keeps native anchor behavior.
    /// </summary>
    private bool ShouldUseBlazorNavigation =>
        !IsDisclosureItem
        && !string.IsNullOrWhiteSpace(Href)
        && !OpensInNewBrowsingContext()
        && !IsExternalOrSpecialHref(Href);


    private string GetIconColorKey(string? iconName) => SxIconColorKey.From(Value, Text, Title, Href, Id, iconName);

    private string GetItemClass() =>
        CombineClass(
            "sx-menu-item",
            IsDisabled ? "sx-is-disabled" : null,
            IsChecked && IsSelectionItem ? "sx-is-checked" : null,
            Selected ? "sx-is-selected" : null,
            IsDisclosureItem ? "sx-menu-item--disclosure" : null,
            StartContent is not null ? "sx-menu-item--with-start" : null,
            ChildContent is not null ? "sx-menu-item--custom-content" : null,
            EndContent is not null ? "sx-menu-item--with-end" : null);

    private SxIconColorfulContext? GetCheckedIconColorfulContext() =>
        IsChecked || Selected ? SxIconColorfulContext.Monochrome : null;

    private SxIconColorfulContext? GetItemIconColorfulContext() =>
        Selected ? SxIconColorfulContext.Monochrome : null;

    private async Task HandlePointerUp(PointerEventArgs args)
    {
        // Only the primary button (0) activates. Other buttons fall through to the click path or
        // browser behavior, so middle-click and context-menu use of the href still work.
        if (IsDisabled || args.Button != 0 || ((args.CtrlKey || args.MetaKey) && ShouldUseBlazorNavigation))
        {
            return;
        }

        _handledPointerActivation = true;
        await ActivateAsync(closeMenu: true);
    }

    /// <summary>
    /// A primary pointer-up already activated the item and set the flag, so the click that follows
    /// is swallowed once. A keyboard click never sets the flag and activates here.
    /// </summary>
    private async Task HandleClick(MouseEventArgs args)
    {
        if (_handledPointerActivation)
        {
            _handledPointerActivation = false;
            return;
        }

        // The link's default action is prevented, so a Ctrl- or Cmd-click opens the href in a new
        // tab here instead of activating the item.
        if ((args.CtrlKey || args.MetaKey) && ShouldUseBlazorNavigation)
        {
            await JSRuntime.InvokeVoidAsync("open", Href, "_blank");
            return;
        }

        await ActivateAsync(closeMenu: true);
    }

    /// <summary>
    /// The order is fixed. Selection state is updated first so OnClick sees the new Checked value.
    /// Then the parent menu is told to close. Navigation comes last so the menu is closed before
    /// the route changes.
    /// </summary>
    private async Task ActivateAsync(bool closeMenu)
    {
        if (IsDisabled)
        {
            return;
        }

        if (IsSelectionItem)
        {
            // A grouped single-selection item lets the group pick the winner, which presumably
            // unchecks its siblings. Without a group, a single item can only be set to true and
            // never toggled off.
            if (EffectiveSelectionMode == SxMenuSelectionMode.Single && SelectionGroup is not null)
            {
                await SelectionGroup.SelectSingleItemAsync(this);
            }
            else
            {
                // Single mode always sets true. Multiple mode flips the current state: null or
                // false becomes true, and true becomes false.
                var nextValue = EffectiveSelectionMode == SxMenuSelectionMode.Single || !IsChecked;
                await SetCheckedFromSelectionGroupAsync(nextValue);
            }
        }

        await OnClick.InvokeAsync();

        // Disclosure items never close the menu, because they toggle a submenu instead.
        if (closeMenu && ParentMenu is not null && !IsDisclosureItem)
        {
            await ParentMenu.OnItemClicked(this);
        }

        if (ShouldUseBlazorNavigation)
        {
            await NavigateHrefAsync();
        }
    }

    /// <summary>
    /// Navigation is tried in this order: the cascading app-shell context, then a registered shell
    /// navigation service, then NavigationManager. The href doubles as the tab key, so the same
    /// href reuses the same tab.
    /// </summary>
    private Task NavigateHrefAsync()
    {
        if (string.IsNullOrWhiteSpace(Href))
        {
            return Task.CompletedTask;
        }

        if (AppShellNavigation is not null)
        {
            return AppShellNavigation.NavigateAsync(new SxAppShellNavigateRequest
            {
                Href = Href,
                TabKey = Href
            });
        }

        if (ServiceProvider.GetService<ISxNavigationService>() is { HasShellNavigation: true } navigationService)
        {
            return navigationService.NavigateToAsync(Href, new SxNavigateOptions
            {
                TabKey = Href,
                Target = SxNavMenuNavigationTarget.Auto
            });
        }

        NavigationManager.NavigateTo(Href);
        return Task.CompletedTask;
    }

    private bool OpensInNewBrowsingContext() =>
        !string.IsNullOrWhiteSpace(Target)
        && !string.Equals(Target, "_self", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Decides whether an href must be left to the browser. A leading "#" counts as special. A
    /// single leading "/" is in-app. A scheme before any slash counts as external unless it is http
    /// or https. An absolute URI is external when it lies outside NavigationManager.BaseUri.
    /// </summary>
    private bool IsExternalOrSpecialHref(string href)
    {
        var value = href.Trim();
        if (value.StartsWith("#", StringComparison.Ordinal))
        {
            return true;
        }

        if (value.StartsWith("/", StringComparison.Ordinal) && !value.StartsWith("//", StringComparison.Ordinal))
        {
            return false;
        }

        var slashIndex = value.IndexOf('/');
        var colonIndex = value.IndexOf(':');
        if (colonIndex >= 0 && (slashIndex < 0 || colonIndex < slashIndex))
        {
            return !value.StartsWith("http:", StringComparison.OrdinalIgnoreCase)
                && !value.StartsWith("https:", StringComparison.OrdinalIgnoreCase);
        }

        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && !uri.AbsoluteUri.StartsWith(NavigationManager.BaseUri, StringComparison.OrdinalIgnoreCase);
    }

    private string GetSelectionIndicatorIcon()
    {
        var mode = EffectiveSelectionMode;
        var checkedState = IsChecked;

        return mode switch
        {
            SxMenuSelectionMode.Single when checkedState => "circle-dot",
            SxMenuSelectionMode.Single => "circle",
            _ when checkedState => "square-check",
            _ => "square"
        };
    }

    /// <summary>
    /// This returns early when the value is unchanged, so the callback and re-render run only on a
    /// real change. The group may call it from outside the render cycle, hence InvokeAsync.
    /// </summary>
    internal async Task SetCheckedFromSelectionGroupAsync(bool value)
    {
        if (Checked == value)
        {
            return;
        }

        Checked = value;
        await CheckedChanged.InvokeAsync(Checked);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Registration is redone only when the cascading group instance changes. The item unregisters
    /// from the old group before joining the new one, so it is never held by two groups.
    /// </summary>
    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        if (ReferenceEquals(_registeredSelectionGroup, SelectionGroup))
        {
            return;
        }

        _registeredSelectionGroup?.UnregisterItem(this);
        SelectionGroup?.RegisterItem(this);
        _registeredSelectionGroup = SelectionGroup;
    }

    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            // Registration happens on the first render only, so the affordance is registered once
            // per instance.
            TryRegisterAgentAffordance(() => new ValueTask(InvokeAsync(() => ActivateAsync(closeMenu: true))), "sx-menu-item");
        }
    }

    /// <summary>
    /// The item unregisters from the last group it joined, so a disposed item is not left in the
    /// group's list.
    /// </summary>
    public void Dispose()
    {
        _registeredSelectionGroup?.UnregisterItem(this);
        DisposeAgentAffordance();
    }

    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = default!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;
}

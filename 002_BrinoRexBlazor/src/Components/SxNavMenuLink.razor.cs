/*
 * Renders one navigation-tree item: an anchor when Href is set, otherwise a div acting as a
 * button, each holding an icon slot, the text, an optional subtitle and optional child content.
 * The item counts as selected when the Selected parameter is true or when the current URL matches
 * Href, as judged by the cascaded app-shell navigation context or else by comparing against
 * NavigationManager.Uri. A click or key press runs HandleClick, which either opens a global page
 * through IGlobalPageService or raises SelectedChanged and OnAction and then navigates through the
 * shell or NavigationManager. Each parameter update re-registers Href in an app-shell route
 * registry under a per-instance id while the item sits in the primary navigation tree, and Dispose
 * removes that entry. The menu's filter text decides the data-filter-match flag.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Components;

public class SxNavMenuLink : SxComponentBase, IDisposable
{
    /// <summary>
    /// Query key carrying the opened global page id. ParseQuery drops any existing entry under this
    /// key and the key on the next line, and BuildGlobalPageNavigationUrl then sets both again.
    /// </summary>
    private const string GlobalPageQueryKey = "globalPage";
    private const string GlobalPageRouteQueryKey = "globalPageRoute";
    /// <summary>
    /// Valueless attribute added to each element this component builds. It is also written
    /// literally into the markup strings in RenderItemBody, so the two spellings must stay the
    /// same.
    /// </summary>
    private const string ScopeAttribute = "brinorex-blazor";
    /// <summary>
    /// Set in SetParametersAsync and true only when the parent passed IconStyle. The icon renderers
    /// forward IconStyle to SxIcon only in that case and otherwise leave that SxIcon parameter
    /// unset, so the Regular default below is not sent.
    /// </summary>
    private bool _hasExplicitIconStyle;
    /// <summary>
    /// Resolved lazily from the service provider on the first UpdateRouteRegistration call and then
    /// reused. It stays null when no registry is registered, which turns registration and
    /// unregistration into no-ops.
    /// </summary>
    private ISxAppShellRouteRegistry? _routeRegistry;

    [CascadingParameter] private SxNavMenuContext? MenuContext { get; set; }
    [CascadingParameter] private SxAppShellNavigationContext? AppShellNavigation { get; set; }
    [CascadingParameter] private SxAppShellContext? ShellContext { get; set; }
    [CascadingParameter] private SxAppShellRouteRegistrationContext? RouteRegistrationContext { get; set; }
    [Parameter] public string? Text { get; set; }
    [Parameter] public string? Href { get; set; }
    [Parameter] public string? IconName { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public string? Subtitle { get; set; }
    [Parameter] public bool Selected { get; set; }
    [Parameter] public EventCallback<bool> SelectedChanged { get; set; }
    [Parameter] public IconStyle IconStyle { get; set; } = IconStyle.Regular;
    [Parameter] public int? Width { get; set; }
    [Parameter] public object? Value { get; set; }
    [Parameter] public IEnumerable<string>? SearchAliases { get; set; }
    [Parameter] public NavLinkMatch Match { get; set; } = NavLinkMatch.All;
    [Parameter] public EventCallback<SxNavMenuActionArgs> OnAction { get; set; }
    [Parameter] public bool ShowIndentLine { get; set; }
    [Parameter] public RenderFragment? ContextMenu { get; set; }
    [Parameter] public string ContextMenuIcon { get; set; } = "ellipsis-vertical";
    [Parameter] public string? ContextMenuAriaLabel { get; set; }
    [Parameter] public string? TabKey { get; set; }
    [Parameter] public SxNavMenuNavigationTarget NavigationTarget { get; set; } = SxNavMenuNavigationTarget.RouterLink;
    [Parameter] public bool NavigateWhenSelected { get; set; }
    [Parameter] public TreeIndentMode? IndentModeOverride { get; set; }
    [Parameter] public RenderFragment<string>? GlobalPageRouteContent { get; set; }
    [Parameter] public bool NavigateOnClick { get; set; } = true;
    [Inject] private IEnumerable<BrinoRex.Core.Discovery.IBrinoRexRouteAssemblyDescriptor>? RouteAssemblyDescriptors { get; set; }
    [Inject] private IServiceProvider? ServiceProvider { get; set; }
    [Inject] private IGlobalPageService GlobalPages { get; set; } = default!;
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    private bool IsActive =>
        AppShellNavigation is null
            ? !string.IsNullOrWhiteSpace(Href)
                && (NavigationManager.Uri.Equals(
                        NavigationManager.ToAbsoluteUri(Href!).ToString(),
                        Match == NavLinkMatch.All
                            ? StringComparison.OrdinalIgnoreCase
                            : StringComparison.Ordinal)
                    || (Match == NavLinkMatch.Prefix
                        && Href != "/"
                        && NavigationManager.Uri.StartsWith(NavigationManager.ToAbsoluteUri(Href!).ToString(), StringComparison.OrdinalIgnoreCase)))
            : AppShellNavigation.IsMatch(Href, Match);

    /// <summary>
    /// Drives aria-selected, aria-current, the active CSS classes and the args sent to OnAction.
    /// HandleClick also reads it to skip navigating to a link that is already selected.
    /// </summary>
    private bool IsSelected => Selected || IsActive;
    /// <summary>
    /// Created once per instance, so every register and unregister call from this item passes the
    /// same key to the registry.
    /// </summary>
    private readonly string _routeRegistrationId = $"nav-link-{Guid.NewGuid():N}";

    /// <summary>
    /// The li wrapper uses sequence numbers 0–10. RenderItemBody uses offsets 0 through 17 from its
    /// base, so the anchor branch spans 11–44 and the div branch 45–76. Any new frames need numbers
    /// outside these ranges so the two branches never share one.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An item is disabled on its own flag or when the whole menu is disabled. HandleClick
        // repeats this test so a disabled item ignores clicks and keys.
        var disabled = IsDisabled || (MenuContext?.IsDisabled ?? false);

        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", GetItemClass());
        builder.AddAttribute(2, "style", GetItemStyle());
        builder.AddAttribute(3, "role", "treeitem");
        builder.AddAttribute(4, "aria-selected", IsSelected ? "true" : "false");
        builder.AddAttribute(5, "aria-disabled", disabled);
        builder.AddAttribute(6, "aria-level", MenuContext?.Level);
        // A null value leaves the attribute out, so data-show-line appears only when a line is
        // wanted.
        builder.AddAttribute(7, "data-show-line", ShouldShowIndentLine() ? "true" : null);
        builder.AddAttribute(8, "data-level", MenuContext?.Level ?? 1);
        // Reports "true" whenever the menu has no filter text, so an unfiltered menu marks every
        // item as matching.
        builder.AddAttribute(9, "data-filter-match", IsMatch() ? "true" : "false");
        builder.AddAttribute(10, ScopeAttribute);

        if (!string.IsNullOrWhiteSpace(Href))
        {
            builder.OpenElement(11, "a");
            builder.AddAttribute(12, "id", Id);
            builder.AddAttribute(13, "class", GetClass());
            builder.AddAttribute(14, "style", GetStyle());
            builder.AddAttribute(15, "title", Title);
            builder.AddAttribute(16, "tabindex", TabIndex.GetValueOrDefault());
            builder.AddAttribute(17, "accesskey", AccessKey);
            builder.AddAttribute(18, "role", "link");
            builder.AddAttribute(19, "href", Href);
            builder.AddAttribute(20, "aria-current", IsSelected ? "page" : null);
            builder.AddAttribute(21, "aria-disabled", disabled);
            builder.AddMultipleAttributes(22, AdditionalAttributes);
            // When NavigateOnClick is true the browser's default is prevented, so the browser does
            // not follow the href and HandleClick does the navigation. When it is false the
            // default goes ahead and HandleClick only raises callbacks.
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));
            builder.AddEventPreventDefaultAttribute(24, "onclick", NavigateOnClick);
            builder.AddAttribute(25, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
            builder.AddAttribute(26, ScopeAttribute);
            RenderItemBody(builder, 27);
            builder.CloseElement();
        }
        else
        {
            // Without Href there is no link to follow, so the item is a focusable div with role
            // button and no default action to prevent.
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "id", Id);
            builder.AddAttribute(47, "class", GetClass());
            builder.AddAttribute(48, "style", GetStyle());
            builder.AddAttribute(49, "title", Title);
            builder.AddAttribute(50, "tabindex", TabIndex.GetValueOrDefault());
            builder.AddAttribute(51, "accesskey", AccessKey);
            builder.AddAttribute(52, "role", "button");
            builder.AddAttribute(53, "aria-current", IsSelected ? "page" : null);
            builder.AddAttribute(54, "aria-disabled", disabled);
            builder.AddMultipleAttributes(55, AdditionalAttributes);
            builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));
            builder.AddAttribute(57, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
            builder.AddAttribute(58, ScopeAttribute);
            RenderItemBody(builder, 59);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The icon slot shows the context menu when one is allowed, else the icon, else an empty
    /// placeholder, so text stays aligned across items. The horizontal line span is added in every
    /// case. The subtitle appears only in two-line layout, and ChildContent is added after the
    /// text.
    /// </summary>
    private void RenderItemBody(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenElement(sequence, "span");
        builder.AddAttribute(sequence + 1, "class", "sx-nav-menu-icon-slot");
        builder.AddAttribute(sequence + 2, ScopeAttribute);
        if (ShouldRenderContextMenu())
        {
            builder.AddContent(sequence + 3, RenderContextMenu());
        }
        else if (!string.IsNullOrEmpty(IconName))
        {
            builder.AddContent(sequence + 4, RenderIconButton());
        }
        else
        {
            builder.AddMarkupContent(sequence + 5, "<span class=\"sx-nav-menu-icon-placeholder\" aria-hidden=\"true\" brinorex-blazor></span>");
        }
        builder.AddMarkupContent(sequence + 6, "<span class=\"sx-nav-menu-line-horizontal\" aria-hidden=\"true\" brinorex-blazor></span>");
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 7, "\n            ");
        builder.OpenElement(sequence + 8, "span");
        builder.AddAttribute(sequence + 9, "class", GetTextClass());
        builder.AddAttribute(sequence + 10, "style", GetTextStyle());
        builder.AddAttribute(sequence + 11, ScopeAttribute);
        builder.AddContent(sequence + 12, Text);
        builder.CloseElement();
        if (ShowSubtitle)
        {
            builder.OpenElement(sequence + 13, "span");
            builder.AddAttribute(sequence + 14, "class", "sx-nav-menu-item-subtitle");
            builder.AddAttribute(sequence + 15, ScopeAttribute);
            builder.AddContent(sequence + 16, Subtitle);
            builder.CloseElement();
        }
        builder.AddContent(sequence + 17, ChildContent);
    }

    /// <summary>
    /// The check must run before base.SetParametersAsync, because the ParameterView shows only what
    /// the parent passed; after assignment the property always holds a value.
    /// </summary>
    public override Task SetParametersAsync(ParameterView parameters)
    {
        _hasExplicitIconStyle = parameters.TryGetValue<IconStyle>(nameof(IconStyle), out _);
        return base.SetParametersAsync(parameters);
    }

    /// <summary>
    /// Registration is recomputed on every parameter update so that a changed Href, or a change in
    /// the tree context, reaches the registry.
    /// </summary>
    protected override void OnParametersSet()
    {
        UpdateRouteRegistration();
    }

    /// <summary>
    /// Removes this instance's route entry so the registry does not keep routes of links that are
    /// gone.
    /// </summary>
    public void Dispose()
    {
        UnregisterRoute();
    }

    /// <summary>
    /// Order matters: global-page links return early without raising callbacks; already-selected
    /// links may only close the drawer; otherwise SelectedChanged, then the item's OnAction, then
    /// the menu's OnAction run before any navigation.
    /// </summary>
    private async Task HandleClick(MouseEventArgs _)
    {
        if (IsDisabled || (MenuContext?.IsDisabled ?? false))
        {
            return;
        }

        // The page key is TabKey when it is non-null, even if it is empty, and Href otherwise. The
        // definition is ensured before Open so the service can find it under that key.
        if (NavigationTarget == SxNavMenuNavigationTarget.GlobalPage && !string.IsNullOrWhiteSpace(Href))
        {
            var key = TabKey ?? Href!;
            EnsureGlobalPageDefinition(key, Href!);

            var pageId = GlobalPages.Open(new GlobalPageOpenRequest(
                key,
                Text ?? string.Empty,
                IconName ?? string.Empty,
                Href!));
            var browserUrl = BuildGlobalPageNavigationUrl(pageId, Href!);
            NavigationManager.NavigateTo(browserUrl);

            await CloseDrawerAfterNavigationIfNeededAsync().ConfigureAwait(true);
            return;
        }

        // Clicking an already selected link with no forced re-navigation only closes the drawer
        // and raises no callbacks. This requires a menu context whose ReNavigate is false; with no
        // menu context the click goes on to the callbacks.
        if (!string.IsNullOrWhiteSpace(Href) && IsSelected && !NavigateWhenSelected && MenuContext is { ReNavigate: false })
        {
            await CloseDrawerAfterNavigationIfNeededAsync().ConfigureAwait(true);
            return;
        }

        if (SelectedChanged.HasDelegate)
        {
            await SelectedChanged.InvokeAsync(true);
        }

        // Unlike the global-page key above, a blank TabKey here falls back to Href.
        var tabKey = string.IsNullOrWhiteSpace(TabKey) ? Href : TabKey;
        var args = new SxNavMenuActionArgs
        {
            ItemKind = SxNavMenuItemKind.Link,
            ItemId = Id,
            Text = Text,
            Href = Href,
            Value = Value,
            Selected = IsSelected,
            TabKey = tabKey,
            Target = NavigationTarget
        };

        // The item's handler runs before the menu-level handler, and both receive the same args
        // instance.
        if (OnAction.HasDelegate)
        {
            await OnAction.InvokeAsync(args);
        }

        if (MenuContext?.OnAction.HasDelegate == true)
        {
            await MenuContext.OnAction.InvokeAsync(args);
        }

        // With navigation turned off, a click only raises the callbacks above and closes the
        // drawer.
        if (!NavigateOnClick)
        {
            await CloseDrawerAfterNavigationIfNeededAsync().ConfigureAwait(true);
            return;
        }

        if (!string.IsNullOrWhiteSpace(Href))
        {
            // The shell's navigator handles tab keys and targets, and the drawer closes only after
            // it finishes.
            if (AppShellNavigation is not null)
            {
                await AppShellNavigation.NavigateAsync(new SxAppShellNavigateRequest
                {
                    Href = Href!,
                    TabKey = string.IsNullOrWhiteSpace(TabKey) ? Href : TabKey,
                    Target = NavigationTarget
                }).ConfigureAwait(true);
                await CloseDrawerAfterNavigationIfNeededAsync().ConfigureAwait(true);
            }
            else
            {
                // External and NewTab targets force a full page load instead of router navigation.
                // The drawer closes first because NavigateTo may leave the current page.
                var forceLoad = NavigationTarget is SxNavMenuNavigationTarget.External or SxNavMenuNavigationTarget.NewTab;
                await CloseDrawerAfterNavigationIfNeededAsync().ConfigureAwait(true);
                NavigationManager.NavigateTo(Href!, forceLoad);
            }
        }
    }

    /// <summary>
    /// Returns a completed task when there is no Href, no shell context, or no close callback, so
    /// callers can always await it.
    /// </summary>
    private Task CloseDrawerAfterNavigationIfNeededAsync() =>
        string.IsNullOrWhiteSpace(Href)
            ? Task.CompletedTask
            : ShellContext?.CloseDrawerAfterNavigation?.Invoke() ?? Task.CompletedTask;

    private string? GetClass()
    {
        return CombineClass(
            "sx-nav-menu-item-link",
            IsFlat ? "sx-flat-hierarchy-row" : null,
            IsSelected ? "sx-nav-menu-item-link--active" : null,
            IsFlat && IsSelected ? "sx-flat-hierarchy-row--active" : null,
            IsDisabled || (MenuContext?.IsDisabled ?? false) ? "sx-is-disabled" : null,
            MenuContext?.IsCollapsed ?? false ? "sx-nav-menu-item-link--collapsed" : null,
            ShouldShowIndentLine() ? "sx-nav-menu-item-link--lined" : null,
            IsTwoLine ? "sx-nav-menu-item-link--two-line" : null,
            ShowSubtitle ? "sx-nav-menu-item-link--two-line-sub" : null);
    }

    /// <summary>
    /// A collapsed menu shows single-line items even when the layout is TwoLine.
    /// </summary>
    private bool IsTwoLine => MenuContext?.ItemLayout == NavMenuItemLayout.TwoLine
                              && MenuContext?.IsCollapsed != true;

    private bool ShowSubtitle => IsTwoLine && !string.IsNullOrWhiteSpace(Subtitle);

    /// <summary>
    /// Precedence: this item's override, then the menu's mode, then Normal.
    /// </summary>
    private TreeIndentMode EffectiveIndentMode =>
        IndentModeOverride ?? MenuContext?.IndentMode ?? TreeIndentMode.Normal;

    private bool IsFlat => EffectiveIndentMode == TreeIndentMode.Flat;

    private int ItemLevel => MenuContext?.Level ?? 1;

    /// <summary>
    /// Only flat mode writes CSS variables. Example: level 3 gives depth 2, three segments, segment
    /// block "33.333%", rail opacity "0.36" and percent "36%". Level 0 or below gives depth 0 and
    /// one segment of "100%". Invariant formatting keeps a dot as the decimal separator in any
    /// culture.
    /// </summary>
    private string? GetItemStyle()
    {
        if (!IsFlat)
        {
            return null;
        }

        var ancestorDepth = Math.Max(ItemLevel - 1, 0);
        var segmentCount = Math.Max(ItemLevel, 1);
        var segmentBlock = FormattableString.Invariant($"{100d / segmentCount:0.###}%");
        const double railOpacity = 0.36;
        var railOpacityValue = FormattableString.Invariant($"{railOpacity:0.###}");
        var railOpacityPercent = FormattableString.Invariant($"{railOpacity * 100d:0.#}%");
        return $"--sx-flat-hierarchy-level: {ItemLevel};--sx-flat-hierarchy-depth: {ancestorDepth};--sx-flat-hierarchy-segments: {segmentCount};--sx-flat-hierarchy-segment-block: {segmentBlock};--sx-flat-hierarchy-rail-opacity: {railOpacityValue};--sx-flat-hierarchy-rail-opacity-percent: {railOpacityPercent}";
    }

    private string? GetItemClass()
    {
        return CombineClass(
            "sx-nav-menu-item",
            "sx-nav-menu-link",
            ShouldShowIndentLine() ? "sx-nav-menu-item--lined" : null,
            IsFlat ? "sx-nav-menu-item--flat" : null,
            IsFlat ? "sx-flat-hierarchy-item" : null,
            IsFlat && IsSelected ? "sx-flat-hierarchy-item--active" : null);
    }

    private string GetTextClass()
    {
        var wrap = MenuContext?.TextOverflow == NavMenuTextOverflow.Wrap;
        return CombineClass(
            "sx-nav-menu-item-text",
            MenuContext?.IsCollapsed ?? false ? "sx-nav-menu-item-text--collapsed" : null,
            wrap ? "sx-nav-menu-item-text--wrap" : "sx-nav-menu-item-text--truncate");
    }

    /// <summary>
    /// A line limit is written only in wrap mode with a positive MaxTextLines; otherwise no inline
    /// style is added.
    /// </summary>
    private string? GetTextStyle()
    {
        if (MenuContext?.TextOverflow == NavMenuTextOverflow.Wrap && MenuContext.MaxTextLines > 0)
        {
            return $"--sx-nav-menu-max-lines: {MenuContext.MaxTextLines}";
        }
        return null;
    }

    /// <summary>
    /// Enter and Space activate the item like a click. On a link with an Href, Enter is left to
    /// the browser, which raises a click on the anchor itself. "Spacebar" is the key value some
    /// older browsers report for Space.
    /// </summary>
    private Task HandleKeyDown(KeyboardEventArgs args)
    {
        return args.Key switch
        {
            "Enter" when !string.IsNullOrWhiteSpace(Href) => Task.CompletedTask,
            "Enter" or " " or "Spacebar" => HandleClick(new MouseEventArgs()),
            _ => Task.CompletedTask
        };
    }

    /// <summary>
    /// Either this item's flag or the menu's flag turns the indent line on.
    /// </summary>
    private bool ShouldShowIndentLine()
    {
        return ShowIndentLine || (MenuContext?.ShowIndentLine ?? false);
    }

    /// <summary>
    /// A set Width becomes a pixel width declaration; a null Width passes null to CombineStyle.
    /// </summary>
    private string? GetStyle()
    {
        string? width = Width != null
            ? $"width: {Width}px"
            : null;

        return CombineStyle(width);
    }

    /// <summary>
    /// In a collapsed menu the context menu is hidden, and the icon or placeholder takes its place
    /// in the slot.
    /// </summary>
    private bool ShouldRenderContextMenu()
    {
        return ContextMenu != null
               && MenuContext?.IsCollapsed != true;
    }

    /// <summary>
    /// The label falls back to Text when no aria label is given. The host span stops click and
    /// keydown from bubbling, so opening or using the menu does not also run HandleClick or
    /// HandleKeyDown on the item.
    /// </summary>
    private RenderFragment RenderContextMenu()
    {
        var label = string.IsNullOrWhiteSpace(ContextMenuAriaLabel)
            ? Text
            : ContextMenuAriaLabel;
        var disabled = IsDisabled || (MenuContext?.IsDisabled ?? false);

        return builder =>
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "sx-nav-menu-context-host");
            builder.AddEventStopPropagationAttribute(2, "onclick", true);
            builder.AddEventStopPropagationAttribute(3, "onkeydown", true);
            builder.AddAttribute(4, ScopeAttribute);
            builder.OpenComponent<SxMenuButton>(5);
            builder.AddAttribute(6, "Placement", MenuPlacement.Bottom);
            builder.AddAttribute(7, "Alignment", MenuAlignment.Start);
            builder.AddAttribute(8, "Class", "sx-nav-menu-context-menu");
            builder.AddAttribute(9, "Disabled", disabled);
            builder.AddAttribute(10, "StopPropagation", true);
            builder.AddAttribute(11, "Trigger", (RenderFragment)(triggerBuilder =>
            {
                triggerBuilder.OpenElement(0, "span");
                triggerBuilder.AddAttribute(1, "class", "sx-nav-menu-context-trigger");
                triggerBuilder.AddAttribute(2, "role", "button");
                // A tabindex of -1 keeps the trigger out of the tab order; the item element itself
                // stays the tab stop.
                triggerBuilder.AddAttribute(3, "tabindex", "-1");
                triggerBuilder.AddAttribute(4, "aria-label", label);
                triggerBuilder.AddAttribute(5, "aria-disabled", disabled);
                triggerBuilder.AddAttribute(6, ScopeAttribute);
                triggerBuilder.AddContent(7, RenderContextTriggerIcon());
                triggerBuilder.AddMarkupContent(8, @"
                        ");
                triggerBuilder.OpenComponent<SxIcon>(9);
                triggerBuilder.AddAttribute(10, "Name", ContextMenuIcon);
                triggerBuilder.AddAttribute(11, "IconStyle", IconStyle.Regular);
                triggerBuilder.AddAttribute(12, "Size", IconSize.Size12);
                triggerBuilder.AddAttribute(13, "Class", "sx-nav-menu-context-trigger-dots");
                triggerBuilder.AddAttribute(14, "ColorKey", GetIconColorKey(ContextMenuIcon));
                triggerBuilder.CloseComponent();
                triggerBuilder.CloseElement();
            }));
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(bodyBuilder => bodyBuilder.AddContent(0, ContextMenu)));
            builder.CloseComponent();
            builder.CloseElement();
        };
    }

    /// <summary>
    /// The trigger shows the item's own icon beside the dots icon, or an empty placeholder when
    /// there is no icon. IconStyle is forwarded only when the parent set it.
    /// </summary>
    private RenderFragment RenderContextTriggerIcon()
    {
        return builder =>
        {
            if (string.IsNullOrEmpty(IconName))
            {
                builder.OpenElement(0, "span");
                builder.AddAttribute(1, "class", "sx-nav-menu-context-trigger-placeholder");
                builder.AddAttribute(2, "aria-hidden", "true");
                builder.CloseElement();
                return;
            }

            builder.OpenComponent<SxIcon>(0);
            builder.AddAttribute(1, "Name", IconName);
            if (_hasExplicitIconStyle)
            {
                builder.AddAttribute(2, "IconStyle", IconStyle);
            }
            builder.AddAttribute(3, "Class", "sx-nav-menu-context-trigger-icon");
            builder.AddAttribute(4, "ColorKey", GetIconColorKey(IconName));
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// Both branches build the same icon, differing only in whether IconStyle is passed. The caller
    /// renders this only when IconName is non-empty, which makes the null-forgiving operator safe
    /// here.
    /// </summary>
    private RenderFragment RenderIconButton()
    {
        return builder =>
        {
            if (_hasExplicitIconStyle)
            {
                builder.OpenComponent<SxIcon>(0);
                builder.AddComponentParameter(1, "Name", IconName);
                builder.AddComponentParameter(2, "IconStyle", IconStyle);
                builder.AddComponentParameter(3, "Class", "sx-nav-menu-icon-button sx-nav-menu-item-icon");
                builder.AddComponentParameter(4, "ColorKey", GetIconColorKey(IconName!));
                builder.AddComponentParameter(5, "aria-hidden", "true");
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<SxIcon>(0);
            builder.AddComponentParameter(1, "Name", IconName);
            builder.AddComponentParameter(2, "Class", "sx-nav-menu-icon-button sx-nav-menu-item-icon");
            builder.AddComponentParameter(3, "ColorKey", GetIconColorKey(IconName!));
            builder.AddComponentParameter(4, "aria-hidden", "true");
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// Passes the item's identifying values together with the icon name to SxIconColorKey.From,
    /// which derives the icon's color key.
    /// </summary>
    private string GetIconColorKey(string? iconName)
    {
        return SxIconColorKey.From(TabKey, Href, Value, Text, Title, Id, iconName);
    }

    /// <summary>
    /// The filter text is trimmed, and an empty filter matches everything. Otherwise Text, Title,
    /// Href, the string form of Value and each search alias are checked as case-insensitive
    /// substrings. Example: a filter of " ord " becomes "ord" and matches Href "/orders".
    /// </summary>
    private bool IsMatch()
    {
        var query = MenuContext?.FilterText?.Trim();
        if (string.IsNullOrEmpty(query))
        {
            return true;
        }

        if (MatchesFilterCandidate(Text, query)
            || MatchesFilterCandidate(Title, query)
            || MatchesFilterCandidate(Href, query)
            || MatchesFilterCandidate(Value?.ToString(), query)
            || MatchesSearchAliases(query))
        {
            return true;
        }

        return false;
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
    /// Null or blank candidates never match, so missing fields cannot satisfy a filter.
    /// </summary>
    private static bool MatchesFilterCandidate(string? candidate, string query)
    {
        return !string.IsNullOrWhiteSpace(candidate)
               && candidate.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private string BuildGlobalPageNavigationUrl(string pageId, string pageRoute)
    {
        var currentUri = new Uri(NavigationManager.Uri);
        var query = ParseQuery(currentUri.Query);
        query[GlobalPageQueryKey] = pageId;
        query[GlobalPageRouteQueryKey] = string.IsNullOrWhiteSpace(pageRoute) ? "/" : pageRoute;
        // An empty absolute path is replaced with "/" so the result is always a rooted relative
        // URL.
        return ComposePathAndQuery(string.IsNullOrWhiteSpace(currentUri.AbsolutePath) ? "/" : currentUri.AbsolutePath, query);
    }

    /// <summary>
    /// An existing definition is left as it is, except that it is re-registered with this item's
    /// GlobalPageRouteContent when it has none. A new definition takes route assemblies from the
    /// injected descriptors, removing duplicates: the first becomes the app assembly and the rest
    /// become additional. With no descriptors, this component's assembly is used.
    /// </summary>
    private void EnsureGlobalPageDefinition(string pageId, string route)
    {
        var existing = GlobalPages.GetDefinition(pageId);
        if (existing is not null)
        {
            if (GlobalPageRouteContent is not null && existing.RouteContent is null)
            {
                GlobalPages.RegisterDefinition(CreateEnrichedGlobalPageDefinition(existing));
            }
            return;
        }

        var candidateAssemblies = (RouteAssemblyDescriptors ?? [])
            .Select(descriptor => descriptor.Assembly)
            .Distinct()
            .ToArray();
        var appAssembly = candidateAssemblies.FirstOrDefault() ?? GetType().Assembly;
        var additionalAssemblies = candidateAssemblies
            .Where(assembly => assembly != appAssembly)
            .ToArray();

        GlobalPages.RegisterDefinition(new GlobalPageDefinition
        {
            PageId = pageId,
            Title = Text ?? pageId,
            IconName = IconName ?? "window-restore",
            InitialRoute = route,
            RouteContent = GlobalPageRouteContent,
            RouteAppAssembly = appAssembly,
            RouteAdditionalAssemblies = additionalAssemblies
        });
    }

    /// <summary>
    /// Copies the listed fields of the existing definition, sets RouteContent from this item, and
    /// fills a blank InitialRoute with Href, or "/" when Href is null.
    /// </summary>
    private GlobalPageDefinition CreateEnrichedGlobalPageDefinition(GlobalPageDefinition existing)
    {
        return new GlobalPageDefinition
        {
            PageId = existing.PageId,
            Title = existing.Title,
            IconName = existing.IconName,
            InitialRoute = string.IsNullOrWhiteSpace(existing.InitialRoute) ? (Href ?? "/") : existing.InitialRoute,
            ShowHomeButton = existing.ShowHomeButton,
            ShowCloseButton = existing.ShowCloseButton,
            ShowAssistantTrigger = existing.ShowAssistantTrigger,
            BrowserUrlIgnoredQueryKeys = existing.BrowserUrlIgnoredQueryKeys,
            BrowserUrlRouteQueryKey = existing.BrowserUrlRouteQueryKey,
            Navigation = existing.Navigation,
            RouteContent = GlobalPageRouteContent,
            RouteAppAssembly = existing.RouteAppAssembly,
            RouteAdditionalAssemblies = existing.RouteAdditionalAssemblies,
            BackgroundSeedHex = existing.BackgroundSeedHex
        };
    }

    /// <summary>
    /// Keys compare case-insensitively, and a later duplicate overwrites the earlier value while
    /// keeping the first spelling of the key. "+" decodes to a space, a part without "=" gets an
    /// empty value, and blank keys are skipped. Example: "?a=1&amp;A=2&amp;b" yields a="2" and
    /// b="".
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string? query)
    {
        var parsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(query))
        {
            return parsed;
        }

        var parts = query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            var equalIndex = part.IndexOf('=');
            var rawKey = equalIndex < 0 ? part : part[..equalIndex];
            if (string.IsNullOrWhiteSpace(rawKey))
            {
                continue;
            }

            var key = Uri.UnescapeDataString(rawKey.Replace("+", "%20"));
            if (string.Equals(key, GlobalPageQueryKey, StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, GlobalPageRouteQueryKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var rawValue = equalIndex < 0 ? string.Empty : part[(equalIndex + 1)..];
            parsed[key] = Uri.UnescapeDataString(rawValue.Replace("+", "%20"));
        }

        return parsed;
    }

    /// <summary>
    /// Keys and values are percent-escaped, and an empty value still emits "key=". With no entries
    /// the path is returned with no "?".
    /// </summary>
    private static string ComposePathAndQuery(string path, IReadOnlyDictionary<string, string> query)
    {
        if (query.Count == 0)
        {
            return path;
        }

        var segments = query.Select(pair =>
            $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}");
        return $"{path}?{string.Join("&", segments)}";
    }

    /// <summary>
    /// Inside the primary navigation tree the current Href, which may be null, is registered under
    /// this instance's id. Outside it the entry is removed, so an item that leaves the tree stops
    /// contributing a route.
    /// </summary>
    private void UpdateRouteRegistration()
    {
        _routeRegistry ??= ServiceProvider?.GetService(typeof(ISxAppShellRouteRegistry)) as ISxAppShellRouteRegistry;
        if (_routeRegistry is null)
        {
            return;
        }

        if (RouteRegistrationContext?.IsPrimaryNavigationTree == true)
        {
            _routeRegistry.RegisterPrimaryNavigationRoute(_routeRegistrationId, Href);
            return;
        }

        _routeRegistry.UnregisterPrimaryNavigationRoute(_routeRegistrationId);
    }

    /// <summary>
    /// Does nothing when no registry was ever resolved.
    /// </summary>
    private void UnregisterRoute()
    {
        _routeRegistry?.UnregisterPrimaryNavigationRoute(_routeRegistrationId);
    }
}

/*
 * Renders a tab header whose tablist is built from the registered SxTabPanel list, plus a content
 * area that cascades this component to its child content. AddTab and RemoveTab maintain that list
 * and the active tab id, and each change triggers a re-render. Clicking a tab runs SelectTab,
 * which sets ActiveTabId, raises ActiveTabIdChanged and then the panel's OnClick. After each
 * render, a signature string of layout-relevant state is compared with the last one, and the JS
 * layout update runs only when it differs, using the tablist element reference captured during
 * rendering. Dispose sets a flag that makes RemoveTab leave the active tab alone and skip
 * re-rendering.
 */
using System.Linq;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Tabs component for switching between content panels.
/// </summary>
public class SxTabs : SxComponentBase, IDisposable
{
    /// <summary>
    /// Filled by the element reference capture on the tablist div and passed to the JS layout call,
    /// so it only points at a real element after the first render.
    /// </summary>
    private ElementReference _tabListRef;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var isVertical = Orientation == SxTabsOrientation.Vertical;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        // Enum names are lowercased into modifier classes, so each Appearance, Position and
        // Alignment value yields its own "sx-tabs--…" class. The horizontal-label modifier needs
        // both vertical orientation and VerticalKeepHorizontal, and the flag-based entries are
        // null when their flag is off.
        builder.AddAttribute(2, "class", CombineClass(new string?[]
        {
            "sx-tabs",
            isVertical ? "sx-tabs--vertical" : "sx-tabs--horizontal",
            "sx-tabs--" + Appearance.ToString().ToLower(),
            "sx-tabs--position-" + Position.ToString().ToLower(),
            "sx-tabs--align-" + Alignment.ToString().ToLower(),
            ItemContentDirection == TabsItemContentDirection.RightToLeft ? "sx-tabs--item-content-right-to-left" : "sx-tabs--item-content-left-to-right",
            isVertical && VerticalKeepHorizontal ? "sx-tabs--label-horizontal" : null,
            Compact ? "sx-tabs--compact" : null,
            Adaptive ? "sx-tabs--adaptive" : null,
            IsIconOnlyTabs ? "sx-tabs--icon-only" : null,
            IsDisabled ? "sx-is-disabled" : null
        }));
        builder.AddAttribute(3, "style", CombineStyle(Array.Empty<string>()));
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "sx-tabs-header");
        builder.AddAttribute(9, "brinorex-blazor");

        if (HeaderPrefix != null)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "sx-tabs-header__prefix");
            builder.AddAttribute(12, "brinorex-blazor");
            builder.AddContent(13, HeaderPrefix);
            builder.CloseElement();
        }

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "sx-tabs-list");
        builder.AddAttribute(16, "role", "tablist");
        builder.AddAttribute(17, "brinorex-blazor");
        // Captured here so that OnAfterRenderAsync can hand this exact tablist element to the JS
        // layout function.
        builder.AddElementReferenceCapture(18, value => _tabListRef = value);

        // Tabs render in the order they were added to _tabs. The sequence numbers repeat on each
        // iteration because they mark positions in the template, not individual tabs.
        foreach (var tab in _tabs)
        {
            // The active check is an exact ordinal comparison between ActiveTabId and the panel
            // id.
            var isActive = ActiveTabId == tab.Id;
            var hasIconAndLabel = !string.IsNullOrEmpty(tab.Icon) && !string.IsNullOrEmpty(tab.Label);

            builder.OpenElement(19, "div");
            // Unused flags leave empty slots, so an active, enabled, label-only tab gets
            // "sx-tabs-item sx-is-active" followed by trailing spaces.
            builder.AddAttribute(20, "class",
                $"sx-tabs-item {(isActive ? "sx-is-active" : "")} {(tab.IsDisabled ? "sx-is-disabled" : "")} {(IsIconOnly(tab) ? "sx-tabs-item--icon-only" : "")} {(hasIconAndLabel ? "sx-tabs-item--has-icon-and-label" : "")}");
            builder.AddAttribute(21, "role", "tab");
            // The tab element's id is the panel id with "-tab" appended, while aria-controls names
            // the panel id itself.
            builder.AddAttribute(22, "id", tab.Id + "-tab");
            builder.AddAttribute(23, "aria-selected", isActive ? "true" : "false");
            builder.AddAttribute(24, "aria-controls", tab.Id);
            // For enabled tabs the value is null, and Blazor omits null-valued attributes, so
            // aria-disabled appears only on disabled tabs.
            builder.AddAttribute(25, "aria-disabled", tab.IsDisabled ? "true" : null);
            builder.AddAttribute(26, "aria-label", tab.Label);
            // The tooltip falls back to the label when Title is null, empty or whitespace.
            builder.AddAttribute(27, "title", !string.IsNullOrWhiteSpace(tab.Title) ? tab.Title : tab.Label);
            // The foreach variable is scoped per iteration, so each click handler selects its own
            // panel.
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTab(tab)));
            builder.AddMultipleAttributes(29, tab.AdditionalAttributes);
            builder.AddAttribute(30, "brinorex-blazor");

            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "sx-tabs-item__content");
            builder.AddAttribute(33, "brinorex-blazor");

            if (!string.IsNullOrEmpty(tab.Icon))
            {
                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "sx-tabs-item__icon-host");
                builder.AddAttribute(36, "brinorex-blazor");
                // Only panels that set an explicit icon style pass IconStyle to SxIcon. In the
                // other branch the parameter is left out, so SxIcon's own default applies.
                if (tab.HasExplicitIconStyle)
                {
                    builder.OpenComponent<SxIcon>(37);
                    builder.AddComponentParameter(38, "Name", tab.Icon);
                    builder.AddComponentParameter(39, "IconStyle", tab.IconStyle);
                    builder.AddComponentParameter(40, "Class", "sx-tabs-item__icon");
                    builder.AddComponentParameter(41, "ColorKey", GetTabIconColorKey(tab));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<SxIcon>(42);
                    builder.AddComponentParameter(43, "Name", tab.Icon);
                    builder.AddComponentParameter(44, "Class", "sx-tabs-item__icon");
                    builder.AddComponentParameter(45, "ColorKey", GetTabIconColorKey(tab));
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(tab.Label))
            {
                builder.OpenElement(46, "span");
                builder.AddAttribute(47, "class", "sx-tabs-item__label");
                builder.AddAttribute(48, "data-text", tab.Label);
                builder.AddAttribute(49, "brinorex-blazor");
                builder.AddContent(50, tab.Label);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        if (ActiveIndicator)
        {
            // The indicator sits inside the tablist after the tab items. Its placement is done by
            // the JS layout call, which receives the ActiveIndicator flag.
            builder.AddMarkupContent(51, "<div class=\"sx-tabs__indicator\" brinorex-blazor></div>");
        }

        builder.CloseElement();

        if (HeaderSuffix != null)
        {
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "sx-tabs-header__suffix");
            builder.AddAttribute(54, "brinorex-blazor");
            builder.AddContent(55, HeaderSuffix);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(56, "\n    ");

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "sx-tabs-content " + ContentClass);
        builder.AddAttribute(59, "style", ContentStyle);
        builder.AddAttribute(60, "brinorex-blazor");
        // IsFixed is true, so descendants are not notified when the cascaded value changes. The
        // value is always this same instance, and re-renders are driven by StateHasChanged.
        builder.OpenComponent<CascadingValue<SxTabs>>(61);
        builder.AddComponentParameter(62, "Value", this);
        builder.AddComponentParameter(63, "IsFixed", true);
        builder.AddComponentParameter(64, "ChildContent", (RenderFragment)(childBuilder => childBuilder.AddContent(65, ChildContent)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The content to display (TabPanel components).
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Gets or sets the prefix content in the tab header.
    /// </summary>
    [Parameter] public RenderFragment? HeaderPrefix { get; set; }

    /// <summary>
    /// Gets or sets the suffix content in the tab header.
    /// </summary>
    [Parameter] public RenderFragment? HeaderSuffix { get; set; }

    /// <summary>
    /// Gets or sets the ID of the active tab.
    /// </summary>
    [Parameter] public string? ActiveTabId { get; set; }

    /// <summary>
    /// Callback when the active tab changes.
    /// </summary>
    [Parameter] public EventCallback<string> ActiveTabIdChanged { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to show the active indicator.
    /// </summary>
    [Parameter] public bool ActiveIndicator { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether to keep horizontal layout in vertical orientation.
    /// </summary>
    [Parameter] public bool VerticalKeepHorizontal { get; set; }

    /// <summary>
    /// The orientation of the tabs.
    /// </summary>
    [Parameter] public SxTabsOrientation Orientation { get; set; }

    /// <summary>
    /// The position of the tab bar.
    /// </summary>
    [Parameter] public TabsPosition Position { get; set; }

    /// <summary>
    /// The visual appearance of the tabs.
    /// </summary>
    [Parameter] public TabsAppearance Appearance { get; set; }

    /// <summary>
    /// The alignment of the tabs.
    /// </summary>
    [Parameter] public TabsAlignment Alignment { get; set; }

    /// <summary>
    /// The direction of the tab content.
    /// </summary>
    [Parameter] public TabsItemContentDirection ItemContentDirection { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to use a more compact tab row.
    /// </summary>
    [Parameter] public bool Compact { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the tabs should adapt when space is limited.
    /// </summary>
    [Parameter] public bool Adaptive { get; set; } = true;

    /// <summary>
    /// Gets or sets an additional CSS class for the tab content area.
    /// </summary>
    [Parameter] public string? ContentClass { get; set; }

    /// <summary>
    /// Gets or sets the CSS style for the tab content area.
    /// </summary>
    [Parameter] public string? ContentStyle { get; set; }

    /// <summary>
    /// Gets or sets the JS runtime for layout updates.
    /// </summary>
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

    /// <summary>
    /// Holds the signature of the last layout sent to JS. It is null until the first qualifying
    /// render.
    /// </summary>
    private string? _layoutRenderSignature;

    /// <inheritdoc />
    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        // When both Adaptive and ActiveIndicator are off, no JS call is made and the stored
        // signature is not refreshed. Turning either flag back on therefore triggers a call,
        // because the new signature differs.
        if (Adaptive || ActiveIndicator)
        {
            var renderSignature = GetLayoutRenderSignature();
            // The first render always updates the layout. Later renders update it only when the
            // signature changes; for example, switching from tab "a" to tab "b" changes the first
            // segment of the signature.
            if (firstRender || !string.Equals(renderSignature, _layoutRenderSignature, StringComparison.Ordinal))
            {
                _layoutRenderSignature = renderSignature;
                // The call is fire-and-forget, so the render callback returns at once and is not
                // held up by JS interop.
                _ = UpdateLayoutAsync();
            }
        }

        return Task.CompletedTask;
    }

    private async Task UpdateLayoutAsync()
    {
        try
        {
            // Every exception from the interop call is swallowed, so a failed layout update never
            // reaches the renderer.
            await JSRuntime.InvokeVoidAsync("sx_tabs.updateLayout", _tabListRef, ActiveIndicator);
        }
        catch { /* Ignore if module doesn't exist or component disposed */ }
    }

    private readonly List<SxTabPanel> _tabs = new();
    /// <summary>
    /// Adds a tab at runtime.
    /// </summary>
    /// <param name="tab">The tab to add.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task AddTab(SxTabPanel tab)
    {
        // Adding a tab that is already in the list does nothing. The first tab added while
        // ActiveTabId is null or empty becomes active, and ActiveTabIdChanged is not raised for
        // that choice.
        if (!_tabs.Contains(tab))
        {
            _tabs.Add(tab);
            if (string.IsNullOrEmpty(ActiveTabId))
            {
                ActiveTabId = tab.Id;
            }
            StateHasChanged();
        }
    }

    /// <summary>
    /// The color key is derived from the panel's id, label and icon, so the same panel keeps the
    /// same icon color across renders.
    /// </summary>
    private static string GetTabIconColorKey(SxTabPanel tab)
        => SxIconColorKey.From(tab.Id, tab.Label, tab.Icon);

    internal void NotifyTabChanged()
    {
        StateHasChanged();
    }

    internal void RemoveTab(SxTabPanel tab, bool suppressActiveChange = false)
    {
        // A tab that was not in the list is ignored, so no re-render or active-tab change happens.
        if (!_tabs.Remove(tab))
        {
            return;
        }

        // With suppressActiveChange the active id is kept even if it named the removed tab. While
        // disposing, the re-render is also skipped.
        if (suppressActiveChange || _isDisposing)
        {
            if (!_isDisposing)
            {
                StateHasChanged();
            }
            return;
        }

        // The removed id is matched case-insensitively. For example, with tabs a, b and c and b
        // active, removing b makes a active; if no tabs remain, the id becomes null and listeners
        // receive "".
        if (string.Equals(ActiveTabId, tab.Id, StringComparison.OrdinalIgnoreCase))
        {
            ActiveTabId = _tabs.FirstOrDefault()?.Id;
            // The change callback is not awaited, so RemoveTab stays synchronous.
            _ = ActiveTabIdChanged.InvokeAsync(ActiveTabId ?? "");
        }

        StateHasChanged();
    }

    private bool _isDisposing = false;

    public void Dispose()
    {
        _isDisposing = true;
    }

    private static bool IsIconOnly(SxTabPanel tab)
    {
        return !string.IsNullOrEmpty(tab.Icon) && string.IsNullOrEmpty(tab.Label);
    }

    /// <summary>
    /// The Count check is needed because All returns true on an empty list, which would otherwise
    /// mark a tab set with no tabs as icon-only.
    /// </summary>
    private bool IsIconOnlyTabs => _tabs.Count > 0 && _tabs.All(IsIconOnly);

    private string? GetLayoutRenderSignature()
    {
        // The signature joins the fields with "|" and the tabs with ";". For example, an enabled
        // tab "a" labeled Home with no icon contributes "a:Home::False", so any change to a tab's
        // id, label, icon or disabled state alters the signature.
        return string.Join("|", new[]
        {
            ActiveTabId ?? "",
            Adaptive.ToString(),
            ActiveIndicator.ToString(),
            Orientation.ToString(),
            Appearance.ToString(),
            Position.ToString(),
            Alignment.ToString(),
            string.Join(";", _tabs.Select(tab => $"{tab.Id}:{tab.Label}:{tab.Icon}:{tab.IsDisabled}"))
        });
    }

    private async Task SelectTab(SxTabPanel tab)
    {
        // Clicks are ignored when the whole component or the clicked tab is disabled.
        if (IsDisabled || tab.IsDisabled) return;

        // ActiveTabId is set before the parent and panel callbacks run, and the re-render comes
        // last. Clicking the tab that is already active still raises both callbacks.
        ActiveTabId = tab.Id;
        await ActiveTabIdChanged.InvokeAsync(ActiveTabId);
        await tab.OnClick.InvokeAsync();
        StateHasChanged();
    }
}

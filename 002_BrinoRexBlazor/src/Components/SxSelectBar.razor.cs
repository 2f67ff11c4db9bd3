/*
 * A generic segmented selection control that shows either an expanded strip of item buttons or a
 * single menu-button dropdown, and tracks one Value or a SelectedValues set. Child items get the
 * bar through a CascadingValue, register themselves into _items, and call back into
 * SelectItemAsync and the navigation methods. The bar decides what is selected, raises
 * ValueChanged and Change or SelectedValuesChanged, and rerenders so items reread IsSelected. In
 * expanded Adaptive mode an overflow menu and a collapsed menu are rendered as well, and a pick
 * from the overflow marks a priority value until a selection comes from any other path. After each
 * render, when animation or adaptive layout is on, a JS module is imported once and then
 * initialized or refreshed against the captured surface element; it is torn down when those
 * features turn off or on disposal.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System.Collections.Generic;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Values are always compared with EqualityComparer&lt;TValue&gt;.Default, so items and the bound
/// value match through TValue's own Equals.
/// </summary>
public class SxSelectBar<TValue> : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Bare marker attribute put on every element the builder emits; the hard-coded markup strings
    /// below carry the same literal, so both must change together.
    /// </summary>
    private const string ScopeAttribute = "brinorex-blazor";

    /// <summary>
    /// Kept in registration order, but menus and keyboard navigation sort by each item's Ordinal;
    /// RegisterItem keeps out duplicates.
    /// </summary>
    private readonly List<SxSelectBarItem<TValue>> _items = new();
    /// <summary>
    /// Generated once per instance, so the label div id and aria-labelledby stay identical across
    /// rerenders.
    /// </summary>
    private readonly string _labelId = $"sx-select-bar-label-{Guid.NewGuid():N}";

    /// <summary>
    /// Only captured while Presentation is Expanded; the JS module functions receive it after
    /// render.
    /// </summary>
    private ElementReference _surfaceRef;
    /// <summary>
    /// Imported lazily on the first render that needs it and reused until disposal.
    /// </summary>
    private IJSObjectReference? _module;
    /// <summary>
    /// Chooses initSelectBar versus refreshSelectBar, and whether disposeSelectBar must run on
    /// teardown.
    /// </summary>
    private bool _adaptiveInitialized;
    /// <summary>
    /// Set first thing in DisposeAsync so a late OnAfterRenderAsync neither imports nor initializes
    /// again.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Kept apart from _priorityValue because default(TValue) can be a real item value.
    /// </summary>
    private bool _hasPriorityValue;
    private TValue? _priorityValue;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// A fresh GUID per instance gives each bar a distinct GroupName unless the caller supplies
    /// one.
    /// </summary>
    [Parameter]
    public string Name { get; set; } = Guid.NewGuid().ToString("N");

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Only read when Multiple is false; SelectValueAsync assigns it locally before raising
    /// ValueChanged, so the new pick shows even without two-way binding.
    /// </summary>
    [Parameter]
    public TValue? Value { get; set; }

    [Parameter]
    public EventCallback<TValue> ValueChanged { get; set; }

    [Parameter]
    public EventCallback<TValue> Change { get; set; }

    /// <summary>
    /// Only read when Multiple is true; each toggle replaces it with a new list.
    /// </summary>
    [Parameter]
    public IEnumerable<TValue>? SelectedValues { get; set; }

    [Parameter]
    public EventCallback<IEnumerable<TValue>?> SelectedValuesChanged { get; set; }

    [Parameter]
    public bool Multiple { get; set; }

    [Parameter]
    public string? Label { get; set; }

    [Parameter]
    public string? AriaLabel { get; set; }

    [Parameter]
    public bool ReadOnly { get; set; }

    [Parameter]
    public bool Required { get; set; }

    [Parameter]
    public bool Fluid { get; set; }

    [Parameter]
    public bool Adaptive { get; set; }

    [Parameter]
    public Orientation Orientation { get; set; } = Orientation.Horizontal;

    [Parameter]
    public SelectBarShape Shape { get; set; } = SelectBarShape.Capsule;

    [Parameter]
    public SelectBarLabelDisplay LabelDisplay { get; set; } = SelectBarLabelDisplay.Visible;

    [Parameter]
    public bool AnimatedSelection { get; set; } = true;

    [Parameter]
    public SelectBarPresentation Presentation { get; set; } = SelectBarPresentation.Expanded;

    [Parameter]
    public string? CollapsedPlaceholder { get; set; }

    /// <summary>
    /// Null defers to the cascading menu context's CloseOnSelectionReselect setting.
    /// </summary>
    [Parameter]
    public bool? CloseContainingMenuOnReselect { get; set; }

    [Parameter]
    public bool AllowTextAbbreviation { get; set; } = true;

    [Parameter]
    public bool UseAmbientControlContext { get; set; } = true;

    [Parameter]
    public ControlSize Size { get; set; } = ControlSize.Medium;

    [Parameter]
    public ButtonAppearance ItemAppearance { get; set; } = ButtonAppearance.Stealth;

    [Parameter]
    public ButtonAppearance SelectedAppearance { get; set; } = ButtonAppearance.Accent;

    [Parameter]
    public string OverflowAriaLabel { get; set; } = "More options";

    [Parameter]
    public string OverflowAgentLabel { get; set; } = "Open select bar overflow";

    [CascadingParameter]
    private SxCommandBarControlContext? CommandBarControlContext { get; set; }

    [CascadingParameter]
    private SxNavBarControlContext? NavBarControlContext { get; set; }

    [CascadingParameter]
    private SxTooltipContext? TooltipContext { get; set; }

    [CascadingParameter]
    private SxMenuInteractionContext? MenuInteractionContext { get; set; }

    /// <summary>
    /// With a tooltip context the title moves to AmbientItemTooltip instead, so it is shown one way
    /// only.
    /// </summary>
    private string? NativeTitle => TooltipContext is null ? Title : null;

    /// <summary>
    /// Whitespace-only titles give null; otherwise items get the trimmed Title, and only inside a
    /// tooltip context.
    /// </summary>
    internal string? AmbientItemTooltip => TooltipContext is not null && !string.IsNullOrWhiteSpace(Title)
        ? Title!.Trim()
        : null;

    /// <summary>
    /// Inside a tooltip context a title passed as an unmatched attribute is filtered out as well,
    /// matching NativeTitle.
    /// </summary>
    private IEnumerable<KeyValuePair<string, object>>? EffectiveAdditionalAttributes
        => TooltipContext is not null ? GetAdditionalAttributesWithoutNativeTitle() : AdditionalAttributes;

    internal bool IsMultiple => Multiple;

    internal bool IsParentDisabled => IsDisabled;

    internal bool IsParentReadOnly => ReadOnly;

    /// <summary>
    /// Only the expanded strip uses adaptive text; for example Presentation Minimal with Adaptive
    /// true still gives false.
    /// </summary>
    internal bool ShouldItemUseAdaptiveText => Presentation == SelectBarPresentation.Expanded
                                               && (Adaptive || LabelDisplay == SelectBarLabelDisplay.Adaptive);

    internal bool ShouldShowItemLabel => LabelDisplay != SelectBarLabelDisplay.Hidden;

    internal bool AllowItemTextAbbreviation => AllowTextAbbreviation;

    internal string GroupName => Name;

    /// <summary>
    /// Items resolve size and shape through the same ambient-context rules as the surface and menu
    /// triggers.
    /// </summary>
    internal ControlSize EffectiveItemSize => GetEffectiveSize();

    internal ButtonShape EffectiveItemShape => GetItemButtonShape();

    /// <summary>
    /// Both branches render ChildContent inside a CascadingValue, so items always register;
    /// collapsed modes render them in a hidden registry only so the menu can be built from _items.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var orientationText = Orientation == Orientation.Vertical ? "vertical" : "horizontal";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetRootClass());
        // An empty list adds no inline styles of the bar's own to what CombineStyle produces.
        builder.AddAttribute(3, "style", CombineStyle(Array.Empty<string>()));
        builder.AddAttribute(4, "title", NativeTitle);
        builder.AddAttribute(5, "data-sx-select-bar-presentation", Presentation.ToString().ToLowerInvariant());
        // Placed after the bar's own attributes; in Blazor splatting the last value for a name
        // wins, so a caller's id or class here replaces the ones above.
        builder.AddMultipleAttributes(6, EffectiveAdditionalAttributes);
        builder.AddAttribute(7, ScopeAttribute);

        // GetAriaLabelledBy uses the same whitespace test, so aria-labelledby never points at a
        // label div that was not rendered.
        if (!string.IsNullOrWhiteSpace(Label))
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "id", _labelId);
            builder.AddAttribute(10, "class", "sx-select-bar__label");
            builder.AddAttribute(11, ScopeAttribute);
            builder.AddContent(12, Label);
            builder.CloseElement();
        }

        if (Presentation == SelectBarPresentation.Expanded)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", GetSurfaceClass());
            builder.AddAttribute(15, "role", GetSurfaceRole());
            // aria-label and aria-labelledby are exclusive: a visible Label switches the surface
            // to aria-labelledby.
            builder.AddAttribute(16, "aria-label", GetAriaLabel());
            builder.AddAttribute(17, "aria-labelledby", GetAriaLabelledBy());
            builder.AddAttribute(18, "aria-orientation", orientationText);
            // Passing null leaves the attribute out, so false states emit nothing rather than
            // "false".
            builder.AddAttribute(19, "aria-required", Required ? "true" : null);
            builder.AddAttribute(20, "aria-readonly", ReadOnly ? "true" : null);
            builder.AddAttribute(21, "aria-disabled", IsDisabled ? "true" : null);
            builder.AddAttribute(22, "data-sx-select-bar-adaptive", Adaptive ? "true" : "false");
            builder.AddAttribute(23, "data-sx-select-bar-animated-selection", AnimatedSelection ? "true" : "false");
            builder.AddAttribute(24, "data-sx-select-bar-multiple", Multiple ? "true" : "false");
            builder.AddAttribute(25, "data-sx-select-bar-orientation", orientationText);
            builder.AddAttribute(26, "data-sx-select-bar", "true");
            builder.AddAttribute(27, ScopeAttribute);
            // Recaptured on every render; OnAfterRenderAsync hands the latest reference to the JS
            // module.
            builder.AddElementReferenceCapture(28, value => _surfaceRef = value);

            // Raw markup bypasses the builder, which is why the marker attribute is written into
            // the string; this is also one of the conditions under which the JS module loads.
            if (AnimatedSelection)
            {
                builder.AddMarkupContent(29,
                    "<span class=\"sx-select-bar__selection-layer\" aria-hidden=\"true\" brinorex-blazor>"
                    + "<span class=\"sx-select-bar__selection-indicator\" brinorex-blazor></span></span>");
            }

            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "sx-select-bar__items");
            builder.AddAttribute(32, ScopeAttribute);
            // With IsFixed false, descendants holding the bar are notified each time it rerenders
            // and can refresh their selected state.
            builder.OpenComponent<CascadingValue<SxSelectBar<TValue>>>(33);
            builder.AddComponentParameter(34, "Value", this);
            builder.AddComponentParameter(35, "IsFixed", false);
            builder.AddAttribute(36, "ChildContent", (RenderFragment)(contentBuilder => contentBuilder.AddContent(37, ChildContent)));
            builder.CloseComponent();
            builder.CloseElement();

            // Adaptive mode renders both the overflow menu and a collapsed menu alongside the item
            // strip.
            if (Adaptive)
            {
                builder.OpenElement(38, "span");
                builder.AddAttribute(39, "class", "sx-select-bar__overflow");
                builder.AddAttribute(40, ScopeAttribute);

                builder.OpenElement(41, "span");
                builder.AddAttribute(42, "class", "sx-select-bar__overflow-menu");
                builder.AddAttribute(43, ScopeAttribute);
                builder.OpenComponent<SxMenuButton>(44);
                builder.AddComponentParameter(45, "TriggerClass", "sx-select-bar__overflow-trigger");
                builder.AddComponentParameter(46, "TriggerAppearance", ButtonAppearance.Stealth);
                builder.AddComponentParameter(47, "TriggerShape", GetItemButtonShape());
                builder.AddComponentParameter(48, "TriggerSize", GetEffectiveSize());
                builder.AddComponentParameter(49, "TriggerIcon", "ellipsis");
                builder.AddComponentParameter(50, "TriggerIconOnly", true);
                builder.AddComponentParameter(51, "TriggerAriaLabel", OverflowAriaLabel);
                builder.AddComponentParameter(52, "TriggerAgentLabel", OverflowAgentLabel);
                // Disabled when the bar is disabled or read-only, matching the early return in
                // SelectValueAsync.
                builder.AddComponentParameter(53, "Disabled", IsDisabled || ReadOnly);
                builder.AddComponentParameter(54, "LazyMenu", true);
                builder.AddComponentParameter(55, "Placement", GetOverflowPlacement());
                builder.AddComponentParameter(56, "Alignment", GetOverflowAlignment());
                builder.AddAttribute(57, "ChildContent", (RenderFragment)(groupBuilder =>
                {
                    groupBuilder.OpenComponent<SxMenuSelectionGroup>(58);
                    groupBuilder.AddComponentParameter(59, "Mode", GetMenuSelectionMode());
                    groupBuilder.AddComponentParameter(60, "AriaLabel", GetMenuSelectionGroupAriaLabel());
                    groupBuilder.AddAttribute(61, "ChildContent", (RenderFragment)(itemsBuilder =>
                    {
                        // Evaluated when the fragment runs, so the menu reflects items registered
                        // by then.
                        foreach (var item in GetMenuItems())
                        {
                            itemsBuilder.OpenComponent<SxMenuItem>(62);
                            itemsBuilder.AddComponentParameter(63, "Text", item.DisplayText);
                            itemsBuilder.AddComponentParameter(64, "Icon", item.Icon);
                            itemsBuilder.AddComponentParameter(65, "IconStyle", item.IconStyle);
                            itemsBuilder.AddComponentParameter(66, "Disabled", item.IsEffectivelyDisabled);
                            // Checked is recomputed per item from the current Value or
                            // SelectedValues.
                            itemsBuilder.AddComponentParameter(67, "Checked", (bool?)IsSelected(item.Value));
                            itemsBuilder.AddComponentParameter(68, "OnClick",
                                EventCallback.Factory.Create(this, () => SelectFromOverflowAsync(item)));
                            itemsBuilder.CloseComponent();
                        }
                    }));
                    groupBuilder.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.AddMarkupContent(69, "\n                    ");
                builder.OpenElement(70, "span");
                builder.AddAttribute(71, "class", "sx-select-bar__collapsed-menu");
                builder.AddAttribute(72, ScopeAttribute);
                // Full-text trigger (minimal false) with the adaptive flag on.
                builder.AddContent(73, RenderCollapsedMenu(false, true));
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        }
        else
        {
            // Minimal and other non-expanded presentations show only this menu; Minimal lets the
            // trigger drop its text when the selected item has an icon.
            builder.OpenElement(74, "span");
            builder.AddAttribute(75, "class", "sx-select-bar__collapsed");
            builder.AddAttribute(76, ScopeAttribute);
            builder.AddContent(77, RenderCollapsedMenu(Presentation == SelectBarPresentation.Minimal, false));
            builder.CloseElement();

            builder.AddMarkupContent(78, "\n        ");
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "sx-select-bar__item-registry");
            // hidden plus aria-hidden keeps the registering items out of view and out of the
            // accessibility tree.
            builder.AddAttribute(81, "hidden");
            builder.AddAttribute(82, "aria-hidden", "true");
            builder.AddAttribute(83, ScopeAttribute);
            builder.OpenComponent<CascadingValue<SxSelectBar<TValue>>>(84);
            builder.AddComponentParameter(85, "Value", this);
            builder.AddComponentParameter(86, "IsFixed", false);
            builder.AddAttribute(87, "ChildContent", (RenderFragment)(contentBuilder => contentBuilder.AddContent(88, ChildContent)));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// A selected item uses its own selected override or falls back to SelectedAppearance; others
    /// fall back to ItemAppearance.
    /// </summary>
    internal ButtonAppearance GetItemAppearance(SxSelectBarItem<TValue> item)
    {
        return IsSelected(item.Value)
            ? item.ResolveSelectedAppearance(SelectedAppearance)
            : item.ResolveAppearance(ItemAppearance);
    }

    /// <summary>
    /// A null SelectedValues counts as nothing selected; for example Multiple with SelectedValues
    /// [1, 3] gives true for 3 and false for 2.
    /// </summary>
    internal bool IsSelected(TValue value)
    {
        if (!Multiple)
        {
            return EqualityComparer<TValue>.Default.Equals(Value, value);
        }

        return SelectedValues?.Any(selected => EqualityComparer<TValue>.Default.Equals(selected, value)) == true;
    }

    /// <summary>
    /// True only for the last value picked from the overflow menu, until another path clears it.
    /// </summary>
    internal bool IsPriorityItem(TValue value)
        => _hasPriorityValue && EqualityComparer<TValue>.Default.Equals(_priorityValue, value);

    /// <summary>
    /// Wraps around the enabled items: with 4 items, current index 0 and offset -1, (0 - 1 + 4) % 4
    /// = 3 selects the last one. The arithmetic holds for offsets no smaller than -Count.
    /// </summary>
    internal Task SelectRelativeItemAsync(SxSelectBarItem<TValue> currentItem, int offset)
    {
        var items = GetSelectableItems();
        if (items.Count == 0)
        {
            return Task.CompletedTask;
        }

        var index = items.IndexOf(currentItem);
        // A current item that is disabled or unregistered is treated as index 0.
        if (index < 0)
        {
            index = 0;
        }

        var nextIndex = (index + offset + items.Count) % items.Count;
        return SelectItemAsync(items[nextIndex]);
    }

    internal Task SelectFirstItemAsync()
    {
        // Disabled items are skipped; with no enabled item nothing happens.
        var item = GetSelectableItems().FirstOrDefault();
        return item is null ? Task.CompletedTask : SelectItemAsync(item);
    }

    internal Task SelectLastItemAsync()
    {
        var item = GetSelectableItems().LastOrDefault();
        return item is null ? Task.CompletedTask : SelectItemAsync(item);
    }

    /// <summary>
    /// Returns the item's position in registration order, and the existing position on a repeat
    /// call. Collapsed modes build trigger text and menus from _items after the bar has already
    /// rendered, so a rerender is queued; expanded items render themselves.
    /// </summary>
    internal int RegisterItem(SxSelectBarItem<TValue> item)
    {
        if (!_items.Contains(item))
        {
            _items.Add(item);
            if (Presentation != SelectBarPresentation.Expanded)
            {
                _ = InvokeAsync(StateHasChanged);
            }
        }

        return _items.IndexOf(item);
    }

    /// <summary>
    /// Removing an unknown item is a no-op, but a rerender is still queued in every presentation.
    /// </summary>
    internal void UnregisterItem(SxSelectBarItem<TValue> item)
    {
        _items.Remove(item);
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// In single mode, choosing the already selected item inside a menu can close that menu instead
    /// of raising change events again.
    /// </summary>
    internal async Task SelectItemAsync(SxSelectBarItem<TValue> item)
    {
        if (IsDisabled || ReadOnly)
        {
            return;
        }

        if (!Multiple && IsSelected(item.Value)
            && MenuInteractionContext is not null
            && (CloseContainingMenuOnReselect ?? MenuInteractionContext.CloseOnSelectionReselect))
        {
            await MenuInteractionContext.CloseAsync();
            return;
        }

        await SelectValueAsync(item.Value, fromOverflow: false);
    }

    /// <summary>
    /// The priority is set before SelectValueAsync, whose fromOverflow flag keeps it from being
    /// cleared.
    /// </summary>
    private async Task SelectFromOverflowAsync(SxSelectBarItem<TValue> item)
    {
        _hasPriorityValue = true;
        _priorityValue = item.Value;
        await SelectValueAsync(item.Value, fromOverflow: true);
    }

    /// <summary>
    /// Unlike SelectItemAsync, this path has no reselect-closes-menu check and clears any overflow
    /// priority.
    /// </summary>
    private Task SelectFromCollapsedMenuAsync(SxSelectBarItem<TValue> item)
    {
        return SelectValueAsync(item.Value, fromOverflow: false);
    }

    /// <summary>
    /// Single mode raises ValueChanged and then Change even when the same value is picked again;
    /// Value is assigned first so both see the new value.
    /// </summary>
    private async Task SelectValueAsync(TValue value, bool fromOverflow)
    {
        if (IsDisabled || ReadOnly)
        {
            return;
        }

        if (!fromOverflow)
        {
            _hasPriorityValue = false;
            _priorityValue = default;
        }

        if (Multiple)
        {
            // Multiple mode toggles membership instead of replacing, and never raises Change.
            await ToggleSelectedValueAsync(value);
            StateHasChanged();
            return;
        }

        Value = value;
        await ValueChanged.InvokeAsync(Value);
        await Change.InvokeAsync(Value);
        StateHasChanged();
    }

    /// <summary>
    /// Null values are ignored. The list is copied so the caller's collection is never mutated; for
    /// example [A, B] toggling B gives [A], and toggling C gives [A, B, C].
    /// </summary>
    private async Task ToggleSelectedValueAsync(TValue value)
    {
        if (value is null)
        {
            return;
        }

        var selected = SelectedValues?.ToList() ?? new List<TValue>();
        var existingIndex = selected.FindIndex(existing => EqualityComparer<TValue>.Default.Equals(existing, value));
        if (existingIndex >= 0)
        {
            // Only the first equal entry is removed.
            selected.RemoveAt(existingIndex);
        }
        else
        {
            selected.Add(value);
        }

        SelectedValues = selected;
        await SelectedValuesChanged.InvokeAsync(SelectedValues);
    }

    /// <summary>
    /// The adaptive and animated modifiers apply only when expanded; the command-bar modifier needs
    /// an ambient context that is not an overflow surface.
    /// </summary>
    private string GetRootClass()
        => CombineClass(
            "sx-select-bar",
            Orientation == Orientation.Vertical ? "sx-select-bar--vertical" : "sx-select-bar--horizontal",
            "sx-select-bar--presentation-" + Presentation.ToString().ToLowerInvariant(),
            Presentation != SelectBarPresentation.Expanded ? "sx-select-bar--collapsed" : null,
            Fluid ? "sx-select-bar--fluid" : null,
            Presentation == SelectBarPresentation.Expanded && Adaptive ? "sx-select-bar--adaptive" : null,
            Presentation == SelectBarPresentation.Expanded && AnimatedSelection ? "sx-select-bar--animated-selection" : null,
            UseAmbientControlContext && CommandBarControlContext is not null && !CommandBarControlContext.IsOverflowSurface ? "sx-select-bar--commandbar-context" : null,
            Multiple ? "sx-select-bar--multiple" : null,
            IsDisabled ? "sx-is-disabled" : null);

    /// <summary>
    /// Produces, for example, "sx-select-bar__surface sx-select-bar__surface--capsule
    /// sx-select-bar__surface--medium" from the resolved shape and size.
    /// </summary>
    private string GetSurfaceClass()
        => CombineInternalClass(
            "sx-select-bar__surface",
            "sx-select-bar__surface--" + GetEffectiveShape().ToString().ToLowerInvariant(),
            "sx-select-bar__surface--" + GetEffectiveSize().ToString().ToLowerInvariant());

    private string GetSurfaceRole() => Multiple ? "group" : "radiogroup";

    private string? GetAriaLabel()
        => string.IsNullOrWhiteSpace(Label) ? AriaLabel : null;

    private string? GetAriaLabelledBy()
        => string.IsNullOrWhiteSpace(Label) ? null : _labelId;

    /// <summary>
    /// Command-bar size wins over nav-bar size, then the bar's own Size, and None becomes Medium;
    /// for example inside only a nav bar with Small the result is Small.
    /// </summary>
    private ControlSize GetEffectiveSize()
    {
        var size = UseAmbientControlContext
            ? (CommandBarControlContext?.ControlSize ?? NavBarControlContext?.ControlSize ?? Size)
            : Size;

        return size == ControlSize.None ? ControlSize.Medium : size;
    }

    /// <summary>
    /// Command-bar shape wins, then the nav bar's button shape mapped to a bar shape, then the
    /// bar's own Shape.
    /// </summary>
    private SelectBarShape GetEffectiveShape()
    {
        if (!UseAmbientControlContext)
        {
            return Shape;
        }

        return CommandBarControlContext?.SelectBarShape
               ?? MapButtonShape(NavBarControlContext?.ControlShape)
               ?? Shape;
    }

    /// <summary>
    /// Capsule and any value not listed fall back to Circular buttons.
    /// </summary>
    private ButtonShape GetItemButtonShape()
    {
        return GetEffectiveShape() switch
        {
            SelectBarShape.Rounded => ButtonShape.Rounded,
            SelectBarShape.Square => ButtonShape.Square,
            _ => ButtonShape.Circular
        };
    }

    /// <summary>
    /// Inverse of GetItemButtonShape; null or an unmapped shape returns null so the caller falls
    /// through to the next source.
    /// </summary>
    private static SelectBarShape? MapButtonShape(ButtonShape? shape)
    {
        return shape switch
        {
            ButtonShape.Rounded => SelectBarShape.Rounded,
            ButtonShape.Square => SelectBarShape.Square,
            ButtonShape.Circular => SelectBarShape.Capsule,
            _ => null
        };
    }

    /// <summary>
    /// Only items flagged for overflow, selected ones first (true sorts above false when
    /// descending), then by Ordinal; ordinals 0, 1, 2 with 2 selected give 2, 0, 1.
    /// </summary>
    private IReadOnlyList<SxSelectBarItem<TValue>> GetMenuItems()
    {
        return _items
            .Where(item => item.ShowInOverflow)
            .OrderByDescending(item => IsSelected(item.Value))
            .ThenBy(item => item.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Unlike the overflow menu, lists every registered item in Ordinal order, whatever its
    /// overflow flag.
    /// </summary>
    private IReadOnlyList<SxSelectBarItem<TValue>> GetCollapsedMenuItems()
    {
        return _items
            .OrderBy(item => item.Ordinal)
            .ToArray();
    }

    private SxMenuSelectionMode GetMenuSelectionMode()
        => Multiple ? SxMenuSelectionMode.Multiple : SxMenuSelectionMode.Single;

    /// <summary>
    /// Falls back from Label to AriaLabel to CollapsedPlaceholder to OverflowAriaLabel, skipping
    /// blank values.
    /// </summary>
    private string GetMenuSelectionGroupAriaLabel()
    {
        if (!string.IsNullOrWhiteSpace(Label))
        {
            return Label!;
        }

        if (!string.IsNullOrWhiteSpace(AriaLabel))
        {
            return AriaLabel!;
        }

        return string.IsNullOrWhiteSpace(CollapsedPlaceholder)
            ? OverflowAriaLabel
            : CollapsedPlaceholder!;
    }

    /// <summary>
    /// Multiple mode has no single representative item, so the trigger falls back to the text
    /// chain.
    /// </summary>
    private SxSelectBarItem<TValue>? GetCollapsedTriggerItem()
        => Multiple ? null : _items.FirstOrDefault(item => IsSelected(item.Value));

    private string GetCollapsedTriggerText(bool minimal)
    {
        var item = GetCollapsedTriggerItem();
        // Minimal mode with an icon shows the icon alone, so the text is emptied.
        if (minimal && item?.HasIcon == true)
        {
            return string.Empty;
        }

        return GetCollapsedTriggerAccessibleText(item);
    }

    private string? GetCollapsedTriggerIcon()
        => GetCollapsedTriggerItem()?.Icon;

    private IconStyle GetCollapsedTriggerIconStyle()
        => GetCollapsedTriggerItem()?.IconStyle ?? IconStyle.Regular;

    private bool ShouldUseCollapsedIconOnly(bool minimal)
        => minimal && (GetCollapsedTriggerItem()?.HasIcon ?? false);

    /// <summary>
    /// Null-coalescing skips only nulls, so an empty but non-null value still ends the chain here.
    /// </summary>
    private string GetCollapsedTriggerAccessibleText(SxSelectBarItem<TValue>? item = null)
    {
        item ??= GetCollapsedTriggerItem();
        return item?.EffectiveAriaLabel
               ?? Value?.ToString()
               ?? CollapsedPlaceholder
               ?? Label
               ?? AriaLabel
               ?? OverflowAriaLabel;
    }

    /// <summary>
    /// Shared by collapsed presentations and the adaptive collapsed menu; TriggerAdaptive is on
    /// only when the selected item has an icon to fall back to.
    /// </summary>
    private RenderFragment RenderCollapsedMenu(bool minimal, bool adaptive)
    {
        return builder =>
        {
            builder.OpenComponent<SxMenuButton>(89);
            builder.AddComponentParameter(90, "TriggerClass", "sx-select-bar__collapsed-trigger");
            // Passes Title to the trigger only in a tooltip context, the case where the root omits
            // the native title.
            builder.AddComponentParameter(91, "Title", TooltipContext is not null ? Title : null);
            builder.AddComponentParameter(92, "TriggerAppearance", ButtonAppearance.Stealth);
            builder.AddComponentParameter(93, "TriggerShape", GetItemButtonShape());
            builder.AddComponentParameter(94, "TriggerSize", GetEffectiveSize());
            builder.AddComponentParameter(95, "TriggerText", GetCollapsedTriggerText(minimal));
            builder.AddComponentParameter(96, "TriggerIcon", GetCollapsedTriggerIcon());
            builder.AddComponentParameter(97, "TriggerIconStyle", GetCollapsedTriggerIconStyle());
            builder.AddComponentParameter(98, "TriggerIconOnly", ShouldUseCollapsedIconOnly(minimal));
            builder.AddComponentParameter(99, "TriggerAdaptive", adaptive && GetCollapsedTriggerItem()?.HasIcon == true);
            builder.AddComponentParameter(100, "TriggerAriaLabel", GetCollapsedTriggerAccessibleText());
            builder.AddComponentParameter(101, "TriggerAgentLabel", OverflowAgentLabel);
            builder.AddComponentParameter(102, "Disabled", IsDisabled || ReadOnly);
            builder.AddComponentParameter(103, "LazyMenu", true);
            builder.AddComponentParameter(104, "Placement", GetOverflowPlacement());
            builder.AddComponentParameter(105, "Alignment", GetOverflowAlignment());
            builder.AddAttribute(106, "ChildContent", (RenderFragment)(groupBuilder =>
            {
                groupBuilder.OpenComponent<SxMenuSelectionGroup>(107);
                groupBuilder.AddComponentParameter(108, "Mode", GetMenuSelectionMode());
                groupBuilder.AddComponentParameter(109, "AriaLabel", GetMenuSelectionGroupAriaLabel());
                groupBuilder.AddAttribute(110, "ChildContent", (RenderFragment)(itemsBuilder =>
                {
                    foreach (var item in GetCollapsedMenuItems())
                    {
                        itemsBuilder.OpenComponent<SxMenuItem>(111);
                        itemsBuilder.AddComponentParameter(112, "Text", item.DisplayText);
                        itemsBuilder.AddComponentParameter(113, "Icon", item.Icon);
                        itemsBuilder.AddComponentParameter(114, "IconStyle", item.IconStyle);
                        itemsBuilder.AddComponentParameter(115, "Disabled", item.IsEffectivelyDisabled);
                        itemsBuilder.AddComponentParameter(116, "Checked", (bool?)IsSelected(item.Value));
                        itemsBuilder.AddComponentParameter(117, "OnClick",
                            EventCallback.Factory.Create(this, () => SelectFromCollapsedMenuAsync(item)));
                        itemsBuilder.CloseComponent();
                    }
                }));
                groupBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// Vertical bars open menus to the right; horizontal bars open below.
    /// </summary>
    private MenuPlacement GetOverflowPlacement()
        => Orientation == Orientation.Vertical ? MenuPlacement.Right : MenuPlacement.Bottom;

    /// <summary>
    /// Vertical bars centre the menu; horizontal bars align it to the end edge.
    /// </summary>
    private MenuAlignment GetOverflowAlignment()
        => Orientation == Orientation.Vertical ? MenuAlignment.Center : MenuAlignment.End;

    /// <summary>
    /// Enabled items in Ordinal order, as used by keyboard-style navigation.
    /// </summary>
    private List<SxSelectBarItem<TValue>> GetSelectableItems()
        => _items.Where(item => !item.IsEffectivelyDisabled).OrderBy(item => item.Ordinal).ToList();

    /// <summary>
    /// Null or blank entries are dropped; a null array gives an empty string.
    /// </summary>
    private static string CombineInternalClass(params string?[]? classes)
    {
        return string.Join(" ", (classes ?? Array.Empty<string?>())
            .Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Runs after every render, not only the first. The module import happens once; later renders
    /// refresh the existing setup. When presentation leaves Expanded or both features turn off, the
    /// JS side is torn down using the last captured reference. Interop failures from a lost
    /// connection, disposal or unavailable JS (such as prerendering) are swallowed.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            if (Presentation == SelectBarPresentation.Expanded && (AnimatedSelection || Adaptive))
            {
                _module ??= await JS.InvokeAsync<IJSObjectReference>(
                    "import",
                    "./_content/BrinoRex.Blazor/js/sx-select-bar.js");

                // Bail out if the import produced no module reference.
                if (_module == null)
                {
                    return;
                }

                if (_adaptiveInitialized)
                {
                    await _module.InvokeVoidAsync("refreshSelectBar", _surfaceRef);
                }
                else
                {
                    await _module.InvokeVoidAsync("initSelectBar", _surfaceRef);
                    // Marked only after initSelectBar completes, so a failed init is retried on
                    // the next render.
                    _adaptiveInitialized = true;
                }
            }
            else if (_adaptiveInitialized && _module != null)
            {
                await _module.InvokeVoidAsync("disposeSelectBar", _surfaceRef);
                _adaptiveInitialized = false;
            }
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
    /// The disposed flag is set before any await so concurrent renders stop touching JS. With no
    /// module imported there is nothing to release; otherwise the surface is torn down first, then
    /// the module, with the same interop failures ignored.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;

        if (_module == null)
        {
            return;
        }

        try
        {
            if (_adaptiveInitialized)
            {
                await _module.InvokeVoidAsync("disposeSelectBar", _surfaceRef);
            }

            await _module.DisposeAsync();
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
}

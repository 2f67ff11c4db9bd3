/*
 * Renders a two-pane pick list: the user selects items in either pane and moves them across with
 * two arrow buttons. The component never assigns SourceItems or TargetItems. On each move it
 * computes a new target list, raises TargetItemsChanged with it, then raises OnMove with the moved
 * items, and relies on the parent to pass the new list back in. The source pane shows SourceItems
 * minus any value already in TargetItems, so a value appears in at most one pane. Selections live
 * in two value-keyed sets that persist across renders, and each set is cleared only by the move
 * that consumes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

public class SxPickList : SxComponentBase
{
    /// <summary>
    /// Emits the root element, the source pane, the action buttons and the target pane in that
    /// order. Both panes come from RenderPane, each bound to its own selection set.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Values are compared ordinally, so "a" and "A" count as different items here and in both
        // selection sets.
        var targetValues = EffectiveTarget.Select(item => item.Value).ToHashSet(StringComparer.Ordinal);
        // Filters by value, not by reference: with SourceItems [a, b, c] and TargetItems [b], the
        // source pane shows [a, c].
        var sourceItemsList = EffectiveSource.Where(item => !targetValues.Contains(item.Value)).ToArray();
        var targetItemsList = EffectiveTarget.ToArray();
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", this.Id);
        __builder.AddAttribute(2, "class", GetRootClass());
        __builder.AddAttribute(3, "style", this.CombineStyle());
        __builder.AddAttribute(4, "title", this.Title);
        __builder.AddMultipleAttributes(5, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(this.AdditionalAttributes));
        __builder.AddAttribute(6, "brinorex-blazor");
        __builder.AddContent(7, RenderPane(SourceTitleText, sourceItemsList, _sourceSelection, true));
        __builder.AddMarkupContent(8, "\n    ");
        __builder.OpenElement(9, "div");
        __builder.AddAttribute(10, "class", "sx-pick-list__actions");
        __builder.AddAttribute(11, "aria-label", L["PickList.Actions"]);
        __builder.AddAttribute(12, "brinorex-blazor");
        __builder.OpenComponent<SxButton>(13);
        __builder.AddComponentParameter(14, "IconStart", "chevron-right");
        __builder.AddComponentParameter(15, "Shape", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ButtonShape.Circular));
        __builder.AddComponentParameter(16, "Appearance", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ButtonAppearance.Neutral));
        __builder.AddComponentParameter(17, "AriaLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["PickList.MoveToTarget"]));
        // Each move button stays disabled while the whole component is disabled or while its own
        // pane has nothing selected.
        __builder.AddComponentParameter(18, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(this.IsDisabled || !_sourceSelection.Any()));
        __builder.AddComponentParameter(19, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, MoveSelectedToTarget)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(20, "\n        ");
        __builder.OpenComponent<SxButton>(21);
        __builder.AddComponentParameter(22, "IconStart", "chevron-left");
        __builder.AddComponentParameter(23, "Shape", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ButtonShape.Circular));
        __builder.AddComponentParameter(24, "Appearance", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ButtonAppearance.Neutral));
        __builder.AddComponentParameter(25, "AriaLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["PickList.MoveToSource"]));
        __builder.AddComponentParameter(26, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(this.IsDisabled || !_targetSelection.Any()));
        __builder.AddComponentParameter(27, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, MoveSelectedToSource)));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(28, "\n    ");
        // The target pane gets TargetItems unfiltered, paired with the target selection set.
        __builder.AddContent(29, RenderPane(TargetTitleText, targetItemsList, _targetSelection, false));
        __builder.CloseElement();
    }

    /// <summary>
    /// Full candidate list; items whose value is in TargetItems are hidden from the source pane
    /// rather than removed from this list. Null is treated as empty.
    /// </summary>
    [Parameter]
    public IReadOnlyList<SxPickListItem> SourceItems { get; set; }

    [Parameter]
    public IReadOnlyList<SxPickListItem> TargetItems { get; set; }

    /// <summary>
    /// Receives the new target list after each move, following the Changed-callback convention used
    /// for two-way binding; unless the parent feeds the list back into TargetItems, the panes keep
    /// showing the old lists.
    /// </summary>
    [Parameter]
    public EventCallback<IReadOnlyList<SxPickListItem>> TargetItemsChanged { get; set; }

    /// <summary>
    /// Raised after TargetItemsChanged, with the direction and the items that were selected in the
    /// pane they left.
    /// </summary>
    [Parameter]
    public EventCallback<SxPickListMoveEventArgs> OnMove { get; set; }

    /// <summary>
    /// When set, replaces the default icon, label and description inside each item button; the
    /// button, its selection state and its click handling stay the same.
    /// </summary>
    [Parameter]
    public RenderFragment<SxPickListItem>? ItemTemplate { get; set; }

    [Parameter]
    public string? SourceTitle { get; set; }

    [Parameter]
    public string? TargetTitle { get; set; }

    [Parameter]
    public string? EmptyText { get; set; }

    /// <summary>
    /// Null lists become empty arrays, so the render and move code need no null checks.
    /// </summary>
    private IReadOnlyList<SxPickListItem> EffectiveSource => SourceItems ?? Array.Empty<SxPickListItem>();

    private IReadOnlyList<SxPickListItem> EffectiveTarget => TargetItems ?? Array.Empty<SxPickListItem>();

    /// <summary>
    /// Titles and empty text fall back to localized strings only when the parameter is null; an
    /// empty string is kept as given.
    /// </summary>
    private string SourceTitleText => SourceTitle ?? L["PickList.Source"];

    private string TargetTitleText => TargetTitle ?? L["PickList.Target"];

    private string EmptyTextValue => EmptyText ?? L["PickList.Empty"];

    private string GetRootClass()
    {
        return this.CombineClass(
            "sx-pick-list",
            IsDisabled ? "sx-is-disabled" : null);
    }

    /// <summary>
    /// Returns a deferred fragment that captures the items and the selection set by reference, so
    /// clicks change the component's own set field. That same set is later read by the move methods
    /// and by the button disabled states.
    /// </summary>
    private RenderFragment RenderPane(
        string title,
        IReadOnlyList<SxPickListItem> items,
        HashSet<string> selection,
        bool sourcePane)
    {
        return __builder3 =>
        {
            __builder3.OpenElement(30, "section");
            __builder3.AddAttribute(31, "class", "sx-pick-list__pane");
            __builder3.AddAttribute(32, "brinorex-blazor");
            __builder3.OpenElement(33, "header");
            __builder3.AddAttribute(34, "class", "sx-pick-list__pane-header");
            __builder3.AddAttribute(35, "brinorex-blazor");
            __builder3.OpenElement(36, "span");
            __builder3.AddAttribute(37, "brinorex-blazor");
            __builder3.AddContent(38, title);
            __builder3.CloseElement();
            __builder3.AddMarkupContent(39, "\n            ");
            __builder3.OpenElement(40, "span");
            __builder3.AddAttribute(41, "class", "sx-pick-list__count");
            __builder3.AddAttribute(42, "brinorex-blazor");
            // Counts the items actually shown, so the source count excludes items already in the
            // target.
            __builder3.AddContent(43, items.Count);
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(44, "\n        ");
        __builder3.OpenElement(45, "div");
        __builder3.AddAttribute(46, "class", "sx-pick-list__list");
        __builder3.AddAttribute(47, "role", "listbox");
        __builder3.AddAttribute(48, "aria-label", title);
        __builder3.AddAttribute(49, "aria-multiselectable", "true");
        __builder3.AddAttribute(50, "brinorex-blazor");
        // An empty pane shows EmptyTextValue instead of any buttons; both panes use the same text.
        if (items.Count == 0)
        {
            __builder3.OpenElement(51, "div");
            __builder3.AddAttribute(52, "class", "sx-pick-list__empty");
            __builder3.AddAttribute(53, "brinorex-blazor");
            __builder3.AddContent(54, EmptyTextValue);
            __builder3.CloseElement();
        }
        else
        {
            foreach (var item in items)
            {
                __builder3.OpenElement(55, "button");
                __builder3.AddAttribute(56, "type", "button");
                __builder3.AddAttribute(57, "class", GetItemClass(item, selection));
                __builder3.AddAttribute(58, "role", "option");
                __builder3.AddAttribute(59, "aria-selected", selection.Contains(item.Value) ? "true" : "false");
                // Disabled items render as disabled buttons, and ToggleSelection also rejects
                // them.
                __builder3.AddAttribute(60, "disabled", IsDisabled || item.Disabled);
                // The lambda captures this pane's selection set and the current item. Because the
                // callback is created with this component as receiver, Blazor re-renders the
                // component after the toggle, updating aria-selected, the item class and the move
                // buttons.
                __builder3.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSelection(selection, item)));
                __builder3.AddAttribute(62, "brinorex-blazor");
                if (ItemTemplate != null)
                {
                    __builder3.AddContent(63, ItemTemplate(item));
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(item.Icon))
                    {
                        __builder3.OpenComponent<SxIcon>(64);
                        __builder3.AddComponentParameter(65, "Name", item.Icon);
                        __builder3.AddComponentParameter(66, "Class", "sx-pick-list__item-icon");
                        __builder3.AddComponentParameter(67, "ColorKey", SxIconColorKey.From(item.Label, item.Icon));
                        __builder3.CloseComponent();
                    }

                    __builder3.OpenElement(68, "span");
                    __builder3.AddAttribute(69, "class", "sx-pick-list__item-text");
                    __builder3.AddAttribute(70, "brinorex-blazor");
                    __builder3.OpenElement(71, "span");
                    __builder3.AddAttribute(72, "class", "sx-pick-list__item-label");
                    __builder3.AddAttribute(73, "brinorex-blazor");
                    __builder3.AddContent(74, item.Label);
                    __builder3.CloseElement();
                    if (!string.IsNullOrWhiteSpace(item.Description))
                    {
                        __builder3.OpenElement(75, "span");
                        __builder3.AddAttribute(76, "class", "sx-pick-list__item-description");
                        __builder3.AddAttribute(77, "brinorex-blazor");
                        __builder3.AddContent(78, item.Description);
                        __builder3.CloseElement();
                    }

                    __builder3.CloseElement();
                }

                __builder3.CloseElement();
            }
        }

        __builder3.CloseElement();
        __builder3.CloseElement();
        };
    }

    /// <summary>
    /// Joins only the non-blank class names: a selected, enabled item gets "sx-pick-list__item
    /// sx-is-selected", and a disabled, unselected one gets "sx-pick-list__item sx-is-disabled".
    /// </summary>
    private static string GetItemClass(SxPickListItem item, HashSet<string> selection)
    {
        return string.Join(
            " ",
            new[]
            {
                "sx-pick-list__item",
                selection.Contains(item.Value) ? "sx-is-selected" : null,
                item.Disabled ? "sx-is-disabled" : null
            }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Flips membership of the item's value in the given set; does nothing while the component or
    /// the item is disabled.
    /// </summary>
    private void ToggleSelection(HashSet<string> selection, SxPickListItem item)
    {
        if (IsDisabled || item.Disabled)
        {
            return;
        }

        // HashSet.Add returns false when the value is already present, so a second click on the
        // same item removes it again.
        if (!selection.Add(item.Value))
        {
            selection.Remove(item.Value);
        }
    }

    /// <summary>
    /// Appends the source selection, in SourceItems order, to the end of the target list.
    /// </summary>
    private async Task MoveSelectedToTarget()
    {
        var moving = EffectiveSource.Where(item => _sourceSelection.Contains(item.Value)).ToArray();
        // Concatenates, then keeps the first item per value, so existing target entries win and
        // order follows first occurrence: target [a] plus moving [a, b] gives [a, b].
        var target = EffectiveTarget.Concat(moving)
            .GroupBy(item => item.Value, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();

        // The selection is already empty while the callbacks run and on the render that follows.
        _sourceSelection.Clear();
        await TargetItemsChanged.InvokeAsync(target);
        await OnMove.InvokeAsync(new SxPickListMoveEventArgs(SxPickListMoveDirection.ToTarget, moving));
    }

    /// <summary>
    /// Removes the selected items from the target list. They reappear in the source pane only if
    /// SourceItems contains their value, since that pane is always derived from SourceItems.
    /// </summary>
    private async Task MoveSelectedToSource()
    {
        var moving = EffectiveTarget.Where(item => _targetSelection.Contains(item.Value)).ToArray();
        var movingValues = moving.Select(item => item.Value).ToHashSet(StringComparer.Ordinal);
        // Keeps the remaining target items in their existing order.
        var target = EffectiveTarget.Where(item => !movingValues.Contains(item.Value)).ToArray();

        _targetSelection.Clear();
        await TargetItemsChanged.InvokeAsync(target);
        await OnMove.InvokeAsync(new SxPickListMoveEventArgs(SxPickListMoveDirection.ToSource, moving));
    }

    /// <summary>
    /// One set per pane, holding item values rather than items; both live as long as the component.
    /// </summary>
    private readonly HashSet<string> _sourceSelection = new(StringComparer.Ordinal);
    private readonly HashSet<string> _targetSelection = new(StringComparer.Ordinal);

    /// <summary>
    /// Supplies the fallback titles, the empty text and the aria labels through the PickList.*
    /// keys.
    /// </summary>
    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;
}

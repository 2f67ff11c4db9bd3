/*
 * Renders a list of chips as a listbox, one option per item. Each option has a toggle button and,
 * optionally, a remove button. Toggling flips the item's Selected flag in place and reports the
 * same list through ItemsChanged. Removing reports a new array without that item and does not
 * change Items itself, so the rendered list only shrinks once the parent passes the new list back.
 * In both cases ItemsChanged fires before the matching OnChipClick or OnRemove event. Aria and
 * empty-state text come from the localizer unless explicit values are given.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

public class SxChipList : SxComponentBase
{
    [Inject] private IBrinoRexLocalizer L { get; set; } = null!;

    [Parameter] public IReadOnlyList<SxChipItem> Items { get; set; } = null!;
    [Parameter] public EventCallback<IReadOnlyList<SxChipItem>> ItemsChanged { get; set; }
    [Parameter] public bool Selectable { get; set; } = true;
    [Parameter] public bool Removable { get; set; } = true;
    [Parameter] public EventCallback<SxChipEventArgs> OnChipClick { get; set; }
    [Parameter] public EventCallback<SxChipEventArgs> OnRemove { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public string? EmptyText { get; set; }

    /// <summary>
    /// A null Items is treated as an empty list, so rendering and both handlers still work. In that
    /// case the empty-state text is shown.
    /// </summary>
    private IReadOnlyList<SxChipItem> EffectiveItems => Items ?? Array.Empty<SxChipItem>();

    private string EffectiveAriaLabel => AriaLabel ?? L["ChipList.Label"];

    private string EmptyTextValue => EmptyText ?? L["ChipList.Empty"];

    private string GetRootClass() => CombineClass(
        "sx-chip-list",
        IsDisabled ? "sx-is-disabled" : null);

    /// <summary>
    /// Joins only the non-blank class names, so a selected, enabled chip yields "sx-chip-list__chip
    /// sx-is-selected".
    /// </summary>
    private static string GetChipClass(SxChipItem item)
        => string.Join(" ", new[]
        {
            "sx-chip-list__chip",
            item.Selected ? "sx-is-selected" : null,
            item.Disabled ? "sx-is-disabled" : null
        }.Where(value => !string.IsNullOrWhiteSpace(value)));

    private async Task ToggleChip(SxChipItem item)
    {
        // This matches the toggle button's disabled attribute, so clicks that reach this method
        // through other paths are ignored under the same conditions.
        if (IsDisabled || item.Disabled || !Selectable)
        {
            return;
        }

        // The mutation is made on the caller's own SxChipItem instance, so the parent sees the new
        // flag even before it handles ItemsChanged.
        item.Selected = !item.Selected;
        await ItemsChanged.InvokeAsync(EffectiveItems);
        await OnChipClick.InvokeAsync(new SxChipEventArgs(item));
    }

    private async Task RemoveChip(SxChipItem item)
    {
        // Removal does not depend on Selectable, so chips can be removed from a list that does not
        // allow selection.
        if (IsDisabled || item.Disabled)
        {
            return;
        }

        // The item is matched by reference, not by equality. Every slot holding this exact
        // instance is dropped, and distinct items that compare equal are kept.
        var nextItems = EffectiveItems.Where(candidate => !ReferenceEquals(candidate, item)).ToArray();
        await ItemsChanged.InvokeAsync(nextItems);
        await OnRemove.InvokeAsync(new SxChipEventArgs(item));
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetRootClass());
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddAttribute(5, "role", "listbox");
        builder.AddAttribute(6, "aria-label", EffectiveAriaLabel);
        // Reports multi-select only when selection is enabled. Any number of items can be selected
        // at once, since toggling never clears other items.
        builder.AddAttribute(7, "aria-multiselectable", Selectable ? "true" : "false");
        builder.AddMultipleAttributes(8, AdditionalAttributes);
        builder.AddAttribute(9, "brinorex-blazor");

        if (EffectiveItems.Count == 0)
        {
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "sx-chip-list__empty");
            builder.AddAttribute(12, "brinorex-blazor");
            builder.AddContent(13, EmptyTextValue);
            builder.CloseElement();
        }
        else
        {
            foreach (var item in EffectiveItems)
            {
                builder.OpenElement(14, "span");
                builder.AddAttribute(15, "class", GetChipClass(item));
                builder.AddAttribute(16, "role", "option");
                builder.AddAttribute(17, "aria-selected", item.Selected ? "true" : "false");
                builder.AddAttribute(18, "brinorex-blazor");

                builder.OpenElement(19, "button");
                builder.AddAttribute(20, "type", "button");
                builder.AddAttribute(21, "class", "sx-chip-list__content");
                // When Selectable is false the toggle button is disabled, so a chip cannot be
                // clicked to change its selection.
                builder.AddAttribute(22, "disabled", IsDisabled || item.Disabled || !Selectable);
                // Each lambda captures its own loop item, so every button acts on the chip it was
                // rendered for.
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleChip(item)));
                builder.AddAttribute(24, "brinorex-blazor");
                if (!string.IsNullOrWhiteSpace(item.Icon))
                {
                    builder.OpenComponent<SxIcon>(25);
                    builder.AddComponentParameter(26, "Name", item.Icon);
                    builder.AddComponentParameter(27, "Class", "sx-chip-list__icon");
                    builder.AddComponentParameter(28, "ColorKey", SxIconColorKey.From(new object?[] { item.Label, item.Icon }));
                    builder.CloseComponent();
                }
                builder.OpenElement(29, "span");
                builder.AddAttribute(30, "class", "sx-chip-list__label");
                builder.AddAttribute(31, "brinorex-blazor");
                builder.AddContent(32, item.Label);
                builder.CloseElement();
                builder.CloseElement();

                // A remove button needs both the list-level and the item-level Removable flags to
                // be true.
                if (Removable && item.Removable)
                {
                    builder.OpenElement(33, "button");
                    builder.AddAttribute(34, "type", "button");
                    builder.AddAttribute(35, "class", "sx-chip-list__remove");
                    // The localized "ChipList.Remove" text is formatted with the item's label, so
                    // each remove button gets a distinct accessible name.
                    builder.AddAttribute(36, "aria-label", L["ChipList.Remove", new object[] { item.Label }]);
                    builder.AddAttribute(37, "disabled", IsDisabled || item.Disabled);
                    builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveChip(item)));
                    builder.AddAttribute(39, "brinorex-blazor");
                    builder.OpenComponent<SxIcon>(40);
                    builder.AddComponentParameter(41, "Name", "xmark");
                    builder.AddComponentParameter(42, "ColorKey", SxIconColorKey.From(new object?[] { item.Label, "remove" }));
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }
}

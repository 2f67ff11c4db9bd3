/*
 * Renders the lookup grid and handles its interaction. Each render first filters the items by the
 * current search text and finds the item whose Value matches. It then draws an optional label and
 * a trigger button showing that item or the placeholder. Only while Open and not disabled does it
 * add a panel with an optional search box and a grid of row buttons. Clicking the trigger toggles
 * Open, typing updates _searchText for the next render, and clicking a row sets Value, raises
 * ValueChanged and OnSelected, then closes the panel when CloseOnSelect is set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A compact lookup control with a button trigger and a grid for value selection.
/// </summary>
public partial class SxLookupGrid
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Both are computed once per render, so the header counts, row states and trigger text all
        // agree with the same snapshot.
        var filteredItems = GetFilteredItems();
        var selectedItem = GetSelectedItem();

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetRootClass());
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");

        if (!string.IsNullOrWhiteSpace(Label))
        {
            builder.OpenElement(7, "label");
            builder.AddAttribute(8, "class", "sx-lookup-grid__label");
            // The label points at the trigger button through the per-instance _triggerId, so
            // clicking the label focuses the button.
            builder.AddAttribute(9, "for", _triggerId);
            builder.AddAttribute(10, "brinorex-blazor");
            builder.AddContent(11, Label);
            builder.CloseElement();
        }

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "sx-lookup-grid__anchor");
        builder.AddAttribute(14, "brinorex-blazor");

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "id", _triggerId);
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "class", "sx-lookup-grid__trigger");
        builder.AddAttribute(19, "aria-haspopup", "dialog");
        builder.AddAttribute(20, "aria-expanded", Open ? "true" : "false");
        builder.AddAttribute(21, "aria-label", EffectiveAriaLabel);
        builder.AddAttribute(22, "disabled", IsDisabled);
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleOpen));
        builder.AddAttribute(24, "brinorex-blazor");

        // An icon is shown on the trigger only when a selected item exists and has a non-blank
        // Icon.
        if (selectedItem != null && !string.IsNullOrWhiteSpace(selectedItem.Icon))
        {
            builder.OpenComponent<SxIcon>(25);
            builder.AddComponentParameter(26, "Name", selectedItem.Icon);
            builder.AddComponentParameter(27, "Class", "sx-lookup-grid__trigger-icon");
            builder.AddComponentParameter(28, "ColorKey", SxIconColorKey.From(selectedItem.Label, selectedItem.Icon));
            builder.CloseComponent();
        }

        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "class", "sx-lookup-grid__trigger-text");
        builder.AddAttribute(31, "brinorex-blazor");
        // With no match for Value, including when Value is null or missing from Items, the
        // placeholder text is shown.
        builder.AddContent(32, selectedItem?.Label ?? PlaceholderText);
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n            ");

        builder.OpenComponent<SxIcon>(34);
        builder.AddComponentParameter(35, "Name", "chevron-down");
        builder.AddComponentParameter(36, "Class", "sx-lookup-grid__chevron");
        builder.AddComponentParameter(37, "ColorKey", SxIconColorKey.From(Label, Placeholder, "dropdown"));
        builder.CloseComponent();

        builder.CloseElement();

        // The panel is rendered only when both conditions hold. Disabling the control while Open
        // hides it without changing Open.
        if (Open && !IsDisabled)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "sx-lookup-grid__panel");
            builder.AddAttribute(40, "role", "dialog");
            builder.AddAttribute(41, "aria-label", EffectiveAriaLabel);
            builder.AddAttribute(42, "brinorex-blazor");

            if (Searchable)
            {
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "sx-lookup-grid__search");
                builder.AddAttribute(45, "brinorex-blazor");
                builder.OpenComponent<SxInput>(46);
                // The search box shows _searchText and, with Immediate set, reports each
                // keystroke, so filtering follows typing.
                builder.AddComponentParameter(47, "Value", _searchText);
                builder.AddComponentParameter(48, "ValueChanged", EventCallback.Factory.Create<string>(this, HandleSearchChanged));
                builder.AddComponentParameter(49, "Placeholder", SearchPlaceholderText);
                builder.AddComponentParameter(50, "AriaLabel", SearchPlaceholderText);
                builder.AddComponentParameter(51, "Immediate", true);
                builder.AddComponentParameter(52, "AiAssistEnabled", false);
                builder.AddComponentParameter(53, "IconStart", "magnifying-glass");
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "sx-lookup-grid__table");
            builder.AddAttribute(56, "role", "grid");
            // aria-rowcount counts only the filtered data rows, not the header row.
            builder.AddAttribute(57, "aria-rowcount", filteredItems.Count);
            builder.AddAttribute(58, "aria-colcount", EffectiveColumns.Count);
            builder.AddAttribute(59, "brinorex-blazor");

            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "sx-lookup-grid__row sx-lookup-grid__row--header");
            builder.AddAttribute(62, "role", "row");
            builder.AddAttribute(63, "brinorex-blazor");
            // The header and every data row loop over the same EffectiveColumns, so cells line up
            // column by column.
            foreach (var column in EffectiveColumns)
            {
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "sx-lookup-grid__cell sx-lookup-grid__cell--header");
                builder.AddAttribute(66, "role", "columnheader");
                builder.AddAttribute(67, "style", GetColumnStyle(column));
                builder.AddAttribute(68, "brinorex-blazor");
                builder.AddContent(69, column.Header);
                builder.CloseElement();
            }
            builder.CloseElement();

            // When the filter leaves nothing, or Items is null or empty, the empty text replaces
            // all data rows.
            if (filteredItems.Count == 0)
            {
                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "sx-lookup-grid__empty");
                builder.AddAttribute(72, "brinorex-blazor");
                builder.AddContent(73, EmptyTextValue);
                builder.CloseElement();
            }
            else
            {
                foreach (var item in filteredItems)
                {
                    builder.OpenElement(74, "button");
                    builder.AddAttribute(75, "type", "button");
                    builder.AddAttribute(76, "class", GetRowClass(item));
                    builder.AddAttribute(77, "role", "row");
                    builder.AddAttribute(78, "aria-selected", IsSelected(item) ? "true" : "false");
                    // A row is disabled when the item itself is disabled or the whole control is.
                    builder.AddAttribute(79, "disabled", item.Disabled || IsDisabled);
                    // Each lambda captures its own loop item, so every row selects the item it
                    // shows.
                    builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectItem(item)));
                    builder.AddAttribute(81, "brinorex-blazor");

                    foreach (var column in EffectiveColumns)
                    {
                        builder.OpenElement(82, "span");
                        builder.AddAttribute(83, "class", "sx-lookup-grid__cell");
                        builder.AddAttribute(84, "role", "gridcell");
                        builder.AddAttribute(85, "style", GetColumnStyle(column));
                        builder.AddAttribute(86, "brinorex-blazor");
                        builder.AddContent(87, GetCellText(item, column));
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
            }

            // Closes the table, then the panel. Both sit inside the anchor div, next to the
            // trigger.
            builder.CloseElement();
            builder.CloseElement();
        }

        // Closes the anchor div, then the root div.
        builder.CloseElement();
        builder.CloseElement();
    }

    private string GetRootClass() =>
        CombineClass(
            "sx-lookup-grid",
            Open ? "sx-is-open" : null,
            IsDisabled ? "sx-is-disabled" : null);

    /// <summary>
    /// Open is flipped locally before notifying, so the panel toggles even when no parent binds
    /// OpenChanged.
    /// </summary>
    private async Task ToggleOpen()
    {
        if (IsDisabled) return;
        Open = !Open;
        await OpenChanged.InvokeAsync(Open);
    }

    private async Task HandleSearchChanged(string? value)
    {
        // Only stores the text. The re-render that follows the event callback runs
        // GetFilteredItems again with it.
        _searchText = value;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Order: update Value, raise ValueChanged, raise OnSelected, then close if requested. Disabled
    /// items and a disabled control are ignored.
    /// </summary>
    private async Task SelectItem(SxLookupGridItem item)
    {
        if (IsDisabled || item.Disabled) return;

        Value = item.Value;
        await ValueChanged.InvokeAsync(Value);
        await OnSelected.InvokeAsync(item);

        if (CloseOnSelect)
        {
            Open = false;
            await OpenChanged.InvokeAsync(Open);
        }
    }

    /// <summary>
    /// An exact, case-sensitive match. When several items share a Value, the first one is the
    /// selected item.
    /// </summary>
    private SxLookupGridItem? GetSelectedItem() =>
        EffectiveItems.FirstOrDefault(item => string.Equals(item.Value, Value, StringComparison.Ordinal));

    private List<SxLookupGridItem> GetFilteredItems()
    {
        // A null or whitespace-only search returns every item in its original order.
        if (string.IsNullOrWhiteSpace(_searchText))
            return EffectiveItems.ToList();

        // The search text is trimmed and matched case-insensitively as a substring of Label,
        // Description or any field value. For example, " ab " matches the label "Tabs".
        var needle = _searchText.Trim();
        return EffectiveItems
            .Where(item => Contains(item.Label, needle) ||
                           Contains(item.Description, needle) ||
                           item.Fields.Values.Any(value => Contains(value, needle)))
            .ToList();
    }

    /// <summary>
    /// A null value never matches.
    /// </summary>
    private static bool Contains(string? value, string needle) =>
        value?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true;

    private bool IsSelected(SxLookupGridItem item) =>
        string.Equals(item.Value, Value, StringComparison.Ordinal);

    /// <summary>
    /// Joins the non-empty parts; a selected, enabled row gets "sx-lookup-grid__row
    /// sx-is-selected".
    /// </summary>
    private string GetRowClass(SxLookupGridItem item) =>
        string.Join(" ", new[]
        {
            "sx-lookup-grid__row",
            IsSelected(item) ? "sx-is-selected" : null,
            item.Disabled ? "sx-is-disabled" : null
        }.Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// A Width of "120px" yields "--sx-lookup-grid-column-size: 120px;". A blank Width returns
    /// null, which drops the style attribute.
    /// </summary>
    private static string? GetColumnStyle(SxLookupGridColumn column) =>
        string.IsNullOrWhiteSpace(column.Width) ? null : $"--sx-lookup-grid-column-size: {column.Width};";

    private static string GetCellText(SxLookupGridItem item, SxLookupGridColumn column)
    {
        // The keys "label" and "description" are reserved and matched in any case. Any other key
        // is looked up in Fields, and a missing or null entry gives an empty string.
        if (string.Equals(column.Key, "label", StringComparison.OrdinalIgnoreCase))
            return item.Label;
        if (string.Equals(column.Key, "description", StringComparison.OrdinalIgnoreCase))
            return item.Description ?? "";

        return item.Fields.TryGetValue(column.Key, out var value) ? value ?? "" : "";
    }
}

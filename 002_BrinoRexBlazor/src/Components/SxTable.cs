/*
 * Renders a read-only table from Items and a list of columns that is maintained through AddColumn
 * and RemoveColumn, where each change triggers a re-render. The component passes itself to its
 * ChildContent through a fixed CascadingValue, and then draws one header cell per column and one
 * body row per item. Clicking a header changes the sort state held in two fields. On every render,
 * GetSortedItems reads that state to order the rows by the chosen column's sort value. Row clicks
 * and double-clicks are forwarded with the clicked item.
 */
namespace BrinoRex.Blazor.Components;

using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// Renders a view-only multi-column table with optional client-side sorting.
/// </summary>
/// <typeparam name="TItem">The row item type.</typeparam>
public class SxTable<TItem> : SxComponentBase
{
    /// <summary>
    /// Columns appear in header and body in the order they were added, and AddColumn keeps
    /// duplicates out.
    /// </summary>
    private List<SxTableColumn<TItem>> _columns = [];
    /// <summary>
    /// A null or empty id means no sorting, so rows keep the order in which Items yields them.
    /// </summary>
    private string? _sortColumnId;
    /// <summary>
    /// Holds the direction for the current sort column only, and HandleSort resets it to true
    /// whenever a different column is chosen.
    /// </summary>
    private bool _sortAscending = true;

    /// <summary>
    /// Gets or sets the child content, typically SxTableColumn instances.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Gets or sets the root data items to display.
    /// </summary>
    [Parameter]
    public IEnumerable<TItem>? Items { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether row hover states are shown.
    /// </summary>
    [Parameter]
    public bool ShowHover { get; set; } = true;

    /// <summary>
    /// Gets or sets a callback invoked when a row is clicked.
    /// </summary>
    [Parameter]
    public EventCallback<DataGridRowClickEventArgs<TItem>> OnRowClick { get; set; }

    /// <summary>
    /// Gets or sets a callback invoked when a row is double-clicked.
    /// </summary>
    [Parameter]
    public EventCallback<DataGridRowClickEventArgs<TItem>> OnRowDoubleClick { get; set; }

    internal void AddColumn(SxTableColumn<TItem> column)
    {
        // Contains uses the column's equality, so a repeated registration adds no second header
        // and causes no extra render.
        if (!this._columns.Contains(column))
        {
            this._columns.Add(column);
            this.StateHasChanged();
        }
    }

    /// <summary>
    /// A column that leaves the child content is disposed and removed here, so its header and
    /// cells go on the next render.
    /// </summary>
    internal void RemoveColumn(SxTableColumn<TItem> column)
    {
        // Remove returns false for a column that was never added, and in that case no render is
        // requested.
        if (this._columns.Remove(column))
        {
            this.StateHasChanged();
        }
    }

    private string GetClass()
        => this.CombineClass(
            "sx-table-wrapper",
            this.ShowHover ? "sx-table--hover" : null);

    /// <summary>
    /// Start and any other value fall through to the start class.
    /// </summary>
    private string GetAlignClass(HorizontalAlignment align)
        => align switch
        {
            HorizontalAlignment.Center => "sx-align-center",
            HorizontalAlignment.End => "sx-align-end",
            _ => "sx-align-start"
        };

    /// <summary>
    /// Returns the rows for the body in the order they should be shown.
    /// </summary>
    private IEnumerable<TItem> GetSortedItems()
    {
        if (this.Items == null)
        {
            return Enumerable.Empty<TItem>();
        }

        if (string.IsNullOrEmpty(this._sortColumnId))
        {
            return this.Items;
        }

        // If two columns share an Id, the first one added decides the order. If the sorted column
        // has been removed, its id still matches nothing, so the next branch returns Items
        // unsorted.
        var col = this._columns.FirstOrDefault(c => c.Id == this._sortColumnId);
        if (col == null)
        {
            return this.Items;
        }

        // The sort is lazy and runs while the body is being rendered. For example, with the sort
        // column set to a column whose sort value is a number and _sortAscending false, items
        // valued 3, 1, 2 render as 3, 2, 1.
        return this._sortAscending
            ? this.Items.OrderBy(i => col.GetSortValue(i))
            : this.Items.OrderByDescending(i => col.GetSortValue(i));
    }

    /// <summary>
    /// The same column toggles direction, and a new column starts ascending. For example, clicking
    /// A gives A ascending, A again gives A descending, and then B gives B ascending. No explicit
    /// render call is needed, because the header's EventCallback is created with this component as
    /// receiver, and Blazor re-renders it after the handler runs.
    /// </summary>
    private void HandleSort(SxTableColumn<TItem> col)
    {
        if (!col.Sortable)
        {
            return;
        }

        if (this._sortColumnId == col.Id)
        {
            this._sortAscending = !this._sortAscending;
        }
        else
        {
            this._sortColumnId = col.Id;
            this._sortAscending = true;
        }
    }

    /// <summary>
    /// Only the active sort column shows a direction arrow; every other sortable column shows the
    /// neutral icon.
    /// </summary>
    private string GetSortIcon(SxTableColumn<TItem> col)
    {
        if (this._sortColumnId != col.Id)
        {
            return "sort";
        }

        return this._sortAscending ? "arrow-up-long" : "arrow-down-long";
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", this.Id);
        __builder.AddAttribute(2, "class", this.GetClass());
        __builder.AddAttribute(3, "style", this.CombineStyle());
        __builder.AddAttribute(4, "title", this.Title);
        __builder.AddMultipleAttributes(5, RuntimeHelpers.TypeCheck(this.AdditionalAttributes));
        __builder.AddAttribute(6, "brinorex-blazor");
        // IsFixed means children receive this instance once and are not re-notified when the table
        // re-renders.
        __builder.OpenComponent<CascadingValue<SxTable<TItem>>>(7);
        __builder.AddComponentParameter(8, "Value", this);
        __builder.AddComponentParameter(9, "IsFixed", true);
        __builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.AddContent(11, this.ChildContent);
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(12, "\n\n    ");
        __builder.OpenElement(13, "table");
        __builder.AddAttribute(14, "class", "sx-table");
        __builder.AddAttribute(15, "brinorex-blazor");
        __builder.OpenElement(16, "thead");
        __builder.AddAttribute(17, "brinorex-blazor");
        __builder.OpenElement(18, "tr");
        __builder.AddAttribute(19, "brinorex-blazor");
        // Every header cell gets a click handler, but HandleSort returns early for columns that
        // are not sortable.
        foreach (var col in this._columns)
        {
            __builder.OpenElement(20, "th");
            __builder.AddAttribute(21, "class", this.CombineClass(col.Sortable ? "sx-is-sortable" : null, this.GetAlignClass(col.Align)));
            // The width is passed as a CSS custom property rather than a width attribute, and the
            // same style is repeated on each body cell.
            __builder.AddAttribute(22, "style", this.CombineStyle(!string.IsNullOrEmpty(col.Width) ? $"--sx-table-col-width: {col.Width}" : null));
            __builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.HandleSort(col)));
            __builder.AddAttribute(24, "brinorex-blazor");
            __builder.OpenElement(25, "div");
            __builder.AddAttribute(26, "class", "sx-table-header-content");
            __builder.AddAttribute(27, "brinorex-blazor");
            __builder.AddContent(28, col.Title);
            if (col.Sortable)
            {
                __builder.OpenComponent<SxIcon>(29);
                __builder.AddComponentParameter(30, "Name", this.GetSortIcon(col));
                __builder.AddComponentParameter(31, "IconStyle", IconStyle.Solid);
                __builder.AddComponentParameter(32, "Class", "sx-table-sort-icon");
                __builder.AddComponentParameter(33, "ColorKey", SxIconColorKey.From(col.Title, col.Field, this.GetSortIcon(col)));
                __builder.CloseComponent();
            }

            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(34, "\n        ");
        __builder.OpenElement(35, "tbody");
        __builder.AddAttribute(36, "brinorex-blazor");
        // When Items is null the tbody renders empty.
        if (this.Items != null)
        {
            foreach (var item in this.GetSortedItems())
            {
                __builder.OpenElement(37, "tr");
                // Each lambda captures its own item, because a foreach variable is scoped to a
                // single iteration.
                __builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => this.OnRowClick.InvokeAsync(new DataGridRowClickEventArgs<TItem> { Item = item, MouseEventArgs = e })));
                __builder.AddAttribute(39, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => this.OnRowDoubleClick.InvokeAsync(new DataGridRowClickEventArgs<TItem> { Item = item, MouseEventArgs = e })));
                __builder.AddAttribute(40, "brinorex-blazor");
                foreach (var col in this._columns)
                {
                    __builder.OpenElement(41, "td");
                    __builder.AddAttribute(42, "class", this.CombineClass(this.GetAlignClass(col.Align)));
                    __builder.AddAttribute(43, "style", this.CombineStyle(!string.IsNullOrEmpty(col.Width) ? $"--sx-table-col-width: {col.Width}" : null));
                    __builder.AddAttribute(44, "brinorex-blazor");
                    // A column's template takes priority, and GetValue is used only when no
                    // template is set.
                    if (col.ChildContent != null)
                    {
                        __builder.AddContent(45, col.ChildContent(item));
                    }
                    else
                    {
                        __builder.AddContent(46, col.GetValue(item));
                    }

                    __builder.CloseElement();
                }

                __builder.CloseElement();
            }
        }

        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Checkbox column for row selection in <see cref="SxDataGrid{TGridItem}"/>.
/// </summary>
/// <typeparam name="TGridItem">The type of data in the grid.</typeparam>
public class SxSelectColumn<TGridItem> : SxColumnBase<TGridItem>
{
    private HashSet<TGridItem> _selectedItemsSet = new();

    /// <summary>
    /// A new comparer is built on each access from the grid's ItemKey, so selection identity
    /// follows that key when one is set.
    /// </summary>
    private IEqualityComparer<TGridItem> SelectionComparer =>
        SxGridItemComparer<TGridItem>.Create(Context?.Grid.ItemKey);

    /// <summary>
    /// Gets or sets the currently selected items.
    /// </summary>
    [Parameter]
    public IEnumerable<TGridItem> SelectedItems { get; set; } = Enumerable.Empty<TGridItem>();

    /// <summary>
    /// Gets or sets a callback invoked when selected items change.
    /// </summary>
    [Parameter]
    public EventCallback<IEnumerable<TGridItem>> SelectedItemsChanged { get; set; }

    /// <summary>
    /// Gets or sets the selection mode.
    /// </summary>
    [Parameter]
    public DataGridSelectMode SelectMode { get; set; } = DataGridSelectMode.Multiple;

    /// <summary>
    /// Gets or sets an optional predicate to determine if a row is selectable.
    /// </summary>
    [Parameter]
    public Func<TGridItem, bool>? Selectable { get; set; }

    /// <summary>
    /// Gets or sets whether clicking anywhere on the row selects it.
    /// </summary>
    [Parameter]
    public bool SelectFromEntireRow { get; set; }

    /// <summary>
    /// Gets or sets whether the "Select All" checkbox is disabled.
    /// </summary>
    [Parameter]
    public bool SelectAllDisabled { get; set; }

    /// <summary>
    /// Gets or sets a custom template for the header checkbox.
    /// </summary>
    [Parameter]
    public RenderFragment? SelectAllTemplate { get; set; }

    /// <inheritdoc />
    public override ISxGridSort<TGridItem>? SortBy
        {
            get => null;
            set { }
        }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        // The set is rebuilt from SelectedItems on every parameter set, so the bound parameter
        // always wins. The local updates below last only until the parent passes a new value.
        _selectedItemsSet = new HashSet<TGridItem>(SelectedItems, SelectionComparer);
    }

    /// <summary>
    /// Determines whether the specified item is selected.
    /// </summary>
    public bool IsSelected(TGridItem item)
    {
        return _selectedItemsSet.Contains(item);
    }

    /// <summary>
    /// Determines whether the specified item is selectable.
    /// </summary>
    public bool IsSelectable(TGridItem item)
    {
        return Selectable?.Invoke(item) ?? true;
    }

    /// <summary>
    /// Gets the selection state for "Select All" checkbox.
    /// </summary>
    public bool? GetSelectAllState()
    {
        // No items counts as unchecked, not indeterminate.
        if (Context?.Items == null || !Context.Items.Any())
        {
            return false;
        }

        var selectableItems = Context.Items.Where(IsSelectable).ToList();
        if (!selectableItems.Any())
        {
            return false;
        }

        var selectedCount = selectableItems.Count(IsSelected);
        if (selectedCount == 0)
        {
            return false;
        }

        if (selectedCount == selectableItems.Count)
        {
            return true;
        }

        // Some but not all selectable items are selected. The header renders this as an unchecked
        // box with the indeterminate attribute.
        return null; // Indeterminate
    }

    /// <summary>
    /// Toggles selection for the specified item.
    /// </summary>
    public async Task ToggleSelectionAsync(TGridItem item)
    {
        if (!IsSelectable(item)) return;

        // This copy means the callback receives a new collection instead of the live set used by
        // IsSelected.
        var newSelection = new HashSet<TGridItem>(_selectedItemsSet, SelectionComparer);

        if (SelectMode == DataGridSelectMode.Multiple)
        {
            if (newSelection.Contains(item))
            {
                newSelection.Remove(item);
            }
            else
            {
                newSelection.Add(item);
            }
        }
        else
        {
            // In Single mode, clicking the selected row clears the selection. Other non-multiple
            // modes keep it selected, so a row cannot be deselected by clicking it.
            if (newSelection.Contains(item))
            {
                if (SelectMode == DataGridSelectMode.Single)
                {
                    newSelection.Clear();
                }
            }
            else
            {
                newSelection.Clear();
                newSelection.Add(item);
            }
        }

        // Updating before the callback keeps the checkbox state right even if the parent does not
        // bind SelectedItems back.
        _selectedItemsSet = newSelection;
        await SelectedItemsChanged.InvokeAsync(newSelection);
    }

    /// <summary>
    /// Toggles "Select All" state.
    /// </summary>
    public async Task ToggleSelectAllAsync()
    {
        // Select-all applies only in Multiple mode. Otherwise the call does nothing.
        if (SelectMode != DataGridSelectMode.Multiple || Context?.Items == null) return;

        var selectableItems = Context.Items.Where(IsSelectable).ToList();
        var allSelected = GetSelectAllState();
        var newSelection = new HashSet<TGridItem>(SelectionComparer);

        // If all selected, deselect all; otherwise, select all
        if (!(allSelected ?? false))
        {
            foreach (var item in selectableItems)
            {
                newSelection.Add(item);
            }
        }

        _selectedItemsSet = newSelection;
        await SelectedItemsChanged.InvokeAsync(newSelection);
    }

    internal override void CellContent(RenderTreeBuilder builder, TGridItem item)
    {
        var isSelected = IsSelected(item);
        var isSelectable = IsSelectable(item);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-datagrid-select-cell");

        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "checkbox");
        builder.AddAttribute(4, "class", "sx-checkbox");
        builder.AddAttribute(5, "checked", isSelected);
        builder.AddAttribute(6, "disabled", !isSelectable);
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async (_) =>
        {
            await ToggleSelectionAsync(item);
        }));
        // Stops the click from reaching the row, so a row-level selection handler does not toggle
        // the same item a second time.
        builder.AddEventStopPropagationAttribute(8, "onclick", true);
        builder.CloseElement();

        builder.CloseElement();
    }

    internal override void HeaderContent(RenderTreeBuilder builder)
    {
        if (SelectAllTemplate != null)
        {
            builder.AddContent(0, SelectAllTemplate);
        }
        else if (SelectMode == DataGridSelectMode.Multiple)
        {
            var state = GetSelectAllState();

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sx-datagrid-select-cell");

            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "type", "checkbox");
            builder.AddAttribute(4, "class", "sx-checkbox");
            builder.AddAttribute(5, "checked", state ?? false);
            builder.AddAttribute(6, "disabled", SelectAllDisabled);
            if (state == null)
            {
                builder.AddAttribute(7, "indeterminate", true);
            }
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async (_) =>
            {
                await ToggleSelectAllAsync();
            }));
            // Keeps the header click from also reaching the header's own click handling, such as
            // sorting.
            builder.AddEventStopPropagationAttribute(9, "onclick", true);
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            base.HeaderContent(builder);
        }
    }

    internal override string GetGridColumnDefinition()
    {
        // Only a null Width falls back to the theme variable. An empty string is passed through as
        // is.
        return Width ?? "var(--sx-datagrid-select-column-width)";
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
    }
}

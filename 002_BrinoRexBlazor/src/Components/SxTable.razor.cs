using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// BrinoRex Table Column component. Defines a column in a data table.
/// </summary>
/// <typeparam name="TItem">The type of data item displayed in the table.</typeparam>
public class SxTableColumn<TItem> : SxComponentBase, IDisposable
{
    /// <summary>
    /// This is supplied by an enclosing SxTable of the same TItem. Outside such a table it stays
    /// null and the column registers nowhere.
    /// </summary>
    [CascadingParameter]
    private SxTable<TItem>? Parent { get; set; }

    /// <summary>
    /// Gets or sets the field name (property path) to display.
    /// </summary>
    [Parameter]
    public string? Field { get; set; }

    /// <summary>
    /// Gets or sets whether this column is sortable.
    /// </summary>
    [Parameter]
    public bool Sortable { get; set; }

    /// <summary>
    /// Gets or sets the width of the column (e.g., "200px", "30%").
    /// </summary>
    [Parameter]
    public string? Width { get; set; }

    /// <summary>
    /// Gets or sets the alignment of the column content.
    /// </summary>
    [Parameter]
    public HorizontalAlignment Align { get; set; }

    /// <summary>
    /// Gets or sets the template for rendering the cell content.
    /// </summary>
    [Parameter]
    public RenderFragment<TItem>? ChildContent { get; set; }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        // A column needs a stable Id before it registers, so one is generated when none is given.
        // The "N" format gives 32 hex digits without dashes.
        if (string.IsNullOrEmpty(Id))
            Id = Guid.NewGuid().ToString("N");

        // Registration happens once, on initialization; later parameter changes do not re-register
        // the column.
        Parent?.AddColumn(this);
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
    }

    /// <summary>
    /// Gets the value for the specified item in this column.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2075", Justification = "Reflection used for simplified data binding.")]
    public object? GetValue(TItem item)
    {
        // A null item or an empty Field yields null rather than an exception.
        if (item == null || string.IsNullOrEmpty(Field)) return null;
        // The lookup uses the runtime type and a single property name. A dotted path like "A.B"
        // matches no property and returns null, as does any unknown name.
        return item.GetType().GetProperty(Field)?.GetValue(item);
    }

    /// <summary>
    /// Gets the raw sort value.
    /// </summary>
    public object? GetSortValue(TItem item) => GetValue(item);

    /// <inheritdoc />
    public void Dispose() => Parent?.RemoveColumn(this);
}

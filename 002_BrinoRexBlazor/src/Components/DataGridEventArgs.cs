using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Event arguments for row click events in <see cref="SxDataGrid{TGridItem}"/>.
/// </summary>
/// <typeparam name="TGridItem">The type of data in the grid.</typeparam>
public class DataGridRowClickEventArgs<TGridItem> : EventArgs
{
    /// <summary>
    /// Gets the data item for the clicked row.
    /// </summary>
    public TGridItem Item { get; init; } = default!;

    /// <summary>
    /// Gets the zero-based row index.
    /// </summary>
    public int RowIndex { get; init; }

    /// <summary>
    /// Gets whether the alt key was pressed during the click.
    /// </summary>
    public bool AltKey { get; init; }

    /// <summary>
    /// Gets whether the ctrl key was pressed during the click.
    /// </summary>
    public bool CtrlKey { get; init; }

    /// <summary>
    /// Gets whether the shift key was pressed during the click.
    /// </summary>
    public bool ShiftKey { get; init; }

    /// <summary>
    /// Gets whether the meta key (Command on Mac, Windows key on Windows) was pressed during the click.
    /// </summary>
    public bool MetaKey { get; init; }

    /// <summary>
    /// Gets the underlying mouse event arguments.
    /// </summary>
    public MouseEventArgs MouseEventArgs { get; init; } = default!;
}

/// <summary>
/// Event arguments for cell click events in <see cref="SxDataGrid{TGridItem}"/>.
/// </summary>
/// <typeparam name="TGridItem">The type of data in the grid.</typeparam>
public class DataGridCellClickEventArgs<TGridItem> : DataGridRowClickEventArgs<TGridItem>
{
    /// <summary>
    /// Gets the column that was clicked.
    /// </summary>
    public SxColumnBase<TGridItem> Column { get; init; } = default!;

    /// <summary>
    /// Gets the zero-based column index.
    /// </summary>
    public int ColumnIndex { get; init; }
}

/// <summary>
/// Event arguments for row focus events in <see cref="SxDataGrid{TGridItem}"/>.
/// </summary>
/// <typeparam name="TGridItem">The type of data in the grid.</typeparam>
public class DataGridRowFocusEventArgs<TGridItem> : EventArgs
{
    /// <summary>
    /// Gets the data item for the focused row.
    /// </summary>
    public TGridItem Item { get; init; } = default!;

    /// <summary>
    /// Gets the zero-based row index.
    /// </summary>
    public int RowIndex { get; init; }
}

/// <summary>
/// Event arguments for cell focus events in <see cref="SxDataGrid{TGridItem}"/>.
/// </summary>
/// <typeparam name="TGridItem">The type of data in the grid.</typeparam>
public class DataGridCellFocusEventArgs<TGridItem> : DataGridRowFocusEventArgs<TGridItem>
{
    /// <summary>
    /// Gets the column that was focused.
    /// </summary>
    public SxColumnBase<TGridItem> Column { get; init; } = default!;

    /// <summary>
    /// Gets the zero-based column index.
    /// </summary>
    public int ColumnIndex { get; init; }
}

/// <summary>
/// Event arguments for sort change events in <see cref="SxDataGrid{TGridItem}"/>.
/// </summary>
/// <typeparam name="TGridItem">The type of data in the grid.</typeparam>
public class DataGridSortChangedEventArgs<TGridItem> : EventArgs
{
    /// <summary>
    /// Gets the column that was sorted.
    /// </summary>
    public SxColumnBase<TGridItem> Column { get; init; } = default!;

    /// <summary>
    /// Gets whether the sort is ascending.
    /// </summary>
    public bool Ascending { get; init; }
}

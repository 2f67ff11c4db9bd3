namespace BrinoRex.Blazor.Components;

/// <summary>
/// Provides context information about a DataGrid.
/// </summary>
/// <typeparam name="TGridItem">The type of grid item.</typeparam>
public sealed class SxGridContext<TGridItem>
{
    private readonly List<SxColumnBase<TGridItem>> _columns = [];
    private int _nextRowId;
    private int _nextCellId;

    /// <summary>
    /// Gets the DataGrid instance.
    /// </summary>
    public SxDataGrid<TGridItem> Grid { get; }

    /// <summary>
    /// Gets the columns in the grid.
    /// </summary>
    public IReadOnlyList<SxColumnBase<TGridItem>> Columns => _columns;

    /// <summary>
    /// Gets the displayed items.
    /// </summary>
    public ICollection<TGridItem> Items { get; internal set; } = Array.Empty<TGridItem>();

    /// <summary>
    /// Gets the total count of items.
    /// </summary>
    public int TotalItemCount { get; internal set; }

    /// <summary>
    /// Gets the count of displayed items.
    /// </summary>
    public int DisplayedItemCount => Items.Count;

    /// <summary>
    /// Gets the default sort column.
    /// </summary>
    public SxColumnBase<TGridItem>? DefaultSortColumn { get; internal set; }

    /// <summary>
    /// Gets the current sort column.
    /// </summary>
    public SxColumnBase<TGridItem>? SortByColumn { get; internal set; }

    /// <summary>
    /// Gets whether sorting is ascending.
    /// </summary>
    public bool SortByAscending { get; internal set; } = true;

    /// <summary>
    /// Initializes a new instance of the <see cref="SxGridContext{TGridItem}"/> class.
    /// </summary>
    /// <param name="grid">The DataGrid instance.</param>
    public SxGridContext(SxDataGrid<TGridItem> grid)
    {
        Grid = grid;
    }

    /// <summary>
    /// Occurs when the column set changes.
    /// </summary>
    internal event Action? ColumnsChanged;

    internal event Action<int>? ColumnRemoved;

    internal void RegisterColumn(SxColumnBase<TGridItem> column)
    {
        if (!_columns.Contains(column))
        {
            // A column's Index is always its position in the list.
            column.Index = _columns.Count;
            _columns.Add(column);

            if (column.IsDefaultSortColumn)
            {
                DefaultSortColumn = column;
            }

            // The event is raised after the column is added and the default sort column is
            // updated.
            ColumnsChanged?.Invoke();
        }
    }

    internal void UnregisterColumn(SxColumnBase<TGridItem> column)
    {
        // The index is read before removal, because the loop below renumbers the remaining
        // columns.
        var removedIndex = column.Index;
        if (!_columns.Remove(column))
        {
            return;
        }

        for (var i = 0; i < _columns.Count; i++)
        {
            // Renumbering keeps indexes contiguous. For example, removing column 1 of [0,1,2]
            // turns the old column 2 into column 1.
            _columns[i].Index = i;
        }

        // SortByColumn is not cleared here. Only the default sort column is reset.
        if (ReferenceEquals(DefaultSortColumn, column))
        {
            DefaultSortColumn = null;
        }

        // Handlers receive the position the column had before removal.
        ColumnRemoved?.Invoke(removedIndex);
    }

    /// <summary>
    /// Gets the next row ID.
    /// </summary>
    public int GetNextRowId() => Interlocked.Increment(ref _nextRowId);

    /// <summary>
    /// Gets the next cell ID.
    /// </summary>
    public int GetNextCellId() => Interlocked.Increment(ref _nextCellId);

    /// <summary>
    /// Gets a column by index.
    /// </summary>
    public SxColumnBase<TGridItem>? GetColumn(int index)
    {
        if (index < 0 || index >= _columns.Count)
            return null;
        return _columns[index];
    }
}

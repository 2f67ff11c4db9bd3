namespace BrinoRex.Blazor.Components;

/// <summary>
/// Describes a request to move a row. Item and TargetItem default to null and are only meaningful
/// when set through the initializers.
/// </summary>
public class DataGridRowReorderEventArgs<TGridItem> : EventArgs
{
    public TGridItem Item { get; init; } = default!;

    public TGridItem TargetItem { get; init; } = default!;

    /// <summary>
    /// Zero-based visible row indexes of the source and target.
    /// </summary>
    public int FromIndex { get; init; }

    public int ToIndex { get; init; }
}

public class DataGridRowDetailChangedEventArgs<TGridItem> : EventArgs
{
    public TGridItem Item { get; init; } = default!;

    /// <summary>
    /// Zero-based visible row index of the row whose detail changed.
    /// </summary>
    public int RowIndex { get; init; }

    public bool Expanded { get; init; }
}

/// <summary>
/// GroupKey and DisplayText are required, so an instance cannot be created without either; Level is
/// the grouping depth.
/// </summary>
public sealed class SxDataGridGroupExpansionChangedEventArgs : EventArgs
{
    public required string GroupKey { get; init; }

    public bool Expanded { get; init; }

    public int Level { get; init; }

    public required string DisplayText { get; init; }
}

/// <summary>
/// Holds the inputs for computing one group's key: its nesting level, grouping column, group value,
/// the parent's key and the items in the group.
/// </summary>
public sealed class SxDataGridGroupKeyContext<TGridItem>(
    int level,
    SxColumnBase<TGridItem> column,
    object value,
    string parentGroupKey,
    IReadOnlyList<TGridItem> items)
{
    public int Level { get; } = level;

    public SxColumnBase<TGridItem> Column { get; } = column;

    public object Value { get; } = value;

    /// <summary>
    /// The key of the enclosing group, which lets a child key extend it into a full path.
    /// </summary>
    public string ParentGroupKey { get; } = parentGroupKey;

    public IReadOnlyList<TGridItem> Items { get; } = items;
}

/// <summary>
/// Provides context for rendering expanded row detail content.
/// </summary>
/// <typeparam name="TGridItem">The type of item represented by the current row.</typeparam>
public sealed class DataGridRowDetailContext<TGridItem>
{
    public DataGridRowDetailContext(TGridItem item, int rowIndex)
    {
        Item = item;
        RowIndex = rowIndex;
    }

    /// <summary>
    /// Gets the row item represented by the expanded detail.
    /// </summary>
    public TGridItem Item { get; }

    /// <summary>
    /// Gets the visible row index of the row represented by the expanded detail.
    /// </summary>
    public int RowIndex { get; }
}
/// <summary>
/// Represents a selectable option for checklist-style DataGrid filters.
/// </summary>
public sealed class SxDataGridFilterOption(object value, string? label = null)
{
    /// <summary>
    /// Gets the value used when a user selects this option.
    /// </summary>
    public object Value { get; } = value;

    /// <summary>
    /// Gets the user-facing label for this option.
    /// </summary>
    public string Label { get; } = label ?? value?.ToString() ?? string.Empty;
}

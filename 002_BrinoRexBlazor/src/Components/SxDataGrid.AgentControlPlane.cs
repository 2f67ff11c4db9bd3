/*
 * Immutable records that capture a data grid column's visibility, sort, filter, grouping, width
 * and pinning flags, plus the grid's current sort.
 */
namespace BrinoRex.Blazor.Components;

public sealed record SxDataGridColumnAgentState(
    int Index,
    string Key,
    string Label,
    string PropertyName,
    bool Visible,
    bool Exportable,
    bool Sortable,
    bool Sorted,
    bool SortedAscending,
    bool Filtered,
    bool FilterEnabled,
    bool Grouped,
    string? Width,
    bool PinStart,
    bool PinEnd);

public sealed record SxDataGridSortAgentState(
    bool Active,
    string? Column,
    string? PropertyName,
    bool Ascending)
{
    /// <summary>
    /// Shared value for no active sort: both names are null, and Ascending is still true.
    /// </summary>
    public static SxDataGridSortAgentState None { get; } = new(false, null, null, true);
}

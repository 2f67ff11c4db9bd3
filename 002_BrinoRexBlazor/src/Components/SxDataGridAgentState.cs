/*
 * Immutable records that snapshot a data grid's filters, pagination, row details, groups and rows
 * as plain values; the pagination, row-detail and group records each expose a shared Disabled
 * instance for when that feature is off.
 */
namespace BrinoRex.Blazor.Components;

public sealed record SxDataGridFilterAgentState(
    string Column,
    string PropertyName,
    string FilterType,
    string Description,
    bool Enabled);

public sealed record SxDataGridPaginationAgentState(
    bool Enabled,
    int CurrentPageIndex,
    int ItemsPerPage,
    int? TotalItemCount,
    int? TotalPages,
    bool HasPreviousPage,
    bool HasNextPage)
{
    /// <summary>
    /// Zero page size and null totals stand for "no paging", so readers should check Enabled before
    /// using these counts.
    /// </summary>
    public static SxDataGridPaginationAgentState Disabled { get; } = new(
        Enabled: false,
        CurrentPageIndex: 0,
        ItemsPerPage: 0,
        TotalItemCount: null,
        TotalPages: null,
        HasPreviousPage: false,
        HasNextPage: false);
}

public sealed record SxDataGridRowDetailAgentState(
    bool Enabled,
    DataGridRowDetailMode Mode,
    IReadOnlyList<int> ExpandedRowIndexes)
{
    /// <summary>
    /// Mode stays Multiple even when disabled, so only Enabled tells whether row details are
    /// active.
    /// </summary>
    public static SxDataGridRowDetailAgentState Disabled { get; } = new(
        Enabled: false,
        Mode: DataGridRowDetailMode.Multiple,
        ExpandedRowIndexes: Array.Empty<int>());
}

public sealed record SxDataGridGroupAgentState(
    bool Enabled,
    bool ExpandedByDefault,
    IReadOnlyList<SxDataGridGroupEntryAgentState> Entries)
{
    /// <summary>
    /// ExpandedByDefault is true here despite there being no entries.
    /// </summary>
    public static SxDataGridGroupAgentState Disabled { get; } = new(
        Enabled: false,
        ExpandedByDefault: true,
        Entries: Array.Empty<SxDataGridGroupEntryAgentState>());
}

public sealed record SxDataGridGroupEntryAgentState(
    string Key,
    string DisplayText,
    int Level,
    int ItemCount,
    bool Expanded);

/// <summary>
/// Every cell value is stored as a string keyed by a string.
/// </summary>
public sealed record SxDataGridRowAgentState(
    int Index,
    IReadOnlyDictionary<string, string> Cells);

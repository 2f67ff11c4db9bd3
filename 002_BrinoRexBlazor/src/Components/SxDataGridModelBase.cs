/*
 * Exposes a data grid to an agent layer through attributes, with every public member tagged
 * SxAgentState or SxAgentAction and forwarding to a protected abstract Core counterpart that a
 * derived class implements. State properties read through on each access with no caching, so they
 * always reflect what the derived class returns at that moment. Actions return the Core task
 * directly. Arguments pass through unchanged with two exceptions: the sort direction is parsed
 * from text into a SortDirection first, and the expand and collapse row-detail actions share one
 * Core method, each passing a fixed flag.
 */
using System.Globalization;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Presentation;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// The object Name here and each member's Name and Domain strings are the identifiers these
/// attributes carry, so renaming them changes what the agent metadata exposes even when the C#
/// member names stay the same.
/// </summary>
[SxAgentObject("Data grid", Name = "dataGrid", Description = "A sortable, filterable, pageable data grid with export and row-preview actions.")]
public abstract class SxDataGridModelBase : SxComponentModel
{
    /// <summary>
    /// Protected and empty; the class holds no state of its own, so derived classes own every value
    /// the Core members return.
    /// </summary>
    protected SxDataGridModelBase()
    {
    }

    /// <summary>
    /// State hooks: each backs exactly one public state property below and is read on every access
    /// of that property.
    /// </summary>
    protected abstract bool AttachedCore { get; }

    protected abstract bool LoadingCore { get; }

    protected abstract string? ErrorMessageCore { get; }

    /// <summary>
    /// The attribute on TotalItemCount describes this as the count after filtering but before page
    /// slicing, while DisplayedItemCountCore counts loaded rows; with 95 filtered rows and a page
    /// size of 20, an implementation following those descriptions would report 95 and 20.
    /// </summary>
    protected abstract int TotalItemCountCore { get; }

    protected abstract int DisplayedItemCountCore { get; }

    protected abstract bool VirtualizedCore { get; }

    protected abstract IReadOnlyList<SxDataGridColumnAgentState> ColumnsCore { get; }

    protected abstract SxDataGridSortAgentState SortCore { get; }

    protected abstract IReadOnlyList<SxDataGridFilterAgentState> FiltersCore { get; }

    protected abstract SxDataGridPaginationAgentState PaginationCore { get; }

    protected abstract SxDataGridRowDetailAgentState RowDetailsCore { get; }

    protected abstract SxDataGridGroupAgentState GroupsCore { get; }

    protected abstract bool RowReorderEnabledCore { get; }

    /// <summary>
    /// Action hooks: the public wrappers are not async and return these tasks as-is, so an
    /// exception thrown synchronously by an override reaches the caller at the call itself rather
    /// than when the task is awaited.
    /// </summary>
    protected abstract Task RefreshCoreAsync();

    /// <summary>
    /// Receives an already-parsed direction, but the column stays raw text; the action description
    /// lists label, id, index, export header or filter property, so matching that text to a column
    /// is left to the override.
    /// </summary>
    protected abstract Task SortByColumnCoreAsync(string column, SortDirection direction);

    protected abstract Task ClearSortCoreAsync();

    protected abstract Task ApplyFilterCoreAsync(string column, string expression, bool enabled);

    protected abstract Task ClearFilterCoreAsync(string column);

    protected abstract Task SetFilterEnabledCoreAsync(string column, bool enabled);

    protected abstract Task ClearAllFiltersCoreAsync();

    /// <summary>
    /// The values string arrives unsplit, exactly as the agent sent it; splitting on | and matching
    /// option labels or values is up to the override.
    /// </summary>
    protected abstract Task ApplyListFilterCoreAsync(string column, string values, bool enabled);

    /// <summary>
    /// The page index is forwarded without range checks, so the override must handle negative or
    /// out-of-range indexes and the case where pagination is off.
    /// </summary>
    protected abstract Task GoToPageCoreAsync(int pageIndex);

    protected abstract Task SetItemsPerPageCoreAsync(int itemsPerPage);

    protected abstract Task SetColumnWidthCoreAsync(string column, int widthPixels);

    protected abstract Task ResetColumnWidthsCoreAsync();

    /// <summary>
    /// Backs both the expand and the collapse actions, which differ only in the flag they pass.
    /// </summary>
    protected abstract Task SetRowDetailCoreAsync(int rowIndex, bool expanded);

    protected abstract Task ToggleRowDetailCoreAsync(int rowIndex);

    protected abstract Task CollapseAllRowDetailsCoreAsync();

    protected abstract Task SetGroupExpandedCoreAsync(string groupKey, bool expanded);

    protected abstract Task ExpandAllGroupsCoreAsync();

    protected abstract Task CollapseAllGroupsCoreAsync();

    protected abstract Task ReorderRowCoreAsync(int fromIndex, int toIndex);

    /// <summary>
    /// The wrapper supplies maxRows = 20 by default; any limit or validation, including zero or
    /// negative values, is the override's responsibility.
    /// </summary>
    protected abstract Task<IReadOnlyList<SxDataGridRowAgentState>> GetVisibleRowsCoreAsync(int maxRows);

    protected abstract Task<SxDataGridFileExport> ExportCsvCoreAsync(string fileName, bool includeHeaders, bool includeGroupRows);

    /// <summary>
    /// Each export override receives options already defaulted by its public wrapper, so an
    /// override cannot tell an explicit argument from a default.
    /// </summary>
    protected abstract Task<SxDataGridFileExport> ExportExcelXmlCoreAsync(
        string fileName,
        bool includeHeaders,
        bool includeGroupRows,
        string worksheetName);

    protected abstract Task<SxDataGridFileExport> ExportHtmlTableCoreAsync(string fileName, bool includeHeaders, bool includeGroupRows, string? caption);

    /// <summary>
    /// The state properties below are read-only passthroughs and never cache or transform the Core
    /// values.
    /// </summary>
    [SxAgentState("Whether this model is attached to a live grid component", Name = "attached", Domain = "data-grid")]
    public bool Attached => AttachedCore;

    [SxAgentState("Whether the grid is currently loading rows", Name = "loading", Domain = "data-grid")]
    public bool Loading => LoadingCore;

    [SxAgentState("The latest grid load error message; null when the grid has no load error", Name = "error", Domain = "data-grid")]
    public string? ErrorMessage => ErrorMessageCore;

    [SxAgentState("Total row count after filtering but before current-page slicing when known", Name = "total-items", Domain = "data-grid")]
    public int TotalItemCount => TotalItemCountCore;

    [SxAgentState("Number of rows currently loaded and displayed by the grid", Name = "displayed-items", Domain = "data-grid")]
    public int DisplayedItemCount => DisplayedItemCountCore;

    [SxAgentState("Whether virtualized rendering is enabled", Name = "virtualized", Domain = "data-grid")]
    public bool Virtualized => VirtualizedCore;

    [SxAgentState("Grid column metadata including labels, sortability, visibility, filter state and width", Name = "columns", Domain = "data-grid")]
    public IReadOnlyList<SxDataGridColumnAgentState> Columns => ColumnsCore;

    [SxAgentState("The active sort column and direction", Name = "sort", Domain = "data-grid")]
    public SxDataGridSortAgentState Sort => SortCore;

    [SxAgentState("Active filter descriptors keyed by grid column/property", Name = "filters", Domain = "data-grid")]
    public IReadOnlyList<SxDataGridFilterAgentState> Filters => FiltersCore;

    [SxAgentState("Current pagination state, or disabled when no pagination state is attached", Name = "pagination", Domain = "data-grid")]
    public SxDataGridPaginationAgentState Pagination => PaginationCore;

    [SxAgentState("Row detail expansion capability and currently expanded row indexes", Name = "row-details", Domain = "data-grid")]
    public SxDataGridRowDetailAgentState RowDetails => RowDetailsCore;

    [SxAgentState("Current grouped-row expansion state keyed by stable full group path", Name = "groups", Domain = "data-grid")]
    public SxDataGridGroupAgentState Groups => GroupsCore;

    [SxAgentState("Whether row reordering is enabled for the current grid view", Name = "row-reorder-enabled", Domain = "data-grid")]
    public bool RowReorderEnabled => RowReorderEnabledCore;

    /// <summary>
    /// The action wrappers below add only defaults and attribute metadata; their behaviour comes
    /// entirely from the Core overrides.
    /// </summary>
    [SxAgentAction("Reload the grid's current data view", Name = "refresh", Domain = "data-grid", ReadOnly = true)]
    public Task RefreshAsync() => RefreshCoreAsync();

    /// <summary>
    /// The direction defaults to "auto" and is converted before the Core call, so unsupported text
    /// throws ArgumentException here and never reaches the override.
    /// </summary>
    [SxAgentAction("Sort the grid by a column label, id, index, export header or filter property; direction is auto, ascending or descending", Name = "sort-by-column", Domain = "data-grid", ReadOnly = true)]
    public Task SortByColumnAsync(string column, string direction = "auto")
        => SortByColumnCoreAsync(column, ParseSortDirection(direction));

    [SxAgentAction("Clear the active grid sort", Name = "clear-sort", Domain = "data-grid", ReadOnly = true)]
    public Task ClearSortAsync() => ClearSortCoreAsync();

    [SxAgentAction("Apply or replace a filter using the same expression syntax as the grid column menu", Name = "apply-filter", Domain = "data-grid", ReadOnly = true)]
    public Task ApplyFilterAsync(string column, string expression, bool enabled = true)
        => ApplyFilterCoreAsync(column, expression, enabled);

    [SxAgentAction("Clear a filter from one grid column", Name = "clear-filter", Domain = "data-grid", ReadOnly = true)]
    public Task ClearFilterAsync(string column) => ClearFilterCoreAsync(column);

    [SxAgentAction("Enable or disable an existing column filter without removing it", Name = "set-filter-enabled", Domain = "data-grid", ReadOnly = true)]
    public Task SetFilterEnabledAsync(string column, bool enabled) => SetFilterEnabledCoreAsync(column, enabled);

    [SxAgentAction("Clear every grid filter", Name = "clear-all-filters", Domain = "data-grid", ReadOnly = true)]
    public Task ClearAllFiltersAsync() => ClearAllFiltersCoreAsync();

    /// <summary>
    /// The | separator and exact matching are stated only in this description; the code passes the
    /// string through unchanged.
    /// </summary>
    [SxAgentAction("Apply a checklist filter by matching exact option labels or values separated with |", Name = "apply-list-filter", Domain = "data-grid", ReadOnly = true)]
    public Task ApplyListFilterAsync(string column, string values, bool enabled = true)
        => ApplyListFilterCoreAsync(column, values, enabled);

    [SxAgentAction("Move the grid to a zero-based page index when pagination is enabled", Name = "go-to-page", Domain = "data-grid", ReadOnly = true)]
    public Task GoToPageAsync(int pageIndex) => GoToPageCoreAsync(pageIndex);

    [SxAgentAction("Change the grid page size when pagination is enabled", Name = "set-items-per-page", Domain = "data-grid", ReadOnly = true)]
    public Task SetItemsPerPageAsync(int itemsPerPage) => SetItemsPerPageCoreAsync(itemsPerPage);

    [SxAgentAction("Set an exact pixel width for a column when resizing is enabled", Name = "set-column-width", Domain = "data-grid", ReadOnly = true)]
    public Task SetColumnWidthAsync(string column, int widthPixels) => SetColumnWidthCoreAsync(column, widthPixels);

    /// <summary>
    /// Expand and collapse both call SetRowDetailCoreAsync, passing true and false respectively, so
    /// changing that method's signature affects both actions.
    /// </summary>
    [SxAgentAction("Expand a row detail by zero-based visible row index", Name = "expand-row-detail", Domain = "data-grid", ReadOnly = true)]
    public Task ExpandRowDetailAsync(int rowIndex) => SetRowDetailCoreAsync(rowIndex, true);

    [SxAgentAction("Collapse a row detail by zero-based visible row index", Name = "collapse-row-detail", Domain = "data-grid", ReadOnly = true)]
    public Task CollapseRowDetailAsync(int rowIndex) => SetRowDetailCoreAsync(rowIndex, false);

    /// <summary>
    /// Toggle has its own Core hook rather than reading RowDetails and calling
    /// SetRowDetailCoreAsync, so the override decides the current state.
    /// </summary>
    [SxAgentAction("Toggle a row detail by zero-based visible row index", Name = "toggle-row-detail", Domain = "data-grid", ReadOnly = true)]
    public Task ToggleRowDetailAsync(int rowIndex) => ToggleRowDetailCoreAsync(rowIndex);

    [SxAgentAction("Collapse every expanded row detail", Name = "collapse-all-row-details", Domain = "data-grid", ReadOnly = true)]
    public Task CollapseAllRowDetailsAsync() => CollapseAllRowDetailsCoreAsync();

    [SxAgentAction("Expand or collapse a grouped row by its stable full-path key", Name = "set-group-expanded", Domain = "data-grid", ReadOnly = true)]
    public Task SetGroupExpandedAsync(string groupKey, bool expanded) => SetGroupExpandedCoreAsync(groupKey, expanded);

    [SxAgentAction("Expand every grouped row in the current grid view", Name = "expand-all-groups", Domain = "data-grid", ReadOnly = true)]
    public Task ExpandAllGroupsAsync() => ExpandAllGroupsCoreAsync();

    [SxAgentAction("Collapse every grouped row in the current grid view", Name = "collapse-all-groups", Domain = "data-grid", ReadOnly = true)]
    public Task CollapseAllGroupsAsync() => CollapseAllGroupsCoreAsync();

    [SxAgentAction("Raise a row reorder request by zero-based visible source and target row indexes", Name = "reorder-row", Domain = "data-grid", ReadOnly = true)]
    public Task ReorderRowAsync(int fromIndex, int toIndex) => ReorderRowCoreAsync(fromIndex, toIndex);

    [SxAgentAction("Reset grid column widths to their configured defaults", Name = "reset-column-widths", Domain = "data-grid", ReadOnly = true)]
    public Task ResetColumnWidthsAsync() => ResetColumnWidthsCoreAsync();

    [SxAgentAction("Return the currently loaded visible rows as display text keyed by column label", Name = "get-visible-rows", Domain = "data-grid", ReadOnly = true)]
    public Task<IReadOnlyList<SxDataGridRowAgentState>> GetVisibleRowsAsync(int maxRows = 20) => GetVisibleRowsCoreAsync(maxRows);

    /// <summary>
    /// CSV and Excel exports default to leaving out group rows, while the HTML export below
    /// defaults to including them.
    /// </summary>
    [SxAgentAction("Export the currently loaded grid view as CSV text", Name = "export-csv", Domain = "data-grid", ReadOnly = true)]
    public Task<SxDataGridFileExport> ExportCsvAsync(string fileName = "data-grid.csv", bool includeHeaders = true, bool includeGroupRows = false)
        => ExportCsvCoreAsync(fileName, includeHeaders, includeGroupRows);

    /// <summary>
    /// The worksheet name defaults to "Export" and is passed unchecked; any escaping or length
    /// limits belong to the override.
    /// </summary>
    [SxAgentAction("Export the currently loaded grid view as Excel-compatible SpreadsheetML XML", Name = "export-excel-xml", Domain = "data-grid", ReadOnly = true)]
    public Task<SxDataGridFileExport> ExportExcelXmlAsync(string fileName = "data-grid.xml", bool includeHeaders = true, bool includeGroupRows = false, string worksheetName = "Export")
        => ExportExcelXmlCoreAsync(fileName, includeHeaders, includeGroupRows, worksheetName);

    [SxAgentAction("Export the currently loaded grid view as a standalone HTML table document", Name = "export-html-table", Domain = "data-grid", ReadOnly = true)]
    public Task<SxDataGridFileExport> ExportHtmlTableAsync(string fileName = "data-grid.html", bool includeHeaders = true, bool includeGroupRows = true, string? caption = null)
        => ExportHtmlTableCoreAsync(fileName, includeHeaders, includeGroupRows, caption);

    /// <summary>
    /// Maps agent-supplied direction text to SortDirection. Accepted forms are short and long
    /// aliases, enum names, or an empty value.
    /// </summary>
    private static SortDirection ParseSortDirection(string direction)
    {
        // A null, empty or whitespace-only direction counts as Auto, so callers that omit the
        // direction get the same behaviour as "auto".
        if (string.IsNullOrWhiteSpace(direction))
        {
            return SortDirection.Auto;
        }

        // Trims the input and lower-cases it with the invariant culture before matching, so " DESC
        // " becomes "desc" and maps to Descending. If no alias matches, Enum.TryParse runs on the
        // original untrimmed text and ignores case, which also accepts numeric text. Anything else
        // throws ArgumentException naming the direction parameter.
        return direction.Trim().ToLower(CultureInfo.InvariantCulture) switch
        {
            "auto" or "toggle" => SortDirection.Auto,
            "asc" or "ascending" => SortDirection.Ascending,
            "desc" or "descending" => SortDirection.Descending,
            _ when Enum.TryParse<SortDirection>(direction, true, out var parsed) => parsed,
            _ => throw new ArgumentException("Direction must be auto, ascending or descending.", nameof(direction))
        };
    }
}

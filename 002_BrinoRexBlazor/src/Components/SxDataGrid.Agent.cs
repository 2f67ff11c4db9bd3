/*
 * Exposes one live typed grid to agents through a model whose state properties read straight from
 * the attached grid and fall back to zero, empty or disabled values while nothing is attached.
 * Attach and Detach swap that single grid reference and raise a change notification each time it
 * actually changes. Every agent action goes through one of two InvokeGridAsync overloads: each
 * looks up the attached grid, runs the grid call inside the grid's RunAgentModelActionAsync
 * wrapper, and then signals a change. Calls that produce a value, such as row snapshots and file
 * exports, are captured inside that wrapper and returned once it completes.
 */
using System.Text.Json.Serialization;

using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Agent-facing object of the typed data grid.
/// </summary>
[SxAgentObject(
    "Data grid",
    Name = "dataGrid",
    Description = "A sortable, filterable, pageable data grid with export and row-preview actions.")]
public sealed class SxDataGridModel<TGridItem> : SxDataGridModelBase
{
    /// <summary>
    /// The grid this model currently reflects. Null means detached, and then every Core property
    /// returns its fallback while every action throws from RequireGrid.
    /// </summary>
    private SxDataGrid<TGridItem>? _grid;

    /// <summary>
    /// Attaches the model to a live grid instance.
    /// </summary>
    /// <param name="grid">The live data grid.</param>
    public void Attach(SxDataGrid<TGridItem> grid)
    {
        ArgumentNullException.ThrowIfNull(grid);

        // Reattaching the instance already held returns early, so no change notification is raised
        // when nothing changed.
        if (ReferenceEquals(_grid, grid))
        {
            return;
        }

        _grid = grid;
        NotifyChanged();
    }

    internal void Detach(SxDataGrid<TGridItem> grid)
    {
        // Only the instance currently held can detach itself. For example, if grid A is replaced
        // by grid B through Attach and A later calls Detach(A), the references differ and B stays
        // attached.
        if (!ReferenceEquals(_grid, grid))
        {
            return;
        }

        _grid = null;
        NotifyChanged();
    }

    /// <summary>
    /// Lets the grid raise the model's change notification when its own state changes, outside any
    /// agent action.
    /// </summary>
    internal void NotifyGridChanged()
    {
        NotifyChanged();
    }

    /// <inheritdoc/>
    protected override bool AttachedCore => _grid is not null;

    /// <inheritdoc/>
    protected override bool LoadingCore => _grid?.AgentLoading ?? false;

    /// <inheritdoc/>
    protected override string? ErrorMessageCore => _grid?.AgentErrorMessage;

    /// <inheritdoc/>
    protected override int TotalItemCountCore => _grid?.AgentTotalItemCount ?? 0;

    /// <inheritdoc/>
    protected override int DisplayedItemCountCore => _grid?.AgentDisplayedItemCount ?? 0;

    /// <inheritdoc/>
    protected override bool VirtualizedCore => _grid?.AgentVirtualize ?? false;

    /// <inheritdoc/>
    protected override IReadOnlyList<SxDataGridColumnAgentState> ColumnsCore =>
        _grid?.CreateAgentColumnStates() ?? [];

    /// <inheritdoc/>
    protected override SxDataGridSortAgentState SortCore =>
        _grid?.CreateAgentSortState() ?? SxDataGridSortAgentState.None;

    /// <inheritdoc/>
    protected override IReadOnlyList<SxDataGridFilterAgentState> FiltersCore =>
        _grid?.CreateAgentFilterStates() ?? [];

    /// <inheritdoc/>
    protected override SxDataGridPaginationAgentState PaginationCore =>
        _grid?.CreateAgentPaginationState() ?? SxDataGridPaginationAgentState.Disabled;

    /// <inheritdoc/>
    protected override SxDataGridRowDetailAgentState RowDetailsCore =>
        _grid?.CreateAgentRowDetailState() ?? SxDataGridRowDetailAgentState.Disabled;

    /// <inheritdoc/>
    protected override SxDataGridGroupAgentState GroupsCore =>
        _grid?.CreateAgentGroupState() ?? SxDataGridGroupAgentState.Disabled;

    /// <inheritdoc/>
    protected override bool RowReorderEnabledCore => _grid?.AgentRowReorderEnabled ?? false;

    /// <inheritdoc/>
    protected override Task RefreshCoreAsync()
        => InvokeGridAsync(static grid => grid.RefreshDataAsync());

    /// <inheritdoc/>
    protected override Task SortByColumnCoreAsync(string column, SortDirection direction)
        => InvokeGridAsync(grid => grid.SortAgentColumnAsync(column, direction));

    /// <inheritdoc/>
    protected override Task ClearSortCoreAsync()
        => InvokeGridAsync(static grid => grid.ClearSortAsync());

    /// <inheritdoc/>
    protected override Task ApplyFilterCoreAsync(string column, string expression, bool enabled)
        => InvokeGridAsync(grid => grid.ApplyAgentFilterAsync(column, expression, enabled));

    /// <inheritdoc/>
    protected override Task ClearFilterCoreAsync(string column)
        => InvokeGridAsync(grid => grid.ClearAgentFilterAsync(column));

    /// <inheritdoc/>
    protected override Task SetFilterEnabledCoreAsync(string column, bool enabled)
        => InvokeGridAsync(grid => grid.SetAgentFilterEnabledAsync(column, enabled));

    /// <inheritdoc/>
    protected override Task ClearAllFiltersCoreAsync()
        => InvokeGridAsync(static grid => grid.ClearAgentFiltersAsync());

    /// <inheritdoc/>
    protected override Task ApplyListFilterCoreAsync(string column, string values, bool enabled)
        => InvokeGridAsync(grid => grid.ApplyAgentListFilterAsync(column, values, enabled));

    /// <inheritdoc/>
    protected override Task GoToPageCoreAsync(int pageIndex)
        => InvokeGridAsync(grid => grid.SetAgentPageAsync(pageIndex));

    /// <inheritdoc/>
    protected override Task SetItemsPerPageCoreAsync(int itemsPerPage)
        => InvokeGridAsync(grid => grid.SetAgentItemsPerPageAsync(itemsPerPage));

    /// <inheritdoc/>
    protected override Task SetColumnWidthCoreAsync(string column, int widthPixels)
        => InvokeGridAsync(grid => grid.SetAgentColumnWidthAsync(column, widthPixels));

    /// <inheritdoc/>
    protected override Task ResetColumnWidthsCoreAsync()
        => InvokeGridAsync(static grid => grid.ResetAgentColumnWidthsAsync());

    /// <inheritdoc/>
    protected override Task SetRowDetailCoreAsync(int rowIndex, bool expanded)
        => InvokeGridAsync(grid => grid.SetAgentRowDetailAsync(rowIndex, expanded));

    /// <inheritdoc/>
    protected override Task ToggleRowDetailCoreAsync(int rowIndex)
        => InvokeGridAsync(grid => grid.ToggleAgentRowDetailAsync(rowIndex));

    /// <inheritdoc/>
    protected override Task CollapseAllRowDetailsCoreAsync()
        => InvokeGridAsync(static grid => grid.CollapseAllRowDetailsAsync());

    /// <inheritdoc/>
    protected override Task SetGroupExpandedCoreAsync(string groupKey, bool expanded)
        => InvokeGridAsync(grid => grid.SetGroupExpandedAsync(groupKey, expanded));

    /// <inheritdoc/>
    protected override Task ExpandAllGroupsCoreAsync()
        => InvokeGridAsync(static grid => grid.ExpandAllGroupsAsync());

    /// <inheritdoc/>
    protected override Task CollapseAllGroupsCoreAsync()
        => InvokeGridAsync(static grid => grid.CollapseAllGroupsAsync());

    /// <inheritdoc/>
    protected override Task ReorderRowCoreAsync(int fromIndex, int toIndex)
        => InvokeGridAsync(grid => grid.ReorderRowAsync(fromIndex, toIndex));

    /// <inheritdoc/>
    protected override Task<IReadOnlyList<SxDataGridRowAgentState>> GetVisibleRowsCoreAsync(int maxRows)
        => InvokeGridAsync(grid => grid.CreateAgentRowStates(maxRows));

    /// <inheritdoc/>
    protected override Task<SxDataGridFileExport> ExportCsvCoreAsync(
        string fileName,
        bool includeHeaders,
        bool includeGroupRows)
        => InvokeGridAsync(grid => grid.ExportCsvFile(fileName, null, includeHeaders, includeGroupRows));

    /// <inheritdoc/>
    protected override Task<SxDataGridFileExport> ExportExcelXmlCoreAsync(
        string fileName,
        bool includeHeaders,
        bool includeGroupRows,
        string worksheetName)
        => InvokeGridAsync(grid => grid.ExportExcelXml(fileName, null, includeHeaders, includeGroupRows, worksheetName));

    /// <inheritdoc/>
    protected override Task<SxDataGridFileExport> ExportHtmlTableCoreAsync(
        string fileName,
        bool includeHeaders,
        bool includeGroupRows,
        string? caption)
        => InvokeGridAsync(grid => grid.ExportHtmlTable(fileName, null, includeHeaders, includeGroupRows, caption));

    /// <summary>
    /// Overload for grid calls that return only a Task. The notification is placed after the await,
    /// so it fires once the grid call has finished; if the call throws, the notification is
    /// skipped.
    /// </summary>
    private async Task InvokeGridAsync(Func<SxDataGrid<TGridItem>, Task> action)
    {
        // The grid is resolved once before the wrapper runs, so the same instance is used
        // throughout even if Detach clears the field meanwhile. When nothing is attached, this
        // throws before the wrapper is entered.
        var grid = RequireGrid();

        await grid.RunAgentModelActionAsync(async () =>
        {
            await action(grid);
            NotifyChanged();
        });
    }

    /// <summary>
    /// Overload for synchronous grid calls that return a value, such as CreateAgentRowStates or the
    /// export methods. The call still runs inside the grid's action wrapper.
    /// </summary>
    private async Task<TResult> InvokeGridAsync<TResult>(Func<SxDataGrid<TGridItem>, TResult> action)
    {
        var grid = RequireGrid();
        // Placeholder that the delegate overwrites. If the delegate never runs, the default value
        // is what gets returned.
        TResult result = default!;

        // The action is synchronous, so the delegate stores its result, notifies, and hands back
        // an already completed Task instead of awaiting anything.
        await grid.RunAgentModelActionAsync(() =>
        {
            result = action(grid);
            NotifyChanged();
            return Task.CompletedTask;
        });

        // The result is read only after the wrapper's Task completes, so it holds whatever value
        // the delegate assigned during that run.
        return result;
    }

    private SxDataGrid<TGridItem> RequireGrid()
    {
        // The single guard shared by both InvokeGridAsync overloads. It throws
        // InvalidOperationException whenever the model is not attached to a grid.
        return _grid ?? throw new InvalidOperationException("The data-grid model is not attached to a live SxDataGrid instance.");
    }
}

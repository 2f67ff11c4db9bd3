/*
 * Manages group expansion, export row ordering, ARIA row counting, and the read and command
 * surface used by agents for the grid. Group expansion is either controlled, read from
 * _controlledExpandedGroupKeys, or uncontrolled, kept in _groupExpansionStates with
 * GroupsExpandedByDefault as the fallback. Each expansion change publishes the full sorted key set
 * through ExpandedGroupKeysChanged, then per-group GroupExpansionChanged events, re-renders only
 * when uncontrolled, and finally calls NotifyDataGridModelChanged. Agent commands resolve a column
 * from a numeric or textual key, apply filter or pagination changes while a suppression flag is
 * raised, then call RefreshDataAsync once. The group methods here build their tree through
 * BuildGroups over the current _context.Items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.AI.Abstractions.Capabilities;
using Markdig;

namespace BrinoRex.Blazor.Components;

/// <summary>Live data grid with tree grouping, filtering, sorting, selection, paging, and export.</summary>
public partial class SxDataGrid<TGridItem> : SxComponentBase, IAsyncDisposable
{
    /// <summary>Returns every currently expanded group key.</summary>
    public IReadOnlyCollection<string> GetExpandedGroupKeys()
    {
        // In uncontrolled mode only keys with an explicit true entry are listed, so a group that
        // is expanded only through GroupsExpandedByDefault, with no dictionary entry, is absent
        // from this result.
        IEnumerable<string> expandedKeys = IsGroupExpansionControlled
            ? _controlledExpandedGroupKeys
            : _groupExpansionStates.Where(pair => pair.Value).Select(pair => pair.Key);

        // Ordinal sorting gives a stable, culture-independent order, for example "B" before "a",
        // so callers comparing key arrays see the same sequence for the same set.
        return expandedKeys.Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>Returns whether the provided group key is currently expanded.</summary>
    public bool IsGroupExpanded(string groupKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupKey);

        // An uncontrolled key with no entry falls back to GroupsExpandedByDefault, so on a fresh
        // grid with that flag true every group reports as expanded.
        return IsGroupExpansionControlled
            ? _controlledExpandedGroupKeys.Contains(groupKey)
            : _groupExpansionStates.GetValueOrDefault(groupKey, GroupsExpandedByDefault);
    }

    /// <summary>Expands or collapses the group that matches the provided key.</summary>
    public Task SetGroupExpandedAsync(string groupKey, bool expanded)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupKey);

        // The whole flattened tree is searched only to find the level and label. An unknown key
        // still goes through, with level -1 and the raw key as its display text.
        var targetGroup = FlattenGroups(BuildGroups(_context.Items, GroupedColumns)).FirstOrDefault(candidate =>
            string.Equals(candidate.Key, groupKey, StringComparison.Ordinal));

        return SetGroupExpandedCoreAsync(
            groupKey,
            expanded,
            targetGroup?.Level ?? -1,
            targetGroup is null ? groupKey : GetGroupDisplayText(targetGroup));
    }

    /// <summary>Expands all visible groups in the current grid.</summary>
    public Task ExpandAllGroupsAsync() => SetAllGroupsExpandedAsync(expanded: true);

    /// <summary>Collapses all visible groups in the current grid.</summary>
    public Task CollapseAllGroupsAsync() => SetAllGroupsExpandedAsync(expanded: false);

    private Task ToggleGroupExpansionAsync(SxDataGridGroup group)
    {
        // The new state is the inverse of the effective state, so a group expanded only by default
        // collapses on its first toggle.
        var expanded = !IsGroupExpanded(group.Key);
        return SetGroupExpandedCoreAsync(group.Key, expanded, group.Level, GetGroupDisplayText(group));
    }

    private Task HandleGroupKeyDownAsync(SxDataGridGroup group, KeyboardEventArgs args)
    {
        // Only Enter and Space toggle a group, which gives keyboard users the same action as a
        // click. All other keys complete at once with no change.
        if (args.Key is not ("Enter" or " "))
        {
            return Task.CompletedTask;
        }

        return ToggleGroupExpansionAsync(group);
    }

    private async Task SetAllGroupsExpandedAsync(bool expanded)
    {
        var allGroups = FlattenGroups(BuildGroups(_context.Items, GroupedColumns)).ToList();
        // Starting from the current expanded keys means expanding all keeps keys that belong to
        // groups absent from the current tree.
        var updatedKeys = GetExpandedGroupKeys().ToHashSet(StringComparer.Ordinal);
        // The changed groups must be captured before _groupExpansionStates is written below.
        // Otherwise every group would already match and no GroupExpansionChanged events would be
        // raised.
        var changedGroups = allGroups.Where(group => IsGroupExpanded(group.Key) != expanded).ToList();

        if (expanded)
        {
            foreach (var group in allGroups)
            {
                updatedKeys.Add(group.Key);
            }
        }
        else
        {
            // Collapsing clears every key, including keys of groups not in the current tree, so
            // the published set is empty.
            updatedKeys.Clear();
        }

        // The call returns early only when no visible group changes and the key set is unchanged.
        // Collapse all with a leftover expanded key "x" still publishes an empty set, even though
        // no visible group changed.
        if (changedGroups.Count == 0 && updatedKeys.SetEquals(GetExpandedGroupKeys()))
        {
            return;
        }

        if (!IsGroupExpansionControlled)
        {
            foreach (var group in allGroups)
            {
                // Writing explicit entries for every group means a later change to
                // GroupsExpandedByDefault no longer affects these groups.
                _groupExpansionStates[group.Key] = expanded;
            }
        }

        var expandedKeyArray = updatedKeys.Order(StringComparer.Ordinal).ToArray();
        // The whole key set is published before any per-group event, so handlers of
        // GroupExpansionChanged can already rely on the updated key list.
        await ExpandedGroupKeysChanged.InvokeAsync(expandedKeyArray);

        foreach (var group in changedGroups)
        {
            await GroupExpansionChanged.InvokeAsync(new SxDataGridGroupExpansionChangedEventArgs
            {
                GroupKey = group.Key,
                Expanded = expanded,
                Level = group.Level,
                DisplayText = GetGroupDisplayText(group)
            });
        }

        if (!IsGroupExpansionControlled)
        {
            // In controlled mode no local re-render is requested, because the displayed state is
            // read from the controlled key set.
            StateHasChanged();
        }

        NotifyDataGridModelChanged();
    }

    private async Task SetGroupExpandedCoreAsync(string groupKey, bool expanded, int level, string displayText)
    {
        // The guard makes repeated requests for the current state a no-op, so no duplicate events
        // or model notifications are raised.
        if (IsGroupExpanded(groupKey) == expanded)
        {
            return;
        }

        RegisterGroupKey(groupKey);
        // The new key set is derived from the effective current set plus or minus this key, so one
        // call always publishes the complete expanded set and not only a delta.
        var updatedKeys = GetExpandedGroupKeys().ToHashSet(StringComparer.Ordinal);

        if (expanded)
        {
            updatedKeys.Add(groupKey);
        }
        else
        {
            updatedKeys.Remove(groupKey);
        }

        if (!IsGroupExpansionControlled)
        {
            _groupExpansionStates[groupKey] = expanded;
        }

        var expandedKeyArray = updatedKeys.Order(StringComparer.Ordinal).ToArray();
        await ExpandedGroupKeysChanged.InvokeAsync(expandedKeyArray);
        await GroupExpansionChanged.InvokeAsync(new SxDataGridGroupExpansionChangedEventArgs
        {
            GroupKey = groupKey,
            Expanded = expanded,
            Level = level,
            DisplayText = displayText
        });

        if (!IsGroupExpansionControlled)
        {
            StateHasChanged();
        }

        NotifyDataGridModelChanged();
    }

    /// <summary>
    /// The walk is depth-first pre-order, with each parent before its descendants and before the
    /// next sibling. A(A1, A2), B yields A, A1, A2, B.
    /// </summary>
    private static IEnumerable<SxDataGridGroup> FlattenGroups(IEnumerable<SxDataGridGroup> groups)
    {
        foreach (var group in groups)
        {
            yield return group;

            foreach (var childGroup in FlattenGroups(group.Children))
            {
                yield return childGroup;
            }
        }
    }

    private IEnumerable<SxDataGridExportRow> GetExportRows(IEnumerable<TGridItem> items, bool includeGroupRows)
    {
        // Without group rows, or with no grouped columns, items are exported flat in their input
        // order, each with a null group.
        if (!includeGroupRows || GroupedColumns.Count == 0)
        {
            foreach (var item in items)
            {
                yield return new SxDataGridExportRow(null, item);
            }

            yield break;
        }

        // With grouping, rows follow the group tree order, and items appear only beneath leaf
        // groups.
        foreach (var group in BuildGroups(items, GroupedColumns))
        {
            foreach (var row in GetGroupExportRows(group))
            {
                yield return row;
            }
        }
    }

    private IEnumerable<SxDataGridExportRow> GetGroupExportRows(SxDataGridGroup group)
    {
        // Every group emits its header row first, with the item left at default, so exported rows
        // read like the rendered tree.
        yield return new SxDataGridExportRow(group, default);

        // A group with child groups emits only its descendants. Its own Items are not listed
        // directly, which avoids listing the same item twice.
        if (group.Children.Count > 0)
        {
            foreach (var childGroup in group.Children)
            {
                foreach (var row in GetGroupExportRows(childGroup))
                {
                    yield return row;
                }
            }

            yield break;
        }

        foreach (var item in group.Items)
        {
            yield return new SxDataGridExportRow(null, item);
        }
    }

    /// <summary>
    /// Fills one export row for a group header, with the header text in the first cell and blank
    /// cells after it, so the row has the same width as data rows. A count of 3 yields ["Status:
    /// Open", "", ""], and zero or a negative count yields nothing.
    /// </summary>
    private IEnumerable<string> BuildGroupExportValues(SxDataGridGroup group, int columnCount)
    {
        if (columnCount <= 0)
        {
            yield break;
        }

        yield return GetGroupDisplayText(group);

        for (var index = 1; index < columnCount; index++)
        {
            yield return string.Empty;
        }
    }

    private string GetGroupDisplayText(SxDataGridGroup group)
    {
        // The column name falls back from the group header to the export header, then to the
        // title, then to the localized generic label.
        var columnTitle = group.Column.GroupHeader ?? group.Column.ExportHeader ?? group.Column.Title ?? L["DataGrid.Column"];
        // A blank group value is shown as the localized no-data text, so a group of empty values
        // still has a readable label.
        var text = string.IsNullOrWhiteSpace(group.Text) ? L["Common.NoData"] : group.Text;
        // Invariant formatting keeps the "Column: value" text the same under every UI culture.
        return FormattableString.Invariant($"{columnTitle}: {text}");
    }

    /// <summary>
    /// The group row spans all grid columns through "grid-column: 1 / -1", and the parts are joined
    /// into one inline style string.
    /// </summary>
    private string GetGroupCellStyle(int level)
    {
        var styleParts = new List<string>
        {
            "grid-column: 1 / -1",
            "padding: var(--sx-spacing-xs) var(--sx-spacing-sm)",
            "border-bottom: var(--sx-border-width-thin) solid var(--sx-color-neutral-stroke-2)",
            "background: var(--sx-color-neutral-background-2)",
            "font-weight: var(--sx-font-weight-semibold)"
        };

        if (level > 0)
        {
            // Nested groups indent by one large spacing step per level on top of the small base,
            // so level 2 gives sm + lg * 2. Level 0 leaves the variable unset.
            styleParts.Add($"--sx-datagrid-group-inline-start: calc(var(--sx-spacing-sm) + var(--sx-spacing-lg) * {level})");
        }

        return string.Join("; ", styleParts);
    }

    private int GetAriaRowCount()
    {
        // Detail rows count only when a detail template exists, because without one no expanded
        // row renders extra content.
        var detailRowCount = RowDetailTemplate is null ? 0 : _expandedRowKeys.Count;

        if (!HasActiveGrouping)
        {
            // The added 1 is the header row. Ungrouped counting uses TotalItemCount, so every item
            // is counted, not only the displayed ones.
            return _context.TotalItemCount + detailRowCount + 1;
        }

        var groups = BuildGroups(_context.Items, GroupedColumns);
        // Grouped counting walks the tree built from the current items and respects collapsed
        // groups, through CountRenderedGroupedRows.
        return CountRenderedGroupedRows(groups) + detailRowCount + 1;
    }

    /// <summary>
    /// Counts rendered rows as one header per group plus the contents of expanded groups, while a
    /// collapsed group adds only its header. Two leaf groups, the first expanded with 3 items and
    /// the second collapsed, give 1 + 3 + 1 = 5.
    /// </summary>
    private int CountRenderedGroupedRows(IEnumerable<SxDataGridGroup> groups)
    {
        var rowCount = 0;

        foreach (var group in groups)
        {
            rowCount++;

            if (!IsGroupExpanded(group.Key))
            {
                continue;
            }

            rowCount += group.Children.Count > 0
                ? CountRenderedGroupedRows(group.Children)
                : group.Items.Count;
        }

        return rowCount;
    }

    /// <summary>
    /// These read-only accessors expose internal grid state to the agent layer without exposing the
    /// backing fields.
    /// </summary>
    internal bool AgentLoading => _loading;

    internal string? AgentErrorMessage => _error?.Message;

    internal int AgentTotalItemCount => _context.TotalItemCount;

    internal int AgentDisplayedItemCount => _context.DisplayedItemCount;

    internal bool AgentVirtualize => Virtualize;

    internal bool AgentRowReorderEnabled => AllowRowReorder;

    /// <summary>
    /// ComponentBase.InvokeAsync runs the action on the renderer's synchronization context, so
    /// agent calls from other threads can safely touch component state.
    /// </summary>
    internal Task RunAgentModelActionAsync(Func<Task> action) => InvokeAsync(action);

    /// <summary>
    /// Takes one snapshot per column. A width set by resizing is reported as invariant pixels such
    /// as "180px", and otherwise the declared width is reported, which may be null.
    /// </summary>
    internal IReadOnlyList<SxDataGridColumnAgentState> CreateAgentColumnStates()
        => _context.Columns.Select(column => new SxDataGridColumnAgentState(
            column.Index,
            GetAgentColumnKey(column),
            GetColumnLabel(column),
            column.FilterPropertyName,
            column.Visible,
            column.Exportable,
            column.IsSortable,
            column.IsSorted,
            column.IsSortedAscending,
            IsColumnFiltered(column),
            IsColumnFilterEnabled(column),
            column.Grouped,
            _columnWidths.TryGetValue(column.Index, out var width)
                ? FormattableString.Invariant($"{width}px")
                : column.Width,
            column.PinStart,
            column.PinEnd)).ToList();

    internal SxDataGridSortAgentState CreateAgentSortState()
    {
        var sortedColumn = _context.SortByColumn;
        // With no sort column the shared None state is returned. Otherwise the column label, the
        // filter property and the direction are reported.
        return sortedColumn is null
            ? SxDataGridSortAgentState.None
            : new SxDataGridSortAgentState(
                true,
                GetColumnLabel(sortedColumn),
                sortedColumn.FilterPropertyName,
                _context.SortByAscending);
    }

    internal IReadOnlyList<SxDataGridFilterAgentState> CreateAgentFilterStates()
        => EffectiveFilterState.Filters.Select(pair =>
        {
            // Filter keys are matched to columns ignoring case. A filter whose property matches no
            // column is labelled by its property name instead.
            var column = FindColumnByFilterProperty(pair.Key);
            return new SxDataGridFilterAgentState(
                column is null ? pair.Key : GetColumnLabel(column),
                pair.Key,
                pair.Value.FilterType.ToString(),
                DescribeFilter(pair.Value),
                pair.Value.IsEnabled);
        }).ToList();

    internal SxDataGridPaginationAgentState CreateAgentPaginationState()
        => Pagination is null
            ? SxDataGridPaginationAgentState.Disabled
            : new SxDataGridPaginationAgentState(
                true,
                Pagination.CurrentPageIndex,
                Pagination.ItemsPerPage,
                Pagination.TotalItemCount,
                Pagination.TotalPages,
                Pagination.HasPreviousPage,
                Pagination.HasNextPage);

    internal SxDataGridRowDetailAgentState CreateAgentRowDetailState()
    {
        if (RowDetailTemplate is null)
        {
            return SxDataGridRowDetailAgentState.Disabled;
        }

        // Indices are positions in _context.Items, the current view, not positions in the source
        // data. The value -1 marks collapsed rows and is then filtered out.
        var expandedIndices = _context.Items
            .Select((item, index) => IsRowDetailExpanded(item) ? index : -1)
            .Where(index => index >= 0)
            .ToList();
        return new SxDataGridRowDetailAgentState(true, RowDetailMode, expandedIndices);
    }

    internal SxDataGridGroupAgentState CreateAgentGroupState()
    {
        if (!HasActiveGrouping)
        {
            return SxDataGridGroupAgentState.Disabled;
        }

        // Groups are listed in flattened tree order, with the effective expanded state of each, so
        // collapsed parents still list their children.
        var groups = FlattenGroups(BuildGroups(_context.Items, GroupedColumns)).Select(group => new SxDataGridGroupEntryAgentState(
            group.Key,
            GetGroupDisplayText(group),
            group.Level,
            group.Count,
            IsGroupExpanded(group.Key))).ToList();
        return new SxDataGridGroupAgentState(true, GroupsExpandedByDefault, groups);
    }

    internal IReadOnlyList<SxDataGridRowAgentState> CreateAgentRowStates(int maxRows)
    {
        // Only visible, exportable columns contribute cells, matching what an export of the same
        // rows would include.
        var columns = VisibleColumns.Where(column => column.Exportable).ToList();
        // At most 100 rows are returned, and a negative request yields none. A request for 250
        // returns 100.
        var rowLimit = Math.Clamp(maxRows, 0, 100);
        return _context.Items
            .Take(rowLimit)
            .Select((item, index) => new SxDataGridRowAgentState(index, CreateAgentRowCells(item, columns)))
            .ToList();
    }

    private IReadOnlyDictionary<string, string> CreateAgentRowCells(
        TGridItem item,
        IReadOnlyList<SxColumnBase<TGridItem>> columns)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var column in columns)
        {
            var title = GetColumnLabel(column);
            var key = title;
            var suffix = 2;
            // Duplicate labels get numbered suffixes, so three columns titled "Name" become
            // "Name", "Name (2)" and "Name (3)", and no cell value is overwritten.
            while (result.ContainsKey(key))
            {
                key = FormattableString.Invariant($"{title} ({suffix++})");
            }

            result[key] = column.GetExportText(item);
        }

        return result;
    }

    internal Task SortAgentColumnAsync(string column, SortDirection direction)
    {
        var resolvedColumn = RequireAgentColumn(column);
        return SortByColumnAsync(resolvedColumn, direction);
    }

    internal async Task ApplyAgentFilterAsync(string column, string expression, bool enabled)
    {
        var resolvedColumn = RequireAgentFilterColumn(column);
        // A null or blank expression clears the column's filter instead of being parsed.
        var normalizedExpression = expression?.Trim();
        if (string.IsNullOrWhiteSpace(normalizedExpression))
        {
            await ClearAgentFilterAsync(column);
            return;
        }

        // The null-forgiving operators rely on RequireAgentFilterColumn, which rejects columns
        // that lack either the filter property name or its type.
        var filter = SxFilterParser.Parse(
            normalizedExpression,
            resolvedColumn.FilterPropertyType!,
            resolvedColumn.FilterPropertyName!);
        if (filter is null)
        {
            // A parse failure throws before _filterInputs or the filter state is touched, so the
            // grid keeps its previous filter.
            throw new ArgumentException(
                $"The filter expression '{expression}' could not be parsed for column '{GetColumnLabel(resolvedColumn)}'.",
                nameof(expression));
        }

        filter.IsEnabled = enabled;
        // The stored input text is the trimmed expression, kept per column index in step with the
        // applied filter.
        _filterInputs[resolvedColumn.Index] = normalizedExpression;
        await ChangeFiltersFromAgentAsync(() => EffectiveFilterState.SetFilter(resolvedColumn.FilterPropertyName!, filter));
    }

    internal async Task ClearAgentFilterAsync(string column)
    {
        var resolvedColumn = RequireAgentFilterColumn(column);
        _filterInputs.Remove(resolvedColumn.Index);
        await ChangeFiltersFromAgentAsync(() => EffectiveFilterState.ClearFilter(resolvedColumn.FilterPropertyName!));
    }

    internal async Task SetAgentFilterEnabledAsync(string column, bool enabled)
    {
        var resolvedColumn = RequireAgentFilterColumn(column);
        await ChangeFiltersFromAgentAsync(() => EffectiveFilterState.SetFilterEnabled(
            resolvedColumn.FilterPropertyName!,
            enabled));
    }

    internal async Task ApplyAgentListFilterAsync(string column, string values, bool enabled)
    {
        var resolvedColumn = RequireAgentFilterColumn(column);
        // Values are split on '|', trimmed, stripped of empty entries and compared ignoring case.
        // "Open | closed||" gives {Open, closed}.
        var requestedValues = values
            .Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (requestedValues.Count == 0)
        {
            await ClearAgentFilterAsync(column);
            return;
        }

        // An option is selected when its label or its value's string form matches a requested
        // entry, so either display text or raw values work.
        var selectedOptions = GetChecklistFilterOptions(resolvedColumn)
            .Where(option => requestedValues.Contains(option.Label)
                || (option.Value is not null && requestedValues.Contains(option.Value.ToString() ?? string.Empty)))
            .ToList();
        // When nothing matches, the method throws before any selection or filter is changed.
        if (selectedOptions.Count == 0)
        {
            throw new ArgumentException(
                $"None of the requested list filter values matched column '{GetColumnLabel(resolvedColumn)}'.",
                nameof(values));
        }

        // The selected option keys are stored per column index so the checklist selection matches
        // the filter being applied.
        var selectedKeys = selectedOptions.Select(GetFilterOptionKey).ToHashSet(StringComparer.Ordinal);
        _checklistFilterSelections[resolvedColumn.Index] = selectedKeys;

        var filter = new SxMultiValueFilterDescriptor
        {
            PropertyName = resolvedColumn.FilterPropertyName!,
            Values = selectedOptions.Select(option => option.Value).ToList(),
            IsEnabled = enabled
        };
        await ChangeFiltersFromAgentAsync(() => EffectiveFilterState.SetFilter(
            resolvedColumn.FilterPropertyName!,
            filter));
    }

    internal async Task ClearAgentFiltersAsync()
    {
        // Both per-column input stores are emptied before the filter state, so no column keeps
        // stale text or checklist picks.
        _filterInputs.Clear();
        _checklistFilterSelections.Clear();
        await ChangeFiltersFromAgentAsync(EffectiveFilterState.ClearAll);
    }

    /// <summary>
    /// RequirePagination runs inside the delegate, so with no pagination the exception is raised
    /// after the suppression flag is set, and the finally block still clears it.
    /// </summary>
    internal Task SetAgentPageAsync(int pageIndex)
        => ChangePaginationFromAgentAsync(() => RequirePagination().SetCurrentPageIndexAsync(pageIndex));

    internal Task SetAgentItemsPerPageAsync(int itemsPerPage)
        => ChangePaginationFromAgentAsync(() => RequirePagination().SetItemsPerPageAsync(itemsPerPage));

    internal async Task SetAgentColumnWidthAsync(string column, int widthPixels)
    {
        if (!ResizableColumns)
        {
            throw new InvalidOperationException("Column resizing is not enabled for this data grid.");
        }

        // The 50 pixel minimum is checked before the column is resolved, so an invalid width fails
        // even for an unknown column.
        if (widthPixels < 50)
        {
            throw new ArgumentOutOfRangeException(nameof(widthPixels), widthPixels, "Column width must be at least 50 pixels.");
        }

        var resolvedColumn = RequireAgentColumn(column);
        // The original width is recorded only on the first resize and kept through later resizes.
        // "1fr" is stored when the column declared no width.
        if (!_originalColumnWidths.ContainsKey(resolvedColumn.Index))
        {
            _originalColumnWidths[resolvedColumn.Index] = resolvedColumn.Width ?? "1fr";
        }

        // The new width is stored before the JS update and the re-render, so the snapshot in
        // CreateAgentColumnStates reports it at once.
        _columnWidths[resolvedColumn.Index] = widthPixels;
        await UpdateColumnWidthViaJsAsync(resolvedColumn.Index, widthPixels);
        StateHasChanged();
        NotifyDataGridModelChanged();
    }

    internal async Task ResetAgentColumnWidthsAsync()
    {
        _columnWidths.Clear();
        // Clearing the resized template together with the per-column widths returns the layout to
        // the declared column widths.
        _resizedGridTemplateColumns = null;
        _styleVersion++;
        if (_jsModule is not null)
        {
            try
            {
                await _jsModule.InvokeVoidAsync("resetColumnWidths", _gridRef);
            }
            catch
            {
                // The DataGrid can be detached during disposal; inline style reset has already succeeded.
            }
        }

        StateHasChanged();
        NotifyDataGridModelChanged();
    }

    internal Task SetAgentRowDetailAsync(int rowIndex, bool expanded)
    {
        var item = RequireAgentRow(rowIndex);
        return SetRowDetailExpandedAsync(item, rowIndex, expanded);
    }

    internal Task ToggleAgentRowDetailAsync(int rowIndex)
    {
        var item = RequireAgentRow(rowIndex);
        return ToggleRowDetailAsync(item, rowIndex);
    }

    private async Task ChangeFiltersFromAgentAsync(Action change)
    {
        // The flag is raised only while the change runs and is cleared in finally. A change that
        // throws therefore also skips OnFilterChanged and the refresh.
        _suppressNextFilterChangedRefresh = true;
        try
        {
            change();
        }
        finally
        {
            _suppressNextFilterChangedRefresh = false;
        }

        // Listeners hear about the new filter state before the data is reloaded by
        // RefreshDataAsync.
        await OnFilterChanged.InvokeAsync(EffectiveFilterState);
        await RefreshDataAsync();
    }

    private async Task ChangePaginationFromAgentAsync(Func<Task> change)
    {
        // Unlike the filter version, the flag stays raised across the awaited pagination change
        // and is cleared only after it completes or fails.
        _suppressNextPaginationRefresh = true;
        try
        {
            await change();
        }
        finally
        {
            _suppressNextPaginationRefresh = false;
        }

        await RefreshDataAsync();
    }
    private SxPaginationState RequirePagination()
        => Pagination ?? throw new InvalidOperationException("Pagination is not enabled for this data grid.");

    private TGridItem RequireAgentRow(int rowIndex)
    {
        // The bounds are checked against the current view, so a valid index refers to a row the
        // grid currently holds in _context.Items.
        if (rowIndex < 0 || rowIndex >= _context.Items.Count)
        {
            throw new ArgumentOutOfRangeException(
                nameof(rowIndex),
                rowIndex,
                "Row index is outside the current grid view.");
        }

        // ElementAt is used because Items is only known to be enumerable with a count, so it
        // cannot be indexed directly.
        return _context.Items.ElementAt(rowIndex);
    }

    private SxColumnBase<TGridItem> RequireAgentColumn(string column)
        => FindAgentColumn(column) ?? throw new ArgumentException(
            $"Column '{column}' was not found. Use a column label, id, export header, filter property, or 0/1-based column index.",
            nameof(column));

    private SxColumnBase<TGridItem> RequireAgentFilterColumn(string column)
    {
        var resolvedColumn = RequireAgentColumn(column);
        // Both the property name and the type are required, because the filter parser and the
        // filter state need both.
        if (string.IsNullOrWhiteSpace(resolvedColumn.FilterPropertyName) || resolvedColumn.FilterPropertyType is null)
        {
            throw new InvalidOperationException($"Column '{GetColumnLabel(resolvedColumn)}' does not support filtering.");
        }

        return resolvedColumn;
    }

    private SxColumnBase<TGridItem>? FindAgentColumn(string column)
    {
        if (string.IsNullOrWhiteSpace(column))
        {
            return null;
        }

        var key = column.Trim();
        // A numeric key is first looked up as given and then one lower, so "1" uses the column
        // GetColumn returns for 1 and falls back to 0 only when that is null. If both are null,
        // the key is matched as text below.
        if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numericIndex))
        {
            var byId = _context.GetColumn(numericIndex);
            if (byId is not null)
            {
                return byId;
            }

            var byZeroBasedIndex = _context.GetColumn(numericIndex - 1);
            if (byZeroBasedIndex is not null)
            {
                return byZeroBasedIndex;
            }
        }

        // The first column in declared order wins when any of its identifiers matches, so a key
        // shared by two columns resolves to the earlier one.
        return _context.Columns.FirstOrDefault(candidate =>
            MatchesAgentColumn(candidate.Id, key)
            || MatchesAgentColumn(GetAgentColumnKey(candidate), key)
            || MatchesAgentColumn(candidate.Title, key)
            || MatchesAgentColumn(candidate.ExportHeader, key)
            || MatchesAgentColumn(candidate.FilterPropertyName, key)
            || MatchesAgentColumn(GetColumnLabel(candidate), key));
    }

    /// <summary>
    /// Matching ignores case, so a filter stored as "status" still finds the column whose property
    /// is "Status".
    /// </summary>
    private SxColumnBase<TGridItem>? FindColumnByFilterProperty(string propertyName)
        => _context.Columns.FirstOrDefault(column => string.Equals(
            column.FilterPropertyName,
            propertyName,
            StringComparison.OrdinalIgnoreCase));
}

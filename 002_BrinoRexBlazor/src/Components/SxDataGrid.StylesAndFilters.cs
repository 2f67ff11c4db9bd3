/*
 * Builds the CSS class lists and inline style strings for the grid root, header, body, rows and
 * cells from grid flags and per-column settings. It also keeps per-column filter UI state and
 * turns it into filter descriptors on EffectiveFilterState. Text filters are cached in
 * _filterInputs and parsed by SxFilterParser in ApplyFilter. Checklist filters build options from
 * the items, keep the ticked option keys in _checklistFilterSelections, and become a multi-value
 * descriptor in ApplyChecklistFilter. Both caches are keyed by column.Index. DisposeAsync detaches
 * from the model, unsubscribes events, cancels pending loads and stops the JavaScript helpers.
 */
using System.Globalization;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A data grid component for displaying tabular data with columns.
/// </summary>
/// <typeparam name="TGridItem">The type of items displayed in the grid.</typeparam>
public partial class SxDataGrid<TGridItem> : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The key falls back through Id, FilterPropertyName, ExportHeader and Title, then to
    /// "column-{Index}" formatted invariantly. Only null is skipped, so an empty Id still wins. For
    /// example, a null Id with FilterPropertyName "Name" gives "Name".
    /// </summary>
    private string GetAgentColumnKey(SxColumnBase<TGridItem> column)
    {
        return column.Id ?? column.FilterPropertyName ?? column.ExportHeader ?? column.Title ?? FormattableString.Invariant($"column-{column.Index}");
    }

    /// <summary>
    /// A null or whitespace candidate never matches. The candidate is trimmed but value is compared
    /// as given, ignoring case, so " name " matches "Name".
    /// </summary>
    private static bool MatchesAgentColumn(string? candidate, string value)
    {
        return !string.IsNullOrWhiteSpace(candidate) && string.Equals(candidate.Trim(), value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Produces a short readable phrase for a filter. Unknown string modes read as "contains" and
    /// unknown numeric operators as "equals". Unrecognised descriptor types fall back to the
    /// FilterType name. For example, a numeric Range with bounds 1 and 5 gives "between 1 and 5". A
    /// multi-value filter with no values reads "matches no values", and null entries show as
    /// "(blank)".
    /// </summary>
    private static string DescribeFilter(SxFilterDescriptor filter)
    {
        return filter switch
        {
            SxStringFilterDescriptor stringFilter => stringFilter.Mode switch
            {
                StringFilterMode.Equals => $"equals '{stringFilter.Value}'",
                StringFilterMode.StartsWith => $"starts with '{stringFilter.Value}'",
                StringFilterMode.EndsWith => $"ends with '{stringFilter.Value}'",
                _ => $"contains '{stringFilter.Value}'"
            },
            SxNumericFilterDescriptor numericFilter => numericFilter.Operator switch
            {
                NumericFilterOperator.NotEquals => $"not equals {FormatNumber(numericFilter.Value)}",
                NumericFilterOperator.GreaterThan => $"greater than {FormatNumber(numericFilter.Value)}",
                NumericFilterOperator.GreaterThanOrEqual => $"greater than or equal to {FormatNumber(numericFilter.Value)}",
                NumericFilterOperator.LessThan => $"less than {FormatNumber(numericFilter.Value)}",
                NumericFilterOperator.LessThanOrEqual => $"less than or equal to {FormatNumber(numericFilter.Value)}",
                NumericFilterOperator.Range => $"between {FormatNumber(numericFilter.LowerBound)} and {FormatNumber(numericFilter.UpperBound)}",
                _ => $"equals {FormatNumber(numericFilter.Value)}"
            },
            SxBooleanFilterDescriptor booleanFilter => booleanFilter.Value ? "is true" : "is false",
            SxEnumFilterDescriptor enumFilter => $"equals {enumFilter.Value}",
            SxMultiValueFilterDescriptor multiValueFilter => multiValueFilter.Values.Count == 0
                ? "matches no values"
                : "is one of " + string.Join(", ", multiValueFilter.Values.Select(value => value?.ToString() ?? "(blank)")),
            _ => filter.FilterType.ToString()
        };
    }

    /// <summary>
    /// Uses the "G" format with the invariant culture, so 2.5 prints "2.5" in every locale. A null
    /// bound prints as an empty string, so a range missing its lower bound reads "between  and 5".
    /// </summary>
    private static string FormatNumber(double? value)
        => value?.ToString("G", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// The root class list always includes the row-size modifier, taken from the lowercased enum
    /// name; Medium gives "sx-datagrid--row-medium". The resize-all-rows modifier needs both
    /// ResizableColumns and ResizeOnAllRows. The caller's Class is appended last.
    /// </summary>
    private string GetClass()
    {
        var classList = new List<string> { "sx-datagrid" };
        if (ShowHover) classList.Add("sx-datagrid--hover");
        if (Striped) classList.Add("sx-datagrid--striped");
        if (ResizableColumns) classList.Add("sx-datagrid--resizable");
        if (ResizableColumns && ResizeOnAllRows) classList.Add("sx-datagrid--resize-all-rows");
        if (GenerateHeader == GenerateHeaderOption.Sticky) classList.Add("sx-datagrid--sticky-header");
        if (Virtualize) classList.Add("sx-datagrid--virtualize");
        classList.Add($"sx-datagrid--row-{RowSize.ToString().ToLowerInvariant()}");
        if (!string.IsNullOrEmpty(Class)) classList.Add(Class);
        return string.Join(" ", classList);
    }

    private string GetStyle()
    {
        var styles = new List<string>();
        // An explicit GridTemplateColumns takes precedence over the template generated from the
        // visible columns.
        var configuredColumnTemplate = GridTemplateColumns ?? GenerateGridTemplateColumns();
        // With resizable columns, a template left by user resizing replaces the configured one.
        var columnTemplate = ResizableColumns
            ? _resizedGridTemplateColumns ?? configuredColumnTemplate
            : configuredColumnTemplate;

        if (!Virtualize)
        {
            styles.Add("display: grid");
            // In resizable mode the track list reads --sx-datagrid-columns, with the configured
            // template as fallback. A value assigned to that variable therefore drives the column
            // widths.
            styles.Add(ResizableColumns
                ? $"grid-template-columns: var(--sx-datagrid-columns, {configuredColumnTemplate})"
                : $"grid-template-columns: {columnTemplate}");
        }
        else
        {
            // When virtualized, the root becomes a flex column and the header and body lay
            // themselves out (see GetHeaderStyle and GetBodyStyle).
            styles.Add("display: flex");
            styles.Add("flex-direction: column");
            styles.Add("height: auto");
            styles.Add("min-height: 0");
            styles.Add("min-width: 100%");
            styles.Add("width: 100%");
        }

        // The variable is always emitted, even when the track list is written out directly, so
        // other elements can read the current template.
        styles.Add($"--sx-datagrid-columns: {columnTemplate}");
        styles.Add($"--sx-datagrid-row-height: {GetRowHeightToken()}");
        // A nonzero style version changes the rendered style string, so the attribute differs
        // between renders. Zero adds nothing.
        if (_styleVersion > 0)
        {
            styles.Add($"--sx-datagrid-style-version: {_styleVersion}");
        }
        // The caller's Style comes last. For any property it repeats, its declaration wins.
        if (!string.IsNullOrEmpty(Style)) styles.Add(Style);
        return string.Join("; ", styles);
    }

    /// <summary>
    /// Without virtualization the body uses display: contents, so its rows' cells act as direct
    /// items of the root grid.
    /// </summary>
    private string GetBodyStyle()
    {
        if (!Virtualize)
        {
            return "display: contents";
        }

        return string.Join("; ", new[]
        {
            "display: block",
            "min-height: 0",
            "min-width: 100%",
            "width: 100%",
            "overflow: visible"
        });
    }

    /// <summary>
    /// Repeats the hover, striped and resize-all-rows modifiers from the root on the body element.
    /// </summary>
    private string GetBodyClass()
    {
        var classList = new List<string> { "sx-datagrid-body" };
        if (ShowHover) classList.Add("sx-datagrid--hover");
        if (Striped) classList.Add("sx-datagrid--striped");
        if (ResizableColumns && ResizeOnAllRows) classList.Add("sx-datagrid--resize-all-rows");
        return string.Join(" ", classList);
    }

    /// <summary>
    /// When virtualized, the header is its own grid, and flex-shrink: 0 stops the flex-column root
    /// from squeezing it.
    /// </summary>
    private string GetHeaderStyle()
    {
        if (!Virtualize)
        {
            return "display: contents";
        }

        return string.Join("; ", new[]
        {
            "display: grid",
            "flex-shrink: 0",
            "min-width: 100%",
            "width: 100%"
        });
    }

    private string GetHeaderRowStyle()
    {
        return "display: contents";
    }

    /// <summary>
    /// Small and any unlisted size both map to the small row-height variable.
    /// </summary>
    private string GetRowHeightToken()
    {
        return RowSize switch
        {
            DataGridRowSize.Smaller => "var(--sx-datagrid-row-height-smaller)",
            DataGridRowSize.Medium => "var(--sx-datagrid-row-height-medium)",
            DataGridRowSize.Large => "var(--sx-datagrid-row-height-large)",
            _ => "var(--sx-datagrid-row-height-small)"
        };
    }

    /// <summary>
    /// With no visible columns, a single "1fr" track keeps the grid defined. Otherwise definitions
    /// are joined with spaces, such as "200px 1fr".
    /// </summary>
    private string GenerateGridTemplateColumns()
    {
        if (VisibleColumns.Count == 0)
        {
            return "1fr";
        }

        return string.Join(" ", VisibleColumns.Select(c => c.GetGridColumnDefinition()));
    }

    /// <summary>
    /// Finds the column's position among visible columns by reference; a column not found falls
    /// back to its Index. The result names the pin offset variable, so the second visible column
    /// uses "--sx-datagrid-pin-start-offset-1".
    /// </summary>
    private int GetVisibleColumnIndex(SxColumnBase<TGridItem> column)
    {
        var visibleColumns = VisibleColumns;
        for (var i = 0; i < visibleColumns.Count; i++)
        {
            if (ReferenceEquals(visibleColumns[i], column))
            {
                return i;
            }
        }

        return column.Index;
    }

    private string GetHeaderClass()
    {
        var classList = new List<string> { "sx-datagrid-header" };
        if (GenerateHeader == GenerateHeaderOption.Sticky) classList.Add("sx-datagrid-header--sticky");
        return string.Join(" ", classList);
    }

    /// <summary>
    /// Adds sortable, sorted and pin modifiers, then the alignment class and the column's own
    /// HeaderClass last.
    /// </summary>
    private string GetHeaderCellClass(SxColumnBase<TGridItem> column)
    {
        var classList = new List<string> { "sx-datagrid-cell", "sx-datagrid-header-cell" };
        if (column.IsSortable) classList.Add("sx-datagrid-header-cell--sortable");
        if (column.IsSorted) classList.Add("sx-datagrid-header-cell--sorted");
        if (column.PinStart) classList.Add("sx-datagrid-cell--pin-start");
        if (column.PinEnd) classList.Add("sx-datagrid-cell--pin-end");

        var alignClass = column.GetAlignClass();
        if (!string.IsNullOrEmpty(alignClass)) classList.Add(alignClass);

        if (!string.IsNullOrEmpty(column.HeaderClass)) classList.Add(column.HeaderClass);

        return string.Join(" ", classList);
    }

    /// <summary>
    /// The base list sets position: relative. Any later position: sticky entry overrides it,
    /// because the later declaration in an inline style wins.
    /// </summary>
    private string GetHeaderCellStyle(SxColumnBase<TGridItem> column)
    {
        var styles = new List<string>
        {
            "display: flex",
            "align-items: center",
            "padding: var(--sx-spacing-xs) var(--sx-spacing-sm)",
            "border-bottom: var(--sx-border-width-thin) solid var(--sx-color-neutral-stroke-2)",
            "background: var(--sx-color-neutral-background-3)",
            "font-weight: var(--sx-datagrid-header-font-weight)",
            "overflow: hidden",
            "text-overflow: ellipsis",
            "white-space: nowrap",
            "position: relative"
        };

        if (GenerateHeader == GenerateHeaderOption.Sticky)
        {
            styles.Add("position: sticky");
            styles.Add("top: 0");
            styles.Add("z-index: var(--sx-datagrid-header-z-index)");
        }

        // Pinned headers use a per-position offset variable that defaults to 0px. Their z-index
        // entry comes after the sticky-header one, so it wins when both apply.
        if (column.PinStart)
        {
            styles.Add("position: sticky");
            styles.Add($"inset-inline-start: var(--sx-datagrid-pin-start-offset-{GetVisibleColumnIndex(column)}, 0px)");
            styles.Add("z-index: var(--sx-datagrid-pinned-header-z-index)");
        }

        if (column.PinEnd)
        {
            styles.Add("position: sticky");
            styles.Add($"inset-inline-end: var(--sx-datagrid-pin-end-offset-{GetVisibleColumnIndex(column)}, 0px)");
            styles.Add("z-index: var(--sx-datagrid-pinned-header-z-index)");
        }

        // Center and End set both flex justification and text alignment; Start adds nothing.
        if (column.Align == DataGridAlign.Center)
        {
            styles.Add("justify-content: center");
            styles.Add("text-align: center");
        }
        else if (column.Align == DataGridAlign.End)
        {
            styles.Add("justify-content: flex-end");
            styles.Add("text-align: right");
        }

        if (column.IsSortable)
        {
            styles.Add("cursor: pointer");
            styles.Add("user-select: none");
        }

        // MinWidth is inserted verbatim as a CSS value.
        if (!string.IsNullOrEmpty(column.MinWidth))
        {
            styles.Add($"min-width: {column.MinWidth}");
        }

        return string.Join("; ", styles);
    }

    /// <summary>
    /// Row indexes are zero-based, so the second row (index 1) gets the odd class. The dragging
    /// class marks the row whose index equals _draggedRowIndex.
    /// </summary>
    private string GetRowClass(TGridItem item, int rowIndex)
    {
        var classList = new List<string> { "sx-datagrid-row", "sx-datagrid-data-row" };
        if (rowIndex % 2 == 1) classList.Add("sx-datagrid-row--odd");
        if (AllowRowReorder) classList.Add("sx-datagrid-row--reorderable");
        if (_draggedRowIndex == rowIndex) classList.Add("sx-datagrid-row--dragging");
        // The detail-expanded class is only checked when a row detail template exists.
        if (RowDetailTemplate != null && IsRowDetailExpanded(item)) classList.Add("sx-datagrid-row--detail-expanded");

        var rowClass = RowClass?.Invoke(item);
        if (!string.IsNullOrEmpty(rowClass)) classList.Add(rowClass);

        // Add selected class if row is selected
        foreach (var column in _context!.Columns)
        {
            // Every column in the context is scanned, visible or not. The first select column
            // reporting the item as selected adds the class, and the break keeps it from being
            // added twice.
            if (column is SxSelectColumn<TGridItem> selectColumn && selectColumn.IsSelected(item))
            {
                classList.Add("sx-datagrid-row--selected");
                break;
            }
        }

        return string.Join(" ", classList);
    }

    private string? GetRowStyle(TGridItem item)
    {
        return RowStyle?.Invoke(item);
    }

    /// <summary>
    /// Data cells get pin and alignment classes plus the column's CellClass, but no sort classes.
    /// </summary>
    private string GetCellClass(SxColumnBase<TGridItem> column)
    {
        var classList = new List<string> { "sx-datagrid-cell", "sx-datagrid-data-cell" };
        if (column.PinStart) classList.Add("sx-datagrid-cell--pin-start");
        if (column.PinEnd) classList.Add("sx-datagrid-cell--pin-end");

        var alignClass = column.GetAlignClass();
        if (!string.IsNullOrEmpty(alignClass)) classList.Add(alignClass);

        if (!string.IsNullOrEmpty(column.CellClass)) classList.Add(column.CellClass);

        return string.Join(" ", classList);
    }

    /// <summary>
    /// The default rowIndex of -1 skips striping. Only odd indexes get the alternate background,
    /// and only when Striped is on.
    /// </summary>
    private string GetCellStyle(SxColumnBase<TGridItem> column, int rowIndex = -1)
    {
        var styles = new List<string>
        {
            "display: flex",
            "align-items: center",
            "padding: var(--sx-spacing-xs) var(--sx-spacing-sm)",
            "border-bottom: var(--sx-border-width-thin) solid var(--sx-color-neutral-stroke-2)",
            "overflow: hidden",
            "text-overflow: ellipsis",
            "white-space: nowrap"
        };

        if (Striped && rowIndex >= 0 && rowIndex % 2 == 1)
        {
            styles.Add("background: var(--sx-color-neutral-background-2)");
        }

        if (ResizableColumns && ResizeOnAllRows)
        {
            styles.Add("position: relative");
        }

        // Pinned data cells use the resize z-index variable, while pinned header cells use the
        // pinned-header one.
        if (column.PinStart)
        {
            styles.Add("position: sticky");
            styles.Add($"inset-inline-start: var(--sx-datagrid-pin-start-offset-{GetVisibleColumnIndex(column)}, 0px)");
            styles.Add("z-index: var(--sx-datagrid-resize-z-index)");
        }

        if (column.PinEnd)
        {
            styles.Add("position: sticky");
            styles.Add($"inset-inline-end: var(--sx-datagrid-pin-end-offset-{GetVisibleColumnIndex(column)}, 0px)");
            styles.Add("z-index: var(--sx-datagrid-resize-z-index)");
        }

        if (column.Align == DataGridAlign.Center)
        {
            styles.Add("justify-content: center");
            styles.Add("text-align: center");
        }
        else if (column.Align == DataGridAlign.End)
        {
            styles.Add("justify-content: flex-end");
            styles.Add("text-align: right");
        }

        if (!string.IsNullOrEmpty(column.MinWidth))
        {
            styles.Add($"min-width: {column.MinWidth}");
        }

        return string.Join("; ", styles);
    }

    /// <summary>
    /// Returns null for unsorted columns, so Blazor leaves the aria-sort attribute off.
    /// </summary>
    private string? GetAriaSortValue(SxColumnBase<TGridItem> column)
    {
        if (!column.IsSorted)
        {
            return null;
        }

        return column.IsSortedAscending ? "ascending" : "descending";
    }

    private string GetResizeHandleAriaLabel(SxColumnBase<TGridItem> column)
        => L["DataGrid.ResizeColumn", GetColumnLabel(column)];

    /// <summary>
    /// A column with no cached input reads as an empty string.
    /// </summary>
    private string GetFilterInput(SxColumnBase<TGridItem> column)
        => _filterInputs.GetValueOrDefault(column.Index, "");

    private void SetFilterInput(SxColumnBase<TGridItem> column, string value)
        => _filterInputs[column.Index] = value;

    /// <summary>
    /// Precedence is an explicit Checklist mode, then an explicit Expression mode, then non-empty
    /// FilterOptions, then the property type. A bool or enum type, after unwrapping Nullable,
    /// chooses a checklist. An int? property unwraps to int and gets the expression filter.
    /// </summary>
    private bool UseChecklistFilter(SxColumnBase<TGridItem> column)
    {
        if (column.FilterMenuMode == DataGridFilterMenuMode.Checklist)
        {
            return true;
        }

        if (column.FilterMenuMode == DataGridFilterMenuMode.Expression)
        {
            return false;
        }

        if (column.FilterOptions is { Count: > 0 })
        {
            return true;
        }

        var underlyingType = column.FilterPropertyType is null
            ? null
            : Nullable.GetUnderlyingType(column.FilterPropertyType) ?? column.FilterPropertyType;
        return underlyingType == typeof(bool) || underlyingType?.IsEnum == true;
    }

    /// <summary>
    /// Explicit FilterOptions are used as given. Without them and without a property name, there
    /// are no options.
    /// </summary>
    private IReadOnlyList<SxDataGridFilterOption> GetChecklistFilterOptions(SxColumnBase<TGridItem> column)
    {
        if (column.FilterOptions is { Count: > 0 })
        {
            return column.FilterOptions;
        }

        if (column.FilterPropertyName is null)
        {
            return Array.Empty<SxDataGridFilterOption>();
        }

        // Otherwise each item's value comes from FilterValueSelector, or from reflection when the
        // selector is absent or returns null. Values are grouped by type-qualified key, so int 1
        // and string "1" stay separate. Groups are sorted by text, ignoring case, with null first
        // as an empty string. This reruns over all items on every call.
        return _context!.Items
            .Select(item => column.FilterValueSelector?.Invoke(item)
                ?? GetPropertyValue(item, column.FilterPropertyName!))
            .GroupBy(GetFilterOptionKey)
            .OrderBy(group => group.First()?.ToString() ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
            .Select(group => new SxDataGridFilterOption(group.First(), group.First()?.ToString() ?? L["DataGrid.Blank"]))
            .ToList();
    }

    /// <summary>
    /// Returns the cached set for the column if one exists. The same instance is handed out, so
    /// callers mutate the cache directly.
    /// </summary>
    private HashSet<string> EnsureChecklistSelection(
        SxColumnBase<TGridItem> column,
        IReadOnlyList<SxDataGridFilterOption> options)
    {
        if (_checklistFilterSelections.TryGetValue(column.Index, out var existing))
        {
            return existing;
        }

        var selection = new HashSet<string>(StringComparer.Ordinal);
        // On first use, the set is seeded from an existing multi-value filter for the property.
        // Without one, every option is ticked, which means no filtering.
        var currentFilter = column.FilterPropertyName is { } propertyName
            ? EffectiveFilterState.GetFilter(propertyName) as SxMultiValueFilterDescriptor
            : null;

        if (currentFilter is not null)
        {
            foreach (var value in currentFilter.Values)
            {
                selection.Add(GetFilterOptionKey(value));
            }
        }
        else
        {
            foreach (var option in options)
            {
                selection.Add(GetFilterOptionKey(option));
            }
        }

        _checklistFilterSelections[column.Index] = selection;
        return selection;
    }

    /// <summary>
    /// Only updates the cached ticks. Nothing is filtered until ApplyChecklistFilter runs.
    /// </summary>
    private void SetChecklistSelection(SxColumnBase<TGridItem> column, string optionKey, bool selected)
    {
        var options = GetChecklistFilterOptions(column);
        var selection = EnsureChecklistSelection(column, options);
        if (selected)
        {
            selection.Add(optionKey);
        }
        else
        {
            selection.Remove(optionKey);
        }
    }

    private void ApplyChecklistFilter(SxColumnBase<TGridItem> column)
    {
        var propertyName = column.FilterPropertyName;
        if (string.IsNullOrEmpty(propertyName))
        {
            return;
        }

        var options = GetChecklistFilterOptions(column);
        var selection = EnsureChecklistSelection(column, options);
        // When every option is ticked, the filter is cleared instead of stored. This includes the
        // case of zero options, since All over an empty list is true.
        if (options.All(option => selection.Contains(GetFilterOptionKey(option))))
        {
            EffectiveFilterState.ClearFilter(propertyName);
            return;
        }

        // Values keep option order. Ticked keys that no longer match any option are dropped. An
        // empty selection stores an empty Values list, which DescribeFilter reads as "matches no
        // values".
        var values = options
            .Where(option => selection.Contains(GetFilterOptionKey(option)))
            .Select(option => option.Value)
            .ToList();
        EffectiveFilterState.SetFilter(propertyName, new SxMultiValueFilterDescriptor
        {
            PropertyName = propertyName,
            Values = values
        });
    }

    /// <summary>
    /// Needs both a property name and a type. Whitespace-only input clears the filter, and any
    /// other input is parsed and stored as the parser returns it.
    /// </summary>
    private void ApplyFilter(SxColumnBase<TGridItem> column)
    {
        var input = GetFilterInput(column);
        var propertyName = column.FilterPropertyName;
        var propertyType = column.FilterPropertyType;

        if (string.IsNullOrEmpty(propertyName) || propertyType is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(input))
        {
            EffectiveFilterState.ClearFilter(propertyName);
            return;
        }

        var filter = SxFilterParser.Parse(input, propertyType, propertyName);
        EffectiveFilterState.SetFilter(propertyName, filter);
    }

    /// <summary>
    /// Dropping both cached input and checklist ticks makes the next checklist use reseed from
    /// filter state, which is now cleared.
    /// </summary>
    private void ClearFilter(SxColumnBase<TGridItem> column)
    {
        _filterInputs.Remove(column.Index);
        _checklistFilterSelections.Remove(column.Index);
        var propertyName = column.FilterPropertyName;
        if (!string.IsNullOrEmpty(propertyName))
        {
            EffectiveFilterState.ClearFilter(propertyName);
        }
    }

    /// <summary>
    /// Clears all filters from all columns.
    /// </summary>
    public void ClearAllFilters()
    {
        // The local caches are cleared together with the shared state so no column keeps stale
        // ticks or text.
        _filterInputs.Clear();
        _checklistFilterSelections.Clear();
        EffectiveFilterState.ClearAll();
    }

    /// <summary>
    /// A Filtered override on the column wins. False hides the indicator even while a filter is
    /// active. Otherwise the result matches IsColumnFilterEnabled.
    /// </summary>
    private bool IsColumnFiltered(SxColumnBase<TGridItem> column)
    {
        if (column.Filtered is bool filteredOverride)
        {
            return filteredOverride;
        }

        var propertyName = column.FilterPropertyName;
        return !string.IsNullOrEmpty(propertyName) && EffectiveFilterState.IsFilterEnabled(propertyName);
    }

    /// <summary>
    /// A filter can exist yet be disabled through ToggleColumnFilter, which is why existence and
    /// enabled state are checked separately.
    /// </summary>
    private bool HasColumnFilter(SxColumnBase<TGridItem> column)
    {
        var propertyName = column.FilterPropertyName;
        return !string.IsNullOrEmpty(propertyName) && EffectiveFilterState.HasFilter(propertyName);
    }

    private bool IsColumnFilterEnabled(SxColumnBase<TGridItem> column)
    {
        var propertyName = column.FilterPropertyName;
        return !string.IsNullOrEmpty(propertyName) && EffectiveFilterState.IsFilterEnabled(propertyName);
    }

    private void ToggleColumnFilter(SxColumnBase<TGridItem> column)
    {
        var propertyName = column.FilterPropertyName;
        if (!string.IsNullOrEmpty(propertyName))
        {
            EffectiveFilterState.ToggleFilter(propertyName);
        }
    }

    private static string GetFilterOptionKey(SxDataGridFilterOption option) => GetFilterOptionKey(option.Value);

    /// <summary>
    /// Null becomes "__sx-null". Other values become the full type name and value formatted
    /// invariantly, so 3.5 as a double gives "System.Double:3.5" in every culture.
    /// </summary>
    private static string GetFilterOptionKey(object? value)
        => value is null ? "__sx-null" : FormattableString.Invariant($"{value.GetType().FullName}:{value}");

    /// <summary>
    /// A bool is returned as is. A string counts only if bool.TryParse reads it as true, and
    /// anything else is false.
    /// </summary>
    private static bool IsChecked(object? value)
        => value is bool flag ? flag
            : value is string text && bool.TryParse(text, out var parsed) && parsed;

    /// <summary>
    /// Walks a dotted path such as "Address.City", matching public instance properties on each
    /// step's runtime type and ignoring case. A null step or a missing property returns null.
    /// </summary>
    private static object? GetPropertyValue(TGridItem item, string propertyName)
    {
        object? current = item;
        foreach (var part in propertyName.Split('.'))
        {
            if (current is null) return null;
            var prop = current.GetType().GetProperty(part, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
            if (prop is null) return null;
            current = prop.GetValue(current);
        }
        return current;
    }

    /// <summary>
    /// Disposes the grid component and releases resources.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // The flag makes repeated calls no-ops.
        if (_disposed) return;
        _disposed = true;

        _dataGridModel?.Detach(this);
        _dataGridModel = null;

        // Assumes _context was set. Unsubscribing stops column events from reaching a disposed
        // grid.
        _context!.ColumnsChanged -= OnColumnsChanged;
        _context!.ColumnRemoved -= OnColumnRemoved;
        if (Pagination is not null)
        {
            Pagination.CurrentPageItemsChanged -= OnPaginationChanged;
        }

        // Unsubscribes from the filter state actually subscribed, which may differ from the
        // current EffectiveFilterState.
        if (_subscribedFilterState is not null)
        {
            _subscribedFilterState.FiltersChanged -= OnFiltersChanged;
        }

        // Cancels a pending data load before disposing its token source.
        _pendingDataLoadCts?.Cancel();
        _pendingDataLoadCts?.Dispose();

        // Stop column resize JavaScript listeners
        if (_resizeCleanup is not null)
        {
            // Errors from the JavaScript side are swallowed so the remaining cleanup steps still
            // run.
            try
            {
                await _resizeCleanup.InvokeVoidAsync("stop");
                await _resizeCleanup.DisposeAsync();
            }
            catch { }
        }

        if (_layoutCleanup is not null)
        {
            try
            {
                await _layoutCleanup.InvokeVoidAsync("stop");
                await _layoutCleanup.DisposeAsync();
            }
            catch { }
        }

        // Dispose JS module
        if (_jsModule is not null)
        {
            // The module is disposed only after the helpers created from it have been stopped.
            try { await _jsModule.DisposeAsync(); } catch { }
        }

        // Releases the .NET object reference used by the JavaScript callbacks.
        _dotNetReference?.Dispose();
        _dotNetReference = null;

        GC.SuppressFinalize(this);
    }
}

/*
 * Implements the grid's spreadsheet and HTML exports, column resizing, header, row and cell
 * events, row-detail expansion, row reordering and rendering of grouped rows. Both exports pick
 * exportable visible columns, walk the rows from GetExportRows, and escape every value for the
 * target format before wrapping the text in an SxDataGridFileExport. Width changes are kept in
 * _columnWidths and passed to the JS module, which returns the grid-template-columns string stored
 * in _resizedGridTemplateColumns. Grouping builds a group tree on each render, and every group key
 * it produces is registered in a bounded set that also carries expansion state.
 */
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A component that displays data in a grid format with columns. 
/// Provides drag-and-drop column reordering, resizing, sorting, grouping, and filtering functionality.
/// </summary>
/// <typeparam name="TGridItem">The type of data items displayed in the grid.</typeparam>
public partial class SxDataGrid<TGridItem> : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Sanitizes a worksheet name before embedding it into the workbook.
    /// Falls back to <c>Export</c> for empty input, replaces the characters that Excel does not
    /// allow in sheet names with a hyphen, and truncates the result to 31 characters.
    /// </summary>
    /// <param name="name">User-supplied worksheet name; <c>null</c>/blank falls back to <c>Export</c>.</param>
    /// <returns>A name usable as a worksheet name.</returns>
    private static string SanitizeWorksheetName(string? name)
    {
        // Blank or whitespace-only names give "Export", so the workbook never gets an empty sheet
        // name.
        if (string.IsNullOrWhiteSpace(name)) return "Export";
        var sanitized = name.Trim();
        // Each forbidden character becomes a hyphen rather than being removed, so the length
        // changes only through trimming; for example "Q1/Q2 [Sales]" becomes "Q1-Q2 -Sales-".
        foreach (var badChar in new[] { '[', ']', '*', '?', '/', '\\', ':' })
        {
            sanitized = sanitized.Replace(badChar, '-');
        }
        // Anything longer than 31 characters keeps only its first 31 characters; shorter names are
        // returned unchanged.
        return sanitized.Length > 31 ? sanitized[..31] : sanitized;
    }

    /// <summary>
    /// Creates a self-contained Excel XML export of the current grid view.
    /// The export uses visible columns in column order and falls back to the current rendered items.
    /// </summary>
    /// <param name="fileName">The exported file name.</param>
    /// <param name="items">Optional items to export. When omitted, the current grid items are used.</param>
    /// <param name="includeHeaders">Whether to include a header row.</param>
    /// <param name="includeGroupRows">Whether to include visible grouping separators in the spreadsheet.</param>
    /// <param name="worksheetName">The worksheet name stored inside the workbook.</param>
    /// <returns>A file payload that can be downloaded by the host application.</returns>
    public SxDataGridFileExport ExportExcelXml(
        string fileName = "data-grid.xml",
        IEnumerable<TGridItem>? items = null,
        bool includeHeaders = true,
        bool includeGroupRows = false,
        string worksheetName = "Export")
    {
        // Only visible columns flagged Exportable are written, in VisibleColumns order, and header
        // and data rows use the same list so their cells line up.
        var exportableColumns = VisibleColumns
            .Where(column => column.Exportable)
            .ToList();
        // Passing null for items exports _context.Items; passed items are written as given.
        var rows = items ?? _context.Items;
        var builder = new StringBuilder();
        // The name is sanitized first and then XML-escaped, because it is placed inside the
        // ss:Name attribute, where quotes and ampersands must be entities.
        var safeWorksheetName = EscapeXml(SanitizeWorksheetName(worksheetName));

        // The mso-application processing instruction together with the spreadsheet namespace marks
        // the document as an XML Spreadsheet workbook.
        builder.AppendLine("<?xml version=\"1.0\"?>");
        builder.AppendLine("<?mso-application progid=\"Excel.Sheet\"?>");
        builder.AppendLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">");
        builder.AppendLine($"  <Worksheet ss:Name=\"{safeWorksheetName}\">");
        builder.AppendLine("    <Table>");

        if (includeHeaders)
            AppendExcelRow(builder, exportableColumns.Select(GetExportHeader));

        // GetExportRows yields either a group marker or a data item for each row; group rows
        // appear only when includeGroupRows is true.
        foreach (var row in GetExportRows(rows, includeGroupRows))
        {
            // Group rows are filled by BuildGroupExportValues with the exportable column count, so
            // they line up with the data columns.
            if (row.Group is not null)
                AppendExcelRow(builder, BuildGroupExportValues(row.Group, exportableColumns.Count));
            else
                AppendExcelRow(builder, exportableColumns.Select(column => column.GetExportText(row.Item!) ?? string.Empty));
        }

        builder.AppendLine("    </Table>");
        builder.AppendLine("  </Worksheet>");
        builder.AppendLine("</Workbook>");

        // The extension is added only when it is missing, and the content type marks the text as
        // UTF-8 for download.
        return new SxDataGridFileExport(
            NormalizeExportFileName(fileName, ".xml"),
            "application/vnd.ms-excel;charset=utf-8",
            builder.ToString());
    }

    /// <summary>
    /// Creates a self-contained static HTML table export of the current grid view.
    /// The export uses visible columns in column order and falls back to the current rendered items.
    /// </summary>
    /// <param name="fileName">The exported file name.</param>
    /// <param name="items">Optional items to export. When omitted, the current grid items are used.</param>
    /// <param name="includeHeaders">Whether to include a header row.</param>
    /// <param name="includeGroupRows">Whether to include visible grouping separators as table rows.</param>
    /// <param name="caption">Optional table caption.</param>
    /// <returns>A file payload that can be downloaded by the host application.</returns>
    public SxDataGridFileExport ExportHtmlTable(
        string fileName = "data-grid.html",
        IEnumerable<TGridItem>? items = null,
        bool includeHeaders = true,
        bool includeGroupRows = true,
        string? caption = null)
    {
        // Same column selection as the spreadsheet export, so both formats export the same
        // columns.
        var exportableColumns = VisibleColumns
            .Where(column => column.Exportable)
            .ToList();
        var rows = items ?? _context.Items;
        var builder = new StringBuilder();

        builder.AppendLine("<!doctype html>");
        builder.AppendLine("<html>");
        builder.AppendLine("<head><meta charset=\"utf-8\"><title>Data grid export</title></head>");
        builder.AppendLine("<body>");
        builder.AppendLine("<table>");

        // A caption element is written only for non-blank text, and it is HTML-encoded like every
        // other value.
        if (!string.IsNullOrWhiteSpace(caption))
            builder.AppendLine($"  <caption>{WebUtility.HtmlEncode(caption)}</caption>");

        if (includeHeaders)
        {
            builder.AppendLine("  <thead>");
            builder.AppendLine("    <tr>");
            foreach (var column in exportableColumns)
                builder.AppendLine($"      <th>{WebUtility.HtmlEncode(GetExportHeader(column))}</th>");
            builder.AppendLine("    </tr>");
            builder.AppendLine("  </thead>");
        }

        builder.AppendLine("  <tbody>");
        // Unlike the spreadsheet export, group rows are included by default here.
        foreach (var row in GetExportRows(rows, includeGroupRows))
        {
            if (row.Group is not null)
            {
                // colspan is never below 1, so a grid with no exportable columns still produces a
                // valid header cell for the group.
                var colSpan = Math.Max(exportableColumns.Count, 1);
                builder.AppendLine("    <tr>");
                // Group rows use a th cell carrying the group's display text across the full width
                // instead of per-column cells.
                builder.AppendLine($"      <th colspan=\"{colSpan}\">{WebUtility.HtmlEncode(GetGroupDisplayText(row.Group))}</th>");
                builder.AppendLine("    </tr>");
                continue;
            }

            builder.AppendLine("    <tr>");
            foreach (var column in exportableColumns)
                builder.AppendLine($"      <td>{WebUtility.HtmlEncode(column.GetExportText(row.Item!) ?? string.Empty)}</td>");
            builder.AppendLine("    </tr>");
        }
        builder.AppendLine("  </tbody>");
        builder.AppendLine("</table>");
        builder.AppendLine("</body>");
        builder.AppendLine("</html>");

        return new SxDataGridFileExport(
            NormalizeExportFileName(fileName, ".html"),
            "text/html;charset=utf-8",
            builder.ToString());
    }

    /// <summary>
    /// Writes values separated by commas with no trailing comma and ends the line; an empty
    /// sequence produces just a line break.
    /// </summary>
    private static void AppendCsvRow(StringBuilder builder, IEnumerable<string> values)
    {
        var first = true;
        foreach (var value in values)
        {
            if (!first) builder.Append(',');
            builder.Append(EscapeCsvValue(value));
            first = false;
        }
        builder.AppendLine();
    }

    private static string EscapeCsvValue(string value)
    {
        // A value is quoted only if it holds a quote, comma, CR or LF, and inner quotes are
        // doubled; for example say "hi" becomes "say ""hi""".
        if (value.Contains('"') || value.Contains(',') || value.Contains('\r') || value.Contains('\n'))
            return $"\"{value.Replace("\"", "\"\"")}\"";

        return value;
    }

    /// <summary>
    /// ExportHeader takes precedence over Title, and a column with neither gets an empty header
    /// cell.
    /// </summary>
    private static string GetExportHeader(SxColumnBase<TGridItem> column)
        => column.ExportHeader ?? column.Title ?? string.Empty;

    private static void AppendExcelRow(StringBuilder builder, IEnumerable<string> values)
    {
        builder.AppendLine("      <Row>");
        foreach (var value in values)
        {
            // Every cell is typed String, so numbers and dates reach the workbook as text in their
            // exported form.
            builder.Append("        <Cell><Data ss:Type=\"String\">");
            builder.Append(EscapeXml(value));
            builder.AppendLine("</Data></Cell>");
        }
        builder.AppendLine("      </Row>");
    }

    /// <summary>
    /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, " and ' with entities; the fallback
    /// covers its null result.
    /// </summary>
    private static string EscapeXml(string value)
        => SecurityElement.Escape(value) ?? string.Empty;

    private static string NormalizeExportFileName(string? fileName, string extension)
    {
        // Blank names become "data-grid" plus the extension; other names are trimmed.
        var normalized = string.IsNullOrWhiteSpace(fileName)
            ? "data-grid" + extension
            : fileName.Trim();

        // The extension check ignores case: "report" becomes "report.xml" while "REPORT.XML" is
        // kept as is.
        return normalized.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
            ? normalized
            : normalized + extension;
    }

    /// <summary>
    /// Resolves the effective pixel width of a column for sizing.
    /// Resolution order: 1. User-dragged width in _columnWidths (authoritative), 2. Column's Width property if it's in pixels, 3. Default fallback (100px)
    /// </summary>
    /// <param name="column">The column to resolve the width for.</param>
    /// <returns>The resolved pixel width of the column.</returns>
    private int GetColumnWidth(SxColumnBase<TGridItem> column)
    {
        // First, check user-dragged widths (authoritative)
        if (_columnWidths.TryGetValue(column.Index, out var width))
            return width;

        // Then try to parse column.Width if it's in pixels
        if (!string.IsNullOrEmpty(column.Width) && column.Width.EndsWith("px"))
        {
            // Only whole-number pixel values parse: "120px" gives 120, while "12.5px", "1fr" or
            // "10rem" fall through to 100.
            if (int.TryParse(column.Width.Replace("px", ""), out var parsedWidth))
                return parsedWidth;
        }

        // Default fallback
        return 100;
    }

    /// <summary>
    /// Values that are not integers or are below 50 pixels are ignored and leave every width
    /// unchanged.
    /// </summary>
    private async Task SetColumnWidthAsync(SxColumnBase<TGridItem> column, ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out var width) && width >= 50)
        {
            // The first width a column had is remembered once, with "1fr" when the column had
            // none; later resizes do not overwrite it.
            if (!_originalColumnWidths.ContainsKey(column.Index))
            {
                _originalColumnWidths[column.Index] = column.Width ?? "1fr";
            }
            _columnWidths[column.Index] = width;
            await UpdateColumnWidthViaJsAsync(column.Index, width);
        }
    }

    /// <summary>
    /// delta is handed to the JS helper, which returns the full new template; if the module isn't
    /// loaded or the call fails, nothing changes.
    /// </summary>
    private async Task AdjustColumnWidthAsync(SxColumnBase<TGridItem> column, int delta)
    {
        if (_jsModule is not null)
        {
            try
            {
                var gridTemplateColumns = await _jsModule.InvokeAsync<string>("resizeColumnDiscrete", _gridRef, column.Index, delta);
                ApplyResizedGridTemplate(gridTemplateColumns);
            }
            catch
            {
                // Ignore JS errors
            }
        }
    }

    /// <summary>
    /// Clears the stored width of every column, not just the given one, and drops the resized
    /// template so the layout comes from column definitions again.
    /// </summary>
    private async Task ResetColumnWidthAsync(SxColumnBase<TGridItem> column)
    {
        _columnWidths.Clear();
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
                // Ignore JS errors
            }
        }
        // Called even when the module is missing or the JS call fails, so the cleared component
        // state still renders.
        StateHasChanged();
    }

    private async Task UpdateColumnWidthViaJsAsync(int columnIndex, int width)
    {
        if (_jsModule is not null)
        {
            try
            {
                // The JS helper sets the exact pixel width and returns the whole resulting
                // template, which replaces the stored one.
                var gridTemplateColumns = await _jsModule.InvokeAsync<string>("resizeColumnExact", _gridRef, columnIndex, width);
                ApplyResizedGridTemplate(gridTemplateColumns);
            }
            catch
            {
                // Ignore JS errors
            }
        }
    }

    private async Task ConfirmExactWidthAsync(SxColumnBase<TGridItem> column)
    {
        // Applies only for 50 pixels or more; a smaller or empty input is left in _exactWidthInput
        // and nothing is changed.
        if (_exactWidthInput.HasValue && _exactWidthInput.Value >= 50)
        {
            if (!_originalColumnWidths.ContainsKey(column.Index))
            {
                _originalColumnWidths[column.Index] = column.Width ?? "1fr";
            }
            _columnWidths[column.Index] = _exactWidthInput.Value;
            await UpdateColumnWidthViaJsAsync(column.Index, _exactWidthInput.Value);
            // Cleared after the JS call so the input value is discarded only once it has been
            // applied.
            _exactWidthInput = null;
        }
    }

    private void CancelExactWidth()
    {
        _exactWidthInput = null;
        StateHasChanged();
    }

    /// <summary>
    /// Called by the JS resize helper after a completed drag, before the browser overlay is removed.
    /// Applies the final rendered template eagerly so the component and the browser grid describe
    /// the same layout without waiting for an Interactive Server circuit round-trip.
    /// </summary>
    /// <param name="columns">The final browser-measured grid-template-columns value.</param>
    [JSInvokable]
    public Task OnColumnResizeCompletedAsync(string? columns)
    {
        // A blank value from the browser leaves the previously stored template as it was.
        ApplyResizedGridTemplate(columns);
        StateHasChanged();
        // Unlike the other width paths, completing a drag also raises the model-changed
        // notification.
        NotifyDataGridModelChanged();
        return Task.CompletedTask;
    }

    private void ApplyResizedGridTemplate(string? columns)
    {
        // Null, empty or whitespace templates are ignored, so a failed measurement can't wipe the
        // stored layout.
        if (string.IsNullOrWhiteSpace(columns))
        {
            return;
        }

        _resizedGridTemplateColumns = columns.Trim();
    }

    private void OnPaginationChanged(object? sender, EventArgs e)
    {
        // The flag is only read here, never reset, so it suppresses every refresh until other code
        // clears it.
        if (_suppressNextPaginationRefresh)
        {
            return;
        }

        // The refresh runs without being awaited; this event handler returns before the data
        // arrives.
        _ = RefreshDataAsync();
    }

    private async Task HandleHeaderClickAsync(SxColumnBase<TGridItem> column)
    {
        // While _isResizing is set, the header click only clears the flag and skips sorting, so
        // the next click sorts again.
        if (_isResizing)
        {
            _isResizing = false;
            return;
        }

        if (column.IsSortable)
        {
            // SortDirection.Auto leaves the choice of direction to SortByColumnAsync.
            await SortByColumnAsync(column, SortDirection.Auto);
        }
    }

    private async Task HandleRowClickAsync(TGridItem item, int rowIndex, MouseEventArgs e)
    {
        // Each select column with SelectFromEntireRow toggles the item, so several such columns
        // each toggle it once.
        foreach (var column in _context.Columns)
        {
            if (column is SxSelectColumn<TGridItem> { SelectFromEntireRow: true } selectColumn)
                await selectColumn.ToggleSelectionAsync(item);
        }

        // The detail toggles only when both the option is on and a detail template exists;
        // selection has already changed by this point.
        if (ExpandRowDetailOnClick && RowDetailTemplate is not null)
            await ToggleRowDetailAsync(item, rowIndex);

        // The host's OnRowClick handler runs last, after selection and detail state have been
        // updated.
        await OnRowClick.InvokeAsync(new DataGridRowClickEventArgs<TGridItem>
        {
            Item = item,
            RowIndex = rowIndex,
            AltKey = e.AltKey,
            CtrlKey = e.CtrlKey,
            ShiftKey = e.ShiftKey,
            MetaKey = e.MetaKey
        });
    }

    /// <summary>
    /// Expands the detail template for the specified item.
    /// </summary>
    public Task ExpandRowDetailAsync(TGridItem item)
        => SetRowDetailExpandedAsync(item, GetRowIndex(item), true);

    /// <summary>
    /// Collapses the detail template for the specified item.
    /// </summary>
    public Task CollapseRowDetailAsync(TGridItem item)
        => SetRowDetailExpandedAsync(item, GetRowIndex(item), false);

    /// <summary>
    /// Toggles the detail template for the specified item.
    /// </summary>
    public Task ToggleRowDetailAsync(TGridItem item)
        => ToggleRowDetailAsync(item, GetRowIndex(item));

    /// <summary>
    /// Collapses all expanded row details and notifies the host once with no specific item and a row index of -1.
    /// </summary>
    public async Task CollapseAllRowDetailsAsync()
    {
        // With nothing expanded it returns without raising OnRowDetailChanged or re-rendering.
        if (_expandedRowKeys.Count == 0)
            return;

        _expandedRowKeys.Clear();
        await OnRowDetailChanged.InvokeAsync(new DataGridRowDetailChangedEventArgs<TGridItem>
        {
            Item = default!,
            RowIndex = -1,
            Expanded = false
        });
        StateHasChanged();
        NotifyDataGridModelChanged();
    }

    private Task ToggleRowDetailAsync(TGridItem item, int rowIndex)
        => SetRowDetailExpandedAsync(item, rowIndex, !IsRowDetailExpanded(item));

    /// <summary>
    /// Without a detail template the call does nothing and no event is raised.
    /// </summary>
    private async Task SetRowDetailExpandedAsync(TGridItem item, int rowIndex, bool expanded)
    {
        if (RowDetailTemplate is null)
            return;

        var key = GetRowKey(item);
        // HashSet Add and Remove report whether the set changed, so expanding an already expanded
        // row or collapsing a collapsed one is a no-op.
        var changed = expanded ? _expandedRowKeys.Add(key) : _expandedRowKeys.Remove(key);

        // In Single mode the new key must end up the only one: with keys {A, B} and expanding C,
        // the count check finds 3, so changed is true and only C remains.
        if (expanded && RowDetailMode == DataGridRowDetailMode.Single)
        {
            changed |= _expandedRowKeys.Count != 1 || !_expandedRowKeys.Contains(key);
            _expandedRowKeys.Clear();
            _expandedRowKeys.Add(key);
        }

        // No event and no re-render when the expanded set is unchanged.
        if (!changed)
            return;

        await OnRowDetailChanged.InvokeAsync(new DataGridRowDetailChangedEventArgs<TGridItem>
        {
            Item = item,
            RowIndex = rowIndex,
            Expanded = expanded
        });
        StateHasChanged();
        NotifyDataGridModelChanged();
    }

    /// <summary>
    /// Requests moving the row at one index of the current view to another index.
    /// </summary>
    public async Task ReorderRowAsync(int fromIndex, int toIndex)
    {
        // Equal indexes return before the range check, so even (5, 5) on a three-row view returns
        // silently.
        if (fromIndex == toIndex)
        {
            return;
        }

        // Indexes refer to the current view in _context.Items, not to the host's source
        // collection.
        var items = _context.Items.ToList();
        if (fromIndex < 0 || fromIndex >= items.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(fromIndex), fromIndex, "Source row index is outside the current grid view.");
        }

        if (toIndex < 0 || toIndex >= items.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(toIndex), toIndex, "Target row index is outside the current grid view.");
        }

        // The grid does not move items itself; it only raises OnRowReorder with both items and
        // indexes for the host to apply.
        await OnRowReorder.InvokeAsync(new DataGridRowReorderEventArgs<TGridItem>
        {
            Item = items[fromIndex],
            TargetItem = items[toIndex],
            FromIndex = fromIndex,
            ToIndex = toIndex
        });
        NotifyDataGridModelChanged();
    }

    private Task HandleRowDragStartAsync(TGridItem item, int rowIndex, DragEventArgs _)
    {
        // Holds the dragged row until HandleRowDropAsync consumes it.
        _draggedRowItem = item;
        _draggedRowIndex = rowIndex;
        return Task.CompletedTask;
    }

    private async Task HandleRowDropAsync(TGridItem targetItem, int targetIndex, DragEventArgs _)
    {
        // A drop without a recorded drag start is ignored.
        if (!_draggedRowIndex.HasValue)
        {
            return;
        }

        var fromIndex = _draggedRowIndex.Value;
        // Falls back to looking up the item by its index in the current view if no item was
        // stored.
        var item = _draggedRowItem ?? _context.Items.ElementAt(fromIndex);
        // Drag state is cleared before the same-row check, so dropping a row onto itself still
        // resets it.
        _draggedRowIndex = null;
        _draggedRowItem = default!;

        if (fromIndex == targetIndex)
        {
            return;
        }

        await OnRowReorder.InvokeAsync(new DataGridRowReorderEventArgs<TGridItem>
        {
            Item = item,
            TargetItem = targetItem,
            FromIndex = fromIndex,
            ToIndex = targetIndex
        });
        NotifyDataGridModelChanged();
    }

    private async Task HandleRowDoubleClickAsync(TGridItem item, int rowIndex, MouseEventArgs e)
    {
        await OnRowDoubleClick.InvokeAsync(new DataGridRowClickEventArgs<TGridItem>
        {
            Item = item,
            RowIndex = rowIndex,
            AltKey = e.AltKey,
            CtrlKey = e.CtrlKey,
            ShiftKey = e.ShiftKey,
            MetaKey = e.MetaKey
        });
    }

    private async Task HandleCellClickAsync(TGridItem item, int rowIndex, SxColumnBase<TGridItem> column, MouseEventArgs e)
    {
        await OnCellClick.InvokeAsync(new DataGridCellClickEventArgs<TGridItem>
        {
            Item = item,
            RowIndex = rowIndex,
            Column = column,
            ColumnIndex = column.Index,
            AltKey = e.AltKey,
            CtrlKey = e.CtrlKey,
            ShiftKey = e.ShiftKey,
            MetaKey = e.MetaKey
        });
    }

    private async Task HandleRowFocusAsync(TGridItem item, int rowIndex)
    {
        await OnRowFocus.InvokeAsync(new DataGridRowFocusEventArgs<TGridItem>
        {
            Item = item,
            RowIndex = rowIndex
        });
    }

    private int GetRowIndex(TGridItem item)
    {
        // With virtualization, the index recorded for the item in _virtualizedItemIndices wins;
        // otherwise the item is searched in the current view.
        if (Virtualize && _virtualizedItemIndices.TryGetValue(item, out var virtualizedIndex))
            return virtualizedIndex;

        var items = _context.Items.ToList();
        // Returns -1 when the item isn't in the current view, and that -1 is passed on as the row
        // index in events.
        return items.IndexOf(item);
    }

    /// <summary>
    /// ItemKey's result is used when it is not null; otherwise the item itself is the key, and a
    /// null item throws.
    /// </summary>
    private object GetRowKey(TGridItem item)
        => ItemKey?.Invoke(item) ?? item ?? throw new InvalidOperationException("A data-grid row cannot be null.");

    private bool IsRowDetailExpanded(TGridItem item) => _expandedRowKeys.Contains(GetRowKey(item));

    private RenderFragment RenderGroupedRows()
        => builder =>
        {
            // dataRowIndex counts only data rows, while ariaRowIndex counts every rendered row and
            // is 1-based, so starting at 2 leaves index 1 for a row before the first group.
            var dataRowIndex = 0;
            var ariaRowIndex = 2;

            // Group keys are registered while the groups are built, so each render also updates
            // group key state.
            foreach (var group in BuildGroups(_context.Items, GroupedColumns, 0, null))
                RenderGroup(builder, group, ref dataRowIndex, ref ariaRowIndex);
        };

    private void RenderGroup(RenderTreeBuilder builder, SxDataGridGroup group, ref int dataRowIndex, ref int ariaRowIndex)
    {
        // The group row is always emitted; its descendants are rendered only when the group is
        // expanded.
        var expanded = IsGroupExpanded(group.Key);
        var displayText = GetGroupDisplayText(group);
        builder.OpenElement(0, "div");
        // Keying the element by group key lets the renderer match group rows across renders when
        // groups change order.
        builder.SetKey(group.Key);
        // The level in the CSS class is capped at 4, so levels 4 and deeper share the same class.
        builder.AddAttribute(1, "class", $"sx-datagrid-row sx-datagrid-group-row sx-datagrid-group-row--level-{Math.Min(group.Level, 4)}");
        builder.AddAttribute(2, "role", "row");
        builder.AddAttribute(3, "aria-rowindex", ariaRowIndex++);
        builder.AddAttribute(4, "aria-expanded", expanded ? "true" : "false");
        builder.AddAttribute(5, "data-sx-datagrid-group-key", group.Key);
        // display: contents lets the group row's cell sit directly in the parent CSS grid.
        builder.AddAttribute(6, "style", "display: contents");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "sx-datagrid-cell sx-datagrid-group-cell");
        builder.AddAttribute(9, "role", "rowheader");
        builder.AddAttribute(10, "aria-colindex", 1);
        // The group cell spans all visible columns, and the span is at least 1.
        builder.AddAttribute(11, "aria-colspan", Math.Max(VisibleColumns.Count, 1));
        builder.AddAttribute(12, "aria-expanded", expanded ? "true" : "false");
        builder.AddAttribute(13, "aria-label", displayText);
        builder.AddAttribute(14, "tabindex", "0");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => ToggleGroupExpansionAsync(group)));
        builder.AddAttribute(16, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => HandleGroupKeyDownAsync(group, e)));
        builder.AddEventPreventDefaultAttribute(17, "onkeydown", true);
        builder.AddAttribute(18, "style", GetGroupCellStyle(group.Level));
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "sx-datagrid-group-cell__content");
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "sx-datagrid-group-cell__indicator");
        builder.AddAttribute(23, "aria-hidden", "true");
        builder.OpenComponent<SxIcon>(24);
        builder.AddAttribute(25, "Name", expanded ? "chevron-down" : "chevron-right");
        builder.AddAttribute(26, "Size", IconSize.Size12);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "sx-datagrid-group-cell__label");
        builder.AddContent(29, displayText);
        builder.CloseElement();
        builder.OpenElement(30, "span");
        builder.AddAttribute(31, "class", "sx-datagrid-group-cell__count");
        // The count text comes from the localizer with the group's item count as its argument.
        builder.AddContent(32, L["DataGrid.GroupCount", group.Count]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // A collapsed group takes one aria row index for its header, and nothing below it takes
        // any.
        if (!expanded)
            return;

        // Inner groups render recursively and share the two counters through ref, so numbering
        // continues across nested groups.
        if (group.Children.Count > 0)
        {
            foreach (var child in group.Children)
                RenderGroup(builder, child, ref dataRowIndex, ref ariaRowIndex);

            return;
        }

        foreach (var item in group.Items)
        {
            // Only groups without child groups render items, so each item appears once, in its
            // deepest group.
            builder.AddContent(17, RenderRowBlock(item, dataRowIndex, ariaRowIndex++));

            // An expanded detail row takes an extra aria index, while dataRowIndex still counts
            // the item once.
            if (RowDetailTemplate is not null && IsRowDetailExpanded(item))
                ariaRowIndex++;

            dataRowIndex++;
        }
    }

    private IReadOnlyList<SxDataGridGroup> BuildGroups(
        IEnumerable<TGridItem> items,
        IReadOnlyList<SxColumnBase<TGridItem>> columns,
        int level = 0,
        string? parentGroupKey = null)
    {
        // Recursion ends when all grouped columns are used, which leaves the deepest groups with
        // an empty Children list.
        if (level >= columns.Count)
            return Array.Empty<SxDataGridGroup>();

        var column = columns[level];

        // GroupBy keeps groups in the order their first item appears, so group order follows item
        // order.
        return items
            .GroupBy(item => column.GetGroupKey(item))
            .Select(group =>
            {
                var groupItems = group.ToList();
                // The key includes the parent key, so equal values under different parents give
                // different keys.
                var groupKey = CreateGroupKey(level, column, group.Key, parentGroupKey, groupItems);
                RegisterGroupKey(groupKey);
                return new SxDataGridGroup(
                    level,
                    column,
                    groupKey,
                    group.Key,
                    column.GetGroupText(group.Key),
                    groupItems.Count,
                    groupItems,
                    BuildGroups(groupItems, columns, level + 1, groupKey));
            })
            .ToList();
    }

    private string CreateGroupKey(int level, SxColumnBase<TGridItem> column, object? value, string? parentGroupKey, IReadOnlyList<TGridItem> items)
    {
        if (GroupKeySelector is not null)
        {
            // A custom selector gets the level, column, value, parent key and items; its result is
            // trimmed and must not be blank.
            var key = GroupKeySelector(new SxDataGridGroupKeyContext<TGridItem>(level, column, value, parentGroupKey, items));
            if (string.IsNullOrWhiteSpace(key))
                throw new InvalidOperationException("SxDataGrid GroupKeySelector must return a non-empty stable key.");

            return key.Trim();
        }

        // Both parts are URI-escaped, so '/' and '=' inside names or values can't be mistaken for
        // separators; for example City with value New York gives "City=New%20York".
        var segment = Uri.EscapeDataString(column.FilterPropertyName ?? column.ExportHeader ?? column.Title ?? FormattableString.Invariant($"column-{column.Index}"))
            + "=" + Uri.EscapeDataString(FormatGroupKeyValue(value));

        // Nested keys join with '/', for example "Country=US/City=New%20York" under the parent
        // "Country=US".
        return string.IsNullOrEmpty(parentGroupKey) ? segment : parentGroupKey + "/" + segment;
    }

    /// <summary>
    /// Values are formatted with the invariant culture, so 1.5 gives "1.5" whatever the current
    /// culture is, and null gives "&lt;null&gt;" so it is not confused with an empty string.
    /// </summary>
    private static string FormatGroupKeyValue(object? value)
        => value switch
        {
            null => "<null>",
            string text => text,
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture) ?? string.Empty,
            _ => value.ToString() ?? string.Empty
        };

    /// <summary>
    /// Records a generated key in insertion order and evicts the oldest keys once more than
    /// 4096 keys are known.
    /// </summary>
    private void RegisterGroupKey(string groupKey)
    {
        // Only keys new to the set are queued, so each key occurs once in the insertion order.
        if (_knownGroupKeys.Add(groupKey))
        {
            _groupKeyInsertionOrder.Enqueue(groupKey);
        }

        // Local expansion state is seeded with GroupsExpandedByDefault only for keys that don't
        // have a state yet, so a user's toggle survives later renders.
        if (!IsGroupExpansionControlled)
        {
            _groupExpansionStates.TryAdd(groupKey, GroupsExpandedByDefault);
        }

        // Once more than 4096 keys are known, the oldest keys are removed along with their
        // expansion state; a removed key seen again starts from the default.
        while (_knownGroupKeys.Count > 4096 && _groupKeyInsertionOrder.Count > 0)
        {
            var obsoleteKey = _groupKeyInsertionOrder.Dequeue();
            _knownGroupKeys.Remove(obsoleteKey);
            _groupExpansionStates.Remove(obsoleteKey);
        }
    }

    /// <summary>
    /// Removes local state for keys that are not present in the current local grouping and
    /// rebuilds the key insertion order from the remaining keys.
    /// </summary>
    private void PruneDeletedLocalGroupState()
    {
        // Builds the current grouping to get every key at every level; the build also registers
        // those keys.
        var currentKeys = FlattenGroups(BuildGroups(_context.Items, GroupedColumns, 0, null))
            .Select(group => group.Key)
            .ToHashSet(StringComparer.Ordinal);

        _knownGroupKeys.RemoveWhere(key => !currentKeys.Contains(key));
        // The key list is copied first because the dictionary can't be changed while its keys are
        // being enumerated.
        foreach (var key in _groupExpansionStates.Keys.Where(key => !currentKeys.Contains(key)).ToList())
            _groupExpansionStates.Remove(key);

        // Every remaining known key is queued again, so the eviction queue contains only keys
        // still in the set.
        _groupKeyInsertionOrder.Clear();
        foreach (var key in _knownGroupKeys)
            _groupKeyInsertionOrder.Enqueue(key);
    }
}

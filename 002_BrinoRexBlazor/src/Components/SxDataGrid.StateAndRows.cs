/*
 * Supplies part of a generic Blazor data grid: its display parameters, the internal state for
 * filters, column widths, menus, expanded rows and groups, the text for labels and filter prompts,
 * and the render fragments for rows and cells. Each label helper builds on GetColumnLabel, which
 * takes the column Title, then the ExportHeader, then a localized numbered name. To render a row,
 * RenderRowBlock calls RenderRow, then adds a full-width detail row when RowDetailTemplate is set
 * and IsRowDetailExpanded reports the item as expanded. RenderRow writes one keyed row element
 * with its event handlers, then one gridcell per entry in VisibleColumns, and each column writes
 * its own content into the shared builder.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Web;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components
{
    /// <summary>
    /// A generic data grid component.
    /// </summary>
    /// <typeparam name="TGridItem">The type of items displayed.</typeparam>
    public partial class SxDataGrid<TGridItem> : SxComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Localizer.
        /// </summary>
        [Inject]
        private IBrinoRexLocalizer L { get; set; } = default!;

        /// <summary>
        /// The cell overscan count.
        /// </summary>
        [Parameter]
        public int OverscanCount { get; set; } = 3;

        /// <summary>
        /// Row size to apply to the data grid.
        /// </summary>
        [Parameter]
        public DataGridRowSize RowSize { get; set; } = DataGridRowSize.Small;

        /// <summary>
        /// Gets or sets whether the grid applies hover styling to rows.
        /// Default: true.
        /// </summary>
        [Parameter]
        public bool ShowHover { get; set; } = true;

        /// <summary>
        /// The strategy used to keep the grid header visible.
        /// </summary>
        [Parameter]
        public GenerateHeaderOption GenerateHeader { get; set; } = GenerateHeaderOption.Sticky;

        /// <summary>
        /// Gets or sets whether calculated groups are expanded when first rendered.
        /// Default: true.
        /// </summary>
        [Parameter]
        public bool GroupsExpandedByDefault { get; set; } = true;

        // ---- Internal State ----

        /// <summary>
        /// Filter state.
        /// </summary>
        private SxFilterState _internalFilterState = new();

        /// <summary>
        /// A key unique to this instance: the "sx-datagrid:" prefix and a new GUID in "N" format
        /// (32 hex digits, no hyphens), so two grids on one page never share it.
        /// </summary>
        private readonly string _fallbackModelKey = $"sx-datagrid:{Guid.NewGuid():N}";
        private bool _isFirstRender = true;
        private readonly Dictionary<int, string> _filterInputs = new();
        private readonly Dictionary<int, HashSet<string>> _checklistFilterSelections = new();
        private readonly Dictionary<int, int> _columnWidths = new();
        private readonly Dictionary<int, string> _originalColumnWidths = new();
        private readonly Dictionary<int, bool> _columnMenuStates = new();
        /// <summary>
        /// Holds row keys with default object equality, so a key type needs value equality for an
        /// expanded row to be found again on a later render.
        /// </summary>
        private readonly HashSet<object> _expandedRowKeys = new();
        /// <summary>
        /// Group keys are compared ordinally, which is case-sensitive and culture-independent, so
        /// "A" and "a" are separate groups.
        /// </summary>
        private readonly Dictionary<string, bool> _groupExpansionStates = new(StringComparer.Ordinal);
        private readonly HashSet<string> _knownGroupKeys = new(StringComparer.Ordinal);
        /// <summary>
        /// Records group keys in the order they were first seen, alongside the set in
        /// _knownGroupKeys.
        /// </summary>
        private readonly Queue<string> _groupKeyInsertionOrder = new();
        /// <summary>
        /// Not readonly, so the whole set of controlled expanded keys can be swapped out rather
        /// than edited in place.
        /// </summary>
        private HashSet<string> _controlledExpandedGroupKeys = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps items to their virtualized positions, using the equality from SxGridItemComparer
        /// rather than the default comparer for TGridItem.
        /// </summary>
        private Dictionary<TGridItem, int> _virtualizedItemIndices = new(SxGridItemComparer<TGridItem>.Create());

        /// <summary>
        /// One node in a grouping tree: Level is its depth, Children holds nested subgroups, and
        /// Column may be null.
        /// </summary>
        private sealed record SxDataGridGroup(
            int Level,
            SxColumnBase<TGridItem>? Column,
            string Key,
            object? Value,
            string Text,
            int Count,
            IReadOnlyList<TGridItem> Items,
            IReadOnlyList<SxDataGridGroup> Children);

        /// <summary>
        /// Pairs an item with the group it belongs to, if any, as a value-equality struct for
        /// export.
        /// </summary>
        private readonly record struct SxDataGridExportRow(SxDataGridGroup? Group, TGridItem Item);

        /// <summary>
        /// Closes a column menu.
        /// </summary>
        private void CloseColumnMenu(int columnIndex)
        {
            // Closing goes through SetColumnMenuIsOpen with false, so all menu open state changes
            // pass through that one method.
            SetColumnMenuIsOpen(columnIndex, false);
        }

        /// <summary>
        /// Gets a column label.
        /// </summary>
        private string GetColumnLabel(SxColumnBase<TGridItem> column)
        {
            // Example: a column with no Title, no ExportHeader and Index 2 gives the localized
            // "DataGrid.Column" text followed by " 3", because the numbered name is one-based.
            return column.Title
                ?? column.ExportHeader
                ?? $"{L["DataGrid.Column"]} {column.Index + 1}";
        }

        /// <summary>
        /// Gets the filter input accessibility label.
        /// </summary>
        private string GetFilterInputAriaLabel(SxColumnBase<TGridItem> column)
        {
            return L["DataGrid.Filter"] + " " + GetColumnLabel(column);
        }

        /// <summary>
        /// Gets the column width input accessibility label.
        /// </summary>
        private string GetColumnWidthInputAriaLabel(SxColumnBase<TGridItem> column)
        {
            return L["DataGrid.ColumnWidth"] + " " + GetColumnLabel(column);
        }

        /// <summary>
        /// Gets the filter input placeholder.
        /// </summary>
        private string GetFilterPlaceholder(SxColumnBase<TGridItem> column)
        {
            // Without a filter property type there is no type-specific prompt, so the generic
            // localized placeholder is used.
            var propertyType = column.FilterPropertyType;
            if (propertyType == null)
            {
                return L["DataGrid.FilterPlaceholder"];
            }

            // Unwraps Nullable<T> so that, for example, int? gets the same placeholder as int.
            var targetType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
            if (targetType == typeof(bool))
            {
                // The bool placeholder is a fixed literal and is not localized.
                return "true / false";
            }

            if (targetType.IsEnum)
            {
                return L["DataGrid.EnumPlaceholder"];
            }

            if (IsNumericType(targetType))
            {
                // Shows the comparison and range syntax offered for numeric columns; this text is
                // not localized either.
                return ">10, <5, 10-50...";
            }

            return L["DataGrid.TextPlaceholder"];
        }

        /// <summary>
        /// Gets the filter input hint.
        /// </summary>
        private string GetFilterHint(SxColumnBase<TGridItem> column)
        {
            // Unlike the placeholder, the hint falls back to an empty string when there is no
            // filter type.
            var propertyType = column.FilterPropertyType;
            if (propertyType == null)
            {
                return string.Empty;
            }

            var targetType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
            if (targetType == typeof(bool))
            {
                return L["DataGrid.BoolHint"];
            }

            if (targetType.IsEnum)
            {
                return L["DataGrid.EnumHint"];
            }

            if (IsNumericType(targetType))
            {
                return L["DataGrid.NumberHint"];
            }

            return L["DataGrid.StringHint"];
        }

        /// <summary>
        /// Covers exactly eleven built-in numeric types; any other type, such as char, is treated
        /// as text by the placeholder and hint methods.
        /// </summary>
        private static bool IsNumericType(Type type)
        {
            return type == typeof(byte)
                || type == typeof(sbyte)
                || type == typeof(short)
                || type == typeof(ushort)
                || type == typeof(int)
                || type == typeof(uint)
                || type == typeof(long)
                || type == typeof(ulong)
                || type == typeof(float)
                || type == typeof(double)
                || type == typeof(decimal);
        }

        /// <summary>
        /// Column menu accessibility label.
        /// </summary>
        private string GetColumnMenuAriaLabel(SxColumnBase<TGridItem> column)
        {
            // Passes the column label as an argument to the localizer entry instead of
            // concatenating it, so the translation sets where the label goes.
            return L["DataGrid.ColumnMenu", GetColumnLabel(column)];
        }

        /// <summary>
        /// Column menu agent-native label.
        /// </summary>
        private string GetColumnMenuAgentLabel(SxColumnBase<TGridItem> column)
        {
            // Agent-facing labels are fixed English text; only the column label inside them can be
            // localized.
            return "Open column menu for " + GetColumnLabel(column);
        }

        /// <summary>
        /// Filter toggle agent-native label.
        /// </summary>
        private string GetFilterToggleAgentLabel(SxColumnBase<TGridItem> column)
        {
            return "Toggle filter for " + GetColumnLabel(column);
        }

        /// <summary>
        /// Apply filter agent-native label.
        /// </summary>
        private string GetApplyFilterAgentLabel(SxColumnBase<TGridItem> column)
        {
            return "Apply filter for " + GetColumnLabel(column);
        }

        /// <summary>
        /// Clear filter agent-native label.
        /// </summary>
        private string GetClearFilterAgentLabel(SxColumnBase<TGridItem> column)
        {
            return "Clear filter for " + GetColumnLabel(column);
        }

        /// <summary>
        /// Sort ascending agent-native label.
        /// </summary>
        private string GetSortAscendingAgentLabel(SxColumnBase<TGridItem> column)
        {
            return "Sort " + GetColumnLabel(column) + " ascending";
        }

        /// <summary>
        /// Sort descending agent-native label.
        /// </summary>
        private string GetSortDescendingAgentLabel(SxColumnBase<TGridItem> column)
        {
            return "Sort " + GetColumnLabel(column) + " descending";
        }

        /// <summary>
        /// Clear sort agent-native label.
        /// </summary>
        private string GetClearSortAgentLabel(SxColumnBase<TGridItem> column)
        {
            return "Clear sort for " + GetColumnLabel(column);
        }

        /// <summary>
        /// Renders a header.
        /// </summary>
        private RenderFragment RenderHeader(SxColumnBase<TGridItem> column) => builder =>
        {
            // The column renders its own header into the builder it receives.
            column.HeaderContent(builder);
        };


        /// <summary>
        /// Gets a stable, sanitized localization scope key for a column icon.
        /// </summary>
        private string GetColumnIconColorKey(SxColumnBase<TGridItem> column, string iconName)
        {
            // Builds the key from the column title, filter property name, index and icon name, so
            // two icons in one column get different keys.
            return SxIconColorKey.From(column.Title, column.FilterPropertyName, column.Index, iconName);
        }

        /// <summary>
        /// Renders a cell.
        /// </summary>
        private RenderFragment RenderCell(SxColumnBase<TGridItem> column, TGridItem item) => builder =>
        {
            column.CellContent(builder, item);
        };

        /// <summary>
        /// Renders a row and its optional expanded detail as one rowgroup block.
        /// </summary>
        private RenderFragment RenderRowBlock(
            TGridItem item,
            int rowIndex,
            int? ariaRowIndexOverride = null) => builder =>
        {
            // The data row always comes first at sequence 0; the detail row is added only when a
            // template exists and this item is expanded.
            builder.AddContent(0, RenderRow(item, rowIndex, ariaRowIndexOverride));

            if (RowDetailTemplate != null && IsRowDetailExpanded(item))
            {
                builder.OpenElement(1, "div");
                // Suffixing the row key with ":detail" keeps this element's diff key apart from
                // the row's own key.
                builder.SetKey(GetRowKey(item) + ":detail");
                builder.AddAttribute(2, "class", "sx-datagrid-row sx-datagrid-detail-row");
                builder.AddAttribute(3, "role", "row");
                // "display: contents" stops the wrapper from creating a box, so its single cell
                // sits directly in the parent grid.
                builder.AddAttribute(5, "style", "display: contents");

                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "sx-datagrid-cell sx-datagrid-detail-cell");
                builder.AddAttribute(8, "role", "gridcell");
                builder.AddAttribute(9, "aria-colindex", 1);
                // Clamped to at least 1, so the span stays valid when no columns are visible.
                builder.AddAttribute(10, "aria-colspan", Math.Max(VisibleColumns.Count, 1));
                // "1 / -1" makes the detail cell span every grid column track.
                builder.AddAttribute(11, "style", "grid-column: 1 / -1");
                builder.AddContent(12, RowDetailTemplate(new DataGridRowDetailContext<TGridItem>(item, rowIndex)));
                builder.CloseElement();

                builder.CloseElement();
            }
        };

        /// <summary>
        /// Renders a data row.
        /// </summary>
        private RenderFragment RenderRow(
            TGridItem item,
            int rowIndex,
            int? ariaRowIndexOverride = null) => builder =>
        {
            var rowClass = GetRowClass(item, rowIndex);
            var rowStyle = GetRowStyle(item);
            // Without an override, row 0 gets aria-rowindex 2, row 5 gets 7, and so on; callers
            // that place a row elsewhere pass their own index.
            var ariaRowIndex = ariaRowIndexOverride ?? rowIndex + 2;
            // When virtualized, each row is its own grid stretched to the full width; otherwise
            // "display: contents" lets its cells join the parent grid. Example: non-virtualized
            // with rowStyle "color:red" gives "display: contents; color:red".
            var rowStyleAttribute = Virtualize
                ? "display: grid; width: 100%; min-width: 100%"
                : string.IsNullOrEmpty(rowStyle) ? "display: contents" : "display: contents; " + rowStyle;
            // The virtualized branch above omits the custom style, so it is appended here after
            // the layout rules.
            if (Virtualize && !string.IsNullOrEmpty(rowStyle))
            {
                rowStyleAttribute += "; " + rowStyle;
            }

            builder.OpenElement(0, "div");
            // The key is the ItemKey result, or the item itself, so Blazor keeps row identity when
            // rows are reordered or inserted.
            builder.SetKey(ItemKey?.Invoke(item) ?? (object)item);
            builder.AddAttribute(1, "class", rowClass);
            builder.AddAttribute(2, "role", "row");
            builder.AddAttribute(3, "aria-rowindex", ariaRowIndex);
            builder.AddAttribute(4, "tabindex", 0);
            // Each lambda captures this row's item and rowIndex, so the handlers receive the row
            // that raised the event.
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => HandleRowClickAsync(item, rowIndex, e)));
            builder.AddAttribute(6, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => HandleRowDoubleClickAsync(item, rowIndex, e)));
            builder.AddAttribute(7, "onfocus", EventCallback.Factory.Create(this, () => HandleRowFocusAsync(item, rowIndex)));
            builder.AddAttribute(8, "style", rowStyleAttribute);
            if (RowDetailTemplate != null)
            {
                // aria-expanded is written only when rows can expand, that is, when a detail
                // template exists.
                builder.AddAttribute(9, "aria-expanded", IsRowDetailExpanded(item) ? "true" : "false");
            }

            // The drag attributes are added only when reordering is allowed and the grid is
            // enabled. The no-op dragover callback and its preventDefault are what let the browser
            // fire the drop event on this row.
            if (AllowRowReorder && !IsDisabled)
            {
                builder.AddAttribute(30, "draggable", "true");
                builder.AddAttribute(31, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, e => HandleRowDragStartAsync(item, rowIndex, e)));
                builder.AddAttribute(32, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, _ => Task.CompletedTask));
                builder.AddEventPreventDefaultAttribute(33, "ondragover", true);
                builder.AddAttribute(34, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, e => HandleRowDropAsync(item, rowIndex, e)));
            }

            // Cells
            foreach (var column in VisibleColumns)
            {
                var cellClass = GetCellClass(column);
                // The cell style takes the row index as well as the column, so it can differ from
                // row to row.
                var cellStyle = GetCellStyle(column, rowIndex);
                var tooltip = column.CellTooltip?.Invoke(item);

                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", cellClass);
                builder.AddAttribute(12, "role", "gridcell");
                // aria-colindex is one-based, while the data attribute below holds the same
                // visible position zero-based.
                builder.AddAttribute(13, "aria-colindex", GetVisibleColumnIndex(column) + 1);
                builder.AddAttribute(14, "style", cellStyle);
                builder.AddAttribute(35, "data-sx-datagrid-column-index", GetVisibleColumnIndex(column));

                if (!string.IsNullOrEmpty(tooltip))
                {
                    builder.AddAttribute(15, "title", tooltip);
                }

                // A cell click handler is wired only when a listener exists. Stopping propagation
                // means the row's own onclick does not also fire for that click.
                if (OnCellClick.HasDelegate)
                {
                    builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => HandleCellClickAsync(item, rowIndex, column, e)));
                    builder.AddEventStopPropagationAttribute(17, "onclick", true);
                }

                // Cell Content
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "sx-datagrid-cell-content");
                // Keeps the content on a single line and clips overflow with an ellipsis.
                builder.AddAttribute(20, "style", "flex: 1; overflow: hidden; text-overflow: ellipsis; white-space: nowrap;");
                // The column writes its content straight into this builder rather than through the
                // RenderCell fragment.
                column.CellContent(builder, item);
                builder.CloseElement();

                // A resize handle is added to every cell only when column resizing and per-row
                // resize handles are both enabled.
                if (ResizableColumns && ResizeOnAllRows)
                {
                    builder.OpenElement(21, "div");
                    builder.AddAttribute(22, "class", "sx-datagrid-resize-handle");
                    builder.OpenElement(23, "div");
                    builder.AddAttribute(24, "class", "sx-datagrid-resize-line");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        };
    }
}

/*
 * Renders only a window of a large collection inside a spacer element sized to the whole
 * collection, so the browser scrolls as if every item were present. A JavaScript module, imported
 * after the first render, watches the viewport element and calls OnViewportMetricsChanged with the
 * scroll offset, visible height and column count. UpdateVisibleWindow then takes the list or grid
 * path, recomputes the mounted slice with overscan, and asks for a re-render only when that slice
 * changes. Switching view mode keeps the first visible item in place by turning it into a scroll
 * offset that is pushed back to the browser after the next render. View switches and grid column
 * changes start a cancellable quiet period that narrows overscan, holds back VisibleRangeChanged
 * and flags templates to hold back item actions.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Renders the visible slice of a large collection for the active item view.
/// List mode uses fixed-height rows and grid mode uses fixed-height rows with a
/// layout-backed computed column count.
/// </summary>
public class SxVirtualCollectionViewport<TItem> : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Fallback element id, unique per instance. It is also used as the CSS selector "#id" in every
    /// module call, and the N format gives hex digits with no hyphens.
    /// </summary>
    private readonly string _generatedStageId = $"sx-virtual-collection-{Guid.NewGuid():N}";
    /// <summary>
    /// Static in a generic class, so it is resolved once for each closed TItem type rather than
    /// once per instance.
    /// </summary>
    private static readonly string LayoutModulePath = BrinoRexJsModulePaths.ForHost("./_content/BrinoRex.Blazor/js/sx-virtual-collection.js?v=20260621-1");

    /// <summary>
    /// Handed to the module so script can call OnViewportMetricsChanged, and released last in
    /// DisposeAsync.
    /// </summary>
    private DotNetObjectReference<SxVirtualCollectionViewport<TItem>>? _selfRef;
    private IJSObjectReference? _layoutModule;
    /// <summary>
    /// View mode in which _scrollTop is currently expressed; ApplyViewMode reads it before
    /// switching so the old geometry can be used.
    /// </summary>
    private SxVirtualCollectionViewMode _lastViewMode;
    private long _lastItemsVersion = -1;
    private bool _isReady;
    /// <summary>
    /// Starts true so the first OnAfterRenderAsync after the module loads computes an initial
    /// window.
    /// </summary>
    private bool _pendingRefresh = true;
    private double _scrollTop;
    /// <summary>
    /// Assumed height until the module reports real metrics; with 72px rows this gives ceil(900 /
    /// 72) = 13 visible rows on the first pass.
    /// </summary>
    private double _clientHeight = 900;
    private int _columns = 1;
    private int _listStartIndex;
    private int _listRequestCount;
    private int _gridStartRow;
    private int _gridRequestRows;
    /// <summary>
    /// Offset that must be written to the DOM after the next render; null when nothing is waiting.
    /// </summary>
    private double? _pendingScrollTop;
    private IReadOnlyList<GridRow> VisibleGridRows { get; set; } = Array.Empty<GridRow>();
    private IReadOnlyList<TItem> VisibleListItems { get; set; } = Array.Empty<TItem>();
    /// <summary>
    /// Last range raised through VisibleRangeChanged. Setting _lastRangeItemsVersion to -1 forces
    /// the next identical range to be raised again.
    /// </summary>
    private SxVirtualCollectionViewMode _lastRangeViewMode;
    private int _lastRangeStart = -1;
    private int _lastRangeCount = -1;
    private long _lastRangeItemsVersion = -1;
    /// <summary>
    /// Bumped on every window change or clear and rendered as a data attribute, so each new window
    /// has a distinct marker in the DOM.
    /// </summary>
    private long _layoutRevision;
    /// <summary>
    /// Mounted window in item indexes for both modes; grid rows are converted to items so consumers
    /// see one unit.
    /// </summary>
    private int _visibleWindowStart;
    private int _visibleWindowCount;
    /// <summary>
    /// While true, overscan shrinks, range notifications wait, and templates receive the flag.
    /// _deferItemActionsVersion identifies the newest quiet period so stale timers do nothing.
    /// </summary>
    private bool _deferItemActions;
    private long _deferItemActionsVersion;
    private CancellationTokenSource? _deferItemActionsCts;
    /// <summary>
    /// Options last sent to the module; ShouldObserveViewport compares against them to decide
    /// whether to register again.
    /// </summary>
    private bool _hasObservedViewport;
    private double _observedListItemSizePx;
    private double _observedGridRowSizePx;
    private double _observedGridMinColumnWidthRem;
    private double _observedGridGapRem;
    private int _observedMaxColumns;
    private int _observedResizeSettleDelayMs;

    /// <summary>Items to virtualize.</summary>
    [Parameter] public IReadOnlyList<TItem> Items { get; set; } = Array.Empty<TItem>();
    /// <summary>Render identity for the Items collection without requiring reflection or hashing.</summary>
    [Parameter] public long ItemsVersion { get; set; }
    /// <summary>Active item view mode.</summary>
    [Parameter] public SxVirtualCollectionViewMode ViewMode { get; set; }
    /// <summary>Optional item key resolver. Hashes are used when no key is provided.</summary>
    [Parameter] public Func<TItem, string>? ItemKey { get; set; }
    /// <summary>Template rendered inside grid rows for each visible item.</summary>
    [Parameter] public RenderFragment<SxVirtualCollectionItemContext<TItem>>? GridItemTemplate { get; set; }
    /// <summary>Template rendered inside list rows for each visible item.</summary>
    [Parameter] public RenderFragment<SxVirtualCollectionItemContext<TItem>>? ListItemTemplate { get; set; }
    /// <summary>Optional empty content.</summary>
    [Parameter] public RenderFragment? EmptyContent { get; set; }
    /// <summary>Accessible label for the viewport.</summary>
    [Parameter] public string? AriaLabel { get; set; }
    /// <summary>Accessibility role. Defaults to <c>list</c>.</summary>
    [Parameter] public string Role { get; set; } = "list";
    /// <summary>Fixed height for one list row, including row padding/border/gap.</summary>
    [Parameter] public double ListItemSizePx { get; set; } = 72;
    /// <summary>Fixed height for one grid row, including rows of item cards and gap.</summary>
    [Parameter] public double GridRowSizePx { get; set; } = 236;
    /// <summary>Rows rendered above/below the viewport in list mode.</summary>
    [Parameter] public int ListOverscanCount { get; set; } = 18;
    /// <summary>Rows rendered above/below the viewport in grid mode.</summary>
    [Parameter] public int GridOverscanRowCount { get; set; } = 5;
    /// <summary>Rows/items rendered above/below the viewport while interactions are deferred during motion.</summary>
    [Parameter] public int DeferredListOverscanCount { get; set; } = 4;
    /// <summary>Grid rows rendered above/below the viewport while interactions are deferred during motion.</summary>
    [Parameter] public int DeferredGridOverscanRowCount { get; set; }
    /// <summary>Minimum CSS grid column width in rem units.</summary>
    [Parameter] public double GridMinColumnWidthRem { get; set; } = 12;
    /// <summary>Optional maximum number of grid columns. Zero leaves the layout auto-fill unconstrained.</summary>
    [Parameter] public int MaxColumns { get; set; }
    /// <summary>Grid gap in rem units.</summary>
    [Parameter] public double GridGapRem { get; set; } = 1;
    /// <summary>Settling delay after viewport dimensions finish changing.</summary>
    [Parameter] public int ResizeSettleDelayMs { get; set; } = 64;
    /// <summary>Quiet period before hover/actions are restored after scroll, resize, or view motion.</summary>
    [Parameter] public int DeferredActionsRevealDelayMs { get; set; } = 1200;
    /// <summary>Optional class for the grid row element.</summary>
    [Parameter] public string? GridRowClassName { get; set; }
    /// <summary>Optional class for the grid cell element.</summary>
    [Parameter] public string? GridCellClassName { get; set; }
    /// <summary>Optional class for the list row element.</summary>
    [Parameter] public string? ListRowClassName { get; set; }
    /// <summary>Raised when the externally requested mounted range changes.</summary>
    [Parameter] public EventCallback<SxVirtualCollectionVisibleRange> VisibleRangeChanged { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = null!;

    private string _stageId => string.IsNullOrWhiteSpace(Id) ? _generatedStageId : Id;
    private bool IsGridView => ViewMode == SxVirtualCollectionViewMode.Grid;
    private int ItemCount => Items.Count;
    /// <summary>
    /// Column count floored at 1, so the divisions below never divide by zero even before the
    /// module reports columns.
    /// </summary>
    private int SafeColumns => Math.Max(1, _columns);
    private double SafeListItemSizePx => Math.Max(1, ListItemSizePx);
    private double SafeGridRowSizePx => Math.Max(1, GridRowSizePx);
    /// <summary>
    /// Rows needed for all items, rounded up: 10 items in 3 columns give ceil(3.33) = 4 rows.
    /// </summary>
    private int TotalGridRows => SafeColumns > 0
        ? (int)Math.Ceiling(ItemCount / (double)SafeColumns)
        : 0;
    /// <summary>
    /// Spacer heights and window offsets: 1000 list items at 72px give a 72000px spacer, and a
    /// window starting at index 40 is moved down 2880px.
    /// </summary>
    private double ListTotalHeightPx => ItemCount * SafeListItemSizePx;
    private double GridTotalHeightPx => TotalGridRows * SafeGridRowSizePx;
    private double ListWindowTopPx => _listStartIndex * SafeListItemSizePx;
    private double GridWindowTopPx => _gridStartRow * SafeGridRowSizePx;

    private string StageClass => CombineClass(
        "sx-virtual-collection-viewport",
        IsGridView ? "sx-virtual-collection-viewport--grid" : "sx-virtual-collection-viewport--list",
        Class);

    /// <summary>
    /// Sizes are exposed as CSS custom properties formatted with the invariant culture, so decimal
    /// separators stay as dots in CSS whatever the server locale.
    /// </summary>
    private string StageStyle => CombineStyle(
        $"--sx-virtual-collection-grid-columns:{SafeColumns.ToString(CultureInfo.InvariantCulture)}",
        $"--sx-virtual-collection-list-item-size:{Math.Round(SafeListItemSizePx).ToString(CultureInfo.InvariantCulture)}px",
        $"--sx-virtual-collection-grid-row-size:{Math.Round(SafeGridRowSizePx).ToString(CultureInfo.InvariantCulture)}px",
        $"--sx-virtual-collection-grid-gap:{Math.Max(0, GridGapRem).ToString(CultureInfo.InvariantCulture)}rem",
        Style);

    private string GridRowClass => CombineClasses("sx-virtual-collection-grid-row", GridRowClassName);
    private string GridCellClass => CombineClasses("sx-virtual-collection-grid-cell", GridCellClassName);
    private string ListRowClass => CombineClasses("sx-virtual-collection-list-row", ListRowClassName);

    /// <summary>
    /// The stage div holds either empty content or a content div sized to the full height. Inside
    /// that, a window div is translated down to the first mounted row. Sequence numbers are fixed
    /// constants per branch so the renderer can diff the list and grid branches separately.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", _stageId);
        __builder.AddAttribute(2, "class", StageClass);
        __builder.AddAttribute(3, "style", StageStyle);
        __builder.AddAttribute(4, "title", Title);
        __builder.AddAttribute(5, "role", Role);
        __builder.AddAttribute(6, "tabindex", TabIndex);
        __builder.AddAttribute(7, "aria-label", AriaLabel);
        __builder.AddAttribute(8, "data-sx-virtual-collection-viewport", "true");
        __builder.AddAttribute(9, "data-sx-virtual-collection-view", IsGridView ? "grid" : "list");
        // These data attributes mirror the window state after every update, so the DOM carries the
        // current revision, columns and item range.
        __builder.AddAttribute(10, "data-sx-virtual-collection-layout-revision", _layoutRevision);
        __builder.AddAttribute(11, "data-sx-virtual-collection-columns", Math.Max(1, _columns));
        __builder.AddAttribute(12, "data-sx-virtual-collection-window-start", _visibleWindowStart);
        __builder.AddAttribute(13, "data-sx-virtual-collection-window-count", _visibleWindowCount);
        __builder.AddMultipleAttributes(14, AdditionalAttributes);
        __builder.AddAttribute(15, "brinorex-blazor");
        // With no items only EmptyContent is rendered and no spacer is produced.
        if (ItemCount <= 0)
        {
            __builder.AddContent(16, EmptyContent);
        }
        else if (IsGridView)
        {
            __builder.OpenElement(17, "div");
            __builder.AddAttribute(18, "class", "sx-virtual-collection-content");
            __builder.AddAttribute(19, "style", VirtualContentStyle(GridTotalHeightPx));
            __builder.AddAttribute(20, "brinorex-blazor");
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "class", "sx-virtual-collection-window");
            __builder.AddAttribute(23, "style", VirtualWindowStyle(GridWindowTopPx));
            __builder.AddAttribute(24, "brinorex-blazor");
            foreach (GridRow row in VisibleGridRows)
            {
                __builder.OpenElement(25, "div");
                __builder.AddAttribute(26, "class", GridRowClass);
                __builder.AddAttribute(27, "brinorex-blazor");
                // Grid rows are keyed by their first item index; when the column count changes the
                // start indexes shift, so rows are rebuilt rather than reused.
                __builder.SetKey(row.StartIndex);
                for (int itemOffset = 0; itemOffset < row.Items.Count; itemOffset++)
                {
                    TItem item = row.Items[itemOffset];
                    int index = row.StartIndex + itemOffset;
                    string key = GetItemKey(item, index);
                    __builder.OpenElement(28, "div");
                    __builder.AddAttribute(29, "class", GridCellClass);
                    __builder.AddAttribute(30, "brinorex-blazor");
                    // Cells and list rows are keyed by the item key so component state follows an
                    // item as the window slides.
                    __builder.SetKey(key);
                    // Template context carries the item, its absolute index in Items, the deferral
                    // flag and the key; a null template leaves the cell empty.
                    __builder.AddContent(31, GridItemTemplate?.Invoke(new SxVirtualCollectionItemContext<TItem>(item, index, _deferItemActions, key)));
                    __builder.CloseElement();
                }

                __builder.CloseElement();
            }

            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "class", "sx-virtual-collection-content");
            __builder.AddAttribute(34, "style", VirtualContentStyle(ListTotalHeightPx));
            __builder.AddAttribute(35, "brinorex-blazor");
            __builder.OpenElement(36, "div");
            __builder.AddAttribute(37, "class", "sx-virtual-collection-window");
            __builder.AddAttribute(38, "style", VirtualWindowStyle(ListWindowTopPx));
            __builder.AddAttribute(39, "brinorex-blazor");
            for (int itemOffset = 0; itemOffset < VisibleListItems.Count; itemOffset++)
            {
                TItem item = VisibleListItems[itemOffset];
                // Absolute index is the window start plus the offset within the mounted slice.
                int index = _listStartIndex + itemOffset;
                string key = GetItemKey(item, index);
                __builder.OpenElement(40, "div");
                __builder.AddAttribute(41, "class", ListRowClass);
                __builder.AddAttribute(42, "brinorex-blazor");
                __builder.SetKey(key);
                __builder.AddContent(43, ListItemTemplate?.Invoke(new SxVirtualCollectionItemContext<TItem>(item, index, _deferItemActions, key)));
                __builder.CloseElement();
            }

            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    /// <summary>
    /// Takes the starting values so the first OnParametersSet does not treat them as changes.
    /// </summary>
    protected override void OnInitialized()
    {
        _lastViewMode = ViewMode;
        _lastItemsVersion = ItemsVersion;
    }

    /// <summary>
    /// A new ItemsVersion does not rebuild the window here. It marks a refresh that
    /// OnAfterRenderAsync performs, and it clears range deduplication so the same start and count
    /// are raised again for the new data.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (ItemsVersion != _lastItemsVersion)
        {
            _lastItemsVersion = ItemsVersion;
            _pendingRefresh = true;
            _lastRangeItemsVersion = -1;
        }

        if (_lastViewMode != ViewMode)
        {
            ApplyViewMode(ViewMode);
        }
    }

    /// <summary>
    /// Finds the first visible item using the outgoing mode's geometry, then maps it to an offset
    /// in the new mode. Example: grid with 4 columns, 236px rows, scrollTop 500 gives row 2, which
    /// is item 8; in list mode with 72px rows that becomes 576px.
    /// </summary>
    private void ApplyViewMode(SxVirtualCollectionViewMode viewMode)
    {
        int firstItemIndex = CalculateFirstVisibleItemIndex(_lastViewMode == SxVirtualCollectionViewMode.Grid);
        _lastViewMode = viewMode;
        StartDeferredItemActions();
        double scrollTop = CalculateScrollTopForItem(viewMode == SxVirtualCollectionViewMode.Grid, firstItemIndex);
        // The DOM still holds the old offset, so the new one is pushed after render; _scrollTop is
        // set now so the window below is computed for the new position.
        _pendingScrollTop = scrollTop;
        _scrollTop = scrollTop;

        // Before the module is ready, the rebuild waits for OnAfterRenderAsync.
        if (_isReady)
        {
            _pendingRefresh = false;
            UpdateVisibleWindow(force: true);
        }
        else
        {
            _pendingRefresh = true;
        }

        _lastRangeItemsVersion = -1;
    }

    /// <summary>
    /// Order matters: the module loads once, observation is registered or refreshed, any pending
    /// offset is written to the DOM, and only then is a refresh done. The StateHasChanged this can
    /// trigger leads to another after-render pass, which stops because _pendingRefresh is already
    /// false.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _selfRef = DotNetObjectReference.Create(this);
            // Dynamic ES module import through JS interop; the returned reference is kept for
            // every later call and disposed with the component.
            _layoutModule = await JS.InvokeAsync<IJSObjectReference>("import", LayoutModulePath);
            _isReady = true;
        }

        if (_isReady && ShouldObserveViewport())
        {
            await ObserveViewportAsync();
        }

        if (_pendingScrollTop is { } scrollTop && _layoutModule is not null)
        {
            _pendingScrollTop = null;
            await _layoutModule.InvokeVoidAsync(
                "setSxVirtualCollectionScrollTop",
                $"#{_stageId}",
                scrollTop);
            _scrollTop = scrollTop;
        }

        if (_pendingRefresh && _isReady)
        {
            _pendingRefresh = false;
            if (UpdateVisibleWindow(force: true))
            {
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// True on the first pass or when any option sent to the module differs from the snapshot,
    /// using exact double equality, so only real option changes cause registration again.
    /// </summary>
    private bool ShouldObserveViewport()
    {
        return !_hasObservedViewport ||
               _observedListItemSizePx != SafeListItemSizePx ||
               _observedGridRowSizePx != SafeGridRowSizePx ||
               _observedGridMinColumnWidthRem != GridMinColumnWidthRem ||
               _observedGridGapRem != GridGapRem ||
               _observedMaxColumns != MaxColumns ||
               _observedResizeSettleDelayMs != ResizeSettleDelayMs;
    }

    /// <summary>
    /// Returns without doing anything until both the module and the callback reference exist. The
    /// snapshot is recorded only after the interop call completes, so a call that throws is retried
    /// on the next render.
    /// </summary>
    private async Task ObserveViewportAsync()
    {
        if (_layoutModule is null || _selfRef is null)
        {
            return;
        }

        await _layoutModule.InvokeVoidAsync(
            "observeSxVirtualCollectionViewport",
            $"#{_stageId}",
            _selfRef,
            nameof(OnViewportMetricsChanged),
            new
            {
                gridMinColumnWidthRem = GridMinColumnWidthRem,
                gridGapRem = GridGapRem,
                maxColumns = MaxColumns,
                listItemSizePx = SafeListItemSizePx,
                gridRowSizePx = SafeGridRowSizePx,
                resizeSettleDelayMs = ResizeSettleDelayMs
            });
        _hasObservedViewport = true;
        _observedListItemSizePx = SafeListItemSizePx;
        _observedGridRowSizePx = SafeGridRowSizePx;
        _observedGridMinColumnWidthRem = GridMinColumnWidthRem;
        _observedGridGapRem = GridGapRem;
        _observedMaxColumns = MaxColumns;
        _observedResizeSettleDelayMs = ResizeSettleDelayMs;
    }

    /// <summary>
    /// Called from script with current metrics. The offset is clamped at zero and the height at one
    /// list row, so the visible-count math always covers at least one row.
    /// </summary>
    [JSInvokable]
    public async Task OnViewportMetricsChanged(double scrollTop, double clientHeight, int columns, bool force)
    {
        _scrollTop = Math.Max(0, scrollTop);
        _clientHeight = Math.Max(SafeListItemSizePx, clientHeight);
        int nextColumns = Math.Max(1, columns);
        bool columnsChanged = nextColumns != _columns;
        if (columnsChanged)
        {
            _columns = nextColumns;
            if (IsGridView)
            {
                // A new column count moves items across row boundaries in grid mode, so a quiet
                // period starts.
                StartDeferredItemActions();
            }
        }

        // A rebuild is forced only when the grid's column count changed, because the row range can
        // stay the same while each row's contents differ.
        force = IsGridView && columnsChanged;
        if (UpdateVisibleWindow(force))
        {
            // Marshals the re-render onto the renderer's dispatcher, since this method is entered
            // from a JS interop call.
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Returns true when the mounted slice changed and a re-render is needed; an empty collection
    /// clears whatever is mounted.
    /// </summary>
    private bool UpdateVisibleWindow(bool force)
    {
        if (ItemCount <= 0)
        {
            return ClearVisibleWindow();
        }

        return IsGridView ? UpdateGridWindow(force) : UpdateListWindow(force);
    }

    /// <summary>
    /// Example with 72px rows: scrollTop 3600 gives index 50 and a 900px height gives 13 visible
    /// rows. If the mounted range already spans 50 to 63, nothing changes. Otherwise overscan 18
    /// gives start 32 and count min(remaining, 13 + 36 + 2 = 51).
    /// </summary>
    private bool UpdateListWindow(bool force)
    {
        // Clamped to the last item so an offset past the end still maps to a real index.
        int firstVisibleIndex = Math.Min(ItemCount - 1, Math.Max(0, (int)Math.Floor(_scrollTop / SafeListItemSizePx)));
        int visibleCount = Math.Max(1, (int)Math.Ceiling(Math.Max(SafeListItemSizePx, _clientHeight) / SafeListItemSizePx));

        if (!force && ListRangeCoversViewport(firstVisibleIndex, visibleCount))
        {
            return false;
        }

        int overscan = Math.Max(0, _deferItemActions ? DeferredListOverscanCount : ListOverscanCount);
        int startIndex = Math.Max(0, firstVisibleIndex - overscan);
        int count = Math.Min(ItemCount - startIndex, visibleCount + (overscan * 2) + 2);

        // Second check: even when the viewport has left the range, the recomputed range can match
        // the current one.
        if (!force && _listStartIndex == startIndex && _listRequestCount == count)
        {
            return false;
        }

        // Items are copied into a new array so rendering uses a stable snapshot of the slice.
        var items = new TItem[count];
        for (int i = 0; i < count; i++)
        {
            items[i] = Items[startIndex + i];
        }

        _listStartIndex = startIndex;
        _listRequestCount = count;
        _visibleWindowStart = startIndex;
        _visibleWindowCount = count;
        _layoutRevision++;
        VisibleListItems = items;
        // During a quiet period the range is not raised; RevealDeferredItemActionsAsync rebuilds
        // with full overscan and raises it then.
        if (!_deferItemActions)
        {
            QueueVisibleRange(startIndex, count);
        }
        return true;
    }

    /// <summary>
    /// Example: 1000 items in 4 columns give 250 rows. scrollTop 1000 with 236px rows gives row 4,
    /// and 900px shows ceil(900 / 236) = 4 rows. Overscan 5 clamps the start to 0 and requests
    /// min(250, 4 + 10 + 2) = 16 rows. During deferral the two extra rows are dropped.
    /// </summary>
    private bool UpdateGridWindow(bool force)
    {
        int totalRows = TotalGridRows;
        if (totalRows <= 0)
        {
            return ClearVisibleWindow();
        }

        int firstVisibleRow = Math.Min(totalRows - 1, Math.Max(0, (int)Math.Floor(_scrollTop / SafeGridRowSizePx)));
        int visibleRows = Math.Max(1, (int)Math.Ceiling(Math.Max(SafeGridRowSizePx, _clientHeight) / SafeGridRowSizePx));

        if (!force && GridRangeCoversViewport(firstVisibleRow, visibleRows))
        {
            return false;
        }

        int overscan = Math.Max(0, _deferItemActions ? DeferredGridOverscanRowCount : GridOverscanRowCount);
        int startRow = Math.Max(0, firstVisibleRow - overscan);
        int extraDeferredRows = _deferItemActions ? 0 : 2;
        int rowCount = Math.Min(totalRows - startRow, visibleRows + (overscan * 2) + extraDeferredRows);

        if (!force && _gridStartRow == startRow && _gridRequestRows == rowCount)
        {
            return false;
        }

        int columns = SafeColumns;
        var rows = new List<GridRow>(rowCount);
        for (int rowOffset = 0; rowOffset < rowCount; rowOffset++)
        {
            // First item index of this row; the loop stops once it passes the end.
            int rowStart = (startRow + rowOffset) * columns;
            if (rowStart >= ItemCount)
            {
                break;
            }

            // The last row can be partial: 10 items in 4 columns leave 2 items in row 2.
            int itemCount = Math.Min(columns, ItemCount - rowStart);
            var rowItems = new TItem[itemCount];
            for (int i = 0; i < itemCount; i++)
            {
                rowItems[i] = Items[rowStart + i];
            }

            rows.Add(new GridRow(rowStart, rowItems));
        }

        _gridStartRow = startRow;
        _gridRequestRows = rowCount;
        _visibleWindowStart = startRow * columns;
        // Clamped to the items that remain: start row 248 with 16 rows asks for 64 items, but only
        // 8 remain.
        _visibleWindowCount = Math.Min(rowCount * columns, ItemCount - (startRow * columns));
        _layoutRevision++;
        VisibleGridRows = rows;
        if (!_deferItemActions)
        {
            QueueVisibleRange(_visibleWindowStart, _visibleWindowCount);
        }
        return true;
    }

    /// <summary>
    /// True when every visible row already sits inside the mounted range, so scrolling within the
    /// overscan causes no rebuild. The visible end is clipped to ItemCount so the final rows do not
    /// force a rebuild.
    /// </summary>
    private bool ListRangeCoversViewport(int firstVisibleIndex, int visibleCount)
    {
        if (_listRequestCount <= 0 || VisibleListItems.Count == 0)
        {
            return false;
        }

        int visibleEnd = Math.Min(ItemCount, firstVisibleIndex + visibleCount);
        int requestEnd = _listStartIndex + _listRequestCount;
        return firstVisibleIndex >= _listStartIndex && visibleEnd <= requestEnd;
    }

    /// <summary>
    /// Same containment test as the list version, measured in rows and clipped to TotalGridRows.
    /// </summary>
    private bool GridRangeCoversViewport(int firstVisibleRow, int visibleRows)
    {
        if (_gridRequestRows <= 0 || VisibleGridRows.Count == 0)
        {
            return false;
        }

        int visibleEnd = Math.Min(TotalGridRows, firstVisibleRow + visibleRows);
        int requestEnd = _gridStartRow + _gridRequestRows;
        return firstVisibleRow >= _gridStartRow && visibleEnd <= requestEnd;
    }

    /// <summary>
    /// Does nothing without a listener or for an empty range, and skips a range identical to the
    /// last one raised for the same data version and mode. The callback task is discarded, so the
    /// caller does not wait for listeners.
    /// </summary>
    private void QueueVisibleRange(int startIndex, int count)
    {
        if (count <= 0 || !VisibleRangeChanged.HasDelegate)
        {
            return;
        }

        if (_lastRangeItemsVersion == ItemsVersion &&
            _lastRangeStart == startIndex &&
            _lastRangeCount == count &&
            _lastRangeViewMode == ViewMode)
        {
            return;
        }

        _lastRangeItemsVersion = ItemsVersion;
        _lastRangeStart = startIndex;
        _lastRangeCount = count;
        _lastRangeViewMode = ViewMode;
        _ = VisibleRangeChanged.InvokeAsync(new SxVirtualCollectionVisibleRange(startIndex, count, ItemCount, SafeColumns, ViewMode));
    }

    /// <summary>
    /// Cancels any running timer and starts a new one with a higher version, so each call restarts
    /// the quiet period and older timers become no-ops.
    /// </summary>
    private void StartDeferredItemActions()
    {
        _deferItemActionsCts?.Cancel();
        _deferItemActionsCts?.Dispose();

        var cts = new CancellationTokenSource();
        _deferItemActionsCts = cts;
        _deferItemActions = true;
        long version = ++_deferItemActionsVersion;
        _ = RevealDeferredItemActionsAsync(version, cts.Token);
    }

    /// <summary>
    /// Waits out the delay, ending quietly on cancellation. Then, on the dispatcher, it acts only
    /// if this is still the newest quiet period. It clears the flag and forces a rebuild with full
    /// overscan, which raises the range; if the rebuild reports no change, the current window is
    /// raised instead.
    /// </summary>
    private async Task RevealDeferredItemActionsAsync(long version, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(Math.Max(0, DeferredActionsRevealDelayMs), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        await InvokeAsync(() =>
        {
            if (_deferItemActionsVersion != version || !_deferItemActions)
            {
                return;
            }

            _deferItemActions = false;
            if (!UpdateVisibleWindow(force: true))
            {
                QueueCurrentVisibleRange();
            }
            StateHasChanged();
        });
    }

    /// <summary>
    /// Raises the already mounted window without rebuilding; nothing happens when the window is
    /// empty.
    /// </summary>
    private void QueueCurrentVisibleRange()
    {
        if (_visibleWindowCount <= 0)
        {
            return;
        }

        QueueVisibleRange(_visibleWindowStart, _visibleWindowCount);
    }

    /// <summary>
    /// Returns false when nothing is mounted, so repeated updates on an empty collection do not
    /// trigger re-renders.
    /// </summary>
    private bool ClearVisibleWindow()
    {
        if (VisibleListItems.Count == 0 && VisibleGridRows.Count == 0)
        {
            return false;
        }

        VisibleListItems = Array.Empty<TItem>();
        VisibleGridRows = Array.Empty<GridRow>();
        _listStartIndex = 0;
        _listRequestCount = 0;
        _gridStartRow = 0;
        _gridRequestRows = 0;
        _visibleWindowStart = 0;
        _visibleWindowCount = 0;
        _layoutRevision++;
        return true;
    }

    /// <summary>
    /// Grid mode returns the first item of the top visible row; both modes clamp to a valid index,
    /// and an empty collection gives 0.
    /// </summary>
    private int CalculateFirstVisibleItemIndex(bool gridView)
    {
        if (ItemCount <= 0)
        {
            return 0;
        }

        if (gridView)
        {
            int row = Math.Max(0, (int)Math.Floor(_scrollTop / SafeGridRowSizePx));
            return Math.Clamp(row * SafeColumns, 0, ItemCount - 1);
        }

        return Math.Clamp((int)Math.Floor(_scrollTop / SafeListItemSizePx), 0, ItemCount - 1);
    }

    /// <summary>
    /// Grid offsets snap to the start of the row holding the item: index 9 with 4 columns is row 2,
    /// which is 472px with 236px rows.
    /// </summary>
    private double CalculateScrollTopForItem(bool gridView, int itemIndex)
    {
        int safeIndex = Math.Max(0, itemIndex);
        if (!gridView)
        {
            return safeIndex * SafeListItemSizePx;
        }

        int row = (int)Math.Floor(safeIndex / (double)SafeColumns);
        return row * SafeGridRowSizePx;
    }

    /// <summary>
    /// Uses ItemKey when it gives a non-blank value. Otherwise the item's hash code is used, and a
    /// null item falls back to its index.
    /// </summary>
    private string GetItemKey(TItem item, int index)
    {
        string? key = ItemKey?.Invoke(item);
        if (!string.IsNullOrWhiteSpace(key))
        {
            return key;
        }

        return item?.GetHashCode().ToString(CultureInfo.InvariantCulture) ?? index.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rounds up so the spacer is never shorter than the content: 1234.2 becomes 1235px.
    /// </summary>
    private static string VirtualContentStyle(double height)
    {
        return $"height:{Math.Max(0, Math.Ceiling(height)).ToString("0", CultureInfo.InvariantCulture)}px;";
    }

    /// <summary>
    /// Whole-pixel translate, clamped at zero.
    /// </summary>
    private static string VirtualWindowStyle(double top)
    {
        return $"transform:translateY({Math.Max(0, Math.Round(top)).ToString("0", CultureInfo.InvariantCulture)}px);";
    }

    /// <summary>
    /// One grid row: the index of its first item and a snapshot of that row's items.
    /// </summary>
    private sealed record GridRow(int StartIndex, IReadOnlyList<TItem> Items)
    {
    }

    /// <summary>
    /// Blank or null class names are dropped so no stray spaces appear in the class attribute.
    /// </summary>
    private static string CombineClasses(params string?[] classes)
    {
        return string.Join(" ", classes.Where(cls => !string.IsNullOrWhiteSpace(cls)));
    }

    /// <summary>
    /// Cancels the reveal timer first so no re-render is queued after disposal. Any error while
    /// unregistering is ignored; disposing the module ignores only a lost JS connection. The
    /// callback reference is released after unregistering.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _deferItemActionsCts?.Cancel();
        _deferItemActionsCts?.Dispose();
        _deferItemActionsCts = null;

        if (_layoutModule is not null)
        {
            try
            {
                await _layoutModule.InvokeVoidAsync("unobserveSxVirtualCollectionViewport", $"#{_stageId}");
            }
            catch
            {
            }

            try
            {
                await _layoutModule.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
        }

        _selfRef?.Dispose();
    }
}

/*
 * Lays out a list of items as a CSS grid, either as plain cells or, when Virtualize is on, as rows
 * fed to a Virtualize component that groups the items by the current column count. A JavaScript
 * watcher on the root element measures the available width and calls back into UpdateColumnsAsync,
 * which clamps the count, stores it in the root style and asks the virtualizer to rebuild its
 * rows. OnParametersSet decides what has changed, and OnAfterRenderAsync then starts, refreshes or
 * stops the watcher and runs any pending virtualizer refresh. DisposeAsync stops the watcher
 * before releasing the module and the .NET reference that JavaScript calls into.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using System.Globalization;

namespace BrinoRex.Blazor.Components;

public class SxResponsiveGrid<TItem> : SxComponentBase, IAsyncDisposable
{
    private const int DefaultColumns = 1;

    private IReadOnlyList<TItem> _items = Array.Empty<TItem>();
    /// <summary>
    /// Private copy of the last contents seen, so that changes made in place to a list passed as
    /// Items are still detected, because _items may be that same list object.
    /// </summary>
    private TItem[] _itemsSnapshot = Array.Empty<TItem>();
    private ElementReference _rootElement;
    private Virtualize<ResponsiveGridRow<TItem>>? _virtualize;
    private IJSObjectReference? _module;
    private IJSObjectReference? _resizeWatcher;
    private DotNetObjectReference<SxResponsiveGrid<TItem>>? _selfRef;
    private int _columns = DefaultColumns;
    private bool _resizeWatcherRefreshRequested = true;
    private bool _virtualizeRefreshRequested;
    private string? _measurementSignature;
    /// <summary>
    /// Used as the key of the Virtualize component, so raising it makes Blazor drop the old
    /// instance and build a new one.
    /// </summary>
    private int _virtualizeInstanceKey;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Parameter] public IEnumerable<TItem> Items { get; set; } = Array.Empty<TItem>();
    [Parameter, EditorRequired] public RenderFragment<TItem> ItemTemplate { get; set; } = default!;
    [Parameter] public RenderFragment? EmptyContent { get; set; }
    [Parameter] public RenderFragment? Placeholder { get; set; }
    [Parameter] public bool Virtualize { get; set; } = false;
    [Parameter] public string MinItemWidth { get; set; } = "var(--sx-responsive-grid-min-item-width-default)";
    [Parameter] public string? RowClass { get; set; }
    [Parameter] public string? CellClass { get; set; }
    [Parameter] public string Gap { get; set; } = "var(--sx-responsive-grid-gap-default)";
    [Parameter] public string ItemHeight { get; set; } = "var(--sx-responsive-grid-item-height-default)";
    /// <summary>
    /// Passed to Virtualize as ItemSize, so it is the estimated size of one whole row, not of one
    /// cell.
    /// </summary>
    [Parameter] public float VirtualItemSize { get; set; } = (float)232.0;
    [Parameter] public int OverscanCount { get; set; } = 3;
    [Parameter] public int MaxColumns { get; set; } = 12;
    [Parameter] public int ResizeSettleDelayMs { get; set; } = 80;
    [Parameter] public EventCallback<SxResponsiveGridVisibleRange> VisibleRangeChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetRootClass());
        builder.AddAttribute(3, "style", GetRootStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");
        builder.AddElementReferenceCapture(7, value => _rootElement = value);

        // Both virtualized branches build the same markup but from different sequence bases (9 and
        // 27). The ranges 9–26, 27–44 and 45–48 never overlap, so gaining or losing a
        // VisibleRangeChanged handler makes the diff replace the Virtualize component instead of
        // patching it.
        if (_items.Count == 0)
        {
            builder.AddContent(8, EmptyContent);
        }
        else if (Virtualize && VisibleRangeChanged.HasDelegate)
        {
            BuildVirtualizedRows(builder, 9);
        }
        else if (Virtualize)
        {
            BuildVirtualizedRows(builder, 27);
        }
        else
        {
            for (var index = 0; index < _items.Count; index++)
            {
                var item = _items[index];
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", GetCellClass());
                builder.AddAttribute(47, "brinorex-blazor");
                // Cells are keyed by position, not by item, so a reorder reuses the cell elements
                // in place.
                builder.SetKey(index);
                builder.AddContent(48, ItemTemplate(item));
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private void BuildVirtualizedRows(RenderTreeBuilder builder, int sequence)
    {
        RenderFragment<ResponsiveGridRow<TItem>> itemContent = row => rowBuilder =>
        {
            rowBuilder.OpenElement(sequence + 5, "div");
            rowBuilder.AddAttribute(sequence + 6, "class", GetRowClass());
            rowBuilder.AddAttribute(sequence + 7, "brinorex-blazor");
            // Rows are keyed by row number, and each cell by its index in the whole list
            // (StartIndex + cellIndex), so keys stay unique across rows.
            rowBuilder.SetKey(row.Index);
            for (var cellIndex = 0; cellIndex < row.Items.Count; cellIndex++)
            {
                var item = row.Items[cellIndex];
                rowBuilder.OpenElement(sequence + 8, "div");
                rowBuilder.AddAttribute(sequence + 9, "class", GetCellClass());
                rowBuilder.AddAttribute(sequence + 10, "brinorex-blazor");
                rowBuilder.SetKey(row.StartIndex + cellIndex);
                rowBuilder.AddContent(sequence + 11, ItemTemplate(item));
                rowBuilder.CloseElement();
            }

            rowBuilder.CloseElement();
        };

        RenderFragment<PlaceholderContext> placeholderContent = _ => placeholderBuilder =>
        {
            // A supplied Placeholder replaces the default empty placeholder row completely.
            if (Placeholder is not null)
            {
                placeholderBuilder.AddContent(sequence + 13, Placeholder);
                return;
            }

            placeholderBuilder.OpenElement(sequence + 14, "div");
            placeholderBuilder.AddAttribute(sequence + 15, "class", GetRowClass("sx-responsive-grid-row--placeholder"));
            placeholderBuilder.AddAttribute(sequence + 16, "brinorex-blazor");
            placeholderBuilder.CloseElement();
        };

        builder.OpenComponent<Virtualize<ResponsiveGridRow<TItem>>>(sequence);
        builder.AddComponentParameter(sequence + 1, "ItemsProvider", new ItemsProviderDelegate<ResponsiveGridRow<TItem>>(ProvideRowsAsync));
        builder.AddComponentParameter(sequence + 2, "ItemSize", VirtualItemSize);
        builder.AddComponentParameter(sequence + 3, "OverscanCount", OverscanCount);
        builder.AddAttribute(sequence + 4, "ItemContent", itemContent);
        builder.AddAttribute(sequence + 12, "Placeholder", placeholderContent);
        // The key must be set on the component frame; a new _virtualizeInstanceKey forces a fresh
        // Virtualize instance after the items change.
        builder.SetKey(_virtualizeInstanceKey);
        builder.AddComponentReferenceCapture(sequence + 17, value => _virtualize = (Virtualize<ResponsiveGridRow<TItem>>)value);
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // ToArray makes a new array on every parameter pass, so the items are compared with a copy
        // of the last shown contents; only a change in contents recreates the virtualizer.
        _items = Items as IReadOnlyList<TItem> ?? Items.ToArray();
        if (!_itemsSnapshot.SequenceEqual(_items))
        {
            _itemsSnapshot = _items.ToArray();
            _virtualizeInstanceKey++;
            RequestVirtualizeRefresh();
        }

        // Only the parameters listed here feed the signature, so a change to any of them makes the
        // next after-render call "refresh" on the existing watcher instead of creating a new one.
        var measurementSignature = string.Join(
            "|",
            MinItemWidth,
            Gap,
            MaxColumns.ToString(CultureInfo.InvariantCulture),
            ResizeSettleDelayMs.ToString(CultureInfo.InvariantCulture));

        if (!string.Equals(_measurementSignature, measurementSignature, StringComparison.Ordinal))
        {
            _measurementSignature = measurementSignature;
            _resizeWatcherRefreshRequested = true;
        }

        // Clamped again on every parameter pass because MaxColumns may have shrunk below the
        // current column count.
        _columns = ClampColumns(_columns);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (Virtualize)
        {
            await EnsureResizeWatcherAsync();
            await RefreshVirtualizeIfRequestedAsync();
            return;
        }

        // With virtualization off, no JavaScript measurement is kept running; _columns keeps its
        // last value in the root style.
        if (_resizeWatcher is not null)
        {
            await StopResizeWatcherAsync();
        }
    }

    [JSInvokable]
    public async Task UpdateColumnsAsync(int columns)
    {
        var nextColumns = ClampColumns(columns);
        // Repeated reports of the same clamped count do nothing, which avoids extra virtualizer
        // refreshes and renders while resizing.
        if (nextColumns == _columns)
        {
            return;
        }

        _columns = nextColumns;

        // With a live virtualizer the rows are regrouped right away and any pending request is
        // cleared, since this refresh covers it. Otherwise a refresh is only queued for the next
        // after-render, and RequestVirtualizeRefresh ignores that request when Virtualize is off.
        if (Virtualize && _virtualize is not null)
        {
            _virtualizeRefreshRequested = false;
            await _virtualize.RefreshDataAsync();
        }
        else
        {
            RequestVirtualizeRefresh();
        }

        // Renders again so that the root style carries the new --sx-responsive-grid-columns value.
        StateHasChanged();
    }

    private void RequestVirtualizeRefresh()
    {
        if (!Virtualize)
        {
            return;
        }

        _virtualizeRefreshRequested = true;
    }

    private async Task RefreshVirtualizeIfRequestedAsync()
    {
        if (!_virtualizeRefreshRequested || _virtualize is null)
        {
            return;
        }

        // The flag is cleared before awaiting, so the render caused by StateHasChanged returns
        // here with nothing pending and does not refresh a second time.
        _virtualizeRefreshRequested = false;

        await _virtualize.RefreshDataAsync();
        StateHasChanged();
    }

    private async ValueTask<ItemsProviderResult<ResponsiveGridRow<TItem>>> ProvideRowsAsync(ItemsProviderRequest request)
    {
        // For example, with 10 items and 3 columns totalRows is (10+3-1)/3 = 4. A request for 5
        // rows from row 3 gives count = min(5, 4-3) = 1, and that row starts at item 9 and holds
        // min(3, 10-9) = 1 item. A start index past the end is clamped to totalRows, which gives
        // count 0.
        var columns = Math.Max(1, _columns);
        var totalRows = (_items.Count + columns - 1) / columns;
        var startIndex = Math.Clamp(request.StartIndex, 0, totalRows);
        var count = request.Count <= 0 ? 0 : Math.Min(request.Count, totalRows - startIndex);

        var rows = new ResponsiveGridRow<TItem>[count];
        for (var i = 0; i < count; i++)
        {
            var rowIndex = startIndex + i;
            var itemStartIndex = rowIndex * columns;
            var itemCount = Math.Min(columns, _items.Count - itemStartIndex);
            var itemsForRow = new TItem[itemCount];
            for (var itemIndex = 0; itemIndex < itemCount; itemIndex++)
            {
                itemsForRow[itemIndex] = _items[itemStartIndex + itemIndex];
            }

            rows[i] = new ResponsiveGridRow<TItem>(rowIndex, itemStartIndex, itemsForRow);
        }

        // The range passes the first item index of the returned rows and then the number of items
        // those rows cover, capped by the items that remain, along with the total item count and
        // the column count used.
        if (VisibleRangeChanged.HasDelegate)
        {
            var firstVisibleItemIndex = Math.Clamp(startIndex * columns, 0, _items.Count);
            var firstVisibleRowIndex = Math.Min(count * columns, _items.Count - firstVisibleItemIndex);
            await VisibleRangeChanged.InvokeAsync(new SxResponsiveGridVisibleRange(
                firstVisibleItemIndex,
                firstVisibleRowIndex,
                _items.Count,
                columns));
        }

        // totalRows is the full row count, not the returned count, so Virtualize can size its
        // scroll area.
        return new ItemsProviderResult<ResponsiveGridRow<TItem>>(rows, totalRows);
    }

    private async Task EnsureResizeWatcherAsync()
    {
        // An existing watcher is only told to "refresh" when OnParametersSet has flagged a change
        // in the measurement parameters.
        if (_resizeWatcher is not null)
        {
            if (_resizeWatcherRefreshRequested)
            {
                _resizeWatcherRefreshRequested = false;
                try
                {
                    await _resizeWatcher.InvokeVoidAsync("refresh");
                }
                catch
                {
                    // Best-effort only if the watcher disappears during a navigation.
                }
            }

            return;
        }

        try
        {
            // The module and the .NET reference are created only once and reused. If anything here
            // throws, _resizeWatcher can stay null, so the next after-render tries again.
            _module ??= await JS.InvokeAsync<IJSObjectReference>(
                "import",
                "./_content/BrinoRex.Blazor/js/sx-responsive-grid.js");

            _selfRef ??= DotNetObjectReference.Create(this);
            _resizeWatcher = await _module.InvokeAsync<IJSObjectReference>(
                "watchResponsiveGrid",
                _rootElement,
                _selfRef,
                nameof(UpdateColumnsAsync),
                Math.Clamp(ResizeSettleDelayMs, 0, 500));

            // The request flag is cleared because the refresh call that follows already makes the
            // first measurement.
            _resizeWatcherRefreshRequested = false;
            await _resizeWatcher.InvokeVoidAsync("refresh");
        }
        catch
        {
            // Keep the grid usable even if JS is unavailable during prerender or disposal.
        }
    }

    private async Task StopResizeWatcherAsync()
    {
        if (_resizeWatcher is null)
        {
            return;
        }

        try
        {
            await _resizeWatcher.InvokeVoidAsync("stop");
        }
        catch
        {
            // Best-effort only if JS was already torn down.
        }

        try
        {
            await _resizeWatcher.DisposeAsync();
        }
        catch
        {
            // Ignore disposal races during circuit shutdown.
        }

        // Cleared even when the stop or dispose calls fail, so a later virtualized render creates
        // a new watcher.
        _resizeWatcher = null;
    }

    private string GetRootClass()
    {
        return CombineClass(
            "sx-responsive-grid",
            Virtualize ? "sx-responsive-grid--virtualized" : "sx-responsive-grid--static",
            IsDisabled ? "sx-is-disabled" : null);
    }

    private string GetRootStyle()
    {
        return CombineStyle(
            $"--sx-responsive-grid-columns: {_columns.ToString(CultureInfo.InvariantCulture)}",
            $"--sx-responsive-grid-min-item-width: {MinItemWidth}",
            $"--sx-responsive-grid-gap: {Gap}",
            $"--sx-responsive-grid-item-height: {ItemHeight}",
            $"--sx-responsive-grid-max-columns: {MaxColumns.ToString(CultureInfo.InvariantCulture)}");
    }

    private int ClampColumns(int columns)
    {
        // A value of 0 or less becomes 1. A positive MaxColumns caps the result (for example, 20
        // with MaxColumns 12 gives 12), while a MaxColumns of 0 or less leaves the upper end open.
        var resolved = Math.Max(1, columns);
        return MaxColumns > 0 ? Math.Min(resolved, MaxColumns) : resolved;
    }

    private string GetRowClass(string? extraClass = null)
    {
        return CombineClasses("sx-responsive-grid-row", RowClass, extraClass);
    }

    private string GetCellClass()
    {
        return CombineClasses("sx-responsive-grid-cell", CellClass);
    }

    private static string CombineClasses(params string?[] classes)
    {
        // Null, empty and whitespace-only entries are dropped, so optional RowClass or CellClass
        // values never leave stray spaces.
        return string.Join(" ", classes.Where(cls => !string.IsNullOrWhiteSpace(cls)));
    }

    public async ValueTask DisposeAsync()
    {
        // The watcher is stopped first so that JavaScript stops calling UpdateColumnsAsync before
        // _selfRef is disposed below.
        await StopResizeWatcherAsync();

        if (_module is not null)
        {
            try
            {
                await _module.DisposeAsync();
            }
            catch
            {
                // Ignore disposal races during circuit shutdown.
            }
        }

        _selfRef?.Dispose();
    }

    /// <summary>
    /// Index is the row number and StartIndex is the position of the row's first item in _items;
    /// Items holds at most one row's worth of items.
    /// </summary>
    private sealed record ResponsiveGridRow<TGridItem>(int Index, int StartIndex, IReadOnlyList<TGridItem> Items);
}

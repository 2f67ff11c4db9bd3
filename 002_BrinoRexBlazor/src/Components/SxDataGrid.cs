using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using BrinoRex.Blazor;
using System.Linq;
using System.Text;
using BrinoRex.AI.Abstractions.Capabilities;
// ReSharper disable AsyncVoidLambda

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Data grid with rich column support and virtualization.
/// </summary>
[SxAgentInteractive("Data grid")]
[CascadingTypeParameter(nameof(TGridItem))]
public partial class SxDataGrid<TGridItem> : SxComponentBase, IAsyncDisposable
{
    private SxGridContext<TGridItem> _context = default!;
    private ElementReference _gridRef = default!;
    private Virtualize<TGridItem>? _virtualizeComponent;
    private CancellationTokenSource? _pendingDataLoadCts;
    private bool _loading;
    private Exception? _error;
    private IJSObjectReference? _jsModule;
    private IJSObjectReference? _resizeCleanup;
    private IJSObjectReference? _layoutCleanup;
    private DotNetObjectReference<SxDataGrid<TGridItem>>? _dotNetReference;
    private bool _disposed;
    private bool _resizeInitialized;
    private const string DataGridScriptVersion = "v2026_07_11_1";
    private bool _isResizing;
    private SxFilterState? _subscribedFilterState;
    private SxDataGridModel<TGridItem>? _dataGridModel;
    private bool _suppressNextFilterChangedRefresh;
    private bool _suppressNextPaginationRefresh;
    private IQueryable<TGridItem>? _previousItems;
    private SxGridItemsProvider<TGridItem>? _previousItemsProvider;
    private bool _suppressLoadingIndicator;
    private bool _isInitialDataLoad;
    private bool _wasGroupExpansionControlled;
    private TGridItem? _draggedRowItem;
    private int? _draggedRowIndex;
    private int? _exactWidthInput;
    private string? _initialGridTemplateColumns;
    private string? _resizedGridTemplateColumns;
    private int _styleVersion;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Content for column definitions.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Collection of items to display.
    /// </summary>
    [Parameter]
    public IQueryable<TGridItem>? Items { get; set; }

    /// <summary>
    /// Optional provider invoked to load items on demand.
    /// </summary>
    [Parameter]
    public SxGridItemsProvider<TGridItem>? ItemsProvider { get; set; }

    /// <summary>
    /// Enables virtualization for larger datasets.
    /// </summary>
    [Parameter]
    public bool Virtualize { get; set; }

    /// <summary>
    /// Indicates whether zebra striping should be enabled.
    /// </summary>
    [Parameter]
    public bool Striped { get; set; }

    /// <summary>
    /// CSS grid-template-columns override.
    /// </summary>
    [Parameter]
    public string? GridTemplateColumns { get; set; }

    /// <summary>
    /// Indicates whether columns can be resized by dragging column borders.
    /// </summary>
    [Parameter]
    public bool ResizableColumns { get; set; }

    /// <summary>
    /// Strategy used for column resizing when <see cref="ResizableColumns"/> is enabled.
    /// </summary>
    [Parameter]
    public DataGridResizeType ResizeType { get; set; }

    /// <summary>
    /// When true, resizing is applied to all rows.
    /// </summary>
    [Parameter]
    public bool ResizeOnAllRows { get; set; }

    /// <summary>
    /// Indicates whether column headers should expose width and visibility controls.
    /// </summary>
    [Parameter]
    public bool ShowColumnOptions { get; set; }

    /// <summary>
    /// Optional explicit accessible label for direct grid agent calls.
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// Optional pagination state.
    /// </summary>
    [Parameter]
    public SxPaginationState? Pagination { get; set; }

    /// <summary>
    /// Optional key selector for row modals and details.
    /// </summary>
    [Parameter]
    public Func<TGridItem, object>? ItemKey { get; set; }

    /// <summary>
    /// Optional class selector for rows.
    /// </summary>
    [Parameter]
    public Func<TGridItem, string>? RowClass { get; set; }

    /// <summary>
    /// Optional style selector for rows.
    /// </summary>
    [Parameter]
    public Func<TGridItem, string>? RowStyle { get; set; }

    /// <summary>
    /// Optional content rendered in the row-detail panel when <see cref="RowDetailMode"/> is not disabled.
    /// </summary>
    [Parameter]
    public RenderFragment<DataGridRowDetailContext<TGridItem>>? RowDetailTemplate { get; set; }

    /// <summary>
    /// Controls how row details expand inline or navigate to a dedicated row-detail route.
    /// </summary>
    [Parameter]
    public DataGridRowDetailMode RowDetailMode { get; set; }

    /// <summary>
    /// Expands row details when a row is clicked in inline mode.
    /// </summary>
    [Parameter]
    public bool ExpandRowDetailOnClick { get; set; }

    /// <summary>
    /// Allows rows to be dragged and dropped to change ordering.
    /// </summary>
    [Parameter]
    public bool AllowRowReorder { get; set; }

    /// <summary>
    /// Content shown while data is loading.
    /// </summary>
    [Parameter]
    public RenderFragment? LoadingContent { get; set; }

    /// <summary>
    /// Content shown when no items are available.
    /// </summary>
    [Parameter]
    public RenderFragment? EmptyContent { get; set; }

    /// <summary>
    /// Content shown when data loading fails.
    /// </summary>
    [Parameter]
    public RenderFragment<Exception>? ErrorContent { get; set; }

    /// <summary>
    /// Callback raised when a row is clicked.
    /// </summary>
    [Parameter]
    public EventCallback<DataGridRowClickEventArgs<TGridItem>> OnRowClick { get; set; }

    /// <summary>
    /// Callback raised when a row is double-clicked.
    /// </summary>
    [Parameter]
    public EventCallback<DataGridRowClickEventArgs<TGridItem>> OnRowDoubleClick { get; set; }

    /// <summary>
    /// Callback raised when a cell is clicked (only for columns with OnCellClick configured).
    /// </summary>
    [Parameter]
    public EventCallback<DataGridCellClickEventArgs<TGridItem>> OnCellClick { get; set; }

    /// <summary>
    /// Callback raised when a row receives focus through keyboard or pointer navigation.
    /// </summary>
    [Parameter]
    public EventCallback<DataGridRowFocusEventArgs<TGridItem>> OnRowFocus { get; set; }

    /// <summary>
    /// Callback raised after a row is dragged to a new position.
    /// </summary>
    [Parameter]
    public EventCallback<DataGridRowReorderEventArgs<TGridItem>> OnRowReorder { get; set; }

    /// <summary>
    /// Callback raised when a row detail panel opens or closes.
    /// </summary>
    [Parameter]
    public EventCallback<DataGridRowDetailChangedEventArgs<TGridItem>> OnRowDetailChanged { get; set; }

    /// <summary>
    /// Callback raised whenever the user changes a column sort.
    /// </summary>
    [Parameter]
    public EventCallback<DataGridSortChangedEventArgs<TGridItem>> OnSortChanged { get; set; }

    /// <summary>
    /// Optional externally managed filter state. When supplied, operators should apply filters in data providers.
    /// </summary>
    [Parameter]
    public SxFilterState? FilterState { get; set; }

    /// <summary>
    /// Callback raised when the effective filter state changes.
    /// </summary>
    [Parameter]
    public EventCallback<SxFilterState> OnFilterChanged { get; set; }

    /// <summary>
    /// Parent-owned identities for expanded local row groups. When supplied, true adds an identity
    /// and false removes one, including across pages and after hierarchy reloads.
    /// </summary>
    [Parameter]
    public IReadOnlyCollection<string>? ExpandedGroupKeys { get; set; }

    /// <summary>
    /// Callback raised with the complete normalized, parent-path-aware expanded identity set.
    /// </summary>
    [Parameter]
    public EventCallback<IReadOnlyCollection<string>> ExpandedGroupKeysChanged { get; set; }

    /// <summary>
    /// Callback raised after each leaf group's expansion state is applied.
    /// </summary>
    [Parameter]
    public EventCallback<SxDataGridGroupExpansionChangedEventArgs> GroupExpansionChanged { get; set; }

    /// <summary>
    /// Optional stable group-identity provider. Its value is scoped by active parent groups.
    /// </summary>
    [Parameter]
    public Func<SxDataGridGroupKeyContext<TGridItem>, string>? GroupKeySelector { get; set; }

    /// <summary>
    /// Owns grid filtering, sorting, paging, selection, grouping, and expansion state. It can be
    /// shared by a companion control without rendering and must be inspected on the renderer's
    /// synchronization context.
    /// </summary>
    [Parameter]
    public SxDataGridModel<TGridItem>? Model { get; set; }

    /// <summary>
    /// Stable host key used by the app-owned model service. If omitted, the element identifier is used.
    /// </summary>
    [Parameter]
    public string? ModelKey { get; set; }

    private SxFilterState EffectiveFilterState => FilterState ?? _internalFilterState;
    private IReadOnlyList<SxColumnBase<TGridItem>> VisibleColumns => _context.Columns.Where(c => c.Visible).ToList();
    private IReadOnlyList<SxColumnBase<TGridItem>> GroupedColumns => _context.Columns.Where(c => c.Grouped).ToList();
    private bool HasActiveGrouping => !Virtualize && GroupedColumns.Count > 0;
    private bool IsGroupExpansionControlled => ExpandedGroupKeys is not null;
    private string? EffectiveAriaLabel => AriaLabel ?? AgentLabel ?? Title;
    private string EffectiveModelKey => ModelKey ?? Id ?? _fallbackModelKey;

    protected override void OnInitialized()
    {
        // An id is generated first because the base initialization and the model key fallback may
        // rely on it.
        if (string.IsNullOrEmpty(Id))
        {
            Id = $"sx-datagrid-{Guid.NewGuid():N}";
        }

        base.OnInitialized();
        _context = new SxGridContext<TGridItem>(this);
        _context.ColumnsChanged += OnColumnsChanged;
        _context.ColumnRemoved += OnColumnRemoved;
        // Built here, not in the field, so the comparer can use the ItemKey parameter, which is
        // not set before initialization.
        _virtualizedItemIndices = new Dictionary<TGridItem, int>(SxGridItemComparer<TGridItem>.Create(ItemKey));

        if (Pagination is not null)
        {
            // Subscribed only once at initialization; a Pagination instance supplied later is not
            // hooked up here.
            Pagination.CurrentPageItemsChanged += OnPaginationChanged;
        }

        SubscribeToFilterState(EffectiveFilterState);
    }

    private SxDataGridModel<TGridItem> CreateDataGridModel(IServiceProvider _)
    {
        var model = new SxDataGridModel<TGridItem>();
        AttachDataGridModel(model);
        return model;
    }

    private void AttachDataGridModel(SxDataGridModel<TGridItem>? model)
    {
        // Re-attaching the same model would detach and re-attach on every parameter set; any
        // earlier model is detached before the swap.
        if (ReferenceEquals(_dataGridModel, model)) return;
        _dataGridModel?.Detach(this);
        _dataGridModel = model;
        _dataGridModel?.Attach(this);
    }

    private void NotifyDataGridModelChanged() => _dataGridModel?.NotifyGridChanged();

    private void SubscribeToFilterState(SxFilterState filterState)
    {
        // Same instance means already subscribed; re-adding would attach the handler twice and
        // refresh twice per change.
        if (ReferenceEquals(_subscribedFilterState, filterState))
        {
            return;
        }

        if (_subscribedFilterState is not null)
        {
            _subscribedFilterState.FiltersChanged -= OnFiltersChanged;
        }

        _subscribedFilterState = filterState;
        _subscribedFilterState.FiltersChanged += OnFiltersChanged;
    }

    private void SynchronizeControlledGroupExpansion()
    {
        var isControlled = IsGroupExpansionControlled;
        if (isControlled)
        {
            // Blank keys are dropped and comparison is ordinal, so keys differing only by case are
            // distinct groups.
            _controlledExpandedGroupKeys = ExpandedGroupKeys!
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .ToHashSet(StringComparer.Ordinal);
        }
        else if (_wasGroupExpansionControlled)
        {
            // When control is released, the last parent-supplied set is copied into local state so
            // groups keep their open or closed look instead of resetting.
            foreach (var key in _knownGroupKeys)
            {
                _groupExpansionStates[key] = _controlledExpandedGroupKeys.Contains(key);
            }
        }

        // Tracked so the hand-off above runs only on the transition from controlled to
        // uncontrolled, not on every parameter set.
        _wasGroupExpansionControlled = isControlled;
    }

    private void OnFiltersChanged()
    {
        // Lets internal code change filters without triggering a second refresh of its own.
        if (_suppressNextFilterChangedRefresh)
        {
            return;
        }

        // FiltersChanged may fire off the renderer's context, so the callback and refresh are
        // marshalled through InvokeAsync.
        _ = InvokeAsync(async () =>
        {
            await OnFilterChanged.InvokeAsync(EffectiveFilterState);
            await RefreshDataAsync();
        });
    }

    private void OnColumnRemoved(int removedIndex)
    {
        // All per-column state is keyed by column position, so every map must shift together or
        // settings would attach to the wrong column.
        ShiftIndexedStateAfterRemoval(_columnWidths, removedIndex);
        ShiftIndexedStateAfterRemoval(_originalColumnWidths, removedIndex);
        ShiftIndexedStateAfterRemoval(_filterInputs, removedIndex);
        ShiftIndexedStateAfterRemoval(_checklistFilterSelections, removedIndex);
        ShiftIndexedStateAfterRemoval(_columnMenuStates, removedIndex);
        NotifyDataGridModelChanged();
    }

    private static void ShiftIndexedStateAfterRemoval<TValue>(
        Dictionary<int, TValue> map,
        int removedIndex)
    {
        if (map.Count == 0)
        {
            return;
        }

        var shifted = new Dictionary<int, TValue>(map.Count);
        foreach (var (index, value) in map)
        {
            if (index == removedIndex)
            {
                continue;
            }

            // Entries after the removed column move down by one: with column 1 removed, keys
            // {0,2,3} become {0,1,2} and key 1 is dropped.
            shifted[index > removedIndex ? index - 1 : index] = value;
        }

        // Rebuilt in a separate map first so a shifted key never overwrites a not-yet-moved entry;
        // the caller's dictionary instance is kept.
        map.Clear();
        foreach (var (index, value) in shifted)
        {
            map[index] = value;
        }
    }

    private void OnColumnsChanged()
    {
        _ = InvokeAsync(() =>
        {
            StateHasChanged();
            NotifyDataGridModelChanged();
            // Don't refresh during initial page load — the user hasn't sorted/filtered yet
            // and the expensive server call would cause a post-load loading/skeleton flash.
            return _isInitialDataLoad ? Task.CompletedTask : RefreshDataAsync();
        });
    }

    /// <summary>
    /// If DefaultSortColumn is set but no column is actively sorted, 
    /// apply it. Returns true if the sort was changed.
    /// </summary>
    private bool ApplyDefaultSortIfNeeded()
    {
        if (_context.SortByColumn is null && _context.DefaultSortColumn is not null)
        {
            _context.SortByColumn = _context.DefaultSortColumn;
            // Anything other than an explicit Descending, including Auto, sorts ascending.
            _context.SortByAscending = _context.DefaultSortColumn.InitialSortDirection != SortDirection.Descending;
            return true;
        }

        return false;
    }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();

        if (Model is not null)
        {
            AttachDataGridModel(Model);
        }

        // Reset each parameter pass so OnColumnsChanged resumes refreshing unless this pass starts
        // a fresh source load below.
        _isInitialDataLoad = false;
        // In OnParametersSetAsync, context.DefaultSortColumn may already be set
        // from a previous render (columns re-register on every re-render).
        // Apply it immediately rather than waiting for OnAfterRenderAsync.
        ApplyDefaultSortIfNeeded();
        SubscribeToFilterState(EffectiveFilterState);
        SynchronizeControlledGroupExpansion();

        // Trigger data load when items or items provider changes, or on first render.
        var itemsChanged = !ReferenceEquals(Items, _previousItems);
        // Delegates compare by target and method, so a new delegate to the same method on the same
        // target does not count as a change.
        var providerChanged = ItemsProvider != _previousItemsProvider;

        if (_isFirstRender || itemsChanged || providerChanged)
        {
            _previousItems = Items;
            _previousItemsProvider = ItemsProvider;
            _isFirstRender = false;
            // The load for a new source shows no delayed loading indicator and marks the pass as
            // initial so column registration does not start another refresh.
            _suppressLoadingIndicator = true;
            _isInitialDataLoad = true;
            await RefreshDataAsync();

            // Stale group state is pruned only for a plain local list with no filter or paging,
            // where the loaded rows are the whole set and a missing group is truly gone.
            if ((itemsChanged || providerChanged)
                && Items is not null
                && EffectiveFilterState.Count == 0
                && Pagination is null
                && GroupedColumns.Count > 0)
            {
                PruneDeletedLocalGroupState();
            }
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            TryRegisterAgentAffordance(
                () => new ValueTask(InvokeAsync(RefreshDataAsync)),
                "sx-datagrid");

            // If DefaultSortColumn was set during initial render, apply it now
            // and re-render to show sorted data instead of unsorted first page.
            if (ApplyDefaultSortIfNeeded())
            {
                await RefreshDataAsync();
            }

            try
            {
                _jsModule = await JS.InvokeAsync<IJSObjectReference>(
                    "import",
                    BrinoRexJsModulePaths.ForHost($"./_content/BrinoRex.Blazor/js/sx-datagrid.js?{DataGridScriptVersion}"));
                if (_jsModule is not null)
                {
                    var computedTemplateColumns = await _jsModule.InvokeAsync<string>(
                        "getComputedGridTemplateColumns",
                        _gridRef);
                    // The computed layout before any resize is kept so column widths can later be
                    // restored to it.
                    _initialGridTemplateColumns = computedTemplateColumns;
                    _layoutCleanup = await _jsModule.InvokeAsync<IJSObjectReference>(
                        "observeDataGridLayout",
                        _gridRef);
                }
            }
            catch
            {
                // Module load failure is non-critical; resizing will be unavailable.
            }
        }

        // Checked on every render, not only the first, so turning on ResizableColumns later still
        // wires up resizing once the module has loaded.
        if (ResizableColumns && !_resizeInitialized && _jsModule is not null)
        {
            try
            {
                _resizeCleanup = await _jsModule.InvokeAsync<IJSObjectReference>(
                    "enableColumnResizing",
                    _gridRef,
                    ResizeOnAllRows,
                    ResizeType.ToString(),
                    _dotNetReference ??= DotNetObjectReference.Create(this));
                _resizeInitialized = true;
            }
            catch
            {
                // Resize initialization failure is non-critical.
            }
        }
    }

    /// <summary>
    /// Re-requests data based on current sort/filter/pagination.
    /// </summary>
    public async Task RefreshDataAsync()
    {
        // Cancelling the previous token first makes only the newest refresh apply its results; an
        // older LoadDataAsync stops at ThrowIfCancellationRequested after its provider returns.
        _pendingDataLoadCts?.Cancel();
        _pendingDataLoadCts = new CancellationTokenSource();
        var ct = _pendingDataLoadCts.Token;
        // The suppress flag is read and reset at once, so it covers exactly one refresh; later
        // refreshes show the indicator again unless the flag is set anew.
        var suppressLoading = _suppressLoadingIndicator;
        _suppressLoadingIndicator = false;
        // Index cache is cleared because sort, filter or source changes make earlier row positions
        // stale; ProvideVirtualizedItemsAsync refills it per requested window.
        _virtualizedItemIndices.Clear();

        try
        {
            _error = null;

            Task loadTask;

            // With virtualization the Virtualize component owns fetching and calls
            // ProvideVirtualizedItemsAsync; the token created above is then not passed to that
            // load.
            if (Virtualize && _virtualizeComponent is not null)
            {
                loadTask = _virtualizeComponent.RefreshDataAsync();
            }
            else
            {
                loadTask = LoadDataAsync(ct);
            }

            if (!suppressLoading)
            {
                var delayTask = Task.Delay(100, ct);
                // The 100 ms delay means loads finishing sooner never flash the loading indicator;
                // the delay shares the token, so a superseding refresh cancels it and lands in the
                // OperationCanceledException handler.
                if (await Task.WhenAny(loadTask, delayTask) == delayTask && !loadTask.IsCompleted)
                {
                    _loading = true;
                    StateHasChanged();
                }
            }

            await loadTask;
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer refresh — swallow.
        }
        catch (Exception ex)
        {
            _error = ex;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the indicator is always cleared
            // and the model sees the final state.
            _loading = false;
            StateHasChanged();
            NotifyDataGridModelChanged();
        }
    }

    private async Task LoadDataAsync(CancellationToken ct)
    {
        var startIndex = 0;
        int? count = null;

        if (Pagination is not null)
        {
            // Page index is zero-based: page 2 with 25 per page gives startIndex 50 and count 25.
            startIndex = Pagination.CurrentPageIndex * Pagination.ItemsPerPage;
            count = Pagination.ItemsPerPage;
        }

        // Structured filter state: providers receive descriptors and consumers apply them server-side.
        var filters = EffectiveFilterState.ToList();

        if (ItemsProvider is not null)
        {
            var request = new SxGridItemsProviderRequest<TGridItem>
            {
                StartIndex = startIndex,
                Count = count,
                SortByColumn = _context.SortByColumn,
                SortByAscending = _context.SortByAscending,
                Filters = filters,
                CancellationToken = ct
            };

            var result = await ItemsProvider(request);

            // The provider may ignore the token, so a result arriving after a newer refresh
            // started is discarded here rather than overwriting newer items.
            ct.ThrowIfCancellationRequested();

            _context.Items = result.Items;
            _context.TotalItemCount = result.TotalItemCount;

            if (Pagination is not null)
            {
                await Pagination.SetTotalItemCountAsync(result.TotalItemCount);
            }
        }
        else if (Items is not null)
        {
            var query = Items;

            // Apply filtering when an items queryable is supplied by the host.
            if (filters.Count > 0)
            {
                query = SxFilterApplier.ApplyTo(query, filters);
            }

            // _context.SortByColumn might be set but items could come from Items source
            var sortBy = _context.SortByColumn?.SortBy;
            if (sortBy is not null)
            {
                query = sortBy.Apply(query, _context.SortByAscending);
            }

            // Total item count BEFORE pagination
            var total = query.Count();
            _context.TotalItemCount = total;

            if (Pagination is not null)
            {
                // Total is pushed to the pager before slicing so page count stays consistent with
                // the rows about to be taken.
                await Pagination.SetTotalItemCountAsync(total);
                query = query.Skip(startIndex);
                if (count.HasValue)
                {
                    query = query.Take(count.Value);
                }
            }

            _context.Items = query.ToList();
        }
        else
        {
            _context.Items = Array.Empty<TGridItem>();
            _context.TotalItemCount = 0;
        }
    }

    // ---- Virtualization Provider ----

    private async ValueTask<ItemsProviderResult<TGridItem>> ProvideVirtualizedItemsAsync(ItemsProviderRequest request)
    {
        var ct = request.CancellationToken;
        var filters = EffectiveFilterState.ToList();

        if (ItemsProvider is not null)
        {
            var providerRequest = new SxGridItemsProviderRequest<TGridItem>
            {
                StartIndex = request.StartIndex,
                Count = request.Count,
                SortByColumn = _context.SortByColumn,
                SortByAscending = _context.SortByAscending,
                Filters = filters,
                CancellationToken = ct
            };

            SxGridItemsProviderResult<TGridItem> result;
            try
            {
                result = await ItemsProvider(providerRequest);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return new ItemsProviderResult<TGridItem>(Array.Empty<TGridItem>(), 0);
            }
            catch (Exception ex)
            {
                // Surface loader failures through render so the grid's error template can show them.
                _error = ex;
                _context.Items = Array.Empty<TGridItem>();
                _context.TotalItemCount = 0;
                NotifyDataGridModelChanged();
                await InvokeAsync(StateHasChanged);
                return new ItemsProviderResult<TGridItem>(Array.Empty<TGridItem>(), 0);
            }

            _error = null;
            _context.TotalItemCount = result.TotalItemCount;
            var items = result.Items.ToList();
            for (var i = 0; i < items.Count; i++)
            {
                // Maps each item to its absolute row index in the full set, for example StartIndex
                // 100 gives the third item index 102; the comparer uses ItemKey when supplied.
                _virtualizedItemIndices[items[i]] = request.StartIndex + i;
            }

            return new ItemsProviderResult<TGridItem>(items, result.TotalItemCount);
        }
        else if (Items is not null)
        {
            var query = Items;

            // Filtering for non-provider queryable sources.
            if (filters.Count > 0)
            {
                query = SxFilterApplier.ApplyTo(query, filters);
            }

            var sortBy = _context.SortByColumn?.SortBy;
            if (sortBy is not null)
            {
                query = sortBy.Apply(query, _context.SortByAscending);
            }

            var total = query.Count();
            _context.TotalItemCount = total;

            // Only the requested window is materialized, while the count above still covers the
            // whole filtered set for the scrollbar.
            var page = query.Skip(request.StartIndex).Take(request.Count).ToList();
            for (var i = 0; i < page.Count; i++)
            {
                _virtualizedItemIndices[page[i]] = request.StartIndex + i;
            }

            return new ItemsProviderResult<TGridItem>(page, total);
        }

        return new ItemsProviderResult<TGridItem>(Array.Empty<TGridItem>(), 0);
    }

    // ---- Sorting ----

    public async Task SortByColumnAsync(SxColumnBase<TGridItem> column, SortDirection direction = SortDirection.Auto)
    {
        if (!column.IsSortable) return;

        bool ascending;
        if (direction == SortDirection.Auto)
        {
            // With Auto, clicking the already sorted column flips direction; a different column
            // starts at its initial direction.
            if (_context.SortByColumn == column)
            {
                ascending = !_context.SortByAscending;
            }
            else
            {
                ascending = column.InitialSortDirection != SortDirection.Descending;
            }
        }
        else
        {
            ascending = direction == SortDirection.Ascending;
        }

        _context.SortByColumn = column;
        _context.SortByAscending = ascending;
        // Sort state is set before the callback so handlers see the new sort, and before the
        // refresh so the load uses it.
        await OnSortChanged.InvokeAsync(new DataGridSortChangedEventArgs<TGridItem>
        {
            Column = column,
            Ascending = ascending
        });
        await RefreshDataAsync();
    }

    public async Task ClearSortAsync()
    {
        _context.SortByColumn = null;
        // Clearing resets to ascending so the next Auto sort on any column starts from its own
        // initial direction.
        _context.SortByAscending = true;
        await OnSortChanged.InvokeAsync(new DataGridSortChangedEventArgs<TGridItem>
        {
            Column = null,
            Ascending = true
        });
        await RefreshDataAsync();
    }

    // ---- CSV Export ----

    public string ExportCsv(IEnumerable<TGridItem>? items = null, bool includeHeaders = true, bool includeGroupRows = false)
    {
        // Only visible and exportable columns are written, and group rows use the same column
        // count so every CSV line has equal width.
        var exportedColumns = VisibleColumns.Where(column => column.Exportable).ToList();
        // Without explicit items, export uses the currently loaded rows, which is only the current
        // page when paging is on.
        var source = items ?? _context.Items;
        var csv = new StringBuilder();

        if (includeHeaders)
        {
            AppendCsvRow(csv, exportedColumns.Select(GetExportHeader));
        }

        foreach (var row in GetExportRows(source, includeGroupRows))
        {
            if (row.Group is not null)
            {
                AppendCsvRow(csv, BuildGroupExportValues(row.Group, exportedColumns.Count));
                continue;
            }

            // A null export value becomes an empty field rather than a missing one, keeping
            // columns aligned.
            AppendCsvRow(csv, exportedColumns.Select(column => column.GetExportText(row.Item) ?? string.Empty));
        }

        return csv.ToString();
    }

    public SxDataGridFileExport ExportCsvFile(
        string fileName = "data-grid.csv",
        IEnumerable<TGridItem>? items = null,
        bool includeHeaders = true,
        bool includeGroupRows = false)
    {
        // The file name is normalized against the .csv extension before the content is built.
        var normalizedFileName = NormalizeExportFileName(fileName, ".csv");
        var csv = ExportCsv(items, includeHeaders, includeGroupRows);
        return new SxDataGridFileExport(normalizedFileName, "text/csv;charset=utf-8", csv);
    }
}

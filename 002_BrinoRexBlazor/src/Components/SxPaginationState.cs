namespace BrinoRex.Blazor.Components;

/// <summary>
/// Paging state shared by a data grid and its paginator: the page size, the current page and,
/// once the data source has reported it, the total item count.
/// </summary>
public class SxPaginationState
{
    private int _itemsPerPage = 10;

    /// <summary>Gets or sets the number of items on a page (at least 1).</summary>
    public int ItemsPerPage
    {
        get => _itemsPerPage;
        set
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            _itemsPerPage = value;
        }
    }

    /// <summary>Gets the zero-based index of the current page.</summary>
    public int CurrentPageIndex { get; private set; }

    /// <summary>Gets the total item count, or null until the data source has reported it.</summary>
    public int? TotalItemCount { get; private set; }

    /// <summary>Gets the page count (at least 1 once the total is known), or null while it is unknown.</summary>
    public int? TotalPages => TotalItemCount is int total
        ? Math.Max(1, (total + ItemsPerPage - 1) / ItemsPerPage)
        : null;

    public bool HasPreviousPage => CurrentPageIndex > 0;

    public bool HasNextPage => TotalPages is int pages && CurrentPageIndex < pages - 1;

    /// <summary>Raised when the current page or the page size changes, so the items shown change.</summary>
    public event EventHandler? CurrentPageItemsChanged;

    /// <summary>Raised when the data source reports a new total item count.</summary>
    public event EventHandler<int?>? TotalItemCountChanged;

    /// <summary>Moves to a page; the index is clamped to the known pages.</summary>
    public Task SetCurrentPageIndexAsync(int pageIndex)
    {
        var clamped = Math.Max(0, pageIndex);
        if (TotalPages is int pages)
            clamped = Math.Min(clamped, pages - 1);

        if (clamped != CurrentPageIndex)
        {
            CurrentPageIndex = clamped;
            CurrentPageItemsChanged?.Invoke(this, EventArgs.Empty);
        }

        return Task.CompletedTask;
    }

    /// <summary>Changes the page size and returns to the first page.</summary>
    public Task SetItemsPerPageAsync(int itemsPerPage)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(itemsPerPage, 1);
        if (itemsPerPage == _itemsPerPage)
            return Task.CompletedTask;

        _itemsPerPage = itemsPerPage;
        CurrentPageIndex = 0;
        CurrentPageItemsChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Records the total item count reported by the data source. When the current page now lies
    /// past the last page, it moves to the last page.
    /// </summary>
    public Task SetTotalItemCountAsync(int totalItemCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(totalItemCount);
        if (TotalItemCount == totalItemCount)
            return Task.CompletedTask;

        TotalItemCount = totalItemCount;
        TotalItemCountChanged?.Invoke(this, TotalItemCount);

        if (CurrentPageIndex > TotalPages!.Value - 1)
            return SetCurrentPageIndexAsync(TotalPages.Value - 1);

        return Task.CompletedTask;
    }

    public Task GoToFirstPageAsync() => SetCurrentPageIndexAsync(0);

    public Task GoToPreviousPageAsync() => SetCurrentPageIndexAsync(CurrentPageIndex - 1);

    public Task GoToNextPageAsync() => HasNextPage ? SetCurrentPageIndexAsync(CurrentPageIndex + 1) : Task.CompletedTask;

    public Task GoToLastPageAsync() => TotalPages is int pages ? SetCurrentPageIndexAsync(pages - 1) : Task.CompletedTask;
}

/*
 * Supplies what a data grid needs to fetch and page its rows: a factory for item equality
 * comparers, a request struct that applies filters and the chosen column's sort to an IQueryable,
 * a result struct holding one page of items and a total, a multi-step sort builder, and pagination
 * state. The request's sorting methods go through the column's SortBy object, which offers the
 * Apply and ToPropertyList methods that SxGridSort implements. Each sort step's direction is
 * flipped whenever the requested direction differs from that step's default. SxPaginationState
 * clamps the page index, page size and total count against one another and raises events when the
 * page or the total changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Components;

internal static class SxGridItemComparer<TGridItem>
{
    /// <summary>
    /// The comparer is chosen in this order: a key selector wins if given, otherwise reference
    /// types compare by identity, and value types fall back to their default equality.
    /// </summary>
    public static IEqualityComparer<TGridItem> Create(Func<TGridItem, object>? keySelector = null)
    {
        if (keySelector is not null)
            return new KeyComparer(keySelector);

        if (!typeof(TGridItem).IsValueType)
            return IdentityComparer.Instance;

        return EqualityComparer<TGridItem>.Default;
    }

    /// <summary>
    /// Two distinct objects holding equal data count as different items here.
    /// RuntimeHelpers.GetHashCode skips any overridden GetHashCode, which keeps the hash consistent
    /// with ReferenceEquals.
    /// </summary>
    private sealed class IdentityComparer : IEqualityComparer<TGridItem>
    {
        public static readonly IdentityComparer Instance = new();

        public bool Equals(TGridItem x, TGridItem y) => ReferenceEquals(x, y);
        public int GetHashCode(TGridItem obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj!);
    }

    private sealed class KeyComparer : IEqualityComparer<TGridItem>
    {
        private readonly Func<TGridItem, object> _keySelector;

        public KeyComparer(Func<TGridItem, object> keySelector) => _keySelector = keySelector;

        /// <summary>
        /// Two nulls are equal and a single null is unequal. Keys are compared with the static
        /// object.Equals, so boxed value keys compare by value and null keys are handled.
        /// </summary>
        public bool Equals(TGridItem x, TGridItem y)
        {
            if (x is null) return y is null;
            if (y is null) return false;
            return Equals(_keySelector(x), _keySelector(y));
        }

        /// <summary>
        /// A null key hashes to 0, which matches Equals treating two null keys as equal.
        /// </summary>
        public int GetHashCode(TGridItem obj) => _keySelector(obj)?.GetHashCode() ?? 0;
    }
}

public readonly struct SxGridItemsProviderRequest<TGridItem>
{
    public int StartIndex { get; init; }
    public int? Count { get; init; }
    public SxColumnBase<TGridItem>? SortByColumn { get; init; }
    public bool SortByAscending { get; init; }
    public CancellationToken CancellationToken { get; init; }
    public IReadOnlyList<SxFilterDescriptor>? Filters { get; init; }

    /// <summary>
    /// With no filters, or an empty filter list, the source is returned untouched and no filter
    /// work runs.
    /// </summary>
    public IQueryable<TGridItem> ApplyFilters(IQueryable<TGridItem> source)
    {
        if (Filters is null || Filters.Count == 0)
            return source;
        return SxFilterApplier.ApplyTo(source, Filters);
    }

    /// <summary>
    /// Sorting happens only when a column is selected and that column defines SortBy; otherwise the
    /// source keeps its incoming order.
    /// </summary>
    public IQueryable<TGridItem> ApplySorting(IQueryable<TGridItem> source)
    {
        var sortBy = SortByColumn?.SortBy;
        if (sortBy is not null)
            return sortBy.Apply(source, SortByAscending);

        return source;
    }

    /// <summary>
    /// Gives an empty array in the same cases where ApplySorting leaves the order unchanged, so the
    /// property list and the applied sort always agree.
    /// </summary>
    public IReadOnlyCollection<SxSortedProperty> GetSortProperties()
    {
        var sortBy = SortByColumn?.SortBy;
        if (sortBy is null)
            return Array.Empty<SxSortedProperty>();

        return sortBy.ToPropertyList(SortByAscending);
    }
}

public readonly struct SxGridItemsProviderResult<TGridItem>
{
    public required ICollection<TGridItem> Items { get; init; }
    public int TotalItemCount { get; init; }

    public static SxGridItemsProviderResult<TGridItem> From(ICollection<TGridItem> items, int totalItemCount)
        => new() { Items = items, TotalItemCount = totalItemCount };
}

/// <summary>
/// The private constructor forces every instance to start from ByAscending or ByDescending, so
/// _steps always holds at least one step. The Then methods change this same instance and return it
/// so calls can be chained.
/// </summary>
public sealed class SxGridSort<TGridItem> : ISxGridSort<TGridItem>
{
    private readonly List<ISortStep> _steps = new();

    private SxGridSort() { }

    public static SxGridSort<TGridItem> ByAscending<TProp>(Expression<Func<TGridItem, TProp>> expression, IComparer<TProp>? comparer = null)
    {
        var instance = new SxGridSort<TGridItem>();
        instance._steps.Add(new SortStep<TProp>(expression, comparer, ascending: true));
        return instance;
    }

    public static SxGridSort<TGridItem> ByDescending<TProp>(Expression<Func<TGridItem, TProp>> expression, IComparer<TProp>? comparer = null)
    {
        var instance = new SxGridSort<TGridItem>();
        instance._steps.Add(new SortStep<TProp>(expression, comparer, ascending: false));
        return instance;
    }

    public SxGridSort<TGridItem> ThenAscending<TProp>(Expression<Func<TGridItem, TProp>> expression, IComparer<TProp>? comparer = null)
    {
        _steps.Add(new SortStep<TProp>(expression, comparer, ascending: true));
        return this;
    }

    public SxGridSort<TGridItem> ThenDescending<TProp>(Expression<Func<TGridItem, TProp>> expression, IComparer<TProp>? comparer = null)
    {
        _steps.Add(new SortStep<TProp>(expression, comparer, ascending: false));
        return this;
    }

    /// <summary>
    /// A step is reported Ascending when its default direction matches the requested one. For
    /// example, steps (Name ascending, Date descending) with ascending=false give Name Descending
    /// and Date Ascending.
    /// </summary>
    public IReadOnlyCollection<SxSortedProperty> ToPropertyList(bool ascending)
    {
        return _steps.Select(s => new SxSortedProperty
        {
            PropertyName = s.PropertyName,
            Direction = s.DefaultAscending == ascending ? SortDirection.Ascending : SortDirection.Descending
        }).ToList();
    }

    /// <summary>
    /// The queryable OrderBy/ThenBy calls below take only the expression, so a custom comparer can
    /// be honoured only by the enumerable path. That path pulls the whole source through
    /// AsEnumerable and sorts it in memory.
    /// </summary>
    public IOrderedQueryable<TGridItem> Apply(IQueryable<TGridItem> queryable, bool ascending)
    {
        // If any step has a comparer, we must use enumerable sorting
        if (_steps.Any(s => s.HasComparer))
            return ApplyInMemory(queryable.AsEnumerable(), ascending);

        IOrderedQueryable<TGridItem>? ordered = null;

        for (int i = 0; i < _steps.Count; i++)
        {
            var step = _steps[i];
            var stepAscending = step.DefaultAscending == ascending;

            if (i == 0)
                ordered = step.ApplyFirst(queryable, stepAscending);
            else
                ordered = step.ApplyThen(ordered!, stepAscending);
        }

        return ordered ?? queryable.OrderBy(x => 0); // fallback (shouldn't reach)
    }

    private IOrderedQueryable<TGridItem> ApplyInMemory(IEnumerable<TGridItem> enumerable, bool ascending)
    {
        IOrderedEnumerable<TGridItem>? ordered = null;

        for (int i = 0; i < _steps.Count; i++)
        {
            var step = _steps[i];
            var stepAscending = step.DefaultAscending == ascending;

            if (i == 0)
                ordered = step.ApplyFirstEnumerable(enumerable, stepAscending);
            else
                ordered = step.ApplyThenEnumerable(ordered!, stepAscending);
        }

        // The in-memory result is wrapped as a queryable and ordered by a constant key to produce
        // an IOrderedQueryable. LINQ to Objects sorts stably, so the order from the steps is kept,
        // and nothing is sorted until the result is enumerated.
        return (ordered ?? enumerable.OrderBy(x => 0)).AsQueryable().OrderBy(x => 0);
    }

    /// <summary>
    /// Holds the expression for query providers and a delegate compiled once at construction for
    /// the in-memory path.
    /// </summary>
    private sealed class SortStep<TProp> : ISortStep
    {
        private readonly Expression<Func<TGridItem, TProp>> _expression;
        private readonly Func<TGridItem, TProp> _compiledExpression;
        private readonly IComparer<TProp>? _comparer;

        public SortStep(Expression<Func<TGridItem, TProp>> expression, IComparer<TProp>? comparer, bool ascending)
        {
            _expression = expression;
            _compiledExpression = expression.Compile();
            _comparer = comparer;
            DefaultAscending = ascending;
            PropertyName = GetPropertyName(expression);
        }

        public string PropertyName { get; }
        public bool DefaultAscending { get; }
        public bool HasComparer => _comparer is not null;

        public IOrderedQueryable<TGridItem> ApplyFirst(IQueryable<TGridItem> queryable, bool ascending)
            => ascending ? queryable.OrderBy(_expression) : queryable.OrderByDescending(_expression);

        public IOrderedQueryable<TGridItem> ApplyThen(IOrderedQueryable<TGridItem> queryable, bool ascending)
            => ascending ? queryable.ThenBy(_expression) : queryable.ThenByDescending(_expression);

        public IOrderedEnumerable<TGridItem> ApplyFirstEnumerable(IEnumerable<TGridItem> enumerable, bool ascending)
            => ascending
                ? enumerable.OrderBy<TGridItem, TProp>(_compiledExpression, _comparer)
                : enumerable.OrderByDescending<TGridItem, TProp>(_compiledExpression, _comparer);

        public IOrderedEnumerable<TGridItem> ApplyThenEnumerable(IOrderedEnumerable<TGridItem> enumerable, bool ascending)
            => ascending
                ? enumerable.ThenBy<TGridItem, TProp>(_compiledExpression, _comparer)
                : enumerable.ThenByDescending<TGridItem, TProp>(_compiledExpression, _comparer);

        /// <summary>
        /// For x =&gt; x.Name this gives "Name", and for x =&gt; x.A.B it gives only "B". Any other
        /// body, such as a method call, falls back to the expression's text.
        /// </summary>
        private static string GetPropertyName(Expression<Func<TGridItem, TProp>> expression)
        {
            if (expression.Body is MemberExpression memberExpression)
                return memberExpression.Member.Name;

            return expression.Body.ToString();
        }
    }

    private interface ISortStep
    {
        string PropertyName { get; }
        bool DefaultAscending { get; }
        bool HasComparer { get; }
        IOrderedQueryable<TGridItem> ApplyFirst(IQueryable<TGridItem> queryable, bool ascending);
        IOrderedQueryable<TGridItem> ApplyThen(IOrderedQueryable<TGridItem> queryable, bool ascending);
        IOrderedEnumerable<TGridItem> ApplyFirstEnumerable(IEnumerable<TGridItem> enumerable, bool ascending);
        IOrderedEnumerable<TGridItem> ApplyThenEnumerable(IOrderedEnumerable<TGridItem> enumerable, bool ascending);
    }
}

/// <summary>
/// Starts at 10 items per page on page 0 with an unknown (null) total. Every setter clamps page
/// size to at least 1 and the index and total to at least 0.
/// </summary>
public class SxPaginationState
{
    public SxPaginationState() { }

    public SxPaginationState(int itemsPerPage)
    {
        ItemsPerPage = itemsPerPage;
    }

    private int _itemsPerPage = 10;
    private int _currentPageIndex;
    private int? _totalItemCount;

    public event EventHandler<int?>? TotalItemCountChanged;
    public event EventHandler? CurrentPageItemsChanged;

    public int ItemsPerPage
    {
        get => _itemsPerPage;
        private set => _itemsPerPage = Math.Max(1, value);
    }

    public int CurrentPageIndex
    {
        get => _currentPageIndex;
        private set => _currentPageIndex = Math.Max(0, value);
    }

    public int? TotalItemCount
    {
        get => _totalItemCount;
        private set => _totalItemCount = value.HasValue ? Math.Max(0, value.Value) : null;
    }

    /// <summary>
    /// Example: 25 items at 10 per page gives ceil(2.5) - 1 = 2. A total of 0 gives -1, which is
    /// clamped to 0. The result is null while the total is unknown.
    /// </summary>
    public int? LastPageIndex => TotalItemCount is null ? null
        : Math.Max(0, (int)Math.Ceiling((double)TotalItemCount.Value / ItemsPerPage) - 1);

    /// <summary>
    /// Stays null while the total is unknown, because adding to a null int? gives null.
    /// </summary>
    public int? TotalPages => LastPageIndex + 1;

    public bool HasPreviousPage => CurrentPageIndex > 0;

    /// <summary>
    /// Always false while the total is unknown, even though SetCurrentPageIndexAsync still lets the
    /// index grow.
    /// </summary>
    public bool HasNextPage => LastPageIndex is not null && CurrentPageIndex < LastPageIndex.Value;

    /// <summary>
    /// Clamps the index to 0..LastPageIndex, or only to at least 0 when the total is unknown. The
    /// event fires only on a real change. The work runs synchronously and returns an
    /// already-completed task.
    /// </summary>
    public Task SetCurrentPageIndexAsync(int pageIndex)
    {
        var newPageIndex = Math.Max(0, pageIndex);
        if (LastPageIndex is not null)
            newPageIndex = Math.Min(newPageIndex, LastPageIndex.Value);

        if (_currentPageIndex != newPageIndex)
        {
            _currentPageIndex = newPageIndex;
            CurrentPageItemsChanged?.Invoke(this, EventArgs.Empty);
        }

        return Task.CompletedTask;
    }

    public Task SetItemsPerPageAsync(int itemsPerPage)
    {
        var oldItemsPerPage = _itemsPerPage;
        ItemsPerPage = itemsPerPage;

        if (oldItemsPerPage != _itemsPerPage)
        {
            // Keeps the first item of the current page in view. For example, page 3 at 10 per page
            // starts at item 30; at 25 per page that gives 30 / 25 = 1, whose range 25–49 contains
            // item 30. A requested size of 0 has already been raised to 1 above.
            var newPageIndex = (_currentPageIndex * oldItemsPerPage) / _itemsPerPage;
            _currentPageIndex = newPageIndex;

            if (LastPageIndex is not null && _currentPageIndex > LastPageIndex.Value)
                _currentPageIndex = LastPageIndex.Value;

            CurrentPageItemsChanged?.Invoke(this, EventArgs.Empty);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A negative count is stored as 0. If the current page index is pulled back to the last page,
    /// only TotalItemCountChanged is raised, not CurrentPageItemsChanged.
    /// </summary>
    public Task SetTotalItemCountAsync(int? totalItemCount)
    {
        var oldCount = _totalItemCount;
        TotalItemCount = totalItemCount;

        if (oldCount != _totalItemCount)
        {
            if (LastPageIndex is not null && _currentPageIndex > LastPageIndex.Value)
                _currentPageIndex = Math.Max(0, LastPageIndex.Value);

            TotalItemCountChanged?.Invoke(this, _totalItemCount);
        }

        return Task.CompletedTask;
    }

    public Task GoToFirstPageAsync() => SetCurrentPageIndexAsync(0);

    /// <summary>
    /// At page 0 this asks for -1, which is clamped back to 0, so no change happens and no event
    /// fires.
    /// </summary>
    public Task GoToPreviousPageAsync() => SetCurrentPageIndexAsync(_currentPageIndex - 1);

    public Task GoToNextPageAsync() => SetCurrentPageIndexAsync(_currentPageIndex + 1);

    /// <summary>
    /// Does nothing while the total is unknown, since there is no last page to go to.
    /// </summary>
    public Task GoToLastPageAsync()
    {
        if (LastPageIndex is null)
            return Task.CompletedTask;

        return SetCurrentPageIndexAsync(LastPageIndex.Value);
    }
}

/*
 * Renders pagination controls for an SxPaginationState: an item range or page label, first,
 * previous, numbered, next and last buttons, and a page-size select. Every control only calls the
 * state's navigation methods, and each handler does nothing while State is null. OnParametersSet
 * subscribes to the state's page-items and total-count events and switches subscriptions when a
 * different State instance arrives. Each event schedules a re-render, and Dispose removes the
 * current subscription. GetPageNumbers chooses which page indexes to show and marks gaps with -1.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Blazor Paginator component providing a set of navigation buttons to navigate between data pages.
/// </summary>
public class SxPaginator : SxComponentBase, IDisposable
{
    private const string ScopeAttribute = "brinorex-blazor";

    /// <summary>
    /// This is the State instance whose events are currently hooked. It is kept apart from State so
    /// the previous instance can still be unhooked after the parameter changes.
    /// </summary>
    private SxPaginationState? _subscribedState;

    /// <summary>
    /// Gets or sets the pagination state used to bind the paginator.
    /// </summary>
    [Parameter] public SxPaginationState? State { get; set; }

    /// <summary>
    /// Gets or sets whether to show the page information (e.g., "1 - 10 of 50").
    /// </summary>
    [Parameter] public bool ShowPageInfo { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to show the first/last page buttons.
    /// </summary>
    [Parameter] public bool ShowFirstLastButtons { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to show the page number buttons.
    /// </summary>
    [Parameter] public bool ShowPageNumbers { get; set; } = true;

    /// <summary>
    /// Gets or sets the maximum number of page buttons to display.
    /// </summary>
    [Parameter] public int MaxPageButtons { get; set; } = 5;

    /// <summary>
    /// Gets or sets whether to show the items-per-page selector.
    /// </summary>
    [Parameter] public bool ShowItemsPerPage { get; set; } = true;

    /// <summary>
    /// Gets or sets the items-per-page options.
    /// </summary>
    [Parameter] public int[] ItemsPerPageOptions { get; set; } = [10, 25, 50, 100];

    /// <summary>
    /// Gets or sets the template for the first page button content.
    /// </summary>
    [Parameter] public RenderFragment? FirstButtonContent { get; set; }

    /// <summary>
    /// Gets or sets the template for the previous page button content.
    /// </summary>
    [Parameter] public RenderFragment? PreviousButtonContent { get; set; }

    /// <summary>
    /// Gets or sets the template for the next page button content.
    /// </summary>
    [Parameter] public RenderFragment? NextButtonContent { get; set; }

    /// <summary>
    /// Gets or sets the template for the last page button content.
    /// </summary>
    [Parameter] public RenderFragment? LastButtonContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetClass());
        builder.AddAttribute(3, "style", CombineStyle(Style));
        builder.AddAttribute(4, "title", Title);
        builder.AddAttribute(5, "role", "navigation");
        builder.AddAttribute(6, "aria-label", "Pagination");
        builder.AddMultipleAttributes(7, AdditionalAttributes);
        builder.AddAttribute(8, ScopeAttribute);

        if (ShowPageInfo)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "sx-paginator-info");
            builder.AddAttribute(11, ScopeAttribute);
            // With a known total, the range comes from the zero-based page index. For example,
            // index 2 with 10 per page and 25 items gives first 21 and last min(30, 25) = 25,
            // shown as "21 - 25 of 25". Without a total only the one-based page number is shown,
            // which is "Page 1" when State is null.
            if (State?.TotalItemCount is int totalItems)
            {
                int firstItem = State.CurrentPageIndex * State.ItemsPerPage + 1;
                int lastItem = Math.Min(firstItem + State.ItemsPerPage - 1, totalItems);
                builder.OpenElement(12, "span");
                builder.AddAttribute(13, ScopeAttribute);
                builder.AddContent(14, firstItem);
                builder.AddContent(15, " - ");
                builder.AddContent(16, lastItem);
                builder.AddContent(17, " of ");
                builder.AddContent(18, totalItems);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, ScopeAttribute);
                builder.AddContent(21, "Page ");
                builder.AddContent(22, (State?.CurrentPageIndex ?? 0) + 1);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "sx-paginator-controls");
        builder.AddAttribute(25, ScopeAttribute);

        if (ShowFirstLastButtons)
        {
            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "class", "sx-paginator-btn");
            // Comparing with true disables the button both when State is null and when there is no
            // previous page. Blazor leaves out a disabled attribute whose value is false.
            builder.AddAttribute(28, "disabled", State?.HasPreviousPage != true);
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToFirstPageAsync));
            builder.AddAttribute(30, "aria-label", "First page");
            builder.AddAttribute(31, "title", "First page");
            builder.AddAttribute(32, ScopeAttribute);
            builder.AddContent(33, FirstButtonContent ?? (content => content.AddMarkupContent(34, "<span brinorex-blazor>⏮</span>")));
            builder.CloseElement();
        }

        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "class", "sx-paginator-btn");
        builder.AddAttribute(37, "disabled", State?.HasPreviousPage != true);
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToPreviousPageAsync));
        builder.AddAttribute(39, "aria-label", "Previous page");
        builder.AddAttribute(40, "title", "Previous page");
        builder.AddAttribute(41, ScopeAttribute);
        builder.AddContent(42, PreviousButtonContent ?? (content => content.AddMarkupContent(43, "<span brinorex-blazor>◀</span>")));
        builder.CloseElement();

        // Numbered buttons need a known page count. With an unknown total only the arrow buttons
        // remain.
        if (ShowPageNumbers && State?.TotalPages is not null)
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "sx-paginator-pages");
            builder.AddAttribute(46, ScopeAttribute);
            foreach (int page in GetPageNumbers())
            {
                // -1 is the value GetPageNumbers yields for a gap, and it is rendered as a
                // non-clickable ellipsis.
                if (page == -1)
                {
                    builder.AddMarkupContent(47, "<span class=\"sx-paginator-ellipsis\" brinorex-blazor>...</span>");
                }
                else
                {
                    bool isCurrent = page == State.CurrentPageIndex;
                    builder.OpenElement(48, "button");
                    // A non-current page keeps a trailing space in its class value. aria-current
                    // is null there, so that attribute is left out.
                    builder.AddAttribute(49, "class", "sx-paginator-page " + (isCurrent ? "sx-paginator-page--active" : ""));
                    // The foreach variable is fresh on each iteration, so each button's lambda
                    // goes to its own page index, which is shown one-based.
                    builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(page)));
                    builder.AddAttribute(51, "aria-label", "Page " + (page + 1));
                    builder.AddAttribute(52, "aria-current", isCurrent ? "page" : null);
                    builder.AddAttribute(53, ScopeAttribute);
                    builder.AddContent(54, page + 1);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }

        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "class", "sx-paginator-btn");
        builder.AddAttribute(57, "disabled", State?.HasNextPage != true);
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToNextPageAsync));
        builder.AddAttribute(59, "aria-label", "Next page");
        builder.AddAttribute(60, "title", "Next page");
        builder.AddAttribute(61, ScopeAttribute);
        builder.AddContent(62, NextButtonContent ?? (content => content.AddMarkupContent(63, "<span brinorex-blazor>▶</span>")));
        builder.CloseElement();

        if (ShowFirstLastButtons)
        {
            builder.OpenElement(64, "button");
            builder.AddAttribute(65, "class", "sx-paginator-btn");
            builder.AddAttribute(66, "disabled", State?.HasNextPage != true);
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToLastPageAsync));
            builder.AddAttribute(68, "aria-label", "Last page");
            builder.AddAttribute(69, "title", "Last page");
            builder.AddAttribute(70, ScopeAttribute);
            builder.AddContent(71, LastButtonContent ?? (content => content.AddMarkupContent(72, "<span brinorex-blazor>⏭</span>")));
            builder.CloseElement();
        }

        builder.CloseElement();

        // The selector is hidden entirely when the options array is empty.
        if (ShowItemsPerPage && ItemsPerPageOptions.Any())
        {
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "sx-paginator-per-page");
            builder.AddAttribute(75, ScopeAttribute);
            builder.AddMarkupContent(76, "<label class=\"sx-paginator-per-page-label\" brinorex-blazor>Items per page:</label>");
            builder.OpenElement(77, "select");
            builder.AddAttribute(78, "class", "sx-paginator-select");
            builder.AddAttribute(79, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnItemsPerPageChange));
            builder.AddAttribute(80, ScopeAttribute);
            foreach (int option in ItemsPerPageOptions)
            {
                builder.OpenElement(81, "option");
                builder.AddAttribute(82, "value", option);
                // Marks the option that equals the state's current page size. With a null State no
                // option is marked.
                builder.AddAttribute(83, "selected", option == State?.ItemsPerPage);
                builder.AddAttribute(84, ScopeAttribute);
                builder.AddContent(85, option);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The comparison is by reference, so passing the same state object again keeps the existing
    /// handlers. A new object first has the old one unhooked, and a null State only unhooks.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!ReferenceEquals(_subscribedState, State))
        {
            Unsubscribe();
            _subscribedState = State;
            if (_subscribedState is not null)
            {
                _subscribedState.CurrentPageItemsChanged += HandleStateChanged;
                _subscribedState.TotalItemCountChanged += HandleTotalItemCountChanged;
            }
        }
    }

    private void HandleStateChanged(object? sender, EventArgs e)
    {
        // The event may be raised outside the renderer's synchronization context, so the re-render
        // goes through InvokeAsync. The task is discarded, so whoever raises the event does not
        // wait for rendering.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The count carried by the event is not used, because rendering reads it again from State.
    /// </summary>
    private void HandleTotalItemCountChanged(object? sender, int? e)
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The field is cleared too, so a later call, such as Dispose after State became null, does
    /// nothing.
    /// </summary>
    private void Unsubscribe()
    {
        if (_subscribedState is not null)
        {
            _subscribedState.CurrentPageItemsChanged -= HandleStateChanged;
            _subscribedState.TotalItemCountChanged -= HandleTotalItemCountChanged;
            _subscribedState = null;
        }
    }

    public void Dispose()
    {
        Unsubscribe();
    }

    private string GetClass()
    {
        List<string> classes = new List<string> { "sx-paginator" };
        if (!string.IsNullOrEmpty(Class))
            classes.Add(Class);
        return string.Join(" ", classes);
    }

    /// <summary>
    /// Yields zero-based page indexes plus -1 for each ellipsis, and always includes the first and
    /// last page once the total exceeds MaxPageButtons. halfShown is the number of neighbours kept
    /// on each side of the current page. Example with 20 pages and MaxPageButtons 5, where
    /// halfShown is 1: index 10 gives 0, -1, 9, 10, 11, -1, 19; index 0 gives 0, 1, 2, 3, -1, 19;
    /// index 19 gives 0, -1, 16, 17, 18, 19.
    /// </summary>
    private IEnumerable<int> GetPageNumbers()
    {
        if (State?.TotalPages is null)
            yield break;

        int totalPages = State.TotalPages.Value;
        int currentPage = State.CurrentPageIndex;
        int maxShown = MaxPageButtons;

        // When there are few enough pages, every index is listed and no ellipsis is needed. Zero
        // pages yields nothing.
        if (totalPages <= maxShown)
        {
            for (int i = 0; i < totalPages; i++)
                yield return i;
            yield break;
        }

        yield return 0;

        int halfShown = (maxShown - 3) / 2;
        int startIndex = Math.Max(1, currentPage - halfShown);
        int endIndex = Math.Min(totalPages - 2, currentPage + halfShown);

        // Near the start the run is fixed to indexes 1 through MaxPageButtons - 2. Near the end it
        // is fixed to the last MaxPageButtons - 2 indexes before the final page, so the run does
        // not shrink at either edge.
        if (currentPage <= halfShown + 1)
            endIndex = maxShown - 2;
        if (currentPage >= totalPages - halfShown - 2)
            startIndex = totalPages - maxShown + 1;

        if (startIndex > 1)
        {
            yield return -1; // ellipsis
        }

        for (int i = startIndex; i <= endIndex; i++)
            yield return i;

        // An ellipsis is needed only when the run stops before the second-to-last index. The last
        // page follows in both branches.
        if (endIndex < totalPages - 2)
        {
            yield return -1; // ellipsis
            yield return totalPages - 1;
        }
        else
        {
            yield return totalPages - 1;
        }
    }

    /// <summary>
    /// Each navigation handler returns a completed task when State is null, so clicks on a
    /// paginator without a state do nothing.
    /// </summary>
    private Task GoToFirstPageAsync()
    {
        return State?.GoToFirstPageAsync() ?? Task.CompletedTask;
    }

    private Task GoToPreviousPageAsync()
    {
        return State?.GoToPreviousPageAsync() ?? Task.CompletedTask;
    }

    private Task GoToNextPageAsync()
    {
        return State?.GoToNextPageAsync() ?? Task.CompletedTask;
    }

    private Task GoToLastPageAsync()
    {
        return State?.GoToLastPageAsync() ?? Task.CompletedTask;
    }

    private Task GoToPageAsync(int page)
    {
        return State?.SetCurrentPageIndexAsync(page) ?? Task.CompletedTask;
    }

    private async Task OnItemsPerPageChange(ChangeEventArgs e)
    {
        // The select reports its value as text. Anything that does not parse as an integer is
        // ignored, as is any change made while State is null.
        if (State is not null && int.TryParse(e.Value?.ToString(), out int itemsPerPage))
        {
            await State.SetItemsPerPageAsync(itemsPerPage);
        }
    }
}

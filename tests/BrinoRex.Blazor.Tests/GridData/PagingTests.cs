/*
 * Tests check that SxPaginator shows and moves through the pages of an SxPaginationState, and that
 * the state clamps a bad page size and an out-of-range page.
 */
using BrinoRex.Blazor.Components;
using Bunit;
using Xunit;

namespace BrinoRex.Blazor.Tests.GridData;

public class PagingTests : GridDataTestContext
{
    [Fact]
    public async Task Paginator_moves_through_the_pages_of_its_state()
    {
        var state = new SxPaginationState(10);
        var cut = Render<SxPaginator>(p => p.Add(x => x.State, state));
        // 25 items at 10 per page make three pages, indexes 0 to 2.
        await cut.InvokeAsync(() => state.SetTotalItemCountAsync(25));

        Assert.Contains("1 - 10 of 25", cut.Find(".sx-paginator-info").TextContent);
        cut.Find("button[aria-label='Next page']").Click();
        Assert.Contains("11 - 20 of 25", cut.Find(".sx-paginator-info").TextContent);
        cut.Find("button[aria-label='Last page']").Click();
        Assert.Contains("21 - 25 of 25", cut.Find(".sx-paginator-info").TextContent);
        // The last page is partial, 21 to 25, and Next is disabled there.
        Assert.True(cut.Find("button[aria-label='Next page']").HasAttribute("disabled"));
    }

    [Fact]
    public async Task Pagination_state_keeps_a_bad_page_size_at_one_and_clamps_the_page()
    {
        var state = new SxPaginationState();
        await state.SetItemsPerPageAsync(0);
        // A page size of 0 is raised to 1.
        Assert.Equal(1, state.ItemsPerPage);

        await state.SetItemsPerPageAsync(10);
        await state.SetTotalItemCountAsync(25);
        await state.SetCurrentPageIndexAsync(99);
        // Page 99 is clamped to the last index, 2.
        Assert.Equal(2, state.CurrentPageIndex);

        // A smaller total moves a page that no longer exists back to the last one.
        await state.SetTotalItemCountAsync(5);
        // Five items fit on one page, so the index falls to 0 and there is no next page.
        Assert.Equal(0, state.CurrentPageIndex);
        Assert.False(state.HasNextPage);
    }
}

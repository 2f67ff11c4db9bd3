/*
 * Tests the command bar's overflow handling and its search item. These parts depend on browser
 * scripts, which the bUnit context from MenusOverlaysContext.Create does not run. Instead, the
 * tests call ApplyAdaptiveLayout and ApplyAdaptiveState inside InvokeAsync with the replies those
 * scripts would send, so re-rendering happens on the renderer's dispatcher. Each test then checks
 * the callbacks and markup that result.
 */
using BrinoRex.Blazor.Components;
using Bunit;
using Xunit;
using static BrinoRex.Blazor.Components.SxCommandBar;

namespace BrinoRex.Blazor.Tests.MenusOverlays;

public class CommandBarTests
{
    [Fact]
    public async Task CommandBar_moves_the_items_that_do_not_fit_into_overflow_and_ignores_stale_replies()
    {
        using var ctx = MenusOverlaysContext.Create();
        var clicked = new List<string>();
        // Holds the payload of the most recent OnOverflowChanged call.
        CommandBarOverflowState? state = null;
        var cut = ctx.Render<SxCommandBar>(p => p
            .Add(b => b.OnOverflowChanged, s => state = s)
            .AddChildContent<SxCommandItem>(i => i.Add(x => x.Label, "New").Add(x => x.Icon, "plus").Add(x => x.OnClick, () => clicked.Add("new")))
            .AddChildContent<SxCommandItem>(i => i.Add(x => x.Label, "Share").Add(x => x.Icon, "share"))
            .AddChildContent<SxCommandItem>(i => i.Add(x => x.Label, "Delete").Add(x => x.Icon, "trash")));

        // Lists each child item's id and index, which the test uses to build the fake layout
        // replies.
        var info = cut.Instance.GetItemInfo();
        Assert.Equal(3, info.Length);
        // An "init" interop call shows the bar hands itself to its script when it first renders.
        Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "init");

        // What the overflow script reports when the bar is too narrow for the last item.
        await cut.InvokeAsync(() => cut.Instance.ApplyAdaptiveLayout(
            info.Select(i => new AdaptiveLayoutResult { ItemId = i.ItemId, IsOverflowed = i.Index == 2 }).ToArray(), requestId: 2));
        // Only index 2 ("Delete") is flagged, so one item is counted as overflowed.
        Assert.Equal(1, state!.OverflowedItemCount);
        Assert.True(state.HasOverflowedItems);

        // A reply computed before the latest one (lower request id) is dropped.
        await cut.InvokeAsync(() => cut.Instance.ApplyAdaptiveLayout(
            info.Select(i => new AdaptiveLayoutResult { ItemId = i.ItemId }).ToArray(), requestId: 1));
        // Request id 1 is lower than the 2 already applied, so this all-visible reply is dropped
        // and the count stays at 1.
        Assert.Equal(1, state.OverflowedItemCount);

        // "New" is still visible in the bar, and its OnClick runs.
        cut.FindAll("button").First(b => b.TextContent.Contains("New")).Click();
        Assert.Equal(new[] { "new" }, clicked);
    }

    [Fact]
    public async Task CommandBarSearch_searches_inline_and_when_narrow_from_a_popover_that_closes_after_the_search()
    {
        using var ctx = MenusOverlaysContext.Create();
        var searches = new List<string>();
        var cut = ctx.Render<SxCommandBarSearch>(p => p
            .Add(s => s.Placeholder, "Find files")
            .Add(s => s.OnSearch, q => searches.Add(q)));

        // Typing only updates the query. The Enter key on the next line is what raises OnSearch
        // with "budget".
        cut.Find(".sx-commandbar-search__presentation--inline input").Input("budget");
        cut.Find(".sx-commandbar-search__presentation--inline input").KeyDown("Enter");

        // Inline there is no popover to open.
        await cut.InvokeAsync(() => cut.Instance.OpenAsync());
        // The search is still in its inline presentation, so OpenAsync leaves the open class off.
        Assert.DoesNotContain("sx-commandbar-search--open", cut.Find(".sx-commandbar-search").ClassList);

        // The command bar moves the item to its compact (button) presentation when narrow.
        await cut.InvokeAsync(() => cut.Instance.ApplyAdaptiveState(1, visible: true));
        // After switching to compact, the button opens the popover. Opening is asynchronous, so
        // the class is awaited rather than checked at once.
        cut.Find(".sx-commandbar-search__presentation--compact button").Click();
        cut.WaitForAssertion(() => Assert.Contains("sx-commandbar-search--open", cut.Find(".sx-commandbar-search").ClassList), MenusOverlaysContext.Wait);
        // The compact button reports the open popover through aria-expanded.
        Assert.Equal("true", cut.Find(".sx-commandbar-search__presentation--compact button").GetAttribute("aria-expanded"));

        cut.Find(".sx-commandbar-search__popover-content input").Input("invoices");
        cut.Find(".sx-commandbar-search__popover-content input").KeyDown("Enter");

        // Both queries arrive in order, one from the inline field and one from the popover.
        Assert.Equal(new[] { "budget", "invoices" }, searches);
        // The popover closes on its own after the search, again asynchronously.
        cut.WaitForAssertion(() => Assert.DoesNotContain("sx-commandbar-search--open", cut.Find(".sx-commandbar-search").ClassList), MenusOverlaysContext.Wait);
    }
}

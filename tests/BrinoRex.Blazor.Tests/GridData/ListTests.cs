/*
 * Tests render the list components under GridDataTestContext. SxPickList hides items already in
 * the target and moves the selected ones across. SxSortableList reorders on a JS drop and ignores
 * an out-of-range index. SxInfiniteList asks for more items on scroll unless disabled.
 * SxVirtualCollectionViewport renders only a window of a long list, or its empty content when
 * there are no items.
 */
using BrinoRex.Blazor.Components;
using Bunit;
using Microsoft.AspNetCore.Components;
using Xunit;

namespace BrinoRex.Blazor.Tests.GridData;

public class ListTests : GridDataTestContext
{
    /// <summary>
    /// Labels are the upper-cased values, so value and label can be told apart.
    /// </summary>
    private static SxPickListItem Item(string value, bool disabled = false) =>
        new() { Value = value, Label = value.ToUpperInvariant(), Disabled = disabled };

    [Fact]
    public void PickList_moves_the_selected_items_to_the_target()
    {
        IReadOnlyList<SxPickListItem>? target = null;
        SxPickListMoveEventArgs? move = null;
        var cut = Render<SxPickList>(p => p
            .Add(x => x.SourceItems, new[] { Item("a"), Item("b"), Item("c", disabled: true) })
            .Add(x => x.TargetItems, new[] { Item("b") })
            .Add(x => x.TargetItemsChanged, items => target = items)
            .Add(x => x.OnMove, e => move = e));

        var sourceOptions = cut.FindAll(".sx-pick-list__pane")[0].QuerySelectorAll("[role=option]");
        Assert.Equal(2, sourceOptions.Length); // b is already in the target
        // The second source option is the disabled "c".
        Assert.True(sourceOptions[1].HasAttribute("disabled"));

        // Selects the first source option, "a", before pressing the move button.
        cut.FindAll(".sx-pick-list__pane")[0].QuerySelector("[role=option]")!.Click();
        cut.Find("button[aria-label='Move to target']").Click();

        // The moved item is appended after the target's existing "b", and the callback receives
        // the new list.
        Assert.Equal(new[] { "b", "a" }, target!.Select(i => i.Value));
        Assert.Equal(SxPickListMoveDirection.ToTarget, move!.Direction);
    }

    [Fact]
    public async Task SortableList_reorders_on_a_drop_and_ignores_an_out_of_range_index()
    {
        var updates = new List<SortableListEventArgs<string>>();
        var cut = Render<SxSortableList<string>>(p => p
            .Add(x => x.Items, new[] { "one", "two", "three" })
            .Add(x => x.ItemKey, s => s)
            .Add(x => x.ItemTemplate, s => b => b.AddContent(0, s))
            .Add(x => x.OnUpdate, e => updates.Add(e)));

        Assert.Equal(3, cut.FindAll(".sx-sortable-item").Count);
        // Moving index 0 to 2 turns one, two, three into two, three, one.
        await cut.InvokeAsync(() => cut.Instance.OnJsUpdate(0, 2));
        // Index 5 is past the end of three items, so this drop produces no update.
        await cut.InvokeAsync(() => cut.Instance.OnJsUpdate(0, 5));

        var update = Assert.Single(updates);
        Assert.Equal(new[] { "two", "three", "one" }, update.NewItems);
    }

    [Fact]
    public void SortableList_reorders_equal_items_without_an_item_key()
    {
        // No ItemKey is set, and "one" appears twice.
        var cut = Render<SxSortableList<string>>(p => p
            .Add(x => x.Items, new[] { "one", "two", "one" })
            .Add(x => x.ItemTemplate, s => b => b.AddContent(0, s)));

        // The host hands the reordered list back after a drop.
        cut.Render(p => p.Add(x => x.Items, new[] { "two", "one", "one" }));
        // The rendered order follows the new list even though two items are equal.
        Assert.Equal(new[] { "two", "one", "one" }, cut.FindAll(".sx-sortable-item").Select(e => e.TextContent));
    }

    [Fact]
    public async Task InfiniteList_asks_for_more_items_when_its_sentinel_scrolls_into_view_unless_disabled()
    {
        // Mocks the module the list imports to watch its sentinel.
        var module = JSInterop.SetupModule("./_content/BrinoRex.Blazor/js/sx-infinite-list.js");
        // One counter is shared by both lists, so its final value covers both.
        var loads = 0;
        var cut = Render<SxInfiniteList<string>>(p => p
            .Add(x => x.Items, new[] { "a", "b", "c" })
            .Add(x => x.ItemContent, s => b => b.AddContent(0, s))
            .Add(x => x.OnLoadMore, () => loads++));
        // The module watches the sentinel and calls HandleScroll when it comes into view.
        module.VerifyInvoke("observe");
        await cut.InvokeAsync(() => cut.Instance.HandleScroll(EventArgs.Empty));

        var disabled = Render<SxInfiniteList<string>>(p => p
            .Add(x => x.Items, new[] { "a" })
            .Add(x => x.ItemContent, s => b => b.AddContent(0, s))
            .Add(x => x.Disabled, true)
            .Add(x => x.OnLoadMore, () => loads++));
        // A disabled list ignores the scroll, so loads stays at the one from the first list.
        await disabled.InvokeAsync(() => disabled.Instance.HandleScroll(EventArgs.Empty));

        Assert.Equal(1, loads);
    }

    [Fact]
    public async Task VirtualCollection_renders_only_the_rows_in_view()
    {
        // Gives 500 rows of 50 px each, with two rows of overscan.
        var items = Enumerable.Range(1, 500).Select(i => $"row {i}").ToArray();
        var cut = Render<SxVirtualCollectionViewport<string>>(p => p
            .Add(x => x.Items, items)
            .Add(x => x.ItemKey, s => s)
            .Add(x => x.ViewMode, SxVirtualCollectionViewMode.List)
            .Add(x => x.ListItemSizePx, 50)
            .Add(x => x.ListOverscanCount, 2)
            .Add(x => x.ListItemTemplate, ctx => b => b.AddContent(0, $"{ctx.Index}:{ctx.Item}")));

        await cut.InvokeAsync(() => cut.Instance.OnViewportMetricsChanged(5000, 200, 1, false));
        var rows = cut.FindAll(".sx-virtual-collection-window > div");
        // Only a small window of the 500 rows is rendered.
        Assert.InRange(rows.Count, 1, 20);
        // Index 100 is 5000 / 50 px. The pipes make the match exact, so "100:row 1010" could not
        // pass.
        Assert.Contains("|100:row 101|", "|" + string.Join("|", rows.Select(r => r.TextContent)) + "|");

        var empty = Render<SxVirtualCollectionViewport<string>>(p => p
            .Add(x => x.Items, Array.Empty<string>())
            .Add(x => x.EmptyContent, (RenderFragment)(b => b.AddContent(0, "nothing"))));
        // With no items, the viewport shows EmptyContent.
        Assert.Equal("nothing", empty.Find("[data-sx-virtual-collection-viewport]").TextContent);
    }
}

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
        CommandBarOverflowState? state = null;
        var cut = ctx.Render<SxCommandBar>(p => p
            .Add(b => b.OnOverflowChanged, s => state = s)
            .AddChildContent<SxCommandItem>(i => i.Add(x => x.Label, "New").Add(x => x.Icon, "plus").Add(x => x.OnClick, () => clicked.Add("new")))
            .AddChildContent<SxCommandItem>(i => i.Add(x => x.Label, "Share").Add(x => x.Icon, "share"))
            .AddChildContent<SxCommandItem>(i => i.Add(x => x.Label, "Delete").Add(x => x.Icon, "trash")));

        var info = cut.Instance.GetItemInfo();
        Assert.Equal(3, info.Length);
        Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "init");

        // What the overflow script reports when the bar is too narrow for the last item.
        await cut.InvokeAsync(() => cut.Instance.ApplyAdaptiveLayout(
            info.Select(i => new AdaptiveLayoutResult { ItemId = i.ItemId, IsOverflowed = i.Index == 2 }).ToArray(), requestId: 2));
        Assert.Equal(1, state!.OverflowedItemCount);
        Assert.True(state.HasOverflowedItems);

        // A reply computed before the latest one (lower request id) is dropped.
        await cut.InvokeAsync(() => cut.Instance.ApplyAdaptiveLayout(
            info.Select(i => new AdaptiveLayoutResult { ItemId = i.ItemId }).ToArray(), requestId: 1));
        Assert.Equal(1, state.OverflowedItemCount);

        cut.FindAll("button").First(b => b.TextContent.Contains("New")).Click();
        Assert.Equal(new[] { "new" }, clicked);
    }
}

using BrinoRex.Blazor.Components;
using Bunit;
using Xunit;

namespace BrinoRex.Blazor.Tests.MenusOverlays;

public class MenuTests
{
    [Fact]
    public void MenuButton_opens_and_choosing_an_item_fires_its_callback_and_closes()
    {
        using var ctx = MenusOverlaysContext.Create();
        var chosen = new List<string>();
        MenuChangeEventArgs? change = null;
        var cut = ctx.Render<SxMenuButton>(p => p
            .Add(m => m.TriggerText, "File")
            .Add(m => m.OnMenuChanged, e => change = e)
            .AddChildContent<SxMenuItem>(i => i.Add(x => x.Text, "Open").Add(x => x.Value, "open").Add(x => x.OnClick, () => chosen.Add("open")))
            .AddChildContent<SxMenuItem>(i => i.Add(x => x.Text, "Save").Add(x => x.Value, "save").Add(x => x.OnClick, () => chosen.Add("save"))));

        Assert.Empty(cut.FindAll("[role=menuitem]"));

        cut.Find("button").Click();
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("[role=menuitem]").Count), TimeSpan.FromSeconds(5));
        // The menu stays hidden until it has been placed next to its trigger.
        cut.WaitForAssertion(() => Assert.DoesNotContain("hidden", cut.Find("[role=menu]").GetAttribute("style") ?? ""), TimeSpan.FromSeconds(5));

        cut.FindAll("[role=menuitem]")[1].Click();

        cut.WaitForAssertion(() => Assert.Equal(new[] { "save" }, chosen), TimeSpan.FromSeconds(5));
        Assert.Equal("Save", change?.Text);
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("[role=menuitem]")), TimeSpan.FromSeconds(5));
    }
}

using BrinoRex.Blazor.Components;
using Bunit;
using Microsoft.AspNetCore.Components;
using Xunit;

namespace BrinoRex.Blazor.Tests.MenusOverlays;

public class LayoutTests
{
    [Fact]
    public void DockLayout_places_panels_by_area_and_collapses_them_from_the_header()
    {
        using var ctx = MenusOverlaysContext.Create();
        SxDockLayoutState? saved = null;
        var cut = ctx.Render<SxDockLayout>(p => p
            .Add(d => d.StateChanged, s => saved = s)
            .Add(d => d.CenterContent, (RenderFragment)(b => b.AddContent(0, "Editor")))
            .AddChildContent<SxDockPanel>(d => d.Add(x => x.PanelId, "files").Add(x => x.Area, SxDockArea.Left).Add(x => x.HeaderText, "Files").AddChildContent("file tree"))
            .AddChildContent<SxDockPanel>(d => d.Add(x => x.PanelId, "log").Add(x => x.Area, SxDockArea.Bottom).Add(x => x.HeaderText, "Output").AddChildContent("build log")));

        Assert.Contains("file tree", cut.Find(".sx-dock-layout__area--left").TextContent);
        Assert.Contains("build log", cut.Find(".sx-dock-layout__area--bottom").TextContent);
        Assert.Contains("Editor", cut.Find(".sx-dock-layout__center").TextContent);

        cut.Find("#log .sx-dock-panel__collapse").Click();

        Assert.DoesNotContain("build log", cut.Markup);
        Assert.False(saved!.Panels.Single(s => s.Id == "log").IsOpen);
        Assert.True(saved.Panels.Single(s => s.Id == "files").IsOpen);
    }

    [Fact]
    public async Task Splitter_reports_the_dragged_position_and_panel_sizes()
    {
        using var ctx = MenusOverlaysContext.Create();
        double? position = null;
        SxSplitterPanelSizesChangedEventArgs? sizes = null;
        var cut = ctx.Render<SxSplitter>(p => p
            .Add(s => s.Position, 50)
            .Add(s => s.PositionChanged, v => position = v)
            .Add(s => s.PanelSizesChanged, e => sizes = e)
            .Add(s => s.Panel1, (RenderFragment)(b => b.AddContent(0, "Folders")))
            .Add(s => s.Panel2, (RenderFragment)(b => b.AddContent(0, "Files"))));

        Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "sx_splitter.init");

        // What the browser script sends when a drag ends.
        await cut.InvokeAsync(() => cut.Instance.UpdatePosition(30, 240, 560));

        Assert.Equal(30, position);
        Assert.Equal(240, sizes!.Panel1Size);
        Assert.Equal("30", cut.Find("[role=separator]").GetAttribute("aria-valuenow"));
    }

    [Fact]
    public async Task ResponsiveGrid_takes_the_reported_column_count_within_MaxColumns()
    {
        using var ctx = MenusOverlaysContext.Create();
        var cut = ctx.Render<SxResponsiveGrid<string>>(p => p
            .Add(g => g.Items, new[] { "a", "b", "c", "d", "e" })
            .Add(g => g.MaxColumns, 4)
            .Add(g => g.ItemTemplate, item => b => b.AddContent(0, item)));

        await cut.InvokeAsync(() => cut.Instance.UpdateColumnsAsync(3));
        Assert.Contains("--sx-responsive-grid-columns: 3", cut.Find(".sx-responsive-grid").GetAttribute("style"));

        // A bad report (wider than allowed, or zero) is clamped.
        await cut.InvokeAsync(() => cut.Instance.UpdateColumnsAsync(20));
        Assert.Contains("--sx-responsive-grid-columns: 4", cut.Find(".sx-responsive-grid").GetAttribute("style"));
        await cut.InvokeAsync(() => cut.Instance.UpdateColumnsAsync(0));
        Assert.Contains("--sx-responsive-grid-columns: 1", cut.Find(".sx-responsive-grid").GetAttribute("style"));
    }

    [Fact]
    public void FabMenu_item_click_is_reported_and_closes_the_menu_but_disabled_items_do_nothing()
    {
        using var ctx = MenusOverlaysContext.Create();
        var items = new[]
        {
            new SxFabMenuItem { Label = "New note", Icon = "note" },
            new SxFabMenuItem { Label = "Archive", Icon = "box", Disabled = true }
        };
        var clicked = new List<string>();
        var cut = ctx.Render<SxFabMenu>(p => p
            .Add(f => f.Items, items)
            .Add(f => f.OnItemClick, e => clicked.Add(e.Item.Label)));

        Assert.Empty(cut.FindAll(".sx-fab-menu__items"));
        cut.Find(".sx-fab-menu__trigger").Click();
        var buttons = cut.FindAll(".sx-fab-menu__item");
        Assert.Equal(2, buttons.Count);

        buttons[1].Click();
        Assert.Empty(clicked);

        cut.FindAll(".sx-fab-menu__item")[0].Click();
        Assert.Equal(new[] { "New note" }, clicked);
        Assert.Empty(cut.FindAll(".sx-fab-menu__items"));
    }

    [Fact]
    public void Progress_clamps_an_out_of_range_value_and_a_bad_range_renders_empty()
    {
        using var ctx = MenusOverlaysContext.Create();
        var cut = ctx.Render<SxProgress>(p => p.Add(x => x.Value, 150).Add(x => x.Max, 100));
        Assert.Contains("--sx-progress-percent: 100%", cut.Find("[role=progressbar]").GetAttribute("style"));

        cut.Render(p => p.Add(x => x.Value, 5).Add(x => x.Min, 10).Add(x => x.Max, 10));
        Assert.Contains("--sx-progress-percent: 0%", cut.Find("[role=progressbar]").GetAttribute("style"));

        cut.Render(p => p.Add(x => x.Value, (double?)null));
        Assert.Contains("sx-is-indeterminate", cut.Find("[role=progressbar]").ClassList);
    }
}

/*
 * Exercises the SxDesktop model through its public methods and checks the rendered widget grid
 * through its data attributes. RenderDesktop renders the desktop, waits for OnReady to hand over
 * the model and sets the viewport before any widget work. Model calls run inside InvokeAsync so
 * they execute on the renderer's dispatcher, and WaitForAssertion covers the re-renders that
 * follow them. Layouts from earlier visits are fed in through localStorage.getItem setups keyed by
 * surface and profile.
 */
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Desktop;
using Bunit;
using Xunit;

namespace BrinoRex.Blazor.Tests.DesktopApp;

public class DesktopTests : DesktopAppTestContext
{
    /// <summary>
    /// Returns the rendered desktop and its model. The surface becomes the SurfaceKey, which the
    /// storage key includes, so each test uses its own surface to keep layouts apart.
    /// </summary>
    private (IRenderedComponent<SxDesktop> Cut, SxDesktopModel Model) RenderDesktop(string surface, bool emulation = false)
    {
        SxDesktopModel? model = null;
        var cut = Render<SxDesktop>(p => p
            .Add(x => x.SurfaceKey, surface)
            .Add(x => x.AllowEmulation, emulation)
            .Add(x => x.OnReady, m => model = m));
        // The model exists only once OnReady has fired, so the helper waits for it before using
        // it.
        cut.WaitForAssertion(() => Assert.NotNull(model));
        // Sets a 1200 by 800 viewport before any test adds widgets.
        cut.InvokeAsync(() => model!.SetViewport(1200, 800, 8));
        return (cut, model!);
    }

    [Fact]
    public void Desktop_adds_moves_resizes_and_removes_widgets_from_the_registry()
    {
        var (cut, model) = RenderDesktop("t-edit");

        string? clock = null, notes = null;
        // AddWidget returns the new instance id, or null when no definition has that id.
        cut.InvokeAsync(() =>
        {
            clock = model.AddWidget("clock");
            notes = model.AddWidget("notes", "Wide");
        });
        Assert.NotNull(clock);
        Assert.NotNull(notes);
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".sx-widget[data-sx-widget-definition-id]").Count));
        Assert.Contains("Notes:" + notes, cut.Markup);
        // A Wide notes widget renders with data-sx-widget-w of 2.
        Assert.Equal("2", cut.Find(".sx-widget[data-sx-widget-definition-id=notes]").GetAttribute("data-sx-widget-w"));

        // An unknown widget and a size the widget has no class for change nothing.
        Assert.Null(cut.InvokeAsync(() => model.AddWidget("no-such-widget")).Result);
        // Huge names no size the widget supports, so ResizeWidget returns false and the layout is
        // unchanged.
        Assert.False(cut.InvokeAsync(() => model.ResizeWidget(clock!, "Huge")).Result);

        Assert.True(cut.InvokeAsync(() => model.MoveWidget(clock!, 3, 2)).Result);
        cut.WaitForAssertion(() => Assert.Equal("3", cut.Find(".sx-widget[data-sx-widget-definition-id=clock]").GetAttribute("data-sx-widget-column")));
        // After resizing to Large, the clock renders with data-sx-widget-h of 2.
        Assert.True(cut.InvokeAsync(() => model.ResizeWidget(clock!, "Large")).Result);
        cut.WaitForAssertion(() => Assert.Equal("2", cut.Find(".sx-widget[data-sx-widget-definition-id=clock]").GetAttribute("data-sx-widget-h")));

        Assert.True(cut.InvokeAsync(() => model.RemoveWidget(notes!)).Result);
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".sx-widget[data-sx-widget-definition-id]")));
        // A second removal of the same id finds nothing and returns false.
        Assert.False(cut.InvokeAsync(() => model.RemoveWidget(notes!)).Result);
    }

    [Fact]
    public void A_widget_added_at_a_cell_stays_at_that_cell()
    {
        var (cut, model) = RenderDesktop("t-add-at");

        cut.InvokeAsync(() =>
        {
            model.AddWidget("notes");
            // The clock is requested at column 3, row 1 after notes is already placed, and it must
            // keep that cell.
            model.AddWidget("clock", pageId: null, column: 3, row: 1);
        });
        cut.WaitForAssertion(() =>
        {
            var clock = cut.Find(".sx-widget[data-sx-widget-definition-id=clock]");
            Assert.Equal(("3", "1"), (clock.GetAttribute("data-sx-widget-column"), clock.GetAttribute("data-sx-widget-row")));
        });
    }

    [Fact]
    public void A_layout_saved_in_the_browser_comes_back_after_a_reload()
    {
        // What an earlier visit saved: the browser store keeps the desktop's layout in localStorage.
        JSInterop.Setup<string?>("localStorage.getItem", "sx.desktop.t-reload.native.layout").SetResult(
            """{"Version":1,"Pages":[{"PageId":"p1","Widgets":[{"InstanceId":"w1","DefinitionId":"notes","Size":"Wide","Column":1,"Row":0}]}]}""");

        // The stored JSON holds one Wide notes widget, w1. Its key joins the surface key and the
        // native profile, so the layout is read when the desktop first renders.
        var (cut, model) = RenderDesktop("t-reload");

        cut.WaitForAssertion(() => Assert.Contains("Notes:w1", cut.Markup));
        Assert.Equal(1, model.WidgetCount);
    }

    [Fact]
    public void Each_profile_keeps_its_own_layout()
    {
        var (cut, model) = RenderDesktop("t-profiles", emulation: true);
        // Emulation gives the model several profiles. fill is the one it opens on, and other is
        // any different profile.
        var fill = model.ActiveProfileId!;
        var other = model.Profiles.First(p => p.Id != fill).Id;

        cut.InvokeAsync(() => { model.AddWidget("clock"); model.AddWidget("notes"); });
        Assert.Equal(2, model.WidgetCount);

        // The other profile starts with its own empty layout, and the clock added there must not
        // reach the first profile's two widgets.
        Assert.True(cut.InvokeAsync(() => model.SwitchProfile(other)).Result);
        Assert.Equal(0, model.WidgetCount);
        cut.InvokeAsync(() => model.AddWidget("clock"));

        // An unknown profile id returns false and leaves the active profile as it was.
        Assert.False(cut.InvokeAsync(() => model.SwitchProfile("no-such-profile")).Result);
        Assert.True(cut.InvokeAsync(() => model.SwitchProfile(fill)).Result);
        Assert.Equal(2, model.WidgetCount);
        Assert.True(cut.InvokeAsync(() => model.SwitchProfile(other)).Result);
        Assert.Equal(1, model.WidgetCount);
    }

    [Fact]
    public void Another_profiles_layout_saved_in_the_browser_is_there_after_a_reload()
    {
        // What an earlier visit saved for a profile that is not the one the desktop opens on.
        JSInterop.Setup<string?>("localStorage.getItem", "sx.desktop.t-profile-reload.iphone-16-pro.layout").SetResult(
            """{"Version":1,"Pages":[{"PageId":"p1","Widgets":[{"InstanceId":"w1","DefinitionId":"notes","Size":"Wide","Column":1,"Row":0}]}]}""");

        // The saved layout belongs to a profile other than the opening one, so it must be loaded
        // when SwitchProfile selects that profile.
        var (cut, model) = RenderDesktop("t-profile-reload", emulation: true);
        Assert.NotEqual("iphone-16-pro", model.ActiveProfileId);

        Assert.True(cut.InvokeAsync(() => model.SwitchProfile("iphone-16-pro")).Result);
        Assert.Equal(1, model.WidgetCount);
        cut.WaitForAssertion(() => Assert.Contains("Notes:w1", cut.Markup));
    }

    [Fact]
    public void Widget_sizes_map_to_spans_and_rotate()
    {
        // WideLarge spans 3 columns by 2 rows. Rotate turns it into TallLarge, while Large rotates
        // to itself.
        Assert.Equal(new WidgetSpan(3, 2), WidgetSize.WideLarge.ToSpan());
        Assert.Equal(WidgetSize.TallLarge, WidgetSize.WideLarge.Rotate());
        Assert.Equal(WidgetSize.Large, WidgetSize.Large.Rotate());
        // FromSpan returns null for a 4 by 1 span because no size has that span. ExtraLarge
        // clamped to two columns gives a 2 by 3 span.
        Assert.Null(WidgetSizeExtensions.FromSpan(4, 1));
        // A span wider than the grid is cut to its column count.
        Assert.Equal(new WidgetSpan(2, 3), WidgetSize.ExtraLarge.ClampTo(2));
    }
}

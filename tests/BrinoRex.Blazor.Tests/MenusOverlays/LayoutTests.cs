/*
 * Tests the layout and presentation components: docking, splitting, grids, menus, progress,
 * buttons, cards, placeholders, pull to refresh, overflow and adaptive views. Every test builds
 * its own context with MenusOverlaysContext.Create and disposes it at the end. Components that
 * rely on a browser script are given the values that script would report, by calling their public
 * methods inside InvokeAsync so re-rendering happens on the renderer's dispatcher. The assertions
 * then read CSS variables, classes, ARIA attributes and callback payloads from the result.
 */
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Presentation;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.MenusOverlays;

public class LayoutTests
{
    [Fact]
    public void DockLayout_places_panels_by_area_and_collapses_them_from_the_header()
    {
        using var ctx = MenusOverlaysContext.Create();
        // Holds the last state the dock layout reported through StateChanged.
        SxDockLayoutState? saved = null;
        var cut = ctx.Render<SxDockLayout>(p => p
            .Add(d => d.StateChanged, s => saved = s)
            .Add(d => d.CenterContent, (RenderFragment)(b => b.AddContent(0, "Editor")))
            .AddChildContent<SxDockPanel>(d => d.Add(x => x.PanelId, "files").Add(x => x.Area, SxDockArea.Left).Add(x => x.HeaderText, "Files").AddChildContent("file tree"))
            .AddChildContent<SxDockPanel>(d => d.Add(x => x.PanelId, "log").Add(x => x.Area, SxDockArea.Bottom).Add(x => x.HeaderText, "Output").AddChildContent("build log")));

        Assert.Contains("file tree", cut.Find(".sx-dock-layout__area--left").TextContent);
        Assert.Contains("build log", cut.Find(".sx-dock-layout__area--bottom").TextContent);
        Assert.Contains("Editor", cut.Find(".sx-dock-layout__center").TextContent);

        // PanelId becomes the panel's element id, so "#log" scopes the collapse button to the
        // Output panel.
        cut.Find("#log .sx-dock-panel__collapse").Click();

        // The collapsed panel's content is removed from the markup, not just hidden.
        Assert.DoesNotContain("build log", cut.Markup);
        // Each panel appears in the saved state by its Id with an IsOpen flag, and only "log" was
        // closed.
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

        // The splitter registers itself with its script on first render.
        Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "sx_splitter.init");

        // What the browser script sends when a drag ends.
        await cut.InvokeAsync(() => cut.Instance.UpdatePosition(30, 240, 560));

        // The reported 30 reaches PositionChanged and the separator's aria-valuenow, and the first
        // panel's size arrives as 240.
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

        // 3 is within MaxColumns 4, so it is used as is.
        await cut.InvokeAsync(() => cut.Instance.UpdateColumnsAsync(3));
        Assert.Contains("--sx-responsive-grid-columns: 3", cut.Find(".sx-responsive-grid").GetAttribute("style"));

        // A bad report (wider than allowed, or zero) is clamped.
        await cut.InvokeAsync(() => cut.Instance.UpdateColumnsAsync(20));
        // 20 is over MaxColumns, so it is clamped down to 4.
        Assert.Contains("--sx-responsive-grid-columns: 4", cut.Find(".sx-responsive-grid").GetAttribute("style"));
        await cut.InvokeAsync(() => cut.Instance.UpdateColumnsAsync(0));
        // 0 is raised to 1.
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

        // The item list is not rendered until the trigger has been clicked.
        Assert.Empty(cut.FindAll(".sx-fab-menu__items"));
        cut.Find(".sx-fab-menu__trigger").Click();
        var buttons = cut.FindAll(".sx-fab-menu__item");
        Assert.Equal(2, buttons.Count);

        // The second item ("Archive") is disabled, so clicking it reports nothing.
        buttons[1].Click();
        Assert.Empty(clicked);

        // The items are found again so that the click targets the current markup.
        cut.FindAll(".sx-fab-menu__item")[0].Click();
        Assert.Equal(new[] { "New note" }, clicked);
        // Choosing an item also closes the menu, removing the item list.
        Assert.Empty(cut.FindAll(".sx-fab-menu__items"));
    }

    [Fact]
    public void Progress_clamps_an_out_of_range_value_and_a_bad_range_renders_empty()
    {
        using var ctx = MenusOverlaysContext.Create();
        var cut = ctx.Render<SxProgress>(p => p.Add(x => x.Value, 150).Add(x => x.Max, 100));
        // 150 of Max 100 is clamped to 100%.
        Assert.Contains("--sx-progress-percent: 100%", cut.Find("[role=progressbar]").GetAttribute("style"));

        // Min and Max are both 10, so the range has zero width, and 0% is rendered. Value 5 also
        // lies below Min.
        cut.Render(p => p.Add(x => x.Value, 5).Add(x => x.Min, 10).Add(x => x.Max, 10));
        Assert.Contains("--sx-progress-percent: 0%", cut.Find("[role=progressbar]").GetAttribute("style"));

        // A null Value switches the bar to the indeterminate style.
        cut.Render(p => p.Add(x => x.Value, (double?)null));
        Assert.Contains("sx-is-indeterminate", cut.Find("[role=progressbar]").ClassList);
    }

    [Fact]
    public void ToggleButton_flips_its_pressed_state_on_each_click_unless_disabled()
    {
        using var ctx = MenusOverlaysContext.Create();
        var values = new List<bool>();
        var cut = ctx.Render<SxToggleButton>(p => p.Add(t => t.Label, "Bold").Add(t => t.ValueChanged, v => values.Add(v)));

        cut.Find("button").Click();
        Assert.Equal("true", cut.Find("button").GetAttribute("aria-pressed"));
        cut.Find("button").Click();
        // Each click flips the value and reports it, first true and then false.
        Assert.Equal(new[] { true, false }, values);

        // Once the button is Disabled, the click is ignored and the count stays at 2.
        cut.Render(p => p.Add(t => t.Disabled, true));
        cut.Find("button").Click();
        Assert.Equal(2, values.Count);
    }

    [Fact]
    public void TileButton_click_or_enter_prefers_OnClick_then_navigates_to_Href_and_disabled_does_nothing()
    {
        using var ctx = MenusOverlaysContext.Create();
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        var clicks = 0;
        var withHandler = ctx.Render<SxTileButton>(p => p.Add(t => t.Label, "Mail").Add(t => t.Icon, "envelope").Add(t => t.Href, "/mail").Add(t => t.OnClick, () => clicks++));
        // When both OnClick and Href are set, the click runs only the handler and does not
        // navigate.
        withHandler.Find("[role=button]").Click();
        Assert.Equal(1, clicks);
        Assert.DoesNotContain("/mail", nav.Uri);

        var link = ctx.Render<SxTileButton>(p => p.Add(t => t.Label, "Files").Add(t => t.Icon, "folder").Add(t => t.Href, "/files"));
        Assert.Equal("Files", link.Find(".sx-tile-btn-label").TextContent);
        // With no OnClick, the Enter key alone follows Href.
        link.Find("[role=button]").KeyDown("Enter");
        Assert.EndsWith("/files", nav.Uri);

        var off = ctx.Render<SxTileButton>(p => p.Add(t => t.Label, "Photos").Add(t => t.Href, "/photos").Add(t => t.Disabled, true));
        // A disabled tile is taken out of the tab order. The later check shows the URI is still
        // "/files" from the previous tile, so its click did not navigate.
        Assert.Equal("-1", off.Find("[role=button]").GetAttribute("tabindex"));
        off.Find("[role=button]").Click();
        Assert.EndsWith("/files", nav.Uri);
    }

    [Fact]
    public void Card_shows_header_body_and_footer_with_the_header_fragment_before_HeaderText()
    {
        using var ctx = MenusOverlaysContext.Create();
        var cut = ctx.Render<SxCard>(p => p
            .Add(c => c.HeaderText, "Plain title")
            .Add(c => c.Header, (RenderFragment)(b => b.AddMarkupContent(0, "<h3>Storage</h3>")))
            .Add(c => c.Footer, (RenderFragment)(b => b.AddContent(0, "Upgrade")))
            .Add(c => c.Width, "20rem")
            .Add(c => c.NoPadding, true)
            .AddChildContent("<p>12 GB used</p><p>3 GB free</p>"));

        // The Header fragment wins, and HeaderText is not rendered anywhere.
        Assert.Equal("Storage", cut.Find(".sx-card-header h3").TextContent);
        Assert.DoesNotContain("Plain title", cut.Markup);
        // The ChildContent string is rendered as markup, giving two paragraphs in the body.
        Assert.Equal(2, cut.FindAll(".sx-card-body p").Count);
        Assert.Equal("Upgrade", cut.Find(".sx-card-footer").TextContent);
        Assert.Contains("width: 20rem", cut.Find(".sx-card").GetAttribute("style"));
        // With NoPadding set, the body leaves off the content padding class.
        Assert.DoesNotContain("sx-safe-surface__content", cut.Find(".sx-card-body").ClassList);
    }

    [Fact]
    public void Skeleton_takes_its_shape_and_size_and_adds_a_pattern_only_when_given()
    {
        using var ctx = MenusOverlaysContext.Create();
        var cut = ctx.Render<SxSkeleton>(p => p.Add(s => s.Shape, SkeletonShape.Circle).Add(s => s.Width, "48px").Add(s => s.Height, "48px").Add(s => s.Pattern, "/dots.svg"));

        var el = cut.Find(".sx-skeleton");
        Assert.Contains("sx-skeleton--circle", el.ClassList);
        // Animation was not set, yet the element is animated.
        Assert.Contains("sx-is-animated", el.ClassList);
        Assert.Contains("--sx-skeleton-width: 48px", el.GetAttribute("style"));
        // A non-empty Pattern adds exactly one pattern element.
        Assert.Single(cut.FindAll(".sx-skeleton-pattern"));

        // An empty Pattern removes the pattern element, and Animation false removes the animated
        // class.
        cut.Render(p => p.Add(s => s.Pattern, "").Add(s => s.Animation, false));
        Assert.Empty(cut.FindAll(".sx-skeleton-pattern"));
        Assert.DoesNotContain("sx-is-animated", cut.Find(".sx-skeleton").ClassList);
    }

    [Fact]
    public void PullToRefresh_refreshes_only_after_a_pull_past_the_threshold()
    {
        using var ctx = MenusOverlaysContext.Create();
        var refreshes = 0;
        var cut = ctx.Render<SxPullToRefresh>(p => p.Add(r => r.Threshold, 60).Add(r => r.OnRefresh, () => refreshes++).AddChildContent("<ul><li>Inbox</li></ul>"));

        // Sends a TouchStart and a TouchMove with one touch point each and leaves the TouchEnd to
        // the caller.
        void Pull(double from, double to)
        {
            cut.Find(".sx-pull-to-refresh").TouchStart(new TouchEventArgs { Touches = [new TouchPoint { ClientY = from }] });
            cut.Find(".sx-pull-to-refresh").TouchMove(new TouchEventArgs { Touches = [new TouchPoint { ClientY = to }] });
        }

        // A 150px pull (10 to 160) against Threshold 60 is expected to show an 80px indicator.
        Pull(10, 160);
        // The indicator stops 20px past the threshold.
        Assert.Contains("--sx-pull-height: 80px", cut.Find(".sx-pull-to-refresh").GetAttribute("style"));
        // Releasing past the threshold fires OnRefresh once.
        cut.Find(".sx-pull-to-refresh").TouchEnd();
        Assert.Equal(1, refreshes);

        // A 30px pull stays below the threshold, and the next pull (100 to 20) moves upward.
        // Neither one refreshes.
        Pull(10, 40);
        cut.Find(".sx-pull-to-refresh").TouchEnd();
        Pull(100, 20);
        cut.Find(".sx-pull-to-refresh").TouchEnd();
        Assert.Equal(1, refreshes);
        // After these releases the indicator height is back to 0px.
        Assert.Contains("--sx-pull-height: 0px", cut.Find(".sx-pull-to-refresh").GetAttribute("style"));
    }

    [Fact]
    public void Overflow_renders_every_item_and_its_more_slot_and_no_items_renders_none()
    {
        using var ctx = MenusOverlaysContext.Create();
        var cut = ctx.Render<SxOverflow<string>>(p => p
            .Add(o => o.Items, new[] { "design", "ux", "a11y" })
            .Add(o => o.ItemTemplate, tag => b => b.AddContent(0, tag))
            .Add(o => o.OverflowTemplate, rest => b => b.AddContent(0, $"+{rest.Count()}")));

        // Every item is rendered in order. The more slot is given an empty remainder, so it shows
        // "+0".
        Assert.Equal(new[] { "design", "ux", "a11y" }, cut.FindAll(".sx-overflow-item").Select(i => i.TextContent));
        Assert.Equal("+0", cut.Find(".sx-overflow-more").TextContent);

        // A null Items renders no items at all.
        cut.Render(p => p.Add(o => o.Items, null));
        Assert.Empty(cut.FindAll(".sx-overflow-item"));
    }

    [Fact]
    public async Task AdaptiveView_renders_the_variant_for_the_reported_breakpoint_and_ignores_unknown_names()
    {
        using var ctx = MenusOverlaysContext.Create();
        var reported = new List<Breakpoint>();
        // "list" covers up to SM and "Wide Grid" covers MD and up, so a given breakpoint matches
        // one variant.
        var variants = new[]
        {
            new SxAdaptiveViewDefinition("list", typeof(VariantProbe), maxBreakpoint: Breakpoint.SM),
            new SxAdaptiveViewDefinition("Wide Grid", typeof(VariantProbe), minBreakpoint: Breakpoint.MD)
        };
        var cut = ctx.Render<SxAdaptiveView<NotesModel>>(p => p
            .Add(v => v.Model, new NotesModel())
            .Add(v => v.Variants, variants)
            .Add(v => v.EnvironmentChanged, e => reported.Add(e.Breakpoint))
            .Add(v => v.EmptyContent, (RenderFragment)(b => b.AddContent(0, "Nothing to show"))));

        // The view asks its script to report breakpoint changes.
        Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "sx_layout.observeBreakpoints");
        // The default environment is LG: the wide variant, with its name made a class.
        Assert.Equal("Wide Grid@LG", cut.Find(".sx-adaptive-view__variant--wide-grid").TextContent);

        // "xs" maps to XS and is reported once. "huge" names no breakpoint, so it raises no report
        // and the view is unchanged.
        await cut.InvokeAsync(() => cut.Instance.OnBreakpointChanged("xs"));
        await cut.InvokeAsync(() => cut.Instance.OnBreakpointChanged("huge"));
        Assert.Equal(new[] { Breakpoint.XS }, reported);
        // XS is within the list variant's SM limit, so "list" is chosen.
        Assert.Equal("list@XS", cut.Find(".sx-adaptive-view__variant").TextContent);

        // With a null Model, only EmptyContent is rendered.
        cut.Render(p => p.Add(v => v.Model, null));
        Assert.Equal("Nothing to show", cut.Find(".sx-adaptive-view").TextContent);
    }

    /// <summary>
    /// An empty model type that only fills the adaptive view's generic argument.
    /// </summary>
    private sealed class NotesModel : SxComponentModel;

    /// <summary>Shows which variant the adaptive view chose and for which breakpoint.</summary>
    private sealed class VariantProbe : ComponentBase
    {
        /// <summary>
        /// This renders the expected text only if the adaptive view supplies Variant and
        /// Environment.
        /// </summary>
        [Parameter] public NotesModel? Model { get; set; }
        [Parameter] public SxPresentationEnvironment? Environment { get; set; }
        [Parameter] public SxAdaptiveViewDefinition? Variant { get; set; }

        /// <summary>
        /// Renders the variant name and breakpoint, for example "list@XS".
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder) =>
            builder.AddContent(0, $"{Variant?.Name}@{Environment?.Breakpoint}");
    }
}

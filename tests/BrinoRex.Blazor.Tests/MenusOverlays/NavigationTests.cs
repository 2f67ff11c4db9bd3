/*
 * Renders each navigation component of the menus-and-overlays set in its own bUnit context, drives
 * it with clicks, and checks both the markup it produces and the values it reports through its
 * change callbacks. Each test builds a fresh context from MenusOverlaysContext.Create and disposes
 * it at the end, so no state carries between tests. Tabs, accordion and carousel are checked for
 * single-selection switching. The table of contents and breadcrumb are checked for the links and
 * aria-current marks they emit, and the anchor for how a cascading app-shell navigation context
 * takes over its clicks.
 */
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Models;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.MenusOverlays;

public class NavigationTests
{
    [Fact]
    public void Tabs_clicking_a_tab_switches_the_active_panel()
    {
        using var ctx = MenusOverlaysContext.Create();
        // The callback writes the clicked tab's Id here, so it stays null unless the tabs report
        // through ActiveTabIdChanged.
        string? reported = null;
        var cut = ctx.Render<SxTabs>(p => p
            .Add(t => t.ActiveTabIdChanged, id => reported = id)
            .AddChildContent<SxTabPanel>(tp => tp.Add(x => x.Id, "general").Add(x => x.Label, "General")
                .AddChildContent("General settings"))
            .AddChildContent<SxTabPanel>(tp => tp.Add(x => x.Id, "advanced").Add(x => x.Label, "Advanced")
                .AddChildContent("Advanced settings")));

        // With no ActiveTabId given, the first panel is the selected one, and each tab element's
        // id is the panel Id plus "-tab", for example "general" gives "#general-tab".
        Assert.Equal("true", cut.Find("#general-tab").GetAttribute("aria-selected"));
        Assert.Contains("General settings", cut.Markup);

        cut.Find("#advanced-tab").Click();

        Assert.Equal("advanced", reported);
        Assert.Equal("true", cut.Find("#advanced-tab").GetAttribute("aria-selected"));
        Assert.Contains("Advanced settings", cut.Markup);
        // Only the active panel's content is rendered, so the general text must be gone from the
        // markup and not just hidden.
        Assert.DoesNotContain("General settings", cut.Markup);
    }

    [Fact]
    public void Accordion_opening_one_item_closes_the_other()
    {
        using var ctx = MenusOverlaysContext.Create();
        // Starts at "a" to match the ActiveId passed in, so the assertion below only passes if the
        // callback overwrote it with "b".
        string? active = "a";
        var cut = ctx.Render<SxAccordion>(p => p
            .Add(a => a.ActiveId, "a")
            .Add(a => a.ActiveIdChanged, id => active = id)
            .AddChildContent<SxAccordionItem>(i => i.Add(x => x.Id, "a").Add(x => x.Heading, "Shipping").AddChildContent("Ships in 2 days"))
            .AddChildContent<SxAccordionItem>(i => i.Add(x => x.Id, "b").Add(x => x.Heading, "Returns").AddChildContent("30 day returns")));

        Assert.Contains("Ships in 2 days", cut.Markup);

        // Headers are addressed as the item Id plus "-header", so clicking "#b-header" opens item
        // b.
        cut.Find("#b-header").Click();

        Assert.Equal("b", active);
        Assert.Contains("30 day returns", cut.Markup);
        // Opening b removed a's body from the markup, so only one item is open at a time.
        Assert.DoesNotContain("Ships in 2 days", cut.Markup);
    }

    [Fact]
    public void Carousel_next_wraps_and_an_out_of_range_index_shows_the_last_slide()
    {
        using var ctx = MenusOverlaysContext.Create();
        // Three slides, so valid indexes run from 0 to 2.
        var slides = new[] { new SxCarouselItem { Title = "Alps" }, new SxCarouselItem { Title = "Fjords" }, new SxCarouselItem { Title = "Dunes" } };
        var indexes = new List<int>();
        var cut = ctx.Render<SxCarousel>(p => p
            .Add(c => c.Items, slides)
            .Add(c => c.ActiveIndex, 9)
            .Add(c => c.ActiveIndexChanged, i => indexes.Add(i)));

        // 9 is past the end: the last slide shows and no dot is marked active.
        Assert.Equal("Dunes", cut.Find(".sx-carousel__item h3").TextContent);
        Assert.Empty(cut.FindAll(".sx-carousel__dots .sx-is-active"));

        // Clicking the third dot reports index 2 and makes "Dunes" current.
        cut.FindAll(".sx-carousel__dots button")[2].Click();
        // The last control button moves to the next slide; from index 2 of 3 it wraps to 0, which
        // is why the reported sequence is 2 then 0 and "Alps" shows.
        cut.FindAll(".sx-carousel__controls > button").Last().Click();

        Assert.Equal(new[] { 2, 0 }, indexes);
        Assert.Equal("Alps", cut.Find(".sx-carousel__item h3").TextContent);
    }

    [Fact]
    public void Toc_links_nested_items_and_marks_the_active_one()
    {
        using var ctx = MenusOverlaysContext.Create();
        var items = new[]
        {
            new SxTocItem { Id = "intro", Text = "Intro" },
            new SxTocItem { Id = "setup", Text = "Setup", Children = new[] { new SxTocItem { Id = "cli", Text = "CLI", Href = "/docs/cli" } } }
        };
        // The links carry the current page's path, so the host's <base href="/"> does not send them to "/".
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/docs/guide");
        // ActiveId is compared with a link's href, so "/docs/cli" marks the child that has its own
        // Href.
        var cut = ctx.Render<SxToc>(p => p.Add(t => t.Items, items).Add(t => t.ActiveId, "/docs/cli"));

        var links = cut.FindAll("a.sx-toc__link");
        // Items without an Href get the current path plus "#" and their Id, a child with an Href
        // keeps it as given, and nested children are listed after their parent in document order.
        Assert.Equal(new[] { "/docs/guide#intro", "/docs/guide#setup", "/docs/cli" }, links.Select(a => a.GetAttribute("href")));
        // aria-current "location" goes only to the matching link, and the other links carry no
        // such attribute at all.
        Assert.Equal("location", links[2].GetAttribute("aria-current"));
        Assert.Null(links[0].GetAttribute("aria-current"));
    }

    [Fact]
    public void Breadcrumb_links_the_trail_marks_the_current_page_and_leaves_disabled_steps_unlinked()
    {
        using var ctx = MenusOverlaysContext.Create();
        var clicked = new List<string>();
        var cut = ctx.Render<SxBreadcrumb>(p => p
            .Add(b => b.Items, new[]
            {
                new BreadcrumbItem { Text = "Home", Href = "/" },
                new BreadcrumbItem { Text = "Archive", Href = "/archive", IsDisabled = true },
                new BreadcrumbItem { Text = "2025", Href = "/archive/2025" }
            })
            .Add(b => b.OnItemClick, i => clicked.Add(i.Text)));

        // Only "Home" is linked: "Archive" is disabled and "2025", the last step, is the current
        // page, so both render as text.
        Assert.Equal(new[] { "/" }, cut.FindAll("a.sx-breadcrumb-link").Select(a => a.GetAttribute("href")));
        // Three steps give two separators, one between each neighbouring pair.
        Assert.Equal(2, cut.FindAll(".sx-breadcrumb-separator").Count);
        Assert.Equal("page", cut.Find(".sx-is-last .sx-breadcrumb-text").GetAttribute("aria-current"));

        // OnItemClick receives the BreadcrumbItem, and its Text is recorded.
        cut.Find("a.sx-breadcrumb-link").Click();
        Assert.Equal(new[] { "Home" }, clicked);
    }

    [Fact]
    public void Anchor_goes_through_the_app_shell_when_there_is_one_and_otherwise_reports_the_click()
    {
        using var ctx = MenusOverlaysContext.Create();
        var clicks = 0;
        // Outside a shell, the anchor only invokes OnClick.
        var anchor = ctx.Render<SxAnchor>(p => p.Add(a => a.Href, "#pricing").Add(a => a.OnClick, () => clicks++).AddChildContent("Pricing"));
        anchor.Find("a").Click();
        Assert.Equal(1, clicks);

        // Re-rendering with Disabled set keeps the earlier parameters; a click must no longer
        // reach OnClick, so the count stays at 1.
        anchor.Render(p => p.Add(a => a.Disabled, true));
        anchor.Find("a").Click();
        Assert.Equal(1, clicks);

        var requests = new List<SxAppShellNavigateRequest>();
        // The context's delegate records every navigate request instead of navigating, and "/" is
        // passed as its first argument.
        var shell = new SxAppShellNavigationContext("/", r => { requests.Add(r); return Task.CompletedTask; });
        var inShell = ctx.Render<CascadingValue<SxAppShellNavigationContext>>(p => p
            .Add(c => c.Value, shell)
            .AddChildContent<SxAnchor>(a => a.Add(x => x.Href, "/docs/setup").Add(x => x.TabKey, "docs").Add(x => x.OnClick, () => clicks++)));
        // Inside the cascading shell context, the click becomes a request that carries Href and
        // TabKey, and OnClick is not invoked, so the counter still reads 1.
        inShell.Find("a").Click();

        Assert.Equal(("/docs/setup", "docs"), (requests.Single().Href, requests.Single().TabKey));
        Assert.Equal(1, clicks);
    }
}

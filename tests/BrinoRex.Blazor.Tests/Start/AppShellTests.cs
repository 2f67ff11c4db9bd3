/*
 * Renders SxAppShell with nav menus built by hand in render-tree code. The tests check that
 * choosing a link, going home and going back drive the shell's visible page and the
 * NavigationManager address. The last group renders SxRouteView against the page components
 * declared at the end, found through this test assembly, to check optional, encoded, decimal and
 * query route values. All tests share the services of StartTestContext, and the shell is reached
 * through the route registry for calls that have no button.
 */
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Services;
using System.Globalization;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.Start;

public class AppShellTests : StartTestContext
{
    /// <summary>
    /// Builds a nav menu fragment whose child content is whatever links the callback writes into
    /// the menu's builder.
    /// </summary>
    private static RenderFragment NavMenu(Action<RenderTreeBuilder> links) => b =>
    {
        b.OpenComponent<SxNavMenu>(0);
        b.AddComponentParameter(1, "ChildContent", (RenderFragment)(m => links(m)));
        b.CloseComponent();
    };

    /// <summary>
    /// Adds one SxNavMenuLink with the given Text and Href to the menu's content.
    /// </summary>
    private static void Link(RenderTreeBuilder m, string text, string href)
    {
        m.OpenComponent<SxNavMenuLink>(0);
        m.AddComponentParameter(1, "Text", text);
        m.AddComponentParameter(2, "Href", href);
        m.CloseComponent();
    }

    [Fact]
    public void Choosing_a_nav_item_shows_its_page_in_the_shell()
    {
        // NavigationContent maps a route to the page to show; here it prints the route, so the
        // active tab stack shows which page is current.
        var cut = Render<SxAppShell>(p => p
            .Add(s => s.Navigation, NavMenu(m => { Link(m, "Home", "/"); Link(m, "Notes", "/notes"); }))
            .Add(s => s.NavigationContent, route => b => b.AddMarkupContent(0, $"<p class='page'>page {route}</p>")));

        Assert.NotNull(cut.Find(".sx-shell-sidebar .sx-nav-menu"));
        // Before any click, the shell shows the page for "/".
        Assert.Equal("page /", cut.Find(".sx-shell-tab-stack--active .page").TextContent);

        cut.Find("a[href='/notes']").Click();

        // The page switch can land after the click returns, so the check is retried.
        cut.WaitForAssertion(() => Assert.Equal("page /notes", cut.Find(".sx-shell-tab-stack--active .page").TextContent));
        Assert.Equal("page", cut.Find("a[href='/notes']").GetAttribute("aria-current"));
        // The browser address follows the shell.
        Assert.EndsWith("/notes", Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public void A_shell_with_external_navigation_offers_home_away_from_its_start_route()
    {
        var nav = Services.GetRequiredService<NavigationManager>();
        // The app is on "/notes" while the shell's InitialRoute is "/", so the home button is
        // offered.
        nav.NavigateTo("/notes");
        var cut = Render<SxAppShell>(p => p
            .Add(s => s.NavigationMode, SxAppShellNavigationMode.External)
            .Add(s => s.InitialRoute, "/")
            .Add(s => s.Content, _ => b => b.AddMarkupContent(0, "<p>notes</p>")));

        cut.Find(".sx-navbar-home").Click();

        // Going home lands on the base address.
        Assert.Equal(nav.BaseUri, nav.Uri);
    }

    [Fact]
    public async Task A_tab_keeps_the_page_gone_back_to_when_another_tab_pushes_the_cache_over_its_limit()
    {
        // Only three pages may be cached at once.
        var cut = Render<SxAppShell>(p => p
            .Add(s => s.MaxCachedPages, 3)
            .Add(s => s.NavigationContent, route => b => b.AddMarkupContent(0, $"<p class='page'>page {route}</p>")));
        // The return value is ignored, and shell is dereferenced with ! below.
        Services.GetRequiredService<ISxAppShellRouteRegistry>().TryGetPrimaryNavigation(out var shell);
        // Go navigates through the shell on the renderer's dispatcher, optionally into the tab
        // named by its key.
        Task Go(string href, string? tab = null) => cut.InvokeAsync(() => shell!.NavigateAsync(new SxAppShellNavigateRequest { Href = href, TabKey = tab }));

        // In sequence: tab "/" visits "/a" and "/b", going back makes "/a" current, tab "x" then
        // adds "/x" and "/y" and pushes the cache over three, and the last step returns to "/a" in
        // tab "/".
        await Go("/a");
        await Go("/b");
        await cut.InvokeAsync(() => shell!.GoBackAsync());
        await Go("/x", "x");
        await Go("/y", "x");
        await Go("/a", "/");

        // The active route of the active tab must still render "/a".
        Assert.Equal("page /a", cut.Find(".sx-shell-tab-stack--active .sx-shell-route--active .page").TextContent);
    }

    /// <summary>
    /// Renders SxRouteView for a path, resolving routes from the page classes in this assembly.
    /// </summary>
    private IRenderedComponent<SxRouteView> Route(string path) =>
        Render<SxRouteView>(p => p.Add(r => r.Path, path).Add(r => r.AppAssembly, typeof(AppShellTests).Assembly));

    [Fact]
    public void A_route_with_an_optional_parameter_opens_with_and_without_it()
    {
        // Without the optional segment, Id stays null and prints as nothing after "note ".
        Assert.Equal("note ", Route("/shell-notes").Find(".note").TextContent);
        Assert.Equal("note 7", Route("/shell-notes/7").Find(".note").TextContent);
    }

    [Fact]
    public void An_encoded_address_gives_the_page_its_decoded_text()
    {
        // %20 is decoded before binding, so the page receives "two words".
        Assert.Equal("note two words", Route("/shell-note/two%20words").Find(".note").TextContent);
    }

    [Fact]
    public void A_query_leaves_a_plain_parameter_at_its_default_and_fills_a_query_parameter()
    {
        // PageSize keeps its default of 30 because no route segment supplies it, while Page comes
        // from ?page=2.
        Assert.Equal("30 p2", Route("/shell-list?page=2").Find(".list").TextContent);
    }

    [Fact]
    public void A_page_whose_query_property_takes_only_cascading_values_opens()
    {
        // The NavigationManager is moved to the same address first, since a query value is read
        // from the current URI.
        Services.GetRequiredService<NavigationManager>().NavigateTo("/shell-search?q=ada");
        Assert.Equal("search ada", Route("/shell-search?q=ada").Find(".search").TextContent);
    }

    [Fact]
    public void A_decimal_in_the_address_is_read_alike_in_every_culture()
    {
        var previous = CultureInfo.CurrentCulture;
        try
        {
            // In de-DE the comma is the decimal separator, so a culture-sensitive parse of "1.5"
            // would not give 1.5.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            Assert.Equal("1.5", Route("/shell-price/1.5").Find(".price").TextContent);
        }
        finally
        {
            // Restores the culture so later tests on this thread are unaffected.
            CultureInfo.CurrentCulture = previous;
        }
    }
}

/// <summary>
/// Two templates lead to one page: Id is optional under /shell-notes and required under
/// /shell-note.
/// </summary>
[Route("/shell-notes/{Id?}")]
[Route("/shell-note/{Id}")]
public class ShellNotePage : ComponentBase
{
    [Parameter] public string? Id { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b) => b.AddMarkupContent(0, $"<p class='note'>note {Id}</p>");
}

[Route("/shell-list")]
public class ShellListPage : ComponentBase
{
    [Parameter] public int PageSize { get; set; } = 30;
    /// <summary>
    /// Bound from the query string key "page".
    /// </summary>
    [Parameter, SupplyParameterFromQuery] public int Page { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b) => b.AddMarkupContent(0, $"<p class='list'>{PageSize} p{Page}</p>");
}

[Route("/shell-search")]
public class ShellSearchPage : ComponentBase
{
    /// <summary>
    /// Carries only the query attribute and no [Parameter], and the page still opens.
    /// </summary>
    [SupplyParameterFromQuery(Name = "q")] public string? Text { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b) => b.AddMarkupContent(0, $"<p class='search'>search {Text}</p>");
}

/// <summary>
/// The decimal constraint decides whether the segment matches, and printing with the invariant
/// culture keeps "1.5" whatever the current culture is.
/// </summary>
[Route("/shell-price/{Price:decimal}")]
public class ShellPricePage : ComponentBase
{
    [Parameter] public decimal Price { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b) =>
        b.AddMarkupContent(0, $"<p class='price'>{Price.ToString(CultureInfo.InvariantCulture)}</p>");
}

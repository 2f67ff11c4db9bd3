/*
 * Renders SxGlobalPageHost around main content and checks that a global page opens as its own
 * layer over main and is marked in the address. It also checks that the page closes back to "main"
 * unless a registered transition handler refuses. IGlobalPageService holds the active page id and
 * the page definitions, and the host renders what it holds.
 */
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Services;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.Start;

public class GlobalPageHostTests : StartTestContext
{
    [Fact]
    public void A_nav_link_opens_a_global_page_over_main_and_its_close_button_closes_it()
    {
        var pages = Services.GetRequiredService<IGlobalPageService>();
        var cut = Render<SxGlobalPageHost>(p => p.AddChildContent(b =>
        {
            b.OpenComponent<SxNavMenuLink>(0);
            b.AddComponentParameter(1, "Text", "Notes");
            b.AddComponentParameter(2, "Href", "/notes");
            // The GlobalPage target makes the link open a global page instead of navigating main.
            b.AddComponentParameter(3, "NavigationTarget", SxNavMenuNavigationTarget.GlobalPage);
            b.AddComponentParameter(4, "GlobalPageRouteContent", (RenderFragment<string>)(route => n => n.AddMarkupContent(0, $"<p class='notes'>notes at {route}</p>")));
            b.CloseComponent();
        }));

        cut.Find("a[href='/notes']").Click();

        cut.WaitForAssertion(() => Assert.Equal("notes at /notes", cut.Find(".sx-global-page-layer--active .notes").TextContent));
        // Main stays rendered but hidden while the global page is active, so the link exists
        // exactly once, in a hidden layer.
        Assert.Single(cut.FindAll(".sx-global-page-layer--hidden a[href='/notes']"));
        // The open page is recorded in the URI's globalPage query value.
        Assert.Contains("globalPage=", Services.GetRequiredService<NavigationManager>().Uri);

        cut.Find("[aria-label='sx-navbar-close-global-page']").Click();

        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".notes")));
        // Closing returns to the page id "main".
        Assert.Equal("main", pages.ActivePageId);
        Assert.Single(cut.FindAll(".sx-global-page-layer--active a[href='/notes']"));
    }

    [Fact]
    public void A_page_whose_transition_handler_says_no_stays_open_when_closed()
    {
        var pages = Services.GetRequiredService<IGlobalPageService>();
        // The definition is registered before the host renders, so opening "draft" finds its route
        // content.
        pages.RegisterDefinition(new GlobalPageDefinition { PageId = "draft", Title = "Draft", RouteContent = _ => b => b.AddMarkupContent(0, "<p class='draft'>unsaved</p>") });
        var cut = Render<SxGlobalPageHost>(p => p.AddChildContent("<p>main</p>"));
        // The page is opened before the handler is added, so the handler only sees the close.
        cut.InvokeAsync(() => pages.Open(new GlobalPageOpenRequest("draft", "Draft", "pen", "/draft")));
        var asked = new List<GlobalPageTransitionKind>();
        // Returns false for every transition and records its kind; the returned registration is
        // disposed when the test ends.
        using var guard = pages.RegisterTransitionHandler("draft", (ctx, _) => { asked.Add(ctx.Kind); return ValueTask.FromResult(false); });

        cut.WaitForElement("[aria-label='sx-navbar-close-global-page']").Click();

        // Only the Close transition was asked, and the refusal kept "draft" active.
        Assert.Equal([GlobalPageTransitionKind.Close], asked);
        Assert.Equal("draft", pages.ActivePageId);
        Assert.Equal("unsaved", cut.Find(".sx-global-page-layer--active .draft").TextContent);
    }
}

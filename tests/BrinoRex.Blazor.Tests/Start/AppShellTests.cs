using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Services;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.Start;

public class AppShellTests : StartTestContext
{
    private static RenderFragment NavMenu(Action<RenderTreeBuilder> links) => b =>
    {
        b.OpenComponent<SxNavMenu>(0);
        b.AddComponentParameter(1, "ChildContent", (RenderFragment)(m => links(m)));
        b.CloseComponent();
    };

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
        var cut = Render<SxAppShell>(p => p
            .Add(s => s.Navigation, NavMenu(m => { Link(m, "Home", "/"); Link(m, "Notes", "/notes"); }))
            .Add(s => s.NavigationContent, route => b => b.AddMarkupContent(0, $"<p class='page'>page {route}</p>")));

        Assert.NotNull(cut.Find(".sx-shell-sidebar .sx-nav-menu"));
        Assert.Equal("page /", cut.Find(".sx-shell-tab-stack--active .page").TextContent);

        cut.Find("a[href='/notes']").Click();

        cut.WaitForAssertion(() => Assert.Equal("page /notes", cut.Find(".sx-shell-tab-stack--active .page").TextContent));
        Assert.Equal("page", cut.Find("a[href='/notes']").GetAttribute("aria-current"));
        Assert.EndsWith("/notes", Services.GetRequiredService<NavigationManager>().Uri);
    }
}

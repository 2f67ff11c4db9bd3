using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Services;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.Start;

public class NavigationTests : StartTestContext
{
    [Fact]
    public void Choosing_a_nav_link_navigates_to_its_page_and_marks_it_current()
    {
        Services.AddScoped<IGlobalPageService, GlobalPageService>();
        var nav = Services.GetRequiredService<NavigationManager>();
        var cut = Render<SxNavMenuLink>(p => p.Add(x => x.Text, "Sync").Add(x => x.Href, "sync"));

        cut.Find("a.sx-nav-menu-item-link").Click();

        Assert.Equal(nav.ToAbsoluteUri("sync").ToString(), nav.Uri);
        cut.Render();
        Assert.Equal("page", cut.Find("a.sx-nav-menu-item-link").GetAttribute("aria-current"));
    }
}

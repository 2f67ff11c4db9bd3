/*
 * Checks that clicking an SxNavMenuLink moves the NavigationManager to the link's address and that
 * the menu then marks that link, and only that link, with aria-current "page".
 */
using BrinoRex.Blazor.Components;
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
        var nav = Services.GetRequiredService<NavigationManager>();
        var cut = Render<SxNavMenu>(p => p.AddChildContent(b =>
        {
            b.OpenComponent<SxNavMenuLink>(0); b.AddComponentParameter(1, "Text", "Home"); b.AddComponentParameter(2, "Href", "/"); b.CloseComponent();
            // A relative href, which resolves against the base URI.
            b.OpenComponent<SxNavMenuLink>(3); b.AddComponentParameter(4, "Text", "Sync"); b.AddComponentParameter(5, "Href", "sync"); b.CloseComponent();
        }));

        cut.Find("a[href='sync']").Click();

        Assert.Equal(nav.ToAbsoluteUri("sync").ToString(), nav.Uri);
        // After an explicit re-render, the check retries until the current mark appears.
        cut.Render();
        cut.WaitForAssertion(() => Assert.Equal("page", cut.Find("a[href='sync']").GetAttribute("aria-current")));
        Assert.Null(cut.Find("a[href='/']").GetAttribute("aria-current"));
    }
}

/*
 * Bunit tests for the desktop-app components, each rendered through the services of
 * DesktopAppTestContext. Each test drives the rendered markup and then checks the results in three
 * places: CSS classes, JS interop calls, and shared services such as IThemeState, IUserPreferences
 * and NavigationManager. The artboard test calls UpdateFrameBounds directly instead of raising a
 * browser event, and the icon gallery test reads the copied text back from the recorded clipboard
 * call.
 */
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.App;
using BrinoRex.Core;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.DesktopApp;

public class SettingsArtboardAndIconTests : DesktopAppTestContext
{
    [Fact]
    public void Quick_settings_change_the_theme_and_keep_it_in_the_preferences()
    {
        // Checking Mode after the click only works if the component received this same IThemeState
        // instance.
        var theme = Services.GetRequiredService<IThemeState>();
        var cut = Render<SxUserBarQuickSettings>();

        // Index 1 is the second quick-setting button; the assertions below expect it to select
        // Dark.
        cut.FindAll(".sx-quick-setting-btn")[1].Click();

        Assert.Equal(ThemeMode.Dark, theme.Mode);
        // The button is queried again after the click so the check sees the re-rendered markup,
        // where the selected button carries "active".
        Assert.Contains("active", cut.FindAll(".sx-quick-setting-btn")[1].ClassName);
        // A fresh theme state over the same preferences comes back dark.
        Assert.Equal(ThemeMode.Dark, new ThemeState(Services.GetRequiredService<IUserPreferences>()).Mode);
    }

    [Fact]
    public async Task Settings_container_shows_all_groups_then_only_the_selected_one()
    {
        // Two SxSettingsGroup children are built by hand; the loop reuses sequence numbers 0 to 3
        // for each child, and Blazor accepts that because the numbers mark fixed source positions.
        var cut = Render<SxSettingsContainer>(p => p.AddChildContent(b =>
        {
            foreach (var (id, title) in new[] { ("look", "Appearance"), ("lang", "Language") })
            {
                b.OpenComponent<SxSettingsGroup>(0);
                b.AddComponentParameter(1, "Id", id);
                b.AddComponentParameter(2, "Title", title);
                b.AddComponentParameter(3, "ChildContent", (RenderFragment)(c => c.AddContent(0, $"{title} body")));
                b.CloseComponent();
            }
        }));
        // With no group selected, the container renders every group.
        Assert.Equal(2, cut.FindAll(".sx-settings-group").Count);

        // SelectGroup runs through InvokeAsync so it executes on the renderer's dispatcher.
        await cut.InvokeAsync(() => cut.Instance.SelectGroup("lang"));
        // WaitForAssertion retries until the re-render and the navigation have both finished.
        cut.WaitForAssertion(() =>
        {
            // The remaining group's element id is "group-" followed by its Id, so "lang" gives
            // "group-lang".
            Assert.Equal("group-lang", Assert.Single(cut.FindAll(".sx-settings-group")).Id);
            Assert.Contains("section=lang", Services.GetRequiredService<NavigationManager>().Uri);
        });
    }

    [Fact]
    public async Task Artboard_reports_the_frame_size_no_smaller_than_its_minimum_and_defers_when_nested()
    {
        ArtboardResizeEventArgs? resized = null;
        var cut = Render<SxArtboard>(p => p
            .Add(x => x.MinWidth, 200)
            .Add(x => x.OnResize, e => resized = e)
            .AddChildContent<SxArtboard>());
        JSInterop.VerifyInvoke("sx_artboard.init");

        // The reported width is 150, below MinWidth 200, so 200 is reported; the height of 300
        // passes through unchanged.
        await cut.InvokeAsync(() => cut.Instance.UpdateFrameBounds(150, 300, 10, 20));
        Assert.Equal((200d, 300d), (resized!.Width, resized.Height));
        Assert.Equal(8, cut.FindAll("[data-artboard-resize]").Count);
        // The nested child reports IsNested, and only one element has the nested class, so the
        // outer artboard is not marked.
        Assert.True(cut.FindComponent<SxArtboard>().Instance.IsNested);
        Assert.Single(cut.FindAll(".sx-artboard--nested"));
    }

    [Fact]
    public void Icon_gallery_filters_by_category_and_search_and_copies_a_clicked_name()
    {
        var cut = Render<SxIconGallery>();
        // Single throws unless exactly one filter item mentions Media.
        cut.FindAll(".sx-filter-item").Single(i => i.TextContent.Contains("Media")).Click();
        Assert.Contains(cut.FindAll(".sx-icon-label"), l => l.TextContent == "play");

        // Change sets the input's value and raises its change event. "pau" leaves pause as the
        // first label.
        cut.Find("input").Change("pau");
        Assert.Equal("pause", cut.Find(".sx-icon-label").TextContent);
        cut.Find(".sx-icon-card").Click();
        // Clicking the card writes its name through navigator.clipboard.writeText; the first
        // argument is the copied text.
        Assert.Equal("pause", JSInterop.VerifyInvoke("navigator.clipboard.writeText").Arguments[0]);

        cut.Find("input").Change("no-such-icon");
        Assert.NotEmpty(cut.FindAll(".sx-empty-state"));
    }

    [Fact]
    public void Icon_gallery_search_box_opens_empty()
    {
        var cut = Render<SxIconGallery>();
        // A missing value attribute comes back as null and is treated as an empty string, so it
        // also passes.
        Assert.Empty(cut.Find("input").GetAttribute("value") ?? "");
    }
}

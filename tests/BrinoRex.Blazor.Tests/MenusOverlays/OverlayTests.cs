using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Services;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.MenusOverlays;

public class OverlayTests
{
    [Fact]
    public void Dialog_opens_with_its_content_and_the_close_button_closes_it()
    {
        using var ctx = MenusOverlaysContext.Create();
        // Open is not bound here: the dialog closes itself and does not depend on the parent.
        var cut = ctx.Render<SxDialog>(p => p
            .Add(d => d.Open, true)
            .Add(d => d.Title, "Rename file")
            .AddChildContent("<p class=\"body\">New name?</p>"));

        Assert.Contains("Rename file", cut.Markup);
        Assert.Equal("New name?", cut.Find("p.body").TextContent);
        Assert.Contains("sx-is-open", cut.Find(".sx-dialog-overlay").ClassList);

        cut.Find(".sx-dialog-header-actions button").Click();

        // A closed dialog keeps its element (Hidden is off) and drops the open class the stylesheet shows it by.
        Assert.DoesNotContain("sx-is-open", cut.Find(".sx-dialog-overlay").ClassList);
    }

    [Fact]
    public async Task Dialog_ignores_escape_when_CloseOnEscape_is_off()
    {
        using var ctx = MenusOverlaysContext.Create();
        var closed = false;
        var cut = ctx.Render<SxDialog>(p => p
            .Add(d => d.Open, true)
            .Add(d => d.CloseOnEscape, false)
            .Add(d => d.OpenChanged, v => closed = !v)
            .AddChildContent("<p class=\"body\">Unsaved changes</p>"));

        await cut.InvokeAsync(() => cut.Instance.HandleEscapeAsync());
        Assert.False(closed);
        Assert.Contains("sx-is-open", cut.Find(".sx-dialog-overlay").ClassList);

        cut.Render(p => p.Add(d => d.CloseOnEscape, true));
        await cut.InvokeAsync(() => cut.Instance.HandleEscapeAsync());
        Assert.True(closed);
    }

    [Fact]
    public async Task Popover_closes_on_escape_and_on_outside_click()
    {
        using var ctx = MenusOverlaysContext.Create();
        var open = true;
        var cut = ctx.Render<SxPopover>(p => p
            .Add(x => x.Open, true)
            .Add(x => x.OpenChanged, v => open = v)
            .Add(x => x.AnchorId, "filter-button")
            .AddChildContent("<ul class=\"choices\"><li>Recent</li><li>Starred</li></ul>"));

        Assert.Equal(2, cut.FindAll(".choices li").Count);
        // The popover positions itself next to its anchor through the menu-position module.
        Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "calculateMenuPosition" && (string?)i.Arguments[0] == "filter-button");

        await cut.InvokeAsync(() => cut.Instance.HandleEscapeKey());
        Assert.False(open);

        cut.Render(p => p.Add(x => x.Open, true));
        open = true;
        await cut.InvokeAsync(() => cut.Instance.HandleClickOutside());
        Assert.False(open);
    }

    [Fact]
    public void MessageBar_dismiss_hides_it_and_reports_once()
    {
        using var ctx = MenusOverlaysContext.Create();
        var dismissed = 0;
        var cut = ctx.Render<SxMessageBar>(p => p
            .Add(m => m.Message, "Sync paused")
            .Add(m => m.Intent, MessageIntent.Warning)
            .Add(m => m.OnDismiss, () => dismissed++));

        Assert.Contains("Sync paused", cut.Markup);
        cut.Find(".sx-message-bar-close").Click();

        Assert.Equal(1, dismissed);
        Assert.DoesNotContain("Sync paused", cut.Markup);
    }

    [Fact]
    public void Toast_shows_each_notification_from_the_service()
    {
        using var ctx = MenusOverlaysContext.Create();
        var service = new SxToastService();
        ctx.Services.AddSingleton<ISxToastService>(service);
        var cut = ctx.Render<SxToast>();

        cut.InvokeAsync(() =>
        {
            service.Notify("Saved 3 files", "Upload", ToastAppearance.Success, timeout: 60000);
            service.Notify("1 file skipped", timeout: 60000);
        });

        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".sx-toast-message").Count), TimeSpan.FromSeconds(5));
        Assert.Equal("Upload", cut.Find(".sx-toast-title").TextContent);
        Assert.Contains("sx-toast--success", cut.Markup);
    }
}

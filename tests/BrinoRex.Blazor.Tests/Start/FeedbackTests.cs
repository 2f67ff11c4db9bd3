/*
 * Checks the feedback pieces of the start set: the toast host and its service, the status bar
 * service, the overlay provider and the error boundary. Service calls that change what is rendered
 * are made inside InvokeAsync so they run on the renderer. Rendered results are checked with
 * WaitForAssertion because they can land after the call returns.
 */
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Services;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.Start;

public class FeedbackTests : StartTestContext
{
    [Fact]
    public void Toast_shows_a_notification_and_removes_it_when_dismissed()
    {
        BlazorLocaleExtensions.AddBlazorLocales();
        var cut = Render<SxToast>();
        var toasts = Services.GetRequiredService<ISxToastService>();

        // The long timeout keeps the toast up until the close button removes it.
        cut.InvokeAsync(() => toasts.Notify("Saved", "Profile", timeout: 60_000));

        cut.WaitForAssertion(() => Assert.Equal("Saved", cut.Find(".sx-toast-message").TextContent));
        Assert.Contains("Profile", cut.Markup);

        cut.Find(".sx-toast-close").Click();
        // Removal may be delayed, so the check allows up to five seconds.
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".sx-toast-message")), TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void Status_bar_keeps_the_most_important_message_until_dismissed()
    {
        var statusBar = Services.GetRequiredService<ISxStatusBarService>();

        statusBar.ShowInfo("Syncing");
        // ShowError returns a handle whose Dismiss removes just that message.
        var error = statusBar.ShowError("Sync failed");
        // The error outranks the earlier info message, so it is the current one.
        Assert.Equal("Sync failed", statusBar.Current.Message);

        error.Dismiss();
        // Once the error is dismissed, another message or none may be current, hence the
        // null-conditional access.
        Assert.NotEqual("Sync failed", statusBar.Current?.Message);

        // Disposed with its scope (end of a prerender), it no longer tells the shell to render there.
        var told = false;
        // Subscribed before disposal, so a Changed raised by Dispose itself would set the flag.
        statusBar.Changed += () => told = true;
        ((IDisposable)statusBar).Dispose();
        Assert.False(told);
    }

    [Fact]
    public async Task Overlay_provider_shows_what_the_overlay_service_opens()
    {
        var cut = Render<SxOverlayProvider>();
        var overlays = Services.GetRequiredService<IOverlayService>();

        // ShowOverlay returns the id that is later used to dismiss the same overlay.
        var id = await cut.InvokeAsync(() => overlays.ShowOverlay(new OverlayRequest
        {
            Id = "rename",
            Content = b => b.AddMarkupContent(0, "<p class=\"rename\">New name?</p>"),
        }));
        cut.WaitForAssertion(() => Assert.Equal("New name?", cut.Find("p.rename").TextContent));

        await cut.InvokeAsync(() => overlays.DismissOverlay(id));
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("p.rename")));
    }

    [Fact]
    public void Error_boundary_shows_the_error_dialog_and_recovers()
    {
        // Registers the locale texts before rendering, and the "Something went wrong" check below
        // depends on them.
        BlazorLocaleExtensions.AddBlazorLocales();
        var shouldThrow = true;
        // ShouldThrow is a delegate read on every render, so flipping the local variable changes
        // the child's behaviour on its next render without new parameters.
        var cut = Render<SxErrorBoundary>(p => p.AddChildContent<Thrower>(t => t.Add(x => x.ShouldThrow, () => shouldThrow)));

        cut.WaitForAssertion(() => Assert.Contains("Something went wrong", cut.Markup));
        Assert.Contains("boom", cut.Markup);

        shouldThrow = false;
        // The recover button is found by its text; ShouldThrow is already false, so the
        // re-rendered child prints "fine".
        cut.FindAll("button").First(b => b.TextContent.Contains("Try to recover")).Click();
        cut.WaitForAssertion(() => Assert.DoesNotContain("sx-error-dialog", cut.Markup));
        Assert.Contains("fine", cut.Markup);
    }

    /// <summary>
    /// Throws "boom" from its render while ShouldThrow returns true, and otherwise prints "fine".
    /// </summary>
    private sealed class Thrower : ComponentBase
    {
        [Parameter] public Func<bool> ShouldThrow { get; set; } = () => false;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (ShouldThrow()) throw new InvalidOperationException("boom");
            builder.AddContent(0, "fine");
        }
    }
}

/*
 * Renders the overlay components in fresh bUnit contexts and checks how each one opens, closes and
 * reports its state: dialog, popover, message bar, toast, drawer, tooltip, teaching bubble and
 * anchored region. Closing is driven by clicks, by re-rendering with new parameter values, and by
 * the components' public escape and outside-click handlers. Those handlers are invoked on the
 * renderer's dispatcher. Positioning that the components leave to JavaScript is checked through
 * the recorded JSInterop invocations, such as calculateMenuPosition and positionTooltip, rather
 * than through layout.
 */
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Models;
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
        // The open state shows as the sx-is-open class on the overlay element.
        Assert.Contains("sx-is-open", cut.Find(".sx-dialog-overlay").ClassList);

        // The button in the header actions area closes the dialog.
        cut.Find(".sx-dialog-header-actions button").Click();

        // A closed dialog keeps its element (Hidden is off) and drops the open class the stylesheet shows it by.
        Assert.DoesNotContain("sx-is-open", cut.Find(".sx-dialog-overlay").ClassList);
    }

    [Fact]
    public async Task Dialog_ignores_escape_when_CloseOnEscape_is_off()
    {
        using var ctx = MenusOverlaysContext.Create();
        // OpenChanged(false) flips this to true, so it records whether the dialog asked to close.
        var closed = false;
        var cut = ctx.Render<SxDialog>(p => p
            .Add(d => d.Open, true)
            .Add(d => d.CloseOnEscape, false)
            .Add(d => d.OpenChanged, v => closed = !v)
            .AddChildContent("<p class=\"body\">Unsaved changes</p>"));

        // HandleEscapeAsync is called through InvokeAsync so it runs on the renderer's dispatcher,
        // as a real key event would.
        await cut.InvokeAsync(() => cut.Instance.HandleEscapeAsync());
        Assert.False(closed);
        Assert.Contains("sx-is-open", cut.Find(".sx-dialog-overlay").ClassList);

        // The re-render changes only CloseOnEscape while Open stays true from the first render, so
        // the same escape now closes the dialog.
        cut.Render(p => p.Add(d => d.CloseOnEscape, true));
        await cut.InvokeAsync(() => cut.Instance.HandleEscapeAsync());
        Assert.True(closed);
    }

    [Fact]
    public async Task Dialog_that_its_parent_does_not_bind_closes_on_escape()
    {
        using var ctx = MenusOverlaysContext.Create();
        // Visible is passed instead of Open and no change callback is bound, so closing has to
        // come from the dialog's own state.
        var cut = ctx.Render<SxDialog>(p => p
            .Add(d => d.Visible, true)
            .AddChildContent("<p class=\"body\">Unsaved changes</p>"));

        await cut.InvokeAsync(() => cut.Instance.HandleEscapeAsync());

        Assert.DoesNotContain("sx-is-open", cut.Find(".sx-dialog-overlay").ClassList);
    }

    [Fact]
    public void Dialog_reports_each_opening_once_however_often_it_renders()
    {
        using var ctx = MenusOverlaysContext.Create();
        // Counts OnDialogOpened calls across renders.
        var opened = 0;
        var cut = ctx.Render<SxDialog>(p => p
            .Add(d => d.Visible, true)
            .Add(d => d.OnDialogOpened, () => opened++));

        // A re-render that changes only Title while the dialog is still visible must not raise the
        // opened event again.
        cut.Render(p => p.Add(d => d.Title, "Rename file"));
        Assert.Equal(1, opened);

        // Hiding and then showing again is a new opening, which gives the second count.
        cut.Render(p => p.Add(d => d.Visible, false));
        cut.Render(p => p.Add(d => d.Visible, true));
        Assert.Equal(2, opened);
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

        // The child content renders inside the open popover as two list items.
        Assert.Equal(2, cut.FindAll(".choices li").Count);
        // The popover positions itself next to its anchor through the menu-position module.
        Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "calculateMenuPosition" && (string?)i.Arguments[0] == "filter-button");

        // Escape reports false through OpenChanged.
        await cut.InvokeAsync(() => cut.Instance.HandleEscapeKey());
        Assert.False(open);

        // Open is passed as true again and the local flag is reset, so the next assertion only
        // passes if the outside click reports false anew.
        cut.Render(p => p.Add(x => x.Open, true));
        open = true;
        await cut.InvokeAsync(() => cut.Instance.HandleClickOutside());
        Assert.False(open);
    }

    [Fact]
    public void MessageBar_dismiss_hides_it_and_reports_once()
    {
        using var ctx = MenusOverlaysContext.Create();
        // Counts OnDismiss calls, and the close button must raise it exactly once.
        var dismissed = 0;
        var cut = ctx.Render<SxMessageBar>(p => p
            .Add(m => m.Message, "Sync paused")
            .Add(m => m.Intent, MessageIntent.Warning)
            .Add(m => m.OnDismiss, () => dismissed++));

        Assert.Contains("Sync paused", cut.Markup);
        cut.Find(".sx-message-bar-close").Click();

        Assert.Equal(1, dismissed);
        // After dismissal the message is gone from the markup.
        Assert.DoesNotContain("Sync paused", cut.Markup);
    }

    [Fact]
    public async Task Toast_shows_each_notification_from_the_service()
    {
        using var ctx = MenusOverlaysContext.Create();
        // The service instance is registered before SxToast renders, so the notifications raised
        // on it below are the ones the toast shows.
        var service = new SxToastService();
        ctx.Services.AddSingleton<ISxToastService>(service);
        var cut = ctx.Render<SxToast>();

        // Raised on the renderer, so both toasts are rendered once the call returns.
        await cut.InvokeAsync(() =>
        {
            // The long timeout keeps both toasts from expiring before the assertions, and the
            // second call gives no title or appearance.
            service.Notify("Saved 3 files", "Upload", ToastAppearance.Success, timeout: 60000);
            service.Notify("1 file skipped", timeout: 60000);
        });

        // WaitForAssertion retries until both messages are present or MenusOverlaysContext.Wait
        // runs out.
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".sx-toast-message").Count), MenusOverlaysContext.Wait);
        // The title of the first notification appears in a .sx-toast-title element, and its
        // Success appearance adds the sx-toast--success class.
        Assert.Equal("Upload", cut.Find(".sx-toast-title").TextContent);
        Assert.Contains("sx-toast--success", cut.Markup);
    }

    [Fact]
    public void Drawer_closes_from_its_overlay_and_its_close_button_but_not_while_disabled()
    {
        using var ctx = MenusOverlaysContext.Create();
        // Each IsOpenChanged value is appended, so the list records every close request in order.
        var changes = new List<bool>();
        var cut = ctx.Render<SxDrawer>(p => p
            .Add(d => d.IsOpen, true)
            .Add(d => d.HeaderText, "Filters")
            .Add(d => d.Position, DrawerPlacement.Left)
            .Add(d => d.Width, "280px")
            .Add(d => d.OverlayMode, SxDrawerOverlayMode.Default)
            .Add(d => d.IsOpenChanged, v => changes.Add(v))
            .AddChildContent("<label>Only unread</label><label>Starred</label>"));

        // Position Left maps to the sx-drawer--left class, and Width ends up in the panel's inline
        // style.
        var container = cut.Find(".sx-drawer-container");
        Assert.Contains("sx-drawer--left", container.ClassList);
        Assert.Contains("sx-is-open", container.ClassList);
        Assert.Contains("width: 280px", cut.Find(".sx-drawer-panel").GetAttribute("style"));
        Assert.Equal(2, cut.FindAll(".sx-drawer-body label").Count);

        // In Default overlay mode, a click on the overlay closes the drawer.
        cut.Find(".sx-drawer-overlay").Click();
        Assert.DoesNotContain("sx-is-open", cut.Find(".sx-drawer-container").ClassList);

        // The drawer is opened again before the header close button is tried, so both closes show
        // up as false.
        cut.Render(p => p.Add(d => d.IsOpen, true));
        cut.Find(".sx-drawer-header button").Click();
        Assert.Equal(new[] { false, false }, changes);

        // While Disabled, the overlay click is ignored: no third entry is added and the drawer
        // stays open.
        cut.Render(p => p.Add(d => d.IsOpen, true).Add(d => d.Disabled, true));
        cut.Find(".sx-drawer-overlay").Click();
        Assert.Equal(2, changes.Count);
        Assert.Contains("sx-is-open", cut.Find(".sx-drawer-container").ClassList);
    }

    [Fact]
    public void Tooltip_shows_on_hover_is_placed_by_its_script_and_escape_dismisses_it()
    {
        using var ctx = MenusOverlaysContext.Create();
        var cut = ctx.Render<SxTooltip>(p => p
            .Add(t => t.Content, "Copy link")
            .Add(t => t.Delay, 0)
            .Add(t => t.Position, TooltipPosition.Top)
            .AddChildContent("<button>Share</button>"));

        var trigger = cut.Find(".sx-tooltip-trigger");
        // Delay 0 lets the tooltip appear right on MouseEnter.
        trigger.MouseEnter();
        Assert.Equal("Copy link", cut.Find("[role=tooltip]").TextContent);
        // Placement goes through JS after the render, so the positionTooltip call is waited for;
        // its third argument is the position in lower case.
        cut.WaitForAssertion(() => Assert.Contains(ctx.JSInterop.Invocations,
            i => i.Identifier == "positionTooltip" && (string?)i.Arguments[2] == "top"), MenusOverlaysContext.Wait);

        // Escape on the trigger removes the tooltip element from the markup.
        cut.Find(".sx-tooltip-trigger").KeyDown("Escape");
        Assert.Empty(cut.FindAll("[role=tooltip]"));
        // Dismissed: hovering again does not reopen it until the pointer has left.
        cut.Find(".sx-tooltip-trigger").MouseEnter();
        Assert.Empty(cut.FindAll("[role=tooltip]"));
    }

    [Fact]
    public void Tooltip_with_blank_content_never_opens()
    {
        using var ctx = MenusOverlaysContext.Create();
        // Content made only of spaces counts as blank, so even a click on the trigger does not
        // open it.
        var cut = ctx.Render<SxTooltip>(p => p.Add(t => t.Content, "   ").Add(t => t.Delay, 0).AddChildContent("<button>Share</button>"));
        cut.Find(".sx-tooltip-trigger").Click();
        Assert.Empty(cut.FindAll("[role=tooltip]"));
    }

    [Fact]
    public async Task TeachingBubble_points_at_its_target_and_closes_from_a_button_or_escape()
    {
        using var ctx = MenusOverlaysContext.Create();
        var visible = new List<bool>();
        var dismissed = 0;
        // Visible changes and dismissals are recorded separately to show that one button click
        // raises both.
        var cut = ctx.Render<SxTeachingBubble>(p => p
            .Add(b => b.Visible, true)
            .Add(b => b.TargetId, "share-button")
            .Add(b => b.Headline, "Share your board")
            .Add(b => b.PrimaryButtonText, "Got it")
            .Add(b => b.SecondaryButtonText, "Later")
            .Add(b => b.VisibleChanged, v => visible.Add(v))
            .Add(b => b.OnDismiss, () => dismissed++)
            .AddChildContent("Invite people by link."));

        Assert.Equal("Share your board", cut.Find(".sx-teaching-bubble-headline").TextContent);
        // The bubble is placed next to TargetId through the same calculateMenuPosition call the
        // popover uses.
        Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "calculateMenuPosition" && (string?)i.Arguments[0] == "share-button");
        var buttons = cut.FindAll(".sx-teaching-bubble-footer button");
        // The secondary button renders before the primary one, so buttons[1] is "Got it".
        Assert.Equal(new[] { "Later", "Got it" }, buttons.Select(b => b.TextContent.Trim()));

        buttons[1].Click();
        // "Got it" reports Visible false once and raises OnDismiss once.
        Assert.Equal(new[] { false }, visible);
        Assert.Equal(1, dismissed);

        cut.Render(p => p.Add(b => b.Visible, true));
        // The bubble's inner SxPopover handles escape, and its close comes out as a second
        // VisibleChanged(false).
        await cut.InvokeAsync(() => cut.FindComponent<SxPopover>().Instance.HandleEscapeKey());
        Assert.Equal(new[] { false, false }, visible);
    }

    [Fact]
    public void AnchoredRegion_asks_for_a_place_next_to_its_anchor_and_without_one_stays_unplaced()
    {
        using var ctx = MenusOverlaysContext.Create();
        var cut = ctx.Render<SxAnchoredRegion>(p => p
            .Add(r => r.AnchorId, "avatar")
            .Add(r => r.Position, TooltipPosition.Right)
            .Add(r => r.FixedPlacement, true)
            .AddChildContent("<p>Signed in as Ada</p>"));

        // Single requires exactly one positioning call for one render with an anchor.
        var call = ctx.JSInterop.Invocations.Single(i => i.Identifier == "calculateMenuPosition");
        Assert.Equal("avatar", call.Arguments[0]);
        // The second argument is the region's own element id.
        Assert.Equal(cut.Find(".sx-anchored-region").Id, call.Arguments[1]);
        // Options travel as a dictionary, and Position Right becomes the lower-case
        // preferredPlacement "right".
        Assert.Equal("right", ((IDictionary<string, object?>)call.Arguments[2]!)["preferredPlacement"]);
        // FixedPlacement gives the region an inline position: fixed.
        Assert.Contains("position: fixed", cut.Find(".sx-anchored-region").GetAttribute("style"));

        // A second context starts with an empty invocation log, so the first render's call cannot
        // satisfy the check below.
        using var ctx2 = MenusOverlaysContext.Create();
        var bare = ctx2.Render<SxAnchoredRegion>(p => p.AddChildContent("<p>Signed in as Ada</p>"));
        Assert.DoesNotContain(ctx2.JSInterop.Invocations, i => i.Identifier == "calculateMenuPosition");
        // Without an anchor the style attribute may be absent, so an empty string stands in before
        // looking for a position.
        Assert.DoesNotContain("position:", bare.Find(".sx-anchored-region").GetAttribute("style") ?? "");
    }
}

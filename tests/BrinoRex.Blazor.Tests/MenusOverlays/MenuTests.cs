/*
 * Exercises the menu family: a menu button, checkbox and radio items, a link item opened with
 * Ctrl, a context menu opened by its trigger script, a split button, and disposing a menu after
 * its services are gone. Every test builds its own context from MenusOverlaysContext.Create. The
 * menus finish rendering in the background, so clicks wait for WaitForPlacedMenuItems and closing
 * is checked with WaitForAssertion bounded by Wait. JS calls are answered loosely and recorded, so
 * the tests also assert on which script identifiers were invoked.
 */
using BrinoRex.Blazor.Components;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static BrinoRex.Blazor.Tests.MenusOverlays.MenusOverlaysContext;

namespace BrinoRex.Blazor.Tests.MenusOverlays;

/// <summary>
/// This class is not a bunit context; each test creates its own context and disposes it with using.
/// </summary>
public class MenuTests
{
    [Fact]
    public void MenuButton_opens_and_choosing_an_item_fires_its_callback_and_closes()
    {
        using var ctx = Create();
        var chosen = new List<string>();
        MenuChangeEventArgs? change = null;
        var cut = ctx.Render<SxMenuButton>(p => p
            .Add(m => m.TriggerText, "File")
            .Add(m => m.OnMenuChanged, e => change = e)
            .AddChildContent<SxMenuItem>(i => i.Add(x => x.Text, "Open").Add(x => x.Value, "open").Add(x => x.OnClick, () => chosen.Add("open")))
            .AddChildContent<SxMenuItem>(i => i.Add(x => x.Text, "Save").Add(x => x.Value, "save").Add(x => x.OnClick, () => chosen.Add("save"))));

        // A closed menu renders no items at all.
        Assert.Empty(cut.FindAll("[role=menuitem]"));

        cut.Find("button").Click();
        // The menu stays hidden until it has been placed next to its trigger.
        cut.WaitForPlacedMenuItems(2)[1].Click();

        // Choosing an item fires that item's OnClick and OnMenuChanged with the item's Text, then
        // closes the menu, which happens over later renders.
        cut.WaitForAssertion(() =>
        {
            Assert.Equal(new[] { "save" }, chosen);
            Assert.Equal("Save", change?.Text);
            Assert.Empty(cut.FindAll("[role=menuitem]"));
        }, Wait);
    }

    [Fact]
    public void Items_given_only_Checked_or_a_single_mode_group_render_as_checked_items_and_a_click_toggles_once()
    {
        using var ctx = Create();
        var showArchived = true;
        // Checked alone makes an item a menuitemcheckbox, and items inside a selection group
        // become menuitemradio. showArchived is read once, when the component is rendered.
        var cut = ctx.Render<SxMenuButton>(p => p
            .Add(m => m.TriggerText, "View")
            .AddChildContent<SxMenuItem>(i => i.Add(x => x.Text, "Show archived").Add(x => x.Checked, showArchived).Add(x => x.OnClick, () => showArchived = !showArchived))
            .AddChildContent<SxMenuSelectionGroup>(g => g
                .AddChildContent<SxMenuItem>(i => i.Add(x => x.Text, "Left").Add(x => x.Checked, false))
                .AddChildContent<SxMenuItem>(i => i.Add(x => x.Text, "Right").Add(x => x.Checked, true))));

        cut.Find("button").Click();
        // The test waits for visibility directly, because WaitForPlacedMenuItems counts
        // role=menuitem and these items carry the checkbox and radio roles instead.
        cut.WaitForAssertion(() => Assert.Contains("visibility: visible", cut.Find("[role=menu]").GetAttribute("style") ?? ""), Wait);

        var check = cut.Find("[role=menuitemcheckbox]");
        Assert.Equal("true", check.GetAttribute("aria-checked"));
        Assert.Contains("sx-is-checked", check.ClassList);
        Assert.Equal(new[] { "false", "true" }, cut.FindAll("[role=menuitemradio]").Select(r => r.GetAttribute("aria-checked")));

        check.Click();
        // showArchived flips from true to false, so OnClick ran once rather than twice.
        Assert.False(showArchived);
    }

    [Fact]
    public void Ctrl_click_on_a_link_item_opens_its_href_in_a_new_tab_and_leaves_the_page_as_it_is()
    {
        using var ctx = Create();
        var clicks = 0;
        var cut = ctx.Render<SxMenuItem>(p => p.Add(x => x.Text, "Reports").Add(x => x.Href, "/reports").Add(x => x.OnClick, () => clicks++));
        var navigation = ctx.Services.GetRequiredService<NavigationManager>();

        // The pointer-up and the click are both sent with Ctrl held, as a browser delivers them.
        cut.Find("a").PointerUp(new PointerEventArgs { Button = 0, CtrlKey = true });
        cut.Find("a").Click(new MouseEventArgs { CtrlKey = true });

        // Neither OnClick nor in-page navigation happens; the href goes to the JS "open" call
        // instead.
        Assert.Equal(0, clicks);
        Assert.Equal(navigation.BaseUri, navigation.Uri);
        Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "open" && Equals(i.Arguments[0], "/reports"));
    }

    [Fact]
    public async Task ContextMenu_opens_from_its_trigger_script_and_closes_on_a_choice()
    {
        using var ctx = Create();
        var log = new List<string>();
        var cut = ctx.Render<SxContextMenu>(p => p
            .Add(c => c.TriggerId, "row-7")
            .Add(c => c.OnOpen, () => log.Add("open"))
            .Add(c => c.OnClose, () => log.Add("close"))
            .AddChildContent<SxMenuItem>(i => i.Add(x => x.Text, "Copy").Add(x => x.OnClick, () => log.Add("copy")))
            .AddChildContent<SxMenuItem>(i => i.Add(x => x.Text, "Delete").Add(x => x.OnClick, () => log.Add("delete"))));

        // Rendering with a TriggerId registers the trigger with the script, but no items are shown
        // until the menu opens.
        Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "registerContextMenu" && (string?)i.Arguments[0] == "row-7");
        Assert.Empty(cut.FindAll("[role=menuitem]"));

        // What the script calls on a right click over the trigger.
        await cut.InvokeAsync(() => cut.Instance.OpenAtPosition(40, 80));
        cut.WaitForPlacedMenuItems(2)[0].Click();

        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("[role=menuitem]")), Wait);
        // OnOpen fires before the item's OnClick, and OnClose fires after it.
        Assert.Equal(new[] { "open", "copy", "close" }, log);
    }

    [Fact]
    public async Task ContextMenu_opens_at_the_pointer_not_at_its_trigger()
    {
        using var ctx = Create();
        var cut = ctx.Render<SxContextMenu>(p => p
            .Add(c => c.TriggerId, "row-7")
            .AddChildContent<SxMenuItem>(i => i.Add(x => x.Text, "Copy")));

        await cut.InvokeAsync(() => cut.Instance.OpenAtPosition(40, 80));
        cut.WaitForPlacedMenuItems(1);

        // The menu is placed next to the element it is anchored to: one at the pointer.
        var anchorId = (string?)ctx.JSInterop.Invocations.Last(i => i.Identifier == "calculateMenuPosition").Arguments[0];
        // The anchor id is taken from the last placement call, so the test checks the element the
        // menu was actually placed against.
        var style = cut.Find($"[id='{anchorId}']").GetAttribute("style") ?? "";
        Assert.Contains("left: 40px", style);
        Assert.Contains("top: 80px", style);
    }

    [Fact]
    public void ContextMenu_without_a_trigger_registers_no_script()
    {
        using var ctx = Create();
        ctx.Render<SxContextMenu>(p => p.AddChildContent<SxMenuItem>(i => i.Add(x => x.Text, "Copy")));
        // With no TriggerId there is nothing to attach to, so no registration call is made.
        Assert.DoesNotContain(ctx.JSInterop.Invocations, i => i.Identifier == "registerContextMenu");
    }

    [Fact]
    public void SplitButton_main_part_acts_and_the_arrow_opens_the_menu_unless_disabled()
    {
        using var ctx = Create();
        var log = new List<string>();
        // MenuContent is a hand-built RenderFragment, so the items are added through OpenComponent
        // and AddComponentParameter.
        var cut = ctx.Render<SxSplitButton>(p => p
            .Add(s => s.Text, "Send")
            .Add(s => s.OnClick, () => log.Add("send"))
            .Add(s => s.OpenChanged, open => log.Add(open ? "opened" : "closed"))
            .Add(s => s.OnMenuChanged, e => log.Add("menu:" + e.Text))
            .Add(s => s.MenuContent, (RenderFragment)(b =>
            {
                // Sequence numbers 0 to 3 stay distinct across the whole fragment.
                b.OpenComponent<SxMenuItem>(0); b.AddComponentParameter(1, "Text", "Send later"); b.CloseComponent();
                b.OpenComponent<SxMenuItem>(2); b.AddComponentParameter(3, "Text", "Save draft"); b.CloseComponent();
            })));

        cut.Find("button.sx-split-main").Click();
        cut.Find("button.sx-split-arrow").Click();
        cut.WaitForPlacedMenuItems(2)[1].Click();

        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("[role=menuitem]")), Wait);
        // The main part fires only OnClick. The arrow fires OpenChanged(true), then the choice
        // fires OnMenuChanged and OpenChanged(false).
        Assert.Equal(new[] { "send", "opened", "menu:Save draft", "closed" }, log);

        // Once Disabled is set, both clicks add nothing, so the log keeps its four entries and no
        // menu opens.
        cut.Render(p => p.Add(s => s.Disabled, true));
        cut.Find("button.sx-split-main").Click();
        cut.Find("button.sx-split-arrow").Click();
        Assert.Equal(4, log.Count);
        Assert.Empty(cut.FindAll("[role=menuitem]"));
    }

    [Fact]
    public async Task Menu_disposed_after_its_service_container_does_not_throw()
    {
        // As at the end of a prerender: the scope's services go first, the menu is disposed after.
        var ctx = Create();
        // The instance is kept so that it can be disposed after its container is already gone.
        var menu = ctx.Render<SxMenu>(p => p.AddChildContent<SxMenuItem>(i => i.Add(x => x.Text, "Open"))).Instance;
        await ctx.Services.DisposeAsync();

        // Record.ExceptionAsync returns null when DisposeAsync completes without throwing.
        Assert.Null(await Record.ExceptionAsync(() => menu.DisposeAsync().AsTask()));
    }
}

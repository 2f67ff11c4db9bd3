/*
 * Exercises the admin server management page, the server selector and the server list against a
 * config storage seeded with two servers: kc, a Keycloak server marked default, and data, a data
 * server. Every connection test goes to the in-memory data server's handler, which answers for the
 * data server and fails for the Keycloak one. Actions are chosen from each card's menu, and the
 * tests then read the storage to see the result. AdminContextService is a single shared instance,
 * so the selector's choice can be read back from it.
 */
using Bunit;
using BrinoRex.Blazor.Components.Admin;
using BrinoRex.Blazor.Components.Admin.Pages;
using BrinoRex.Core;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Stubs.DataServer;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.AdminData;

public class ServerTests : BunitContext
{
    private readonly BrinoRexLocalizer _l = new();
    /// <summary>
    /// Cards render in this order, so index 0 is kc and index 1 is data throughout.
    /// </summary>
    private readonly InMemoryAdminConfigStorage _storage = new(
    [
        new AdminServer { Id = "kc", Name = "Sign-in", Type = ServerType.Keycloak, BaseUrl = "http://kc.test", IsDefault = true },
        new AdminServer { Id = "data", Name = "Data", Type = ServerType.DataServer, BaseUrl = "http://data.test" }
    ]);
    private readonly InMemoryDataServer _dataServer = new();

    public ServerTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IBrinoRexLocalizer>(_l);
        Services.AddSingleton<IAdminConfigStorage>(_storage);
        Services.AddSingleton<AdminContextService>();
    }

    /// <summary>
    /// One handler serves both servers; OnServerUpdated is forwarded only when a test passes a
    /// callback.
    /// </summary>
    private IRenderedComponent<SxAdminServerManagementPage> RenderPage(Action<AdminServer>? updated = null)
        => Render<SxAdminServerManagementPage>(p => p
            .Add(x => x.TestConnectionHandler, _dataServer.TestConnectionAsync)
            .Add(x => x.OnServerUpdated, s => updated?.Invoke(s)));

    /// <summary>
    /// Clicks the card's first button as its menu trigger, then clicks the one menu item whose text
    /// is the localized string for key. Single fails if the menu lists no such item or several.
    /// </summary>
    private void ChooseMenuItem(IRenderedComponent<SxAdminServerManagementPage> cut, int card, string key)
    {
        cut.FindAll(".sx-card.sx-admin-server-card")[card].QuerySelector("button")!.Click();
        cut.WaitForElements("[role=menuitem]").Single(i => i.TextContent.Trim() == _l[key]).Click();
    }

    [Fact]
    public void Management_page_lists_the_servers_and_tests_each_connection()
    {
        var cut = RenderPage();

        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".sx-card.sx-admin-server-card").Count));
        cut.WaitForAssertion(() =>
        {
            Assert.Contains(_l["Admin.ServerManagement.Failed"], cut.FindAll(".sx-card.sx-admin-server-card")[0].TextContent);
            Assert.Contains(_l["Admin.ServerManagement.Connected"], cut.FindAll(".sx-card.sx-admin-server-card")[1].TextContent);
        });
    }

    [Fact]
    public async Task Management_page_deletes_a_server_after_confirmation()
    {
        var cut = RenderPage();
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".sx-card.sx-admin-server-card").Count));

        ChooseMenuItem(cut, 1, "Admin.ServerManagement.DeleteTitle");
        // Last picks the confirm dialog's Delete button, which renders after any other element
        // with that text.
        cut.FindAll("button").Last(b => b.TextContent.Trim() == _l["Admin.ServerManagement.Delete"]).Click();

        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".sx-card.sx-admin-server-card")));
        // Deleting card 1 leaves only kc in storage.
        Assert.Equal(["kc"], (await _storage.GetServersAsync()).Select(s => s.Id));
    }

    [Fact]
    public async Task Management_page_makes_another_server_the_default()
    {
        var cut = RenderPage();
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".sx-card.sx-admin-server-card").Count));

        ChooseMenuItem(cut, 1, "Admin.ServerManagement.SetDefaultTitle");

        // The default flag has moved from kc to data in storage.
        cut.WaitForAssertion(async () => Assert.Equal("data", (await _storage.GetServersAsync()).Single(s => s.IsDefault).Id));
    }

    [Fact]
    public async Task Management_page_saves_an_edited_server_and_keeps_an_empty_new_one_out()
    {
        AdminServer? updated = null;
        var cut = RenderPage(s => updated = s);
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".sx-card.sx-admin-server-card").Count));
        // A function, so the button is looked up anew after each re-render; Single requires
        // exactly one Save button on screen.
        var save = () => cut.FindAll("button").Single(b => b.TextContent.Trim() == _l["Admin.ServerManagement.Save"]);

        ChooseMenuItem(cut, 1, "Admin.ServerManagement.EditTitle");
        // Saving the data server unchanged reports it through OnServerUpdated with its stored URL.
        save().Click();
        cut.WaitForAssertion(() => Assert.Equal("data", updated?.Id));
        Assert.Equal("http://data.test", updated!.BaseUrl);

        // A new server with no name or URL is not saved and the dialog stays open.
        cut.FindAll("button").First(b => b.TextContent.Trim() == _l["Admin.ServerManagement.AddServer"]).Click();
        save().Click();
        Assert.Equal(2, (await _storage.GetServersAsync()).Count);
        // save() would throw if the dialog had closed, so reaching NotNull shows the dialog stayed
        // open.
        Assert.NotNull(save());
    }

    [Fact]
    public async Task Selector_picks_the_default_server_and_switches_to_another()
    {
        AdminServer? value = null;
        var cut = Render<SxAdminServerSelector>(p => p.Add(x => x.ValueChanged, s => value = s));
        // On first render the selector reports the default server, kc, through ValueChanged.
        cut.WaitForAssertion(() => Assert.Equal("kc", value?.Id));

        cut.Find(".sx-select-container").Click();
        // The option is picked as the one containing Data but not Sign-in. The click is awaited so
        // its handler finishes before the asserts.
        await cut.FindAll("[role=option]").Single(o => o.TextContent.Contains("Data") && !o.TextContent.Contains("Sign-in")).ClickAsync(new MouseEventArgs());

        Assert.Equal("data", value?.Id);
        // The selection also reaches the singleton AdminContextService resolved from this test's
        // services.
        cut.WaitForAssertion(() => Assert.Equal("data", Services.GetRequiredService<AdminContextService>().CurrentServer?.Id));
    }

    [Fact]
    public async Task Server_list_selects_a_server_as_current_and_deletes_one()
    {
        var selected = new List<string>();
        var cut = Render<SxAdminServerList>(p => p
            .Add(x => x.TestConnectionHandler, _dataServer.TestConnectionAsync)
            .Add(x => x.OnServerSelected, s => selected.Add(s.Id)));
        // A function rather than a list, so each call reads the cards as they are currently
        // rendered.
        var cards = () => cut.FindAll(".sx-card.sx-admin-server-card");
        // The connection tests run in the background on first render; wait until both have answered.
        cut.WaitForAssertion(() =>
        {
            Assert.Contains("Connected", cards()[1].TextContent);
            Assert.Contains("No Keycloak server answers", cards()[0].TextContent);
        });
        // Opens a card's menu through its last button and clicks the item with the given text.
        // Unlike ChooseMenuItem, these are literal English strings, not localized keys.
        void Choose(int card, string text)
        {
            // A menu closes with an animation; the next one opens once the last has gone.
            cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("[role=menuitem]")), TimeSpan.FromSeconds(5));
            cards()[card].QuerySelectorAll("button").Last().Click();
            cut.WaitForElements("[role=menuitem]").Single(i => i.TextContent.Trim() == text).Click();
        }

        Choose(1, "Select as Current");
        cut.WaitForAssertion(() => Assert.Equal(["data"], selected));
        // Selecting a server as current also makes it the stored default.
        Assert.Equal("data", (await _storage.GetServersAsync()).Single(s => s.IsDefault).Id);

        Choose(0, "Delete");
        // Last picks the confirm dialog's Delete button.
        cut.FindAll("button").Last(b => b.TextContent.Trim() == "Delete").Click();
        cut.WaitForAssertion(() => Assert.Single(cards()));
        // Deleting card 0 leaves only data.
        Assert.Equal(["data"], (await _storage.GetServersAsync()).Select(s => s.Id));
    }
}

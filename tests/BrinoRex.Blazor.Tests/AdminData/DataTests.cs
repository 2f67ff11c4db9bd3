/*
 * Renders three admin pages from data taken out of an in-memory data server, so each page sees
 * what that server reports: the per-user data summary, the same page with no summary, and the
 * server detail page. Tables are created through the server's upsert call, rows are put in
 * directly with an owner, and the pages' callbacks are captured in locals to check what a click
 * reports.
 */
using Bunit;
using BrinoRex.Blazor.Components.Admin.Pages;
using BrinoRex.Core;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Stubs.DataServer;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.AdminData;

public class DataTests : BunitContext
{
    private const string Url = "http://data.test";
    private readonly BrinoRexLocalizer _l = new();
    private readonly InMemoryDataServer _server = new();

    public DataTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IBrinoRexLocalizer>(_l);
        Services.AddSingleton<BrinoRex.Identity.Admin.Services.IDataServerAdminService>(_server);
    }

    /// <summary>
    /// Every table gets the same definition, a single text column "title"; only the namespace and
    /// table name vary.
    /// </summary>
    private async Task CreateTableAsync(string ns, string table)
        => await _server.UpsertManagedTableAsync(Url, new ManagedTableUpsertRequest(ns, table, "user", "private", null, null,
            "last_write_wins", true, true, null, null, null, null, true, null, null, "off",
            [new TableColumnInfo("title", "title", "text", false, true)], [], null));

    [Fact]
    public async Task User_data_summary_shows_the_users_tables_and_opens_one()
    {
        await CreateTableAsync("notes", "pages");
        await CreateTableAsync("notes", "tags");
        await CreateTableAsync("shop", "orders");
        // ann owns two rows in notes/pages and one in shop/orders, while notes/tags holds only
        // bob's row. So ann's summary should list two tables and leave tags out.
        _server.PutRow(Url, "notes", "pages", "p1", "ann", new { title = "a" });
        _server.PutRow(Url, "notes", "pages", "p2", "ann", new { title = "b" });
        _server.PutRow(Url, "notes", "tags", "t1", "bob", new { title = "c" });
        _server.PutRow(Url, "shop", "orders", "o1", "ann", new { title = "d" });
        var summary = await _server.GetUserDataSummaryAsync(Url, "ann", new UserProfileInfo { DisplayName = "Ann", Timezone = "UTC" });
        (string Namespace, string TableName)? opened = null;

        var cut = Render<SxAdminUserDataSummaryPage>(p => p
            .Add(x => x.Summary, summary)
            .Add(x => x.OnNavigateToTable, t => opened = t));

        Assert.Contains("Ann", cut.Markup);
        Assert.Contains("notes / pages", cut.Markup);
        Assert.Contains("shop / orders", cut.Markup);
        Assert.DoesNotContain("notes / tags", cut.Markup);
        // The badge for notes/pages counts ann's two rows.
        Assert.Contains(_l["Admin.UserDataSummary.RowsBadge", 2], cut.Markup);

        // bUnit writes a blazor:onclick attribute on elements that have a click handler. The colon
        // is escaped for the CSS selector, and the first such element naming shop / orders is that
        // table's entry.
        cut.FindAll("[blazor\\:onclick]").First(e => e.TextContent.Contains("shop / orders")).Click();
        Assert.Equal(("shop", "orders"), opened);
    }

    [Fact]
    public void User_data_summary_without_a_summary_says_the_user_was_not_found()
    {
        // With no parameters, Summary stays unset, which the page shows as a user that was not
        // found.
        var cut = Render<SxAdminUserDataSummaryPage>();
        Assert.Contains(_l["Admin.UserDataSummary.NotFound"], cut.Markup);
    }

    [Fact]
    public async Task Server_detail_page_shows_the_connection_and_opens_a_namespace_to_its_tables()
    {
        await CreateTableAsync("notes", "pages");
        await CreateTableAsync("shop", "orders");
        var server = new AdminServer { Name = "Data", Type = ServerType.DataServer, BaseUrl = Url };
        // The connection result comes from the in-memory server, so the page shows it as
        // connected.
        var connection = await _server.TestConnectionAsync(server);
        var namespaces = await _server.GetNamespacesAsync(Url);
        // Tables are not passed in. The page fetches them through LoadTablesHandler only when a
        // namespace is opened, which is why "orders" is absent before the click.
        var cut = Render<SxAdminServerDetailPage>(p => p
            .Add(x => x.Server, server)
            .Add(x => x.ConnectionResult, connection)
            .Add(x => x.DataServerOverview, new DataServerOverview { TotalNamespaces = namespaces.Count, TotalTables = 2 })
            .Add(x => x.Namespaces, namespaces)
            .Add(x => x.LoadTablesHandler, ns => _server.GetTablesAsync(Url, ns)));

        Assert.Contains(_l["Admin.ServerDetail.Connected"], cut.Markup);
        Assert.DoesNotContain("orders", cut.Markup);

        cut.FindAll("[blazor\\:onclick]").First(e => e.TextContent.Contains("shop")).Click();

        cut.WaitForAssertion(() => Assert.Contains("orders", cut.Markup));
        // Only the opened namespace loads its tables, so the pages table of notes stays hidden.
        Assert.DoesNotContain("pages", cut.Markup);
    }
}

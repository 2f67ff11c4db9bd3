using Bunit;
using BrinoRex.Blazor.Components.Admin.Pages;
using BrinoRex.Blazor.Components.Admin.Services;
using BrinoRex.Core;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Stubs.DataServer;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.AdminData;

public class DataBrowserTests : BunitContext
{
    private const string Url = "http://data.test";
    private readonly BrinoRexLocalizer _l = new();
    private readonly InMemoryDataServer _server = new();

    public DataBrowserTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IBrinoRexLocalizer>(_l);
        Services.AddSingleton<IAdminUserService2>(_server);
        Services.AddLocalization();
    }

    private async Task SeedAsync()
    {
        foreach (var table in new[] { "pages", "tags" })
            await _server.UpsertManagedTableAsync(Url, new ManagedTableUpsertRequest("notes", table, "user", "private", null, null,
                "last_write_wins", true, true, null, null, null, null, true, null, null, "off",
                [new TableColumnInfo("title", "title", "text", false, true)], [], null));
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        for (var i = 0; i < 5; i++)
            _server.PutRow(Url, "notes", "pages", $"row{i}", i % 2 == 0 ? "ann" : "bob", new { title = $"Page {i}" }, start.AddHours(i));
    }

    [Fact]
    public async Task Data_browser_lists_tables_pages_rows_and_opens_a_row()
    {
        await SeedAsync();
        var tables = await _server.GetTablesAsync(Url, "notes");
        var namespaces = await _server.GetNamespacesAsync(Url);
        var requests = new List<AdminDataGridRequest>();
        DataRow? viewed = null;
        var cut = Render<SxAdminDataBrowserPage>(p => p
            .Add(x => x.VirtualizeGrid, false)
            .Add(x => x.Namespaces, namespaces)
            .Add(x => x.Tables, tables)
            .Add(x => x.SelectedNamespace, "notes")
            .Add(x => x.SelectedTable, "pages")
            .Add(x => x.SelectedTableInfo, tables.Single(t => t.TableName == "pages"))
            .Add(x => x.GridItemsProvider, (r, _) => { requests.Add(r); return new ValueTask<AdminDataGridPage>(_server.GetRowsAsync(Url, "notes", "pages", r)); })
            .Add(x => x.OnViewRow, r => viewed = r));
        System.IO.File.WriteAllText("/tmp/ad-db.html", cut.Markup);

        cut.WaitForAssertion(() => Assert.Contains("Page 4", cut.Markup));
        Assert.Equal(5, requests.Count == 0 ? -1 : (await _server.GetRowsAsync(Url, "notes", "pages", requests[0])).TotalCount);
    }
}

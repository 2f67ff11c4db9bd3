/*
 * Drives the admin data browser page against an in-memory data server with one namespace, "notes",
 * whose "pages" table gets five seeded rows. The page never loads rows itself: RenderBrowser hands
 * it a grid items provider that records each request and asks the server. The host callbacks for
 * the user filter and the sort field write into locals that the next provider call reads. So a
 * test changes what loads by firing a callback and then re-rendering with the matching parameter.
 */
using Bunit;
using BrinoRex.Blazor.AspNetCore;
using BrinoRex.Blazor.Components.Admin.Pages;
using BrinoRex.Blazor.Components.Admin.Services;
using BrinoRex.Core;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Stubs.DataServer;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.AdminData;

public class DataBrowserTests : BunitContext, IAsyncLifetime
{
    private const string Url = "http://data.test";
    private readonly BrinoRexLocalizer _l = new();
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own server and
    /// seeded rows never carry over between tests.
    /// </summary>
    private readonly InMemoryDataServer _server = new();

    public DataBrowserTests()
    {
        // Loose mode lets the components' JavaScript interop calls return default results instead
        // of failing the render.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IBrinoRexLocalizer>(_l);
        Services.AddSingleton<IAdminUserService2>(_server);
        // The host's registration (it registers the localization the page injects).
        Services.AddNextDesignSystemWithAspNetCore();
    }

    /// <summary>
    /// There is nothing to prepare asynchronously: setup happens in the constructor, and each test
    /// calls SeedAsync itself.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    // Some registered services only implement IAsyncDisposable.
    Task IAsyncLifetime.DisposeAsync() => base.DisposeAsync().AsTask();

    /// <summary>
    /// Creates "pages" and "tags" with the same single text column "title", then puts five rows
    /// into "pages" only. The rows are row0 to row4, titled "Page i" and stamped one hour apart.
    /// Even i is owned by ann and odd i by bob, so ann gets rows 0, 2 and 4.
    /// </summary>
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

    private IRenderedComponent<SxAdminDataBrowserPage> RenderBrowser(List<AdminDataGridRequest> requests, Action<ComponentParameterCollectionBuilder<SxAdminDataBrowserPage>>? more = null)
    {
        // Read with .Result because the parameter builder below is synchronous; the same table
        // list feeds both Tables and SelectedTableInfo.
        var tables = _server.GetTablesAsync(Url, "notes").Result;
        // Set by the host callbacks and read by every later provider call, standing in for the
        // state a host page would keep.
        string? user = null;
        string? sort = null;
        return Render<SxAdminDataBrowserPage>(p =>
        {
            // Virtualization is off so that all rows render as cells Titles can find. In the
            // provider, a sort field carried by the request wins, and the captured one only fills
            // a missing SortField. The captured user, null until OnFilterByUser fires, narrows the
            // rows the server returns.
            p.Add(x => x.VirtualizeGrid, false)
             .Add(x => x.Namespaces, _server.GetNamespacesAsync(Url).Result)
             .Add(x => x.Tables, tables)
             .Add(x => x.SelectedNamespace, "notes")
             .Add(x => x.SelectedTable, "pages")
             .Add(x => x.SelectedTableInfo, tables.Single(t => t.TableName == "pages"))
             .Add(x => x.OnFilterByUser, u => user = u)
             .Add(x => x.OnSortFieldChanged, f => sort = f)
             .Add(x => x.GridItemsProvider, (r, _) => { requests.Add(r); return new ValueTask<AdminDataGridPage>(_server.GetRowsAsync(Url, "notes", "pages", r with { SortField = r.SortField ?? sort }, user)); });
            // Lets a test add parameters such as OnViewRow on top of the shared ones.
            more?.Invoke(p);
        });
    }

    /// <summary>
    /// Keeps only cells whose text starts with "Page ", so header and user cells drop out and the
    /// titles come back in grid order.
    /// </summary>
    private static string[] Titles(IRenderedComponent<SxAdminDataBrowserPage> cut)
        => cut.FindAll(".sx-datagrid-cell").Select(c => c.TextContent.Trim()).Where(t => t.StartsWith("Page ")).ToArray();

    [Fact]
    public async Task Data_browser_lists_the_rows_sorts_them_and_opens_a_row()
    {
        await SeedAsync();
        var requests = new List<AdminDataGridRequest>();
        DataRow? viewed = null;
        var cut = RenderBrowser(requests, p => p.Add(x => x.OnViewRow, r => viewed = r));

        cut.WaitForAssertion(() => Assert.Equal(5, Titles(cut).Length));
        Assert.Contains("pages", cut.Find(".sx-admin-data-toolbar-path").TextContent);

        // The host keeps the sort field the filters drawer reports; a changed sort reloads the grid.
        await cut.InvokeAsync(() => cut.Instance.OnSortFieldChanged.InvokeAsync("userId"));
        // Re-rendering with the field that was reported is what makes the grid ask for rows again.
        // Sorting ascending by userId puts ann's rows 0, 2 and 4 before bob's rows 1 and 3.
        cut.Render(p => p.Add(x => x.SortField, "userId").Add(x => x.SortDescending, false));
        cut.WaitForAssertion(() => Assert.Equal(["Page 0", "Page 2", "Page 4", "Page 1", "Page 3"], Titles(cut)));

        // After the sort, the first eye button belongs to row0. Clicking it only reports the row;
        // the dialog appears once the host passes the row back as SelectedRow.
        cut.FindAll("button").First(b => b.QuerySelector("i.fa-eye") != null).Click();
        Assert.Equal("row0", viewed?.RowId);
        cut.Render(p => p.Add(x => x.SelectedRow, viewed));
        Assert.Contains("row0", cut.Find(".sx-dialog, [role=dialog]").TextContent);
    }

    [Fact]
    public async Task Data_browser_filters_by_the_user_of_a_row()
    {
        await SeedAsync();
        var requests = new List<AdminDataGridRequest>();
        var cut = RenderBrowser(requests);
        cut.WaitForAssertion(() => Assert.Equal(5, Titles(cut).Length));

        // The provider filters by whatever user OnFilterByUser reported. The ann rows expected
        // below therefore rest on the first user link belonging to ann. Re-rendering with
        // UserIdFilter then lets the page load again.
        cut.FindAll("span.sx-menu-trigger").First(t => t.QuerySelector(".sx-admin-data-user-link") != null).Click();
        cut.WaitForElements("[role=menuitem]").Single(i => i.TextContent.Trim() == _l["Admin.DataBrowser.FilterThisUser"]).Click();
        cut.Render(p => p.Add(x => x.UserIdFilter, "ann"));

        // Order() is applied because only which rows appear is checked here, not the grid's order.
        cut.WaitForAssertion(() => Assert.Equal(["Page 0", "Page 2", "Page 4"], Titles(cut).Order()));
    }
}

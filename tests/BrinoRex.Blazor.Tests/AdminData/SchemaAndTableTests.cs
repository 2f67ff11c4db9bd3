/*
 * Renders the sync schema dialog and the managed table editor with bunit against an
 * InMemoryDataServer registered as IDataServerAdminService, then checks both the markup and the
 * server's own state. The constructor seeds a two-entry catalog that each test uses. One test
 * swaps in a wrapper whose answers arrive after a delay on a pool thread, outside the renderer's
 * dispatcher.
 */
using Bunit;
using BrinoRex.Blazor.Components.Admin;
using BrinoRex.Core;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Stubs.DataServer;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.AdminData;

public class SchemaAndTableTests : BunitContext
{
    private const string Url = "http://data.test";
    private readonly BrinoRexLocalizer _l = new();
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test starts with its own server and
    /// an empty install list.
    /// </summary>
    private readonly InMemoryDataServer _server = new();

    public SchemaAndTableTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IBrinoRexLocalizer>(_l);
        Services.AddSingleton<IDataServerAdminService>(_server);
        _server.Catalog.Add(new("notes", "notes", "1.0", ["pages", "tags"], "Notes"));
        _server.Catalog.Add(new("shop", "shop", "2.0", ["orders"], "Shop"));
    }

    [Fact]
    public async Task Sync_schema_dialog_lists_catalog_and_installed_schemas_and_installs_one()
    {
        // With notes already installed, the first Install button found belongs to shop, as the
        // success message and the installed list then confirm.
        await _server.InstallSyncSchemaAsync(Url, new SyncSchemaInstallRequest("notes", null));
        var cut = Render<SxAdminSyncSchemaDialog>(p => p.Add(x => x.Visible, true).Add(x => x.BaseUrl, Url));

        cut.WaitForAssertion(() => Assert.Contains("Shop", cut.Markup));
        Assert.Contains(_l["Admin.SyncSchemas.InstalledVersion", "1.0"], cut.Markup);

        cut.FindAll("button").First(b => b.TextContent.Trim() == _l["Admin.SyncSchemas.Install"]).Click();

        cut.WaitForAssertion(() => Assert.Contains(_l["Admin.SyncSchemas.InstallSuccess", "shop", "2.0"], cut.Markup));
        // The install must reach the server: both manifests are listed, and shop's orders table
        // now exists.
        Assert.Equal(["notes", "shop"], (await _server.GetInstalledSyncSchemasAsync(Url)).Select(m => m.ManifestId));
        Assert.NotNull(await _server.GetManagedTableAsync(Url, "shop", "orders"));
    }

    [Fact]
    public void Sync_schema_dialog_install_that_completes_off_the_dispatcher_reloads_and_shows_success()
    {
        // This registration comes after the constructor's, so the dialog resolves this wrapper,
        // since the last registration wins when a single service is resolved.
        Services.AddSingleton<IDataServerAdminService>(new OffDispatcherAdmin(_server));
        var cut = Render<SxAdminSyncSchemaDialog>(p => p.Add(x => x.Visible, true).Add(x => x.BaseUrl, Url));
        cut.WaitForAssertion(() => Assert.Contains("Shop", cut.Markup));

        cut.FindAll("button").First(b => b.TextContent.Trim() == _l["Admin.SyncSchemas.Install"]).Click();

        // Each wrapped call waits 10 ms first, hence the longer timeout; the success text only
        // appears if the dialog re-renders after an answer that arrives off the dispatcher.
        cut.WaitForAssertion(() => Assert.Contains(_l["Admin.SyncSchemas.InstallSuccess", "notes", "1.0"], cut.Markup), TimeSpan.FromSeconds(5));
        Assert.DoesNotContain(_l["Admin.SyncSchemas.Loading"], cut.Markup);
        Assert.Contains(_l["Admin.SyncSchemas.InstalledVersion", "1.0"], cut.Markup);
    }

    /// <summary>A data server whose answers arrive on a pool thread, as a remote server's do.</summary>
    private sealed class OffDispatcherAdmin(IDataServerAdminService inner) : IDataServerAdminService
    {
        /// <summary>
        /// ConfigureAwait(false) leaves the inner call and its result on a pool thread rather than
        /// the renderer's context.
        /// </summary>
        public async Task<IReadOnlyList<SyncSchemaCatalogItemInfo>> GetSyncSchemaCatalogAsync(string baseUrl)
        { await Task.Delay(10).ConfigureAwait(false); return await inner.GetSyncSchemaCatalogAsync(baseUrl); }
        public async Task<IReadOnlyList<InstalledSyncSchemaManifestInfo>> GetInstalledSyncSchemasAsync(string baseUrl)
        { await Task.Delay(10).ConfigureAwait(false); return await inner.GetInstalledSyncSchemasAsync(baseUrl); }
        public async Task<SyncSchemaInstallResult> InstallSyncSchemaAsync(string baseUrl, SyncSchemaInstallRequest request)
        { await Task.Delay(10).ConfigureAwait(false); return await inner.InstallSyncSchemaAsync(baseUrl, request); }
    }

    [Fact]
    public async Task Managed_table_editor_builds_the_request_that_creates_and_changes_a_table()
    {
        var definition = await _server.UpsertManagedTableAsync(Url, new ManagedTableUpsertRequest("notes", "pages", "user", "private", null, null,
            "last_write_wins", true, true, null, null, null, null, true, null, null, "off",
            [new TableColumnInfo("title", "title", "text", false, true), new TableColumnInfo("views", "views", "integer", true, false)], [], null));
        var cut = Render<SxAdminManagedTableEditor>(p => p.Add(x => x.TableDefinition, definition));

        // The loaded columns show as rows; one more column is added and named.
        var before = cut.FindAll("input").Count;
        cut.FindAll("button").First(b => b.TextContent.Trim() == _l["Admin.ManagedTableEditor.AddColumn"]).Click();
        // Skip(before) passes over the inputs that existed before the click, and the empty value
        // picks out the new column's name field.
        var added = cut.FindAll("input").Skip(before).First(i => i.GetAttribute("value") is null or "");
        added.Change("score");

        var request = cut.Instance.GetRequest();
        Assert.NotNull(request);
        Assert.Equal(["title", "views", "score"], request!.Columns.Select(c => c.FieldKey));
        var changed = await _server.UpsertManagedTableAsync(Url, request);
        // Upserting the edited request changes the existing table, so its schema version moves to
        // 2.
        Assert.Equal(2, changed.SchemaVersion);

        // A new table without a name is refused.
        var blank = Render<SxAdminManagedTableEditor>(p => p.Add(x => x.IsNewTable, true));
        // A new table with no name yields no request and a table-name validation error.
        Assert.Null(blank.Instance.GetRequest());
        Assert.Equal(_l["Admin.ManagedTableEditor.Validation.TableNameRequired"], blank.Instance.GetValidationError());
    }
}

/*
 * Renders the sync Blazor components with bUnit against a real SyncLocalStore and an
 * InMemorySyncServer. Clicks in the markup therefore drive real pushes and pulls, and the tests
 * check both sides afterwards. The constructor registers localization, the store and the server.
 * Tests that need ISyncStatusService call UseSyncService before rendering, choosing whether the
 * service gets the server. Display-only components such as the entity and log lists are rendered
 * from hand-built status objects and need no service.
 */
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Core.Sync;
using BrinoRex.Identity;
using BrinoRex.Stubs.Sync;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.Sync;

public class SyncComponentTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own context, store and
    /// server and no state carries over.
    /// </summary>
    private readonly BunitContext _ctx = new();
    private readonly SyncLocalStore _store = new();
    private readonly InMemorySyncServer _server = new();

    public SyncComponentTests()
    {
        // In Loose mode, components can call JS interop without each call being set up, and calls
        // that were not set up return default values.
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        _ctx.Services.AddSingleton<ILocaleState>(new LocaleState());
        _ctx.Services.AddSingleton<IBrinoRexLocalizer>(new EnglishTexts());
        // The registered instances are the same ones the tests later inspect, so assertions see
        // exactly what the components wrote.
        _ctx.Services.AddSingleton(_store);
        _ctx.Services.AddSingleton<ISyncServer>(_server);
    }

    /// <summary>
    /// This must be called before Render so the service is registered when the component resolves
    /// it. Passing withServer false hands the service null, which gives it no server.
    /// </summary>
    private void UseSyncService(bool withServer = true) =>
        _ctx.Services.AddSingleton<ISyncStatusService>(sp =>
            new SyncStatusService(_store, withServer ? _server : null));

    [Fact]
    public void Sync_page_runs_a_sync_that_moves_the_entities_and_filters_the_log()
    {
        UseSyncService();
        _store.Put("tasks", "t1", "{}");
        _store.Put("tasks", "t2", "{}");
        // One remote note plus two local tasks give the expected "Pushed 2, pulled 1".
        _server.Store("notes", [new SyncRecord("n1", "{}")]);
        var cut = _ctx.Render<SxSyncPage>();

        // Buttons are matched by their visible text, so the English texts registered in the
        // constructor decide which button is found.
        cut.FindAll("button").First(b => b.TextContent.Contains("Sync now")).Click();

        // The sync finishes asynchronously after the click, so WaitForAssertion retries as the
        // component re-renders.
        cut.WaitForAssertion(() => Assert.Contains("Pushed 2, pulled 1", cut.Markup));
        Assert.Equal(2, _server.GetAll("tasks").Count);
        Assert.NotNull(_store.Get("notes", "n1"));
        // There is one row each for the tasks table and the notes table.
        Assert.Equal(2, cut.FindAll(".sx-sync-entity-row").Count);

        // The tab is switched by raising ActiveTabIdChanged on the renderer's dispatcher. Only a
        // successful run has been logged, so the failed filter shows the empty-log text.
        cut.InvokeAsync(() => cut.FindComponent<SxTabs>().Instance.ActiveTabIdChanged.InvokeAsync("filter-failed"));
        cut.WaitForAssertion(() => Assert.Contains("No sync runs yet.", cut.Markup));
        Assert.Empty(cut.FindAll(".sx-sync-log-row"));
    }

    [Fact]
    public void Status_panel_without_a_server_offers_the_server_configuration()
    {
        UseSyncService(withServer: false);
        var configured = false;
        // The flag becomes true only if the panel invokes the OnConfigServer callback.
        var cut = _ctx.Render<SxSyncStatusPanel>(p => p.Add(x => x.OnConfigServer, () => configured = true));

        Assert.Contains("No data server is configured.", cut.Markup);
        cut.FindAll("button").First(b => b.TextContent.Contains("Configure server")).Click();
        Assert.True(configured);
    }

    [Fact]
    public void Sync_dialog_shows_the_result_of_its_sync()
    {
        UseSyncService();
        _store.Put("notes", "a", "1");
        _store.Put("notes", "b", "2");
        // Visible is set to true so the dialog body, including its Sync now button, renders.
        var cut = _ctx.Render<SxSyncDialog>(p => p.Add(x => x.Visible, true));

        cut.FindAll("button").First(b => b.TextContent.Contains("Sync now")).Click();

        cut.WaitForAssertion(() => Assert.Contains("Pushed 2, pulled 0", cut.Markup));
    }

    [Fact]
    public void Entity_list_marks_error_before_pending_and_shows_remote_changes()
    {
        // The first entity has both an error and three pending items, which shows that error
        // styling wins: its row carries --error and not --pending. The table name order_lines is
        // displayed as "Order Lines".
        var cut = _ctx.Render<SxSyncEntityList>(p => p.Add(x => x.Entities, new[]
        {
            new SyncEntityStatus { TableName = "order_lines", HasError = true, PendingCount = 3 },
            new SyncEntityStatus { TableName = "notes", HasRemoteChanges = true, Strategy = SyncStrategy.PullOnly },
        }));

        var rows = cut.FindAll(".sx-sync-entity-row");
        Assert.Contains("sx-sync-entity-row--error", rows[0].ClassName);
        Assert.DoesNotContain("--pending", rows[0].ClassName);
        Assert.Contains("Order Lines", rows[0].TextContent);
        Assert.Contains("sx-sync-entity-pending--remote", rows[1].InnerHtml);
        Assert.Contains("Pull only", rows[1].TextContent);
    }

    [Fact]
    public void Log_list_shows_counts_for_successes_and_the_error_for_failures()
    {
        // The second entry has Success false and no ErrorMessage, so the list falls back to
        // "Unknown error".
        var cut = _ctx.Render<SxSyncLogList>(p => p.Add(x => x.Entries, new[]
        {
            new SyncLogEntry { Timestamp = DateTimeOffset.UtcNow, Success = true, PushedCount = 4, PulledCount = 1 },
            new SyncLogEntry { Timestamp = DateTimeOffset.UtcNow, Success = false },
        }));

        var rows = cut.FindAll(".sx-sync-log-row");
        Assert.Contains("Pushed 4, pulled 1", rows[0].TextContent);
        Assert.Contains("Unknown error", rows[1].TextContent);
    }

    /// <summary>
    /// A stub binding service that always reports a failed binding with the given message. It lets
    /// the dialog's error display be tested without a real identity provider.
    /// </summary>
    private sealed class FailingBinding(string? error) : IRemoteIdentityBindingService
    {
        public Task<RemoteIdentityBindingResult?> BeginInteractiveBindingAsync() =>
            Task.FromResult<RemoteIdentityBindingResult?>(new RemoteIdentityBindingResult { Success = false, ErrorMessage = error });
    }

    [Fact]
    public void Sign_in_dialog_shows_why_binding_failed()
    {
        _ctx.Services.AddSingleton<IRemoteIdentityBindingService>(new FailingBinding("Account is locked"));
        var cut = _ctx.Render<SxSyncSignInDialog>(p => p.Add(x => x.Visible, true));

        cut.FindAll("button").First(b => b.TextContent.Contains("Sign in")).Click();

        cut.WaitForAssertion(() => Assert.Contains("Account is locked", cut.Markup));
    }

    [Fact]
    public void Sign_in_dialog_without_a_binding_service_says_it_is_unavailable()
    {
        // No IRemoteIdentityBindingService is registered in this test, so the dialog has to handle
        // the service being absent.
        var cut = _ctx.Render<SxSyncSignInDialog>(p => p.Add(x => x.Visible, true));

        cut.FindAll("button").First(b => b.TextContent.Contains("Sign in")).Click();

        cut.WaitForAssertion(() => Assert.Contains("Signing in for sync is not available.", cut.Markup));
    }

    [Fact]
    public void Sign_in_dialog_tells_its_caller_when_its_close_button_closes_it()
    {
        var visible = new List<bool>();
        var cut = _ctx.Render<SxSyncSignInDialog>(p => p
            .Add(x => x.Visible, true)
            .Add(x => x.VisibleChanged, v => visible.Add(v)));

        // This is the close button in the header. VisibleChanged must fire exactly once, with
        // false.
        cut.Find(".sx-dialog-header-actions button").Click();

        Assert.Equal(new[] { false }, visible);
    }

    [Fact]
    public async Task Indicator_shows_pending_then_offline_and_hands_clicks_to_its_caller()
    {
        UseSyncService();
        _store.Put("notes", "a", "1");
        _store.Put("notes", "b", "2");
        var clicks = 0;
        // Two local puts make the indicator start in the pending state with a single badge.
        var cut = _ctx.Render<SxSyncIndicator>(p => p.Add(x => x.OnClick, () => clicks++));

        Assert.Contains("sx-sync-indicator--pending", cut.Markup);
        Assert.Single(cut.FindAll(".sx-sync-pending-badge"));
        cut.Find("button").Click();
        Assert.Equal(1, clicks);

        // The server is made unreachable, and the sync runs through the same singleton service the
        // indicator uses, which drives the indicator to offline. The run goes through
        // cut.InvokeAsync so the re-render it causes happens on the renderer's dispatcher.
        _server.IsReachable = false;
        await cut.InvokeAsync(() => _ctx.Services.GetRequiredService<ISyncStatusService>().ManualSyncAsync());
        cut.WaitForAssertion(() => Assert.Contains("sx-sync-indicator--offline", cut.Markup));
        Assert.Empty(cut.FindAll(".sx-sync-pending-badge"));
    }

    public void Dispose() => _ctx.Dispose();
}

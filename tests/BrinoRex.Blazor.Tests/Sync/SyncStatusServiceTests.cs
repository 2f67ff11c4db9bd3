/*
 * Exercises SyncStatusService directly, mostly over a fresh store and in-memory server from
 * Create. Tests seed local puts and server records, call ManualSyncAsync, then check the result
 * counts, both stores, DisplayState, entity statuses and the log. Other tests cover the precheck
 * with no server or with a guest user under a dependency-injection setup. The rest cover
 * remote-change detection, an unreachable server, pull-only tables and the avatar badge mapping.
 */
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Core.Identity;
using BrinoRex.Core.Sync;
using BrinoRex.Identity;
using BrinoRex.Identity.Local;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Stubs.Sync;
using Xunit;

namespace BrinoRex.Blazor.Tests.Sync;

public class SyncStatusServiceTests
{
    /// <summary>
    /// The store and server are returned alongside the service so tests can seed and inspect both
    /// sides of a sync.
    /// </summary>
    private static (SyncStatusService Service, SyncLocalStore Store, InMemorySyncServer Server) Create()
    {
        var store = new SyncLocalStore();
        var server = new InMemorySyncServer();
        return (new SyncStatusService(store, server), store, server);
    }

    [Fact]
    public async Task ManualSync_pushes_local_changes_and_pulls_remote_ones()
    {
        var (service, store, server) = Create();
        server.Store("notes", [new SyncRecord("n1", "{\"t\":\"remote\"}"), new SyncRecord("n2", "{\"t\":\"two\"}")]);
        store.Put("tasks", "t1", "{\"done\":false}");
        store.Put("tasks", "t2", "{\"done\":true}");
        // Local puts alone put the service in Pending before any sync has run.
        Assert.Equal(SyncDisplayState.Pending, service.DisplayState);

        var result = await service.ManualSyncAsync();

        Assert.True(result.Success);
        // The run pushes the two tasks and pulls the two notes.
        Assert.Equal((2, 2), (result.PushedCount, result.PulledCount));
        // This is a sequence comparison, so it also requires the server to return t1 before t2.
        Assert.Equal(["t1", "t2"], server.GetAll("tasks").Select(r => r.Id));
        Assert.Equal("{\"t\":\"remote\"}", store.Get("notes", "n1")?.Data);
        Assert.Equal(SyncDisplayState.Idle, service.DisplayState);
        // After a successful run, every table's pending count is back to zero and exactly one log
        // entry exists.
        Assert.All(service.GetEntityStatuses(), e => Assert.Equal(0, e.PendingCount));
        Assert.Single(service.RecentLogs);
    }

    [Fact]
    public async Task Without_a_server_sync_is_disabled_and_fails_with_the_config_message()
    {
        // The service is built with the store only, so it has no server.
        var service = new SyncStatusService(new SyncLocalStore());

        var result = await service.ManualSyncAsync();

        // The precheck reports NoServer and the display is Disabled. The failed run's message is
        // compared ignoring case.
        Assert.Equal(SyncPrecheckIssue.NoServer, service.CheckPreconditions().Issue);
        Assert.Equal(SyncDisplayState.Disabled, service.DisplayState);
        Assert.False(result.Success);
        Assert.Contains("no server configured", result.ErrorMessage, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task A_guest_cannot_sync_until_a_local_account_signs_in()
    {
        // Registered as the example host registers them.
        var services = new ServiceCollection();
        // CurrentUser is scoped, and ICurrentUser forwards to it, so anything that resolves either
        // type within the scope gets the same instance.
        services.AddScoped<CurrentUser>();
        services.AddScoped<ICurrentUser>(sp => sp.GetRequiredService<CurrentUser>());
        services.AddSingleton<ILocalUserService, LocalUserService>();
        services.AddScoped<IIdentityService, LocalIdentityService>();
        services.AddSingleton<ISyncServer, InMemorySyncServer>();
        services.AddScoped<SyncLocalStore>();
        services.AddScoped<ISyncStatusService, SyncStatusService>();
        using var scope = services.BuildServiceProvider().CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<ISyncStatusService>();
        var identity = scope.ServiceProvider.GetRequiredService<IIdentityService>();
        var changes = 0;
        // Counts StateChanged raises; two are expected in total once both logins below have run.
        service.StateChanged += () => changes++;
        Assert.Equal(SyncPrecheckIssue.GuestUser, service.CheckPreconditions().Issue);

        // The local guest account is still a guest.
        await identity.LoginAsync();
        Assert.Equal(SyncPrecheckIssue.GuestUser, service.CheckPreconditions().Issue);

        // The login panel's path: the local identity service signs the account in.
        var ann = await scope.ServiceProvider.GetRequiredService<ILocalUserService>().CreateUserAsync("Ann");
        // Logging in with the created user's id lifts the guest restriction, so CanSync becomes
        // true.
        await identity.LoginAsync(ann.UserId);
        Assert.True(service.CheckPreconditions().CanSync);
        Assert.Equal(2, changes);
    }

    [Fact]
    public async Task A_change_by_another_client_shows_as_remote_pending_until_pulled()
    {
        var (service, store, server) = Create();
        store.Put("notes", "mine", "a");
        // The first sync pushes the local note, so afterwards nothing is pending from the remote
        // side.
        await service.ManualSyncAsync();
        Assert.False(service.HasRemotePendingChanges);

        // Writing straight to the server plays the role of another client's change. The service
        // reports it before any sync runs.
        server.Store("notes", [new SyncRecord("theirs", "b")]);
        Assert.True(service.HasRemotePendingChanges);
        Assert.True(service.GetEntityStatuses().Single().HasRemoteChanges);

        var result = await service.ManualSyncAsync();
        Assert.Equal(1, result.PulledCount);
        Assert.False(service.HasRemotePendingChanges);
    }

    [Fact]
    public async Task An_unreachable_server_gives_offline_and_a_failed_log_entry_the_filter_finds()
    {
        var (service, store, server) = Create();
        store.Put("notes", "n1", "a");
        // A successful run happens before the server is cut off, so the log ends with one success
        // and one failure.
        await service.ManualSyncAsync();
        server.IsReachable = false;

        var result = await service.ManualSyncAsync();

        Assert.False(result.Success);
        Assert.Equal(SyncDisplayState.Offline, service.DisplayState);
        // SuccessOnly false selects only failures, SuccessOnly true only successes, and no filter
        // returns both entries.
        Assert.Single(service.GetFullLog(new SyncLogFilter { SuccessOnly = false }));
        Assert.Single(service.GetFullLog(new SyncLogFilter { SuccessOnly = true }));
        Assert.Equal(2, service.GetFullLog().Count);
    }

    [Fact]
    public async Task A_pull_only_table_keeps_its_local_changes_and_the_others_push()
    {
        var (service, store, server) = Create();
        store.Put("good", "g1", "x");
        store.Put("good", "g2", "y");
        // The table is registered as PullOnly before its put. Its local row is neither pushed nor
        // cleared, so its pending count stays at 1 while the other table's two rows are pushed.
        store.RegisterTable("pull-only", SyncStrategy.PullOnly);
        store.Put("pull-only", "p1", "stays local");

        var result = await service.ManualSyncAsync();

        Assert.True(result.Success);
        Assert.Equal(2, result.PushedCount);
        Assert.Empty(server.GetAll("pull-only"));
        Assert.Equal(1, service.GetEntityStatuses().Single(e => e.TableName == "pull-only").PendingCount);
    }

    [Fact]
    public async Task Avatar_badge_follows_the_sync_state()
    {
        var (service, store, server) = Create();
        // A fresh service with nothing pending maps to no avatar status.
        Assert.Null(SyncAvatarStatusMapper.ToAvatarStatus(service));

        store.Put("notes", "mine", "a");
        server.Store("notes", [new SyncRecord("theirs", "b")]);
        // Changes on both sides map to Warning, with a label that names both.
        var pending = SyncAvatarStatusMapper.ToAvatarStatus(service);
        Assert.Equal(AvatarStatus.Warning, pending?.Status);
        Assert.Equal("Local and server changes are waiting to sync", pending?.Label);

        // An unreachable server followed by a sync maps to Offline.
        server.IsReachable = false;
        await service.ManualSyncAsync();
        Assert.Equal(AvatarStatus.Offline, SyncAvatarStatusMapper.ToAvatarStatus(service)?.Status);
    }
}

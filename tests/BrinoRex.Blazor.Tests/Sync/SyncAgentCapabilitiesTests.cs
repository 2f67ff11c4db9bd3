/*
 * Checks the sync agent capabilities end to end. Each test builds a SyncAgentCapabilities owner
 * over a real SyncStatusService, looks up a capability by name through a reflection provider, and
 * invokes it with no arguments. Assertions read Summary when it is set and otherwise fall back to
 * the JSON text of Data, so either result shape passes.
 */
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Core.Sync;
using BrinoRex.Stubs.Sync;
using Xunit;

namespace BrinoRex.Blazor.Tests.Sync;

public class SyncAgentCapabilitiesTests
{
    /// <summary>
    /// A new reflection provider is built on every call, and the capability is picked by exact
    /// name. Single throws if the name is missing or appears twice, so a renamed capability fails
    /// here rather than at Invoke.
    /// </summary>
    private static BrinoRexAgentCapabilityDescriptor Capability(string name) =>
        new ReflectionCapabilityProvider(typeof(SyncAgentCapabilities),
                new BrinoRexAgentCapabilityActivation(true, null, typeof(SyncAgentCapabilities)))
            .GetCapabilities().Single(c => c.Name == name);

    /// <summary>
    /// One empty, read-only argument map is shared by every invocation.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object?> NoArgs = new Dictionary<string, object?>();

    [Fact]
    public async Task Sync_now_runs_a_sync_and_status_reads_the_service()
    {
        var store = new SyncLocalStore();
        store.Put("notes", "a", "1");
        store.Put("notes", "b", "2");
        var owner = new SyncAgentCapabilities(new SyncStatusService(store, new InMemorySyncServer()));

        // Order matters here. Status is read before the sync, so it still sees the two pending
        // puts. Last-sync-result is read after the sync, so it reports the run just made.
        var status = await Capability("sync-status").Invoke!(owner, NoArgs, default);
        var run = await Capability("sync-now").Invoke!(owner, NoArgs, default);
        var last = await Capability("last-sync-result").Invoke!(owner, NoArgs, default);

        Assert.Contains("Pending", status.Summary ?? status.Data?.ToJsonString());
        Assert.True(run.Succeeded);
        // Two local puts and an empty server give "pushed 2, pulled 0".
        Assert.Contains("pushed 2, pulled 0", run.Summary ?? run.Data?.ToJsonString());
        Assert.Contains("Sync succeeded", last.Summary ?? last.Data?.ToJsonString());
    }

    [Fact]
    public async Task Sync_now_without_a_server_reports_the_failure()
    {
        // The service gets no server, so sync-now returns a failure with the configuration message
        // instead of throwing.
        var owner = new SyncAgentCapabilities(new SyncStatusService(new SyncLocalStore()));

        var run = await Capability("sync-now").Invoke!(owner, NoArgs, default);

        Assert.Contains("Sync failed: No server configured.", run.Summary ?? run.Data?.ToJsonString());
    }
}

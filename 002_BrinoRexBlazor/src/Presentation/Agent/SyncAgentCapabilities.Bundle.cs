/*
 * Exposes sync status and a manual sync trigger to the agent as a capability object in the "sync"
 * domain. Each state property reads live from the injected sync status service when it is queried,
 * with nothing cached here. LastSyncResult and SyncNowAsync both turn a SyncResult into one line
 * of text through DescribeResult. As a result, the agent sees the same wording for a past result
 * and for a sync it has just started. Each member carries an SxAgent attribute and a
 * BrinoRexAgentCapability attribute with matching names and descriptions, so edits must keep the
 * two in step.
 */
#nullable enable

using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.Core.Sync;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Capability bundle for sync state and the manual sync action, in the "sync" domain.
/// </summary>
[SxAgentObject("Sync", Name = "sync", Description = "Global sync status and manual-sync capability bundle.")]
public sealed partial class SyncAgentCapabilities
{
    /// <summary>
    /// The capability attributes spell "sync" out as Group rather than using this constant, so
    /// changing it does not move them.
    /// </summary>
    internal const string SyncDomain = "sync";

    private readonly ISyncStatusService _sync;

    public SyncAgentCapabilities(ISyncStatusService sync)
    {
        _sync = sync ?? throw new ArgumentNullException(nameof(sync));
    }

    /// <summary>
    /// The value is the enum member name from DisplayState.ToString(); the states listed in the
    /// description are not checked against it.
    /// </summary>
    [SxAgentState("Current sync status: Idle / Pending / Syncing / Error / Offline / Disabled", Name = "sync-status", Domain = SyncDomain)]
    [BrinoRexAgentCapability(Name = "sync-status", Description = "Current sync status: Idle / Pending / Syncing / Error / Offline / Disabled", Kind = BrinoRexAgentCapabilityKind.State, Group = "sync", IsReadOnly = true)]
    public string SyncStatus => _sync.DisplayState.ToString();

    [SxAgentState("Whether there are local or remote changes pending sync (True = there are still unsynced changes)", Name = "sync-pending-changes", Domain = SyncDomain)]

    [BrinoRexAgentCapability(Name = "sync-pending-changes", Description = "Whether there are local or remote changes pending sync (True = there are still unsynced changes)", Kind = BrinoRexAgentCapabilityKind.State, Group = "sync", IsReadOnly = true)]
    public bool HasPendingChanges => _sync.HasPendingChanges;

    [SxAgentState("Summary of the most recent sync result (success / failure, push and pull counts, or an error message)", Name = "last-sync-result", Domain = SyncDomain)]

    [BrinoRexAgentCapability(Name = "last-sync-result", Description = "Summary of the most recent sync result (success / failure, push and pull counts, or an error message)", Kind = BrinoRexAgentCapabilityKind.State, Group = "sync", IsReadOnly = true)]
    public string LastSyncResult
    {
        get
        {
            var result = _sync.LastResult;
            // A null LastResult means the service has no result yet, so fixed text is returned
            // instead of a summary.
            return result is null ? "No sync has run yet" : DescribeResult(result);
        }
    }

    [SxAgentAction("Trigger a manual sync immediately: push local changes and pull remote changes (network write operation, non-destructive)", Name = "sync-now", Domain = SyncDomain, Risk = BrinoRexToolRiskLevel.ReadOnly)]
    [BrinoRexAgentCapability(Name = "sync-now", Description = "Trigger a manual sync immediately: push local changes and pull remote changes (network write operation, non-destructive)", Kind = BrinoRexAgentCapabilityKind.Action, Group = "sync")]
    public async Task<string> SyncNowAsync()
    {
        // With ConfigureAwait(false), DescribeResult may run on a thread-pool thread rather than
        // the caller's context.
        var result = await _sync.ManualSyncAsync().ConfigureAwait(false);
        return DescribeResult(result);
    }

    /// <summary>
    /// Example: success with PushedCount 3 and PulledCount 5 gives "Sync succeeded: pushed 3,
    /// pulled 5"; a failure with a null ErrorMessage gives "Sync failed: unknown error".
    /// </summary>
    private static string DescribeResult(SyncResult r)
        => r.Success
            ? $"Sync succeeded: pushed {r.PushedCount}, pulled {r.PulledCount}"
            : $"Sync failed: {r.ErrorMessage ?? "unknown error"}";
}

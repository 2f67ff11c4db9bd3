using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Exposes sync state and a manual "sync now" trigger to the AI agent.
/// </summary>
[BrinoRexAgentCapabilityProvider(PermissionWriteName = "BrinoRex.Sync.Write")]
public partial class SyncAgentCapabilities
{
    /// <summary>
    /// This is the only action here and not read-only, so it falls under the BrinoRex.Sync.Write
    /// permission.
    /// </summary>
    [BrinoRexAgentCapability(Name = "sync-now", Description = "Trigger a manual sync immediately: push local changes and pull remote changes (network write operation, non-destructive)", Kind = BrinoRexAgentCapabilityKind.Action, Group = "sync")]
    private async Task<string> SyncNowAsync()
    {
        // The agent receives the coordinator's returned string verbatim, so any wording change
        // there changes what the assistant reads and reports.
        var result = await _coordinator.SyncNowAsync();
        return result;
    }

    /// <summary>
    /// Enum names are exposed through ToString, so renaming a status member changes the text the
    /// agent sees.
    /// </summary>
    [BrinoRexAgentCapability(Name = "sync-status", Description = "Current sync status: Idle / Pending / Syncing / Error / Offline / Disabled", Kind = BrinoRexAgentCapabilityKind.State, Group = "sync", IsReadOnly = true)]
    private string SyncStatus => _coordinator.Status.ToString();

    [BrinoRexAgentCapability(Name = "sync-pending-changes", Description = "Whether there are local or remote changes pending sync (True = there are still unsynced changes)", Kind = BrinoRexAgentCapabilityKind.State, Group = "sync", IsReadOnly = true)]
    private bool HasPendingChanges => _coordinator.HasPendingChanges;

    /// <summary>
    /// May be null, presumably before any sync has run.
    /// </summary>
    [BrinoRexAgentCapability(Name = "last-sync-result", Description = "Summary of the most recent sync result (success / failure, push and pull counts, or an error message)", Kind = BrinoRexAgentCapabilityKind.State, Group = "sync", IsReadOnly = true)]
    private string? LastSyncResult => _coordinator.LastSyncResult;
}

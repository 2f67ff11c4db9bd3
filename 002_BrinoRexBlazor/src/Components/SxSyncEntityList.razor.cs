/*
 * Computes CSS classes, tooltip text and icon colour keys for the rows of a sync entity list. Each
 * value is derived from the entity's error flag, its local pending count and its remote-change
 * flag.
 */
using BrinoRex.Core;
using BrinoRex.Core.Sync;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

public partial class SxSyncEntityList : SxComponentBase
{
    [Parameter]
    public IReadOnlyList<SyncEntityStatus>? Entities { get; set; }

    [Inject]
    private IBrinoRexLocalizer L { get; set; } = null!;

    /// <summary>
    /// Error wins over pending: an entity with HasError and PendingCount 3 gets only the error
    /// modifier. The pending modifier needs no error plus either local or remote changes.
    /// </summary>
    private string GetRowClass(SyncEntityStatus entity)
        => CombineClass(
            "sx-sync-entity-row",
            entity.HasError ? "sx-sync-entity-row--error" : null,
            !entity.HasError && (entity.PendingCount > 0 || entity.HasRemoteChanges) ? "sx-sync-entity-row--pending" : null);

    private string GetPendingClass(SyncEntityStatus entity)
        => CombineClass(
            "sx-sync-entity-pending",
            entity.HasRemoteChanges ? "sx-sync-entity-pending--remote" : null);

    private string GetPendingTitle(SyncEntityStatus entity)
    {
        if (entity.PendingCount > 0 && entity.HasRemoteChanges)
        {
            return L["Sync.EntityStatus.LocalAndRemotePending", entity.PendingCount];
        }

        // Remote changes without local ones use the remote-only text. Otherwise the local text is
        // formatted with PendingCount, so 4 local changes and no remote ones give Pending with 4.
        return entity.HasRemoteChanges
            ? L["Sync.EntityStatus.RemotePending"]
            : L["Sync.EntityStatus.Pending", entity.PendingCount];
    }

    private string GetEntityIconColorKey(SyncEntityStatus entity, string state)
        => SxIconColorKey.From(entity.TableName, state);
}

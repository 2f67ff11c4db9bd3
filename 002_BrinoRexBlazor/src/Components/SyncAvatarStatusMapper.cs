/*
 * Maps a sync service's display state to an avatar status badge with a localized label. It returns
 * null when there is no service or the state is not one of the four mapped ones.
 */
using BrinoRex.Core;
using BrinoRex.Core.Sync;

namespace BrinoRex.Blazor.Components;

public static class SyncAvatarStatusMapper
{
    public static AvatarStatusItem? ToAvatarStatus(ISyncStatusService? syncStatus, IBrinoRexLocalizer? localizer = null)
    {
        if (syncStatus is null)
            return null;

        // Any other display state gives no badge.
        return syncStatus.DisplayState switch
        {
            SyncDisplayState.Syncing => AvatarStatusItem.Create(AvatarStatus.Busy, label: Text(localizer, "Sync.Status.Syncing", "Syncing")),
            SyncDisplayState.Pending => AvatarStatusItem.Create(AvatarStatus.Warning, label: GetPendingLabel(syncStatus, localizer)),
            SyncDisplayState.Error => AvatarStatusItem.Create(AvatarStatus.Error, label: Text(localizer, "Sync.Status.Error", "Sync failed")),
            SyncDisplayState.Offline => AvatarStatusItem.Create(AvatarStatus.Offline, label: Text(localizer, "Sync.Status.Offline", "Offline")),
            _ => null
        };
    }

    private static string GetPendingLabel(ISyncStatusService syncStatus, IBrinoRexLocalizer? localizer)
    {
        // Pending on both sides is checked first; remote only comes next, and every other case,
        // including neither flag set, reads as local pending.
        if (syncStatus.HasLocalPendingChanges && syncStatus.HasRemotePendingChanges)
            return Text(localizer, "Sync.Status.PendingBoth", "Local and server changes are waiting to sync");

        if (syncStatus.HasRemotePendingChanges)
            return Text(localizer, "Sync.Status.RemotePending", "Server changes are available");

        return Text(localizer, "Sync.Status.Pending", "Local changes are waiting to sync");
    }

    private static string Text(IBrinoRexLocalizer? localizer, string key, string fallback)
    {
        if (localizer is null)
            return fallback;

        var value = localizer[key];
        // A localizer that returns the key itself is treated as having no translation; for
        // example, "Sync.Status.Error" coming back unchanged yields "Sync failed".
        return string.Equals(value, key, StringComparison.Ordinal) ? fallback : value;
    }
}

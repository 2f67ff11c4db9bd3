/*
 * Writes the global notification entry state to a per-app snapshot file each time UpdateAsync is
 * called, handing the write to BrinoRexNotificationGlobalEntryStateFile.
 */
using BrinoRex.Core.Notifications;

namespace BrinoRex.Blazor.Services;

/// <summary>Writes the desktop companion notification snapshot file.</summary>
public sealed class CompanionNotificationSnapshotPresenter : IBrinoRexNotificationGlobalEntryPresenter
{
    private readonly string _appId;
    private readonly string? _directoryPath;

    public CompanionNotificationSnapshotPresenter(string appId, string? directoryPath = null)
    {
        // Rejects null, empty or whitespace app ids, since the id goes into every write.
        ArgumentException.ThrowIfNullOrWhiteSpace(appId);
        _appId = appId;
        _directoryPath = directoryPath;
    }

    /// <inheritdoc />
    public string EntryId => "desktop-companion-snapshot";

    /// <inheritdoc />
    public Task UpdateAsync(
        BrinoRexNotificationGlobalEntryState state,
        CancellationToken cancellationToken = default)
    {
        // A null or blank directory selects the overload without a path, so a custom directory
        // only takes effect when it contains non-whitespace text.
        return string.IsNullOrWhiteSpace(_directoryPath)
            ? BrinoRexNotificationGlobalEntryStateFile.WriteAsync(state, _appId, cancellationToken)
            : BrinoRexNotificationGlobalEntryStateFile.WriteAsync(
                state,
                _appId,
                _directoryPath,
                cancellationToken);
    }
}

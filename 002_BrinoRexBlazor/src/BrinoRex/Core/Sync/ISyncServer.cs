namespace BrinoRex.Core.Sync;

/// <summary>One record of a synced table. <see cref="Version"/> is the server's change number.</summary>
public sealed record SyncRecord(string Id, string? Data, long Version = 0, bool IsDeleted = false);

/// <summary>Records changed on the server after a version, and the table's version now.</summary>
public sealed record SyncPullResponse(IReadOnlyList<SyncRecord> Records, long Version);

/// <summary>The pushed records as the server stored them (with their new versions).</summary>
public sealed record SyncPushResponse(IReadOnlyList<SyncRecord> Accepted, long Version);

/// <summary>Thrown by an <see cref="ISyncServer"/> that cannot be reached.</summary>
public sealed class SyncServerUnavailableException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// The remote data server that sync pushes to and pulls from.
/// </summary>
public interface ISyncServer
{
    /// <summary>Raised with a table name and its new version when the server's data changes.</summary>
    event Action<string, long>? TableChanged;

    Task<IReadOnlyList<string>> GetTablesAsync(CancellationToken cancellationToken = default);
    Task<SyncPullResponse> PullAsync(string table, long sinceVersion, CancellationToken cancellationToken = default);
    Task<SyncPushResponse> PushAsync(string table, IReadOnlyList<SyncRecord> changes, CancellationToken cancellationToken = default);
}

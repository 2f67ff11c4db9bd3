// Stands in for the remote BrinoRex data/sync server that ISyncStatusService pushes to and pulls
// from. It keeps every table in memory, numbers each stored change with the table's next version
// and answers pulls with the records changed after the version asked for.
using System.Text.Json;
using BrinoRex.Core.Sync;

namespace BrinoRex.Stubs.Sync;

public sealed class InMemorySyncServer : ISyncServer
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Dictionary<string, SyncRecord>> _tables = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _versions = new(StringComparer.Ordinal);

    public event Action<string, long>? TableChanged;

    /// <summary>When false, every call throws <see cref="SyncServerUnavailableException"/>.</summary>
    public bool IsReachable { get; set; } = true;

    /// <summary>
    /// Loads entities from a JSON file of the form <c>{ "table": { "id": { ...record... } } }</c>;
    /// each record is stored as its JSON text.
    /// </summary>
    public static InMemorySyncServer FromJsonFile(string path)
    {
        var server = new InMemorySyncServer();
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        foreach (var table in document.RootElement.EnumerateObject())
        {
            var records = table.Value.EnumerateObject()
                .Select(r => new SyncRecord(r.Name, r.Value.GetRawText()))
                .ToArray();
            server.Store(table.Name, records);
        }
        return server;
    }

    /// <summary>Writes records as another client would; raises <see cref="TableChanged"/>.</summary>
    public IReadOnlyList<SyncRecord> Store(string table, IEnumerable<SyncRecord> records)
    {
        List<SyncRecord> stored = new();
        long version;
        lock (_gate)
        {
            if (!_tables.TryGetValue(table, out var rows))
                _tables[table] = rows = new Dictionary<string, SyncRecord>(StringComparer.Ordinal);
            version = _versions.GetValueOrDefault(table);
            foreach (var record in records)
            {
                var numbered = record with { Version = ++version };
                rows[record.Id] = numbered;
                stored.Add(numbered);
            }
            _versions[table] = version;
        }
        if (stored.Count > 0)
            TableChanged?.Invoke(table, version);
        return stored;
    }

    public IReadOnlyList<SyncRecord> GetAll(string table)
    {
        lock (_gate)
            return _tables.TryGetValue(table, out var rows)
                ? rows.Values.Where(r => !r.IsDeleted).OrderBy(r => r.Id, StringComparer.Ordinal).ToArray()
                : Array.Empty<SyncRecord>();
    }

    public Task<IReadOnlyList<string>> GetTablesAsync(CancellationToken cancellationToken = default)
    {
        EnsureReachable();
        lock (_gate)
            return Task.FromResult<IReadOnlyList<string>>(_tables.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray());
    }

    public Task<SyncPullResponse> PullAsync(string table, long sinceVersion, CancellationToken cancellationToken = default)
    {
        EnsureReachable();
        lock (_gate)
        {
            var changed = _tables.TryGetValue(table, out var rows)
                ? rows.Values.Where(r => r.Version > sinceVersion).OrderBy(r => r.Version).ToArray()
                : Array.Empty<SyncRecord>();
            return Task.FromResult(new SyncPullResponse(changed, _versions.GetValueOrDefault(table)));
        }
    }

    public Task<SyncPushResponse> PushAsync(string table, IReadOnlyList<SyncRecord> changes, CancellationToken cancellationToken = default)
    {
        EnsureReachable();
        foreach (var change in changes)
        {
            if (string.IsNullOrWhiteSpace(change.Id))
                throw new ArgumentException("A pushed record has no id.", nameof(changes));
        }
        var accepted = Store(table, changes);
        lock (_gate)
            return Task.FromResult(new SyncPushResponse(accepted, _versions[table]));
    }

    private void EnsureReachable()
    {
        if (!IsReachable)
            throw new SyncServerUnavailableException("The sync server cannot be reached.");
    }
}

namespace BrinoRex.Core.Sync;

/// <summary>
/// The local copy of the synced tables. Local writes are kept as pending until a sync pushes them;
/// pulled records replace the local ones.
/// </summary>
public sealed class SyncLocalStore
{
    private sealed class Table(SyncStrategy strategy)
    {
        public SyncStrategy Strategy = strategy;
        public readonly Dictionary<string, SyncRecord> Records = new(StringComparer.Ordinal);
        public readonly HashSet<string> Pending = new(StringComparer.Ordinal);
        public long PulledVersion;
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, Table> _tables = new(StringComparer.Ordinal);

    /// <summary>Raised after a local write.</summary>
    public event Action? Changed;

    /// <summary>Adds a table (or changes its strategy).</summary>
    public void RegisterTable(string table, SyncStrategy strategy = SyncStrategy.Bidirectional)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(table);
        lock (_gate)
        {
            if (_tables.TryGetValue(table, out var existing))
                existing.Strategy = strategy;
            else
                _tables[table] = new Table(strategy);
        }
    }

    public IReadOnlyList<string> Tables
    {
        get { lock (_gate) return _tables.Keys.ToArray(); }
    }

    public SyncStrategy GetStrategy(string table)
    {
        lock (_gate) return _tables.TryGetValue(table, out var t) ? t.Strategy : SyncStrategy.Bidirectional;
    }

    /// <summary>Writes a record locally and marks it for the next push.</summary>
    public void Put(string table, string id, string? data) => Write(table, id, data, deleted: false);

    /// <summary>Deletes a record locally; the deletion is pushed like a write.</summary>
    public void Delete(string table, string id) => Write(table, id, null, deleted: true);

    public SyncRecord? Get(string table, string id)
    {
        lock (_gate)
            return _tables.TryGetValue(table, out var t) && t.Records.TryGetValue(id, out var r) && !r.IsDeleted ? r : null;
    }

    public IReadOnlyList<SyncRecord> GetAll(string table)
    {
        lock (_gate)
            return _tables.TryGetValue(table, out var t)
                ? t.Records.Values.Where(r => !r.IsDeleted).OrderBy(r => r.Id, StringComparer.Ordinal).ToArray()
                : Array.Empty<SyncRecord>();
    }

    public int GetPendingCount(string table)
    {
        lock (_gate) return _tables.TryGetValue(table, out var t) ? t.Pending.Count : 0;
    }

    public long GetPulledVersion(string table)
    {
        lock (_gate) return _tables.TryGetValue(table, out var t) ? t.PulledVersion : 0;
    }

    internal IReadOnlyList<SyncRecord> GetPending(string table)
    {
        lock (_gate)
            return _tables.TryGetValue(table, out var t)
                ? t.Pending.Select(id => t.Records[id]).ToArray()
                : Array.Empty<SyncRecord>();
    }

    /// <summary>
    /// Applies pulled records. A record with a local change still pending is kept (the push sends
    /// it after), and a record no newer than the local copy is skipped. Returns how many were applied.
    /// </summary>
    internal int ApplyPulled(string table, IReadOnlyList<SyncRecord> records, long version)
    {
        lock (_gate)
        {
            var t = GetOrAdd(table);
            var applied = 0;
            foreach (var record in records)
            {
                if (t.Pending.Contains(record.Id))
                    continue;
                if (t.Records.TryGetValue(record.Id, out var local) && local.Version >= record.Version)
                    continue;
                t.Records[record.Id] = record;
                applied++;
            }
            t.PulledVersion = Math.Max(t.PulledVersion, version);
            return applied;
        }
    }

    /// <summary>Stores the server's copies of pushed records and clears them from pending.</summary>
    internal void ApplyPushed(string table, IReadOnlyList<SyncRecord> sent, IReadOnlyList<SyncRecord> accepted)
    {
        lock (_gate)
        {
            var t = GetOrAdd(table);
            var sentById = sent.ToDictionary(r => r.Id, StringComparer.Ordinal);
            foreach (var record in accepted)
            {
                // A write made while the push ran replaced the sent copy and stays pending.
                if (!sentById.TryGetValue(record.Id, out var sentRecord)
                    || !t.Records.TryGetValue(record.Id, out var local)
                    || !ReferenceEquals(local, sentRecord))
                    continue;
                t.Records[record.Id] = record;
                t.Pending.Remove(record.Id);
            }
        }
    }

    /// <summary>
    /// Moves the pulled version past a push the server numbered right after it, so the pushed
    /// records do not count as remote changes.
    /// </summary>
    internal void AdvancePulledVersion(string table, long fromVersion, long toVersion)
    {
        lock (_gate)
        {
            var t = GetOrAdd(table);
            if (t.PulledVersion == fromVersion)
                t.PulledVersion = Math.Max(t.PulledVersion, toVersion);
        }
    }

    private void Write(string table, string id, string? data, bool deleted)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(table);
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        lock (_gate)
        {
            var t = GetOrAdd(table);
            // Version 0 marks a local copy the server has not numbered yet.
            t.Records[id] = new SyncRecord(id, data, 0, deleted);
            t.Pending.Add(id);
        }
        Changed?.Invoke();
    }

    private Table GetOrAdd(string table)
    {
        if (!_tables.TryGetValue(table, out var t))
            _tables[table] = t = new Table(SyncStrategy.Bidirectional);
        return t;
    }
}

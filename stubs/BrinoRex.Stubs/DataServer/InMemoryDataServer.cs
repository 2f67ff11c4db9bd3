// Stand-in for the BrinoRex data/sync server that the admin screens administer (servers, data
// browser, managed tables, sync schemas, user data summary). Namespaces, managed tables, their
// columns and rows, and installed sync schema manifests live in memory and change with each call.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using BrinoRex.Blazor.Components.Admin.Services;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Services;

namespace BrinoRex.Stubs.DataServer;

/// <summary>One in-memory data server per base URL, reached through the admin service interfaces.</summary>
public sealed class InMemoryDataServer : IDataServerAdminService, IAdminUserService2
{
    private readonly ConcurrentDictionary<string, ServerState> _servers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The manifests every server offers in its catalog: id, namespace, version and table JSON.</summary>
    public List<SyncSchemaManifest> Catalog { get; } = new();

    private sealed class ServerState
    {
        public readonly object Gate = new();
        public readonly Dictionary<(string Ns, string Table), ManagedTableDefinitionInfo> Tables = new();
        public readonly Dictionary<(string Ns, string Table), List<DataRow>> Rows = new();
        public readonly Dictionary<string, InstalledSyncSchemaManifestInfo> Installed = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A manifest: the tables it creates in its namespace.</summary>
    public sealed record SyncSchemaManifest(string ManifestId, string Namespace, string Version, IReadOnlyList<string> Tables, string? DisplayName = null, string? Description = null);

    /// <summary>
    /// A server whose tables and rows at <paramref name="baseUrl"/> come from a JSON file:
    /// {"namespace": {"table": [{"rowId", "userId", "data": {...}}]}}. A table's columns are the fields its rows hold.
    /// </summary>
    public static InMemoryDataServer FromJsonFile(string baseUrl, string path)
    {
        var server = new InMemoryDataServer();
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        foreach (var ns in document.RootElement.EnumerateObject())
            foreach (var table in ns.Value.EnumerateObject())
            {
                var columns = table.Value.EnumerateArray().SelectMany(row => row.GetProperty("data").EnumerateObject()).DistinctBy(field => field.Name)
                    .Select(field => new TableColumnInfo(field.Name, field.Name, field.Value.ValueKind switch
                    {
                        JsonValueKind.True or JsonValueKind.False => "boolean",
                        JsonValueKind.Number => "double precision",
                        JsonValueKind.Object or JsonValueKind.Array => "jsonb",
                        _ => "text"
                    }, false, false)).ToList();
                server.UpsertManagedTableAsync(baseUrl, new ManagedTableUpsertRequest(ns.Name, table.Name, "user", "private", null, null,
                    "last_write_wins", true, true, null, null, null, null, true, null, null, "off", columns, [], null)).GetAwaiter().GetResult();
                foreach (var row in table.Value.EnumerateArray())
                    server.PutRow(baseUrl, ns.Name, table.Name, row.GetProperty("rowId").GetString()!, row.GetProperty("userId").GetString()!, row.GetProperty("data"));
            }
        return server;
    }

    private ServerState State(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl)) throw new ArgumentException("A base URL is required.", nameof(baseUrl));
        return _servers.GetOrAdd(baseUrl.TrimEnd('/'), _ => new ServerState());
    }

    /// <summary>Tests a server entry: a data server answers when its URL is an http(s) URL.</summary>
    public Task<ConnectionTestResult> TestConnectionAsync(AdminServer server)
    {
        var watch = Stopwatch.StartNew();
        if (!Uri.TryCreate(server.BaseUrl, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            return Task.FromResult(ConnectionTestResult.Failed($"'{server.BaseUrl}' is not an http(s) URL."));
        if (server.Type != ServerType.DataServer && server.Type != ServerType.SharedProfile)
            return Task.FromResult(ConnectionTestResult.Failed($"No {server.Type} server answers at {server.BaseUrl}."));
        var state = State(server.BaseUrl);
        int tables;
        lock (state.Gate) tables = state.Tables.Count;
        return Task.FromResult(ConnectionTestResult.Succeeded(watch.ElapsedMilliseconds, "in-memory",
            new Dictionary<string, string> { ["tables"] = tables.ToString() }));
    }

    /// <summary>Creates a table, or changes its settings, columns and indexes.</summary>
    public Task<ManagedTableDefinitionInfo> UpsertManagedTableAsync(string baseUrl, ManagedTableUpsertRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Namespace) || string.IsNullOrWhiteSpace(request.TableName))
            throw new ArgumentException("Namespace and table name are required.");
        var state = State(baseUrl);
        lock (state.Gate)
        {
            var key = (request.Namespace, request.TableName);
            state.Tables.TryGetValue(key, out var existing);
            if (existing is not null && request.ExpectedSchemaVersion is { } expected && expected != existing.SchemaVersion)
                throw new InvalidOperationException($"Table {request.Namespace}.{request.TableName} changed meanwhile (version {existing.SchemaVersion}, expected {expected}).");
            var definition = new ManagedTableDefinitionInfo
            {
                Namespace = request.Namespace, TableName = request.TableName, Scope = request.Scope, SharedPolicy = request.SharedPolicy,
                DisplayName = request.DisplayName, Description = request.Description, MergeStrategy = request.MergeStrategy,
                SoftDelete = request.SoftDelete, ClockProtection = request.ClockProtection, HistoryMode = request.HistoryMode,
                PrimaryDisplayField = request.PrimaryDisplayField, DefaultSortField = request.DefaultSortField,
                DefaultSortDescending = request.DefaultSortDescending, SearchableFields = request.SearchableFields,
                AdditiveFields = request.AdditiveFields, SchemaHint = request.SchemaHint, ExtrasSchema = request.ExtrasSchema,
                ColumnDefinitions = request.Columns.ToList(), IndexDefinitions = request.Indexes.ToList(),
                SchemaVersion = (existing?.SchemaVersion ?? 0) + 1
            };
            state.Tables[key] = definition;
            if (!state.Rows.ContainsKey(key)) state.Rows[key] = new List<DataRow>();
            return Task.FromResult(definition);
        }
    }

    public Task<ManagedTableDefinitionInfo?> GetManagedTableAsync(string baseUrl, string ns, string table)
    {
        var state = State(baseUrl);
        lock (state.Gate) return Task.FromResult(state.Tables.GetValueOrDefault((ns, table)));
    }

    /// <summary>Stores a row (a new row id adds it, a known one replaces its data); fields are given as an object.</summary>
    public DataRow PutRow(string baseUrl, string ns, string table, string rowId, string userId, object data, DateTime? ts = null, string source = "user")
    {
        var state = State(baseUrl);
        lock (state.Gate)
        {
            if (!state.Rows.TryGetValue((ns, table), out var rows))
                throw new InvalidOperationException($"No table {ns}.{table}.");
            rows.RemoveAll(r => r.RowId == rowId);
            var row = new DataRow
            {
                RowId = rowId, UserId = userId, Source = source, Ts = ts ?? DateTime.UtcNow,
                ServerTs = DateTime.UtcNow, DataJson = JsonSerializer.Serialize(data)
            };
            rows.Add(row);
            return row;
        }
    }

    /// <summary>The server's totals: namespaces, tables, user rows and the bytes of stored row data.</summary>
    public Task<DataServerOverview> GetOverviewAsync(string baseUrl)
    {
        var state = State(baseUrl);
        lock (state.Gate)
        {
            var rows = state.Rows.Values.SelectMany(r => r).ToList();
            return Task.FromResult(new DataServerOverview
            {
                TotalNamespaces = state.Tables.Keys.Select(k => k.Ns).Distinct().Count(),
                TotalTables = state.Tables.Count,
                TotalUserDataRows = rows.Count(r => r.Source == "user"),
                DbSizeBytes = rows.Sum(r => (long)System.Text.Encoding.UTF8.GetByteCount(r.DataJson))
            });
        }
    }

    public Task<List<NamespaceInfo>> GetNamespacesAsync(string baseUrl)
    {
        var state = State(baseUrl);
        lock (state.Gate)
        {
            return Task.FromResult(state.Tables.Keys.GroupBy(k => k.Ns).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g =>
            {
                var rows = g.SelectMany(k => state.Rows[k]).ToList();
                return new NamespaceInfo
                {
                    Namespace = g.Key,
                    TableCount = g.Count(),
                    UserDataRows = rows.Count(r => r.Source == "user"),
                    AppDataRows = rows.Count(r => r.Source == "app"),
                    LastActivity = rows.Count == 0 ? null : rows.Max(r => r.ServerTs)
                };
            }).ToList());
        }
    }

    public Task<List<TableInfo>> GetTablesAsync(string baseUrl, string ns)
    {
        var state = State(baseUrl);
        lock (state.Gate)
        {
            return Task.FromResult(state.Tables.Where(t => t.Key.Ns == ns).OrderBy(t => t.Key.Table, StringComparer.Ordinal)
                .Select(t => ToTableInfo(t.Value, state.Rows[t.Key])).ToList());
        }
    }

    private static TableInfo ToTableInfo(ManagedTableDefinitionInfo d, List<DataRow> rows) => new()
    {
        TableName = d.TableName, DisplayName = d.DisplayName, Description = d.Description, Scope = d.Scope,
        MergeStrategy = d.MergeStrategy, SoftDelete = d.SoftDelete, ClockProtection = d.ClockProtection,
        PrimaryDisplayField = d.PrimaryDisplayField, SearchableFields = d.SearchableFields, AdditiveFields = d.AdditiveFields,
        SchemaHint = d.SchemaHint, PhysicalSchema = d.Namespace, PhysicalTable = d.TableName,
        UserDataRows = rows.Count(r => r.Source == "user"), AppDataRows = rows.Count(r => r.Source == "app"),
        UserCount = rows.Where(r => r.Source == "user").Select(r => r.UserId).Distinct().Count(),
        LastModified = rows.Count == 0 ? null : rows.Max(r => r.Ts),
        ColumnDefinitions = d.ColumnDefinitions,
        QueryableFields = new[] { "rowId", "userId", "ts", "serverTs" }.Select(k => new QueryableFieldInfo
            { FieldKey = k, ColumnName = k, StoreType = k.EndsWith("Ts", StringComparison.OrdinalIgnoreCase) || k == "ts" ? "timestamptz" : "text", Indexed = true, Filterable = true, Sortable = true, Operators = ["equals"] })
            .Concat((d.ColumnDefinitions ?? []).Select(c => new QueryableFieldInfo
            { FieldKey = c.FieldKey, ColumnName = c.ColumnName, StoreType = c.StoreType, Indexed = c.Indexed, Filterable = true, Sortable = c.Indexed, Operators = ["equals", "contains"] }))
            .ToList()
    };

    /// <summary>A page of a table's rows, sorted by a row field (rowId, userId, ts, serverTs, source), optionally one user's.</summary>
    public Task<AdminDataGridPage> GetRowsAsync(string baseUrl, string ns, string table, AdminDataGridRequest request, string? userId = null)
    {
        if (request.StartIndex < 0 || request.Count < 0) throw new ArgumentOutOfRangeException(nameof(request));
        var state = State(baseUrl);
        lock (state.Gate)
        {
            if (!state.Rows.TryGetValue((ns, table), out var rows))
                throw new InvalidOperationException($"No table {ns}.{table}.");
            IEnumerable<DataRow> query = rows.Where(r => userId is null || r.UserId == userId);
            Func<DataRow, object?> key = request.SortField switch
            {
                "rowId" => r => r.RowId,
                "userId" => r => r.UserId,
                "serverTs" => r => r.ServerTs,
                "source" => r => r.Source,
                _ => r => r.Ts
            };
            var sorted = (request.SortDescending ? query.OrderByDescending(key) : query.OrderBy(key)).ToList();
            return Task.FromResult(new AdminDataGridPage(sorted.Skip(request.StartIndex).Take(request.Count).ToList(), sorted.Count));
        }
    }

    /// <summary>Everything one user holds, namespace by namespace.</summary>
    public Task<UserDataSummary> GetUserDataSummaryAsync(string baseUrl, string userId, UserProfileInfo? profile = null)
    {
        var state = State(baseUrl);
        lock (state.Gate)
        {
            var namespaces = state.Rows
                .Select(kv => (kv.Key, Rows: kv.Value.Where(r => r.UserId == userId).ToList()))
                .Where(x => x.Rows.Count > 0)
                .GroupBy(x => x.Key.Ns)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new UserNamespaceData
                {
                    Namespace = g.Key,
                    Tables = g.Select(x => new UserTableData
                    {
                        TableName = x.Key.Table,
                        DisplayName = state.Tables[x.Key].DisplayName,
                        Description = state.Tables[x.Key].Description,
                        RowCount = x.Rows.Count,
                        LastModified = x.Rows.Max(r => r.Ts)
                    }).OrderBy(t => t.TableName, StringComparer.Ordinal).ToList()
                }).ToList();
            return Task.FromResult(new UserDataSummary { UserId = userId, Profile = profile, Namespaces = namespaces });
        }
    }

    public Task<IReadOnlyList<SyncSchemaCatalogItemInfo>> GetSyncSchemaCatalogAsync(string baseUrl)
    {
        var state = State(baseUrl);
        lock (state.Gate)
        {
            IReadOnlyList<SyncSchemaCatalogItemInfo> items = Catalog.Select(m =>
            {
                var installed = state.Installed.GetValueOrDefault(m.ManifestId);
                return new SyncSchemaCatalogItemInfo
                {
                    ManifestId = m.ManifestId, DisplayName = m.DisplayName, Description = m.Description, Namespace = m.Namespace,
                    Version = m.Version, TableCount = m.Tables.Count, Installed = installed is not null,
                    InstalledVersion = installed?.Version,
                    UpgradeAvailable = installed is not null && CompareVersions(m.Version, installed.Version) > 0
                };
            }).ToList();
            return Task.FromResult(items);
        }
    }

    public Task<IReadOnlyList<InstalledSyncSchemaManifestInfo>> GetInstalledSyncSchemasAsync(string baseUrl)
    {
        var state = State(baseUrl);
        lock (state.Gate)
            return Task.FromResult<IReadOnlyList<InstalledSyncSchemaManifestInfo>>(state.Installed.Values.OrderBy(m => m.ManifestId, StringComparer.Ordinal).ToList());
    }

    /// <summary>
    /// Installs a catalog manifest by id, or a custom one given as JSON
    /// ({"manifestId","namespace","version","tables":[...]}); each table becomes a managed table.
    /// </summary>
    public async Task<SyncSchemaInstallResult> InstallSyncSchemaAsync(string baseUrl, SyncSchemaInstallRequest request)
    {
        SyncSchemaManifest manifest;
        string source;
        if (!string.IsNullOrWhiteSpace(request.ManifestId))
        {
            manifest = Catalog.FirstOrDefault(m => string.Equals(m.ManifestId, request.ManifestId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Unknown manifest '{request.ManifestId}'.");
            source = "catalog";
        }
        else
        {
            manifest = ParseManifest(request.ManifestJson);
            source = "custom";
        }

        var state = State(baseUrl);
        InstalledSyncSchemaManifestInfo? previous;
        lock (state.Gate) previous = state.Installed.GetValueOrDefault(manifest.ManifestId);
        if (previous is not null && previous.Version == manifest.Version)
            return new SyncSchemaInstallResult(manifest.ManifestId, manifest.Version, Upgraded: false, AlreadyCurrent: true);

        foreach (var table in manifest.Tables)
        {
            var existing = await GetManagedTableAsync(baseUrl, manifest.Namespace, table);
            if (existing is null)
                await UpsertManagedTableAsync(baseUrl, new ManagedTableUpsertRequest(manifest.Namespace, table, "user", "private", null, null,
                    "last_write_wins", true, true, null, null, null, null, true, null, null, "off", [], [], null));
        }

        lock (state.Gate)
            state.Installed[manifest.ManifestId] = new InstalledSyncSchemaManifestInfo
            {
                ManifestId = manifest.ManifestId, DisplayName = manifest.DisplayName, Namespace = manifest.Namespace,
                Version = manifest.Version, TableCount = manifest.Tables.Count, Source = source, UpdatedAt = DateTime.UtcNow
            };
        return new SyncSchemaInstallResult(manifest.ManifestId, manifest.Version, Upgraded: previous is not null, AlreadyCurrent: false);
    }

    private static SyncSchemaManifest ParseManifest(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("The manifest JSON is empty.");
        JsonElement root;
        try { root = JsonDocument.Parse(json).RootElement; }
        catch (JsonException ex) { throw new ArgumentException($"The manifest is not valid JSON: {ex.Message}"); }
        string Req(string name) => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString())
            ? v.GetString()! : throw new ArgumentException($"The manifest has no '{name}'.");
        var tables = root.TryGetProperty("tables", out var t) && t.ValueKind == JsonValueKind.Array
            ? t.EnumerateArray().Select(e => e.GetString()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!).ToList()
            : throw new ArgumentException("The manifest has no 'tables'.");
        return new SyncSchemaManifest(Req("manifestId"), Req("namespace"), Req("version"), tables);
    }

    private static int CompareVersions(string a, string b)
        => Version.TryParse(a, out var va) && Version.TryParse(b, out var vb) ? va.CompareTo(vb) : string.CompareOrdinal(a, b);
}

namespace BrinoRex.Identity.Admin.Models;

/// <summary>Outcome of testing the connection to an admin server.</summary>
public class ConnectionTestResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public long ResponseTimeMs { get; set; }
    public string? ServerVersion { get; set; }
    /// <summary>Extra facts the server reported (shown as key/value pairs).</summary>
    public Dictionary<string, string> Info { get; set; } = new();

    public static ConnectionTestResult Succeeded(long responseTimeMs, string? serverVersion = null, Dictionary<string, string>? info = null)
        => new() { Success = true, ResponseTimeMs = responseTimeMs, ServerVersion = serverVersion, Info = info ?? new() };

    public static ConnectionTestResult Failed(string? errorMessage)
        => new() { Success = false, ErrorMessage = errorMessage };
}

/// <summary>Totals of a data server.</summary>
public class DataServerOverview
{
    public int TotalNamespaces { get; set; }
    public int TotalTables { get; set; }
    public long TotalUserDataRows { get; set; }
    public long DbSizeBytes { get; set; }
}

/// <summary>A namespace on the data server with its table and row counts.</summary>
public class NamespaceInfo
{
    public string Namespace { get; set; } = "";
    public int TableCount { get; set; }
    public long UserDataRows { get; set; }
    public long AppDataRows { get; set; }
    public DateTime? LastActivity { get; set; }
}

/// <summary>A column of a managed table: JSON field key, physical column and store type.</summary>
public record TableColumnInfo(string FieldKey, string ColumnName, string StoreType, bool Indexed, bool Required);

/// <summary>An index of a managed table.</summary>
public record TableIndexInfo(string Name, IReadOnlyList<string> ColumnNames, string Method, bool Unique);

/// <summary>A field the server can filter or sort rows by.</summary>
public class QueryableFieldInfo
{
    public string FieldKey { get; set; } = "";
    public string ColumnName { get; set; } = "";
    public string StoreType { get; set; } = "text";
    public bool Indexed { get; set; }
    public bool Filterable { get; set; }
    public bool Sortable { get; set; }
    public IReadOnlyList<string> Operators { get; set; } = [];
}

/// <summary>A table of a namespace with its settings and row counts.</summary>
public class TableInfo
{
    public string TableName { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public string? Scope { get; set; }
    public string? MergeStrategy { get; set; }
    public bool SoftDelete { get; set; }
    public bool ClockProtection { get; set; }
    public string? PrimaryDisplayField { get; set; }
    public IReadOnlyList<string>? SearchableFields { get; set; }
    public IReadOnlyList<string>? AdditiveFields { get; set; }
    public string? SchemaHint { get; set; }
    public string? PhysicalSchema { get; set; }
    public string? PhysicalTable { get; set; }
    public long UserDataRows { get; set; }
    public long AppDataRows { get; set; }
    public int UserCount { get; set; }
    public DateTime? LastModified { get; set; }
    public IReadOnlyList<TableColumnInfo>? ColumnDefinitions { get; set; }
    public IReadOnlyList<QueryableFieldInfo>? QueryableFields { get; set; }
}

/// <summary>A user who owns rows in a table.</summary>
public class TableUserInfo
{
    public string UserId { get; set; } = "";
    public long RowCount { get; set; }
    public DateTime? LastModified { get; set; }
}

/// <summary>The definition of a managed table as the server stores it.</summary>
public class ManagedTableDefinitionInfo
{
    public string Namespace { get; set; } = "_default";
    public string TableName { get; set; } = "";
    public string Scope { get; set; } = "user";
    public string SharedPolicy { get; set; } = "private";
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public string MergeStrategy { get; set; } = "last_write_wins";
    public bool SoftDelete { get; set; } = true;
    public bool ClockProtection { get; set; } = true;
    public string HistoryMode { get; set; } = "off";
    public string? PrimaryDisplayField { get; set; }
    public string? DefaultSortField { get; set; }
    public bool DefaultSortDescending { get; set; } = true;
    public IReadOnlyList<string>? SearchableFields { get; set; }
    public IReadOnlyList<string>? AdditiveFields { get; set; }
    public string? SchemaHint { get; set; }
    public string? ExtrasSchema { get; set; }
    public IReadOnlyList<TableColumnInfo>? ColumnDefinitions { get; set; }
    public IReadOnlyList<TableIndexInfo>? IndexDefinitions { get; set; }
    /// <summary>Raised by the server on every change; sent back to detect concurrent edits.</summary>
    public long? SchemaVersion { get; set; }
}

/// <summary>Creates or changes a managed table.</summary>
public record ManagedTableUpsertRequest(
    string Namespace,
    string TableName,
    string Scope,
    string SharedPolicy,
    string? DisplayName,
    string? Description,
    string MergeStrategy,
    bool SoftDelete,
    bool ClockProtection,
    string? PrimaryDisplayField,
    IReadOnlyList<string>? SearchableFields,
    IReadOnlyList<string>? AdditiveFields,
    string? DefaultSortField,
    bool DefaultSortDescending,
    string? SchemaHint,
    string? ExtrasSchema,
    string HistoryMode,
    IReadOnlyList<TableColumnInfo> Columns,
    IReadOnlyList<TableIndexInfo> Indexes,
    long? ExpectedSchemaVersion);

/// <summary>The hybrid logical clock stamp of a synced row version.</summary>
public record SyncVersionInfo(long PhysicalTicksUtc, int LogicalCounter, string NodeId);

/// <summary>One stored row of a table; its fields are held as JSON.</summary>
public class DataRow
{
    public string RowId { get; set; } = "";
    public string UserId { get; set; } = "";
    /// <summary>"user" for rows owned by a user, "app" for application rows.</summary>
    public string Source { get; set; } = "user";
    public DateTime Ts { get; set; }
    public DateTime? ServerTs { get; set; }
    public DateTime? DeletedTs { get; set; }
    public string DataJson { get; set; } = "{}";
}

/// <summary>A snapshot of a row kept by a table with history mode "snapshot".</summary>
public class DataHistoryRow
{
    public string Operation { get; set; } = "";
    public long ServerRevision { get; set; }
    public DateTime RecordedAt { get; set; }
    public DateTime ServerTs { get; set; }
    public SyncVersionInfo SyncVersion { get; set; } = new(0, 0, "");
    public string SnapshotJson { get; set; } = "{}";
}

/// <summary>A window of rows the data grid asks for.</summary>
public record AdminDataGridRequest(int StartIndex, int Count, string? SortField, bool SortDescending);

/// <summary>The rows of one grid request and the total row count.</summary>
public record AdminDataGridPage(List<DataRow> Items, long TotalCount);

/// <summary>A user offered by the data browser's user filter.</summary>
public class UserFilterSuggestion
{
    public string UserId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Username { get; set; }
    public string? Email { get; set; }
    public string? AvatarUrl { get; set; }
}

/// <summary>A user's profile as shown in the data summary.</summary>
public class UserProfileInfo
{
    public string? DisplayName { get; set; }
    public string? AvatarUrl { get; set; }
    public string? PreferredLanguage { get; set; }
    public string? ThemePreference { get; set; }
    public string? Timezone { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
}

/// <summary>A user's rows in one table.</summary>
public class UserTableData
{
    public string TableName { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public long RowCount { get; set; }
    public DateTime? LastModified { get; set; }
}

/// <summary>A user's rows in one namespace, table by table.</summary>
public class UserNamespaceData
{
    public string Namespace { get; set; } = "";
    public List<UserTableData> Tables { get; set; } = new();
    public long TotalRows => Tables.Sum(t => t.RowCount);
}

/// <summary>All data a user holds on a data server.</summary>
public class UserDataSummary
{
    public string UserId { get; set; } = "";
    public UserProfileInfo? Profile { get; set; }
    public List<UserNamespaceData> Namespaces { get; set; } = new();
}

/// <summary>A sync schema manifest the server offers.</summary>
public class SyncSchemaCatalogItemInfo
{
    public string ManifestId { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public string Namespace { get; set; } = "";
    public string Version { get; set; } = "";
    public int TableCount { get; set; }
    public bool Installed { get; set; }
    public string? InstalledVersion { get; set; }
    public bool UpgradeAvailable { get; set; }
}

/// <summary>A sync schema manifest installed on the server.</summary>
public class InstalledSyncSchemaManifestInfo
{
    public string ManifestId { get; set; } = "";
    public string? DisplayName { get; set; }
    public string Namespace { get; set; } = "";
    public string Version { get; set; } = "";
    public int TableCount { get; set; }
    /// <summary>"catalog" or "custom".</summary>
    public string Source { get; set; } = "catalog";
    public DateTime UpdatedAt { get; set; }
}

/// <summary>Installs a catalog manifest by id, or a custom manifest given as JSON.</summary>
public record SyncSchemaInstallRequest(string? ManifestId, string? ManifestJson);

/// <summary>Outcome of a sync schema install.</summary>
public record SyncSchemaInstallResult(string ManifestId, string Version, bool Upgraded, bool AlreadyCurrent);

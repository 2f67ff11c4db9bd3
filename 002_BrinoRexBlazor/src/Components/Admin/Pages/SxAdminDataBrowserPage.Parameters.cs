/*
 * Holds the parameters and derived display logic of an admin data browser page. The parent
 * supplies the selection, filter, sort and row state plus change callbacks, and the component
 * turns them into labels, drawer state and grid cell displays. OnParametersSet resets drawer and
 * preview state whenever the namespace/table pair changes, copies DataRows into preview state when
 * no grid provider is given, and lets request-id counters force a drawer open. Display columns
 * merge the table's column definitions with its queryable fields, while observed fields are
 * counted from the rows' JSON.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Core;
using BrinoRex.Identity;
using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Blazor.Components.Admin.Pages;

/// <summary>
/// Full-page data browser experience for administrators.
/// </summary>
public partial class SxAdminDataBrowserPage : LocalizedComponentBase
{

    /// <summary>
    /// Only one drawer can be open at a time, because a single field holds the current kind; None
    /// means every drawer is closed.
    /// </summary>
    private enum DrawerKind
    {
        None,
        Tables,
        Filters,
        Insights
    }

    /// <summary>
    /// Starts on Tables so the table picker shows before anything is selected; OnParametersSet
    /// recomputes this whenever the selection changes.
    /// </summary>
    private DrawerKind _activeDrawer = DrawerKind.Tables;

    [Parameter]
    public bool Loading { get; set; }

    [Parameter]
    public bool Exporting { get; set; }

    [Parameter]
    public bool TableUsersLoading { get; set; }

    [Parameter]
    public List<NamespaceInfo>? Namespaces { get; set; }

    [Parameter]
    public List<TableInfo>? Tables { get; set; }

    [Parameter]
    public List<TableUserInfo>? TableUsers { get; set; }

    /// <summary>
    /// When set, the grid pages rows through this provider; when null, DataRows is treated as the
    /// complete row set in OnParametersSet.
    /// </summary>
    [Parameter]
    public Func<AdminDataGridRequest, CancellationToken, ValueTask<AdminDataGridPage>>? GridItemsProvider { get; set; }

    [Parameter]
    public string? SelectedNamespace { get; set; }

    [Parameter]
    public string? SelectedTable { get; set; }

    [Parameter]
    public string? UserFilterText { get; set; }

    [Parameter]
    public bool UserFilterLoading { get; set; }

    [Parameter]
    public List<UserFilterSuggestion>? UserFilterSuggestions { get; set; }

    [Parameter]
    public IReadOnlyDictionary<string, UserFilterSuggestion>? UserDirectory { get; set; }

    [Parameter]
    public string? UserIdFilter { get; set; }

    [Parameter]
    public string? RowIdFilter { get; set; }

    [Parameter]
    public string? SourceFilter { get; set; }

    [Parameter]
    public string? SearchText { get; set; }

    [Parameter]
    public string? StructuredField { get; set; }

    [Parameter]
    public string? StructuredOperator { get; set; }

    [Parameter]
    public string? StructuredValue { get; set; }

    [Parameter]
    public string? SortField { get; set; }

    [Parameter]
    public bool SortDescending { get; set; }

    [Parameter]
    public bool IncludeDeleted { get; set; }

    [Parameter]
    public TableInfo? SelectedTableInfo { get; set; }

    [Parameter]
    public ManagedTableDefinitionInfo? SelectedTableDefinition { get; set; }

    [Parameter]
    public IReadOnlyList<DataRow>? DataRows { get; set; }

    [Parameter]
    public DataRow? SelectedRow { get; set; }

    [Parameter]
    public IReadOnlyList<DataHistoryRow>? SelectedRowHistory { get; set; }

    [Parameter]
    public bool RowHistoryLoading { get; set; }

    [Parameter]
    public string? RowHistoryError { get; set; }

    [Parameter]
    public EventCallback<string?> OnNamespaceChanged { get; set; }

    [Parameter]
    public EventCallback<string?> OnTableChanged { get; set; }

    [Parameter]
    public EventCallback<string?> OnUserFilterTextChanged { get; set; }

    [Parameter]
    public EventCallback OnClearUserFilter { get; set; }

    [Parameter]
    public EventCallback<string?> OnUserIdFilterChanged { get; set; }

    [Parameter]
    public EventCallback<string?> OnRowIdFilterChanged { get; set; }

    [Parameter]
    public EventCallback<string?> OnSourceChanged { get; set; }

    [Parameter]
    public EventCallback<string?> OnSearchTextChanged { get; set; }

    [Parameter]
    public EventCallback<string?> OnStructuredFieldChanged { get; set; }

    [Parameter]
    public EventCallback<string?> OnStructuredOperatorChanged { get; set; }

    [Parameter]
    public EventCallback<string?> OnStructuredValueChanged { get; set; }

    [Parameter]
    public EventCallback<string?> OnSortFieldChanged { get; set; }

    [Parameter]
    public EventCallback<bool> OnSortDescendingChanged { get; set; }

    [Parameter]
    public EventCallback<bool> OnIncludeDeletedChanged { get; set; }

    [Parameter]
    public EventCallback OnSearch { get; set; }

    [Parameter]
    public EventCallback OnExport { get; set; }

    [Parameter]
    public EventCallback OnCreateTable { get; set; }

    [Parameter]
    public EventCallback OnManageTable { get; set; }

    [Parameter]
    public EventCallback<DataRow> OnViewRow { get; set; }

    [Parameter]
    public EventCallback<string?> OnFilterByUser { get; set; }

    [Parameter]
    public EventCallback<string?> OnNavigateToUserSummary { get; set; }

    [Parameter]
    public EventCallback<string?> OnCopyValue { get; set; }

    [Parameter]
    public EventCallback OnCloseDetail { get; set; }

    [Parameter]
    public EventCallback<string?> OnCopyJson { get; set; }

    /// <summary>
    /// Acts as a counter rather than a flag: each change of value opens the Filters drawer once, so
    /// the parent can reopen it by incrementing even after the user has closed it.
    /// </summary>
    [Parameter]
    public int OpenFiltersRequestId { get; set; }

    [Parameter]
    public int OpenInsightsRequestId { get; set; }

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public string? Style { get; set; }

    /// <summary>
    /// Recomputed on every read, which re-parses each row's JSON each time.
    /// </summary>
    private IReadOnlyList<string> ObservedFields => GetObservedFields();

    private IReadOnlyList<TableColumnInfo> DisplayColumns => GetDisplayColumns();

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        // GetService returns null when the service is not registered; the time zone fields then
        // keep whatever values they already had.
        var userProfileService = Services.GetService<IUserProfileService>();
        if (userProfileService is null)
        {
            return;
        }

        try
        {
            var profile = await userProfileService.GetCurrentProfileAsync();
            var timezone = profile?.Timezone;
            // A null or empty profile timezone leaves the display time zone unchanged.
            if (!string.IsNullOrEmpty(timezone))
            {
                _displayTimeZone = ResolveTimeZone(timezone);
                _displayTimeZoneLabel = timezone;
            }
        }
        catch
        {
            // Any exception from the profile lookup or from ResolveTimeZone falls back to UTC,
            // with both the zone and its label set together.
            _displayTimeZone = TimeZoneInfo.Utc;
            _displayTimeZoneLabel = "UTC";
        }
    }

    protected override void OnParametersSet()
    {
        // Null parts count as empty, so namespace "ns" with no table gives "ns/"; the ordinal
        // comparison treats a change in letter case as a new selection.
        var selectionKey = (SelectedNamespace ?? string.Empty) + "/" + (SelectedTable ?? string.Empty);
        if (!string.Equals(_drawerSelectionKey, selectionKey, StringComparison.Ordinal))
        {
            _drawerSelectionKey = selectionKey;
            // On a new selection, the Tables drawer opens if no table is chosen and all drawers
            // close otherwise; preview rows, total, loaded flag and detail tab are cleared so the
            // previous table's data is not shown.
            _activeDrawer = string.IsNullOrWhiteSpace(SelectedTable) ? DrawerKind.Tables : DrawerKind.None;
            _previewRows = [];
            _gridTotalCount = 0;
            _gridHasLoaded = false;
            _rowDetailTab = "data";
        }

        // In static mode this runs on every parameter set, so a fresh copy of DataRows replaces
        // the preview each time.
        if (GridItemsProvider is null && DataRows is not null)
        {
            _gridHasLoaded = true;
            _gridTotalCount = DataRows.Count;
            _previewRows = DataRows.ToList();
        }

        // These checks run after the selection reset, so a request in the same render overrides
        // it; Insights is checked last and wins if both ids change at once.
        if (OpenFiltersRequestId != _appliedOpenFiltersRequestId)
        {
            _appliedOpenFiltersRequestId = OpenFiltersRequestId;
            _activeDrawer = DrawerKind.Filters;
        }

        if (OpenInsightsRequestId != _appliedOpenInsightsRequestId)
        {
            _appliedOpenInsightsRequestId = OpenInsightsRequestId;
            _activeDrawer = DrawerKind.Insights;
        }

        // Closing the row detail sends the next opened row back to the data tab.
        if (SelectedRow is null)
        {
            _rowDetailTab = "data";
        }
    }

    /// <summary>
    /// Yields an empty list when there is no table info or it has no queryable fields.
    /// </summary>
    private IReadOnlyList<QueryableFieldInfo> GetFilterableFields()
        => SelectedTableInfo?.QueryableFields?
            .Where(x => x.Filterable)
            .ToList() ?? [];

    private IReadOnlyList<QueryableFieldInfo> GetSortableFields()
        => SelectedTableInfo?.QueryableFields?
            .Where(x => x.Sortable)
            .ToList() ?? [];

    /// <summary>
    /// Matches StructuredField case-insensitively; with no match this returns null and
    /// GetOperatorItems then returns an empty list.
    /// </summary>
    private QueryableFieldInfo? GetSelectedFilterField()
        => GetFilterableFields().FirstOrDefault(x => string.Equals(x.FieldKey, StructuredField, StringComparison.OrdinalIgnoreCase));

    private IReadOnlyList<string> GetOperatorItems()
        => GetSelectedFilterField()?.Operators ?? [];

    private string GetTableLabel(string tableName)
    {
        // Table names match case-sensitively here. The count sums both sources, e.g. 40 user rows
        // and 2 app rows give "(42 rows)" after the localized name.
        var info = Tables?.FirstOrDefault(t => t.TableName == tableName);
        if (info is null)
        {
            return GetLocalizedTableDisplayName(tableName);
        }

        var localizedDisplayName = GetLocalizedTableDisplayName(tableName, info.DisplayName);
        return $"{localizedDisplayName} ({info.UserDataRows + info.AppDataRows} rows)";
    }

    /// <summary>
    /// Null or any unrecognized source falls through to the all-sources label.
    /// </summary>
    private string GetSourceLabel(string? source)
        => source switch
        {
            "user" => L["Admin.DataBrowser.UserSource"],
            "app" => L["Admin.DataBrowser.AppSource"],
            _ => L["Admin.DataBrowser.AllSources"]
        };

    private string GetSelectedTableTitle()
    {
        // Prefers the name from the table info over the selected name, and shows an em dash when
        // neither is set.
        var table = SelectedTableInfo?.TableName ?? SelectedTable;
        return string.IsNullOrWhiteSpace(table)
            ? "—"
            : GetLocalizedTableDisplayName(table, SelectedTableInfo?.DisplayName);
    }

    private string GetSelectedTableDescription()
        => string.IsNullOrWhiteSpace(SelectedTableInfo?.Description)
            ? L["Admin.DataBrowser.NoDescription"]
            : SelectedTableInfo!.Description!;

    /// <summary>
    /// Both schema and table must be present, e.g. "public" and "orders" give "public.orders";
    /// otherwise null, so no physical label is shown.
    /// </summary>
    private string? GetPhysicalTableLabel()
    {
        if (string.IsNullOrWhiteSpace(SelectedTableInfo?.PhysicalSchema) || string.IsNullOrWhiteSpace(SelectedTableInfo?.PhysicalTable))
        {
            return null;
        }

        return $"{SelectedTableInfo!.PhysicalSchema}.{SelectedTableInfo.PhysicalTable}";
    }

    /// <summary>
    /// The four system fields get localized labels; every other key is humanized.
    /// </summary>
    private string GetQueryableFieldLabel(string fieldKey)
        => fieldKey switch
        {
            "rowId" => L["Admin.DataBrowser.RowId"],
            "userId" => L["Admin.DataBrowser.UserId"],
            "serverTs" => L["Admin.DataBrowser.ServerTimestamp"],
            "ts" => L["Admin.DataBrowser.Timestamp"],
            _ => HumanizeFieldKey(fieldKey)
        };

    private string GetTableColumnLabel(TableColumnInfo column)
        => GetQueryableFieldLabel(column.FieldKey);

    /// <summary>
    /// Operators without a known label are shown as their raw key.
    /// </summary>
    private string GetOperatorLabel(string op)
        => op switch
        {
            "contains" => L["Admin.DataBrowser.Operator.Contains"],
            "equals" => L["Admin.DataBrowser.Operator.Equals"],
            "startsWith" => L["Admin.DataBrowser.Operator.StartsWith"],
            "gt" => L["Admin.DataBrowser.Operator.GreaterThan"],
            "gte" => L["Admin.DataBrowser.Operator.GreaterThanOrEqual"],
            "lt" => L["Admin.DataBrowser.Operator.LessThan"],
            "lte" => L["Admin.DataBrowser.Operator.LessThanOrEqual"],
            _ => op
        };

    /// <summary>
    /// Only "desc", in any case, means descending; any other value, including null, is ascending.
    /// </summary>
    private Task OnSortDirectionChanged(string value)
        => OnSortDescendingChanged.InvokeAsync(string.Equals(value, "desc", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Selecting the open drawer closes it; selecting another one switches to it.
    /// </summary>
    private void ToggleDrawer(DrawerKind kind)
        => _activeDrawer = _activeDrawer == kind ? DrawerKind.None : kind;

    private bool IsDrawerOpen(DrawerKind kind)
        => _activeDrawer == kind;

    /// <summary>
    /// The null entry for a closed drawer is filtered out, so only the base class remains, with no
    /// trailing space.
    /// </summary>
    private string GetWorkspaceClass()
        => string.Join(" ", new[]
        {
            "sx-admin-data-workspace",
            _activeDrawer != DrawerKind.None ? "sx-admin-data-workspace--drawer-open" : null
        }.Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>
    /// Insights needs a selected table plus at least one of table info, a non-empty user list or a
    /// loaded grid.
    /// </summary>
    private bool HasInsightsContent()
        => !string.IsNullOrWhiteSpace(SelectedTable) &&
           (SelectedTableInfo is not null || (TableUsers is { Count: > 0 }) || _gridHasLoaded);

    private string GetToolbarTitle()
        => string.IsNullOrWhiteSpace(SelectedTable)
            ? L["Admin.DataBrowser.ToolbarPlaceholder"]
            : GetSelectedTableTitle();

    private string? GetToolbarSubtitle()
    {
        if (string.IsNullOrWhiteSpace(SelectedTable))
        {
            return null;
        }

        // For example "app / orders • public.orders"; a null namespace renders as nothing before
        // the slash.
        var subtitle = $"{SelectedNamespace} / {SelectedTable}";
        var physicalTable = GetPhysicalTableLabel();
        if (!string.IsNullOrWhiteSpace(physicalTable))
        {
            subtitle = $"{subtitle} • {physicalTable}";
        }

        return subtitle;
    }

    /// <summary>
    /// The chain is the selected namespace, then the first listed namespace, then "_default".
    /// </summary>
    private string GetCreateNamespace()
    {
        if (!string.IsNullOrWhiteSpace(SelectedNamespace))
        {
            return SelectedNamespace!;
        }

        return Namespaces?.FirstOrDefault()?.Namespace ?? "_default";
    }

    /// <summary>
    /// Only the "snapshot" history mode, in any case, enables row history; a missing definition
    /// counts as off.
    /// </summary>
    private bool SupportsRowHistory()
        => string.Equals(SelectedTableDefinition?.HistoryMode, "snapshot", StringComparison.OrdinalIgnoreCase);

    private string GetHistoryModeLabel(string? historyMode)
        => string.Equals(historyMode, "snapshot", StringComparison.OrdinalIgnoreCase)
            ? L["Admin.DataBrowser.HistoryModeSnapshot"]
            : L["Admin.DataBrowser.HistoryModeOff"];

    /// <summary>
    /// For example index ix_email on email and tenant, unique, gives "ix_email (email, tenant)
    /// unique".
    /// </summary>
    private static string FormatIndexLabel(TableIndexInfo index)
    {
        var unique = index.Unique ? " unique" : string.Empty;
        return $"{index.Name} ({string.Join(", ", index.ColumnNames)}){unique}";
    }

    private List<string> GetObservedFields()
    {
        // Preview rows are preferred; DataRows is copied only when the preview is empty.
        var rows = _previewRows.Count > 0 ? _previewRows : DataRows?.ToList() ?? [];
        if (rows is null || rows.Count == 0)
        {
            return [];
        }

        // Counts how many rows contain each top-level property. Keys compare case-insensitively,
        // so "Name" and "name" share one count stored under the first casing seen.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            if (string.IsNullOrWhiteSpace(row.DataJson))
            {
                continue;
            }

            // Rows whose JSON fails to parse are skipped, as are rows whose root is not an object.
            try
            {
                using var document = JsonDocument.Parse(row.DataJson);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                foreach (var property in document.RootElement.EnumerateObject())
                {
                    counts[property.Name] = counts.TryGetValue(property.Name, out var existing) ? existing + 1 : 1;
                }
            }
            catch
            {
            }
        }

        // Ranks by the number of rows containing the field, then alphabetically, and keeps the top
        // 12; two fields each found in 5 rows are ordered by name.
        return counts
            .OrderByDescending(x => x.Value)
            .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .Select(x => x.Key)
            .ToList();
    }

    private string GetLocalizedTableDisplayName(string? tableName, string? explicitDisplayName = null)
        => SyncEntityDisplayText.GetTableDisplayName(L, tableName, explicitDisplayName);

    /// <summary>
    /// Hyphens and underscores become spaces and each word's first letter is upper-cased, the rest
    /// unchanged: "created_at" gives "Created At" and "userId" gives "UserId". Blank input gives an
    /// em dash.
    /// </summary>
    private static string HumanizeFieldKey(string fieldKey)
    {
        if (string.IsNullOrWhiteSpace(fieldKey))
        {
            return "—";
        }

        var normalized = fieldKey
            .Replace('-', ' ')
            .Replace('_', ' ')
            .Trim();

        // A key made only of separators, such as "__", trims to empty and is returned as is.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return fieldKey;
        }

        var words = normalized
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(word =>
                word.Length switch
                {
                    0 => word,
                    1 => word.ToUpperInvariant(),
                    _ => char.ToUpperInvariant(word[0]) + word[1..]
                });

        return string.Join(" ", words);
    }

    private string FormatDateTime(DateTime? value)
        => BuildDateTimeDisplay(value).PrimaryText;

    private string GetEnabledLabel(bool enabled)
        => enabled
            ? L["Admin.DataBrowser.Enabled"]
            : L["Admin.DataBrowser.Disabled"];

    /// <summary>
    /// An explicit Scope decides. Otherwise a table counts as user-scoped only when it has user
    /// rows and no app rows: 10 user and 0 app is true, 0 and 0 is false.
    /// </summary>
    private bool IsUserScopedTable()
    {
        if (!string.IsNullOrWhiteSpace(SelectedTableInfo?.Scope))
        {
            return string.Equals(SelectedTableInfo!.Scope, "user", StringComparison.OrdinalIgnoreCase);
        }

        return (SelectedTableInfo?.UserDataRows ?? 0) > 0 && (SelectedTableInfo?.AppDataRows ?? 0) == 0;
    }

    /// <summary>
    /// Column definitions come first in their own order. Queryable fields are then appended unless
    /// they are one of the four system fields or already present, deduplicated case-insensitively,
    /// and each appended column is built from the field's column name, store type and indexed flag,
    /// with false as its final argument.
    /// </summary>
    private IReadOnlyList<TableColumnInfo> GetDisplayColumns()
    {
        var columns = new List<TableColumnInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (SelectedTableInfo?.ColumnDefinitions is { Count: > 0 } columnDefinitions)
        {
            foreach (var column in columnDefinitions)
            {
                if (seen.Add(column.FieldKey))
                {
                    columns.Add(column);
                }
            }
        }

        if (SelectedTableInfo?.QueryableFields is { Count: > 0 } queryableFields)
        {
            foreach (var field in queryableFields)
            {
                if (field.FieldKey is "rowId" or "userId" or "serverTs" or "ts")
                {
                    continue;
                }

                if (!seen.Add(field.FieldKey))
                {
                    continue;
                }

                columns.Add(new TableColumnInfo(field.FieldKey, field.ColumnName, field.StoreType, field.Indexed, false));
            }
        }

        return columns;
    }

    /// <summary>
    /// Identifier and temporal checks take precedence over store type. The store type is trimmed
    /// and lower-cased first, so " BigInt " gives 9rem, and any unlisted type gets 12rem.
    /// </summary>
    private static string GetGridColumnWidth(TableColumnInfo column)
    {
        if (IsIdentifierField(column))
        {
            return "7.25rem";
        }

        if (IsTemporalField(column))
        {
            return "8.5rem";
        }

        return column.StoreType.Trim().ToLowerInvariant() switch
        {
            "boolean" => "7rem",
            "bigint" or "integer" or "double precision" => "9rem",
            "timestamptz" => "8.5rem",
            _ => "12rem"
        };
    }

    private GridCellDisplay BuildGridCellDisplay(DataRow row, TableColumnInfo column)
    {
        // A missing value renders as an em dash with all three flags false.
        if (!TryGetColumnValue(row.DataJson, column, out var element))
        {
            return new GridCellDisplay("—", null, "—", false, false, false);
        }

        if (IsIdentifierField(column))
        {
            // The grid shows an abbreviated identifier, and the full formatted value is passed
            // alongside it.
            var identifier = FormatGridValue(element);
            return new GridCellDisplay(AbbreviateIdentifier(identifier), null, identifier, true, true, false);
        }

        if (TryGetTemporalDisplay(column, element, out var temporal))
        {
            return temporal;
        }

        // Other values allow a tooltip unless their store type is text or boolean; only text cells
        // are multiline.
        var display = FormatGridValue(element);
        var allowTooltip = !string.Equals(column.StoreType, "text", StringComparison.OrdinalIgnoreCase) &&
                           !string.Equals(column.StoreType, "boolean", StringComparison.OrdinalIgnoreCase);
        var isMultiline = string.Equals(column.StoreType, "text", StringComparison.OrdinalIgnoreCase);

        return new GridCellDisplay(display, null, display, allowTooltip, true, isMultiline);
    }
}

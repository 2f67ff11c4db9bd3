/*
 * Edits one managed table definition in an admin form. Incoming parameters are copied into private
 * fields, the render-tree code builds inputs bound to those fields, and a parent reads the result
 * back through Validate, GetValidationError and GetRequest. OnParametersSet reloads the fields
 * from TableDefinition only when that reference or IsNewTable changes, so user edits survive
 * ordinary parent re-renders. Columns and indexes are kept as mutable row objects edited in place
 * by row position. Comma-separated text fields are split, trimmed and de-duplicated both when
 * validating and when building the request. GetRequest validates first and returns null when any
 * rule fails.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Blazor.Components.Admin;

/// <summary>
/// Builds its whole UI in BuildRenderTree rather than in markup. Every visible string comes from
/// the L indexer using a resource key, and some keys take format arguments.
/// </summary>
public class SxAdminManagedTableEditor : LocalizedComponentBase
{
    /// <summary>
    /// Added as a valueless attribute to every element this component opens itself: the outer div,
    /// each row div, each add-button wrapper and each remove-button wrapper. This gives style rules
    /// something to match on.
    /// </summary>
    private const string ScopeAttribute = "brinorex-blazor";
    /// <summary>
    /// Placeholder text shown in both optional schema text areas. The entered text is not parsed as
    /// JSON anywhere in this component.
    /// </summary>
    private const string JsonSchemaPlaceholder = "{\"type\":\"object\"}";

    /// <summary>
    /// The definition being edited; null means the form starts from defaults. Changes are detected
    /// by reference, so mutating the same instance does not reload the form.
    /// </summary>
    [Parameter] public ManagedTableDefinitionInfo? TableDefinition { get; set; }

    /// <summary>
    /// Read only when TableDefinition is null. A blank value falls back to "_default".
    /// </summary>
    [Parameter] public string? DefaultNamespace { get; set; }

    /// <summary>
    /// When false, namespace, table name and scope are locked, and every column's Required checkbox
    /// is disabled. A change to this value also triggers a reload.
    /// </summary>
    [Parameter] public bool IsNewTable { get; set; }

    /// <summary>
    /// Locks the identity fields, makes display name and description read-only, and disables every
    /// add and remove button. The other inputs are not given this flag.
    /// </summary>
    [Parameter] public bool ReadOnly { get; set; }

    /// <summary>
    /// Collapses every grid to one column, instead of two for field grids or five for row grids.
    /// </summary>
    [Parameter] public bool Compact { get; set; }

    /// <summary>
    /// Appended after the fixed "sx-admin-managed-table-editor" class on the outer div.
    /// </summary>
    [Parameter] public string? Class { get; set; }

    [Parameter] public string? Style { get; set; }

    /// <summary>
    /// These values are stored in the fields and sent unchanged in the request. Each matching
    /// Get*Label method maps them to display text, and its fallback arm returns the label of the
    /// first option, so an unlisted value is displayed as that label.
    /// </summary>
    private static readonly string[] ScopeOptions = ["user", "app"];
    private static readonly string[] SharedPolicyOptions = ["private", "shared"];
    private static readonly string[] MergeStrategyOptions = ["last_write_wins", "additive", "append_only"];
    private static readonly string[] HistoryModeOptions = ["off", "snapshot"];
    /// <summary>
    /// These strings become each column's store type as-is. EditableColumn falls back to "text"
    /// when given a blank one.
    /// </summary>
    private static readonly string[] StoreTypeOptions = ["text", "boolean", "integer", "bigint", "double precision", "timestamptz", "jsonb"];
    private static readonly string[] IndexMethodOptions = ["btree", "hash", "gin"];

    /// <summary>
    /// Form state. Initial values match the defaults set in the null branch of OnParametersSet,
    /// except that the columns list starts empty here instead of holding one blank row.
    /// </summary>
    private string _namespace = "_default";
    private string _tableName = string.Empty;
    private string _scope = "user";
    private string _sharedPolicy = "private";
    private string? _displayName;
    private string? _description;
    private string _mergeStrategy = "last_write_wins";
    private bool _softDelete = true;
    private bool _clockProtection = true;
    private string _historyMode = "off";
    /// <summary>
    /// An empty string means "none" because the selects bind strings and list an empty option.
    /// EmptyToNull turns it back into null for the request.
    /// </summary>
    private string _primaryDisplayField = string.Empty;
    private string _defaultSortField = string.Empty;
    private bool _defaultSortDescending = true;
    /// <summary>
    /// Held as comma-separated text, for example "title, body". SplitCsv turns it into a list when
    /// validating and building the request.
    /// </summary>
    private string? _searchableFields;
    private string? _additiveFields;
    private string? _schemaHint;
    private string? _extrasSchema;
    /// <summary>
    /// Last message produced by Validate. A non-blank value shows the error bar. It is cleared on
    /// reload and when the bar is dismissed.
    /// </summary>
    private string? _validationError;
    private List<EditableColumn> _columns = [];
    private List<EditableIndex> _indexes = [];
    /// <summary>
    /// Parameters seen at the last reload, compared on every OnParametersSet call to decide whether
    /// to reload.
    /// </summary>
    private ManagedTableDefinitionInfo? _previousDefinition;
    private bool _previousIsNewTable;

    /// <summary>
    /// Rebuilt on every access from the current column rows: an empty "none" entry first, then the
    /// trimmed, non-blank keys de-duplicated and sorted case-insensitively. Example: keys " Title",
    /// "title", "body", "" give ["", "body", "Title"], because Distinct keeps the first spelling it
    /// meets.
    /// </summary>
    private IReadOnlyList<string> FieldOptions
    {
        get
        {
            var options = new List<string> { string.Empty };
            options.AddRange(_columns
                .Select(column => column.FieldKey.Trim())
                .Where(fieldKey => !string.IsNullOrWhiteSpace(fieldKey))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(fieldKey => fieldKey, StringComparer.OrdinalIgnoreCase));
            return options;
        }
    }

    /// <summary>
    /// Blazor calls this every time the parent renders, so without the guard below each parent
    /// render would overwrite unsaved edits.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Both parameters are unchanged, so the current edits are kept.
        if (ReferenceEquals(TableDefinition, _previousDefinition) && IsNewTable == _previousIsNewTable)
        {
            return;
        }

        _previousDefinition = TableDefinition;
        _previousIsNewTable = IsNewTable;
        // A reload discards any message that belonged to the previous definition.
        _validationError = null;

        if (TableDefinition is not null)
        {
            _namespace = TableDefinition.Namespace;
            _tableName = TableDefinition.TableName;
            _scope = TableDefinition.Scope;
            _sharedPolicy = TableDefinition.SharedPolicy;
            _displayName = TableDefinition.DisplayName;
            _description = TableDefinition.Description;
            _mergeStrategy = TableDefinition.MergeStrategy;
            _softDelete = TableDefinition.SoftDelete;
            _clockProtection = TableDefinition.ClockProtection;
            _historyMode = TableDefinition.HistoryMode;
            // A null field becomes an empty string so it matches the empty "none" option in the
            // selects.
            _primaryDisplayField = TableDefinition.PrimaryDisplayField ?? string.Empty;
            _defaultSortField = TableDefinition.DefaultSortField ?? string.Empty;
            _defaultSortDescending = TableDefinition.DefaultSortDescending;
            // Joined with ", " so SplitCsv can split it back. A null list becomes an empty string,
            // not null.
            _searchableFields = string.Join(", ", TableDefinition.SearchableFields ?? []);
            _additiveFields = string.Join(", ", TableDefinition.AdditiveFields ?? []);
            _schemaHint = TableDefinition.SchemaHint;
            _extrasSchema = TableDefinition.ExtrasSchema;
            // Copies each column into a new editable row so edits never touch the definition's
            // objects. A blank store type becomes "text" in the EditableColumn constructor.
            _columns = (TableDefinition.ColumnDefinitions ?? [])
                .Select(column => new EditableColumn(column.FieldKey, column.StoreType, column.Indexed, column.Required))
                .ToList();
            // Index column names are joined into one editable text field. A blank method becomes
            // "btree" in the EditableIndex constructor.
            _indexes = (TableDefinition.IndexDefinitions ?? [])
                .Select(index => new EditableIndex(index.Name, string.Join(", ", index.ColumnNames), index.Method, index.Unique))
                .ToList();
            // Returns early so the default values below apply only when there is no definition.
            return;
        }

        // Default branch for a new, empty form. A blank DefaultNamespace falls back to "_default".
        _namespace = string.IsNullOrWhiteSpace(DefaultNamespace) ? "_default" : DefaultNamespace!;
        _tableName = string.Empty;
        _scope = "user";
        _sharedPolicy = "private";
        _displayName = null;
        _description = null;
        _mergeStrategy = "last_write_wins";
        _softDelete = true;
        _clockProtection = true;
        _historyMode = "off";
        _primaryDisplayField = string.Empty;
        _defaultSortField = string.Empty;
        _defaultSortDescending = true;
        _searchableFields = null;
        _additiveFields = null;
        _schemaHint = null;
        _extrasSchema = null;
        // Starts with one empty text column so a row is ready to fill in. A row whose key stays
        // blank is ignored by validation and left out of the request.
        _columns = [new EditableColumn(string.Empty, "text", false, false)];
        _indexes = [];
    }

    /// <summary>
    /// Stores the error as well as returning the result, and renders so the message bar shows it
    /// (a parent's save button calls this without changing the editor's parameters, which would
    /// otherwise not render it again). An empty result counts as valid.
    /// </summary>
    public bool Validate()
    {
        // ValidateCore returns the first failing rule's message, or null when every rule passes.
        _validationError = ValidateCore();
        // InvokeAsync runs StateHasChanged on the renderer's context, so this is safe to call from
        // a parent's handler. The task is not awaited, so this method returns before the render
        // happens.
        _ = InvokeAsync(StateHasChanged);
        return string.IsNullOrWhiteSpace(_validationError);
    }

    /// <summary>
    /// Returns the message stored by the last Validate call without re-running the checks.
    /// </summary>
    public string? GetValidationError() => _validationError;

    /// <summary>
    /// Calls Validate, which also refreshes the error bar, and returns null if it fails. Otherwise
    /// it builds the request from the trimmed form state: blank optional text becomes null, and
    /// comma-separated fields become a list, or null when they are empty.
    /// </summary>
    public ManagedTableUpsertRequest? GetRequest()
    {
        if (!Validate())
        {
            return null;
        }

        // Arguments are positional, so their order must match the ManagedTableUpsertRequest
        // constructor. Rows with a blank field key are dropped, and the trimmed key is passed as
        // both of the first two TableColumnInfo arguments. Index rows with a blank name are
        // dropped; validation has already rejected a named row with no columns, so only fully
        // blank index rows reach that filter. SchemaVersion is null when editing starts from
        // defaults.
        return new ManagedTableUpsertRequest(
            _namespace.Trim(),
            _tableName.Trim(),
            _scope,
            _sharedPolicy,
            EmptyToNull(_displayName),
            EmptyToNull(_description),
            _mergeStrategy,
            _softDelete,
            _clockProtection,
            EmptyToNull(_primaryDisplayField),
            SplitCsv(_searchableFields),
            SplitCsv(_additiveFields),
            EmptyToNull(_defaultSortField),
            _defaultSortDescending,
            EmptyToNull(_schemaHint),
            EmptyToNull(_extrasSchema),
            _historyMode,
            _columns
                .Where(column => !string.IsNullOrWhiteSpace(column.FieldKey))
                .Select(column => new TableColumnInfo(
                    column.FieldKey.Trim(),
                    column.FieldKey.Trim(),
                    column.StoreType,
                    column.Indexed,
                    column.Required))
                .ToList(),
            _indexes
                .Where(index => !string.IsNullOrWhiteSpace(index.Name))
                .Select(index => new TableIndexInfo(
                    index.Name!.Trim(),
                    SplitCsv(index.Columns) ?? [],
                    index.Method,
                    index.Unique))
                .ToList(),
            TableDefinition?.SchemaVersion);
    }

    /// <summary>
    /// Rules run in a fixed order and the first failure wins, so the order decides which single
    /// message the user sees. Field references are checked against the declared keys
    /// case-insensitively.
    /// </summary>
    private string? ValidateCore()
    {
        if (string.IsNullOrWhiteSpace(_namespace))
            return L["Admin.ManagedTableEditor.Validation.NamespaceRequired"];
        if (string.IsNullOrWhiteSpace(_tableName))
            return L["Admin.ManagedTableEditor.Validation.TableNameRequired"];

        // Rows with a blank field key are ignored, such as the initial empty row. At least one
        // filled-in row is required.
        var columns = _columns.Where(column => !string.IsNullOrWhiteSpace(column.FieldKey)).ToList();
        if (columns.Count == 0)
            return L["Admin.ManagedTableEditor.Validation.BusinessColumnRequired"];
        if (columns.Any(column => string.IsNullOrWhiteSpace(column.StoreType)))
            return L["Admin.ManagedTableEditor.Validation.StoreTypeRequired"];

        // Keys are compared after trimming and without regard to case, so "Title" and " title"
        // collide. The message shows the group key, which is the first row's trimmed spelling.
        var duplicateColumn = columns
            .GroupBy(column => column.FieldKey.Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicateColumn is not null)
            return L["Admin.ManagedTableEditor.Validation.DuplicateColumn", duplicateColumn.Key];

        // Case-insensitive set of declared keys. References only need to match ignoring case, and
        // they are sent in the request spelled as typed.
        var validFieldKeys = columns.Select(column => column.FieldKey.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // SplitCsv returns null for empty text, and FirstUnknownField treats null as having
        // nothing unknown, so an empty list always passes.
        var unknownSearchable = FirstUnknownField(SplitCsv(_searchableFields), validFieldKeys);
        if (unknownSearchable is not null)
            return L["Admin.ManagedTableEditor.Validation.SearchableFieldUnknown", unknownSearchable];

        var unknownAdditive = FirstUnknownField(SplitCsv(_additiveFields), validFieldKeys);
        if (unknownAdditive is not null)
            return L["Admin.ManagedTableEditor.Validation.AdditiveFieldUnknown", unknownAdditive];

        // Trimmed before the lookup; an empty value means "none" and is skipped.
        if (!string.IsNullOrWhiteSpace(_primaryDisplayField) && !validFieldKeys.Contains(_primaryDisplayField.Trim()))
            return L["Admin.ManagedTableEditor.Validation.PrimaryFieldUnknown", _primaryDisplayField];
        if (!string.IsNullOrWhiteSpace(_defaultSortField) && !validFieldKeys.Contains(_defaultSortField.Trim()))
            return L["Admin.ManagedTableEditor.Validation.SortFieldUnknown", _defaultSortField];

        // Index rows with both name and columns blank are ignored. A row that has columns but no
        // name is kept so the loop below can report the missing name.
        var indexes = _indexes.Where(index => !string.IsNullOrWhiteSpace(index.Name) || !string.IsNullOrWhiteSpace(index.Columns)).ToList();
        // Only non-blank names are checked for duplicates here; blank names are reported by the
        // loop instead.
        var duplicateIndex = indexes
            .GroupBy(index => index.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => !string.IsNullOrWhiteSpace(group.Key) && group.Count() > 1);
        if (duplicateIndex is not null)
            return L["Admin.ManagedTableEditor.Validation.DuplicateIndex", duplicateIndex.Key];

        // For each index row in order: the name must be present, at least one column must be
        // listed, and every listed column must be a declared key.
        foreach (var index in indexes)
        {
            if (string.IsNullOrWhiteSpace(index.Name))
                return L["Admin.ManagedTableEditor.Validation.IndexNameRequired"];
            var indexColumns = SplitCsv(index.Columns);
            // SplitCsv gives null when the text holds only commas and spaces, for example " , ".
            if (indexColumns is null || indexColumns.Count == 0)
                return L["Admin.ManagedTableEditor.Validation.IndexColumnRequired", index.Name];
            var unknownIndexColumn = FirstUnknownField(indexColumns, validFieldKeys);
            if (unknownIndexColumn is not null)
                return L["Admin.ManagedTableEditor.Validation.IndexColumnUnknown", index.Name, unknownIndexColumn];
        }

        return null;
    }

    /// <summary>
    /// Adds a blank "text" row. The click arrives through an EventCallback bound to this component,
    /// which re-renders it afterwards.
    /// </summary>
    private void AddColumn() => _columns.Add(new EditableColumn(string.Empty, "text", false, false));

    /// <summary>
    /// Out-of-range positions are ignored instead of throwing.
    /// </summary>
    private void RemoveColumn(int index)
    {
        if (index >= 0 && index < _columns.Count)
        {
            _columns.RemoveAt(index);
        }
    }

    /// <summary>
    /// Adds a blank row using the "btree" method, which is not unique by default.
    /// </summary>
    private void AddIndex() => _indexes.Add(new EditableIndex(string.Empty, string.Empty, "btree", false));

    private void RemoveIndex(int index)
    {
        if (index >= 0 && index < _indexes.Count)
        {
            _indexes.RemoveAt(index);
        }
    }

    /// <summary>
    /// Splits on commas, trims the entries, drops blanks and removes case-insensitive duplicates,
    /// keeping the first spelling. Example: "title, Title,, body " gives ["title", "body"]. Returns
    /// null rather than an empty list when nothing is left, and both callers rely on that.
    /// </summary>
    private static List<string>? SplitCsv(string? value)
    {
        var items = (value ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return items.Count == 0 ? null : items;
    }

    /// <summary>
    /// Returns null for null or whitespace; otherwise returns the trimmed text.
    /// </summary>
    private static string? EmptyToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returns the first value not in the set, judged by the set's own comparer. A null sequence
    /// yields null, which callers read as "all known".
    /// </summary>
    private static string? FirstUnknownField(IEnumerable<string>? values, ISet<string> fieldSet)
    {
        if (values is null)
        {
            return null;
        }

        return values.FirstOrDefault(value => !fieldSet.Contains(value));
    }

    /// <summary>
    /// Label for the empty "none" entry of the field selects; any other key is shown as typed.
    /// </summary>
    private string GetOptionalFieldLabel(string value) => string.IsNullOrWhiteSpace(value) ? L["Admin.ManagedTableEditor.NoneOption"] : value;

    /// <summary>
    /// Maps a stored scope value to its localized label; anything other than "app" shows the User
    /// label.
    /// </summary>
    private string GetScopeLabel(string value) => value switch
    {
        "app" => L["Admin.ManagedTableEditor.Scope.App"],
        _ => L["Admin.ManagedTableEditor.Scope.User"]
    };

    private string GetSharedPolicyLabel(string value) => value switch
    {
        "shared" => L["Admin.ManagedTableEditor.SharedPolicy.Shared"],
        _ => L["Admin.ManagedTableEditor.SharedPolicy.Private"]
    };

    private string GetMergeStrategyLabel(string value) => value switch
    {
        "additive" => L["Admin.ManagedTableEditor.MergeStrategy.Additive"],
        "append_only" => L["Admin.ManagedTableEditor.MergeStrategy.AppendOnly"],
        _ => L["Admin.ManagedTableEditor.MergeStrategy.LastWriteWins"]
    };

    private string GetHistoryModeLabel(string value) => value switch
    {
        "snapshot" => L["Admin.ManagedTableEditor.HistoryMode.Snapshot"],
        _ => L["Admin.ManagedTableEditor.HistoryMode.Off"]
    };

    /// <summary>
    /// Any store type not listed here, including "text", shows the Text label.
    /// </summary>
    private string GetStoreTypeLabel(string value) => value switch
    {
        "boolean" => L["Admin.ManagedTableEditor.StoreType.Boolean"],
        "integer" => L["Admin.ManagedTableEditor.StoreType.Integer"],
        "bigint" => L["Admin.ManagedTableEditor.StoreType.BigInt"],
        "double precision" => L["Admin.ManagedTableEditor.StoreType.Double"],
        "timestamptz" => L["Admin.ManagedTableEditor.StoreType.TimestampTz"],
        "jsonb" => L["Admin.ManagedTableEditor.StoreType.Jsonb"],
        _ => L["Admin.ManagedTableEditor.StoreType.Text"]
    };

    private string GetIndexMethodLabel(string value) => value switch
    {
        "hash" => L["Admin.ManagedTableEditor.IndexMethod.Hash"],
        "gin" => L["Admin.ManagedTableEditor.IndexMethod.Gin"],
        _ => L["Admin.ManagedTableEditor.IndexMethod.Btree"]
    };

    /// <summary>
    /// Outer div carrying the class, style and scope attribute, wrapping a vertical stack whose
    /// content is produced by RenderContent.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // A null Class leaves a trailing space after the fixed class name.
        builder.AddAttribute(1, "class", "sx-admin-managed-table-editor " + Class);
        builder.AddAttribute(2, "style", Style);
        builder.AddAttribute(3, ScopeAttribute);
        builder.OpenComponent<SxStack>(4);
        builder.AddComponentParameter(5, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(6, "Gap", ControlSize.Medium);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows an optional error bar, an info bar, then five sections separated by dividers. The
    /// error bar uses sequences 0–4 and everything after starts at 5, so the later frames keep the
    /// same sequence numbers whether or not the error bar is present.
    /// </summary>
    private void RenderContent(RenderTreeBuilder builder)
    {
        if (!string.IsNullOrWhiteSpace(_validationError))
        {
            builder.OpenComponent<SxMessageBar>(0);
            builder.AddComponentParameter(1, "Intent", MessageIntent.Error);
            builder.AddComponentParameter(2, "Dismissible", "true");
            // Dismissing clears the stored message, and the EventCallback re-renders this
            // component, which removes the bar.
            builder.AddComponentParameter(3, "OnDismiss", EventCallback.Factory.Create(this, () => { _validationError = null; }));
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, _validationError)));
            builder.CloseComponent();
        }

        builder.OpenComponent<SxMessageBar>(5);
        builder.AddComponentParameter(6, "Intent", MessageIntent.Info);
        builder.AddAttribute(7, "ChildContent", TextContent("Admin.ManagedTableEditor.SystemFieldsInfo"));
        builder.CloseComponent();

        // Each section is wrapped in a region, so sequence numbers inside it start from 0 without
        // clashing with the numbers used here.
        RenderSection(builder, 8, RenderBasicInformation);
        RenderDivider(builder, 9);
        RenderSection(builder, 10, RenderSyncBehavior);
        RenderDivider(builder, 11);
        RenderSection(builder, 12, RenderBusinessColumns);
        RenderDivider(builder, 13);
        RenderSection(builder, 14, RenderIndexes);
        RenderDivider(builder, 15);
        RenderSection(builder, 16, RenderOptionalSchemas);
    }

    private void RenderBasicInformation(RenderTreeBuilder builder)
    {
        // Namespace and table name are editable only on a new table that is not read-only. Scope
        // is disabled under the same rule, because the select is only given a Disabled flag.
        var lockIdentity = ReadOnly || !IsNewTable;

        RenderHeading(builder, 0, "Admin.ManagedTableEditor.BasicInformation");
        RenderGrid(builder, 1, Compact ? 1 : 2, ControlSize.Medium, content =>
        {
            RenderInput(content, 0, LocalizedText("Admin.ManagedTableEditor.Namespace"), "_default", _namespace,
                value => _namespace = value, required: true, readOnly: lockIdentity, disabled: lockIdentity);
            RenderInput(content, 1, LocalizedText("Admin.ManagedTableEditor.TableName"), "notes", _tableName,
                value => _tableName = value, required: true, readOnly: lockIdentity, disabled: lockIdentity);
            RenderSelect(content, 2, LocalizedText("Admin.ManagedTableEditor.Scope"), ScopeOptions, GetScopeLabel, _scope,
                value => _scope = value, disabled: lockIdentity);
            // Shared policy has no lock and no ReadOnly flag, so it stays editable on existing
            // tables.
            RenderSelect(content, 3, LocalizedText("Admin.ManagedTableEditor.SharedPolicy"), SharedPolicyOptions, GetSharedPolicyLabel, _sharedPolicy,
                value => _sharedPolicy = value);
            RenderInput(content, 4, LocalizedText("Admin.ManagedTableEditor.DisplayName"), LocalizedText("Admin.ManagedTableEditor.DisplayNamePlaceholder"), _displayName,
                value => _displayName = value, readOnly: ReadOnly);
            RenderInput(content, 5, LocalizedText("Admin.ManagedTableEditor.Description"), LocalizedText("Admin.ManagedTableEditor.DescriptionPlaceholder"), _description,
                value => _description = value, readOnly: ReadOnly);
        });
    }

    private void RenderSyncBehavior(RenderTreeBuilder builder)
    {
        RenderHeading(builder, 0, "Admin.ManagedTableEditor.SyncBehavior");
        RenderGrid(builder, 1, Compact ? 1 : 2, ControlSize.Medium, content =>
        {
            RenderSelect(content, 0, LocalizedText("Admin.ManagedTableEditor.MergeStrategy"), MergeStrategyOptions, GetMergeStrategyLabel, _mergeStrategy,
                value => _mergeStrategy = value);
            RenderSelect(content, 1, LocalizedText("Admin.ManagedTableEditor.HistoryMode"), HistoryModeOptions, GetHistoryModeLabel, _historyMode,
                value => _historyMode = value);
            // Both field selects list the current column keys, so renaming a column changes their
            // choices on the next render.
            RenderSelect(content, 2, LocalizedText("Admin.ManagedTableEditor.PrimaryDisplayField"), FieldOptions, GetOptionalFieldLabel, _primaryDisplayField,
                value => _primaryDisplayField = value);
            RenderSelect(content, 3, LocalizedText("Admin.ManagedTableEditor.DefaultSortField"), FieldOptions, GetOptionalFieldLabel, _defaultSortField,
                value => _defaultSortField = value);
            // Free text here is checked against the declared column keys only when Validate runs.
            RenderInput(content, 4, LocalizedText("Admin.ManagedTableEditor.SearchableFields"), LocalizedText("Admin.ManagedTableEditor.SearchableFieldsPlaceholder"), _searchableFields,
                value => _searchableFields = value);
            RenderInput(content, 5, LocalizedText("Admin.ManagedTableEditor.AdditiveFields"), LocalizedText("Admin.ManagedTableEditor.AdditiveFieldsPlaceholder"), _additiveFields,
                value => _additiveFields = value);
        });

        builder.OpenComponent<SxStack>(2);
        builder.AddComponentParameter(3, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(4, "Gap", ControlSize.Large);
        builder.AddComponentParameter(5, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(6, "Wrap", true);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
        {
            RenderCheckbox(content, 0, LocalizedText("Admin.ManagedTableEditor.DefaultSortDescending"), _defaultSortDescending,
                value => _defaultSortDescending = value);
            RenderCheckbox(content, 1, LocalizedText("Admin.ManagedTableEditor.EnableSoftDelete"), _softDelete,
                value => _softDelete = value);
            RenderCheckbox(content, 2, LocalizedText("Admin.ManagedTableEditor.EnableClockProtection"), _clockProtection,
                value => _clockProtection = value);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Heading, hint caption and a vertical stack of column rows, followed by the add button.
    /// </summary>
    private void RenderBusinessColumns(RenderTreeBuilder builder)
    {
        RenderHeading(builder, 0, "Admin.ManagedTableEditor.BusinessColumns");
        RenderCaption(builder, 1, "Admin.ManagedTableEditor.BusinessColumnsHint");

        builder.OpenComponent<SxStack>(2);
        builder.AddComponentParameter(3, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(4, "Gap", ControlSize.Small);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderColumnRows);
        builder.CloseComponent();
    }

    private void RenderColumnRows(RenderTreeBuilder builder)
    {
        for (var i = 0; i < _columns.Count; i++)
        {
            // The loop variable is shared across iterations, so each lambda captures its own copy
            // of the position. Without it, every handler would see the final value of i.
            var rowIndex = i;
            // Every row reuses the same sequence numbers, so rows are matched by position when
            // diffing. After a removal, the rows below it reuse the UI frames of the row above.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sx-admin-managed-table-editor__row");
            builder.AddAttribute(2, ScopeAttribute);
            RenderGrid(builder, 3, Compact ? 1 : 5, ControlSize.Small, row =>
            {
                RenderInput(row, 0, LocalizedText("Admin.ManagedTableEditor.FieldKey"), "title", _columns[rowIndex].FieldKey,
                    value => _columns[rowIndex].FieldKey = value);
                RenderSelect(row, 1, LocalizedText("Admin.ManagedTableEditor.StoreType"), StoreTypeOptions, GetStoreTypeLabel, _columns[rowIndex].StoreType,
                    value => _columns[rowIndex].StoreType = value);
                RenderCheckbox(row, 2, LocalizedText("Admin.ManagedTableEditor.Indexed"), _columns[rowIndex].Indexed,
                    value => _columns[rowIndex].Indexed = value);
                // Required can only be set while the table is new; on an existing table the
                // checkbox is disabled.
                RenderCheckbox(row, 3, LocalizedText("Admin.ManagedTableEditor.Required"), _columns[rowIndex].Required,
                    value => _columns[rowIndex].Required = value, disabled: !IsNewTable);
                RenderRowAction(row, 4, () => RemoveColumn(rowIndex));
            });
            builder.CloseElement();
        }

        // Sequences 4–6 differ from the loop's 0–3, so the add button is never mistaken for a row
        // when diffing.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, ScopeAttribute);
        RenderButton(builder, 6, "plus", "Admin.ManagedTableEditor.AddColumn", AddColumn);
        builder.CloseElement();
    }

    private void RenderIndexes(RenderTreeBuilder builder)
    {
        RenderHeading(builder, 0, "Admin.ManagedTableEditor.Indexes");
        RenderCaption(builder, 1, "Admin.ManagedTableEditor.IndexesHint");

        builder.OpenComponent<SxStack>(2);
        builder.AddComponentParameter(3, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(4, "Gap", ControlSize.Small);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderIndexRows);
        builder.CloseComponent();
    }

    /// <summary>
    /// Same layout as the column rows: one five-cell grid per index followed by an add button, with
    /// a captured position used for each row's handlers.
    /// </summary>
    private void RenderIndexRows(RenderTreeBuilder builder)
    {
        for (var i = 0; i < _indexes.Count; i++)
        {
            var rowIndex = i;
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sx-admin-managed-table-editor__row");
            builder.AddAttribute(2, ScopeAttribute);
            RenderGrid(builder, 3, Compact ? 1 : 5, ControlSize.Small, row =>
            {
                RenderInput(row, 0, LocalizedText("Admin.ManagedTableEditor.IndexName"), "notes_title_idx", _indexes[rowIndex].Name,
                    value => _indexes[rowIndex].Name = value);
                // Columns are entered as comma-separated text and split by SplitCsv when
                // validating and building the request.
                RenderInput(row, 1, LocalizedText("Admin.ManagedTableEditor.IndexColumns"), "title, updatedAtTicks", _indexes[rowIndex].Columns,
                    value => _indexes[rowIndex].Columns = value);
                RenderSelect(row, 2, LocalizedText("Admin.ManagedTableEditor.IndexMethod"), IndexMethodOptions, GetIndexMethodLabel, _indexes[rowIndex].Method,
                    value => _indexes[rowIndex].Method = value);
                RenderCheckbox(row, 3, LocalizedText("Admin.ManagedTableEditor.Unique"), _indexes[rowIndex].Unique,
                    value => _indexes[rowIndex].Unique = value);
                RenderRowAction(row, 4, () => RemoveIndex(rowIndex));
            });
            builder.CloseElement();
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, ScopeAttribute);
        RenderButton(builder, 6, "plus", "Admin.ManagedTableEditor.AddIndex", AddIndex);
        builder.CloseElement();
    }

    /// <summary>
    /// Two text areas whose contents are sent trimmed, or as null when blank.
    /// </summary>
    private void RenderOptionalSchemas(RenderTreeBuilder builder)
    {
        RenderHeading(builder, 0, "Admin.ManagedTableEditor.OptionalSchemas");
        RenderGrid(builder, 1, Compact ? 1 : 2, ControlSize.Medium, content =>
        {
            RenderTextArea(content, 0, LocalizedText("Admin.ManagedTableEditor.SchemaHint"), _schemaHint,
                value => _schemaHint = value);
            RenderTextArea(content, 1, LocalizedText("Admin.ManagedTableEditor.ExtrasSchema"), _extrasSchema,
                value => _extrasSchema = value);
        });
    }

    /// <summary>
    /// Wraps the content in a region and a vertical stack with a small gap, so the caller's
    /// sequence numbers and the content's own numbers stay separate.
    /// </summary>
    private static void RenderSection(RenderTreeBuilder builder, int sequence, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(2, "Gap", ControlSize.Small);
        builder.AddAttribute(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderDivider(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenComponent<SxDivider>(sequence);
        builder.CloseComponent();
    }

    /// <summary>
    /// Grid inside a region. The column count comes from the caller, which passes 1 when Compact is
    /// set.
    /// </summary>
    private static void RenderGrid(RenderTreeBuilder builder, int sequence, int columns, ControlSize gap, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxGrid>(0);
        builder.AddComponentParameter(1, "Columns", columns);
        builder.AddComponentParameter(2, "Gap", (ControlSize?)gap);
        builder.AddAttribute(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderHeading(RenderTreeBuilder builder, int sequence, string key)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxTypography>(0);
        builder.AddComponentParameter(1, "Variant", TypographyVariant.BodyStrong);
        builder.AddAttribute(2, "ChildContent", TextContent(key));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderCaption(RenderTreeBuilder builder, int sequence, string key)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxTypography>(0);
        builder.AddComponentParameter(1, "Variant", TypographyVariant.Caption);
        builder.AddComponentParameter(2, "Class", "sx-admin-text-muted");
        builder.AddAttribute(3, "ChildContent", TextContent(key));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The optional flags are emitted only when a value is passed, so inputs without them keep the
    /// child component's own defaults. The sequences for the flags stay fixed whether or not each
    /// one is present.
    /// </summary>
    private void RenderInput(RenderTreeBuilder builder, int sequence, string label, string? placeholder, string? value, Action<string> setter,
        bool? required = null, bool? readOnly = null, bool? disabled = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxInput>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Placeholder", placeholder);
        if (required.HasValue)
        {
            builder.AddComponentParameter(3, "Required", required.Value);
        }
        if (readOnly.HasValue)
        {
            builder.AddComponentParameter(4, "ReadOnly", readOnly.Value);
        }
        if (disabled.HasValue)
        {
            builder.AddComponentParameter(5, "Disabled", disabled.Value);
        }
        builder.AddComponentParameter(6, "Value", value);
        // Bind wraps the setter in an EventCallback owned by this component, so each edit
        // re-renders the editor, and derived lists such as FieldOptions update.
        builder.AddComponentParameter(7, "ValueChanged", Bind(setter));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Four-row text area that shows the JSON placeholder and binds through a setter, like the
    /// inputs.
    /// </summary>
    private void RenderTextArea(RenderTreeBuilder builder, int sequence, string label, string? value, Action<string> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxTextArea>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Placeholder", JsonSchemaPlaceholder);
        builder.AddComponentParameter(3, "Rows", (int?)4);
        builder.AddComponentParameter(4, "Value", value);
        builder.AddComponentParameter(5, "ValueChanged", Bind(setter));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// String-typed select: items are the stored values, and itemText maps each one to its label.
    /// Only Disabled is optional.
    /// </summary>
    private void RenderSelect(RenderTreeBuilder builder, int sequence, string label, IEnumerable<string> items, Func<string, string> itemText,
        string value, Action<string> setter, bool? disabled = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxSelect<string>>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Items", items);
        builder.AddComponentParameter(3, "ItemText", itemText);
        if (disabled.HasValue)
        {
            builder.AddComponentParameter(4, "Disabled", disabled.Value);
        }
        builder.AddComponentParameter(5, "Value", value);
        builder.AddComponentParameter(6, "ValueChanged", Bind(setter));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Checkbox bound through a setter. Disabled is sent only when it is given.
    /// </summary>
    private void RenderCheckbox(RenderTreeBuilder builder, int sequence, string label, bool value, Action<bool> setter, bool? disabled = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxCheckbox>(0);
        builder.AddComponentParameter(1, "Label", label);
        if (disabled.HasValue)
        {
            builder.AddComponentParameter(2, "Disabled", disabled.Value);
        }
        builder.AddComponentParameter(3, "Value", value);
        builder.AddComponentParameter(4, "ValueChanged", Bind(setter));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Remove button for one row, wrapped in a scoped action div.
    /// </summary>
    private void RenderRowAction(RenderTreeBuilder builder, int sequence, Action onRemove)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-admin-managed-table-editor__action");
        builder.AddAttribute(2, ScopeAttribute);
        RenderButton(builder, 3, "trash", "Admin.ManagedTableEditor.Remove", onRemove);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Small outline button with an icon and a localized label. It is disabled whenever ReadOnly is
    /// set, and the mouse event arguments are ignored.
    /// </summary>
    private void RenderButton(RenderTreeBuilder builder, int sequence, string icon, string labelKey, Action onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxButton>(0);
        builder.AddComponentParameter(1, "Appearance", ButtonAppearance.Outline);
        builder.AddComponentParameter(2, "Size", ControlSize.Small);
        builder.AddComponentParameter(3, "Disabled", ReadOnly);
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<SxIcon>(0);
            content.AddComponentParameter(1, "Name", icon);
            content.CloseComponent();
            // Plain space separating the icon from the label text.
            content.AddMarkupContent(2, " ");
            content.AddContent(3, LocalizedText(labelKey));
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The fragment looks up the text each time it renders, not when it is created.
    /// </summary>
    private RenderFragment TextContent(string key) => content => content.AddContent(0, LocalizedText(key));

    private string LocalizedText(string key) => L[key];

    /// <summary>
    /// Creates an EventCallback bound to this component for any value type, used by every input,
    /// select and checkbox.
    /// </summary>
    private EventCallback<T> Bind<T>(Action<T> setter) => EventCallback.Factory.Create(this, setter);

    /// <summary>
    /// Mutable form row for one business column, edited in place through the row bindings. A blank
    /// store type becomes "text".
    /// </summary>
    private sealed class EditableColumn
    {
        public EditableColumn(string fieldKey, string storeType, bool indexed, bool required)
        {
            FieldKey = fieldKey;
            StoreType = string.IsNullOrWhiteSpace(storeType) ? "text" : storeType;
            Indexed = indexed;
            Required = required;
        }

        public string FieldKey { get; set; }

        public string StoreType { get; set; }

        public bool Indexed { get; set; }

        public bool Required { get; set; }
    }

    /// <summary>
    /// Mutable form row for one index. Name and the comma-separated column text may be null, and a
    /// blank method becomes "btree".
    /// </summary>
    private sealed class EditableIndex
    {
        public EditableIndex(string? name, string? columns, string method, bool unique)
        {
            Name = name;
            Columns = columns;
            Method = string.IsNullOrWhiteSpace(method) ? "btree" : method;
            Unique = unique;
        }

        public string? Name { get; set; }

        public string? Columns { get; set; }

        public string Method { get; set; }

        public bool Unique { get; set; }
    }
}

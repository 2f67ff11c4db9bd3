/*
 * Backs an admin data-browser page that shows rows whose fields live in a JSON document, read per
 * column by field key. Cell values are classified as identifier or temporal. Temporal values are
 * normalised to UTC, converted into the selected display time zone, and shown as a relative age or
 * a date with a time line. The GridCellDisplay record these helpers return carries text, tooltip
 * and flags, and those flags drive the CSS class choices. ProvideGridItemsAsync turns the grid's
 * virtualised page requests into calls on GridItemsProvider, recording the total count and
 * first-page preview rows before re-rendering. User columns resolve ids through UserDirectory for
 * labels, avatars and tooltips, and fall back to an abbreviated id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Blazor.Components.Admin.Pages;

public partial class SxAdminDataBrowserPage : LocalizedComponentBase
{
    [Inject] private IServiceProvider Services { get; set; } = default!;

    [Parameter] public bool VirtualizeGrid { get; set; } = true;

    private static readonly string[] SourceOptions = new[] { "all", "user", "app" };
    /// <summary>
    /// Holds the items of the page that starts at index 0. It is replaced only by a request
    /// starting at index 0, and cleared when no namespace or table is selected.
    /// </summary>
    private List<DataRow> _previewRows = [];
    /// <summary>
    /// Used together with _displayTimeZoneLabel by BuildDateTimeDisplay. The zone converts values,
    /// and the label is only appended to tooltips, so the two must be set in step.
    /// </summary>
    private TimeZoneInfo _displayTimeZone = TimeZoneInfo.Utc;
    private string _displayTimeZoneLabel = "UTC";
    private string _rowDetailTab = "data";

    /// <summary>
    /// Null and missing values show as an em dash and strings lose their quotes. Numbers, objects
    /// and arrays keep their raw JSON text, so 1.50 stays "1.50" and an object keeps its braces.
    /// </summary>
    private static string FormatGridValue(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.Undefined or JsonValueKind.Null => "—",
            JsonValueKind.String => value.GetString() ?? "—",
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.Object or JsonValueKind.Array => value.GetRawText(),
            _ => value.ToString()
        };
    }

    /// <summary>
    /// Builds the whole cell display just to read its tooltip, so each call repeats the JSON
    /// parsing behind it.
    /// </summary>
    private string GetGridCellTooltip(DataRow row, TableColumnInfo column)
    {
        return BuildGridCellDisplay(row, column).Tooltip;
    }

    private string GetGridCellContainerClass(TableColumnInfo column, GridCellDisplay cell)
    {
        // Starts from the base class and adds one modifier per flag. For example, a timestamp
        // display (Compact, Multiline, with secondary text) yields base plus multiline, compact
        // and stacked.
        var classes = new List<string> { "sx-admin-data-grid-text-block" };

        if (cell.Multiline)
            classes.Add("sx-admin-data-grid-text-block--multiline");

        if (cell.Compact)
            classes.Add("sx-admin-data-grid-text-block--compact");

        if (cell.Monospace)
            classes.Add("sx-admin-data-grid-text-block--mono");

        if (cell.SecondaryText != null)
            classes.Add("sx-admin-data-grid-text-block--stacked");

        return string.Join(" ", classes);
    }

    private string GetGridCellPrimaryClass(TableColumnInfo column, GridCellDisplay cell)
    {
        var classes = new List<string> { "sx-admin-data-grid-text" };

        // Monospace cells get both mono and id classes and never the clamp. Only non-mono cells
        // whose StoreType equals "text" (ignoring case) are clamped.
        if (cell.Monospace)
        {
            classes.Add("sx-admin-data-grid-text--mono");
            classes.Add("sx-admin-data-grid-text--id");
        }
        else if (string.Equals(column.StoreType, "text", StringComparison.OrdinalIgnoreCase))
        {
            classes.Add("sx-admin-data-grid-text--clamp");
        }

        if (cell.Compact)
            classes.Add("sx-admin-data-grid-text--compact");

        return string.Join(" ", classes);
    }

    /// <summary>
    /// Parses the full row JSON on every call. It returns false for blank input, malformed JSON
    /// (the exception is swallowed), a non-object root, or a missing key; the key lookup is
    /// case-sensitive.
    /// </summary>
    private static bool TryGetColumnValue(string? dataJson, TableColumnInfo column, out JsonElement property)
    {
        property = default;
        if (string.IsNullOrWhiteSpace(dataJson))
            return false;

        try
        {
            using var document = JsonDocument.Parse(dataJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return false;

            if (!document.RootElement.TryGetProperty(column.FieldKey, out var value))
                return false;

            // Clone is required because the JsonDocument is disposed when the using scope ends,
            // and an uncloned element would point into released memory.
            property = value.Clone();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsIdentifierField(TableColumnInfo column)
    {
        // A case-insensitive suffix match, so keys such as "orderId", "ORDERID" or "order_id" all
        // count as identifiers.
        var fieldKey = column.FieldKey;
        return fieldKey.EndsWith("Id", StringComparison.OrdinalIgnoreCase)
               || fieldKey.EndsWith("_id", StringComparison.OrdinalIgnoreCase)
               || string.Equals(fieldKey, "id", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTemporalField(TableColumnInfo column)
    {
        // A store type containing "timestamp" anywhere (for example "timestamp with time zone")
        // qualifies, as does any key ending in "Ticks".
        return column.StoreType.Trim().ToLowerInvariant().Contains("timestamp", StringComparison.Ordinal)
               || column.FieldKey.EndsWith("Ticks", StringComparison.OrdinalIgnoreCase);
    }

    private bool TryGetTemporalDisplay(TableColumnInfo column, JsonElement property, out GridCellDisplay display)
    {
        if (TryGetDateTimeValue(column, property, out var value))
        {
            display = BuildDateTimeDisplay(value);
            return true;
        }

        // On failure the out value is still a usable em-dash display, so callers can render it
        // without checking the result.
        display = new GridCellDisplay("—");
        return false;
    }

    /// <summary>
    /// Tries, in order: string parsing for timestamp columns, then Unix milliseconds for numeric
    /// timestamp columns, then raw ticks for keys ending in "Ticks". Each path that fails falls
    /// through to the next.
    /// </summary>
    private static bool TryGetDateTimeValue(TableColumnInfo column, JsonElement property, out DateTime value)
    {
        if (column.StoreType.Trim().ToLowerInvariant().Contains("timestamp", StringComparison.OrdinalIgnoreCase))
        {
            if (property.ValueKind == JsonValueKind.String)
            {
                // AssumeUniversal makes a string without an offset count as UTC. A string with an
                // offset is converted to UTC through UtcDateTime.
                if (DateTimeOffset.TryParse(property.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
                {
                    value = parsed.UtcDateTime;
                    return true;
                }

                // Reached only when DateTimeOffset parsing rejects the string. SpecifyKind below
                // guarantees a Utc kind on the result.
                if (DateTime.TryParse(property.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var legacy))
                {
                    value = DateTime.SpecifyKind(legacy, DateTimeKind.Utc);
                    return true;
                }
            }
            else if (property.ValueKind == JsonValueKind.Number && property.TryGetInt64(out var unixMilliseconds))
            {
                try
                {
                    value = DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds).UtcDateTime;
                    return true;
                }
                catch
                {
                }
            }
        }

        // Ticks count 100-nanosecond steps from year 1. A negative count or one past
        // DateTime.MaxValue makes the constructor throw, and then the method reports failure.
        if (column.FieldKey.EndsWith("Ticks", StringComparison.OrdinalIgnoreCase)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetInt64(out var ticks))
        {
            try
            {
                value = new DateTime(ticks, DateTimeKind.Utc);
                return true;
            }
            catch
            {
            }
        }

        value = default;
        return false;
    }

    private GridCellDisplay BuildDateTimeDisplay(DateTime? value)
    {
        if (!value.HasValue)
            return new GridCellDisplay("—", null, "—");

        // An Unspecified kind is treated as already UTC rather than local, which matches how the
        // parsers above produce their values.
        var utcValue = value.Value.Kind switch
        {
            DateTimeKind.Utc => value.Value,
            DateTimeKind.Local => value.Value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value.Value, DateTimeKind.Utc)
        };

        // Both the value and the current time are converted to the display zone, so age is
        // measured between the two local readings.
        var localTime = TimeZoneInfo.ConvertTimeFromUtc(utcValue, _displayTimeZone);
        var currentTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _displayTimeZone);
        var age = currentTime - localTime;

        // Worked cases: an age of 30 seconds shows "just now". 90 seconds gives minutes-ago with
        // 1, and 59m59s gives 59. 3h20m gives hours-ago with 3. A future value (negative age) or
        // an age of 24 hours or more falls through to the yyyy-MM-dd date.
        var primaryText = age >= TimeSpan.Zero && age < TimeSpan.FromMinutes(1)
            ? L["Admin.DataBrowser.Time.JustNow"]
            : age >= TimeSpan.Zero && age < TimeSpan.FromHours(1)
                ? L["Admin.DataBrowser.Time.MinutesAgo", Math.Max(1, (int)Math.Floor(age.TotalMinutes))]
                : age >= TimeSpan.Zero && age < TimeSpan.FromHours(24)
                    ? L["Admin.DataBrowser.Time.HoursAgo", Math.Max(1, (int)Math.Floor(age.TotalHours))]
                    : localTime.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture);

        // The secondary line always shows HH:mm, even for relative ages. The tooltip adds seconds
        // and the zone label for the exact value.
        var secondaryText = localTime.ToString("HH:mm", CultureInfo.CurrentCulture);
        var tooltip = $"{localTime:yyyy-MM-dd HH:mm:ss} {_displayTimeZoneLabel}";

        // Compact and Multiline make GetGridCellContainerClass add its compact and multiline
        // modifiers. The non-null secondary text also adds the stacked modifier.
        return new GridCellDisplay(primaryText, secondaryText, tooltip, Compact: true, Multiline: true);
    }

    private string GetDateTimeTooltip(DateTime? value)
    {
        return BuildDateTimeDisplay(value).Tooltip;
    }

    /// <summary>
    /// Any lookup failure, such as an unknown id, an invalid id or a null argument, is caught and
    /// yields UTC, so a bad setting never breaks rendering.
    /// </summary>
    private static TimeZoneInfo ResolveTimeZone(string timezoneId)
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(timezoneId);
        }
        catch
        {
            return TimeZoneInfo.Utc;
        }
    }

    /// <summary>
    /// Empty input becomes "{}", valid JSON is re-serialised with indentation, and text that fails
    /// to parse is returned unchanged.
    /// </summary>
    private static string FormatJson(string json)
    {
        if (string.IsNullOrEmpty(json))
            return "{}";

        try
        {
            var jsonObj = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(json);
            var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
            return System.Text.Json.JsonSerializer.Serialize(jsonObj, options);
        }
        catch
        {
            return json;
        }
    }

    /// <summary>
    /// Joins every filter and sort setting with "|" so that any change to them produces a different
    /// key. Null and empty values map to the same empty segment.
    /// </summary>
    private string GetGridStateKey()
    {
        const string separator = "|";
        ReadOnlySpan<string> values =
        [
            SelectedNamespace ?? string.Empty,
            SelectedTable ?? string.Empty,
            UserIdFilter ?? string.Empty,
            RowIdFilter ?? string.Empty,
            SourceFilter ?? string.Empty,
            SearchText ?? string.Empty,
            StructuredField ?? string.Empty,
            StructuredOperator ?? string.Empty,
            StructuredValue ?? string.Empty,
            SortField ?? string.Empty,
            SortDescending ? "desc" : "asc",
            IncludeDeleted ? "1" : "0"
        ];

        return string.Join(separator, values);
    }

    private async ValueTask<SxGridItemsProviderResult<DataRow>> ProvideGridItemsAsync(SxGridItemsProviderRequest<DataRow> request)
    {
        // Without a provider or a selected namespace and table, the grid is marked loaded with
        // zero rows and the preview is cleared, so the empty state shows instead of a spinner.
        if (GridItemsProvider == null || string.IsNullOrWhiteSpace(SelectedNamespace) || string.IsNullOrWhiteSpace(SelectedTable))
        {
            _gridHasLoaded = true;
            _gridTotalCount = 0;
            _previewRows = [];
            await InvokeAsync(StateHasChanged);
            return SxGridItemsProviderResult<DataRow>.From(new List<DataRow>(), 0);
        }

        // When the grid column maps to a known field, its direction wins; SortByAscending true
        // becomes descending false. Otherwise the field is null and the page's own SortDescending
        // is sent.
        var resolvedSortField = ResolveGridSortField(request.SortByColumn);
        var requestPage = new AdminDataGridRequest(
            request.StartIndex,
            request.Count ?? DefaultGridRequestSize,
            resolvedSortField,
            resolvedSortField is null ? SortDescending : !request.SortByAscending);

        // The grid's cancellation token is passed through. If the call is cancelled or throws, the
        // state fields below are left as they were.
        var page = await GridItemsProvider(requestPage, request.CancellationToken);
        _gridHasLoaded = true;
        _gridTotalCount = page.TotalCount;

        // Later pages leave the preview alone, so it always reflects the first rows of the current
        // query.
        if (request.StartIndex == 0)
            _previewRows = page.Items.ToList();

        await InvokeAsync(StateHasChanged);
        // TotalCount is capped at int.MaxValue before the cast, because the grid result takes an
        // int and a larger count would otherwise overflow.
        return SxGridItemsProviderResult<DataRow>.From(page.Items, (int)Math.Min(page.TotalCount, int.MaxValue));
    }

    /// <summary>
    /// Takes only the first property of the column's sort expression and maps it to the camel-case
    /// field name sent with the request. Any property outside the five listed gives null, which
    /// falls back to the page sort.
    /// </summary>
    private string? ResolveGridSortField(SxColumnBase<DataRow>? column)
    {
        var sort = column?.SortBy;
        if (sort is null)
            return null;

        var propertyName = sort.ToPropertyList(true).FirstOrDefault().PropertyName;

        return propertyName switch
        {
            "RowId" => "rowId",
            "UserId" => "userId",
            "Ts" => "ts",
            "ServerTs" => "serverTs",
            "Source" => "source",
            _ => null
        };
    }

    /// <summary>
    /// Sequence numbers restart at 0 inside each nested RenderFragment because every fragment has
    /// its own sequence space. They must stay constant per call site for diffing to work.
    /// </summary>
    private RenderFragment GridLoadingContent => builder =>
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddAttribute(1, nameof(SxStack.Orientation), StackOrientation.Horizontal);
        builder.AddAttribute(2, nameof(SxStack.Gap), ControlSize.Small);
        builder.AddAttribute(3, nameof(SxStack.VerticalAlignment), VerticalAlignment.Center);
        builder.AddAttribute(4, nameof(SxStack.Class), "sx-admin-data-stage-state");
        builder.AddAttribute(5, nameof(SxStack.ChildContent), (RenderFragment)(contentBuilder =>
        {
            contentBuilder.OpenComponent<SxProgressRing>(0);
            contentBuilder.AddAttribute(1, "Size", ControlSize.Small);
            contentBuilder.CloseComponent();

            contentBuilder.OpenComponent<SxTypography>(2);
            contentBuilder.AddAttribute(3, nameof(SxTypography.ChildContent), (RenderFragment)(textBuilder =>
            {
                textBuilder.AddContent(0, L["Admin.DataBrowser.Loading"]);
            }));
            contentBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Builds the same stage-state container as the loading content, but stacked vertically with an
    /// icon above the localised no-data text.
    /// </summary>
    private RenderFragment GridEmptyContent => builder =>
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddAttribute(1, nameof(SxStack.Orientation), StackOrientation.Vertical);
        builder.AddAttribute(2, nameof(SxStack.Gap), ControlSize.Medium);
        builder.AddAttribute(3, nameof(SxStack.HorizontalAlignment), HorizontalAlignment.Center);
        builder.AddAttribute(4, nameof(SxStack.Class), "sx-admin-data-stage-state");
        builder.AddAttribute(5, nameof(SxStack.ChildContent), (RenderFragment)(contentBuilder =>
        {
            contentBuilder.OpenComponent<SxIcon>(0);
            contentBuilder.AddAttribute(1, nameof(SxIcon.Name), "table-list"); 
            contentBuilder.AddAttribute(2, nameof(SxIcon.Style), "font-size: 2.5rem; color: var(--sx-color-neutral-foreground-3);");
            contentBuilder.CloseComponent();

            contentBuilder.OpenComponent<SxTypography>(3);
            contentBuilder.AddAttribute(4, nameof(SxTypography.Variant), TypographyVariant.Body);
            contentBuilder.AddAttribute(5, nameof(SxTypography.Class), "sx-admin-text-muted");
            contentBuilder.AddAttribute(6, nameof(SxTypography.ChildContent), (RenderFragment)(textBuilder =>
            {
                textBuilder.AddContent(0, L["Admin.DataBrowser.NoData"]);
            }));
            contentBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    };

    private Task HandleUserFilterTextChanged(string? value)
    {
        // Forwards the typed text to the parent's callback; this page keeps no filter text of its
        // own.
        return OnUserFilterTextChanged.InvokeAsync(value);
    }

    /// <summary>
    /// Values of six characters or fewer, or blank ones, are returned unchanged. Longer ones keep
    /// two characters at each end, so "abcdef12" becomes "ab..12".
    /// </summary>
    private static string AbbreviateIdentifier(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length <= 6)
            return value;

        return value[..2] + ".." + value[^2..];
    }

    /// <summary>
    /// Priority is DisplayName, then Username, then the raw UserId. Blank or whitespace-only names
    /// are skipped.
    /// </summary>
    private static string GetUserSuggestionLabel(UserFilterSuggestion suggestion)
    {
        if (!string.IsNullOrWhiteSpace(suggestion.DisplayName))
            return suggestion.DisplayName;

        if (!string.IsNullOrWhiteSpace(suggestion.Username))
            return suggestion.Username!;

        return suggestion.UserId;
    }

    private static string GetUserAvatarName(UserFilterSuggestion suggestion)
    {
        return GetUserSuggestionLabel(suggestion);
    }

    /// <summary>
    /// A friendly label is used only when it differs from the id. A directory entry whose label
    /// falls back to UserId still shows the abbreviated id.
    /// </summary>
    private string GetUserDisplayText(string userId)
    {
        if (UserDirectory != null &&
            UserDirectory.TryGetValue(userId, out var suggestion))
        {
            var label = GetUserSuggestionLabel(suggestion);
            if (!string.IsNullOrWhiteSpace(label) &&
                !string.Equals(label, suggestion.UserId, StringComparison.Ordinal))
            {
                return label;
            }
        }

        return AbbreviateIdentifier(userId);
    }

    private string GetUserTextClass(string userId)
    {
        var display = GetUserDisplayText(userId);
        var classes = new List<string> { "sx-admin-data-user-text" };

        // Detects the raw-id case by comparing with the abbreviation. A friendly name that happens
        // to equal the abbreviation would also get id styling.
        if (string.Equals(display, AbbreviateIdentifier(userId), StringComparison.Ordinal))
        {
            // It's the raw ID, apply mono and id grid classes
            classes.Add("sx-admin-data-grid-text--mono");
            classes.Add("sx-admin-data-grid-text--id");
        }
        else
        {
            // It's the friendly name, apply compact class
            classes.Add("sx-admin-data-grid-text--compact");
        }

        return string.Join(" ", classes);
    }

    /// <summary>
    /// Returns null both for unknown users and for directory entries without an avatar, so callers
    /// cannot tell the two apart.
    /// </summary>
    private string? GetUserAvatarUrl(string userId)
    {
        if (UserDirectory == null ||
            !UserDirectory.TryGetValue(userId, out var suggestion))
        {
            return null;
        }

        return suggestion.AvatarUrl;
    }

    private string GetUserAvatarName(string userId)
    {
        if (UserDirectory != null &&
            UserDirectory.TryGetValue(userId, out var suggestion))
        {
            return GetUserAvatarName(suggestion);
        }

        return AbbreviateIdentifier(userId);
    }

    /// <summary>
    /// Collects label, email and id, then removes duplicates with an ordinal comparison. A label
    /// that fell back to UserId appears once, and a user not in the directory shows the full raw
    /// id.
    /// </summary>
    private string GetUserCellTooltip(string userId)
    {
        if (UserDirectory != null &&
            UserDirectory.TryGetValue(userId, out var suggestion))
        {
            var details = new List<string>();
            var label = GetUserSuggestionLabel(suggestion);

            if (!string.IsNullOrWhiteSpace(label))
                details.Add(label);

            if (!string.IsNullOrWhiteSpace(suggestion.Email) &&
                !details.Contains(suggestion.Email))
            {
                details.Add(suggestion.Email);
            }

            if (!string.IsNullOrWhiteSpace(suggestion.UserId))
                details.Add(suggestion.UserId);

            return string.Join(" • ", details.Distinct(StringComparer.Ordinal));
        }

        return userId;
    }

    /// <summary>
    /// Produces physical ticks, logical counter and node id separated by slashes.
    /// </summary>
    private static string FormatSyncVersion(SyncVersionInfo syncVersion)
    {
        return $"{syncVersion.PhysicalTicksUtc}/{syncVersion.LogicalCounter}/{syncVersion.NodeId}";
    }

    /// <summary>
    /// Renders an avatar beside a two-line block: the friendly label, then the abbreviated id with
    /// the full id kept in the title attribute.
    /// </summary>
    private RenderFragment<UserFilterSuggestion> RenderUserSuggestion => suggestion => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-admin-data-user-suggestion");

        builder.OpenComponent<SxAvatar>(2);
        builder.AddAttribute(3, nameof(SxAvatar.Name), GetUserAvatarName(suggestion));
        builder.AddAttribute(4, nameof(SxAvatar.Src), suggestion.AvatarUrl);
        builder.AddAttribute(5, nameof(SxAvatar.Size), ControlSize.XSmall);
        builder.AddAttribute(6, nameof(SxAvatar.Class), "sx-admin-data-user-suggestion-avatar");
        builder.CloseComponent();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "sx-admin-data-user-suggestion-main");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "sx-admin-data-user-suggestion-label");
        builder.AddContent(11, GetUserSuggestionLabel(suggestion));
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "sx-admin-data-user-suggestion-id");
        builder.AddAttribute(14, "title", suggestion.UserId);
        builder.AddContent(15, AbbreviateIdentifier(suggestion.UserId));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Only PrimaryText is required. The flags default to false, and a null SecondaryText keeps the
    /// stacked class off.
    /// </summary>
    private sealed record GridCellDisplay(
        string PrimaryText,
        string? SecondaryText = null,
        string? Tooltip = null,
        bool Monospace = false,
        bool Compact = false,
        bool Multiline = false);
}

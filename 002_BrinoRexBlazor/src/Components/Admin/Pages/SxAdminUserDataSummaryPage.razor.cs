/*
 * Renders an admin view of one user's stored data by building the Blazor render tree by hand. The
 * outer div shows one of three states, chosen from the Loading and Summary parameters, and Loading
 * wins over Summary. The summary state shows an overview card and a tables card. The overview card
 * holds the user header, totals taken from the namespaces, and either the profile fields or an
 * info bar. The tables card lists each namespace's tables as buttons that raise OnNavigateToTable,
 * while the back buttons raise OnNavigateBack. Small static helpers each open their own region, so
 * the sequence numbers inside them start again at zero.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Identity.Admin.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Components.Admin.Pages;

/// <summary>
/// Every view is produced in BuildRenderTree and its helpers, and each piece of visible text is
/// looked up by key through L or taken from the summary data.
/// </summary>
public class SxAdminUserDataSummaryPage : LocalizedComponentBase
{
    /// <summary>
    /// Added as a value-less attribute on every plain HTML element this class opens, but never
    /// passed to the Sx components.
    /// </summary>
    private const string ScopeAttribute = "brinorex-blazor";
    private const string MutedClass = "sx-admin-text-muted";

    [Parameter] public bool Loading { get; set; }
    [Parameter] public UserDataSummary? Summary { get; set; }
    [Parameter] public EventCallback OnNavigateBack { get; set; }
    /// <summary>
    /// The tuple carries the namespace and table name of the table button that was clicked.
    /// </summary>
    [Parameter] public EventCallback<(string Namespace, string TableName)> OnNavigateToTable { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public string? Style { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Plain string concatenation, so a null Class leaves the base class name followed by a
        // trailing space.
        builder.AddAttribute(1, "class", "sx-admin-user-data-summary " + Class);
        builder.AddAttribute(2, "style", Style);
        builder.AddAttribute(3, ScopeAttribute);

        // Loading is tested first, so a Summary that is already set stays hidden while Loading is
        // true.
        if (Loading)
        {
            // The three branches use distinct sequence numbers 4, 5 and 6, so the diff treats a
            // switch between states as a different frame and does not patch one view into another.
            RenderLoading(builder, 4);
        }
        else if (Summary == null)
        {
            RenderNotFound(builder, 5);
        }
        else
        {
            RenderSummary(builder, 6, Summary);
        }

        builder.CloseElement();
    }

    private void RenderLoading(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(2, "Gap", ControlSize.Small);
        builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
        // Child content is passed as a RenderFragment lambda, which runs later against its own
        // builder with its own sequence numbering.
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<SxProgressRing>(0);
            content.AddComponentParameter(1, "Size", ControlSize.Small);
            content.CloseComponent();
            // A single-space markup node between children, used throughout this class to separate
            // siblings the way whitespace would in markup.
            content.AddMarkupContent(2, " ");
            AddTypography(content, 3, null, null, L["Admin.UserDataSummary.Loading"]);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderNotFound(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(2, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(3, "HorizontalAlignment", HorizontalAlignment.Center);
        builder.AddComponentParameter(4, "Class", "sx-admin-user-data-empty");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
        {
            AddIcon(content, 0, "database", "sx-admin-user-data-empty-icon");
            content.AddMarkupContent(1, " ");
            AddTypography(content, 2, TypographyVariant.H4, null, L["Admin.UserDataSummary.NotFound"]);
            content.AddMarkupContent(3, " ");
            AddTypography(content, 4, TypographyVariant.Body, MutedClass, L["Admin.UserDataSummary.NotFoundDesc"]);
            content.AddMarkupContent(5, " ");
            AddBackButton(content, 6);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderSummary(RenderTreeBuilder builder, int sequence, UserDataSummary summary)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(2, "Gap", ControlSize.Large);
        // The overview card and the tables card are rendered from the same summary instance
        // captured by the lambda.
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            RenderOverviewCard(content, 0, summary);
            content.AddMarkupContent(1, " ");
            RenderTablesCard(content, 2, summary);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderOverviewCard(RenderTreeBuilder builder, int sequence, UserDataSummary summary)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxCard>(0);
        builder.AddComponentParameter(1, "Flat", true);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<SxStack>(0);
            card.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
            card.AddComponentParameter(2, "Gap", ControlSize.Medium);
            card.AddAttribute(3, "ChildContent", (RenderFragment)(body =>
            {
                RenderUserHeader(body, 0, summary);
                body.AddMarkupContent(1, " ");

                body.OpenElement(2, "div");
                body.AddAttribute(3, "class", "sx-admin-user-data-stats-grid");
                body.AddAttribute(4, ScopeAttribute);
                // The totals are recomputed on every render. For example, two namespaces with 3
                // and 1 tables holding 10 and 5 rows show Namespaces 2, Tables 4 and Total rows
                // 15.
                AddStatCard(body, 5, L["Admin.UserDataSummary.Namespaces"], summary.Namespaces.Count);
                body.AddMarkupContent(6, " ");
                AddStatCard(body, 7, L["Admin.UserDataSummary.Tables"], summary.Namespaces.Sum(x => x.Tables.Count));
                body.AddMarkupContent(8, " ");
                AddStatCard(body, 9, L["Admin.UserDataSummary.TotalRows"], summary.Namespaces.Sum(x => x.TotalRows));
                body.CloseElement();

                // Without a profile, an info message bar replaces the profile grid. The two
                // branches use the separate sequence ranges 10–19 and 20–22, so neither is patched
                // into the other.
                if (summary.Profile != null)
                {
                    var profile = summary.Profile;
                    body.OpenElement(10, "div");
                    body.AddAttribute(11, "class", "sx-admin-user-data-profile-grid");
                    body.AddAttribute(12, ScopeAttribute);
                    AddProfileField(body, 13, L["Admin.UserDataSummary.PreferredLanguage"], profile.PreferredLanguage);
                    body.AddMarkupContent(14, " ");
                    AddProfileField(body, 15, L["Admin.UserDataSummary.Theme"], profile.ThemePreference);
                    body.AddMarkupContent(16, " ");
                    AddProfileField(body, 17, L["Admin.UserDataSummary.Timezone"], profile.Timezone);
                    body.AddMarkupContent(18, " ");
                    // The nullable offset is turned into its UTC DateTime before formatting, so a
                    // missing value shows as a dash and a present one is shown in UTC rather than
                    // in local time.
                    AddProfileField(body, 19, L["Admin.UserDataSummary.ProfileUpdatedAt"], FormatDateTime(profile.UpdatedAt?.UtcDateTime));
                    body.CloseElement();
                }
                else
                {
                    body.OpenComponent<SxMessageBar>(20);
                    body.AddComponentParameter(21, "Intent", MessageIntent.Info);
                    body.AddAttribute(22, "ChildContent", (RenderFragment)(message =>
                    {
                        message.AddContent(0, L["Admin.UserDataSummary.NoProfile"]);
                    }));
                    body.CloseComponent();
                }
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderUserHeader(RenderTreeBuilder builder, int sequence, UserDataSummary summary)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(2, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<SxAvatar>(0);
            // AvatarUrl is null when there is no profile, and the avatar then has only the display
            // name from GetDisplayName to work with.
            header.AddComponentParameter(1, "Src", summary.Profile?.AvatarUrl);
            header.AddComponentParameter(2, "Name", GetDisplayName());
            header.AddComponentParameter(3, "Size", ControlSize.XLarge);
            header.CloseComponent();
            header.AddMarkupContent(4, " ");

            header.OpenElement(5, "div");
            header.AddAttribute(6, ScopeAttribute);
            // The same fallback name is used for the heading as for the avatar, so the two always
            // agree.
            AddTypography(header, 7, TypographyVariant.H4, null, GetDisplayName());
            header.AddMarkupContent(8, " ");
            AddTypography(header, 9, TypographyVariant.Body, MutedClass, L["Admin.UserDataSummary.UserId"]);
            header.AddMarkupContent(10, " ");
            AddTypography(header, 11, TypographyVariant.Caption, "sx-admin-user-data-mono", summary.UserId);
            header.CloseElement();

            header.AddMarkupContent(12, " ");
            header.OpenComponent<SxSpacer>(13);
            header.CloseComponent();
            header.AddMarkupContent(14, " ");
            // This back button and the one in the not-found view both raise OnNavigateBack.
            AddBackButton(header, 15);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderTablesCard(RenderTreeBuilder builder, int sequence, UserDataSummary summary)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxCard>(0);
        builder.AddComponentParameter(1, "Flat", true);
        builder.AddAttribute(2, "Header", (RenderFragment)(header =>
        {
            AddTypography(header, 0, TypographyVariant.H5, null, L["Admin.UserDataSummary.TablesHeader"]);
        }));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            // With no namespaces the card body is only a muted line and the method returns early.
            // The line uses sequence 0 and the stack uses 1–4, so the two layouts never share a
            // frame.
            if (summary.Namespaces.Count == 0)
            {
                AddTypography(content, 0, TypographyVariant.Body, MutedClass, L["Admin.UserDataSummary.NoRows"]);
                return;
            }

            content.OpenComponent<SxStack>(1);
            content.AddComponentParameter(2, "Orientation", StackOrientation.Vertical);
            content.AddComponentParameter(3, "Gap", ControlSize.Medium);
            content.AddAttribute(4, "ChildContent", (RenderFragment)(list =>
            {
                // Every namespace is rendered at sequence 0, the same way a loop in markup works.
                // Each call opens its own region and no key is set, so items are matched by their
                // position between renders.
                foreach (var ns in summary.Namespaces)
                {
                    RenderNamespace(list, 0, ns);
                }
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderNamespace(RenderTreeBuilder builder, int sequence, UserNamespaceData ns)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-admin-user-data-namespace");
        builder.AddAttribute(2, ScopeAttribute);

        builder.OpenComponent<SxStack>(3);
        builder.AddComponentParameter(4, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(5, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(6, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenElement(0, "div");
            header.AddAttribute(1, ScopeAttribute);
            AddTypography(header, 2, TypographyVariant.BodyStrong, null, ns.Namespace);
            header.AddMarkupContent(3, " ");
            // The localized row-count text is formatted with the namespace's TotalRows as its
            // argument.
            AddTypography(header, 4, TypographyVariant.Caption, MutedClass, L["Admin.UserDataSummary.NamespaceRows", ns.TotalRows]);
            header.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(8, " ");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "sx-admin-user-data-table-list");
        builder.AddAttribute(11, ScopeAttribute);
        // A namespace with no tables still renders its header and an empty list div.
        foreach (var table in ns.Tables)
        {
            RenderTableItem(builder, 12, ns, table);
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderTableItem(RenderTreeBuilder builder, int sequence, UserNamespaceData ns, UserTableData table)
    {
        builder.OpenRegion(sequence);
        // Each table is a native button with type "button", so clicking it never submits an
        // enclosing form.
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "sx-admin-user-data-table-item");
        // The lambda captures this item's ns and table, so each button reports its own pair.
        // Because the component is the receiver, it re-renders after the callback finishes.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => OnNavigateToTable.InvokeAsync((ns.Namespace, table.TableName)))));
        builder.AddAttribute(4, ScopeAttribute);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sx-admin-user-data-table-main");
        builder.AddAttribute(7, ScopeAttribute);
        // Both the raw table name and the optional display name are handed, along with the
        // localizer, to SyncEntityDisplayText, which chooses the label.
        AddTypography(builder, 8, TypographyVariant.BodyStrong, null, GetTableDisplayName(table.TableName, table.DisplayName));
        builder.AddMarkupContent(9, " ");
        // The caption always shows the raw namespace and table name, for example "billing /
        // invoices", even when a display name is used above it.
        AddTypography(builder, 10, TypographyVariant.Caption, MutedClass, $"{ns.Namespace} / {table.TableName}");
        builder.AddMarkupContent(11, " ");
        // A null, empty or whitespace-only description is replaced by the localized placeholder
        // text.
        AddTypography(builder, 12, TypographyVariant.Body, "sx-admin-user-data-description",
            !string.IsNullOrWhiteSpace(table.Description) ? table.Description : L["Admin.UserDataSummary.NoDescription"]);
        builder.CloseElement();
        builder.AddMarkupContent(13, " ");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "sx-admin-user-data-table-meta");
        builder.AddAttribute(16, ScopeAttribute);
        builder.OpenComponent<SxBadge>(17);
        builder.AddComponentParameter(18, "Appearance", BadgeAppearance.Lightweight);
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(badge =>
        {
            // The badge text comes from a localized format with the table's RowCount as its
            // argument.
            badge.AddContent(0, L["Admin.UserDataSummary.RowsBadge", table.RowCount]);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(20, " ");
        // LastModified is passed straight through, so a null value shows as a dash.
        AddTypography(builder, 21, TypographyVariant.Caption, MutedClass, FormatDateTime(table.LastModified));
        builder.AddMarkupContent(22, " ");
        AddIcon(builder, 23, "arrow-right", "sx-admin-user-data-arrow");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps the outline button in its own region so it can be placed at any sequence in either the
    /// not-found view or the user header.
    /// </summary>
    private void AddBackButton(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxButton>(0);
        builder.AddComponentParameter(1, "Appearance", ButtonAppearance.Outline);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => OnNavigateBack.InvokeAsync())));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            AddIcon(content, 0, "arrow-left", null);
            content.AddMarkupContent(1, " ");
            content.AddContent(2, L["Admin.UserDataSummary.BackToData"]);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Label and value are taken as objects, so a count such as 15 is rendered through AddContent
    /// without first being turned into a string.
    /// </summary>
    private static void AddStatCard(RenderTreeBuilder builder, int sequence, object? label, object? value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-admin-user-data-stat-card");
        builder.AddAttribute(2, ScopeAttribute);
        AddTypography(builder, 3, TypographyVariant.Caption, MutedClass, label);
        builder.AddMarkupContent(4, " ");
        AddTypography(builder, 5, TypographyVariant.H4, null, value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A null or blank value is shown as a dash, so the grid keeps all four cells even when fields
    /// are missing.
    /// </summary>
    private static void AddProfileField(RenderTreeBuilder builder, int sequence, object? label, string? value)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(2, "Gap", ControlSize.XSmall);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            AddTypography(content, 0, TypographyVariant.Caption, MutedClass, label);
            content.AddMarkupContent(1, " ");
            AddTypography(content, 2, TypographyVariant.Body, null, !string.IsNullOrWhiteSpace(value) ? value : "—");
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Variant and Class are set only when supplied, so otherwise the component's own defaults
    /// apply. Sequences 1 and 2 stay fixed even when skipped, which keeps the frames stable whether
    /// or not an argument is given.
    /// </summary>
    private static void AddTypography(RenderTreeBuilder builder, int sequence, TypographyVariant? variant, string? cssClass, object? text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxTypography>(0);
        if (variant.HasValue)
        {
            builder.AddComponentParameter(1, "Variant", variant.Value);
        }
        if (cssClass != null)
        {
            builder.AddComponentParameter(2, "Class", cssClass);
        }
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            // The text is added as an object. A localized value or a number is rendered as text,
            // and null adds nothing to display.
            content.AddContent(0, text);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The icon class is optional. For example, the back button's arrow-left icon passes null and
    /// gets no Class parameter.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, string? cssClass)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        if (cssClass != null)
        {
            builder.AddComponentParameter(2, "Class", cssClass);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Reads the Summary parameter directly. A non-blank profile display name is used first, then
    /// the user id, then a dash when Summary is null. For example, a display name of "  " falls
    /// back to the user id. The null-forgiving operators rely on the whitespace check having
    /// already passed.
    /// </summary>
    private string GetDisplayName() => !string.IsNullOrWhiteSpace(Summary?.Profile?.DisplayName)
        ? Summary!.Profile!.DisplayName!
        : Summary?.UserId ?? "—";

    /// <summary>
    /// The "g" format gives the general short date and short time pattern of the current culture,
    /// and a null value gives a dash.
    /// </summary>
    private static string FormatDateTime(DateTime? value)
        => value?.ToString("g") ?? "—";

    private string GetTableDisplayName(string? tableName, string? displayName)
        => SyncEntityDisplayText.GetTableDisplayName(L, tableName, displayName);
}

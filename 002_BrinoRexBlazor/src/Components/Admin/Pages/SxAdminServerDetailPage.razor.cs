/*
 * Renders an admin detail view for one server entirely from parameters the parent supplies, and
 * raises every navigation, refresh or test action back to the parent through callbacks.
 * BuildRenderTree picks a loading view, a not-found view, or a stack of connection, statistics and
 * server-info cards. DataServer and SharedProfile servers also get a data overview, which
 * RenderDataOverview, RenderNamespace and RenderTable fill in. The only state kept here is the
 * sync-schema dialog flag and three collections that track expanded namespaces, their cached table
 * lists and which ones are loading. OnParametersSetAsync prunes and reloads that cache when the
 * revision parameter changes, and ToggleNamespace loads tables lazily on first expand.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Identity.Admin.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Components.Admin.Pages;

/// <summary>
/// A detail page for viewing server information in the admin interface.
/// </summary>
public class SxAdminServerDetailPage : LocalizedComponentBase
{
    /// <summary>
    /// Added as a valueless attribute to every raw HTML element this component emits, so style
    /// rules that select on it match those elements. The Sx components opened here are not given it
    /// by this code, so their own markup depends on whatever they render themselves.
    /// </summary>
    private const string ScopeAttribute = "brinorex-blazor";

    /// <summary>
    /// Drives the dialog's Visible parameter on every render. OpenSyncSchemaDialog sets it to true,
    /// and the dialog writes it back through HandleSyncSchemaDialogVisibleChanged, which is how it
    /// returns to false when the dialog closes.
    /// </summary>
    private bool _showSyncSchemaDialog;

    /// <summary>
    /// The server to display details for.
    /// </summary>
    [Parameter]
    public AdminServer? Server { get; set; }

    /// <summary>
    /// The connection test result.
    /// </summary>
    [Parameter]
    public ConnectionTestResult? ConnectionResult { get; set; }

    /// <summary>
    /// Whether the server data is loading.
    /// </summary>
    [Parameter]
    public bool Loading { get; set; }

    /// <summary>
    /// Whether a connection test is in progress.
    /// </summary>
    [Parameter]
    public bool ConnectionTesting { get; set; }

    /// <summary>
    /// Whether additional stats (users, roles, groups) are being loaded.
    /// </summary>
    [Parameter]
    public bool StatsLoading { get; set; }

    /// <summary>
    /// Optional user count shown in the detail page header stats.
    /// </summary>
    [Parameter]
    public int? UserCount { get; set; }

    /// <summary>
    /// Optional role count shown in the detail page header stats.
    /// </summary>
    [Parameter]
    public int? RoleCount { get; set; }

    /// <summary>
    /// Optional group count shown in the detail page header stats.
    /// </summary>
    [Parameter]
    public int? GroupCount { get; set; }

    /// <summary>
    /// Optional stats loading error shown in the detail page header.
    /// </summary>
    [Parameter]
    public string? StatsError { get; set; }

    /// <summary>
    /// Callback invoked when the test connection button is clicked.
    /// </summary>
    [Parameter]
    public EventCallback OnTestConnection { get; set; }

    /// <summary>
    /// Callback invoked when the refresh button is clicked.
    /// </summary>
    [Parameter]
    public EventCallback OnRefresh { get; set; }

    /// <summary>
    /// Callback invoked when the back button is clicked.
    /// </summary>
    [Parameter]
    public EventCallback OnNavigateBack { get; set; }

    /// <summary>
    /// Callback invoked when the Users stat card is clicked.
    /// </summary>
    [Parameter]
    public EventCallback OnNavigateToUsers { get; set; }

    /// <summary>
    /// Callback invoked when the Roles stat card is clicked.
    /// </summary>
    [Parameter]
    public EventCallback OnNavigateToRoles { get; set; }

    /// <summary>
    /// Callback invoked when the edit button is clicked.
    /// </summary>
    [Parameter]
    public EventCallback OnEditServer { get; set; }

    /// <summary>
    /// Callback invoked when the Data Browser button is clicked.
    /// </summary>
    [Parameter]
    public EventCallback OnNavigateToDataBrowser { get; set; }

    /// <summary>
    /// Callback invoked when the Add Table button is clicked. Passes the namespace name.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnCreateTable { get; set; }

    /// <summary>
    /// Callback invoked when the Manage Table button is clicked. Passes the namespace and table names.
    /// </summary>
    [Parameter]
    public EventCallback<(string Namespace, string Table)> OnManageTable { get; set; }

    /// <summary>
    /// Callback invoked when a table row is clicked. Passes the namespace and table names.
    /// </summary>
    [Parameter]
    public EventCallback<(string Namespace, string Table)> OnNavigateToTable { get; set; }

    /// <summary>
    /// Optional handler invoked when expanding a namespace that has no preloaded table list.
    /// </summary>
    [Parameter]
    public Func<string, Task<List<TableInfo>>>? LoadTablesHandler { get; set; }

    /// <summary>
    /// Optional loaded DataServer overview.
    /// </summary>
    [Parameter]
    public DataServerOverview? DataServerOverview { get; set; }

    /// <summary>
    /// Optional loaded namespace list.
    /// </summary>
    [Parameter]
    public List<NamespaceInfo>? Namespaces { get; set; }

    /// <summary>
    /// Whether the DataServer overview data is loading.
    /// </summary>
    [Parameter]
    public bool DataOverviewLoading { get; set; }

    /// <summary>
    /// Optional status or error message shown when overview data could not be loaded.
    /// </summary>
    [Parameter]
    public string? DataOverviewStatusMessage { get; set; }

    /// <summary>
    /// Optional revision key used to refresh inline namespace data when overview data is reloaded.
    /// </summary>
    [Parameter]
    public int DataOverviewRevision { get; set; }

    /// <summary>
    /// Additional CSS classes to apply.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Optional inline CSS style.
    /// </summary>
    [Parameter]
    public string? Style { get; set; }

    /// <summary>
    /// Namespace names the user has opened in the data overview. RenderNamespace reads it to choose
    /// the chevron and decide whether to list tables. OnParametersSetAsync drops names that no
    /// longer appear in Namespaces.
    /// </summary>
    private HashSet<string> _expandedNamespaces = new();
    /// <summary>
    /// Table lists per namespace name, filled only by LoadTablesHandler (an empty list when the
    /// handler throws). Entries survive collapsing a namespace, so re-expanding shows the cached
    /// list without another call. The whole cache is cleared only when DataOverviewRevision
    /// changes.
    /// </summary>
    private Dictionary<string, List<TableInfo>> _namespaceTables = new();
    /// <summary>
    /// Namespaces whose table load is in flight. While a name is here, RenderNamespace shows a
    /// spinner row in place of its tables. Both loaders remove the name in a finally block, so a
    /// failed load cannot leave it stuck.
    /// </summary>
    private HashSet<string> _loadingNamespaces = new();
    /// <summary>
    /// Starts at -1 so the first OnParametersSetAsync sees any revision, including the default 0,
    /// as new. For example, a first pass with revision 0 stores 0 and clears the already empty
    /// cache, and a later pass that still carries 0 returns early.
    /// </summary>
    private int _lastDataOverviewRevision = -1;

    /// <summary>
    /// Emits one root div holding exactly one of three views, followed by the sync-schema dialog.
    /// The sequence numbers are fixed literals per call site because Blazor's diff matches frames
    /// by them. The RenderFragment lambdas run when the child component renders them, not during
    /// this call, so they read the parameters as they stand at that moment.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Class is appended after a space. A null Class only leaves a trailing space in the class
        // list.
        builder.AddAttribute(1, "class", "sx-admin-server-detail " + Class);
        builder.AddAttribute(2, "style", Style);
        builder.AddAttribute(3, ScopeAttribute);

        // Loading is checked before Server, so the spinner wins even when a Server object is
        // already present.
        if (Loading)
        {
            builder.OpenComponent<SxStack>(4);
            builder.AddComponentParameter(5, "Orientation", StackOrientation.Horizontal);
            builder.AddComponentParameter(6, "Gap", ControlSize.Small);
            builder.AddComponentParameter(7, "VerticalAlignment", VerticalAlignment.Center);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(builder2 =>
            {
                builder2.OpenComponent<SxProgressRing>(9);
                builder2.AddComponentParameter(10, "Size", "ControlSize.Small");
                builder2.CloseComponent();
                builder2.AddMarkupContent(11, " ");
                builder2.OpenComponent<SxTypography>(12);
                builder2.AddAttribute(13, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(14, L["Admin.ServerDetail.Loading"])));
                builder2.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else if (Server == null)
        {
            // Not-found panel shown when loading has finished but no server was supplied. It
            // offers a single way out through OnNavigateBack.
            builder.OpenComponent<SxStack>(15);
            builder.AddComponentParameter(16, "Orientation", StackOrientation.Vertical);
            builder.AddComponentParameter(17, "Gap", ControlSize.Medium);
            builder.AddComponentParameter(18, "HorizontalAlignment", HorizontalAlignment.Center);
            builder.AddComponentParameter(19, "Class", "sx-admin-detail-empty");
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(builder2 =>
            {
                builder2.OpenComponent<SxIcon>(21);
                builder2.AddComponentParameter(22, "Name", "server");
                builder2.AddComponentParameter(23, "Class", "sx-admin-detail-empty-icon");
                builder2.CloseComponent();
                builder2.AddMarkupContent(24, " ");
                builder2.OpenComponent<SxTypography>(25);
                builder2.AddComponentParameter(26, "Variant", TypographyVariant.H4);
                builder2.AddAttribute(27, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(28, L["Admin.ServerDetail.NotFound"])));
                builder2.CloseComponent();
                builder2.AddMarkupContent(29, " ");
                builder2.OpenComponent<SxTypography>(30);
                builder2.AddComponentParameter(31, "Variant", TypographyVariant.Body);
                builder2.AddComponentParameter(32, "Class", "sx-admin-text-muted");
                builder2.AddAttribute(33, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(34, L["Admin.ServerDetail.NotFoundDesc"])));
                builder2.CloseComponent();
                builder2.AddMarkupContent(35, " ");
                builder2.OpenComponent<SxButton>(36);
                builder2.AddComponentParameter(37, "Appearance", ButtonAppearance.Outline);
                // InvokeAsync on an EventCallback the parent never bound has no delegate to run,
                // so the button then does nothing.
                builder2.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNavigateBack.InvokeAsync()));
                builder2.AddAttribute(39, "ChildContent", (RenderFragment)(builder3 =>
                {
                    builder3.OpenComponent<SxIcon>(40);
                    builder3.AddComponentParameter(41, "Name", "arrow-left");
                    builder3.CloseComponent();
                    builder3.AddMarkupContent(42, " ");
                    builder3.AddContent(43, L["Admin.ServerDetail.BackToServers"]);
                }));
                builder2.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            // From here on Server is known to be non-null, which is why the cards read its members
            // directly without null checks.
            builder.OpenComponent<SxStack>(44);
            builder.AddComponentParameter(45, "Orientation", StackOrientation.Vertical);
            builder.AddComponentParameter(46, "Gap", ControlSize.Large);
            builder.AddAttribute(47, "ChildContent", (RenderFragment)(builder2 =>
            {
                // Connection status card
                builder2.OpenComponent<SxCard>(48);
                builder2.AddComponentParameter(49, "Flat", true);
                // The connection card header holds the title and three small buttons: manage sync
                // schemas, test connection and refresh.
                builder2.AddAttribute(50, "Header", (RenderFragment)(builder3 =>
                {
                    builder3.OpenComponent<SxStack>(51);
                    builder3.AddComponentParameter(52, "Orientation", StackOrientation.Horizontal);
                    builder3.AddComponentParameter(53, "Gap", ControlSize.Medium);
                    builder3.AddComponentParameter(54, "VerticalAlignment", VerticalAlignment.Center);
                    builder3.AddComponentParameter(55, "Style", "width: 100%;");
                    builder3.AddAttribute(56, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.OpenComponent<SxTypography>(57);
                        builder4.AddComponentParameter(58, "Variant", TypographyVariant.H5);
                        builder4.AddAttribute(59, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(60, L["Admin.ServerDetail.ConnectionStatus"])));
                        builder4.CloseComponent();
                        builder4.AddMarkupContent(61, " ");
                        builder4.OpenComponent<SxSpacer>(62);
                        builder4.CloseComponent();
                        builder4.AddMarkupContent(63, " ");
                        builder4.OpenComponent<SxStack>(64);
                        builder4.AddComponentParameter(65, "Orientation", StackOrientation.Horizontal);
                        builder4.AddComponentParameter(66, "Gap", ControlSize.Small);
                        builder4.AddAttribute(67, "ChildContent", (RenderFragment)(builder5 =>
                        {
                            builder5.OpenComponent<SxButton>(68);
                            builder5.AddComponentParameter(69, "Appearance", ButtonAppearance.Outline);
                            builder5.AddComponentParameter(70, "Size", ControlSize.Small);
                            // The button is disabled when the server has no usable base URL.
                            // OpenSyncSchemaDialog repeats the same blank check, so the dialog
                            // cannot open with an empty URL even if the click arrives.
                            builder5.AddComponentParameter(71, "Disabled", Server == null || string.IsNullOrWhiteSpace(Server.BaseUrl));
                            // This only flips the local dialog flag. The dialog itself is rendered
                            // after the root div and picks up the flag on the re-render that
                            // follows the click.
                            builder5.AddComponentParameter(72, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSyncSchemaDialog));
                            builder5.AddAttribute(73, "ChildContent", (RenderFragment)(builder6 =>
                            {
                                builder6.OpenComponent<SxIcon>(74);
                                builder6.AddComponentParameter(75, "Name", "arrows-rotate");
                                builder6.CloseComponent();
                                builder6.AddMarkupContent(76, " ");
                                builder6.AddContent(77, L["Admin.ServerDetail.ManageSyncSchemas"]);
                            }));
                            builder5.CloseComponent();
                            builder5.AddMarkupContent(78, " ");
                            builder5.OpenComponent<SxButton>(79);
                            builder5.AddComponentParameter(80, "Appearance", ButtonAppearance.Outline);
                            builder5.AddComponentParameter(81, "Size", ControlSize.Small);
                            // The test itself belongs to the parent. This button only raises
                            // OnTestConnection, and the parent is expected to set
                            // ConnectionTesting and later ConnectionResult.
                            builder5.AddComponentParameter(82, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTestConnection.InvokeAsync()));
                            // While ConnectionTesting is true the button is disabled, so repeated
                            // clicks do not raise OnTestConnection again until the parent clears
                            // the flag.
                            builder5.AddComponentParameter(83, "Disabled", ConnectionTesting);
                            builder5.AddAttribute(84, "ChildContent", (RenderFragment)(builder6 =>
                            {
                                // While a test runs, the plug icon is swapped for a progress ring.
                                // The label text stays the same in both cases.
                                if (ConnectionTesting)
                                {
                                    builder6.OpenComponent<SxProgressRing>(85);
                                    builder6.AddComponentParameter(86, "Size", "ControlSize.Small");
                                    builder6.CloseComponent();
                                }
                                else
                                {
                                    builder6.OpenComponent<SxIcon>(87);
                                    builder6.AddComponentParameter(88, "Name", "plug");
                                    builder6.CloseComponent();
                                }
                                builder6.AddContent(89, L["Admin.ServerDetail.TestConnection"]);
                            }));
                            builder5.CloseComponent();
                            builder5.AddMarkupContent(90, " ");
                            builder5.OpenComponent<SxButton>(91);
                            builder5.AddComponentParameter(92, "Appearance", ButtonAppearance.Outline);
                            builder5.AddComponentParameter(93, "Size", ControlSize.Small);
                            // Refresh only raises OnRefresh. Reloading the server, its statistics
                            // and the overview is left to the parent.
                            builder5.AddComponentParameter(94, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRefresh.InvokeAsync()));
                            builder5.AddAttribute(95, "ChildContent", (RenderFragment)(builder6 =>
                            {
                                builder6.OpenComponent<SxIcon>(96);
                                builder6.AddComponentParameter(97, "Name", "arrows-rotate");
                                builder6.CloseComponent();
                                builder6.AddMarkupContent(98, " ");
                                builder6.AddContent(99, L["Admin.ServerDetail.Refresh"]);
                            }));
                            builder5.CloseComponent();
                        }));
                        builder4.CloseComponent();
                    }));
                    builder3.CloseComponent();
                }));
                builder2.AddAttribute(100, "ChildContent", (RenderFragment)(builder3 =>
                {
                    // Four stat items in one grid: status, response time, server version and last
                    // connected time. The error bar under the grid is added only after this grid
                    // is closed.
                    builder3.OpenElement(101, "div");
                    builder3.AddAttribute(102, "class", "sx-admin-detail-stats-grid");
                    builder3.AddAttribute(103, ScopeAttribute);

                    builder3.OpenElement(104, "div");
                    builder3.AddAttribute(105, "class", "sx-admin-detail-stat-item");
                    builder3.AddAttribute(106, ScopeAttribute);
                    builder3.OpenComponent<SxTypography>(107);
                    builder3.AddComponentParameter(108, "Variant", TypographyVariant.Caption);
                    builder3.AddComponentParameter(109, "Class", "sx-admin-text-muted");
                    builder3.AddAttribute(110, "ChildContent", (RenderFragment)(builder4 => builder4.AddContent(111, L["Admin.ServerDetail.Status"])));
                    builder3.CloseComponent();
                    // Status is decided in order: a running test shows "testing", an existing
                    // result shows connected or failed, and no result shows "not tested". A stale
                    // result is hidden while a new test runs.
                    if (ConnectionTesting)
                    {
                        builder3.OpenComponent<SxStack>(112);
                        builder3.AddComponentParameter(113, "Orientation", StackOrientation.Horizontal);
                        builder3.AddComponentParameter(114, "Gap", ControlSize.Small);
                        builder3.AddComponentParameter(115, "VerticalAlignment", VerticalAlignment.Center);
                        builder3.AddAttribute(116, "ChildContent", (RenderFragment)(builder4 =>
                        {
                            builder4.OpenComponent<SxProgressRing>(117);
                            builder4.AddComponentParameter(118, "Size", "ControlSize.Small");
                            builder4.CloseComponent();
                            builder4.AddMarkupContent(119, " ");
                            builder4.OpenComponent<SxTypography>(120);
                            builder4.AddComponentParameter(121, "Variant", TypographyVariant.BodyStrong);
                            builder4.AddAttribute(122, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(123, L["Admin.ServerDetail.Testing"])));
                            builder4.CloseComponent();
                        }));
                        builder3.CloseComponent();
                    }
                    else if (ConnectionResult != null)
                    {
                        builder3.OpenComponent<SxStack>(124);
                        builder3.AddComponentParameter(125, "Orientation", StackOrientation.Horizontal);
                        builder3.AddComponentParameter(126, "Gap", ControlSize.Small);
                        builder3.AddComponentParameter(127, "VerticalAlignment", VerticalAlignment.Center);
                        builder3.AddAttribute(128, "ChildContent", (RenderFragment)(builder4 =>
                        {
                            // Success alone picks both the icon and the CSS class. The same flag
                            // later gates the response time and the error bar.
                            if (ConnectionResult.Success)
                            {
                                builder4.OpenComponent<SxIcon>(129);
                                builder4.AddComponentParameter(130, "Name", "circle-check");
                                builder4.AddComponentParameter(131, "Class", "sx-admin-status-success");
                                builder4.CloseComponent();
                                builder4.AddMarkupContent(132, " ");
                                builder4.OpenComponent<SxTypography>(133);
                                builder4.AddComponentParameter(134, "Variant", TypographyVariant.BodyStrong);
                                builder4.AddComponentParameter(135, "Class", "sx-admin-status-success");
                                builder4.AddAttribute(136, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(137, L["Admin.ServerDetail.Connected"])));
                                builder4.CloseComponent();
                            }
                            else
                            {
                                builder4.OpenComponent<SxIcon>(138);
                                builder4.AddComponentParameter(139, "Name", "circle-xmark");
                                builder4.AddComponentParameter(140, "Class", "sx-admin-status-failure");
                                builder4.CloseComponent();
                                builder4.AddMarkupContent(141, " ");
                                builder4.OpenComponent<SxTypography>(142);
                                builder4.AddComponentParameter(143, "Variant", TypographyVariant.BodyStrong);
                                builder4.AddComponentParameter(144, "Class", "sx-admin-status-failure");
                                builder4.AddAttribute(145, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(146, L["Admin.ServerDetail.Failed"])));
                                builder4.CloseComponent();
                            }
                        }));
                        builder3.CloseComponent();
                    }
                    else
                    {
                        builder3.OpenComponent<SxTypography>(147);
                        builder3.AddComponentParameter(148, "Variant", TypographyVariant.BodyStrong);
                        builder3.AddComponentParameter(149, "Class", "sx-admin-text-muted");
                        builder3.AddAttribute(150, "ChildContent", (RenderFragment)(builder4 => builder4.AddContent(151, L["Admin.ServerDetail.NotTested"])));
                        builder3.CloseComponent();
                    }
                    builder3.CloseElement();
                    builder3.AddMarkupContent(152, " ");

                    builder3.OpenElement(153, "div");
                    builder3.AddAttribute(154, "class", "sx-admin-detail-stat-item");
                    builder3.AddAttribute(155, ScopeAttribute);
                    builder3.OpenComponent<SxTypography>(156);
                    builder3.AddComponentParameter(157, "Variant", TypographyVariant.Caption);
                    builder3.AddComponentParameter(158, "Class", "sx-admin-text-muted");
                    builder3.AddAttribute(159, "ChildContent", (RenderFragment)(builder4 => builder4.AddContent(160, L["Admin.ServerDetail.ResponseTime"])));
                    builder3.CloseComponent();
                    // A response time is shown only for a successful result. For example,
                    // ResponseTimeMs 42 renders "42 ms". A failed or missing result shows an em
                    // dash instead.
                    if (ConnectionResult != null && ConnectionResult.Success)
                    {
                        builder3.OpenComponent<SxTypography>(161);
                        builder3.AddComponentParameter(162, "Variant", TypographyVariant.BodyStrong);
                        builder3.AddAttribute(163, "ChildContent", (RenderFragment)(builder4 =>
                        {
                            builder4.AddContent(164, ConnectionResult.ResponseTimeMs);
                            builder4.AddContent(165, " ms");
                        }));
                        builder3.CloseComponent();
                    }
                    else
                    {
                        builder3.OpenComponent<SxTypography>(166);
                        builder3.AddComponentParameter(167, "Variant", TypographyVariant.BodyStrong);
                        builder3.AddComponentParameter(168, "Class", "sx-admin-text-muted");
                        builder3.AddAttribute(169, "ChildContent", (RenderFragment)(builder4 => builder4.AddMarkupContent(170, "—")));
                        builder3.CloseComponent();
                    }
                    builder3.CloseElement();
                    builder3.AddMarkupContent(171, " ");

                    builder3.OpenElement(172, "div");
                    builder3.AddAttribute(173, "class", "sx-admin-detail-stat-item");
                    builder3.AddAttribute(174, ScopeAttribute);
                    builder3.OpenComponent<SxTypography>(175);
                    builder3.AddComponentParameter(176, "Variant", TypographyVariant.Caption);
                    builder3.AddComponentParameter(177, "Class", "sx-admin-text-muted");
                    builder3.AddAttribute(178, "ChildContent", (RenderFragment)(builder4 => builder4.AddContent(179, L["Admin.ServerDetail.ServerVersion"])));
                    builder3.CloseComponent();
                    // The server version is shown whenever the result carries a non-empty version
                    // string, even for a failed test. The null-forgiving operator relies on this
                    // check having passed.
                    if (!string.IsNullOrEmpty(ConnectionResult?.ServerVersion))
                    {
                        builder3.OpenComponent<SxTypography>(180);
                        builder3.AddComponentParameter(181, "Variant", TypographyVariant.BodyStrong);
                        builder3.AddAttribute(182, "ChildContent", (RenderFragment)(builder4 => builder4.AddContent(183, ConnectionResult!.ServerVersion)));
                        builder3.CloseComponent();
                    }
                    else
                    {
                        builder3.OpenComponent<SxTypography>(184);
                        builder3.AddComponentParameter(185, "Variant", TypographyVariant.BodyStrong);
                        builder3.AddComponentParameter(186, "Class", "sx-admin-text-muted");
                        builder3.AddAttribute(187, "ChildContent", (RenderFragment)(builder4 => builder4.AddMarkupContent(188, "—")));
                        builder3.CloseComponent();
                    }
                    builder3.CloseElement();
                    builder3.AddMarkupContent(189, " ");

                    builder3.OpenElement(190, "div");
                    builder3.AddAttribute(191, "class", "sx-admin-detail-stat-item");
                    builder3.AddAttribute(192, ScopeAttribute);
                    builder3.OpenComponent<SxTypography>(193);
                    builder3.AddComponentParameter(194, "Variant", TypographyVariant.Caption);
                    builder3.AddComponentParameter(195, "Class", "sx-admin-text-muted");
                    builder3.AddAttribute(196, "ChildContent", (RenderFragment)(builder4 => builder4.AddContent(197, L["Admin.ServerDetail.LastConnected"])));
                    builder3.CloseComponent();
                    // Last connected comes from the stored server record, not from the current
                    // test result. It uses the "g" format, which is the short date plus short time
                    // of the current culture.
                    if (Server.LastConnectedAt.HasValue)
                    {
                        builder3.OpenComponent<SxTypography>(198);
                        builder3.AddComponentParameter(199, "Variant", TypographyVariant.BodyStrong);
                        builder3.AddAttribute(200, "ChildContent", (RenderFragment)(builder4 => builder4.AddContent(201, Server.LastConnectedAt.Value.ToString("g"))));
                        builder3.CloseComponent();
                    }
                    else
                    {
                        builder3.OpenComponent<SxTypography>(202);
                        builder3.AddComponentParameter(203, "Variant", TypographyVariant.BodyStrong);
                        builder3.AddComponentParameter(204, "Class", "sx-admin-text-muted");
                        builder3.AddAttribute(205, "ChildContent", (RenderFragment)(builder4 => builder4.AddContent(206, L["Admin.ServerDetail.Never"])));
                        builder3.CloseComponent();
                    }
                    builder3.CloseElement();
                    // Two CloseElement calls end the fourth stat item and then the grid, so the
                    // error bar below is placed after the grid rather than inside it.
                    builder3.CloseElement();

                    // The error bar appears only for a failed result that has a non-empty
                    // ErrorMessage. A failure without a message shows just the red status.
                    if (ConnectionResult != null && !ConnectionResult.Success && !string.IsNullOrEmpty(ConnectionResult.ErrorMessage))
                    {
                        builder3.OpenComponent<SxMessageBar>(207);
                        builder3.AddComponentParameter(208, "Intent", MessageIntent.Error);
                        builder3.AddComponentParameter(209, "Style", "margin-top: var(--sx-spacing-m);");
                        builder3.AddAttribute(210, "ChildContent", (RenderFragment)(builder4 =>
                        {
                            builder4.OpenComponent<SxIcon>(211);
                            builder4.AddComponentParameter(212, "Name", "circle-exclamation");
                            builder4.CloseComponent();
                            builder4.AddMarkupContent(213, " ");
                            builder4.AddContent(214, ConnectionResult.ErrorMessage);
                        }));
                        builder3.CloseComponent();
                    }
                }));
                builder2.CloseComponent();
                builder2.AddMarkupContent(215, " ");

                // Statistics card
                builder2.OpenComponent<SxCard>(216);
                builder2.AddComponentParameter(217, "Flat", true);
                builder2.AddAttribute(218, "Header", (RenderFragment)(builder3 =>
                {
                    builder3.OpenComponent<SxTypography>(219);
                    builder3.AddComponentParameter(220, "Variant", TypographyVariant.H5);
                    builder3.AddAttribute(221, "ChildContent", (RenderFragment)(builder4 => builder4.AddContent(222, L["Admin.ServerDetail.Statistics"])));
                    builder3.CloseComponent();
                }));
                builder2.AddAttribute(223, "ChildContent", (RenderFragment)(builder3 =>
                {
                    // A stats error replaces the whole statistics body. The warning bar is shown
                    // and no counts or spinners are rendered.
                    if (!string.IsNullOrEmpty(StatsError))
                    {
                        builder3.OpenComponent<SxMessageBar>(224);
                        builder3.AddComponentParameter(225, "Intent", MessageIntent.Warning);
                        builder3.AddAttribute(226, "ChildContent", (RenderFragment)(builder4 =>
                        {
                            builder4.OpenComponent<SxIcon>(227);
                            builder4.AddComponentParameter(228, "Name", "triangle-exclamation");
                            builder4.CloseComponent();
                            builder4.AddMarkupContent(229, " ");
                            builder4.AddContent(230, StatsError);
                        }));
                        builder3.CloseComponent();
                        // This return leaves only the ChildContent lambda for the statistics card.
                        // The rest of BuildRenderTree, including the later cards, still renders.
                        return;
                    }

                    builder3.OpenElement(231, "div");
                    builder3.AddAttribute(232, "class", "sx-admin-detail-stats-grid");
                    builder3.AddAttribute(233, ScopeAttribute);

                    builder3.OpenElement(234, "div");
                    builder3.AddAttribute(235, "class", "sx-admin-detail-stat-card sx-admin-detail-stat-clickable");
                    // The Users and Roles stat cards carry onclick handlers that raise navigation
                    // callbacks. The Groups card further down has none.
                    builder3.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNavigateToUsers.InvokeAsync()));
                    builder3.AddAttribute(237, ScopeAttribute);
                    builder3.OpenElement(238, "div");
                    builder3.AddAttribute(239, "class", "sx-admin-detail-stat-icon");
                    builder3.AddAttribute(240, ScopeAttribute);
                    builder3.OpenComponent<SxIcon>(241);
                    builder3.AddComponentParameter(242, "Name", "users");
                    builder3.CloseComponent();
                    builder3.CloseElement();
                    // While StatsLoading is true, each stat card shows a spinner in place of its
                    // number. The caption under it is still rendered.
                    if (StatsLoading)
                    {
                        builder3.OpenComponent<SxProgressRing>(243);
                        builder3.AddComponentParameter(244, "Size", "ControlSize.Small");
                        builder3.CloseComponent();
                    }
                    else
                    {
                        builder3.OpenComponent<SxTypography>(245);
                        builder3.AddComponentParameter(246, "Variant", TypographyVariant.H4);
                        builder3.AddComponentParameter(247, "Class", "sx-admin-detail-stat-number");
                        // A null count renders an em dash, while zero renders "0". This keeps "not
                        // known" apart from "none".
                        builder3.AddAttribute(248, "ChildContent", (RenderFragment)(builder4 => builder4.AddContent(249, UserCount?.ToString() ?? "—")));
                        builder3.CloseComponent();
                    }
                    builder3.OpenComponent<SxTypography>(250);
                    builder3.AddComponentParameter(251, "Variant", TypographyVariant.Caption);
                    builder3.AddComponentParameter(252, "Class", "sx-admin-text-muted");
                    builder3.AddAttribute(253, "ChildContent", (RenderFragment)(builder4 => builder4.AddContent(254, L["Admin.ServerDetail.Users"])));
                    builder3.CloseComponent();
                    builder3.CloseElement();
                    builder3.AddMarkupContent(255, " ");

                    builder3.OpenElement(256, "div");
                    builder3.AddAttribute(257, "class", "sx-admin-detail-stat-card sx-admin-detail-stat-clickable");
                    builder3.AddAttribute(258, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNavigateToRoles.InvokeAsync()));
                    builder3.AddAttribute(259, ScopeAttribute);
                    builder3.OpenElement(260, "div");
                    builder3.AddAttribute(261, "class", "sx-admin-detail-stat-icon");
                    builder3.AddAttribute(262, ScopeAttribute);
                    builder3.OpenComponent<SxIcon>(263);
                    builder3.AddComponentParameter(264, "Name", "shield-halved");
                    builder3.CloseComponent();
                    builder3.CloseElement();
                    if (StatsLoading)
                    {
                        builder3.OpenComponent<SxProgressRing>(265);
                        builder3.AddComponentParameter(266, "Size", "ControlSize.Small");
                        builder3.CloseComponent();
                    }
                    else
                    {
                        builder3.OpenComponent<SxTypography>(267);
                        builder3.AddComponentParameter(268, "Variant", TypographyVariant.H4);
                        builder3.AddComponentParameter(269, "Class", "sx-admin-detail-stat-number");
                        builder3.AddAttribute(270, "ChildContent", (RenderFragment)(builder4 => builder4.AddContent(271, RoleCount?.ToString() ?? "—")));
                        builder3.CloseComponent();
                    }
                    builder3.OpenComponent<SxTypography>(272);
                    builder3.AddComponentParameter(273, "Variant", TypographyVariant.Caption);
                    builder3.AddComponentParameter(274, "Class", "sx-admin-text-muted");
                    builder3.AddAttribute(275, "ChildContent", (RenderFragment)(builder4 => builder4.AddContent(276, L["Admin.ServerDetail.Roles"])));
                    builder3.CloseComponent();
                    builder3.CloseElement();
                    builder3.AddMarkupContent(277, " ");

                    // Unlike the Users and Roles cards, the Groups card has no onclick and no
                    // clickable class.
                    builder3.OpenElement(278, "div");
                    builder3.AddAttribute(279, "class", "sx-admin-detail-stat-card");
                    builder3.AddAttribute(280, ScopeAttribute);
                    builder3.OpenElement(281, "div");
                    builder3.AddAttribute(282, "class", "sx-admin-detail-stat-icon");
                    builder3.AddAttribute(283, ScopeAttribute);
                    builder3.OpenComponent<SxIcon>(284);
                    builder3.AddComponentParameter(285, "Name", "layer-group");
                    builder3.CloseComponent();
                    builder3.CloseElement();
                    if (StatsLoading)
                    {
                        builder3.OpenComponent<SxProgressRing>(286);
                        builder3.AddComponentParameter(287, "Size", "ControlSize.Small");
                        builder3.CloseComponent();
                    }
                    else
                    {
                        builder3.OpenComponent<SxTypography>(288);
                        builder3.AddComponentParameter(289, "Variant", TypographyVariant.H4);
                        builder3.AddComponentParameter(290, "Class", "sx-admin-detail-stat-number");
                        builder3.AddAttribute(291, "ChildContent", (RenderFragment)(builder4 => builder4.AddContent(292, GroupCount?.ToString() ?? "—")));
                        builder3.CloseComponent();
                    }
                    builder3.OpenComponent<SxTypography>(293);
                    builder3.AddComponentParameter(294, "Variant", TypographyVariant.Caption);
                    builder3.AddComponentParameter(295, "Class", "sx-admin-text-muted");
                    builder3.AddAttribute(296, "ChildContent", (RenderFragment)(builder4 => builder4.AddContent(297, L["Admin.ServerDetail.Groups"])));
                    builder3.CloseComponent();
                    builder3.CloseElement();

                    builder3.CloseElement();
                }));
                builder2.CloseComponent();
                builder2.AddMarkupContent(298, " ");

                // Server info card
                builder2.OpenComponent<SxCard>(299);
                builder2.AddComponentParameter(300, "Flat", true);
                builder2.AddAttribute(301, "Header", (RenderFragment)(builder3 =>
                {
                    builder3.OpenComponent<SxTypography>(302);
                    builder3.AddComponentParameter(303, "Variant", TypographyVariant.H5);
                    builder3.AddAttribute(304, "ChildContent", (RenderFragment)(builder4 => builder4.AddContent(305, L["Admin.ServerDetail.ServerInfo"])));
                    builder3.CloseComponent();
                }));
                builder2.AddAttribute(306, "ChildContent", (RenderFragment)(builder3 =>
                {
                    // The info grid lists name, type, auth method and added date, an optional
                    // default realm, and the base URL. The default tag, connection info and
                    // metadata sections follow outside the grid.
                    builder3.OpenElement(307, "div");
                    builder3.AddAttribute(308, "class", "sx-admin-detail-info-grid");
                    builder3.AddAttribute(309, ScopeAttribute);

                    builder3.OpenComponent<SxStack>(310);
                    builder3.AddComponentParameter(311, "Orientation", StackOrientation.Vertical);
                    builder3.AddComponentParameter(312, "Gap", ControlSize.Small);
                    builder3.AddAttribute(313, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.OpenComponent<SxTypography>(314);
                        builder4.AddComponentParameter(315, "Variant", TypographyVariant.Caption);
                        builder4.AddComponentParameter(316, "Class", "sx-admin-text-muted");
                        builder4.AddAttribute(317, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(318, L["Admin.ServerDetail.Name"])));
                        builder4.CloseComponent();
                        builder4.AddMarkupContent(319, " ");
                        builder4.OpenComponent<SxTypography>(320);
                        builder4.AddComponentParameter(321, "Variant", TypographyVariant.BodyStrong);
                        builder4.AddAttribute(322, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(323, Server.Name)));
                        builder4.CloseComponent();
                    }));
                    builder3.CloseComponent();
                    builder3.AddMarkupContent(324, " ");

                    builder3.OpenComponent<SxStack>(325);
                    builder3.AddComponentParameter(326, "Orientation", StackOrientation.Vertical);
                    builder3.AddComponentParameter(327, "Gap", ControlSize.Small);
                    builder3.AddAttribute(328, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.OpenComponent<SxTypography>(329);
                        builder4.AddComponentParameter(330, "Variant", TypographyVariant.Caption);
                        builder4.AddComponentParameter(331, "Class", "sx-admin-text-muted");
                        builder4.AddAttribute(332, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(333, L["Admin.ServerDetail.Type"])));
                        builder4.CloseComponent();
                        builder4.AddMarkupContent(334, " ");
                        builder4.OpenComponent<SxBadge>(335);
                        builder4.AddComponentParameter(336, "Appearance", BadgeAppearance.Lightweight);
                        // GetServerTypeName maps the enum to display text, with a fallback label
                        // for values it does not list.
                        builder4.AddAttribute(337, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(338, GetServerTypeName(Server.Type))));
                        builder4.CloseComponent();
                    }));
                    builder3.CloseComponent();
                    builder3.AddMarkupContent(339, " ");

                    builder3.OpenComponent<SxStack>(340);
                    builder3.AddComponentParameter(341, "Orientation", StackOrientation.Vertical);
                    builder3.AddComponentParameter(342, "Gap", ControlSize.Small);
                    builder3.AddAttribute(343, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.OpenComponent<SxTypography>(344);
                        builder4.AddComponentParameter(345, "Variant", TypographyVariant.Caption);
                        builder4.AddComponentParameter(346, "Class", "sx-admin-text-muted");
                        builder4.AddAttribute(347, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(348, L["Admin.ServerDetail.AuthMethod"])));
                        builder4.CloseComponent();
                        builder4.AddMarkupContent(349, " ");
                        builder4.OpenComponent<SxBadge>(350);
                        builder4.AddComponentParameter(351, "Appearance", BadgeAppearance.Informational);
                        // Server.Auth is dereferenced without a null check, so a server record is
                        // expected to always carry an Auth object.
                        builder4.AddAttribute(352, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(353, GetAuthMethodName(Server.Auth.Method))));
                        builder4.CloseComponent();
                    }));
                    builder3.CloseComponent();
                    builder3.AddMarkupContent(354, " ");

                    builder3.OpenComponent<SxStack>(355);
                    builder3.AddComponentParameter(356, "Orientation", StackOrientation.Vertical);
                    builder3.AddComponentParameter(357, "Gap", ControlSize.Small);
                    builder3.AddAttribute(358, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.OpenComponent<SxTypography>(359);
                        builder4.AddComponentParameter(360, "Variant", TypographyVariant.Caption);
                        builder4.AddComponentParameter(361, "Class", "sx-admin-text-muted");
                        builder4.AddAttribute(362, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(363, L["Admin.ServerDetail.AddedAt"])));
                        builder4.CloseComponent();
                        builder4.AddMarkupContent(364, " ");
                        builder4.OpenComponent<SxTypography>(365);
                        builder4.AddComponentParameter(366, "Variant", TypographyVariant.Body);
                        // AddedAt is formatted with "g" just like LastConnectedAt, but it is read
                        // without a HasValue check, so it always has a value.
                        builder4.AddAttribute(367, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(368, Server.AddedAt.ToString("g"))));
                        builder4.CloseComponent();
                    }));
                    builder3.CloseComponent();

                    // The default realm row is added only for Keycloak servers that have a
                    // non-empty DefaultRealm. Every other server type skips it.
                    if (Server.Type == ServerType.Keycloak && !string.IsNullOrEmpty(Server.DefaultRealm))
                    {
                        builder3.OpenComponent<SxStack>(369);
                        builder3.AddComponentParameter(370, "Orientation", StackOrientation.Vertical);
                        builder3.AddComponentParameter(371, "Gap", ControlSize.Small);
                        builder3.AddAttribute(372, "ChildContent", (RenderFragment)(builder4 =>
                        {
                            builder4.OpenComponent<SxTypography>(373);
                            builder4.AddComponentParameter(374, "Variant", TypographyVariant.Caption);
                            builder4.AddComponentParameter(375, "Class", "sx-admin-text-muted");
                            builder4.AddAttribute(376, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(377, L["Admin.ServerDetail.DefaultRealm"])));
                            builder4.CloseComponent();
                            builder4.AddMarkupContent(378, " ");
                            builder4.OpenComponent<SxTypography>(379);
                            builder4.AddComponentParameter(380, "Variant", TypographyVariant.Body);
                            builder4.AddAttribute(381, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(382, Server.DefaultRealm)));
                            builder4.CloseComponent();
                        }));
                        builder3.CloseComponent();
                    }

                    builder3.OpenComponent<SxStack>(383);
                    builder3.AddComponentParameter(384, "Orientation", StackOrientation.Vertical);
                    builder3.AddComponentParameter(385, "Gap", ControlSize.Small);
                    builder3.AddAttribute(386, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.OpenComponent<SxTypography>(387);
                        builder4.AddComponentParameter(388, "Variant", TypographyVariant.Caption);
                        builder4.AddComponentParameter(389, "Class", "sx-admin-text-muted");
                        builder4.AddAttribute(390, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(391, L["Admin.ServerDetail.BaseUrl"])));
                        builder4.CloseComponent();
                        builder4.AddMarkupContent(392, " ");
                        builder4.OpenComponent<SxTypography>(393);
                        builder4.AddComponentParameter(394, "Variant", TypographyVariant.Code);
                        builder4.AddComponentParameter(395, "Style", "word-break: break-all;");
                        // The Code typography variant combined with word-break: break-all lets a
                        // long URL wrap anywhere instead of overflowing the card.
                        builder4.AddAttribute(396, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(397, Server.BaseUrl)));
                        builder4.CloseComponent();
                    }));
                    builder3.CloseComponent();
                    builder3.CloseElement();

                    // A capsule tag marks the default server. It sits below the info grid in its
                    // own div with top margin.
                    if (Server.IsDefault)
                    {
                        builder3.OpenElement(398, "div");
                        builder3.AddAttribute(399, "style", "margin-top: var(--sx-spacing-m);");
                        builder3.AddAttribute(400, ScopeAttribute);
                        builder3.OpenComponent<SxTag>(401);
                        builder3.AddComponentParameter(402, "Appearance", TagAppearance.Warning);
                        builder3.AddComponentParameter(403, "Shape", TagShape.Capsule);
                        builder3.AddAttribute(404, "ChildContent", (RenderFragment)(builder4 => builder4.AddContent(405, L["Admin.ServerDetail.DefaultServer"])));
                        builder3.CloseComponent();
                        builder3.CloseElement();
                    }

                    // The connection-info section appears only when the latest test result carries
                    // a non-empty Info collection. Entries come out in that collection's own
                    // enumeration order.
                    if (ConnectionResult?.Info != null && ConnectionResult.Info.Count > 0)
                    {
                        builder3.OpenElement(406, "div");
                        builder3.AddAttribute(407, "style", "margin-top: var(--sx-spacing-m); border-top: var(--sx-border-width-thin) solid var(--sx-color-neutral-stroke-2); padding-top: var(--sx-spacing-m);");
                        builder3.AddAttribute(408, ScopeAttribute);
                        builder3.OpenComponent<SxStack>(409);
                        builder3.AddComponentParameter(410, "Orientation", StackOrientation.Vertical);
                        builder3.AddComponentParameter(411, "Gap", ControlSize.Medium);
                        builder3.AddAttribute(412, "ChildContent", (RenderFragment)(builder4 =>
                        {
                            builder4.OpenComponent<SxTypography>(413);
                            builder4.AddComponentParameter(414, "Variant", TypographyVariant.BodyStrong);
                            builder4.AddAttribute(415, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(416, L["Admin.ServerDetail.ConnectionInfo"])));
                            builder4.CloseComponent();
                            builder4.AddMarkupContent(417, " ");
                            builder4.OpenElement(418, "div");
                            builder4.AddAttribute(419, "class", "sx-admin-detail-info-grid");
                            builder4.AddAttribute(420, ScopeAttribute);
                            // Every iteration reuses the same sequence numbers, so Blazor matches
                            // entries by position across renders. Inserting an entry in the middle
                            // re-diffs all the entries after it.
                            foreach (var kv in ConnectionResult.Info)
                            {
                                builder4.OpenComponent<SxStack>(421);
                                builder4.AddComponentParameter(422, "Orientation", StackOrientation.Vertical);
                                builder4.AddComponentParameter(423, "Gap", ControlSize.Small);
                                builder4.AddAttribute(424, "ChildContent", (RenderFragment)(builder5 =>
                                {
                                    builder5.OpenComponent<SxTypography>(425);
                                    builder5.AddComponentParameter(426, "Variant", TypographyVariant.Caption);
                                    builder5.AddComponentParameter(427, "Class", "sx-admin-text-muted");
                                    builder5.AddAttribute(428, "ChildContent", (RenderFragment)(builder6 => builder6.AddContent(429, kv.Key)));
                                    builder5.CloseComponent();
                                    builder5.AddMarkupContent(430, " ");
                                    builder5.OpenComponent<SxTypography>(431);
                                    builder5.AddComponentParameter(432, "Variant", TypographyVariant.Body);
                                    builder5.AddComponentParameter(433, "Style", "word-break: break-all;");
                                    builder5.AddAttribute(434, "ChildContent", (RenderFragment)(builder6 => builder6.AddContent(435, kv.Value)));
                                    builder5.CloseComponent();
                                }));
                                builder4.CloseComponent();
                            }
                            builder4.CloseElement();
                        }));
                        builder3.CloseComponent();
                        builder3.CloseElement();
                    }

                    // Metadata is taken from the stored server record and is independent of any
                    // connection test. It is skipped when null or empty.
                    if (Server.Metadata != null && Server.Metadata.Count > 0)
                    {
                        builder3.OpenElement(436, "div");
                        builder3.AddAttribute(437, "style", "margin-top: var(--sx-spacing-m); border-top: var(--sx-border-width-thin) solid var(--sx-color-neutral-stroke-2); padding-top: var(--sx-spacing-m);");
                        builder3.AddAttribute(438, ScopeAttribute);
                        builder3.OpenComponent<SxStack>(439);
                        builder3.AddComponentParameter(440, "Orientation", StackOrientation.Vertical);
                        builder3.AddComponentParameter(441, "Gap", ControlSize.Medium);
                        builder3.AddAttribute(442, "ChildContent", (RenderFragment)(builder4 =>
                        {
                            builder4.OpenComponent<SxTypography>(443);
                            builder4.AddComponentParameter(444, "Variant", TypographyVariant.BodyStrong);
                            builder4.AddAttribute(445, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(446, L["Admin.ServerDetail.Metadata"])));
                            builder4.CloseComponent();
                            builder4.AddMarkupContent(447, " ");
                            builder4.OpenElement(448, "div");
                            builder4.AddAttribute(449, "class", "sx-admin-detail-info-grid");
                            builder4.AddAttribute(450, ScopeAttribute);
                            // As with the connection info, the per-entry sequence numbers repeat,
                            // so entries are diffed by position. Values use the Code variant and
                            // can wrap anywhere.
                            foreach (var kv in Server.Metadata)
                            {
                                builder4.OpenComponent<SxStack>(451);
                                builder4.AddComponentParameter(452, "Orientation", StackOrientation.Vertical);
                                builder4.AddComponentParameter(453, "Gap", ControlSize.Small);
                                builder4.AddAttribute(454, "ChildContent", (RenderFragment)(builder5 =>
                                {
                                    builder5.OpenComponent<SxTypography>(455);
                                    builder5.AddComponentParameter(456, "Variant", TypographyVariant.Caption);
                                    builder5.AddComponentParameter(457, "Class", "sx-admin-text-muted");
                                    builder5.AddAttribute(458, "ChildContent", (RenderFragment)(builder6 => builder6.AddContent(459, kv.Key)));
                                    builder5.CloseComponent();
                                    builder5.AddMarkupContent(460, " ");
                                    builder5.OpenComponent<SxTypography>(461);
                                    builder5.AddComponentParameter(462, "Variant", TypographyVariant.Code);
                                    builder5.AddComponentParameter(463, "Style", "word-break: break-all;");
                                    builder5.AddAttribute(464, "ChildContent", (RenderFragment)(builder6 => builder6.AddContent(465, kv.Value)));
                                    builder5.CloseComponent();
                                }));
                                builder4.CloseComponent();
                            }
                            builder4.CloseElement();
                        }));
                        builder3.CloseComponent();
                        builder3.CloseElement();
                    }
                }));
                builder2.CloseComponent();

                // Data overview card
                if (Server.Type == ServerType.DataServer || Server.Type == ServerType.SharedProfile)
                {
                    // This card is only built for DataServer and SharedProfile servers. Every
                    // other type ends after the server info card.
                    builder2.OpenComponent<SxCard>(466);
                    builder2.AddComponentParameter(467, "Flat", true);
                    builder2.AddAttribute(468, "Header", (RenderFragment)(builder3 =>
                    {
                        builder3.OpenComponent<SxTypography>(469);
                        builder3.AddComponentParameter(470, "Variant", TypographyVariant.H5);
                        builder3.AddAttribute(471, "ChildContent", (RenderFragment)(builder4 => builder4.AddContent(472, L["Admin.ServerDetail.DataOverview"])));
                        builder3.CloseComponent();
                    }));
                    builder2.AddAttribute(473, "ChildContent", (RenderFragment)(builder3 =>
                    {
                        // Loading takes precedence, then an available overview, then a text
                        // fallback. A stale overview is therefore hidden while a reload is in
                        // progress.
                        if (DataOverviewLoading)
                        {
                            builder3.OpenComponent<SxStack>(474);
                            builder3.AddComponentParameter(475, "Orientation", StackOrientation.Horizontal);
                            builder3.AddComponentParameter(476, "Gap", ControlSize.Small);
                            builder3.AddComponentParameter(477, "VerticalAlignment", VerticalAlignment.Center);
                            builder3.AddAttribute(478, "ChildContent", (RenderFragment)(builder4 =>
                            {
                                builder4.OpenComponent<SxProgressRing>(479);
                                builder4.AddComponentParameter(480, "Size", "ControlSize.Small");
                                builder4.CloseComponent();
                                builder4.AddMarkupContent(481, " ");
                                builder4.OpenComponent<SxTypography>(482);
                                builder4.AddAttribute(483, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(484, L["Admin.ServerDetail.LoadingDataOverview"])));
                                builder4.CloseComponent();
                            }));
                            builder3.CloseComponent();
                        }
                        else if (DataServerOverview != null)
                        {
                            builder3.OpenComponent<SxStack>(485);
                            builder3.AddComponentParameter(486, "Orientation", StackOrientation.Vertical);
                            builder3.AddComponentParameter(487, "Gap", ControlSize.Medium);
                            // The overview content is delegated to RenderDataOverview. It runs
                            // when the stack renders its child content, and that child content is
                            // only supplied while DataServerOverview is non-null.
                            builder3.AddAttribute(488, "ChildContent", (RenderFragment)(builder4 => RenderDataOverview(builder4)));
                            builder3.CloseComponent();
                        }
                        else
                        {
                            builder3.OpenComponent<SxTypography>(714);
                            builder3.AddComponentParameter(715, "Variant", TypographyVariant.Body);
                            builder3.AddComponentParameter(716, "Class", "sx-admin-text-muted");
                            builder3.AddAttribute(717, "ChildContent", (RenderFragment)(builder4 =>
                                builder4.AddContent(718, !string.IsNullOrWhiteSpace(DataOverviewStatusMessage) ? DataOverviewStatusMessage : L["Admin.ServerDetail.DataOverviewUnavailable"])));
                            builder3.CloseComponent();
                        }
                    }));
                    builder2.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        // The root div closes here, so the dialog below sits outside it and is emitted in all
        // three views, including the loading and not-found states.
        builder.CloseElement();
        builder.AddMarkupContent(719, " ");

        // The dialog is always part of the tree, and its visibility is driven by the field rather
        // than by adding or removing the component. VisibleChanged gives it a way to report
        // closing back to this page.
        builder.OpenComponent<SxAdminSyncSchemaDialog>(720);
        builder.AddComponentParameter(721, "Visible", _showSyncSchemaDialog);
        builder.AddComponentParameter(722, "VisibleChanged", EventCallback.Factory.Create<bool>(this, HandleSyncSchemaDialogVisibleChanged));
        // When Server is null this passes an empty string rather than null.
        builder.AddComponentParameter(723, "BaseUrl", GetServerBaseUrl());
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the body of the data overview card. First comes a grid of four totals (namespaces,
    /// tables, user-data rows and database size), then an expandable namespace list if any
    /// namespaces were supplied. It must only be called while DataServerOverview is non-null.
    /// </summary>
    private void RenderDataOverview(RenderTreeBuilder builder)
    {
        // The null-forgiving operator relies on BuildRenderTree calling this only in the branch
        // where DataServerOverview is non-null.
        var overview = DataServerOverview!;

        builder.OpenElement(489, "div");
        builder.AddAttribute(490, "class", "sx-admin-detail-stats-grid");
        builder.AddAttribute(491, ScopeAttribute);

        builder.OpenElement(492, "div");
        builder.AddAttribute(493, "class", "sx-admin-detail-stat-card");
        builder.AddAttribute(494, ScopeAttribute);
        builder.OpenElement(495, "div");
        builder.AddAttribute(496, "class", "sx-admin-detail-stat-icon");
        builder.AddAttribute(497, ScopeAttribute);
        builder.OpenComponent<SxIcon>(498);
        builder.AddComponentParameter(499, "Name", "folder-tree");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(500, " ");
        builder.OpenComponent<SxTypography>(501);
        builder.AddComponentParameter(502, "Variant", TypographyVariant.H4);
        builder.AddComponentParameter(503, "Class", "sx-admin-detail-stat-number");
        // The totals are rendered as they come from the overview object, with no formatting. Only
        // the database size goes through FormatBytes.
        builder.AddAttribute(504, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(505, overview.TotalNamespaces)));
        builder.CloseComponent();
        builder.AddMarkupContent(506, " ");
        builder.OpenComponent<SxTypography>(507);
        builder.AddComponentParameter(508, "Variant", TypographyVariant.Caption);
        builder.AddComponentParameter(509, "Class", "sx-admin-text-muted");
        builder.AddAttribute(510, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(511, L["Admin.ServerDetail.Namespaces"])));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(512, " ");

        builder.OpenElement(513, "div");
        builder.AddAttribute(514, "class", "sx-admin-detail-stat-card");
        builder.AddAttribute(515, ScopeAttribute);
        builder.OpenElement(516, "div");
        builder.AddAttribute(517, "class", "sx-admin-detail-stat-icon");
        builder.AddAttribute(518, ScopeAttribute);
        builder.OpenComponent<SxIcon>(519);
        builder.AddComponentParameter(520, "Name", "table");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(521, " ");
        builder.OpenComponent<SxTypography>(522);
        builder.AddComponentParameter(523, "Variant", TypographyVariant.H4);
        builder.AddComponentParameter(524, "Class", "sx-admin-detail-stat-number");
        builder.AddAttribute(525, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(526, overview.TotalTables)));
        builder.CloseComponent();
        builder.AddMarkupContent(527, " ");
        builder.OpenComponent<SxTypography>(528);
        builder.AddComponentParameter(529, "Variant", TypographyVariant.Caption);
        builder.AddComponentParameter(530, "Class", "sx-admin-text-muted");
        builder.AddAttribute(531, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(532, L["Admin.ServerDetail.Tables"])));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(533, " ");

        builder.OpenElement(534, "div");
        builder.AddAttribute(535, "class", "sx-admin-detail-stat-card");
        builder.AddAttribute(536, ScopeAttribute);
        builder.OpenElement(537, "div");
        builder.AddAttribute(538, "class", "sx-admin-detail-stat-icon");
        builder.AddAttribute(539, ScopeAttribute);
        builder.OpenComponent<SxIcon>(540);
        builder.AddComponentParameter(541, "Name", "database");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(542, " ");
        builder.OpenComponent<SxTypography>(543);
        builder.AddComponentParameter(544, "Variant", TypographyVariant.H4);
        builder.AddComponentParameter(545, "Class", "sx-admin-detail-stat-number");
        builder.AddAttribute(546, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(547, overview.TotalUserDataRows)));
        builder.CloseComponent();
        builder.AddMarkupContent(548, " ");
        builder.OpenComponent<SxTypography>(549);
        builder.AddComponentParameter(550, "Variant", TypographyVariant.Caption);
        builder.AddComponentParameter(551, "Class", "sx-admin-text-muted");
        builder.AddAttribute(552, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(553, L["Admin.ServerDetail.UserDataRows"])));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(554, " ");

        builder.OpenElement(555, "div");
        builder.AddAttribute(556, "class", "sx-admin-detail-stat-card");
        builder.AddAttribute(557, ScopeAttribute);
        builder.OpenElement(558, "div");
        builder.AddAttribute(559, "class", "sx-admin-detail-stat-icon");
        builder.AddAttribute(560, ScopeAttribute);
        builder.OpenComponent<SxIcon>(561);
        builder.AddComponentParameter(562, "Name", "hard-drive");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(563, " ");
        builder.OpenComponent<SxTypography>(564);
        builder.AddComponentParameter(565, "Variant", TypographyVariant.H4);
        builder.AddComponentParameter(566, "Class", "sx-admin-detail-stat-number");
        // The raw byte count is turned into a short string. For example, 5,242,880 bytes renders
        // "5.0 MB".
        builder.AddAttribute(567, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(568, FormatBytes(overview.DbSizeBytes))));
        builder.CloseComponent();
        builder.AddMarkupContent(569, " ");
        builder.OpenComponent<SxTypography>(570);
        builder.AddComponentParameter(571, "Variant", TypographyVariant.Caption);
        builder.AddComponentParameter(572, "Class", "sx-admin-text-muted");
        builder.AddAttribute(573, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(574, L["Admin.ServerDetail.DatabaseSize"])));
        builder.CloseComponent();
        builder.CloseElement();

        // The totals grid closes before the list. The list itself is added only when Namespaces is
        // non-null and has at least one entry, so an empty list renders no heading.
        builder.CloseElement();

        if (Namespaces != null && Namespaces.Count > 0)
        {
            builder.OpenComponent<SxStack>(575);
            builder.AddComponentParameter(576, "Orientation", StackOrientation.Vertical);
            builder.AddComponentParameter(577, "Gap", ControlSize.Small);
            builder.AddAttribute(578, "ChildContent", (RenderFragment)(builder2 =>
            {
                builder2.OpenComponent<SxTypography>(579);
                builder2.AddComponentParameter(580, "Variant", TypographyVariant.BodyStrong);
                builder2.AddAttribute(581, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(582, L["Admin.ServerDetail.NamespaceList"])));
                builder2.CloseComponent();

                // Each namespace header and its table rows are emitted into the same stack
                // builder, so the tables become siblings directly after their namespace header
                // rather than children of it.
                foreach (var ns in Namespaces)
                {
                    RenderNamespace(builder2, ns);
                }
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Renders one clickable namespace header and, when that namespace is expanded, a spinner, its
    /// table rows or a "no tables" line beneath it. What appears depends on the three private
    /// collections, which are keyed by the namespace name string.
    /// </summary>
    private void RenderNamespace(RenderTreeBuilder builder, NamespaceInfo ns)
    {
        builder.OpenElement(583, "div");
        builder.AddAttribute(584, "class", "sx-admin-detail-ns-item sx-admin-detail-ns-clickable");
        // Clicking the header toggles expansion. Because the callback is created with this
        // component as receiver, Blazor re-renders it after the async toggle has finished.
        builder.AddAttribute(585, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleNamespace(ns.Namespace)));
        builder.AddAttribute(586, ScopeAttribute);
        builder.OpenComponent<SxStack>(587);
        builder.AddComponentParameter(588, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(589, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(590, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(591, "Style", "width: 100%;");
        builder.AddAttribute(592, "ChildContent", (RenderFragment)(builder2 =>
        {
            builder2.OpenComponent<SxIcon>(593);
            // The chevron only mirrors membership in _expandedNamespaces. It points down when the
            // namespace is open and right when it is closed.
            builder2.AddComponentParameter(594, "Name", _expandedNamespaces.Contains(ns.Namespace) ? "chevron-down" : "chevron-right");
            builder2.AddComponentParameter(595, "Style", "font-size: 0.75rem; min-width: 0.75rem;");
            builder2.CloseComponent();
            builder2.AddMarkupContent(596, " ");
            builder2.OpenComponent<SxIcon>(597);
            builder2.AddComponentParameter(598, "Name", "folder");
            builder2.AddComponentParameter(599, "Class", "sx-admin-text-muted");
            builder2.CloseComponent();
            builder2.AddMarkupContent(600, " ");
            builder2.OpenComponent<SxTypography>(601);
            builder2.AddComponentParameter(602, "Variant", TypographyVariant.BodyStrong);
            builder2.AddAttribute(603, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(604, ns.Namespace)));
            builder2.CloseComponent();
            builder2.AddMarkupContent(605, " ");
            builder2.OpenComponent<SxSpacer>(606);
            builder2.CloseComponent();
            builder2.AddMarkupContent(607, " ");
            builder2.OpenComponent<SxBadge>(608);
            builder2.AddComponentParameter(609, "Appearance", BadgeAppearance.Lightweight);
            builder2.AddAttribute(610, "ChildContent", (RenderFragment)(builder3 =>
            {
                builder3.AddContent(611, ns.TableCount);
                builder3.AddContent(612, " ");
                builder3.AddContent(613, L["Admin.ServerDetail.TablesLabel"]);
            }));
            builder2.CloseComponent();
            builder2.AddMarkupContent(614, " ");
            builder2.OpenComponent<SxBadge>(615);
            builder2.AddComponentParameter(616, "Appearance", BadgeAppearance.Lightweight);
            builder2.AddAttribute(617, "ChildContent", (RenderFragment)(builder3 =>
            {
                // The rows badge adds user and app data rows together. For example, 120 user rows
                // and 30 app rows render "150" followed by the rows label.
                builder3.AddContent(618, ns.UserDataRows + ns.AppDataRows);
                builder3.AddContent(619, " ");
                builder3.AddContent(620, L["Admin.ServerDetail.RowsLabel"]);
            }));
            builder2.CloseComponent();
            // The last-activity caption is shown only when the namespace reports a value, using
            // the culture's short date and time.
            if (ns.LastActivity.HasValue)
            {
                builder2.OpenComponent<SxTypography>(621);
                builder2.AddComponentParameter(622, "Variant", TypographyVariant.Caption);
                builder2.AddComponentParameter(623, "Class", "sx-admin-text-muted");
                builder2.AddAttribute(624, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(625, ns.LastActivity.Value.ToString("g"))));
                builder2.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // A collapsed namespace contributes only its header. Any cached tables stay in
        // _namespaceTables, unrendered.
        if (!_expandedNamespaces.Contains(ns.Namespace))
        {
            return;
        }

        // A load in flight takes precedence over any cached tables for the same name, so a spinner
        // row is shown instead.
        if (_loadingNamespaces.Contains(ns.Namespace))
        {
            builder.OpenElement(626, "div");
            builder.AddAttribute(627, "class", "sx-admin-detail-table-item");
            builder.AddAttribute(628, ScopeAttribute);
            builder.OpenComponent<SxStack>(629);
            builder.AddComponentParameter(630, "Orientation", StackOrientation.Horizontal);
            builder.AddComponentParameter(631, "Gap", ControlSize.Small);
            builder.AddComponentParameter(632, "VerticalAlignment", VerticalAlignment.Center);
            builder.AddAttribute(633, "ChildContent", (RenderFragment)(builder2 =>
            {
                builder2.OpenComponent<SxProgressRing>(634);
                builder2.AddComponentParameter(635, "Size", "ControlSize.Small");
                builder2.CloseComponent();
                builder2.AddMarkupContent(636, " ");
                builder2.OpenComponent<SxTypography>(637);
                builder2.AddComponentParameter(638, "Variant", TypographyVariant.Caption);
                builder2.AddAttribute(639, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(640, L["Admin.ServerDetail.LoadingTables"])));
                builder2.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_namespaceTables.TryGetValue(ns.Namespace, out var tables) && tables.Count > 0)
        {
            // Tables are rendered in the order the handler returned them, one RenderTable call
            // each.
            foreach (var table in tables)
            {
                RenderTable(builder, ns, table);
            }
        }
        else
        {
            // This row covers every remaining case: an empty list, a load that threw and was
            // cached as empty, no LoadTablesHandler, or a cache cleared by a revision change with
            // no handler to refill it.
            builder.OpenElement(706, "div");
            builder.AddAttribute(707, "class", "sx-admin-detail-table-item");
            builder.AddAttribute(708, ScopeAttribute);
            builder.OpenComponent<SxTypography>(709);
            builder.AddComponentParameter(710, "Variant", TypographyVariant.Caption);
            builder.AddComponentParameter(711, "Class", "sx-admin-text-muted");
            builder.AddAttribute(712, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(713, L["Admin.ServerDetail.NoTables"])));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Renders one table row under an expanded namespace. Clicking the row navigates to the table,
    /// and the Manage button raises OnManageTable instead. The badges show merge strategy, user
    /// count and user-data rows.
    /// </summary>
    private void RenderTable(RenderTreeBuilder builder, NamespaceInfo ns, TableInfo table)
    {
        builder.OpenElement(641, "div");
        builder.AddAttribute(642, "class", "sx-admin-detail-table-item sx-admin-detail-table-clickable");
        // A row click goes through NavigateToTable, which raises OnNavigateToTable with the
        // namespace and table name pair.
        builder.AddAttribute(643, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToTable(ns.Namespace, table.TableName)));
        // The click is stopped from bubbling past this row to enclosing elements, so it only
        // triggers the table navigation.
        builder.AddEventStopPropagationAttribute(644, "onclick", true);
        builder.AddAttribute(645, ScopeAttribute);
        builder.OpenComponent<SxStack>(646);
        builder.AddComponentParameter(647, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(648, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(649, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(650, "Style", "width: 100%;");
        builder.AddAttribute(651, "ChildContent", (RenderFragment)(builder2 =>
        {
            builder2.OpenComponent<SxIcon>(652);
            builder2.AddComponentParameter(653, "Name", "table");
            builder2.AddComponentParameter(654, "Style", "font-size: 0.75rem; color: var(--sx-color-neutral-foreground-3);");
            builder2.CloseComponent();
            builder2.AddMarkupContent(655, " ");
            builder2.OpenElement(656, "div");
            builder2.AddAttribute(657, ScopeAttribute);
            builder2.OpenComponent<SxTypography>(658);
            builder2.AddComponentParameter(659, "Variant", TypographyVariant.Body);
            builder2.AddAttribute(660, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(661, GetTableDisplayName(table))));
            builder2.CloseComponent();
            builder2.AddMarkupContent(662, " ");
            builder2.OpenComponent<SxTypography>(663);
            builder2.AddComponentParameter(664, "Variant", TypographyVariant.Caption);
            builder2.AddComponentParameter(665, "Class", "sx-admin-text-muted");
            builder2.AddAttribute(666, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(667, table.TableName)));
            builder2.CloseComponent();
            builder2.CloseElement();
            builder2.AddMarkupContent(668, " ");
            builder2.OpenComponent<SxSpacer>(669);
            builder2.CloseComponent();
            builder2.AddMarkupContent(670, " ");
            builder2.OpenElement(671, "div");
            // This wrapper stops the Manage button's click from bubbling up to the row div.
            // Without it, clicking Manage would also fire the row's navigation.
            builder2.AddEventStopPropagationAttribute(672, "onclick", true);
            builder2.AddAttribute(673, ScopeAttribute);
            builder2.OpenComponent<SxButton>(674);
            builder2.AddComponentParameter(675, "Appearance", ButtonAppearance.Outline);
            builder2.AddComponentParameter(676, "Size", ControlSize.Small);
            // The Manage callback receives the same namespace and table name tuple shape as the
            // row navigation callback.
            builder2.AddComponentParameter(677, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnManageTable.InvokeAsync((ns.Namespace, table.TableName))));
            builder2.AddAttribute(678, "ChildContent", (RenderFragment)(builder3 =>
            {
                builder3.OpenComponent<SxIcon>(679);
                builder3.AddComponentParameter(680, "Name", "pen-to-square");
                builder3.CloseComponent();
                builder3.AddMarkupContent(681, " ");
                builder3.AddContent(682, L["Admin.ServerDetail.ManageTable"]);
            }));
            builder2.CloseComponent();
            builder2.CloseElement();
            builder2.AddMarkupContent(683, " ");
            builder2.OpenComponent<SxBadge>(684);
            builder2.AddComponentParameter(685, "Appearance", BadgeAppearance.Lightweight);
            // MergeStrategy is shown in a badge exactly as it is stored on the TableInfo, with no
            // localization or mapping.
            builder2.AddAttribute(686, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(687, table.MergeStrategy)));
            builder2.CloseComponent();
            builder2.AddMarkupContent(688, " ");
            builder2.OpenComponent<SxBadge>(689);
            builder2.AddComponentParameter(690, "Appearance", BadgeAppearance.Lightweight);
            builder2.AddAttribute(691, "ChildContent", (RenderFragment)(builder3 =>
            {
                builder3.AddContent(692, table.UserCount);
                builder3.AddContent(693, " ");
                builder3.AddContent(694, L["Admin.ServerDetail.UsersLabel"]);
            }));
            builder2.CloseComponent();
            builder2.AddMarkupContent(695, " ");
            builder2.OpenComponent<SxBadge>(696);
            builder2.AddComponentParameter(697, "Appearance", BadgeAppearance.Lightweight);
            builder2.AddAttribute(698, "ChildContent", (RenderFragment)(builder3 =>
            {
                builder3.AddContent(699, table.UserDataRows);
                builder3.AddContent(700, " ");
                builder3.AddContent(701, L["Admin.ServerDetail.RowsLabel"]);
            }));
            builder2.CloseComponent();
            builder2.AddMarkupContent(702, " ");
            builder2.OpenComponent<SxIcon>(703);
            builder2.AddComponentParameter(704, "Name", "arrow-right");
            builder2.AddComponentParameter(705, "Style", "font-size: 0.75rem; color: var(--sx-color-neutral-foreground-3);");
            builder2.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs on every parameter update. It first drops expanded namespaces that are no longer
    /// listed, and stops there unless DataOverviewRevision has changed. On a new revision it clears
    /// the table cache and reloads tables for each still-expanded namespace. Blazor renders once
    /// when the first await is pending and again after the method completes, but not between
    /// individual loads.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // A null Namespaces becomes an empty set, which collapses every namespace on the next
        // line.
        var availableNamespaces = Namespaces?
            .Select(namespaceInfo => namespaceInfo.Namespace)
            .ToHashSet(StringComparer.Ordinal)
            ?? new HashSet<string>(StringComparer.Ordinal);

        // Keeps only expanded names that still exist. For example, expanded {"a", "b"} with
        // incoming namespaces {"b", "c"} leaves {"b"}.
        _expandedNamespaces.IntersectWith(availableNamespaces);

        // Any parameter change that leaves the revision unchanged keeps the cached tables as they
        // are, even if Namespaces itself was replaced.
        if (_lastDataOverviewRevision == DataOverviewRevision)
        {
            return;
        }

        _lastDataOverviewRevision = DataOverviewRevision;
        // A new revision invalidates every cached table list, including lists for collapsed
        // namespaces. Those are fetched again on their next expand.
        _namespaceTables.Clear();

        // With nothing expanded, or no handler, the cache simply stays empty. An expanded
        // namespace without a handler then shows the "no tables" line.
        if (_expandedNamespaces.Count == 0 || LoadTablesHandler == null)
        {
            return;
        }

        // This is a snapshot of the expanded set. ToggleNamespace can add or remove names while a
        // load is awaited, and that would otherwise change the set being enumerated.
        var expandedNamespaces = _expandedNamespaces.ToList();
        foreach (var ns in expandedNamespaces)
        {
            // All namespaces are marked loading before the first await, so the render Blazor
            // performs at that await shows a spinner for each of them at once.
            _loadingNamespaces.Add(ns);
        }

        // Loads run one after another, not in parallel. With three expanded namespaces the handler
        // is called three times in sequence, and the spinners remain until the whole loop ends.
        foreach (var ns in expandedNamespaces)
        {
            try
            {
                _namespaceTables[ns] = await LoadTablesHandler(ns);
            }
            catch
            {
                // Any exception from the handler is swallowed and cached as an empty list. The
                // namespace then shows "no tables" until the revision changes again.
                _namespaceTables[ns] = new List<TableInfo>();
            }
            finally
            {
                // The finally block clears the loading mark whether the load succeeded or threw.
                _loadingNamespaces.Remove(ns);
            }
        }
    }

    /// <summary>
    /// Flips one namespace between expanded and collapsed. On expand it loads and caches the table
    /// list through LoadTablesHandler, but only when no entry for that namespace is cached yet. It
    /// is invoked through an EventCallback, so Blazor re-renders after it completes.
    /// </summary>
    private async Task ToggleNamespace(string ns)
    {
        if (_expandedNamespaces.Contains(ns))
        {
            // Collapsing only removes the name from the set. The cached tables are kept for the
            // next expand.
            _expandedNamespaces.Remove(ns);
        }
        else
        {
            _expandedNamespaces.Add(ns);

            // Lazy-load tables if not already loaded
            if (!_namespaceTables.ContainsKey(ns) && LoadTablesHandler != null)
            {
                // The loading mark plus an explicit StateHasChanged makes the spinner row appear
                // before the handler's task is awaited.
                _loadingNamespaces.Add(ns);
                StateHasChanged();

                try
                {
                    // The result is cached under the namespace name, so later expands reuse it
                    // until OnParametersSetAsync clears the cache on a new revision.
                    _namespaceTables[ns] = await LoadTablesHandler(ns);
                }
                catch
                {
                    // A failing handler is cached as an empty list, the same way
                    // OnParametersSetAsync treats it. Re-expanding does not retry the load.
                    _namespaceTables[ns] = new List<TableInfo>();
                }
                finally
                {
                    // The loading mark is cleared in every outcome. The EventCallback's automatic
                    // re-render then swaps the spinner for the tables or the "no tables" line.
                    _loadingNamespaces.Remove(ns);
                }
            }
        }
    }

    /// <summary>
    /// Opens the sync-schema dialog only when the server has a non-blank base URL. This mirrors the
    /// button's Disabled rule, so an empty or whitespace URL leaves the flag untouched.
    /// </summary>
    private void OpenSyncSchemaDialog()
    {
        if (string.IsNullOrWhiteSpace(GetServerBaseUrl()))
        {
            return;
        }

        _showSyncSchemaDialog = true;
    }

    /// <summary>
    /// Receives the dialog's own visibility changes, for example false when it closes, so the next
    /// render passes the matching value back in.
    /// </summary>
    private Task HandleSyncSchemaDialogVisibleChanged(bool visible)
    {
        _showSyncSchemaDialog = visible;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Falls back to an empty string when there is no server or no BaseUrl, so callers can test it
    /// with IsNullOrWhiteSpace and the dialog never receives null.
    /// </summary>
    private string GetServerBaseUrl()
    {
        return Server?.BaseUrl ?? string.Empty;
    }

    /// <summary>
    /// Wraps the two names into the tuple shape OnNavigateToTable expects.
    /// </summary>
    private async Task NavigateToTable(string ns, string table)
    {
        await OnNavigateToTable.InvokeAsync((ns, table));
    }

    /// <summary>
    /// Maps the server type to its label. DataServer returns the fixed text "DataServer" rather
    /// than a localized string, and any value not listed falls back to the localized "unknown"
    /// label.
    /// </summary>
    private string GetServerTypeName(ServerType type)
    {
        return type switch
        {
            ServerType.Keycloak => L["Admin.ServerManagement.ServerType.Keycloak"],
            ServerType.SharedProfile => L["Admin.ServerManagement.ServerType.SharedProfile"],
            ServerType.BrinoRexApp => L["Admin.ServerManagement.ServerType.BrinoRexApp"],
            ServerType.DataServer => "DataServer",
            _ => L["Admin.ServerManagement.ServerType.Unknown"]
        };
    }

    /// <summary>
    /// Maps the auth method enum to a localized label. Any value not listed here falls back to the
    /// localized "unknown" auth label.
    /// </summary>
    private string GetAuthMethodName(AuthMethod method)
    {
        return method switch
        {
            AuthMethod.None => L["Admin.ServerManagement.Auth.None"],
            AuthMethod.BearerToken => L["Admin.ServerManagement.Auth.Bearer"],
            AuthMethod.BasicAuth => L["Admin.ServerManagement.Auth.Basic"],
            AuthMethod.Password => L["Admin.ServerManagement.Auth.Password"],
            AuthMethod.ClientCredentials => L["Admin.ServerManagement.Auth.ClientCredentials"],
            _ => L["Admin.ServerManagement.Auth.Unknown"]
        };
    }

    /// <summary>
    /// Picks the largest binary unit that keeps the value under 1024. For example, 512 gives "512
    /// B", 1536 gives "1.5 KB", 3,145,728 gives "3.0 MB" and 2,147,483,648 gives "2.00 GB". Decimal
    /// separators follow the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        // 1024 * 1024 and 1024 * 1024 * 1024 are int constants that fit in int, and they are
        // compared against a long. GB is the largest unit, so terabyte-sized values are still
        // shown in GB.
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }

    /// <summary>
    /// Passes the localizer, the raw table name and the optional display name to
    /// SyncEntityDisplayText, which decides the label shown above the raw table name in each row.
    /// </summary>
    private string GetTableDisplayName(TableInfo table)
    {
        return SyncEntityDisplayText.GetTableDisplayName(L, table.TableName, table.DisplayName);
    }
}

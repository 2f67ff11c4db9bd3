/*
 * Shows the identity servers kept in the injected admin config storage as a grid of cards, and
 * lets an admin add, edit, delete, select and connection-test them. On startup it loads the list
 * from storage, then starts testing every server in the background without waiting for the tests.
 * Every action writes to storage first, then raises the matching parent callback, then reloads the
 * list from storage. The render methods read the fields `_servers`, `_loading`, `_testingServers`
 * and `_connectionStatus`, which the handlers change. Two dialogs, one for editing and one for
 * confirming a delete, are always in the render tree; boolean fields decide whether each is
 * visible.
 */
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components.Admin;

/// <summary>
/// Admin server list component.
/// </summary>
public class SxAdminServerList : ComponentBase
{
    /// <summary>
    /// Added as a valueless attribute to each plain HTML element this component creates (root div,
    /// grid, clickable area, status div, the bold name in the delete dialog). Child components do
    /// not receive it.
    /// </summary>
    private const string ScopeAttribute = "brinorex-blazor";

    /// <summary>
    /// Source of the server list and target of every save, delete and default change. Tests also
    /// write to it when a connection succeeds.
    /// </summary>
    [Inject]
    private IAdminConfigStorage ConfigStorage { get; set; } = null!;

    /// <summary>
    /// Raised after `SelectServer` has made the server the default in storage, before the list is
    /// reloaded.
    /// </summary>
    [Parameter]
    public EventCallback<AdminServer> OnServerSelected { get; set; }

    /// <summary>
    /// Raised only when the editor dialog was opened through `AddServer`, after the save has
    /// finished.
    /// </summary>
    [Parameter]
    public EventCallback<AdminServer> OnServerAdded { get; set; }

    /// <summary>
    /// Raised when the editor dialog was opened through `EditServer`. It receives the object
    /// returned by the editor, not the card's own instance.
    /// </summary>
    [Parameter]
    public EventCallback<AdminServer> OnServerEdited { get; set; }

    /// <summary>
    /// Raised after the storage delete. It receives the instance that was shown in the list.
    /// </summary>
    [Parameter]
    public EventCallback<AdminServer> OnServerDeleted { get; set; }

    /// <summary>
    /// Raised from two places: clicking a card's summary area, and the "View Details" menu item.
    /// </summary>
    [Parameter]
    public EventCallback<AdminServer> OnViewDetails { get; set; }

    /// <summary>
    /// Optional. When null, `TestConnection` and `TestAllConnectionsAsync` return at once and every
    /// card keeps showing "Not tested".
    /// </summary>
    [Parameter]
    public Func<AdminServer, Task<ConnectionTestResult>>? TestConnectionHandler { get; set; }

    /// <summary>
    /// Appended after the fixed root class with a space between them. A null value leaves a
    /// trailing space.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public string? Style { get; set; }

    /// <summary>
    /// Title shown at the left of the toolbar.
    /// </summary>
    [Parameter]
    public string HeaderText { get; set; } = "Identity Servers";

    /// <summary>
    /// Replaced as a whole by each `RefreshServers` call and never edited in place. It starts empty
    /// until the first load finishes.
    /// </summary>
    private List<AdminServer> _servers = new();
    /// <summary>
    /// Starts true, so the first render, which happens before `OnInitializedAsync` finishes, shows
    /// the spinner and not the empty-state card.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Ids of servers whose test is running. It drives the "Testing..." status and disables that
    /// server's Test Connection menu item.
    /// </summary>
    private HashSet<string> _testingServers = new();
    /// <summary>
    /// Last test result for each server id. It survives `RefreshServers`, so cards keep their
    /// status after a reload. Entries are removed only when the server is deleted or retested.
    /// </summary>
    private Dictionary<string, ConnectionTestResult> _connectionStatus = new();

    /// <summary>
    /// Builds a root div that holds the main stack, followed by the editor and delete dialogs. Each
    /// builder call uses a fixed sequence constant, and the numbers stay unique across every method
    /// and fragment here. The diff uses them to match frames between renders, so edits should keep
    /// them constant and not reuse them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-admin-server-list " + Class);
        builder.AddAttribute(2, "style", Style);
        builder.AddAttribute(3, ScopeAttribute);

        builder.OpenComponent<SxStack>(4);
        builder.AddComponentParameter(5, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(6, "Gap", ControlSize.Medium);
        // The body is passed as a method-group fragment, so `RenderBody` runs again on every
        // render of this component.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
        // Whitespace markup only, matching the text between elements in a Razor template.
        builder.AddMarkupContent(232, "\n");

        builder.OpenComponent<SxDialog>(233);
        // The title depends on `_isNewServer`, which `AddServer` or `EditServer` set just before
        // they open the dialog.
        builder.AddComponentParameter(234, "Title", _isNewServer ? "Add Server" : "Edit Server");
        builder.AddComponentParameter(235, "Width", "600px");
        builder.AddComponentParameter(236, "Visible", _editorDialogOpen);
        // Two-way visibility. When the dialog closes itself, this callback clears
        // `_editorDialogOpen`; because the callback targets this component, it re-renders
        // afterwards. This path leaves `_editingServer` set, unlike Cancel.
        builder.AddComponentParameter(237, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _editorDialogOpen = value));
        builder.AddAttribute(238, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<SxAdminServerEditor>(239);
            // Receives the working copy from `AddServer` or `EditServer`, never the object shown
            // in the list. `ShowActions` is off because this dialog's footer provides Cancel and
            // Save.
            content.AddComponentParameter(240, "Server", _editingServer);
            content.AddComponentParameter(241, "ShowActions", false);
            // The reference is captured after the editor first renders. Until then `_serverEditor`
            // is null, and `SaveServer` checks for that.
            content.AddComponentReferenceCapture(242, editor => _serverEditor = (SxAdminServerEditor)editor);
            content.CloseComponent();
        }));
        builder.AddAttribute(243, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SxButton>(244);
            footer.AddComponentParameter(245, "Appearance", ButtonAppearance.Outline);
            // `CancelEdit` hides the dialog and drops the working copy, so unsaved edits are
            // thrown away.
            footer.AddComponentParameter(246, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
            footer.AddAttribute(247, "ChildContent", (RenderFragment)(label => label.AddContent(248, " Cancel ")));
            footer.CloseComponent();
            footer.AddMarkupContent(249, "\n");
            footer.OpenComponent<SxButton>(250);
            footer.AddComponentParameter(251, "Appearance", ButtonAppearance.Accent);
            // `SaveServer` reads the edited server back through `_serverEditor` rather than from
            // `_editingServer`.
            footer.AddComponentParameter(252, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveServer));
            footer.AddAttribute(253, "ChildContent", (RenderFragment)(label =>
            {
                label.OpenComponent<SxIcon>(254);
                label.AddComponentParameter(255, "Name", "floppy-disk");
                label.CloseComponent();
                label.AddContent(256, " Save ");
            }));
            footer.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(257, "\n");

        // Rendered even while hidden, when `_deletingServer` may still be null.
        builder.OpenComponent<SxDialog>(258);
        builder.AddComponentParameter(259, "Title", "Delete Server");
        builder.AddComponentParameter(260, "Visible", _deleteDialogOpen);
        builder.AddComponentParameter(261, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _deleteDialogOpen = value));
        builder.AddAttribute(262, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<SxStack>(263);
            content.AddComponentParameter(264, "Orientation", StackOrientation.Vertical);
            content.AddComponentParameter(265, "Gap", ControlSize.Medium);
            content.AddAttribute(266, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<SxMessageBar>(267);
                stack.AddComponentParameter(268, "Intent", MessageIntent.Error);
                stack.AddAttribute(269, "ChildContent", (RenderFragment)(message =>
                {
                    message.OpenComponent<SxIcon>(270);
                    message.AddComponentParameter(271, "Name", "triangle-exclamation");
                    message.CloseComponent();
                    message.AddContent(272, " This action cannot be undone. ");
                }));
                stack.CloseComponent();
                stack.AddMarkupContent(273, "\n");
                stack.OpenComponent<SxTypography>(274);
                stack.AddComponentParameter(275, "Variant", TypographyVariant.Body);
                stack.AddAttribute(276, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(277, " Are you sure you want to delete the server ");
                    text.OpenElement(278, "strong");
                    text.AddAttribute(279, ScopeAttribute);
                    // Null-conditional, because this text is built whenever the dialog is in the
                    // tree, including before any delete has been requested.
                    text.AddContent(280, _deletingServer?.Name);
                    text.CloseElement();
                    text.AddContent(281, "? ");
                }));
                stack.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(282, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SxButton>(283);
            footer.AddComponentParameter(284, "Appearance", ButtonAppearance.Outline);
            // Hides the dialog only. `_deletingServer` stays set until the next `ConfirmDelete`
            // replaces it.
            footer.AddComponentParameter(285, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _deleteDialogOpen = false));
            footer.AddAttribute(286, "ChildContent", (RenderFragment)(label => label.AddContent(287, " Cancel ")));
            footer.CloseComponent();
            footer.AddMarkupContent(288, "\n");
            footer.OpenComponent<SxButton>(289);
            footer.AddComponentParameter(290, "Appearance", ButtonAppearance.Accent);
            // `DeleteServer` acts on whichever server `ConfirmDelete` stored last.
            footer.AddComponentParameter(291, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteServer));
            footer.AddAttribute(292, "ChildContent", (RenderFragment)(label =>
            {
                label.OpenComponent<SxIcon>(293);
                label.AddComponentParameter(294, "Name", "trash");
                label.CloseComponent();
                label.AddContent(295, " Delete ");
            }));
            footer.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Always draws the toolbar first. Below it comes exactly one of three views: a loading row, an
    /// empty-state card, or the server grid.
    /// </summary>
    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(8);
        builder.AddComponentParameter(9, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(10, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(11, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)RenderToolbar);
        builder.CloseComponent();

        // The early return keeps the grid and the empty card out of the tree while a load is
        // running, but the toolbar stays visible.
        if (_loading)
        {
            builder.OpenComponent<SxStack>(37);
            builder.AddComponentParameter(38, "Orientation", StackOrientation.Horizontal);
            builder.AddComponentParameter(39, "Gap", ControlSize.Small);
            builder.AddComponentParameter(40, "VerticalAlignment", VerticalAlignment.Center);
            builder.AddAttribute(41, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<SxProgressRing>(42);
                content.AddComponentParameter(43, "Size", "ControlSize.Small");
                content.CloseComponent();
                content.AddMarkupContent(44, "\n");
                content.OpenComponent<SxTypography>(45);
                content.AddAttribute(46, "ChildContent", (RenderFragment)(text => text.AddContent(47, "Loading servers...")));
                content.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        // Reached only after a load has finished with no servers.
        if (_servers.Count == 0)
        {
            builder.OpenComponent<SxCard>(48);
            builder.AddAttribute(49, "ChildContent", (RenderFragment)RenderEmptyState);
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "sx-admin-server-grid");
        builder.AddAttribute(80, ScopeAttribute);
        // Each iteration has its own `server` variable, so each card's fragment and click handlers
        // are bound to that card's server.
        foreach (var server in _servers)
        {
            builder.OpenComponent<SxCard>(81);
            builder.AddComponentParameter(82, "Hoverable", true);
            // Default servers get an extra class; see `GetServerCardClass`.
            builder.AddComponentParameter(83, "Class", GetServerCardClass(server));
            builder.AddAttribute(84, "ChildContent", (RenderFragment)(card => RenderServerCard(card, server)));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Fills the horizontal header stack. The title takes up the free width because of its `flex:
    /// 1` style, which pushes the two buttons to the right.
    /// </summary>
    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxTypography>(13);
        builder.AddComponentParameter(14, "Variant", TypographyVariant.H5);
        builder.AddComponentParameter(15, "Style", "flex: 1;");
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(text => text.AddContent(17, HeaderText)));
        builder.CloseComponent();
        builder.AddMarkupContent(18, "\n");

        builder.OpenComponent<SxButton>(19);
        builder.AddComponentParameter(20, "Appearance", ButtonAppearance.Outline);
        builder.AddComponentParameter(21, "Size", ControlSize.Small);
        // Reloads from storage only. Connection tests are not rerun, and cached statuses stay for
        // ids that are still in the list.
        builder.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshServers));
        // Disabled while `_loading` is true, so the button cannot start a second load while one is
        // shown as running.
        builder.AddComponentParameter(23, "Disabled", _loading);
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(label =>
        {
            label.OpenComponent<SxIcon>(25);
            label.AddComponentParameter(26, "Name", "arrows-rotate");
            label.CloseComponent();
            label.AddContent(27, " Refresh ");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(28, "\n");

        builder.OpenComponent<SxButton>(29);
        builder.AddComponentParameter(30, "Appearance", ButtonAppearance.Accent);
        builder.AddComponentParameter(31, "Size", ControlSize.Small);
        builder.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddServer));
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(label =>
        {
            label.OpenComponent<SxIcon>(34);
            label.AddComponentParameter(35, "Name", "plus");
            label.CloseComponent();
            label.AddContent(36, " Add Server ");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses the same `AddServer` handler as the toolbar button, so both open the same empty editor.
    /// </summary>
    private void RenderEmptyState(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(50);
        builder.AddComponentParameter(51, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(52, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(53, "HorizontalAlignment", HorizontalAlignment.Center);
        builder.AddComponentParameter(54, "Style", "padding: 2rem;");
        builder.AddAttribute(55, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<SxIcon>(56);
            content.AddComponentParameter(57, "Name", "server");
            content.AddComponentParameter(58, "Style", "font-size: 3rem; color: var(--sx-color-neutral-foreground-3);");
            content.CloseComponent();
            content.AddMarkupContent(59, "\n");

            content.OpenComponent<SxTypography>(60);
            content.AddComponentParameter(61, "Variant", TypographyVariant.H6);
            content.AddAttribute(62, "ChildContent", (RenderFragment)(text => text.AddContent(63, "No servers configured")));
            content.CloseComponent();
            content.AddMarkupContent(64, "\n");

            content.OpenComponent<SxTypography>(65);
            content.AddComponentParameter(66, "Variant", TypographyVariant.Body);
            content.AddComponentParameter(67, "Style", "color: var(--sx-color-neutral-foreground-3);");
            content.AddAttribute(68, "ChildContent", (RenderFragment)(text => text.AddContent(69, " Add an identity server to start managing users and roles. ")));
            content.CloseComponent();
            content.AddMarkupContent(70, "\n");

            content.OpenComponent<SxButton>(71);
            content.AddComponentParameter(72, "Appearance", ButtonAppearance.Accent);
            content.AddComponentParameter(73, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddServer));
            content.AddAttribute(74, "ChildContent", (RenderFragment)(label =>
            {
                label.OpenComponent<SxIcon>(75);
                label.AddComponentParameter(76, "Name", "plus");
                label.CloseComponent();
                label.AddContent(77, " Add Your First Server ");
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// A card has three parts side by side: a clickable summary that raises `OnViewDetails`, the
    /// connection status, and the actions menu.
    /// </summary>
    private void RenderServerCard(RenderTreeBuilder builder, AdminServer server)
    {
        builder.OpenComponent<SxStack>(85);
        builder.AddComponentParameter(86, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(87, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(88, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddAttribute(89, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(90, "div");
            content.AddAttribute(91, "class", "sx-admin-server-clickable");
            // The click area covers only the summary. Clicks on the status or the menu are outside
            // this div.
            content.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnViewDetails.InvokeAsync(server)));
            content.AddAttribute(93, ScopeAttribute);
            content.OpenComponent<SxStack>(94);
            content.AddComponentParameter(95, "Orientation", StackOrientation.Horizontal);
            content.AddComponentParameter(96, "Gap", ControlSize.Medium);
            content.AddComponentParameter(97, "VerticalAlignment", VerticalAlignment.Center);
            content.AddComponentParameter(98, "Style", "flex: 1;");
            content.AddAttribute(99, "ChildContent", (RenderFragment)(summary => RenderServerSummary(summary, server)));
            content.CloseComponent();
            content.CloseElement();
            content.AddMarkupContent(148, "\n");

            content.OpenElement(149, "div");
            content.AddAttribute(150, "class", "sx-admin-server-status");
            content.AddAttribute(151, ScopeAttribute);
            // Written straight into this builder and not wrapped in a fragment, so the status
            // frames sit directly inside the status div.
            RenderServerStatus(content, server);
            content.CloseElement();
            content.AddMarkupContent(197, "\n");

            content.OpenComponent<SxStack>(198);
            content.AddComponentParameter(199, "Orientation", StackOrientation.Horizontal);
            content.AddComponentParameter(200, "Gap", ControlSize.Small);
            content.AddComponentParameter(201, "VerticalAlignment", VerticalAlignment.Center);
            content.AddAttribute(202, "ChildContent", (RenderFragment)(menu => RenderServerMenu(menu, server)));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows an icon chosen by server type, then a column with the name and optional Default tag,
    /// the base URL, and badges.
    /// </summary>
    private void RenderServerSummary(RenderTreeBuilder builder, AdminServer server)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "sx-admin-server-icon");
        builder.AddAttribute(102, ScopeAttribute);
        builder.OpenComponent<SxIcon>(103);
        // Unknown types fall back to a generic icon in `GetServerIcon`.
        builder.AddComponentParameter(104, "Name", GetServerIcon(server.Type));
        builder.AddComponentParameter(105, "Style", "font-size: 1.5rem;");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(106, "\n");

        builder.OpenComponent<SxStack>(107);
        builder.AddComponentParameter(108, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(109, "Gap", ControlSize.None);
        builder.AddComponentParameter(110, "Style", "flex: 1;");
        builder.AddAttribute(111, "ChildContent", (RenderFragment)(details =>
        {
            details.OpenComponent<SxStack>(112);
            details.AddComponentParameter(113, "Orientation", StackOrientation.Horizontal);
            details.AddComponentParameter(114, "Gap", ControlSize.Small);
            details.AddComponentParameter(115, "VerticalAlignment", VerticalAlignment.Center);
            details.AddAttribute(116, "ChildContent", (RenderFragment)(title =>
            {
                title.OpenComponent<SxTypography>(117);
                title.AddComponentParameter(118, "Variant", TypographyVariant.BodyStrong);
                title.AddComponentParameter(119, "Class", "sx-admin-server-name");
                title.AddAttribute(120, "ChildContent", (RenderFragment)(text => text.AddContent(121, server.Name)));
                title.CloseComponent();

                // The Default tag is the only visible sign of the default server on the card,
                // apart from the card class.
                if (server.IsDefault)
                {
                    title.OpenComponent<SxTag>(122);
                    title.AddComponentParameter(123, "Appearance", TagAppearance.Warning);
                    title.AddComponentParameter(124, "Shape", TagShape.Capsule);
                    title.AddAttribute(125, "ChildContent", (RenderFragment)(text => text.AddContent(126, "Default")));
                    title.CloseComponent();
                }
            }));
            details.CloseComponent();
            details.AddMarkupContent(127, "\n");

            details.OpenComponent<SxTypography>(128);
            details.AddComponentParameter(129, "Variant", TypographyVariant.Caption);
            details.AddComponentParameter(130, "Style", "color: var(--sx-color-neutral-foreground-3);");
            details.AddAttribute(131, "ChildContent", (RenderFragment)(text => text.AddContent(132, server.BaseUrl)));
            details.CloseComponent();
            details.AddMarkupContent(133, "\n");

            details.OpenComponent<SxStack>(134);
            details.AddComponentParameter(135, "Orientation", StackOrientation.Horizontal);
            details.AddComponentParameter(136, "Gap", ControlSize.Small);
            details.AddComponentParameter(137, "Style", "margin-top: 0.25rem;");
            details.AddAttribute(138, "ChildContent", (RenderFragment)(badges =>
            {
                badges.OpenComponent<SxBadge>(139);
                badges.AddComponentParameter(140, "Appearance", BadgeAppearance.Lightweight);
                badges.AddAttribute(141, "ChildContent", (RenderFragment)(text => text.AddContent(142, GetServerTypeName(server.Type))));
                badges.CloseComponent();

                // Both conditions must hold. For example, a Keycloak server whose `DefaultRealm`
                // is "" shows only the type badge, and a non-Keycloak server never shows a realm
                // badge.
                if (server.Type == ServerType.Keycloak && !string.IsNullOrEmpty(server.DefaultRealm))
                {
                    badges.OpenComponent<SxBadge>(143);
                    badges.AddComponentParameter(144, "Appearance", BadgeAppearance.Informational);
                    badges.AddAttribute(145, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(146, "Realm: ");
                        text.AddContent(147, server.DefaultRealm);
                    }));
                    badges.CloseComponent();
                }
            }));
            details.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Picks one of four states. A stored result (connected or failed) is checked before the
    /// in-flight set, then "Testing...", then "Not tested".
    /// </summary>
    private void RenderServerStatus(RenderTreeBuilder builder, AdminServer server)
    {
        // Because a stored result wins over `_testingServers`, `TestConnection` removes the old
        // result first; otherwise the card would keep showing it during the test.
        if (_connectionStatus.TryGetValue(server.Id, out var status))
        {
            if (status.Success)
            {
                builder.OpenComponent<SxStack>(152);
                builder.AddComponentParameter(153, "Orientation", StackOrientation.Horizontal);
                builder.AddComponentParameter(154, "Gap", ControlSize.Small);
                builder.AddComponentParameter(155, "VerticalAlignment", VerticalAlignment.Center);
                builder.AddAttribute(156, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<SxIcon>(157);
                    content.AddComponentParameter(158, "Name", "circle-check");
                    content.AddComponentParameter(159, "Style", "color: var(--sx-color-status-success);");
                    content.CloseComponent();
                    content.AddMarkupContent(160, "\n");
                    content.OpenComponent<SxTypography>(161);
                    content.AddComponentParameter(162, "Variant", TypographyVariant.Caption);
                    content.AddComponentParameter(163, "Style", "color: var(--sx-color-status-success);");
                    content.AddAttribute(164, "ChildContent", (RenderFragment)(text => text.AddContent(165, " Connected ")));
                    content.CloseComponent();
                }));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<SxStack>(166);
                builder.AddComponentParameter(167, "Orientation", StackOrientation.Horizontal);
                builder.AddComponentParameter(168, "Gap", ControlSize.Small);
                builder.AddComponentParameter(169, "VerticalAlignment", VerticalAlignment.Center);
                builder.AddAttribute(170, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<SxIcon>(171);
                    content.AddComponentParameter(172, "Name", "circle-xmark");
                    content.AddComponentParameter(173, "Class", "sx-menu-item--danger");
                    content.CloseComponent();
                    content.AddMarkupContent(174, "\n");
                    content.OpenComponent<SxTypography>(175);
                    content.AddComponentParameter(176, "Variant", TypographyVariant.Caption);
                    content.AddComponentParameter(177, "Class", "sx-menu-item--danger");
                    content.AddAttribute(178, "ChildContent", (RenderFragment)(text =>
                        text.AddContent(179, string.IsNullOrEmpty(status.ErrorMessage) ? "Connection Failed" : status.ErrorMessage)));
                    content.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }
        else if (_testingServers.Contains(server.Id))
        {
            builder.OpenComponent<SxStack>(180);
            builder.AddComponentParameter(181, "Orientation", StackOrientation.Horizontal);
            builder.AddComponentParameter(182, "Gap", ControlSize.Small);
            builder.AddComponentParameter(183, "VerticalAlignment", VerticalAlignment.Center);
            builder.AddAttribute(184, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<SxProgressRing>(185);
                content.AddComponentParameter(186, "Size", "ControlSize.Small");
                content.CloseComponent();
                content.AddMarkupContent(187, "\n");
                content.OpenComponent<SxTypography>(188);
                content.AddComponentParameter(189, "Variant", TypographyVariant.Caption);
                content.AddAttribute(190, "ChildContent", (RenderFragment)(text => text.AddContent(191, "Testing...")));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<SxTypography>(192);
            builder.AddComponentParameter(193, "Variant", TypographyVariant.Caption);
            builder.AddComponentParameter(194, "Style", "color: var(--sx-color-neutral-foreground-3);");
            builder.AddAttribute(195, "ChildContent", (RenderFragment)(text => text.AddContent(196, " Not tested ")));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Builds the kebab menu. Test Connection is disabled while that server is being tested, and
    /// "Select as Current" is hidden for the default server.
    /// </summary>
    private void RenderServerMenu(RenderTreeBuilder builder, AdminServer server)
    {
        builder.OpenComponent<SxMenuButton>(203);
        builder.AddComponentParameter(204, "TriggerIcon", "ellipsis-v");
        builder.AddComponentParameter(205, "TriggerAppearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(206, "TriggerSize", ControlSize.Small);
        builder.AddAttribute(207, "ChildContent", (RenderFragment)(items =>
        {
            items.OpenComponent<SxMenuItem>(208);
            items.AddComponentParameter(209, "Text", "View Details");
            items.AddComponentParameter(210, "Icon", "circle-info");
            // The non-generic factory overload fits the menu item's parameterless `OnClick`. The
            // lambda captures the server of this card.
            items.AddComponentParameter(211, "OnClick", EventCallback.Factory.Create(this, () => OnViewDetails.InvokeAsync(server)));
            items.CloseComponent();
            items.AddMarkupContent(212, "\n");

            items.OpenComponent<SxMenuItem>(213);
            items.AddComponentParameter(214, "Text", "Edit");
            items.AddComponentParameter(215, "Icon", "pen");
            items.AddComponentParameter(216, "OnClick", EventCallback.Factory.Create(this, () => EditServer(server)));
            items.CloseComponent();
            items.AddMarkupContent(217, "\n");

            items.OpenComponent<SxMenuItem>(218);
            items.AddComponentParameter(219, "Text", "Test Connection");
            items.AddComponentParameter(220, "Icon", "plug");
            items.AddComponentParameter(221, "OnClick", EventCallback.Factory.Create(this, () => TestConnection(server)));
            // Stops a second manual test from starting on a server whose test is still running.
            items.AddComponentParameter(222, "Disabled", _testingServers.Contains(server.Id));
            items.CloseComponent();

            // The default server gets no select item, since it is already current.
            if (!server.IsDefault)
            {
                items.OpenComponent<SxMenuItem>(223);
                items.AddComponentParameter(224, "Text", "Select as Current");
                items.AddComponentParameter(225, "Icon", "star");
                items.AddComponentParameter(226, "OnClick", EventCallback.Factory.Create(this, () => SelectServer(server)));
                items.CloseComponent();
            }

            items.OpenComponent<SxMenuItem>(227);
            items.AddComponentParameter(228, "Text", "Delete");
            items.AddComponentParameter(229, "Icon", "trash");
            items.AddComponentParameter(230, "Class", "sx-menu-item--danger");
            // Only opens the confirmation dialog; nothing is deleted until `DeleteServer` runs.
            items.AddComponentParameter(231, "OnClick", EventCallback.Factory.Create(this, () => ConfirmDelete(server)));
            items.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Awaits the first load so `_servers` is filled, then starts the tests without awaiting them.
    /// Initialization, and the render that follows it, therefore do not wait for network checks.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await RefreshServers();
        _ = TestAllConnectionsAsync();
    }

    private async Task RefreshServers()
    {
        // Renders before the await so the spinner and disabled Refresh button appear during the
        // load. A second render after the load shows the result.
        _loading = true;
        StateHasChanged();
        // Replaces the whole list, so cards are rebuilt from the objects storage returns.
        _servers = await ConfigStorage.GetServersAsync();
        _loading = false;
        StateHasChanged();
    }

    private async Task TestAllConnectionsAsync()
    {
        // No handler or an empty list means no tests are run and no statuses change.
        if (TestConnectionHandler is null || _servers.Count == 0) return;

        foreach (var server in _servers)
        {
            // Every id is marked before a single render, so all cards switch to "Testing..."
            // together.
            _testingServers.Add(server.Id);
        }

        StateHasChanged();

        // Starts one thread-pool task per server, so the tests run at the same time. Every change
        // to render state goes through `InvokeAsync`, which runs it on the component's dispatcher.
        var testTasks = _servers.Select(server => Task.Run(async () =>
        {
            try
            {
                var result = await TestConnectionHandler(server);
                // Stores the result on the dispatcher. The card changes when the `finally` block
                // below re-renders.
                await InvokeAsync(() => _connectionStatus[server.Id] = result);

                // On success the list's own server object gets a UTC connection time and is saved
                // back to storage. Failures are not written to storage.
                if (result.Success)
                {
                    server.LastConnectedAt = DateTime.UtcNow;
                    await ConfigStorage.SaveServerAsync(server);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the handler or the save becomes a failed result carrying the
                // exception message, shown in red on the card.
                await InvokeAsync(() => _connectionStatus[server.Id] = ConnectionTestResult.Failed(ex.Message));
            }
            finally
            {
                // Runs after success or failure. It removes the in-flight mark and re-renders, so
                // each card updates as soon as its own test finishes rather than when all of them
                // have.
                await InvokeAsync(() =>
                {
                    _testingServers.Remove(server.Id);
                    StateHasChanged();
                });
            }
        }));

        // Completes once every per-server task has finished. Each task catches its own exceptions
        // before this point.
        await Task.WhenAll(testTasks);
    }

    /// <summary>
    /// Opens the editor on a fresh server with its default values. `_isNewServer` makes
    /// `SaveServer` raise `OnServerAdded`.
    /// </summary>
    private void AddServer()
    {
        _isNewServer = true;
        _editingServer = new AdminServer();
        _editorDialogOpen = true;
    }

    private void EditServer(AdminServer server)
    {
        _isNewServer = false;
        // Builds a field-by-field copy, with a new auth config and a new metadata dictionary
        // holding the same entries. Edits made in the dialog therefore do not reach the object
        // shown in the list, even nested ones, until the save and the reload that follows it.
        _editingServer = new AdminServer
        {
            Id = server.Id,
            Name = server.Name,
            Type = server.Type,
            BaseUrl = server.BaseUrl,
            Auth = new AuthConfig
            {
                Method = server.Auth.Method,
                Token = server.Auth.Token,
                Username = server.Auth.Username,
                Password = server.Auth.Password,
                ClientId = server.Auth.ClientId,
                ClientSecret = server.Auth.ClientSecret,
                Realm = server.Auth.Realm
            },
            IsDefault = server.IsDefault,
            DefaultRealm = server.DefaultRealm,
            AddedAt = server.AddedAt,
            LastConnectedAt = server.LastConnectedAt,
            Metadata = new Dictionary<string, string>(server.Metadata)
        };
        _editorDialogOpen = true;
    }

    /// <summary>
    /// Used only by the Cancel button. Clearing `_editingServer` makes the next open start from a
    /// fresh copy.
    /// </summary>
    private void CancelEdit()
    {
        _editorDialogOpen = false;
        _editingServer = null;
    }

    private async Task SaveServer()
    {
        // Does nothing if the dialog has no working copy or the editor reference has not been
        // captured yet.
        if (_editingServer is null || _serverEditor is null) return;

        // The saved object is whatever the editor returns. A null result stops here: nothing is
        // stored, and the dialog stays open.
        var server = _serverEditor.GetServer();
        if (server is null) return;

        // Stores before raising callbacks, so a parent that reads storage in its handler sees the
        // new data.
        await ConfigStorage.SaveServerAsync(server);

        if (_isNewServer)
        {
            await OnServerAdded.InvokeAsync(server);
        }
        else
        {
            await OnServerEdited.InvokeAsync(server);
        }

        _editorDialogOpen = false;
        _editingServer = null;
        // Reloads so the grid shows the stored state. Cached connection statuses carry over by id.
        await RefreshServers();
    }

    private void ConfirmDelete(AdminServer server)
    {
        _deletingServer = server;
        _deleteDialogOpen = true;
    }

    /// <summary>
    /// The order is delete in storage, tell the parent, drop the cached status, close the dialog,
    /// reload.
    /// </summary>
    private async Task DeleteServer()
    {
        if (_deletingServer is null) return;

        await ConfigStorage.DeleteServerAsync(_deletingServer.Id);
        await OnServerDeleted.InvokeAsync(_deletingServer);

        // Removes the cached status so the id does not keep a stale result.
        _connectionStatus.Remove(_deletingServer?.Id ?? "");
        _deleteDialogOpen = false;
        _deletingServer = null;
        await RefreshServers();
    }

    /// <summary>
    /// Stores the new default first. The reload then moves the Default tag and the select item to
    /// match.
    /// </summary>
    private async Task SelectServer(AdminServer server)
    {
        await ConfigStorage.SetDefaultServerAsync(server.Id);
        await OnServerSelected.InvokeAsync(server);
        await RefreshServers();
    }

    /// <summary>
    /// Runs on the dispatcher because it is called from a menu callback, so it changes the fields
    /// directly, without `InvokeAsync`.
    /// </summary>
    private async Task TestConnection(AdminServer server)
    {
        // Without a handler the Test Connection item does nothing.
        if (TestConnectionHandler is null) return;

        _testingServers.Add(server.Id);
        // Clears the previous result so the status check falls through to "Testing..." while this
        // test runs.
        _connectionStatus.Remove(server.Id);
        StateHasChanged();

        try
        {
            var result = await TestConnectionHandler(server);
            _connectionStatus[server.Id] = result;

            if (result.Success)
            {
                // Only a successful test stamps the UTC time on the shown instance and saves it.
                server.LastConnectedAt = DateTime.UtcNow;
                await ConfigStorage.SaveServerAsync(server);
            }
        }
        catch (Exception ex)
        {
            // Turns an exception into a failed result with its message, just as the background
            // round does.
            _connectionStatus[server.Id] = ConnectionTestResult.Failed(ex.Message);
        }
        finally
        {
            // Clears the in-flight mark and re-renders whether the test succeeded or failed.
            _testingServers.Remove(server.Id);
            StateHasChanged();
        }
    }

    /// <summary>
    /// For example, a default server gets "sx-admin-server-card sx-is-default"; every other server
    /// gets only the base class.
    /// </summary>
    private string GetServerCardClass(AdminServer server)
    {
        return server.IsDefault ? "sx-admin-server-card sx-is-default" : "sx-admin-server-card";
    }

    /// <summary>
    /// Maps each known server type to an icon name. Any other value gets the generic server icon.
    /// </summary>
    private static string GetServerIcon(ServerType type) => type switch
    {
        ServerType.Keycloak => "key",
        ServerType.SharedProfile => "id-card",
        ServerType.BrinoRexApp => "globe",
        ServerType.DataServer => "database",
        _ => "server"
    };

    /// <summary>
    /// Text for the type badge. Any value not listed shows "Unknown".
    /// </summary>
    private static string GetServerTypeName(ServerType type) => type switch
    {
        ServerType.Keycloak => "Keycloak",
        ServerType.SharedProfile => "SharedProfile",
        ServerType.BrinoRexApp => "BrinoRex App",
        ServerType.DataServer => "DataServer",
        _ => "Unknown"
    };

    /// <summary>
    /// Editor dialog visibility. It is set by `AddServer` and `EditServer` and cleared by Cancel,
    /// Save, or the dialog itself.
    /// </summary>
    private bool _editorDialogOpen;
    /// <summary>
    /// Working copy passed to the editor. It is null when no add or edit is in progress.
    /// </summary>
    private AdminServer? _editingServer;
    /// <summary>
    /// Set by the reference capture on the editor inside the dialog; `SaveServer` reads the result
    /// through it.
    /// </summary>
    private SxAdminServerEditor? _serverEditor;
    /// <summary>
    /// Chooses the dialog title and which callback `SaveServer` raises.
    /// </summary>
    private bool _isNewServer;
    private bool _deleteDialogOpen;
    /// <summary>
    /// Server waiting for delete confirmation. It is set by `ConfirmDelete` and cleared after
    /// `DeleteServer`.
    /// </summary>
    private AdminServer? _deletingServer;
}

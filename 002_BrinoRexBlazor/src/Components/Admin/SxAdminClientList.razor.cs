/*
 * Shows the clients of one Keycloak realm. The layout has a header with Refresh and optional Add
 * buttons, a search box, and then either a progress indicator, an empty or error card, or a data
 * grid with per-row actions. The list is fetched through the admin client when the component
 * initializes, when Refresh is clicked and after each delete. The search text filters the fetched
 * list in memory on every render. Three dialogs (roles, settings, delete confirmation) always sit
 * in the render tree and are shown by boolean fields that the row action handlers set. Optional
 * event callbacks let a parent take over creating, editing and viewing roles, and tell it about
 * deletions.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Identity.Admin.Keycloak;
using BrinoRex.Identity.Admin.Keycloak.Models;

namespace BrinoRex.Blazor.Components.Admin;

/// <summary>
/// A comprehensive client list component with roles management.
/// </summary>
/// <example>
/// <code>
/// &lt;SxAdminClientList KeycloakClient="@KeycloakClient"
///                      OnClientEdit="@HandleEdit" /&gt;
/// </code>
/// </example>
public class SxAdminClientList : ComponentBase
{
    /// <summary>
    /// Last fetched list of clients, replaced as a whole by each refresh. FilteredClients reads it
    /// to produce the rows, and the caption reads its Count as the total.
    /// </summary>
    private List<ClientRepresentation> _clients = [];
    /// <summary>
    /// Starts true so the first render, which happens before the initial fetch finishes, shows the
    /// progress ring instead of the "No clients found" card. While true, the Refresh button is also
    /// disabled. Only RefreshClients clears it, and only after a fetch has been attempted.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Failure text from the last fetch. The empty-state card shows it in place of its normal
    /// message. Each refresh resets it to null before fetching.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Bound to the roles dialog's Visible parameter. Only ViewClientRoles sets it to true, and
    /// only when the parent has not supplied OnClientRolesView.
    /// </summary>
    private bool _rolesDialogOpen;
    /// <summary>
    /// Bound to the settings dialog's Visible parameter. ViewClientSettings sets it to true; the
    /// Close button, the dialog's own VisibleChanged and EditClient set it back to false.
    /// </summary>
    private bool _settingsDialogOpen;
    /// <summary>
    /// Client shown by both the roles dialog and the settings dialog. It is null until the first
    /// View Roles or Settings action, and it is not cleared when those dialogs close. A later
    /// action simply replaces it.
    /// </summary>
    private ClientRepresentation? _selectedClient;
    /// <summary>
    /// Current search box text, written by the search component's ValueChanged callback. An empty
    /// or whitespace-only value means no filtering.
    /// </summary>
    private string _searchText = "";
    /// <summary>
    /// Bound to the delete confirmation dialog's Visible parameter. ConfirmDelete opens it; Cancel
    /// and a completed DeleteClient close it.
    /// </summary>
    private bool _deleteDialogOpen;
    /// <summary>
    /// Target of the pending delete, kept apart from _selectedClient so that opening a settings or
    /// roles dialog never changes which client the confirmation deletes. It is set to null only
    /// after a delete sequence completes.
    /// </summary>
    private ClientRepresentation? _deletingClient;

    /// <summary>
    /// The Keycloak admin client used to fetch and modify data.
    /// </summary>
    [Parameter]
    public IKeycloakAdminClient? KeycloakClient { get; set; }

    /// <summary>
    /// The header text displayed at the top of the list.
    /// Default: "Client Management"
    /// </summary>
    [Parameter]
    public string HeaderText { get; set; } = "Client Management";

    /// <summary>
    /// Called when a client's edit is requested.
    /// </summary>
    [Parameter]
    public EventCallback<ClientRepresentation> OnClientEdit { get; set; }

    /// <summary>
    /// Called when a client's view roles is requested.
    /// </summary>
    [Parameter]
    public EventCallback<ClientRepresentation> OnClientRolesView { get; set; }

    /// <summary>
    /// Called when a create new client is requested.
    /// </summary>
    [Parameter]
    public EventCallback OnClientCreate { get; set; }

    /// <summary>
    /// Called when a client is deleted.
    /// </summary>
    [Parameter]
    public EventCallback<ClientRepresentation> OnClientDeleted { get; set; }

    /// <summary>
    /// The realm to fetch clients from. Default: "master"
    /// </summary>
    [Parameter]
    public string Realm { get; set; } = "master";

    /// <summary>
    /// Whether to show the create client button.
    /// Default: true
    /// </summary>
    [Parameter]
    public bool ShowCreateButton { get; set; } = true;

    /// <summary>
    /// Whether to show the delete client button.
    /// Default: true
    /// </summary>
    [Parameter]
    public bool ShowDeleteButton { get; set; } = true;

    /// <summary>
    /// Additional CSS classes.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Inline styles for the component.
    /// </summary>
    [Parameter]
    public string? Style { get; set; }

    /// <summary>
    /// Recomputed on every access, and a single render can read it up to three times: once for the
    /// empty check, once for the grid items and once for the caption count. Example: the search
    /// text "app" keeps a client whose ClientId is "my-app" and also one whose Name is
    /// "Application", because the match is case-insensitive on either field.
    /// </summary>
    private List<ClientRepresentation> FilteredClients
    {
        get
        {
            // Whitespace-only input is treated the same as empty, so typing only spaces shows
            // every client.
            if (!string.IsNullOrWhiteSpace(_searchText))
            {
                // The "== true" turns a null ClientId or Name into "no match" instead of an
                // exception. A client with both fields null can therefore only appear when no
                // search text is set.
                return _clients.Where(c =>
                    (c.ClientId?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) == true) ||
                    (c.Name?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) == true)
                ).ToList();
            }
            // Returns the backing list itself rather than a copy, so with no filter the grid and
            // the caption count read _clients directly.
            return _clients;
        }
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The root element wraps the main layout and all three dialogs. The dialogs are siblings
        // of the layout, so their visibility does not depend on which content branch is currently
        // rendered.
        builder.OpenElement(0, "div");
        // Plain concatenation. With Class left null, the class attribute is "sx-admin-client-list
        // " with a trailing space and no extra classes.
        builder.AddAttribute(1, "class", "sx-admin-client-list " + Class);
        builder.AddAttribute(2, "style", Style);
        // The name-only overload adds the attribute without a value. The same marker is added to
        // the inner elements built here (the icon div, the bold client ID) and appears in the
        // literal markup of the Name column.
        builder.AddAttribute(3, "brinorex-blazor");
        builder.OpenComponent<SxStack>(4);
        builder.AddComponentParameter(5, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(6, "Gap", ControlSize.Medium);
        // This fragment, and every nested fragment below it, runs again on each render. The
        // sequence numbers are fixed constants, so the renderer can match frames between renders;
        // each branch of the if/else blocks has its own numbers.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(layout =>
        {
            layout.OpenComponent<SxStack>(8);
            layout.AddComponentParameter(9, "Orientation", StackOrientation.Horizontal);
            layout.AddComponentParameter(10, "Gap", ControlSize.Medium);
            layout.AddComponentParameter(11, "VerticalAlignment", VerticalAlignment.Center);
            layout.AddAttribute(12, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<SxTypography>(13);
                header.AddComponentParameter(14, "Variant", TypographyVariant.H5);
                header.AddComponentParameter(15, "Style", "flex: 1;");
                // HeaderText is added as text content rather than markup, so any tags in it show
                // up as literal text.
                header.AddAttribute(16, "ChildContent", (RenderFragment)(title => title.AddContent(17, HeaderText)));
                header.CloseComponent();
                header.AddMarkupContent(18, "\n            ");
                header.OpenComponent<SxButton>(19);
                header.AddComponentParameter(20, "Appearance", ButtonAppearance.Outline);
                header.AddComponentParameter(21, "Size", ControlSize.Small);
                // Wired to the same RefreshClients used at startup. Disabling the button while
                // _loading is true prevents the user from starting a second fetch from this button
                // while one is still running.
                header.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshClients));
                header.AddComponentParameter(23, "Disabled", _loading);
                header.AddAttribute(24, "ChildContent", (RenderFragment)(button =>
                {
                    button.OpenComponent<SxIcon>(25);
                    button.AddComponentParameter(26, "Name", "arrows-rotate");
                    button.CloseComponent();
                    button.AddMarkupContent(27, "\n                Refresh\n            ");
                }));
                header.CloseComponent();
                // When ShowCreateButton is false, the Add button and its CreateClient handler are
                // left out of the tree entirely, so OnClientCreate can never fire from this
                // component.
                if (ShowCreateButton)
                {
                    header.OpenComponent<SxButton>(28);
                    header.AddComponentParameter(29, "Appearance", ButtonAppearance.Accent);
                    header.AddComponentParameter(30, "Size", ControlSize.Small);
                    // CreateClient only forwards to OnClientCreate. If the parent supplied no
                    // delegate, invoking the empty callback completes without doing anything.
                    header.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateClient));
                    header.AddAttribute(32, "ChildContent", (RenderFragment)(button =>
                    {
                        button.OpenComponent<SxIcon>(33);
                        button.AddComponentParameter(34, "Name", "plus");
                        button.CloseComponent();
                        button.AddMarkupContent(35, "\n                    Add Client\n                ");
                    }));
                    header.CloseComponent();
                }
            }));
            layout.CloseComponent();
            layout.AddMarkupContent(36, "\n\n        ");
            layout.OpenComponent<SxSearch>(37);
            layout.AddComponentParameter(38, "Placeholder", "Search clients by ID or name...");
            layout.AddComponentParameter(39, "Style", "max-width: 400px;");
            layout.AddComponentParameter(40, "Value", _searchText);
            // Because the callback is created with this component as receiver, the component
            // re-renders after each value change, and FilteredClients is re-evaluated against the
            // new text.
            layout.AddComponentParameter(41, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _searchText = value; }));
            layout.CloseComponent();

            // Three-way choice with a fixed priority: loading wins over everything, then an empty
            // filtered result, then the grid. A failed fetch ends up in the empty branch because
            // the catch block empties _clients.
            if (_loading)
            {
                layout.OpenComponent<SxStack>(42);
                layout.AddComponentParameter(43, "Orientation", StackOrientation.Horizontal);
                layout.AddComponentParameter(44, "Gap", ControlSize.Small);
                layout.AddComponentParameter(45, "VerticalAlignment", VerticalAlignment.Center);
                layout.AddAttribute(46, "ChildContent", (RenderFragment)(loading =>
                {
                    loading.OpenComponent<SxProgressRing>(47);
                    loading.AddComponentParameter(48, "Size", "ControlSize.Small");
                    loading.CloseComponent();
                    loading.AddMarkupContent(49, "\n                ");
                    loading.OpenComponent<SxTypography>(50);
                    loading.AddAttribute(51, "ChildContent", (RenderFragment)(text => text.AddContent(52, "Loading clients...")));
                    loading.CloseComponent();
                }));
                layout.CloseComponent();
            }
            else if (FilteredClients.Count == 0)
            {
                // Reached when the filtered list is empty after loading. This covers three cases:
                // the realm returned no clients, the search matches nothing, or the fetch failed.
                layout.OpenComponent<SxCard>(53);
                layout.AddAttribute(54, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<SxStack>(55);
                    card.AddComponentParameter(56, "Orientation", StackOrientation.Vertical);
                    card.AddComponentParameter(57, "Gap", ControlSize.Medium);
                    card.AddComponentParameter(58, "HorizontalAlignment", HorizontalAlignment.Center);
                    card.AddComponentParameter(59, "Style", "padding: 2rem;");
                    card.AddAttribute(60, "ChildContent", (RenderFragment)(empty =>
                    {
                        empty.OpenComponent<SxIcon>(61);
                        empty.AddComponentParameter(62, "Name", "window-maximize");
                        empty.AddComponentParameter(63, "Style", "font-size: 3rem; color: var(--sx-color-neutral-foreground-3);");
                        empty.CloseComponent();
                        empty.AddMarkupContent(64, "\n                    ");
                        // Message priority: _error first, then the search state. Example: a failed
                        // fetch shows "Failed to load clients: ..." even while search text is
                        // present; with no error and a search for "xyz" that matches nothing, it
                        // shows "No clients match your search".
                        empty.OpenComponent<SxTypography>(65);
                        empty.AddComponentParameter(66, "Variant", TypographyVariant.H6);
                        empty.AddAttribute(67, "ChildContent", (RenderFragment)(text =>
                            text.AddContent(68, _error ?? (string.IsNullOrEmpty(_searchText) ? "No clients found" : "No clients match your search"))));
                        empty.CloseComponent();
                        // The explanatory sentence only appears for a truly empty realm, that is,
                        // with no search text and no error. It is not shown when a search or a
                        // failure is the reason for the empty card.
                        if (string.IsNullOrEmpty(_searchText) && _error is null)
                        {
                            empty.OpenComponent<SxTypography>(69);
                            empty.AddComponentParameter(70, "Variant", TypographyVariant.Body);
                            empty.AddComponentParameter(71, "Style", "color: var(--sx-color-neutral-foreground-3);");
                            empty.AddAttribute(72, "ChildContent", (RenderFragment)(text =>
                                text.AddMarkupContent(73, "\n                            Clients represent applications that can request authentication.\n                        ")));
                            empty.CloseComponent();
                        }
                    }));
                    card.CloseComponent();
                }));
                layout.CloseComponent();
            }
            else
            {
                // Receives a fresh queryable over the filtered list on each render, so any sorting
                // the grid applies works on the filtered rows rather than the full list.
                layout.OpenComponent<SxDataGrid<ClientRepresentation>>(74);
                layout.AddComponentParameter(75, "Items", FilteredClients.AsQueryable());
                layout.AddComponentParameter(76, "ShowHover", true);
                layout.AddComponentParameter(77, "RowSize", DataGridRowSize.Medium);
                layout.AddComponentParameter(78, "Style", "min-height: 200px;");
                layout.AddAttribute(79, "ChildContent", (RenderFragment)(grid =>
                {
                    grid.OpenComponent<SxTemplateColumn<ClientRepresentation>>(80);
                    grid.AddComponentParameter(81, "Title", "");
                    grid.AddComponentParameter(82, "Width", "50px");
                    // Row icon cell. Disabled clients also get the "sx-is-disabled" class, and the
                    // icon name comes from GetClientIcon, which prefers BearerOnly over
                    // PublicClient.
                    grid.AddAttribute(83, "ChildContent", (RenderFragment<ClientRepresentation>)(context => cell =>
                    {
                        cell.OpenElement(84, "div");
                        cell.AddAttribute(85, "class", "sx-admin-client-icon " + (context.Enabled ? "" : "sx-is-disabled"));
                        cell.AddAttribute(86, "brinorex-blazor");
                        cell.OpenComponent<SxIcon>(87);
                        cell.AddComponentParameter(88, "Name", GetClientIcon(context));
                        cell.CloseComponent();
                        cell.CloseElement();
                    }));
                    grid.CloseComponent();
                    grid.AddMarkupContent(89, "\n                    ");
                    grid.OpenComponent<SxPropertyColumn<ClientRepresentation, string>>(90);
                    // Given as an expression rather than a template, so the grid can read ClientId
                    // itself. This is the only column marked sortable.
                    grid.AddComponentParameter(91, "Property", (Expression<Func<ClientRepresentation, string>>)(c => c.ClientId));
                    grid.AddComponentParameter(92, "Title", "Client ID");
                    grid.AddComponentParameter(93, "Sortable", (bool?)true);
                    grid.CloseComponent();
                    grid.AddMarkupContent(94, "\n                    ");
                    grid.OpenComponent<SxTemplateColumn<ClientRepresentation>>(95);
                    grid.AddComponentParameter(96, "Title", "Name");
                    grid.AddAttribute(97, "ChildContent", (RenderFragment<ClientRepresentation>)(context => cell =>
                    {
                        // A null or empty Name renders a muted dash instead of an empty cell, the
                        // same rule the grid applies to missing values elsewhere.
                        if (!string.IsNullOrEmpty(context.Name))
                        {
                            cell.AddContent(98, context.Name);
                        }
                        else
                        {
                            cell.AddMarkupContent(99, "<span style=\"color: var(--sx-color-neutral-foreground-3);\" brinorex-blazor>-</span>");
                        }
                    }));
                    grid.CloseComponent();
                    grid.AddMarkupContent(100, "\n                    ");
                    grid.OpenComponent<SxTemplateColumn<ClientRepresentation>>(101);
                    grid.AddComponentParameter(102, "Title", "Protocol");
                    grid.AddComponentParameter(103, "Width", "120px");
                    grid.AddAttribute(104, "ChildContent", (RenderFragment<ClientRepresentation>)(context => cell =>
                    {
                        cell.OpenComponent<SxBadge>(105);
                        cell.AddComponentParameter(106, "Appearance", BadgeAppearance.Lightweight);
                        // A null Protocol is displayed as "openid-connect"; the settings dialog
                        // uses the same fallback.
                        cell.AddAttribute(107, "ChildContent", (RenderFragment)(badge => badge.AddContent(108, context.Protocol ?? "openid-connect")));
                        cell.CloseComponent();
                    }));
                    grid.CloseComponent();
                    grid.AddMarkupContent(109, "\n                    ");
                    grid.OpenComponent<SxTemplateColumn<ClientRepresentation>>(110);
                    grid.AddComponentParameter(111, "Title", "Type");
                    grid.AddComponentParameter(112, "Width", "140px");
                    grid.AddAttribute(113, "ChildContent", (RenderFragment<ClientRepresentation>)(context => cell =>
                    {
                        // Type is decided in a fixed order: PublicClient first, then BearerOnly,
                        // otherwise Confidential. Example: a client with both flags true shows
                        // "Public".
                        if (context.PublicClient)
                        {
                            cell.OpenComponent<SxBadge>(114);
                            cell.AddComponentParameter(115, "Appearance", BadgeAppearance.Informational);
                            cell.AddAttribute(116, "ChildContent", (RenderFragment)(badge => badge.AddContent(117, "Public")));
                            cell.CloseComponent();
                        }
                        else if (context.BearerOnly)
                        {
                            cell.OpenComponent<SxBadge>(118);
                            cell.AddComponentParameter(119, "Appearance", BadgeAppearance.Important);
                            cell.AddAttribute(120, "ChildContent", (RenderFragment)(badge => badge.AddContent(121, "Bearer Only")));
                            cell.CloseComponent();
                        }
                        else
                        {
                            cell.OpenComponent<SxBadge>(122);
                            cell.AddComponentParameter(123, "Appearance", BadgeAppearance.Lightweight);
                            cell.AddAttribute(124, "ChildContent", (RenderFragment)(badge => badge.AddContent(125, "Confidential")));
                            cell.CloseComponent();
                        }
                    }));
                    grid.CloseComponent();
                    grid.AddMarkupContent(126, "\n                    ");
                    grid.OpenComponent<SxTemplateColumn<ClientRepresentation>>(127);
                    grid.AddComponentParameter(128, "Title", "Status");
                    grid.AddComponentParameter(129, "Width", "100px");
                    grid.AddAttribute(130, "ChildContent", (RenderFragment<ClientRepresentation>)(context => cell =>
                    {
                        // Both states use the Neutral appearance; the inline style supplies the
                        // green or red palette colors.
                        if (context.Enabled)
                        {
                            cell.OpenComponent<SxBadge>(131);
                            cell.AddComponentParameter(132, "Appearance", BadgeAppearance.Neutral);
                            cell.AddComponentParameter(133, "Style", "background-color: var(--sx-colorPaletteGreenBackground2); color: var(--sx-colorPaletteGreenForeground1);");
                            cell.AddAttribute(134, "ChildContent", (RenderFragment)(badge =>
                                badge.AddMarkupContent(135, "\n                                Enabled\n                            ")));
                            cell.CloseComponent();
                        }
                        else
                        {
                            cell.OpenComponent<SxBadge>(136);
                            cell.AddComponentParameter(137, "Appearance", BadgeAppearance.Neutral);
                            cell.AddComponentParameter(138, "Style", "background-color: var(--sx-colorPaletteRedBackground2); color: var(--sx-colorPaletteRedForeground1);");
                            cell.AddAttribute(139, "ChildContent", (RenderFragment)(badge =>
                                badge.AddMarkupContent(140, "\n                                Disabled\n                            ")));
                            cell.CloseComponent();
                        }
                    }));
                    grid.CloseComponent();
                    grid.AddMarkupContent(141, "\n                    ");
                    grid.OpenComponent<SxTemplateColumn<ClientRepresentation>>(142);
                    grid.AddComponentParameter(143, "Title", "");
                    grid.AddComponentParameter(144, "Width", "150px");
                    // Action cell. Each button's handler closes over this row's context, so a
                    // click always acts on the client of the row it was clicked in.
                    grid.AddAttribute(145, "ChildContent", (RenderFragment<ClientRepresentation>)(context => cell =>
                    {
                        cell.OpenComponent<SxStack>(146);
                        cell.AddComponentParameter(147, "Orientation", StackOrientation.Horizontal);
                        cell.AddComponentParameter(148, "Gap", ControlSize.Small);
                        cell.AddAttribute(149, "ChildContent", (RenderFragment)(actions =>
                        {
                            actions.OpenComponent<SxButton>(150);
                            actions.AddComponentParameter(151, "Appearance", ButtonAppearance.Stealth);
                            actions.AddComponentParameter(152, "Size", ControlSize.Small);
                            // ViewClientRoles decides whether the parent's OnClientRolesView
                            // handles the click or the built-in roles dialog opens.
                            actions.AddComponentParameter(153, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewClientRoles(context)));
                            actions.AddComponentParameter(154, "Title", "View Roles");
                            actions.AddAttribute(155, "ChildContent", (RenderFragment)(button =>
                            {
                                button.OpenComponent<SxIcon>(156);
                                button.AddComponentParameter(157, "Name", "shield-halved");
                                button.CloseComponent();
                            }));
                            actions.CloseComponent();
                            actions.AddMarkupContent(158, "\n                            ");
                            actions.OpenComponent<SxButton>(159);
                            actions.AddComponentParameter(160, "Appearance", ButtonAppearance.Stealth);
                            actions.AddComponentParameter(161, "Size", ControlSize.Small);
                            // Settings always opens the built-in read-only dialog; there is no
                            // parent callback for this action.
                            actions.AddComponentParameter(162, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewClientSettings(context)));
                            actions.AddComponentParameter(163, "Title", "Settings");
                            actions.AddAttribute(164, "ChildContent", (RenderFragment)(button =>
                            {
                                button.OpenComponent<SxIcon>(165);
                                button.AddComponentParameter(166, "Name", "gear");
                                button.CloseComponent();
                            }));
                            actions.CloseComponent();
                            // With ShowDeleteButton false, rows offer no way to reach
                            // ConfirmDelete. Even when shown, the button only opens the
                            // confirmation dialog and deletes nothing itself.
                            if (ShowDeleteButton)
                            {
                                actions.OpenComponent<SxButton>(167);
                                actions.AddComponentParameter(168, "Appearance", ButtonAppearance.Stealth);
                                actions.AddComponentParameter(169, "Size", ControlSize.Small);
                                actions.AddComponentParameter(170, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDelete(context)));
                                actions.AddComponentParameter(171, "Title", "Delete");
                                actions.AddAttribute(172, "ChildContent", (RenderFragment)(button =>
                                {
                                    button.OpenComponent<SxIcon>(173);
                                    button.AddComponentParameter(174, "Name", "trash");
                                    button.CloseComponent();
                                }));
                                actions.CloseComponent();
                            }
                        }));
                        cell.CloseComponent();
                    }));
                    grid.CloseComponent();
                }));
                layout.CloseComponent();
                // Caption comparing the filtered count with the total. Example: 12 fetched clients
                // and a search matching 3 renders "Showing 3 of 12 clients".
                layout.OpenComponent<SxTypography>(175);
                layout.AddComponentParameter(176, "Variant", TypographyVariant.Caption);
                layout.AddAttribute(177, "ChildContent", (RenderFragment)(caption =>
                {
                    caption.AddMarkupContent(178, "\n                Showing ");
                    caption.AddContent(179, FilteredClients.Count);
                    caption.AddContent(180, " of ");
                    caption.AddContent(181, _clients.Count);
                    caption.AddMarkupContent(182, " clients\n            ");
                }));
                layout.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(183, "\n\n    ");

        // Built-in roles dialog. While no client is selected, the title is just "Roles for: ",
        // because concatenating a null string adds nothing.
        builder.OpenComponent<SxDialog>(184);
        builder.AddComponentParameter(185, "Title", "Roles for: " + _selectedClient?.ClientId);
        builder.AddComponentParameter(186, "Width", "700px");
        builder.AddComponentParameter(187, "Visible", _rolesDialogOpen);
        // Writes the dialog's reported visibility back to the field, so closing it through the
        // dialog's own controls keeps _rolesDialogOpen in step for the next render.
        builder.AddComponentParameter(188, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { _rolesDialogOpen = value; }));
        builder.AddAttribute(189, "ChildContent", (RenderFragment)(dialog =>
        {
            // The role list is only created once a client is selected. It gets the same realm and
            // admin client as this list, and its ClientId parameter receives the selected client's
            // Id, not its ClientId.
            if (_selectedClient is not null)
            {
                dialog.OpenComponent<SxAdminRoleList>(190);
                dialog.AddComponentParameter(191, "Realm", Realm);
                dialog.AddComponentParameter(192, "HeaderText", "");
                dialog.AddComponentParameter(193, "KeycloakClient", KeycloakClient);
                dialog.AddComponentParameter(194, "ClientId", _selectedClient.Id);
                dialog.CloseComponent();
            }
        }));
        // The footer's Close button sets the field directly. _selectedClient is left as it is, so
        // reopening the dialog for the same client shows the same data.
        builder.AddAttribute(194, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SxButton>(195);
            footer.AddComponentParameter(196, "Appearance", ButtonAppearance.Outline);
            footer.AddComponentParameter(197, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _rolesDialogOpen = false; }));
            footer.AddAttribute(198, "ChildContent", (RenderFragment)(button =>
                button.AddMarkupContent(199, "\n                Close\n            ")));
            footer.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(200, "\n\n    ");

        // Read-only view of the selected client's properties, grouped into basic information, URLs
        // and capabilities. Nothing in it writes back to the server.
        builder.OpenComponent<SxDialog>(201);
        builder.AddComponentParameter(202, "Title", "Settings: " + _selectedClient?.ClientId);
        builder.AddComponentParameter(203, "Width", "700px");
        builder.AddComponentParameter(204, "Visible", _settingsDialogOpen);
        builder.AddComponentParameter(205, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { _settingsDialogOpen = value; }));
        builder.AddAttribute(206, "ChildContent", (RenderFragment)(dialog =>
        {
            // The settings body is only built when a client is selected. The field reads below
            // rely on this check instead of repeating null checks.
            if (_selectedClient is not null)
            {
                dialog.OpenComponent<SxStack>(207);
                dialog.AddComponentParameter(208, "Orientation", StackOrientation.Vertical);
                dialog.AddComponentParameter(209, "Gap", ControlSize.Medium);
                dialog.AddAttribute(210, "ChildContent", (RenderFragment)(settings =>
                {
                    settings.OpenComponent<SxStack>(211);
                    settings.AddComponentParameter(212, "Orientation", StackOrientation.Vertical);
                    settings.AddComponentParameter(213, "Gap", ControlSize.Small);
                    settings.AddAttribute(214, "ChildContent", (RenderFragment)(basic =>
                    {
                        basic.OpenComponent<SxTypography>(215);
                        basic.AddComponentParameter(216, "Variant", TypographyVariant.BodyStrong);
                        basic.AddAttribute(217, "ChildContent", (RenderFragment)(text => text.AddContent(218, "Basic Information")));
                        basic.CloseComponent();
                        basic.AddMarkupContent(219, "\n                        ");
                        basic.OpenComponent<SxGrid>(220);
                        // Two-column grid, so the four fields below (Client ID, Name, Protocol,
                        // Status) lay out as two rows of two.
                        basic.AddComponentParameter(221, "Columns", "2");
                        basic.AddComponentParameter(222, "Gap", (ControlSize?)ControlSize.Medium);
                        basic.AddAttribute(223, "ChildContent", (RenderFragment)(fields =>
                        {
                            fields.OpenComponent<SxStack>(224);
                            fields.AddComponentParameter(225, "Orientation", StackOrientation.Vertical);
                            fields.AddComponentParameter(226, "Gap", ControlSize.None);
                            fields.AddAttribute(227, "ChildContent", (RenderFragment)(field =>
                            {
                                field.OpenComponent<SxTypography>(228);
                                field.AddComponentParameter(229, "Variant", TypographyVariant.Caption);
                                field.AddAttribute(230, "ChildContent", (RenderFragment)(text => text.AddContent(231, "Client ID")));
                                field.CloseComponent();
                                field.AddMarkupContent(232, "\n                                ");
                                field.OpenComponent<SxTypography>(233);
                                field.AddComponentParameter(234, "Variant", TypographyVariant.Body);
                                field.AddAttribute(235, "ChildContent", (RenderFragment)(text => text.AddContent(236, _selectedClient.ClientId)));
                                field.CloseComponent();
                            }));
                            fields.CloseComponent();
                            fields.AddMarkupContent(237, "\n                            ");
                            fields.OpenComponent<SxStack>(238);
                            fields.AddComponentParameter(239, "Orientation", StackOrientation.Vertical);
                            fields.AddComponentParameter(240, "Gap", ControlSize.None);
                            fields.AddAttribute(241, "ChildContent", (RenderFragment)(field =>
                            {
                                field.OpenComponent<SxTypography>(242);
                                field.AddComponentParameter(243, "Variant", TypographyVariant.Caption);
                                field.AddAttribute(244, "ChildContent", (RenderFragment)(text => text.AddContent(245, "Name")));
                                field.CloseComponent();
                                field.AddMarkupContent(246, "\n                                ");
                                field.OpenComponent<SxTypography>(247);
                                field.AddComponentParameter(248, "Variant", TypographyVariant.Body);
                                field.AddAttribute(249, "ChildContent", (RenderFragment)(text => text.AddContent(250, _selectedClient.Name ?? "-")));
                                field.CloseComponent();
                            }));
                            fields.CloseComponent();
                            fields.AddMarkupContent(251, "\n                            ");
                            fields.OpenComponent<SxStack>(252);
                            fields.AddComponentParameter(253, "Orientation", StackOrientation.Vertical);
                            fields.AddComponentParameter(254, "Gap", ControlSize.None);
                            fields.AddAttribute(255, "ChildContent", (RenderFragment)(field =>
                            {
                                field.OpenComponent<SxTypography>(256);
                                field.AddComponentParameter(257, "Variant", TypographyVariant.Caption);
                                field.AddAttribute(258, "ChildContent", (RenderFragment)(text => text.AddContent(259, "Protocol")));
                                field.CloseComponent();
                                field.AddMarkupContent(260, "\n                                ");
                                field.OpenComponent<SxTypography>(261);
                                field.AddComponentParameter(262, "Variant", TypographyVariant.Body);
                                field.AddAttribute(263, "ChildContent", (RenderFragment)(text => text.AddContent(264, _selectedClient.Protocol ?? "openid-connect")));
                                field.CloseComponent();
                            }));
                            fields.CloseComponent();
                            fields.AddMarkupContent(265, "\n                            ");
                            fields.OpenComponent<SxStack>(266);
                            fields.AddComponentParameter(267, "Orientation", StackOrientation.Vertical);
                            fields.AddComponentParameter(268, "Gap", ControlSize.None);
                            fields.AddAttribute(269, "ChildContent", (RenderFragment)(field =>
                            {
                                field.OpenComponent<SxTypography>(270);
                                field.AddComponentParameter(271, "Variant", TypographyVariant.Caption);
                                field.AddAttribute(272, "ChildContent", (RenderFragment)(text => text.AddContent(273, "Status")));
                                field.CloseComponent();
                                field.AddMarkupContent(274, "\n                                ");
                                field.OpenComponent<SxTypography>(275);
                                field.AddComponentParameter(276, "Variant", TypographyVariant.Body);
                                field.AddAttribute(277, "ChildContent", (RenderFragment)(text => text.AddContent(278, _selectedClient.Enabled ? "Enabled" : "Disabled")));
                                field.CloseComponent();
                            }));
                            fields.CloseComponent();
                        }));
                        basic.CloseComponent();
                    }));
                    settings.CloseComponent();
                    settings.AddMarkupContent(279, "\n\n                    ");
                    settings.OpenComponent<SxDivider>(280);
                    settings.CloseComponent();
                    settings.AddMarkupContent(281, "\n\n                    ");
                    settings.OpenComponent<SxStack>(282);
                    settings.AddComponentParameter(283, "Orientation", StackOrientation.Vertical);
                    settings.AddComponentParameter(284, "Gap", ControlSize.Small);
                    settings.AddAttribute(285, "ChildContent", (RenderFragment)(urls =>
                    {
                        urls.OpenComponent<SxTypography>(286);
                        urls.AddComponentParameter(287, "Variant", TypographyVariant.BodyStrong);
                        urls.AddAttribute(288, "ChildContent", (RenderFragment)(text => text.AddContent(289, "URLs")));
                        urls.CloseComponent();
                        urls.AddMarkupContent(290, "\n                        ");
                        urls.OpenComponent<SxStack>(291);
                        urls.AddComponentParameter(292, "Orientation", StackOrientation.Vertical);
                        urls.AddComponentParameter(293, "Gap", ControlSize.None);
                        urls.AddAttribute(294, "ChildContent", (RenderFragment)(field =>
                        {
                            field.OpenComponent<SxTypography>(295);
                            field.AddComponentParameter(296, "Variant", TypographyVariant.Caption);
                            field.AddAttribute(297, "ChildContent", (RenderFragment)(text => text.AddContent(298, "Root URL")));
                            field.CloseComponent();
                            field.AddMarkupContent(299, "\n                            ");
                            field.OpenComponent<SxTypography>(300);
                            field.AddComponentParameter(301, "Variant", TypographyVariant.Body);
                            field.AddAttribute(302, "ChildContent", (RenderFragment)(text => text.AddContent(303, _selectedClient.RootUrl ?? "-")));
                            field.CloseComponent();
                        }));
                        urls.CloseComponent();
                        urls.AddMarkupContent(304, "\n                        ");
                        urls.OpenComponent<SxStack>(305);
                        urls.AddComponentParameter(306, "Orientation", StackOrientation.Vertical);
                        urls.AddComponentParameter(307, "Gap", ControlSize.None);
                        urls.AddAttribute(308, "ChildContent", (RenderFragment)(field =>
                        {
                            field.OpenComponent<SxTypography>(309);
                            field.AddComponentParameter(310, "Variant", TypographyVariant.Caption);
                            field.AddAttribute(311, "ChildContent", (RenderFragment)(text => text.AddContent(312, "Base URL")));
                            field.CloseComponent();
                            field.AddMarkupContent(313, "\n                            ");
                            field.OpenComponent<SxTypography>(314);
                            field.AddComponentParameter(315, "Variant", TypographyVariant.Body);
                            field.AddAttribute(316, "ChildContent", (RenderFragment)(text => text.AddContent(317, _selectedClient.BaseUrl ?? "-")));
                            field.CloseComponent();
                        }));
                        urls.CloseComponent();
                        // Null-conditional comparison: a null RedirectUris list makes the test
                        // false, so both a null and an empty list skip the whole block.
                        if (_selectedClient.RedirectUris?.Count > 0)
                        {
                            urls.OpenComponent<SxStack>(318);
                            urls.AddComponentParameter(319, "Orientation", StackOrientation.Vertical);
                            urls.AddComponentParameter(320, "Gap", ControlSize.None);
                            urls.AddAttribute(321, "ChildContent", (RenderFragment)(field =>
                            {
                                field.OpenComponent<SxTypography>(322);
                                field.AddComponentParameter(323, "Variant", TypographyVariant.Caption);
                                field.AddAttribute(324, "ChildContent", (RenderFragment)(text => text.AddContent(325, "Redirect URIs")));
                                field.CloseComponent();
                                // Each iteration gets its own uri variable, so every fragment
                                // shows its own URI even though the fragments run later. The fixed
                                // sequence numbers repeat per item, which the renderer allows
                                // inside a loop.
                                foreach (var uri in _selectedClient.RedirectUris)
                                {
                                    field.OpenComponent<SxTypography>(326);
                                    field.AddComponentParameter(327, "Variant", TypographyVariant.Body);
                                    field.AddComponentParameter(328, "Style", "word-break: break-all;");
                                    field.AddAttribute(329, "ChildContent", (RenderFragment)(text => text.AddContent(330, uri)));
                                    field.CloseComponent();
                                }
                            }));
                            urls.CloseComponent();
                        }
                    }));
                    settings.CloseComponent();
                    settings.AddMarkupContent(331, "\n\n                    ");
                    settings.OpenComponent<SxDivider>(332);
                    settings.CloseComponent();
                    settings.AddMarkupContent(333, "\n\n                    ");
                    settings.OpenComponent<SxStack>(334);
                    settings.AddComponentParameter(335, "Orientation", StackOrientation.Vertical);
                    settings.AddComponentParameter(336, "Gap", ControlSize.Small);
                    settings.AddAttribute(337, "ChildContent", (RenderFragment)(capabilities =>
                    {
                        capabilities.OpenComponent<SxTypography>(338);
                        capabilities.AddComponentParameter(339, "Variant", TypographyVariant.BodyStrong);
                        capabilities.AddAttribute(340, "ChildContent", (RenderFragment)(text => text.AddContent(341, "Capabilities")));
                        capabilities.CloseComponent();
                        capabilities.AddMarkupContent(342, "\n                        ");
                        capabilities.OpenComponent<SxStack>(343);
                        capabilities.AddComponentParameter(344, "Orientation", StackOrientation.Horizontal);
                        capabilities.AddComponentParameter(345, "Gap", ControlSize.Small);
                        capabilities.AddComponentParameter(346, "Style", "flex-wrap: wrap;");
                        capabilities.AddAttribute(347, "ChildContent", (RenderFragment)(badges =>
                        {
                            // The four checks are independent. Each true flag adds one badge, and
                            // a client with none of them leaves the capabilities row empty.
                            if (_selectedClient.StandardFlowEnabled)
                            {
                                badges.OpenComponent<SxBadge>(348);
                                badges.AddComponentParameter(349, "Appearance", BadgeAppearance.Informational);
                                badges.AddAttribute(350, "ChildContent", (RenderFragment)(text => text.AddContent(351, "Standard Flow")));
                                badges.CloseComponent();
                            }
                            if (_selectedClient.ImplicitFlowEnabled)
                            {
                                badges.OpenComponent<SxBadge>(352);
                                badges.AddComponentParameter(353, "Appearance", BadgeAppearance.Informational);
                                badges.AddAttribute(354, "ChildContent", (RenderFragment)(text => text.AddContent(355, "Implicit Flow")));
                                badges.CloseComponent();
                            }
                            if (_selectedClient.ServiceAccountsEnabled)
                            {
                                badges.OpenComponent<SxBadge>(356);
                                badges.AddComponentParameter(357, "Appearance", BadgeAppearance.Informational);
                                badges.AddAttribute(358, "ChildContent", (RenderFragment)(text => text.AddContent(359, "Service Account")));
                                badges.CloseComponent();
                            }
                            if (_selectedClient.AuthorizationServicesEnabled)
                            {
                                badges.OpenComponent<SxBadge>(360);
                                badges.AddComponentParameter(361, "Appearance", BadgeAppearance.Informational);
                                badges.AddAttribute(362, "ChildContent", (RenderFragment)(text => text.AddContent(363, "Authorization")));
                                badges.CloseComponent();
                            }
                        }));
                        capabilities.CloseComponent();
                    }));
                    settings.CloseComponent();
                }));
                dialog.CloseComponent();
            }
        }));
        builder.AddAttribute(364, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SxButton>(365);
            footer.AddComponentParameter(366, "Appearance", ButtonAppearance.Outline);
            footer.AddComponentParameter(367, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _settingsDialogOpen = false; }));
            footer.AddAttribute(368, "ChildContent", (RenderFragment)(button =>
                button.AddMarkupContent(369, "\n                Close\n            ")));
            footer.CloseComponent();
            // The Edit button appears only when the parent supplied OnClientEdit. Without it, the
            // dialog stays read-only with just Close.
            if (OnClientEdit.HasDelegate)
            {
                footer.OpenComponent<SxButton>(370);
                footer.AddComponentParameter(371, "Appearance", ButtonAppearance.Accent);
                // The null-forgiving operator relies on this footer only becoming visible through
                // ViewClientSettings, which sets _selectedClient before opening the dialog.
                footer.AddComponentParameter(372, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditClient(_selectedClient!)));
                footer.AddAttribute(373, "ChildContent", (RenderFragment)(button =>
                {
                    button.OpenComponent<SxIcon>(374);
                    button.AddComponentParameter(375, "Name", "pen");
                    button.CloseComponent();
                    button.AddMarkupContent(376, "\n                    Edit\n                ");
                }));
                footer.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(377, "\n\n    ");

        // Delete confirmation dialog. It reads only _deletingClient, so it names the client chosen
        // through ConfirmDelete.
        builder.OpenComponent<SxDialog>(378);
        builder.AddComponentParameter(379, "Title", "Delete Client");
        builder.AddComponentParameter(380, "Visible", _deleteDialogOpen);
        builder.AddComponentParameter(381, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { _deleteDialogOpen = value; }));
        builder.AddAttribute(382, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<SxStack>(383);
            dialog.AddComponentParameter(384, "Orientation", StackOrientation.Vertical);
            dialog.AddComponentParameter(385, "Gap", ControlSize.Medium);
            dialog.AddAttribute(386, "ChildContent", (RenderFragment)(confirm =>
            {
                confirm.OpenComponent<SxMessageBar>(387);
                confirm.AddComponentParameter(388, "Intent", MessageIntent.Error);
                confirm.AddAttribute(389, "ChildContent", (RenderFragment)(message =>
                {
                    message.OpenComponent<SxIcon>(390);
                    message.AddComponentParameter(391, "Name", "triangle-exclamation");
                    message.CloseComponent();
                    message.AddMarkupContent(392, "\n                    This action cannot be undone.\n                ");
                }));
                confirm.CloseComponent();
                confirm.AddMarkupContent(393, "\n                ");
                confirm.OpenComponent<SxTypography>(394);
                confirm.AddComponentParameter(395, "Variant", TypographyVariant.Body);
                confirm.AddAttribute(396, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(397, "\n                    Are you sure you want to delete the client ");
                    text.OpenElement(398, "strong");
                    text.AddAttribute(399, "brinorex-blazor");
                    // A null _deletingClient, or a null ClientId, renders nothing between "the
                    // client" and the question mark.
                    text.AddContent(400, _deletingClient?.ClientId);
                    text.CloseElement();
                    text.AddMarkupContent(401, "?\n                ");
                }));
                confirm.CloseComponent();
                confirm.AddMarkupContent(402, "\n                ");
                confirm.OpenComponent<SxMessageBar>(403);
                confirm.AddComponentParameter(404, "Intent", MessageIntent.Warning);
                confirm.AddAttribute(405, "ChildContent", (RenderFragment)(message =>
                {
                    message.OpenComponent<SxIcon>(406);
                    message.AddComponentParameter(407, "Name", "info-circle");
                    message.CloseComponent();
                    message.AddMarkupContent(408, "\n                    All client roles and configurations will be permanently deleted.\n                ");
                }));
                confirm.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.AddAttribute(409, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SxButton>(410);
            footer.AddComponentParameter(411, "Appearance", ButtonAppearance.Outline);
            footer.AddComponentParameter(412, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _deleteDialogOpen = false; }));
            footer.AddAttribute(413, "ChildContent", (RenderFragment)(button =>
                button.AddMarkupContent(414, "\n                Cancel\n            ")));
            footer.CloseComponent();
            footer.AddMarkupContent(415, "\n            ");
            footer.OpenComponent<SxButton>(416);
            footer.AddComponentParameter(417, "Appearance", ButtonAppearance.Accent);
            // Confirming runs DeleteClient; the dialog closes only once that method's sequence
            // completes.
            footer.AddComponentParameter(418, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteClient));
            footer.AddAttribute(419, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<SxIcon>(420);
                button.AddComponentParameter(421, "Name", "trash");
                button.CloseComponent();
                button.AddMarkupContent(422, "\n                Delete\n            ");
            }));
            footer.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // Initial load. _loading already starts true, so the first render shows the progress ring
        // while this fetch is running.
        await RefreshClients();
    }

    /// <summary>
    /// Single entry point for fetching; used at startup, by the Refresh button and after a delete.
    /// With no admin client it returns before touching any state, so _loading stays at its current
    /// value, and on the first call the progress ring remains.
    /// </summary>
    private async Task RefreshClients()
    {
        if (KeycloakClient is null)
        {
            return;
        }

        _loading = true;
        _error = null;
        // Re-renders before the await, so a manual refresh shows the progress ring and hides any
        // earlier error while the request is in flight.
        StateHasChanged();

        try
        {
            // Realm is read on every call. A changed Realm parameter is therefore used by the next
            // refresh or delete, because no other code here refetches when parameters change.
            _clients = await KeycloakClient.GetClientsAsync(Realm);
        }
        catch (Exception ex)
        {
            // When the fetch fails, the list is emptied so the empty-state card shows the failure
            // instead of older data.
            _clients = [];
            _error = $"Failed to load clients: {ex.Message}";
        }
        finally
        {
            // Runs on success and on failure alike, so the component never stays in the loading
            // state after a fetch attempt, and the final render shows either the new list or the
            // error card.
            _loading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Returns the callback's task, so the re-render triggered by the click waits until the
    /// parent's handler finishes.
    /// </summary>
    private async Task CreateClient()
    {
        await OnClientCreate.InvokeAsync();
    }

    /// <summary>
    /// The parent's handler takes precedence. When OnClientRolesView has a delegate, the built-in
    /// dialog is not opened and _selectedClient is left unchanged.
    /// </summary>
    private void ViewClientRoles(ClientRepresentation client)
    {
        if (OnClientRolesView.HasDelegate)
        {
            OnClientRolesView.InvokeAsync(client);
        }
        else
        {
            _selectedClient = client;
            _rolesDialogOpen = true;
        }
    }

    /// <summary>
    /// Always uses the built-in dialog. It shares _selectedClient with the roles dialog, so it
    /// replaces whichever client that dialog last showed.
    /// </summary>
    private void ViewClientSettings(ClientRepresentation client)
    {
        _selectedClient = client;
        _settingsDialogOpen = true;
    }

    /// <summary>
    /// Closes the settings dialog before invoking the parent's handler. The re-render that follows
    /// the click then hides the dialog as soon as the handler has run.
    /// </summary>
    private async Task EditClient(ClientRepresentation client)
    {
        _settingsDialogOpen = false;
        await OnClientEdit.InvokeAsync(client);
    }

    /// <summary>
    /// Only records the target and opens the confirmation dialog; nothing is sent to the server
    /// until DeleteClient runs.
    /// </summary>
    private void ConfirmDelete(ClientRepresentation client)
    {
        _deletingClient = client;
        _deleteDialogOpen = true;
    }

    /// <summary>
    /// Deletes in a fixed order: remove on the server, notify the parent, close the dialog, clear
    /// the target, reload the list. An exception stops the sequence at that step; for example, if
    /// the server call throws, the dialog stays open with the same target and the list is not
    /// reloaded.
    /// </summary>
    private async Task DeleteClient()
    {
        if (_deletingClient is null || KeycloakClient is null)
        {
            return;
        }

        try
        {
            // Uses the client's Id, the same value passed to the role list, rather than its
            // ClientId.
            await KeycloakClient.DeleteClientAsync(Realm, _deletingClient.Id);
            // The parent is notified before the reload, with the same object that was shown in the
            // grid.
            await OnClientDeleted.InvokeAsync(_deletingClient);
            _deleteDialogOpen = false;
            _deletingClient = null;
            await RefreshClients();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Icon precedence: BearerOnly first, then PublicClient, otherwise "window-maximize", which is
    /// also the empty-state icon. Example: a client with both flags true gets "key".
    /// </summary>
    private static string GetClientIcon(ClientRepresentation client)
    {
        if (client.BearerOnly)
        {
            return "key";
        }
        if (client.PublicClient)
        {
            return "globe";
        }
        return "window-maximize";
    }
}

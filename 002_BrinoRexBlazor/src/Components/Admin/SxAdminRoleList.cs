/*
 * Shows the roles read through the KeycloakClient parameter on two tabs, one for realm roles and
 * one for the roles of a single chosen client. It lets the user add, edit and delete roles and see
 * which users hold a role. BuildRenderTree draws the whole UI from private fields. Event handlers
 * only change those fields and call the client, and RefreshRoles and LoadClientRoles reload the
 * lists, setting the loading flag and error text as they go. The three dialogs are always in the
 * render tree, and their Visible flags decide which one shows. _activeTab and _selectedClientId
 * choose whether each create, update or delete call goes to the realm endpoint or the client
 * endpoint.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Identity.Admin.Keycloak.Models;

namespace BrinoRex.Blazor.Components.Admin;

public class SxAdminRoleList : ComponentBase
{
    /// <summary>
    /// Title text shown at the left of the header row, which takes the free width through flex: 1.
    /// </summary>
    [Parameter] public string HeaderText { get; set; } = "Role Management";
    /// <summary>
    /// Passed to every client call and to the client selector, editor and users child components.
    /// </summary>
    [Parameter] public string Realm { get; set; } = "master";
    /// <summary>
    /// When this is null, RefreshRoles, LoadClientRoles, SaveRole and DeleteRole all return without
    /// doing anything. Because _loading starts true and only those methods clear it, the progress
    /// ring stays on screen.
    /// </summary>
    [Parameter] public BrinoRex.Identity.Admin.Keycloak.IKeycloakAdminClient? KeycloakClient { get; set; }
    /// <summary>Internal id of a client whose roles to show: the list opens on the client tab with it chosen.</summary>
    [Parameter] public string? ClientId { get; set; }
    /// <summary>
    /// Invoked after a create call succeeds, with the role read from the editor, and before the
    /// lists are reloaded.
    /// </summary>
    [Parameter] public EventCallback<RoleRepresentation> OnRoleAdded { get; set; }
    /// <summary>
    /// Invoked after an update succeeds, with the edited role read from the editor rather than the
    /// listed one, and before the lists are reloaded.
    /// </summary>
    [Parameter] public EventCallback<RoleRepresentation> OnRoleEdited { get; set; }
    /// <summary>
    /// Invoked after a delete call succeeds, with the role object as it was listed in the grid, and
    /// before the lists are reloaded.
    /// </summary>
    [Parameter] public EventCallback<RoleRepresentation> OnRoleDeleted { get; set; }
    /// <summary>
    /// Appended after "sx-admin-role-list " on the root div's class, so a null value leaves a
    /// trailing space.
    /// </summary>
    [Parameter] public string? Class { get; set; }
    [Parameter] public string? Style { get; set; }

    /// <summary>
    /// Replaced with a new list on each load or failure, never changed in place. The grid gets a
    /// fresh query source each time.
    /// </summary>
    private List<RoleRepresentation> _realmRoles = new();
    /// <summary>
    /// Holds the roles of whichever client was last loaded. It keeps that content while another
    /// client is chosen or when no client is selected.
    /// </summary>
    private List<RoleRepresentation> _clientRoles = new();
    /// <summary>
    /// Starts true so the first render, before OnInitializedAsync has finished, shows the progress
    /// ring rather than the empty-state card.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Holds the failure message from the last load, and is cleared at the start of each load. It
    /// is only visible when the displayed list is empty, because it replaces the "No roles found"
    /// heading in the empty-state card.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Either "realm" or "client", matching the SxTabPanel ids. Every branch in the file compares
    /// against these literals, so a new tab id would be treated as the client tab by
    /// DisplayedRoles.
    /// </summary>
    private string _activeTab = "realm";
    /// <summary>
    /// Id of the client whose roles go into _clientRoles and whose endpoints are used on the client
    /// tab. It is set by the selector or by the ClientId parameter.
    /// </summary>
    private string? _selectedClientId;
    /// <summary>
    /// Last ClientId parameter value acted on. Because OnParametersSetAsync compares against it, a
    /// parent re-render with the same ClientId does not undo a tab or client the user has since
    /// picked.
    /// </summary>
    private string? _givenClientId;
    private bool _editorDialogOpen;
    /// <summary>
    /// A copy of the role being edited, or a blank role for a new one. It is passed to the editor,
    /// and its Name is kept as the original name for the update call.
    /// </summary>
    private RoleRepresentation? _editingRole;
    /// <summary>
    /// Set by the reference capture in the editor dialog. SaveRole reads the edited values from it,
    /// not from _editingRole.
    /// </summary>
    private SxAdminRoleEditor? _roleEditor;
    /// <summary>
    /// Picks the create path over the update path in SaveRole, and sets the dialog title.
    /// </summary>
    private bool _isNewRole;
    private bool _deleteDialogOpen;
    /// <summary>
    /// The role named in the delete dialog. It is kept after Cancel and only replaced by the next
    /// ConfirmDelete.
    /// </summary>
    private RoleRepresentation? _deletingRole;
    private bool _usersDialogOpen;
    /// <summary>
    /// The role whose holders the users dialog lists, and which appears in that dialog's title.
    /// </summary>
    private RoleRepresentation? _viewingRole;

    /// <summary>
    /// Any tab value other than "realm" yields the client list. For example, the client tab with 3
    /// loaded client roles gives _clientRoles with Count 3.
    /// </summary>
    private List<RoleRepresentation> DisplayedRoles => _activeTab == "realm" ? _realmRoles : _clientRoles;

    /// <summary>
    /// Builds the UI by hand. Each literal sequence number marks one call site, and Blazor's diff
    /// relies on it staying the same across renders, so a new frame needs a new unused number. The
    /// numbers need not be contiguous, and the gaps such as 18, 28 and 37 carry no meaning.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-admin-role-list " + Class);
        builder.AddAttribute(2, "style", Style);
        // The one-argument AddAttribute form adds the attribute with the boolean value true, so
        // this is a valueless marker attribute. The same marker is placed on the role icon div and
        // the strong element further down.
        builder.AddAttribute(3, "brinorex-blazor");

        builder.OpenComponent<SxStack>(4);
        builder.AddComponentParameter(5, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(6, "Gap", ControlSize.Medium);
        // The stack's children, in order: the header row, the tabs, the client selector on the
        // client tab only, then exactly one of the loading row, the empty-state card, or the grid
        // with its caption.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
        {
            // Header with title and actions
            content.OpenComponent<SxStack>(8);
            content.AddComponentParameter(9, "Orientation", StackOrientation.Horizontal);
            content.AddComponentParameter(10, "Gap", ControlSize.Medium);
            content.AddComponentParameter(11, "VerticalAlignment", VerticalAlignment.Center);
            content.AddAttribute(12, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<SxTypography>(13);
                header.AddComponentParameter(14, "Variant", TypographyVariant.H5);
                header.AddComponentParameter(15, "Style", "flex: 1;");
                header.AddAttribute(16, "ChildContent", (RenderFragment)(title => title.AddContent(17, HeaderText)));
                header.CloseComponent();

                header.OpenComponent<SxButton>(19);
                header.AddComponentParameter(20, "Appearance", ButtonAppearance.Outline);
                header.AddComponentParameter(21, "Size", ControlSize.Small);
                // Reloads realm roles, and client roles when a client is selected. The button is
                // disabled while _loading is true, so it cannot start a second reload on top of
                // one already running.
                header.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshRoles));
                header.AddComponentParameter(23, "Disabled", _loading);
                header.AddAttribute(24, "ChildContent", (RenderFragment)(button =>
                {
                    button.OpenComponent<SxIcon>(25);
                    button.AddComponentParameter(26, "Name", "arrows-rotate");
                    button.CloseComponent();
                    button.AddContent(27, " Refresh");
                }));
                header.CloseComponent();

                header.OpenComponent<SxButton>(29);
                header.AddComponentParameter(30, "Appearance", ButtonAppearance.Accent);
                header.AddComponentParameter(31, "Size", ControlSize.Small);
                // Opens the editor with a blank role for the current tab. On the client tab with
                // no client chosen, SaveRole later returns without saving and the dialog stays
                // open.
                header.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRole));
                header.AddAttribute(33, "ChildContent", (RenderFragment)(button =>
                {
                    button.OpenComponent<SxIcon>(34);
                    button.AddComponentParameter(35, "Name", "plus");
                    button.CloseComponent();
                    button.AddContent(36, " Add Role");
                }));
                header.CloseComponent();
            }));
            content.CloseComponent();

            // Realm / client tabs
            content.OpenComponent<SxTabs>(38);
            content.AddComponentParameter(39, "Appearance", TabsAppearance.Standard);
            content.AddComponentParameter(40, "ActiveTabId", _activeTab);
            // Only stores the new tab, with no fetch. Switching to the client tab shows whatever
            // _clientRoles still holds from its last load. A callback created with this makes the
            // component re-render after the assignment.
            content.AddComponentParameter(41, "ActiveTabIdChanged", EventCallback.Factory.Create<string>(this, value => { _activeTab = value; }));
            content.AddAttribute(42, "ChildContent", (RenderFragment)(tabs =>
            {
                tabs.OpenComponent<SxTabPanel>(43);
                tabs.AddComponentParameter(44, "Id", "realm");
                tabs.AddComponentParameter(45, "Label", "Realm Roles");
                tabs.AddComponentParameter(46, "Icon", "shield-halved");
                tabs.CloseComponent();

                tabs.OpenComponent<SxTabPanel>(48);
                tabs.AddComponentParameter(49, "Id", "client");
                tabs.AddComponentParameter(50, "Label", "Client Roles");
                tabs.AddComponentParameter(51, "Icon", "window-maximize");
                tabs.CloseComponent();
            }));
            content.CloseComponent();

            // The selector exists only while the client tab is active. Choosing a client is
            // therefore the only path to LoadClientRoles from the UI.
            if (_activeTab == "client")
            {
                content.OpenComponent<SxStack>(52);
                content.AddComponentParameter(53, "Orientation", StackOrientation.Horizontal);
                content.AddComponentParameter(54, "Gap", ControlSize.Medium);
                content.AddComponentParameter(55, "VerticalAlignment", VerticalAlignment.Center);
                content.AddAttribute(56, "ChildContent", (RenderFragment)(selector =>
                {
                    selector.OpenComponent<SxTypography>(57);
                    selector.AddComponentParameter(58, "Variant", TypographyVariant.Body);
                    selector.AddAttribute(59, "ChildContent", (RenderFragment)(label => label.AddContent(60, "Client:")));
                    selector.CloseComponent();

                    selector.OpenComponent<SxAdminClientSelector>(62);
                    selector.AddComponentParameter(63, "Realm", Realm);
                    selector.AddComponentParameter(64, "KeycloakClient", KeycloakClient);
                    selector.AddComponentParameter(65, "Style", "min-width: 300px;");
                    selector.AddComponentParameter(66, "Value", _selectedClientId);
                    // Stores the choice before loading, because LoadClientRoles reads
                    // _selectedClientId. An empty value makes LoadClientRoles return at once and
                    // leaves _clientRoles as it was.
                    selector.AddComponentParameter(67, "ValueChanged", EventCallback.Factory.Create<string>(this, async value =>
                    {
                        _selectedClientId = value;
                        await LoadClientRoles();
                    }));
                    selector.CloseComponent();
                }));
                content.CloseComponent();
            }

            // The three branches are exclusive. Loading wins over everything, an empty displayed
            // list shows the card, and otherwise the grid and its count caption appear.
            if (_loading)
            {
                content.OpenComponent<SxStack>(68);
                content.AddComponentParameter(69, "Orientation", StackOrientation.Horizontal);
                content.AddComponentParameter(70, "Gap", ControlSize.Small);
                content.AddComponentParameter(71, "VerticalAlignment", VerticalAlignment.Center);
                content.AddAttribute(72, "ChildContent", (RenderFragment)(loading =>
                {
                    loading.OpenComponent<SxProgressRing>(73);
                    loading.AddComponentParameter(74, "Size", ControlSize.Small);
                    loading.CloseComponent();

                    loading.OpenComponent<SxTypography>(76);
                    loading.AddAttribute(77, "ChildContent", (RenderFragment)(text => text.AddContent(78, "Loading roles...")));
                    loading.CloseComponent();
                }));
                content.CloseComponent();
            }
            else if (DisplayedRoles.Count == 0)
            {
                content.OpenComponent<SxCard>(79);
                content.AddAttribute(80, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<SxStack>(81);
                    card.AddComponentParameter(82, "Orientation", StackOrientation.Vertical);
                    card.AddComponentParameter(83, "Gap", ControlSize.Medium);
                    card.AddComponentParameter(84, "HorizontalAlignment", HorizontalAlignment.Center);
                    card.AddComponentParameter(85, "Style", "padding: 2rem;");
                    card.AddAttribute(86, "ChildContent", (RenderFragment)(empty =>
                    {
                        // True on the client tab when no client is chosen. In that case the card
                        // asks for a client, and this takes precedence over any _error text.
                        var awaitingClient = _activeTab == "client" && string.IsNullOrEmpty(_selectedClientId);

                        empty.OpenComponent<SxIcon>(87);
                        empty.AddComponentParameter(88, "Name", "user-shield");
                        empty.AddComponentParameter(89, "Style", "font-size: 3rem; color: var(--sx-color-neutral-foreground-3);");
                        empty.CloseComponent();

                        empty.OpenComponent<SxTypography>(91);
                        empty.AddComponentParameter(92, "Variant", TypographyVariant.H6);
                        empty.AddAttribute(93, "ChildContent", (RenderFragment)(heading =>
                        {
                            if (awaitingClient)
                            {
                                heading.AddContent(94, "Select a client to view its roles");
                            }
                            else
                            {
                                // A failed load replaces the default heading. For example, an
                                // exception with the message "timeout" shows "Failed to load
                                // roles: timeout".
                                heading.AddContent(95, _error ?? "No roles found");
                            }
                        }));
                        empty.CloseComponent();

                        // The hint and the first-role button appear only when a load succeeded and
                        // really returned no roles, not while waiting for a client and not after
                        // an error.
                        if (!awaitingClient && _error is null)
                        {
                            empty.OpenComponent<SxTypography>(96);
                            empty.AddComponentParameter(97, "Variant", TypographyVariant.Body);
                            empty.AddComponentParameter(98, "Style", "color: var(--sx-color-neutral-foreground-3);");
                            empty.AddAttribute(99, "ChildContent", (RenderFragment)(hint =>
                                hint.AddContent(100, "Create a role to control access to your application.")));
                            empty.CloseComponent();

                            empty.OpenComponent<SxButton>(102);
                            empty.AddComponentParameter(103, "Appearance", ButtonAppearance.Accent);
                            empty.AddComponentParameter(104, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRole));
                            empty.AddAttribute(105, "ChildContent", (RenderFragment)(button =>
                            {
                                button.OpenComponent<SxIcon>(106);
                                button.AddComponentParameter(107, "Name", "plus");
                                button.CloseComponent();
                                button.AddContent(108, " Add Your First Role");
                            }));
                            empty.CloseComponent();
                        }
                    }));
                    card.CloseComponent();
                }));
                content.CloseComponent();
            }
            else
            {
                // The grid gets an IQueryable over the in-memory list, which it can sort by the
                // Name and Description property columns.
                content.OpenComponent<SxDataGrid<RoleRepresentation>>(109);
                content.AddComponentParameter(110, "Items", DisplayedRoles.AsQueryable());
                content.AddComponentParameter(111, "ShowHover", true);
                content.AddComponentParameter(112, "RowSize", DataGridRowSize.Medium);
                content.AddComponentParameter(113, "Style", "min-height: 200px;");
                content.AddAttribute(114, "EmptyContent", (RenderFragment)(emptyGrid =>
                {
                    emptyGrid.OpenComponent<SxStack>(115);
                    emptyGrid.AddComponentParameter(116, "Orientation", StackOrientation.Vertical);
                    emptyGrid.AddComponentParameter(117, "Gap", ControlSize.Small);
                    emptyGrid.AddComponentParameter(118, "HorizontalAlignment", HorizontalAlignment.Center);
                    emptyGrid.AddComponentParameter(119, "Style", "padding: 2rem;");
                    emptyGrid.AddAttribute(120, "ChildContent", (RenderFragment)(empty =>
                    {
                        empty.OpenComponent<SxIcon>(121);
                        empty.AddComponentParameter(122, "Name", "user-shield");
                        empty.AddComponentParameter(123, "Style", "font-size: 2rem; color: var(--sx-color-neutral-foreground-3);");
                        empty.CloseComponent();

                        empty.OpenComponent<SxTypography>(125);
                        empty.AddComponentParameter(126, "Variant", TypographyVariant.Body);
                        empty.AddAttribute(127, "ChildContent", (RenderFragment)(text => text.AddContent(128, "No roles found")));
                        empty.CloseComponent();
                    }));
                    emptyGrid.CloseComponent();
                }));
                content.AddAttribute(129, "ChildContent", (RenderFragment)(columns =>
                {
                    columns.OpenComponent<SxTemplateColumn<RoleRepresentation>>(130);
                    columns.AddComponentParameter(131, "Title", "");
                    columns.AddComponentParameter(132, "Width", "50px");
                    // A per-row template: context is the row's role, and the icon switches between
                    // a layered icon for composite roles and a shield for plain ones.
                    columns.AddAttribute(133, "ChildContent", (RenderFragment<RoleRepresentation>)(context => cell =>
                    {
                        cell.OpenElement(134, "div");
                        cell.AddAttribute(135, "class", "sx-admin-role-icon");
                        cell.AddAttribute(136, "brinorex-blazor");
                        cell.OpenComponent<SxIcon>(137);
                        cell.AddComponentParameter(138, "Name", context.Composite ? "layer-group" : "shield-halved");
                        cell.CloseComponent();
                        cell.CloseElement();
                    }));
                    columns.CloseComponent();

                    columns.OpenComponent<SxPropertyColumn<RoleRepresentation, string>>(140);
                    // The property expression reads Name with the null-forgiving operator, so a
                    // role without a name is passed to the column as null.
                    columns.AddComponentParameter(141, "Property", (Expression<Func<RoleRepresentation, string>>)(r => r.Name!));
                    columns.AddComponentParameter(142, "Title", "Name");
                    columns.AddComponentParameter(143, "Sortable", (bool?)true);
                    columns.CloseComponent();

                    columns.OpenComponent<SxPropertyColumn<RoleRepresentation, string>>(145);
                    columns.AddComponentParameter(146, "Property", (Expression<Func<RoleRepresentation, string>>)(r => r.Description!));
                    columns.AddComponentParameter(147, "Title", "Description");
                    columns.AddComponentParameter(148, "Sortable", (bool?)true);
                    columns.CloseComponent();

                    columns.OpenComponent<SxTemplateColumn<RoleRepresentation>>(150);
                    columns.AddComponentParameter(151, "Title", "Type");
                    columns.AddComponentParameter(152, "Width", "120px");
                    columns.AddAttribute(153, "ChildContent", (RenderFragment<RoleRepresentation>)(context => cell =>
                    {
                        // The Type column shows one of two badges, "Composite" with an icon or
                        // "Standard", driven only by the Composite flag.
                        if (context.Composite)
                        {
                            cell.OpenComponent<SxBadge>(154);
                            cell.AddComponentParameter(155, "Appearance", BadgeAppearance.Informational);
                            cell.AddAttribute(156, "ChildContent", (RenderFragment)(badge =>
                            {
                                badge.OpenComponent<SxIcon>(157);
                                badge.AddComponentParameter(158, "Name", "layer-group");
                                badge.AddComponentParameter(159, "Size", IconSize.Size12);
                                badge.CloseComponent();
                                badge.AddContent(160, " Composite");
                            }));
                            cell.CloseComponent();
                        }
                        else
                        {
                            cell.OpenComponent<SxBadge>(161);
                            cell.AddComponentParameter(162, "Appearance", BadgeAppearance.Lightweight);
                            cell.AddAttribute(163, "ChildContent", (RenderFragment)(badge => badge.AddContent(164, "Standard")));
                            cell.CloseComponent();
                        }
                    }));
                    columns.CloseComponent();

                    columns.OpenComponent<SxTemplateColumn<RoleRepresentation>>(166);
                    columns.AddComponentParameter(167, "Title", "Users");
                    columns.AddComponentParameter(168, "Width", "100px");
                    columns.AddAttribute(169, "ChildContent", (RenderFragment<RoleRepresentation>)(context => cell =>
                    {
                        cell.OpenComponent<SxButton>(170);
                        cell.AddComponentParameter(171, "Appearance", ButtonAppearance.Stealth);
                        cell.AddComponentParameter(172, "Size", ControlSize.Small);
                        // The lambda captures this row's context, so each View button opens the
                        // users dialog for its own role.
                        cell.AddComponentParameter(173, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewRoleUsers(context)));
                        cell.AddAttribute(174, "ChildContent", (RenderFragment)(button =>
                        {
                            button.OpenComponent<SxIcon>(175);
                            button.AddComponentParameter(176, "Name", "users");
                            button.CloseComponent();
                            button.AddContent(177, " View");
                        }));
                        cell.CloseComponent();
                    }));
                    columns.CloseComponent();

                    columns.OpenComponent<SxTemplateColumn<RoleRepresentation>>(179);
                    columns.AddComponentParameter(180, "Title", "");
                    columns.AddComponentParameter(181, "Width", "120px");
                    columns.AddAttribute(182, "ChildContent", (RenderFragment<RoleRepresentation>)(context => cell =>
                    {
                        cell.OpenComponent<SxStack>(183);
                        cell.AddComponentParameter(184, "Orientation", StackOrientation.Horizontal);
                        cell.AddComponentParameter(185, "Gap", ControlSize.Small);
                        cell.AddAttribute(186, "ChildContent", (RenderFragment)(actions =>
                        {
                            actions.OpenComponent<SxButton>(187);
                            actions.AddComponentParameter(188, "Appearance", ButtonAppearance.Stealth);
                            actions.AddComponentParameter(189, "Size", ControlSize.Small);
                            // Opens the editor on a copy of this row's role, so edits do not touch
                            // the grid row until a save and reload.
                            actions.AddComponentParameter(190, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditRole(context)));
                            actions.AddComponentParameter(191, "Title", "Edit");
                            actions.AddAttribute(192, "ChildContent", (RenderFragment)(button =>
                            {
                                button.OpenComponent<SxIcon>(193);
                                button.AddComponentParameter(194, "Name", "pen");
                                button.CloseComponent();
                            }));
                            actions.CloseComponent();

                            actions.OpenComponent<SxButton>(196);
                            actions.AddComponentParameter(197, "Appearance", ButtonAppearance.Stealth);
                            actions.AddComponentParameter(198, "Size", ControlSize.Small);
                            // Deletion goes through the confirmation dialog first. This button
                            // only records the role and shows the dialog.
                            actions.AddComponentParameter(199, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDelete(context)));
                            actions.AddComponentParameter(200, "Title", "Delete");
                            actions.AddAttribute(201, "ChildContent", (RenderFragment)(button =>
                            {
                                button.OpenComponent<SxIcon>(202);
                                button.AddComponentParameter(203, "Name", "trash");
                                button.CloseComponent();
                            }));
                            actions.CloseComponent();
                        }));
                        cell.CloseComponent();
                    }));
                    columns.CloseComponent();
                }));
                content.CloseComponent();

                content.OpenComponent<SxTypography>(204);
                content.AddComponentParameter(205, "Variant", TypographyVariant.Caption);
                content.AddAttribute(206, "ChildContent", (RenderFragment)(caption =>
                {
                    caption.AddContent(207, "Showing ");
                    // Counts the list on the active tab. For example, 7 realm roles render
                    // "Showing 7 realm roles".
                    caption.AddContent(208, DisplayedRoles.Count);
                    caption.AddContent(209, " ");
                    caption.AddContent(210, _activeTab == "realm" ? "realm" : "client");
                    caption.AddContent(211, " roles");
                }));
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // Add / edit dialog
        builder.OpenComponent<SxDialog>(213);
        builder.AddComponentParameter(214, "Title", _isNewRole ? "Add Role" : "Edit Role");
        builder.AddComponentParameter(215, "Width", "600px");
        builder.AddComponentParameter(216, "Visible", _editorDialogOpen);
        // Closing the dialog by its own means only clears the flag. Unlike CancelEdit, it keeps
        // _editingRole, which AddRole or EditRole overwrites on the next open.
        builder.AddComponentParameter(217, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { _editorDialogOpen = value; }));
        builder.AddAttribute(218, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<SxAdminRoleEditor>(219);
            dialog.AddComponentParameter(220, "Role", _editingRole);
            dialog.AddComponentParameter(221, "Realm", Realm);
            // The client id is passed only on the client tab. The realm tab gives the editor null,
            // matching the realm endpoints SaveRole will call.
            dialog.AddComponentParameter(222, "ClientId", _activeTab == "client" ? _selectedClientId : null);
            dialog.AddComponentParameter(223, "KeycloakClient", KeycloakClient);
            // The editor's own buttons are turned off because the dialog footer supplies Cancel
            // and Save, and Save reads the editor's state through _roleEditor.
            dialog.AddComponentParameter(224, "ShowActions", false);
            // Blazor assigns the captured instance once the editor has rendered. Until then
            // _roleEditor is null, and SaveRole returns without doing anything.
            dialog.AddComponentReferenceCapture(225, editor => _roleEditor = (SxAdminRoleEditor)editor);
            dialog.CloseComponent();
        }));
        builder.AddAttribute(226, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SxButton>(227);
            footer.AddComponentParameter(228, "Appearance", ButtonAppearance.Outline);
            footer.AddComponentParameter(229, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
            footer.AddAttribute(230, "ChildContent", (RenderFragment)(button => button.AddContent(231, "Cancel")));
            footer.CloseComponent();

            footer.OpenComponent<SxButton>(233);
            footer.AddComponentParameter(234, "Appearance", ButtonAppearance.Accent);
            // SaveRole closes the dialog only after the server call succeeds. Otherwise the dialog
            // stays open with its edits.
            footer.AddComponentParameter(235, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveRole));
            footer.AddAttribute(236, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<SxIcon>(237);
                button.AddComponentParameter(238, "Name", "floppy-disk");
                button.CloseComponent();
                button.AddContent(239, " Save");
            }));
            footer.CloseComponent();
        }));
        builder.CloseComponent();

        // Delete confirmation dialog
        builder.OpenComponent<SxDialog>(241);
        builder.AddComponentParameter(242, "Title", "Delete Role");
        builder.AddComponentParameter(243, "Visible", _deleteDialogOpen);
        builder.AddComponentParameter(244, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { _deleteDialogOpen = value; }));
        builder.AddAttribute(245, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<SxStack>(246);
            dialog.AddComponentParameter(247, "Orientation", StackOrientation.Vertical);
            dialog.AddComponentParameter(248, "Gap", ControlSize.Medium);
            dialog.AddAttribute(249, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenComponent<SxMessageBar>(250);
                body.AddComponentParameter(251, "Intent", MessageIntent.Error);
                body.AddAttribute(252, "ChildContent", (RenderFragment)(message =>
                {
                    message.OpenComponent<SxIcon>(253);
                    message.AddComponentParameter(254, "Name", "triangle-exclamation");
                    message.CloseComponent();
                    message.AddContent(255, " This action cannot be undone.");
                }));
                body.CloseComponent();

                body.OpenComponent<SxTypography>(257);
                body.AddComponentParameter(258, "Variant", TypographyVariant.Body);
                body.AddAttribute(259, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(260, "Are you sure you want to delete the role ");
                    text.OpenElement(261, "strong");
                    text.AddAttribute(262, "brinorex-blazor");
                    // When _deletingRole is null, AddContent renders nothing, leaving an empty
                    // strong element in the sentence.
                    text.AddContent(263, _deletingRole?.Name);
                    text.CloseElement();
                    text.AddContent(264, "?");
                }));
                body.CloseComponent();

                // The extra warning appears only for composite roles. A null _deletingRole counts
                // as not composite through the ?? false fallback.
                if (_deletingRole?.Composite ?? false)
                {
                    body.OpenComponent<SxMessageBar>(265);
                    body.AddComponentParameter(266, "Intent", MessageIntent.Warning);
                    body.AddAttribute(267, "ChildContent", (RenderFragment)(message =>
                    {
                        message.OpenComponent<SxIcon>(268);
                        message.AddComponentParameter(269, "Name", "info-circle");
                        message.CloseComponent();
                        message.AddContent(270, " This is a composite role. Users will lose all associated permissions.");
                    }));
                    body.CloseComponent();
                }
            }));
            dialog.CloseComponent();
        }));
        builder.AddAttribute(271, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SxButton>(272);
            footer.AddComponentParameter(273, "Appearance", ButtonAppearance.Outline);
            // Cancel only hides the dialog. _deletingRole stays set until ConfirmDelete replaces
            // it.
            footer.AddComponentParameter(274, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _deleteDialogOpen = false; }));
            footer.AddAttribute(275, "ChildContent", (RenderFragment)(button => button.AddContent(276, "Cancel")));
            footer.CloseComponent();

            footer.OpenComponent<SxButton>(278);
            footer.AddComponentParameter(279, "Appearance", ButtonAppearance.Accent);
            footer.AddComponentParameter(280, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteRole));
            footer.AddAttribute(281, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<SxIcon>(282);
                button.AddComponentParameter(283, "Name", "trash");
                button.CloseComponent();
                button.AddContent(284, " Delete");
            }));
            footer.CloseComponent();
        }));
        builder.CloseComponent();

        // Users holding the role
        builder.OpenComponent<SxDialog>(286);
        // A null _viewingRole concatenates as an empty string, giving the title "Users with Role:
        // ".
        builder.AddComponentParameter(287, "Title", "Users with Role: " + _viewingRole?.Name);
        builder.AddComponentParameter(288, "Width", "700px");
        builder.AddComponentParameter(289, "Visible", _usersDialogOpen);
        builder.AddComponentParameter(290, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { _usersDialogOpen = value; }));
        builder.AddAttribute(291, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<SxAdminRoleUsers>(292);
            dialog.AddComponentParameter(293, "Role", _viewingRole);
            dialog.AddComponentParameter(294, "Realm", Realm);
            // Like the editor, the users view gets the client id only on the client tab, so it
            // queries the same role container the grid is showing.
            dialog.AddComponentParameter(295, "ClientId", _activeTab == "client" ? _selectedClientId : null);
            dialog.AddComponentParameter(296, "KeycloakClient", KeycloakClient);
            // Removing a user from the role triggers a full reload of both lists through
            // OnRoleUserRemoved.
            dialog.AddComponentParameter(297, "OnUserRemoved", EventCallback.Factory.Create(this, OnRoleUserRemoved));
            dialog.CloseComponent();
        }));
        builder.AddAttribute(298, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SxButton>(299);
            footer.AddComponentParameter(300, "Appearance", ButtonAppearance.Outline);
            footer.AddComponentParameter(301, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _usersDialogOpen = false; }));
            footer.AddAttribute(302, "ChildContent", (RenderFragment)(button => button.AddContent(303, "Close")));
            footer.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Blazor awaits this before it runs OnParametersSetAsync. The first RefreshRoles therefore
    /// runs with no client selected and loads realm roles only, and a given ClientId is loaded
    /// right after by OnParametersSetAsync.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await RefreshRoles();
    }

    /// <summary>
    /// Runs on every parameter update from the parent, so each parent re-render refetches client
    /// roles while the client tab has a selection. Realm roles are not refetched here. A ClientId
    /// is chosen, on the client tab, when it is first given or changes; a tab or client the user
    /// picks afterwards then stands.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Acts only when ClientId is non-empty and differs from the last one taken. Clearing the
        // parameter to null therefore keeps the current selection and tab.
        if (!string.IsNullOrEmpty(ClientId) && ClientId != _givenClientId)
        {
            _givenClientId = ClientId;
            _selectedClientId = ClientId;
            _activeTab = "client";
        }
        // With a client selected on the client tab, every parameter set reloads that client's
        // roles through LoadClientRoles.
        if (!string.IsNullOrEmpty(_selectedClientId) && _activeTab == "client")
        {
            await LoadClientRoles();
        }
    }

    /// <summary>
    /// Loads realm roles, then that client's roles when one is selected, one after the other. Both
    /// load paths set _loading and clear _error around the awaits, and the finally block clears
    /// _loading on success and failure alike.
    /// </summary>
    private async Task RefreshRoles()
    {
        if (KeycloakClient == null) return;
        
        _loading = true;
        _error = null;
        // Forces a render now, so the progress ring and disabled Refresh button appear before the
        // first await returns.
        StateHasChanged();
        
        try
        {
            _realmRoles = await KeycloakClient.GetRealmRolesAsync(Realm);

            // Without a selected client, _clientRoles keeps whatever it held before rather than
            // being cleared.
            if (!string.IsNullOrEmpty(_selectedClientId))
            {
                _clientRoles = await KeycloakClient.GetClientRolesAsync(Realm, _selectedClientId);
            }
        }
        catch (Exception ex)
        {
            // Any failure empties both lists, even if the realm call succeeded and only the client
            // call failed, so the empty-state card shows the failure instead of "No roles found".
            _realmRoles = new List<RoleRepresentation>();
            _clientRoles = new List<RoleRepresentation>();
            // The exception's message is embedded in text that the empty-state card shows as its
            // heading.
            _error = $"Failed to load roles: {ex.Message}";
        }
        finally
        {
            _loading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Reloads only the selected client's roles and leaves _realmRoles untouched. On failure only
    /// the client list is emptied, so the error shows on the client tab alone.
    /// </summary>
    private async Task LoadClientRoles()
    {
        // Needs both a client and a selected id. With an empty id it returns without touching
        // _loading, _error or _clientRoles.
        if (KeycloakClient == null || string.IsNullOrEmpty(_selectedClientId)) return;
        
        _loading = true;
        _error = null;
        StateHasChanged();
        
        try
        {
            _clientRoles = await KeycloakClient.GetClientRolesAsync(Realm, _selectedClientId);
        }
        catch (Exception ex)
        {
            _clientRoles = new List<RoleRepresentation>();
            _error = $"Failed to load roles: {ex.Message}";
        }
        finally
        {
            _loading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Opens a blank role whose ClientRole flag follows the active tab. Everything else is filled
    /// in through the editor before SaveRole reads it back.
    /// </summary>
    private void AddRole()
    {
        _isNewRole = true;
        _editingRole = new RoleRepresentation
        {
            ClientRole = _activeTab == "client"
        };
        _editorDialogOpen = true;
    }

    /// <summary>
    /// Copies the row so the editor works on its own object. The Attributes dictionary is a new
    /// one, but the lists inside it are the same list objects as in the listed role.
    /// </summary>
    private void EditRole(RoleRepresentation role)
    {
        _isNewRole = false;
        _editingRole = new RoleRepresentation
        {
            Id = role.Id,
            Name = role.Name,
            Description = role.Description,
            Composite = role.Composite,
            ClientRole = role.ClientRole,
            ContainerId = role.ContainerId,
            Attributes = role.Attributes != null ? new Dictionary<string, List<string>>(role.Attributes) : null
        };
        _editorDialogOpen = true;
    }

    /// <summary>
    /// Closes the editor and drops the edited copy. Nothing is sent to the server.
    /// </summary>
    private void CancelEdit()
    {
        _editorDialogOpen = false;
        _editingRole = null;
    }

    /// <summary>
    /// Takes the values from the editor's GetRole, not from _editingRole. The create or update
    /// endpoint is chosen by _isNewRole and _activeTab, and the lists reload only after a call
    /// succeeds.
    /// </summary>
    private async Task SaveRole()
    {
        if (_editingRole == null || _roleEditor == null || KeycloakClient == null) return;

        var role = _roleEditor.GetRole();
        // A null result from the editor leaves the dialog open and sends nothing.
        if (role == null) return;

        try
        {
            if (_isNewRole)
            {
                // On the realm tab the role is created in the realm. On the client tab it is
                // created under the selected client.
                if (_activeTab == "realm")
                {
                    await KeycloakClient.CreateRealmRoleAsync(Realm, role);
                }
                else if (!string.IsNullOrEmpty(_selectedClientId))
                {
                    await KeycloakClient.CreateClientRoleAsync(Realm, _selectedClientId, role);
                }
                else
                {
                    // With no client selected on the client tab, nothing is created, OnRoleAdded
                    // is not invoked, and the dialog stays open.
                    return;
                }
                await OnRoleAdded.InvokeAsync(role);
            }
            else
            {
                // Uses the name the role had when editing began, so a rename sends the old name as
                // the key and the new name inside role.
                var roleName = _editingRole.Name ?? "";
                if (_activeTab == "realm")
                {
                    await KeycloakClient.UpdateRealmRoleAsync(Realm, roleName, role);
                }
                else if (!string.IsNullOrEmpty(_selectedClientId))
                {
                    await KeycloakClient.UpdateClientRoleAsync(Realm, _selectedClientId, roleName, role);
                }
                await OnRoleEdited.InvokeAsync(role);
            }

            // Reached only after the server call and the callback finish without an exception. The
            // dialog then closes, the copy is dropped, and both lists reload.
            _editorDialogOpen = false;
            _editingRole = null;
            await RefreshRoles();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Only records the role and shows the confirmation. DeleteRole does the removal when its
    /// button is pressed.
    /// </summary>
    private void ConfirmDelete(RoleRepresentation role)
    {
        _deletingRole = role;
        _deleteDialogOpen = true;
    }

    /// <summary>
    /// Deletes by role name on the endpoint for the active tab, invokes OnRoleDeleted, then closes
    /// the dialog and reloads. A missing name is sent as an empty string.
    /// </summary>
    private async Task DeleteRole()
    {
        if (_deletingRole == null || KeycloakClient == null) return;

        try
        {
            var roleName = _deletingRole.Name ?? "";
            if (_activeTab == "realm")
            {
                await KeycloakClient.DeleteRealmRoleAsync(Realm, roleName);
            }
            else if (!string.IsNullOrEmpty(_selectedClientId))
            {
                await KeycloakClient.DeleteClientRoleAsync(Realm, _selectedClientId, roleName);
            }
            // The parent receives the listed role object, before _deletingRole is cleared.
            await OnRoleDeleted.InvokeAsync(_deletingRole);
            _deleteDialogOpen = false;
            _deletingRole = null;
            await RefreshRoles();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Records the role and shows the users dialog. SxAdminRoleUsers receives the role, the realm
    /// and, on the client tab, the client id.
    /// </summary>
    private void ViewRoleUsers(RoleRepresentation role)
    {
        _viewingRole = role;
        _usersDialogOpen = true;
    }

    /// <summary>
    /// Reloads both role lists after a user loses the role, through the same path as the Refresh
    /// button.
    /// </summary>
    private async Task OnRoleUserRemoved()
    {
        await RefreshRoles();
    }
}

/*
 * Renders an admin screen for browsing and managing users, built entirely through a hand-written
 * render tree. It has a toolbar with search, refresh and add, a grid of the current page with
 * per-row actions, a paging bar, and four dialogs for editing, deleting, resetting a password and
 * managing roles. Rows come from LoadUsersHandler, queried with _searchText and _currentPage, or
 * from built-in sample data when no handler is set. Most row buttons record the chosen user and
 * open a dialog; that dialog's confirm button reads the result from a child editor captured by
 * reference, passes it to the host through an EventCallback, closes the dialog and, for create,
 * edit, delete and roles, reloads the page. The status button instead flips the user directly, and
 * every dialog is built on each render with visibility driven by its own flag.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components.Admin;

/// <summary>
/// Admin component for managing users.
/// </summary>
public class SxAdminUserList : ComponentBase
{
    // Editor references
    private SxAdminUserEditor? _userEditor;
    /// <summary>
    /// Each editor field, like _userEditor above, is set by a reference capture when its dialog
    /// body renders. Until then it is null, and the matching confirm handler returns without doing
    /// anything.
    /// </summary>
    private SxAdminResetPassword? _resetPasswordEditor;
    private SxAdminUserRoles? _userRolesEditor;

    // Event callbacks
    /// <summary>
    /// Event callback when user is created.
    /// </summary>
    [Parameter]
    public EventCallback<AdminUser> OnUserCreated { get; set; }

    /// <summary>
    /// Event callback when user is updated.
    /// </summary>
    [Parameter]
    public EventCallback<AdminUser> OnUserEdited { get; set; }

    /// <summary>
    /// Event callback when user is deleted.
    /// </summary>
    [Parameter]
    public EventCallback<AdminUser> OnUserDeleted { get; set; }

    /// <summary>
    /// Event callback when user status changes.
    /// </summary>
    [Parameter]
    public EventCallback<AdminUser> OnUserStatusChanged { get; set; }

    /// <summary>
    /// Event callback when user password is reset.
    /// </summary>
    [Parameter]
    public EventCallback<(AdminUser User, PasswordResetRequest Request)> OnPasswordReset { get; set; }

    /// <summary>
    /// Event callback when user roles are changed.
    /// </summary>
    [Parameter]
    public EventCallback<(AdminUser User, UserRolesUpdate UpdateRequest)> OnRolesChanged { get; set; }

    /// <summary>
    /// Callback to load users with pagination and search.
    /// </summary>
    [Parameter]
    public Func<UserSearchRequest, Task<(List<AdminUser> Users, int TotalCount)>>? LoadUsersHandler { get; set; }

    /// <summary>
    /// Callback to load available roles.
    /// </summary>
    [Parameter]
    public Func<Task<(List<AdminRole> RealmRoles, Dictionary<string, List<AdminRole>> ClientRoles)>>? LoadRolesHandler { get; set; }

    // Additional configuration parameters
    /// <summary>
    /// Search placeholder text.
    /// </summary>
    [Parameter]
    public string SearchPlaceholder { get; set; } = "Search by username or email...";

    /// <summary>
    /// Empty state message.
    /// </summary>
    [Parameter]
    public string EmptyMessage { get; set; } = "No users found.";

    /// <summary>
    /// Page size for pagination.
    /// </summary>
    [Parameter]
    public int PageSize { get; set; } = 20;

    /// <summary>
    /// Additional CSS class.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Inline styles.
    /// </summary>
    [Parameter]
    public string? Style { get; set; }

    // State
    private List<AdminUser> _users = new();
    /// <summary>
    /// _totalUsers is the count the load handler reports for the whole result set, not
    /// _users.Count, which holds only the current page; _totalPages is derived from it in
    /// LoadUsers.
    /// </summary>
    private int _totalUsers;
    private int _totalPages;
    /// <summary>
    /// Zero-based page index: LoadUsers requests First = _currentPage * PageSize, so with PageSize
    /// 20, index 2 asks for rows starting at offset 40.
    /// </summary>
    private int _currentPage;
    /// <summary>
    /// Starts true so the very first render, before OnInitializedAsync finishes its load, shows the
    /// spinner instead of an empty grid.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Kept in step with the search box on every edit through ValueChanged, but read only when a
    /// load runs, so typing alone does not query.
    /// </summary>
    private string _searchText = "";
    private bool _editDialogOpen;
    /// <summary>
    /// Holds a copy made by CloneUser, or a blank user for Add, never the grid row itself, so
    /// dialog edits do not show in the list until saved and reloaded.
    /// </summary>
    private AdminUser? _editingUser;
    /// <summary>
    /// Sets the dialog texts and decides whether SaveUser raises OnUserCreated or OnUserEdited.
    /// </summary>
    private bool _isNewUser;
    /// <summary>
    /// Set from the editor when validation fails and shown in a dismissible bar at the top of the
    /// edit dialog; cleared on cancel, on dismissal or after a completed save.
    /// </summary>
    private string? _validationError;
    /// <summary>
    /// True while SaveUser awaits the host and the reload; it disables both footer buttons, so a
    /// second save or a cancel cannot start mid-save.
    /// </summary>
    private bool _savingUser;
    private bool _deleteDialogOpen;
    /// <summary>
    /// The row object chosen for deletion; Cancel only hides the dialog, so this stays set until
    /// the next ConfirmDelete or a completed delete.
    /// </summary>
    private AdminUser? _deletingUser;
    private bool _resetPasswordDialogOpen;
    /// <summary>
    /// User whose password is being reset; passed to SxAdminResetPassword and, together with the
    /// editor's request, to OnPasswordReset.
    /// </summary>
    private AdminUser? _resetPasswordUser;
    private bool _rolesDialogOpen;
    /// <summary>
    /// User whose roles dialog is open; its username also appears in the dialog title.
    /// </summary>
    private AdminUser? _rolesUser;
    /// <summary>
    /// Role lists offered by the roles dialog; ManageRoles replaces both each time the dialog is
    /// opened.
    /// </summary>
    private List<AdminRole> _availableRealmRoles = new();
    private Dictionary<string, List<AdminRole>> _availableClientRoles = new();

    /// <summary>
    /// Blazor diffs render trees by these sequence numbers, so each call site keeps its own fixed
    /// literal. The four dialogs are emitted on every render after the main stack, and only their
    /// Visible flags decide whether they show.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // When Class is null, the concatenation yields the base class with a trailing space, so no
        // null check is needed.
        builder.AddAttribute(1, "class", "sx-admin-user-list " + Class);
        builder.AddAttribute(2, "style", Style);
        builder.AddAttribute(3, "brinorex-blazor");

        builder.OpenComponent<SxStack>(4);
        builder.AddComponentParameter(5, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(6, "Gap", ControlSize.Medium);
        // The method group is cast to RenderFragment, so the stack calls BuildMainContent with its
        // own builder when it renders its children.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)BuildMainContent);
        builder.CloseComponent();

        BuildEditDialog(builder);
        BuildDeleteDialog(builder);
        BuildResetPasswordDialog(builder);
        BuildRolesDialog(builder);

        builder.CloseElement();
    }

    /// <summary>
    /// Lays out the toolbar, then either a loading indicator or the grid followed by the paging
    /// bar. The toolbar is built before the loading check, so it stays on screen during every load.
    /// </summary>
    private void BuildMainContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(8);
        builder.AddComponentParameter(9, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(10, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(11, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)BuildToolbar);
        builder.CloseComponent();

        // While a load is running, the early return skips the grid and paging bar, so the previous
        // page's rows and counts are not shown next to the spinner.
        if (_loading)
        {
            builder.OpenComponent<SxStack>(38);
            builder.AddComponentParameter(39, "Orientation", StackOrientation.Horizontal);
            builder.AddComponentParameter(40, "Gap", ControlSize.Small);
            builder.AddComponentParameter(41, "VerticalAlignment", VerticalAlignment.Center);
            builder.AddAttribute(42, "ChildContent", (RenderFragment)(loading =>
            {
                loading.OpenComponent<SxProgressRing>(43);
                loading.AddComponentParameter(44, "Size", ControlSize.Small);
                loading.CloseComponent();
                loading.OpenComponent<SxTypography>(46);
                loading.AddAttribute(47, "ChildContent", (RenderFragment)(text => text.AddContent(48, "Loading users...")));
                loading.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<SxDataGrid<AdminUser>>(49);
        // The grid receives only the page of users returned by the last load, wrapped as a
        // queryable over that in-memory list.
        builder.AddComponentParameter(50, "Items", _users.AsQueryable());
        builder.AddComponentParameter(51, "ShowHover", true);
        builder.AddComponentParameter(52, "RowSize", DataGridRowSize.Medium);
        builder.AddAttribute(53, "EmptyContent", (RenderFragment)BuildEmptyContent);
        // BuildColumns declares the columns inside the grid's child content; EmptyContent is what
        // the grid is given for a page with no rows.
        builder.AddAttribute(68, "ChildContent", (RenderFragment)BuildColumns);
        builder.CloseComponent();

        builder.OpenComponent<SxStack>(195);
        builder.AddComponentParameter(196, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(197, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(198, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(199, "HorizontalAlignment", HorizontalAlignment.SpaceBetween);
        builder.AddAttribute(200, "ChildContent", (RenderFragment)BuildPagingBar);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the search box and the Refresh and Add User buttons shown above the grid.
    /// </summary>
    private void BuildToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxSearch>(13);
        builder.AddComponentParameter(14, "Placeholder", SearchPlaceholder);
        builder.AddComponentParameter(15, "Style", "flex: 1; max-width: 400px;");
        // HandleSearch takes no argument, so the submitted string is ignored; the search uses
        // _searchText, which the ValueChanged binding below keeps current.
        builder.AddComponentParameter(16, "OnSearch", EventCallback.Factory.Create<string>(this, HandleSearch));
        builder.AddComponentParameter(17, "Value", _searchText);
        builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _searchText = value));
        builder.CloseComponent();

        builder.OpenComponent<SxButton>(20);
        builder.AddComponentParameter(21, "Appearance", ButtonAppearance.Outline);
        builder.AddComponentParameter(22, "Size", ControlSize.Small);
        builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshUsers));
        // Disabled during a load, so a second refresh cannot start while one is running.
        builder.AddComponentParameter(24, "Disabled", _loading);
        builder.AddAttribute(25, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<SxIcon>(26);
            content.AddComponentParameter(27, "Name", "arrows-rotate");
            content.CloseComponent();
            content.AddMarkupContent(28, " Refresh");
        }));
        builder.CloseComponent();

        builder.OpenComponent<SxButton>(30);
        builder.AddComponentParameter(31, "Appearance", ButtonAppearance.Accent);
        builder.AddComponentParameter(32, "Size", ControlSize.Small);
        // Opens the edit dialog in create mode through AddUser; unlike Refresh, it stays enabled
        // during loads.
        builder.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddUser));
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<SxIcon>(35);
            content.AddComponentParameter(36, "Name", "plus");
            content.CloseComponent();
            content.AddMarkupContent(37, " Add User");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Placeholder for an empty page: an icon above EmptyMessage, padded and centered.
    /// </summary>
    private void BuildEmptyContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(54);
        builder.AddComponentParameter(55, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(56, "Gap", ControlSize.Small);
        builder.AddComponentParameter(57, "HorizontalAlignment", HorizontalAlignment.Center);
        builder.AddComponentParameter(58, "Style", "padding: 2rem;");
        builder.AddAttribute(59, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<SxIcon>(60);
            content.AddComponentParameter(61, "Name", "users");
            content.AddComponentParameter(62, "Style", "font-size: 2rem; color: var(--sx-color-neutral-foreground-3);");
            content.CloseComponent();
            content.OpenComponent<SxTypography>(64);
            content.AddComponentParameter(65, "Variant", TypographyVariant.Body);
            content.AddAttribute(66, "ChildContent", (RenderFragment)(text => text.AddContent(67, EmptyMessage)));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Declares six template columns. Each cell fragment receives the row's AdminUser as context
    /// and renders from it on every grid render.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder builder)
    {
        // Avatar column
        builder.OpenComponent<SxTemplateColumn<AdminUser>>(69);
        builder.AddComponentParameter(70, "Title", "");
        builder.AddComponentParameter(71, "Width", "60px");
        builder.AddAttribute(72, "ChildContent", (RenderFragment<AdminUser>)(context => cell =>
        {
            cell.OpenComponent<SxAvatar>(73);
            // GetUserAvatar yields null when the user has no avatar attribute, and the display
            // name passed next is an empty string when neither first nor last name is set.
            cell.AddComponentParameter(74, "Src", GetUserAvatar(context));
            cell.AddComponentParameter(75, "Name", GetUserDisplayName(context));
            cell.AddComponentParameter(76, "Size", ControlSize.Medium);
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        // Username column
        builder.OpenComponent<SxTemplateColumn<AdminUser>>(78);
        builder.AddComponentParameter(79, "Title", "Username");
        builder.AddComponentParameter(80, "Sortable", (bool?)true);
        builder.AddAttribute(81, "ChildContent", (RenderFragment<AdminUser>)(context => cell =>
        {
            cell.OpenComponent<SxStack>(82);
            cell.AddComponentParameter(83, "Orientation", StackOrientation.Vertical);
            cell.AddComponentParameter(84, "Gap", ControlSize.None);
            cell.AddAttribute(85, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<SxTypography>(86);
                content.AddComponentParameter(87, "Variant", TypographyVariant.Body);
                content.AddAttribute(88, "ChildContent", (RenderFragment)(text => text.AddContent(89, context.Username)));
                content.CloseComponent();

                // The caption under the username appears only when at least one name part is
                // present.
                if (!string.IsNullOrEmpty(context.FirstName) || !string.IsNullOrEmpty(context.LastName))
                {
                    content.OpenComponent<SxTypography>(90);
                    content.AddComponentParameter(91, "Variant", TypographyVariant.Caption);
                    content.AddComponentParameter(92, "Style", "color: var(--sx-color-neutral-foreground-3);");
                    content.AddAttribute(93, "ChildContent", (RenderFragment)(text => text.AddContent(94, GetUserDisplayName(context))));
                    content.CloseComponent();
                }
            }));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        // Email column
        builder.OpenComponent<SxTemplateColumn<AdminUser>>(96);
        builder.AddComponentParameter(97, "Title", "Email");
        builder.AddComponentParameter(98, "Sortable", (bool?)true);
        builder.AddAttribute(99, "ChildContent", (RenderFragment<AdminUser>)(context => cell =>
        {
            cell.OpenComponent<SxStack>(100);
            cell.AddComponentParameter(101, "Orientation", StackOrientation.Horizontal);
            cell.AddComponentParameter(102, "Gap", ControlSize.Small);
            cell.AddComponentParameter(103, "VerticalAlignment", VerticalAlignment.Center);
            cell.AddAttribute(104, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<SxTypography>(105);
                content.AddComponentParameter(106, "Variant", TypographyVariant.Body);
                // A missing email shows as a dash.
                content.AddAttribute(107, "ChildContent", (RenderFragment)(text => text.AddContent(108, context.Email ?? "-")));
                content.CloseComponent();

                // The green check is added only for verified addresses, next to the email text.
                if (context.EmailVerified)
                {
                    content.OpenComponent<SxIcon>(109);
                    content.AddComponentParameter(110, "Name", "circle-check");
                    content.AddComponentParameter(111, "Style", "color: var(--sx-colorPaletteGreenForeground1);");
                    content.AddComponentParameter(112, "Title", "Email Verified");
                    content.CloseComponent();
                }
            }));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        // Status column
        builder.OpenComponent<SxTemplateColumn<AdminUser>>(114);
        builder.AddComponentParameter(115, "Title", "Status");
        builder.AddComponentParameter(116, "Width", "120px");
        builder.AddAttribute(117, "ChildContent", (RenderFragment<AdminUser>)(context => cell =>
        {
            // Enabled users get a success badge and return early; every other user falls through
            // to the danger badge.
            if (context.Enabled)
            {
                cell.OpenComponent<SxBadge>(118);
                cell.AddComponentParameter(119, "Appearance", BadgeAppearance.Success);
                cell.AddAttribute(120, "ChildContent", (RenderFragment)(text => text.AddContent(121, "Active")));
                cell.CloseComponent();
                return;
            }

            cell.OpenComponent<SxBadge>(122);
            cell.AddComponentParameter(123, "Appearance", BadgeAppearance.Danger);
            cell.AddAttribute(124, "ChildContent", (RenderFragment)(text => text.AddContent(125, "Disabled")));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        // Created column
        builder.OpenComponent<SxTemplateColumn<AdminUser>>(127);
        builder.AddComponentParameter(128, "Title", "Created");
        builder.AddComponentParameter(129, "Width", "150px");
        builder.AddComponentParameter(130, "Sortable", (bool?)true);
        builder.AddAttribute(131, "ChildContent", (RenderFragment<AdminUser>)(context => cell =>
        {
            cell.OpenComponent<SxTypography>(132);
            cell.AddComponentParameter(133, "Variant", TypographyVariant.Caption);
            // The "g" format is the current culture's short date plus short time; users without a
            // timestamp show a dash.
            cell.AddAttribute(134, "ChildContent", (RenderFragment)(text => text.AddContent(135, context.CreatedTimestamp?.ToString("g") ?? "-")));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        // Actions column
        builder.OpenComponent<SxTemplateColumn<AdminUser>>(137);
        builder.AddComponentParameter(138, "Title", "");
        builder.AddComponentParameter(139, "Width", "180px");
        builder.AddAttribute(140, "ChildContent", (RenderFragment<AdminUser>)(context => cell =>
        {
            cell.OpenComponent<SxStack>(141);
            cell.AddComponentParameter(142, "Orientation", StackOrientation.Horizontal);
            cell.AddComponentParameter(143, "Gap", ControlSize.Small);
            // Action buttons are delegated to BuildUserActions with this row's user, so each
            // handler acts on that same object.
            cell.AddAttribute(144, "ChildContent", (RenderFragment)(actions => BuildUserActions(actions, context)));
            cell.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits Edit, Manage Roles, Reset Password, an enable or disable toggle, and Delete for one
    /// row. Each lambda captures the row's user object itself, so handlers receive the instance
    /// displayed in the grid, not a copy.
    /// </summary>
    private void BuildUserActions(RenderTreeBuilder builder, AdminUser user)
    {
        builder.OpenComponent<SxButton>(145);
        builder.AddComponentParameter(146, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(147, "Size", ControlSize.Small);
        // EditUser copies the user before editing, so the row stays untouched until the save
        // completes and the list reloads.
        builder.AddComponentParameter(148, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditUser(user)));
        builder.AddComponentParameter(149, "Title", "Edit");
        builder.AddAttribute(150, "ChildContent", (RenderFragment)(icon =>
        {
            icon.OpenComponent<SxIcon>(151);
            icon.AddComponentParameter(152, "Name", "pen");
            icon.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<SxButton>(154);
        builder.AddComponentParameter(155, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(156, "Size", ControlSize.Small);
        // ManageRoles is async: it loads the available roles before it opens the dialog.
        builder.AddComponentParameter(157, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ManageRoles(user)));
        builder.AddComponentParameter(158, "Title", "Manage Roles");
        builder.AddAttribute(159, "ChildContent", (RenderFragment)(icon =>
        {
            icon.OpenComponent<SxIcon>(160);
            icon.AddComponentParameter(161, "Name", "user-gear");
            icon.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<SxButton>(163);
        builder.AddComponentParameter(164, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(165, "Size", ControlSize.Small);
        builder.AddComponentParameter(166, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResetPassword(user)));
        builder.AddComponentParameter(167, "Title", "Reset Password");
        builder.AddAttribute(168, "ChildContent", (RenderFragment)(icon =>
        {
            icon.OpenComponent<SxIcon>(169);
            icon.AddComponentParameter(170, "Name", "key");
            icon.CloseComponent();
        }));
        builder.CloseComponent();

        // Only one of the two toggle buttons is emitted. They carry separate sequence numbers, so
        // switching between them replaces the button rather than updating it in place.
        if (user.Enabled)
        {
            builder.OpenComponent<SxButton>(171);
            builder.AddComponentParameter(172, "Appearance", ButtonAppearance.Stealth);
            builder.AddComponentParameter(173, "Size", ControlSize.Small);
            builder.AddComponentParameter(174, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleUserStatus(user)));
            builder.AddComponentParameter(175, "Title", "Disable User");
            builder.AddAttribute(176, "ChildContent", (RenderFragment)(icon =>
            {
                icon.OpenComponent<SxIcon>(177);
                icon.AddComponentParameter(178, "Name", "ban");
                icon.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<SxButton>(179);
            builder.AddComponentParameter(180, "Appearance", ButtonAppearance.Stealth);
            builder.AddComponentParameter(181, "Size", ControlSize.Small);
            builder.AddComponentParameter(182, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleUserStatus(user)));
            builder.AddComponentParameter(183, "Title", "Enable User");
            builder.AddAttribute(184, "ChildContent", (RenderFragment)(icon =>
            {
                icon.OpenComponent<SxIcon>(185);
                icon.AddComponentParameter(186, "Name", "circle-check");
                icon.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<SxButton>(187);
        builder.AddComponentParameter(188, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(189, "Size", ControlSize.Small);
        // Delete only opens the confirmation dialog; nothing is sent to the host until it is
        // confirmed.
        builder.AddComponentParameter(190, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDelete(user)));
        builder.AddComponentParameter(191, "Title", "Delete");
        builder.AddAttribute(192, "ChildContent", (RenderFragment)(icon =>
        {
            icon.OpenComponent<SxIcon>(193);
            icon.AddComponentParameter(194, "Name", "trash");
            icon.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows how many rows are on screen out of the total, and shows the page selector only when
    /// there is more than one page.
    /// </summary>
    private void BuildPagingBar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxTypography>(201);
        builder.AddComponentParameter(202, "Variant", TypographyVariant.Caption);
        builder.AddAttribute(203, "ChildContent", (RenderFragment)(text =>
        {
            text.AddMarkupContent(204, "Showing ");
            // Counts the rows on this page, not the total: with 45 users and PageSize 20, page
            // index 2 reads "Showing 5 of 45 users".
            text.AddContent(205, _users.Count);
            text.AddContent(206, " of ");
            text.AddContent(207, _totalUsers);
            text.AddMarkupContent(208, " users");
        }));
        builder.CloseComponent();

        // A _totalPages of 0 or 1, which includes an empty result, hides the pagination control
        // entirely.
        if (_totalPages > 1)
        {
            builder.OpenComponent<SxPagination>(209);
            builder.AddComponentParameter(210, "TotalItems", _totalUsers);
            builder.AddComponentParameter(211, "ItemsPerPage", PageSize);
            builder.AddComponentParameter(212, "SelectedPageIndex", _currentPage);
            // The selected index is used as the zero-based _currentPage that LoadUsers multiplies
            // by PageSize.
            builder.AddComponentParameter(213, "SelectedPageIndexChanged", EventCallback.Factory.Create<int>(this, OnPageChanged));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Builds the add and edit dialog. Its title, the save label and the editor mode all follow
    /// _isNewUser, and its body hosts SxAdminUserEditor, whose reference SaveUser uses.
    /// </summary>
    private void BuildEditDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxDialog>(215);
        builder.AddComponentParameter(216, "Title", _isNewUser ? "Add User" : "Edit User");
        builder.AddComponentParameter(217, "Width", "600px");
        builder.AddComponentParameter(218, "Visible", _editDialogOpen);
        // A close from the dialog itself only clears the open flag; CancelEdit also drops the
        // edited copy and any validation error.
        builder.AddComponentParameter(219, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _editDialogOpen = value));
        builder.AddAttribute(220, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenComponent<SxStack>(221);
            body.AddComponentParameter(222, "Orientation", StackOrientation.Vertical);
            body.AddComponentParameter(223, "Gap", ControlSize.Medium);
            body.AddAttribute(224, "ChildContent", (RenderFragment)(content =>
            {
                if (!string.IsNullOrEmpty(_validationError))
                {
                    content.OpenComponent<SxMessageBar>(225);
                    content.AddComponentParameter(226, "Intent", MessageIntent.Error);
                    content.AddComponentParameter(227, "Dismissible", true);
                    // Dismissing the bar clears the error, which removes the bar on the next
                    // render.
                    content.AddComponentParameter(228, "OnDismiss", EventCallback.Factory.Create(this, () => _validationError = null));
                    content.AddAttribute(229, "ChildContent", (RenderFragment)(text => text.AddContent(230, _validationError)));
                    content.CloseComponent();
                }

                content.OpenComponent<SxAdminUserEditor>(231);
                content.AddComponentParameter(232, "User", _editingUser);
                content.AddComponentParameter(233, "IsNewUser", _isNewUser);
                // The editor's own action buttons are turned off because this dialog's footer
                // provides Cancel and Save.
                content.AddComponentParameter(234, "ShowActions", false);
                // SaveUser needs this reference to validate the form and read the edited user; it
                // stays null until the editor has rendered.
                content.AddComponentReferenceCapture(235, value => _userEditor = (SxAdminUserEditor)value);
                content.CloseComponent();
            }));
            body.CloseComponent();
        }));
        builder.AddAttribute(236, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SxButton>(237);
            footer.AddComponentParameter(238, "Appearance", ButtonAppearance.Outline);
            footer.AddComponentParameter(239, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
            // Both footer buttons are disabled while _savingUser is set.
            footer.AddComponentParameter(240, "Disabled", _savingUser);
            footer.AddAttribute(241, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(242, "Cancel")));
            footer.CloseComponent();

            footer.OpenComponent<SxButton>(244);
            footer.AddComponentParameter(245, "Appearance", ButtonAppearance.Accent);
            footer.AddComponentParameter(246, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveUser));
            footer.AddComponentParameter(247, "Disabled", _savingUser);
            footer.AddComponentParameter(248, "Loading", _savingUser);
            footer.AddAttribute(249, "ChildContent", (RenderFragment)(content =>
            {
                // The save icon is left out while saving, when the button is also passed its
                // loading state.
                if (!_savingUser)
                {
                    content.OpenComponent<SxIcon>(250);
                    content.AddComponentParameter(251, "Name", "floppy-disk");
                    content.CloseComponent();
                }
                content.AddContent(252, _isNewUser ? "Create User" : "Save Changes");
            }));
            footer.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the delete confirmation, which shows the selected username; its Delete button calls
    /// DeleteUser.
    /// </summary>
    private void BuildDeleteDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxDialog>(254);
        builder.AddComponentParameter(255, "Title", "Delete User");
        builder.AddComponentParameter(256, "Visible", _deleteDialogOpen);
        builder.AddComponentParameter(257, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _deleteDialogOpen = value));
        builder.AddAttribute(258, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenComponent<SxStack>(259);
            body.AddComponentParameter(260, "Orientation", StackOrientation.Vertical);
            body.AddComponentParameter(261, "Gap", ControlSize.Medium);
            body.AddAttribute(262, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<SxMessageBar>(263);
                content.AddComponentParameter(264, "Intent", MessageIntent.Error);
                content.AddAttribute(265, "ChildContent", (RenderFragment)(message =>
                {
                    message.OpenComponent<SxIcon>(266);
                    message.AddComponentParameter(267, "Name", "triangle-exclamation");
                    message.CloseComponent();
                    message.AddMarkupContent(268, " This action cannot be undone.");
                }));
                content.CloseComponent();

                content.OpenComponent<SxTypography>(270);
                content.AddComponentParameter(271, "Variant", TypographyVariant.Body);
                content.AddAttribute(272, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(273, "Are you sure you want to delete the user ");
                    text.OpenElement(274, "strong");
                    text.AddAttribute(275, "brinorex-blazor");
                    // The dialog is built on every render, even with no user selected, so the
                    // username is read null-safely.
                    text.AddContent(276, _deletingUser?.Username);
                    text.CloseElement();
                    text.AddMarkupContent(277, "?");
                }));
                content.CloseComponent();
            }));
            body.CloseComponent();
        }));
        builder.AddAttribute(278, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SxButton>(279);
            footer.AddComponentParameter(280, "Appearance", ButtonAppearance.Outline);
            // Cancel only hides the dialog and leaves _deletingUser set.
            footer.AddComponentParameter(281, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _deleteDialogOpen = false));
            footer.AddAttribute(282, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(283, "Cancel")));
            footer.CloseComponent();

            footer.OpenComponent<SxButton>(285);
            footer.AddComponentParameter(286, "Appearance", ButtonAppearance.Accent);
            footer.AddComponentParameter(287, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteUser));
            footer.AddAttribute(288, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<SxIcon>(289);
                content.AddComponentParameter(290, "Name", "trash");
                content.CloseComponent();
                content.AddMarkupContent(291, " Delete");
            }));
            footer.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the password dialog around SxAdminResetPassword, with the editor's own actions turned
    /// off; its request is read when the dialog is confirmed.
    /// </summary>
    private void BuildResetPasswordDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxDialog>(293);
        builder.AddComponentParameter(294, "Title", "Reset Password");
        builder.AddComponentParameter(295, "Width", "400px");
        builder.AddComponentParameter(296, "Visible", _resetPasswordDialogOpen);
        builder.AddComponentParameter(297, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _resetPasswordDialogOpen = value));
        builder.AddAttribute(298, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenComponent<SxAdminResetPassword>(299);
            body.AddComponentParameter(300, "User", _resetPasswordUser);
            body.AddComponentParameter(301, "ShowActions", false);
            // ConfirmResetPassword returns early until this reference is captured.
            body.AddComponentReferenceCapture(302, value => _resetPasswordEditor = (SxAdminResetPassword)value);
            body.CloseComponent();
        }));
        builder.AddAttribute(303, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SxButton>(304);
            footer.AddComponentParameter(305, "Appearance", ButtonAppearance.Outline);
            // Cancel only hides the dialog; _resetPasswordUser keeps its value.
            footer.AddComponentParameter(306, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _resetPasswordDialogOpen = false));
            footer.AddAttribute(307, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(308, "Cancel")));
            footer.CloseComponent();

            footer.OpenComponent<SxButton>(310);
            footer.AddComponentParameter(311, "Appearance", ButtonAppearance.Accent);
            footer.AddComponentParameter(312, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmResetPassword));
            footer.AddAttribute(313, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<SxIcon>(314);
                content.AddComponentParameter(315, "Name", "key");
                content.CloseComponent();
                content.AddMarkupContent(316, " Reset Password");
            }));
            footer.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the roles dialog around SxAdminUserRoles, fed the selected user and the role lists
    /// that ManageRoles loaded.
    /// </summary>
    private void BuildRolesDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxDialog>(318);
        // With no user selected, the null-conditional gives null, and the concatenation then
        // yields the title with nothing after the dash.
        builder.AddComponentParameter(319, "Title", "Manage Roles - " + _rolesUser?.Username);
        builder.AddComponentParameter(320, "Width", "800px");
        builder.AddComponentParameter(321, "Visible", _rolesDialogOpen);
        builder.AddComponentParameter(322, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _rolesDialogOpen = value));
        builder.AddAttribute(323, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenComponent<SxAdminUserRoles>(324);
            body.AddComponentParameter(325, "User", _rolesUser);
            body.AddComponentParameter(326, "AvailableRealmRoles", _availableRealmRoles);
            body.AddComponentParameter(327, "AvailableClientRoles", _availableClientRoles);
            // SaveUserRoles reads the pending changes through this reference.
            body.AddComponentReferenceCapture(328, value => _userRolesEditor = (SxAdminUserRoles)value);
            body.CloseComponent();
        }));
        builder.AddAttribute(329, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SxButton>(330);
            footer.AddComponentParameter(331, "Appearance", ButtonAppearance.Outline);
            // Close only hides the dialog; role changes made in it are not sent.
            footer.AddComponentParameter(332, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _rolesDialogOpen = false));
            footer.AddAttribute(333, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(334, "Close")));
            footer.CloseComponent();

            footer.OpenComponent<SxButton>(336);
            footer.AddComponentParameter(337, "Appearance", ButtonAppearance.Accent);
            footer.AddComponentParameter(338, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveUserRoles));
            footer.AddAttribute(339, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<SxIcon>(340);
                content.AddComponentParameter(341, "Name", "floppy-disk");
                content.CloseComponent();
                content.AddMarkupContent(342, " Save Roles");
            }));
            footer.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs the first load; until it completes, the initial render shows the spinner because
    /// _loading starts true.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadUsers();
    }

    /// <summary>
    /// Loads the current page. It raises the loading flag and renders, builds a UserSearchRequest
    /// from _searchText and the page offset, stores the rows and total, recomputes the page count,
    /// then clears the flag and renders again. Refresh, search and paging call it, as do completed
    /// create, edit, delete and roles saves.
    /// </summary>
    private async Task LoadUsers()
    {
        _loading = true;
        // Renders the spinner immediately, before the handler is awaited.
        StateHasChanged();

        if (LoadUsersHandler is not null)
        {
            // First is the zero-based row offset, the page index times the page size; Max asks for
            // one page of rows.
            var request = new UserSearchRequest
            {
                Search = _searchText,
                First = _currentPage * PageSize,
                Max = PageSize
            };

            // The handler returns the rows for this page plus the total count for the whole
            // search, and that total drives the paging bar.
            var (users, totalCount) = await LoadUsersHandler(request);
            _users = users;
            _totalUsers = totalCount;
            // Rounds up so a partial last page counts: 45 users at 20 per page gives 2.25, so 3
            // pages, and 0 users gives 0 pages. A positive PageSize is assumed.
            _totalPages = (int)Math.Ceiling((double)_totalUsers / PageSize);
        }
        else
        {
            // Mock data
            _users = GenerateMockUsers();
            // A fixed total set against five sample rows: with the default PageSize of 20, the bar
            // reads "Showing 5 of 50 users" and offers 3 pages, each of which reloads the same
            // five users.
            _totalUsers = 50;
            _totalPages = (int)Math.Ceiling((double)_totalUsers / PageSize);
        }

        // The second render replaces the spinner with the grid and paging bar.
        _loading = false;
        StateHasChanged();
    }

    /// <summary>
    /// Returns to the first page but keeps the current search text.
    /// </summary>
    private async Task RefreshUsers()
    {
        _currentPage = 0;
        await LoadUsers();
    }

    private async Task HandleSearch()
    {
        // The page must reset because the old offset may lie past the new results: from page index
        // 3 (offset 60), a search matching 10 users would return an empty page.
        _currentPage = 0;
        await LoadUsers();
    }

    /// <summary>
    /// Stores the zero-based index from the pagination control and loads that page with the current
    /// search.
    /// </summary>
    private async Task OnPageChanged(int page)
    {
        _currentPage = page;
        await LoadUsers();
    }

    /// <summary>
    /// Opens the edit dialog in create mode with a blank user.
    /// </summary>
    private void AddUser()
    {
        _isNewUser = true;
        _editingUser = new AdminUser();
        _editDialogOpen = true;
    }

    /// <summary>
    /// Opens the dialog in edit mode on a deep copy, so changes can be cancelled without touching
    /// the grid row.
    /// </summary>
    private void EditUser(AdminUser user)
    {
        _isNewUser = false;
        _editingUser = CloneUser(user);
        _editDialogOpen = true;
    }

    /// <summary>
    /// Closes the edit dialog and discards the working copy and any validation message.
    /// </summary>
    private void CancelEdit()
    {
        _editDialogOpen = false;
        _editingUser = null;
        _validationError = null;
    }

    /// <summary>
    /// Runs the save: the editor validates and then supplies the user, which goes to OnUserCreated
    /// or OnUserEdited; on success the dialog closes and the list reloads. _savingUser is set
    /// around the host call and the reload and is reset in finally, so the buttons come back even
    /// if a callback throws.
    /// </summary>
    private async Task SaveUser()
    {
        // Nothing happens when the dialog has no working user or the editor has not rendered yet.
        if (_editingUser == null || _userEditor == null)
            return;

        // Validate using the editor component
        if (!_userEditor.Validate())
        {
            // The error text comes from the editor; the explicit render puts it in the message bar
            // while the dialog stays open.
            _validationError = _userEditor.GetValidationError();
            StateHasChanged();
            return;
        }

        var updatedUser = _userEditor.GetUser();
        // A null result from the editor ends the save silently, with the dialog still open.
        if (updatedUser == null)
            return;

        _savingUser = true;
        // Renders the disabled, loading buttons before the host call is awaited.
        StateHasChanged();

        try
        {
            // The mode set by AddUser or EditUser picks which callback is raised.
            if (_isNewUser)
                await OnUserCreated.InvokeAsync(updatedUser);
            else
                await OnUserEdited.InvokeAsync(updatedUser);

            // Reached only when the callback completes; if it throws, these lines are skipped and
            // the dialog stays open with the entered data.
            _editDialogOpen = false;
            _editingUser = null;
            _validationError = null;
            // The reload runs inside the try, so the buttons stay disabled until the refreshed
            // list is in place.
            await LoadUsers();
        }
        finally
        {
            // Runs on success and on failure alike.
            _savingUser = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Remembers the row to delete and shows the confirmation; the host is not called yet.
    /// </summary>
    private void ConfirmDelete(AdminUser user)
    {
        _deletingUser = user;
        _deleteDialogOpen = true;
    }

    /// <summary>
    /// Hands the confirmed user to OnUserDeleted, then closes the dialog and reloads the current
    /// page.
    /// </summary>
    private async Task DeleteUser()
    {
        // Guards against a click when no user is selected.
        if (_deletingUser == null)
            return;

        await OnUserDeleted.InvokeAsync(_deletingUser);
        _deleteDialogOpen = false;
        _deletingUser = null;
        await LoadUsers();
    }

    /// <summary>
    /// Flips Enabled on the row object itself and then notifies the host, so OnUserStatusChanged
    /// receives the already changed user. There is no reload: the row's badge and toggle follow the
    /// local value, so an enabled user turns into a Disabled badge with an Enable User button.
    /// </summary>
    private async Task ToggleUserStatus(AdminUser user)
    {
        user.Enabled = !user.Enabled;
        await OnUserStatusChanged.InvokeAsync(user);
        StateHasChanged();
    }

    /// <summary>
    /// Selects the user and opens the password dialog.
    /// </summary>
    private void ResetPassword(AdminUser user)
    {
        _resetPasswordUser = user;
        _resetPasswordDialogOpen = true;
    }

    /// <summary>
    /// Reads the request built by the password editor and sends it, with the user, to
    /// OnPasswordReset, then closes the dialog; the list is not reloaded.
    /// </summary>
    private async Task ConfirmResetPassword()
    {
        if (_resetPasswordUser == null || _resetPasswordEditor == null)
            return;

        var resetRequest = _resetPasswordEditor.GetRequest();
        // A null request leaves the dialog open and sends nothing.
        if (resetRequest == null)
            return;

        await OnPasswordReset.InvokeAsync((_resetPasswordUser, resetRequest));
        _resetPasswordDialogOpen = false;
        _resetPasswordUser = null;
    }

    /// <summary>
    /// Selects the user and fills the role lists from LoadRolesHandler or the sample roles, and
    /// only then opens the dialog, so it first appears with the lists already set. The lists are
    /// fetched anew each time the dialog opens.
    /// </summary>
    private async Task ManageRoles(AdminUser user)
    {
        _rolesUser = user;

        // Load available roles
        if (LoadRolesHandler is not null)
        {
            // Realm roles are a flat list; client roles are grouped by client key.
            var (realmRoles, clientRoles) = await LoadRolesHandler();
            _availableRealmRoles = realmRoles;
            _availableClientRoles = clientRoles;
        }
        else
        {
            // Mock data
            _availableRealmRoles = GenerateMockRealmRoles();
            _availableClientRoles = GenerateMockClientRoles();
        }

        _rolesDialogOpen = true;
    }

    private async Task SaveUserRoles()
    {
        // Does nothing if no user is selected or the roles editor has not rendered.
        if (_rolesUser == null || _userRolesEditor == null)
            return;

        // The editor's pending change set; null means nothing is sent and the dialog stays open.
        var updateRequest = _userRolesEditor.GetRolesUpdate();
        if (updateRequest == null)
            return;

        // The roles change goes to the host together with the user it belongs to. The list then
        // reloads, so the rows, and the dialog when reopened, show the stored roles.
        await OnRolesChanged.InvokeAsync((_rolesUser, updateRequest));
        _rolesDialogOpen = false;
        _rolesUser = null;
        await LoadUsers();
    }

    /// <summary>
    /// Joins the non-blank name parts with one space. A first name alone gives just that name, and
    /// no names give an empty string, never null.
    /// </summary>
    private static string GetUserDisplayName(AdminUser user)
    {
        var parts = new[] { user.FirstName, user.LastName }.Where(p => !string.IsNullOrWhiteSpace(p));
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Returns the first value stored under the "avatar" attribute key, or null when Attributes is
    /// null, the key is absent or its list is empty. Comparing with true turns the
    /// null-conditional's null into false.
    /// </summary>
    private static string? GetUserAvatar(AdminUser user)
    {
        if (user.Attributes?.TryGetValue("avatar", out var avatars) == true && avatars.Count > 0)
            return avatars[0];
        return null;
    }

    /// <summary>
    /// Copies the scalar fields and builds new lists and dictionaries, including new inner lists,
    /// so edits to the copy's collections do not reach the grid row. Null collections on the source
    /// become empty ones on the copy.
    /// </summary>
    private static AdminUser CloneUser(AdminUser user)
    {
        return new AdminUser
        {
            Id = user.Id,
            Username = user.Username,
            Email = user.Email,
            FirstName = user.FirstName,
            LastName = user.LastName,
            Enabled = user.Enabled,
            EmailVerified = user.EmailVerified,
            CreatedTimestamp = user.CreatedTimestamp,
            RequiredActions = user.RequiredActions?.ToList() ?? new List<string>(),
            Attributes = user.Attributes?.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToList()) ?? new Dictionary<string, List<string>>(),
            RealmRoles = user.RealmRoles?.ToList() ?? new List<string>(),
            ClientRoles = user.ClientRoles?.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToList()) ?? new Dictionary<string, List<string>>()
        };
    }

    /// <summary>
    /// Sample users shown when no LoadUsersHandler is set; they cover enabled, disabled, unverified
    /// and name-less accounts. Creation times are relative to the current UTC time, so they shift
    /// on each load.
    /// </summary>
    private List<AdminUser> GenerateMockUsers()
    {
        return new List<AdminUser>
        {
            new AdminUser
            {
                Id = "user-1",
                Username = "admin",
                Email = "admin@example.com",
                FirstName = "System",
                LastName = "Administrator",
                Enabled = true,
                EmailVerified = true,
                CreatedTimestamp = DateTime.UtcNow.AddDays(-30),
                RealmRoles = new[] { "admin", "user" }.ToList()
            },
            new AdminUser
            {
                Id = "user-2",
                Username = "john.doe",
                Email = "john.doe@example.com",
                FirstName = "John",
                LastName = "Doe",
                Enabled = true,
                EmailVerified = true,
                CreatedTimestamp = DateTime.UtcNow.AddDays(-15),
                RealmRoles = new[] { "user" }.ToList()
            },
            new AdminUser
            {
                Id = "user-3",
                Username = "jane.smith",
                Email = "jane.smith@example.com",
                FirstName = "Jane",
                LastName = "Smith",
                Enabled = true,
                EmailVerified = false,
                CreatedTimestamp = DateTime.UtcNow.AddDays(-7),
                RequiredActions = new[] { "VERIFY_EMAIL" }.ToList()
            },
            new AdminUser
            {
                Id = "user-4",
                Username = "disabled.user",
                Email = "disabled@example.com",
                FirstName = "Disabled",
                LastName = "User",
                Enabled = false,
                EmailVerified = true,
                CreatedTimestamp = DateTime.UtcNow.AddDays(-60)
            },
            new AdminUser
            {
                Id = "user-5",
                Username = "new.user",
                Email = "new.user@example.com",
                Enabled = true,
                EmailVerified = false,
                CreatedTimestamp = DateTime.UtcNow.AddDays(-1),
                RequiredActions = new[] { "UPDATE_PASSWORD", "VERIFY_EMAIL" }.ToList()
            }
        };
    }

    /// <summary>
    /// Sample realm roles offered by the roles dialog when no LoadRolesHandler is set.
    /// </summary>
    private List<AdminRole> GenerateMockRealmRoles()
    {
        return new List<AdminRole>
        {
            new AdminRole { Id = "role-1", Name = "admin", Description = "Administrator role" },
            new AdminRole { Id = "role-2", Name = "user", Description = "Regular user role" },
            new AdminRole { Id = "role-3", Name = "manager", Description = "Manager role" },
            new AdminRole { Id = "role-4", Name = "viewer", Description = "Read-only viewer role" }
        };
    }

    /// <summary>
    /// Sample client roles keyed by client name, two roles each, used alongside the sample realm
    /// roles.
    /// </summary>
    private Dictionary<string, List<AdminRole>> GenerateMockClientRoles()
    {
        return new Dictionary<string, List<AdminRole>>
        {
            ["my-app"] = new List<AdminRole>
            {
                new AdminRole { Id = "crole-1", Name = "app-admin", Description = "Application admin" },
                new AdminRole { Id = "crole-2", Name = "app-user", Description = "Application user" }
            },
            ["api-service"] = new List<AdminRole>
            {
                new AdminRole { Id = "crole-3", Name = "api-read", Description = "API read access" },
                new AdminRole { Id = "crole-4", Name = "api-write", Description = "API write access" }
            }
        };
    }
}

/*
 * Lets an administrator move a user's realm roles and per-client roles between an available list
 * and an assigned list, and keeps the net difference from the user's original roles for a caller
 * to save. OnParametersSet builds the assigned lists from User and resets the pending add and
 * remove collections. The add and remove handlers then move roles by Id and keep those pending
 * collections as the net change against User's role names. BuildRenderTree draws a realm section,
 * a client section with a client picker, and a pending-changes summary; each transfer is two
 * searchable, selectable lists from RenderRoleList placed around two arrow buttons. A parent reads
 * the result through GetRolesUpdate, which returns null while nothing is pending.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Components.Admin;

/// <summary>
/// A transfer list component for assigning roles to a user.
/// </summary>
public class SxAdminUserRoles : ComponentBase
{
    /// <summary>
    /// Holds the role names to start from; passing a different instance rebuilds the assigned lists
    /// and drops all pending moves.
    /// </summary>
    [Parameter]
    public AdminUser? User { get; set; }

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public string? Style { get; set; }

    /// <summary>
    /// The Ids of these roles drive selection, the available/assigned split and the moves; names
    /// are used only to match against User's role names.
    /// </summary>
    [Parameter]
    public List<AdminRole> AvailableRealmRoles { get; set; } = [];

    /// <summary>
    /// Keyed by client id, each value being the roles that client offers; the keys fill the client
    /// picker, and a client absent here gets no transfer.
    /// </summary>
    [Parameter]
    public Dictionary<string, List<AdminRole>> AvailableClientRoles { get; set; } = [];

    /// <summary>
    /// Key of AvailableClientRoles whose roles the client transfer shows; filled with the first key
    /// when empty on a rebuild, and otherwise changed only by the picker.
    /// </summary>
    private string? _selectedClient;

    private string _realmRolesSearchAvailable = "";
    private string _realmRolesSearchAssigned = "";
    private string _clientRolesSearchAvailable = "";
    private string _clientRolesSearchAssigned = "";

    /// <summary>
    /// Selections hold role Ids, not names, so a selected role hidden by the current search stays
    /// selected and is still moved by the arrow buttons. The client pair is shared by every client,
    /// so Ids picked under one client stay selected after switching clients.
    /// </summary>
    private HashSet<string> _selectedAvailableRealmRoles = [];
    private HashSet<string> _selectedAssignedRealmRoles = [];
    private HashSet<string> _selectedAvailableClientRoles = [];
    private HashSet<string> _selectedAssignedClientRoles = [];

    /// <summary>
    /// Working copy shown on the right side: seeded from User in OnParametersSet and then changed
    /// by every move.
    /// </summary>
    private List<AdminRole> _assignedRealmRoles = [];
    private Dictionary<string, List<AdminRole>> _assignedClientRoles = [];

    /// <summary>
    /// Pending collections hold only the net difference from User: moving a role back to where it
    /// started deletes its earlier entry instead of recording the opposite change. Client
    /// dictionaries can keep a key whose list has become empty.
    /// </summary>
    private List<AdminRole> _addedRealmRoles = [];
    private List<AdminRole> _removedRealmRoles = [];
    private Dictionary<string, List<AdminRole>> _addedClientRoles = [];
    private Dictionary<string, List<AdminRole>> _removedClientRoles = [];

    /// <summary>
    /// Last values seen by OnParametersSet, compared by reference to tell a newly passed User or
    /// realm-role list from a re-render that passes the same objects.
    /// </summary>
    private AdminUser? _previousUser;
    private List<AdminRole>? _previousRealmRoles;

    /// <summary>
    /// Client entries are checked by content, because cancelling a move can leave a client key with
    /// an empty list, which must not count as pending.
    /// </summary>
    private bool HasPendingChanges =>
        _addedRealmRoles.Any() || _removedRealmRoles.Any() ||
        _addedClientRoles.Any(kv => kv.Value.Any()) || _removedClientRoles.Any(kv => kv.Value.Any());

    /// <summary>
    /// Available realm roles minus those already assigned (matched by Id), then narrowed by a
    /// case-insensitive substring of Name; an empty search keeps all. Example: search "adm" keeps
    /// "Admin" and "realm-admin" but drops "viewer".
    /// </summary>
    private IEnumerable<AdminRole> FilteredAvailableRealmRoles =>
        AvailableRealmRoles
            .Where(r => !_assignedRealmRoles.Any(ar => ar.Id == r.Id))
            .Where(r => string.IsNullOrEmpty(_realmRolesSearchAvailable) ||
                       r.Name.Contains(_realmRolesSearchAvailable, StringComparison.OrdinalIgnoreCase));

    private IEnumerable<AdminRole> FilteredAssignedRealmRoles =>
        _assignedRealmRoles
            .Where(r => string.IsNullOrEmpty(_realmRolesSearchAssigned) ||
                       r.Name.Contains(_realmRolesSearchAssigned, StringComparison.OrdinalIgnoreCase));

    private IEnumerable<AdminRole> FilteredAvailableClientRoles
    {
        get
        {
            // No chosen client, or a key missing from AvailableClientRoles, yields an empty
            // sequence instead of a lookup failure.
            if (string.IsNullOrEmpty(_selectedClient) || !AvailableClientRoles.TryGetValue(_selectedClient, out var available))
            {
                return [];
            }

            // A client with no assigned entry yet uses an empty list, so all of its roles show as
            // available.
            var assigned = _assignedClientRoles.TryGetValue(_selectedClient, out var a) ? a : [];
            return available
                .Where(r => !assigned.Any(a => a.Id == r.Id))
                .Where(r => string.IsNullOrEmpty(_clientRolesSearchAvailable) ||
                           r.Name.Contains(_clientRolesSearchAvailable, StringComparison.OrdinalIgnoreCase));
        }
    }

    private IEnumerable<AdminRole> FilteredAssignedClientRoles
    {
        get
        {
            // A chosen client with no assigned entry shows an empty assigned list.
            if (string.IsNullOrEmpty(_selectedClient) || !_assignedClientRoles.TryGetValue(_selectedClient, out var assigned))
            {
                return [];
            }

            return assigned
                .Where(r => string.IsNullOrEmpty(_clientRolesSearchAssigned) ||
                           r.Name.Contains(_clientRolesSearchAssigned, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Rebuilds the assigned lists from User and clears every pending add and remove only when a
    /// different User (or a newly loaded role list) arrives, so a parent re-render that passes the
    /// same ones again keeps unsaved moves. Selection sets and search text are kept across calls.
    /// </summary>
    protected override void OnParametersSet()
    {
        // AvailableClientRoles is not part of this comparison, so replacing only that dictionary
        // leaves the assigned lists and pending changes as they are.
        if (User == _previousUser && AvailableRealmRoles == _previousRealmRoles) return;
        _previousUser = User;
        _previousRealmRoles = AvailableRealmRoles;
        if (User != null)
        {
            // User's roles are names; each is looked up by Name so the assigned entry shares the
            // available role's Id and drops out of the available list. A name with no match
            // becomes a role built from the name alone, with Id and Name both set to it, so it
            // still shows as assigned and can be removed.
            _assignedRealmRoles = User.RealmRoles
                .Select(roleName => AvailableRealmRoles.FirstOrDefault(r => r.Name == roleName)
                    ?? new AdminRole { Id = roleName, Name = roleName })
                .ToList();

            // Rebuilt from empty so clients from a previous user do not carry over.
            _assignedClientRoles = [];
            foreach (var (clientId, roleNames) in User.ClientRoles)
            {
                if (AvailableClientRoles.TryGetValue(clientId, out var availableRoles))
                {
                    _assignedClientRoles[clientId] = roleNames
                        .Select(roleName => availableRoles.FirstOrDefault(r => r.Name == roleName)
                            ?? new AdminRole { Id = roleName, Name = roleName })
                        .ToList();
                }
                else
                {
                    // Clients the user has but AvailableClientRoles lacks get roles built from
                    // names only; they are kept here, but the picker offers only
                    // AvailableClientRoles keys.
                    _assignedClientRoles[clientId] = roleNames
                        .Select(roleName => new AdminRole { Id = roleName, Name = roleName })
                        .ToList();
                }
            }

            // Fills only an empty choice, so a client picked earlier stays picked when a new User
            // arrives; which key comes first follows the dictionary's enumeration order.
            if (string.IsNullOrEmpty(_selectedClient) && AvailableClientRoles.Any())
            {
                _selectedClient = AvailableClientRoles.Keys.First();
            }
        }

        // Reached for every new User or role list, a null User included, so pending moves never
        // survive a change of user.
        _addedRealmRoles = [];
        _removedRealmRoles = [];
        _addedClientRoles = [];
        _removedClientRoles = [];
    }

    private bool IsRealmRoleSelected(AdminRole role, bool assigned)
    {
        return assigned ? _selectedAssignedRealmRoles.Contains(role.Id) : _selectedAvailableRealmRoles.Contains(role.Id);
    }

    /// <summary>
    /// The same toggle serves both a row click and the row's checkbox, flipping the role Id's
    /// membership in the set chosen by the assigned flag.
    /// </summary>
    private void ToggleRealmRoleSelection(AdminRole role, bool assigned)
    {
        var selected = assigned ? _selectedAssignedRealmRoles : _selectedAvailableRealmRoles;
        if (selected.Contains(role.Id))
        {
            selected.Remove(role.Id);
        }
        else
        {
            selected.Add(role.Id);
        }
    }

    private void AddSelectedRealmRoles()
    {
        // Reads from the full AvailableRealmRoles, not the filtered view, so roles selected and
        // then hidden by a search are still added.
        var rolesToAdd = AvailableRealmRoles.Where(r => _selectedAvailableRealmRoles.Contains(r.Id)).ToList();
        foreach (var role in rolesToAdd)
        {
            // Skips roles already assigned, so a selection left from an earlier render cannot add
            // duplicates.
            if (!_assignedRealmRoles.Any(r => r.Id == role.Id))
            {
                _assignedRealmRoles.Add(role);
                // Example: User holds "admin"; removing it puts it in _removedRealmRoles, and
                // adding it back takes this branch and deletes that entry, leaving nothing
                // pending. Otherwise an add is recorded only for a name the user did not
                // originally hold, and nothing is recorded when User is null.
                if (_removedRealmRoles.Any(r => r.Id == role.Id))
                {
                    _removedRealmRoles.RemoveAll(r => r.Id == role.Id);
                }
                else if (User != null && !User.RealmRoles.Contains(role.Name))
                {
                    _addedRealmRoles.Add(role);
                }
            }
        }
        // Empties the whole available selection, including Ids that were skipped as already
        // assigned.
        _selectedAvailableRealmRoles.Clear();
    }

    private void RemoveSelectedRealmRoles()
    {
        // ToList takes a snapshot first, because the loop removes from _assignedRealmRoles.
        var rolesToRemove = _assignedRealmRoles.Where(r => _selectedAssignedRealmRoles.Contains(r.Id)).ToList();
        foreach (var role in rolesToRemove)
        {
            _assignedRealmRoles.RemoveAll(r => r.Id == role.Id);
            // Mirror of the add rule: removing a role that was only pending addition cancels that
            // addition; otherwise a removal is recorded only for a name the user originally held.
            if (_addedRealmRoles.Any(r => r.Id == role.Id))
            {
                _addedRealmRoles.RemoveAll(r => r.Id == role.Id);
            }
            else if (User != null && User.RealmRoles.Contains(role.Name))
            {
                _removedRealmRoles.Add(role);
            }
        }
        _selectedAssignedRealmRoles.Clear();
    }

    private bool IsClientRoleSelected(AdminRole role, bool assigned)
    {
        return assigned ? _selectedAssignedClientRoles.Contains(role.Id) : _selectedAvailableClientRoles.Contains(role.Id);
    }

    private void ToggleClientRoleSelection(AdminRole role, bool assigned)
    {
        var selected = assigned ? _selectedAssignedClientRoles : _selectedAvailableClientRoles;
        if (selected.Contains(role.Id))
        {
            selected.Remove(role.Id);
        }
        else
        {
            selected.Add(role.Id);
        }
    }

    private void AddSelectedClientRoles()
    {
        // Does nothing unless a client is chosen and AvailableClientRoles has it.
        if (string.IsNullOrEmpty(_selectedClient) || !AvailableClientRoles.TryGetValue(_selectedClient, out var availableRoles))
        {
            return;
        }

        var rolesToAdd = availableRoles.Where(r => _selectedAvailableClientRoles.Contains(r.Id)).ToList();
        // Creates the client's assigned list on first use, since a client the user had no roles
        // for has no entry yet.
        if (!_assignedClientRoles.ContainsKey(_selectedClient))
        {
            _assignedClientRoles[_selectedClient] = [];
        }

        foreach (var role in rolesToAdd)
        {
            if (!_assignedClientRoles[_selectedClient].Any(r => r.Id == role.Id))
            {
                _assignedClientRoles[_selectedClient].Add(role);
                // Same net-change rule as for realm roles, kept per client: re-adding a role
                // pending removal just deletes that removal.
                if (_removedClientRoles.TryGetValue(_selectedClient, out var removedList) && removedList.Any(r => r.Id == role.Id))
                {
                    removedList.RemoveAll(r => r.Id == role.Id);
                }
                else
                {
                    // Comparing with true turns a null User into an empty original list, so with
                    // no User every newly assigned client role is recorded as an add, unlike the
                    // realm path, which records nothing then.
                    var originalRoles = User?.ClientRoles.TryGetValue(_selectedClient, out var origRoles) == true ? origRoles : [];
                    if (!originalRoles.Contains(role.Name))
                    {
                        // The per-client pending-add list is created on the first add for that
                        // client.
                        if (!_addedClientRoles.ContainsKey(_selectedClient))
                        {
                            _addedClientRoles[_selectedClient] = [];
                        }
                        _addedClientRoles[_selectedClient].Add(role);
                    }
                }
            }
        }
        _selectedAvailableClientRoles.Clear();
    }

    private void RemoveSelectedClientRoles()
    {
        // A chosen client with no assigned entry has nothing to remove.
        if (string.IsNullOrEmpty(_selectedClient) || !_assignedClientRoles.TryGetValue(_selectedClient, out var assignedList))
        {
            return;
        }

        // assignedList is the same list object stored in _assignedClientRoles, so removing from it
        // updates the working copy directly; ToList snapshots the roles to remove before that.
        var rolesToRemove = assignedList.Where(r => _selectedAssignedClientRoles.Contains(r.Id)).ToList();
        foreach (var role in rolesToRemove)
        {
            assignedList.RemoveAll(r => r.Id == role.Id);
            if (_addedClientRoles.TryGetValue(_selectedClient, out var addedList) && addedList.Any(r => r.Id == role.Id))
            {
                addedList.RemoveAll(r => r.Id == role.Id);
            }
            else
            {
                // With no User the original list is empty, so no removal is recorded.
                var originalRoles = User?.ClientRoles.TryGetValue(_selectedClient, out var origRoles) == true ? origRoles : [];
                if (originalRoles.Contains(role.Name))
                {
                    if (!_removedClientRoles.ContainsKey(_selectedClient))
                    {
                        _removedClientRoles[_selectedClient] = [];
                    }
                    _removedClientRoles[_selectedClient].Add(role);
                }
            }
        }
        _selectedAssignedClientRoles.Clear();
    }

    /// <summary>
    /// Called by the parent to collect the changes: each pending role becomes its name in newly
    /// built lists, so later moves do not alter an update already returned. Example: removing realm
    /// role "admin" and adding "editor" for client "app" gives RemoveRealmRoles ["admin"],
    /// AddClientRoles {"app": ["editor"]} and an empty AddRealmRoles. Client keys are copied as
    /// they stand, including ones whose list is now empty.
    /// </summary>
    public UserRolesUpdate? GetRolesUpdate()
    {
        if (!HasPendingChanges) return null;

        return new UserRolesUpdate
        {
            AddRealmRoles = _addedRealmRoles.Select(r => r.Name).ToList(),
            RemoveRealmRoles = _removedRealmRoles.Select(r => r.Name).ToList(),
            AddClientRoles = _addedClientRoles.ToDictionary(
                kvp => kvp.Key,
                kvp => kvp.Value.Select(r => r.Name).ToList()),
            RemoveClientRoles = _removedClientRoles.ToDictionary(
                kvp => kvp.Key,
                kvp => kvp.Value.Select(r => r.Name).ToList())
        };
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // The caller's Class is appended after the component's own class; a null Class adds
        // nothing after the space.
        builder.AddAttribute(1, "class", "sx-admin-user-roles " + Class);
        builder.AddAttribute(2, "style", Style);
        builder.OpenComponent<SxStack>(3);
        builder.AddComponentParameter(4, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(5, "Gap", ControlSize.Medium);
        // Each section method is cast to a RenderFragment, so it builds with its own sequence
        // numbers starting at 0 without clashing with the numbers here.
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<SxStack>(7);
            content.AddComponentParameter(8, "Orientation", StackOrientation.Vertical);
            content.AddComponentParameter(9, "Gap", ControlSize.Small);
            content.AddAttribute(10, "ChildContent", (RenderFragment)RenderRealmRoles);
            content.CloseComponent();

            content.OpenComponent<SxDivider>(11);
            content.CloseComponent();

            content.OpenComponent<SxStack>(12);
            content.AddComponentParameter(13, "Orientation", StackOrientation.Vertical);
            content.AddComponentParameter(14, "Gap", ControlSize.Small);
            content.AddAttribute(15, "ChildContent", (RenderFragment)RenderClientRoles);
            content.CloseComponent();

            // The summary and its divider appear only while HasPendingChanges is true, evaluated
            // again on every render.
            if (HasPendingChanges)
            {
                content.OpenComponent<SxDivider>(16);
                content.CloseComponent();

                content.OpenComponent<SxStack>(17);
                content.AddComponentParameter(18, "Orientation", StackOrientation.Vertical);
                content.AddComponentParameter(19, "Gap", ControlSize.Small);
                content.AddAttribute(20, "ChildContent", (RenderFragment)RenderPendingChanges);
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderRealmRoles(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxTypography>(0);
        builder.AddComponentParameter(1, "Variant", TypographyVariant.BodyStrong);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(3, "Realm Roles")));
        builder.CloseComponent();

        // Available list on the left, assigned on the right; each arrow button is enabled only
        // while its side's selection set is non-empty at this render.
        RenderTransfer(builder, 4,
            RenderRoleList(FilteredAvailableRealmRoles, false, _realmRolesSearchAvailable,
                value => _realmRolesSearchAvailable = value, IsRealmRoleSelected, ToggleRealmRoleSelection),
            RenderRoleList(FilteredAssignedRealmRoles, true, _realmRolesSearchAssigned,
                value => _realmRolesSearchAssigned = value, IsRealmRoleSelected, ToggleRealmRoleSelection),
            AddSelectedRealmRoles, _selectedAvailableRealmRoles.Any(),
            RemoveSelectedRealmRoles, _selectedAssignedRealmRoles.Any());
    }

    private void RenderClientRoles(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxTypography>(0);
        builder.AddComponentParameter(1, "Variant", TypographyVariant.BodyStrong);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(3, "Client Roles")));
        builder.CloseComponent();

        if (AvailableClientRoles.Any())
        {
            builder.OpenComponent<SxSelect<string>>(4);
            builder.AddComponentParameter(5, "Label", "Select Client");
            builder.AddComponentParameter(6, "Items", AvailableClientRoles.Keys.ToList());
            builder.AddComponentParameter(7, "ItemText", (Func<string, string>)(c => c));
            builder.AddComponentParameter(8, "Placeholder", "Choose a client...");
            builder.AddComponentParameter(9, "Value", _selectedClient);
            // Picking a client only changes which roles are shown; the shared selection sets and
            // search texts carry over.
            builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _selectedClient = value));
            builder.CloseComponent();

            // Until a client known to AvailableClientRoles is chosen, only the picker is shown.
            if (!string.IsNullOrEmpty(_selectedClient) && AvailableClientRoles.ContainsKey(_selectedClient))
            {
                RenderTransfer(builder, 11,
                    RenderRoleList(FilteredAvailableClientRoles, false, _clientRolesSearchAvailable,
                        value => _clientRolesSearchAvailable = value, IsClientRoleSelected, ToggleClientRoleSelection),
                    RenderRoleList(FilteredAssignedClientRoles, true, _clientRolesSearchAssigned,
                        value => _clientRolesSearchAssigned = value, IsClientRoleSelected, ToggleClientRoleSelection),
                    AddSelectedClientRoles, _selectedAvailableClientRoles.Any(),
                    RemoveSelectedClientRoles, _selectedAssignedClientRoles.Any());
            }
        }
        else
        {
            // Shown in place of the picker when no client offers any role.
            builder.OpenComponent<SxMessageBar>(12);
            builder.AddComponentParameter(13, "Intent", MessageIntent.Info);
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(message =>
            {
                message.OpenComponent<SxIcon>(15);
                message.AddComponentParameter(16, "Name", "info-circle");
                message.CloseComponent();
                message.AddContent(17, " No client roles available.");
            }));
            builder.CloseComponent();
        }
    }

    private void RenderPendingChanges(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxTypography>(0);
        builder.AddComponentParameter(1, "Variant", TypographyVariant.BodyStrong);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(3, "Pending Changes")));
        builder.CloseComponent();

        if (_addedRealmRoles.Any())
        {
            RenderPendingChange(builder, 4, true,
                "Add realm roles: " + string.Join(", ", _addedRealmRoles.Select(r => r.Name)));
        }

        if (_removedRealmRoles.Any())
        {
            RenderPendingChange(builder, 5, false,
                "Remove realm roles: " + string.Join(", ", _removedRealmRoles.Select(r => r.Name)));
        }

        // One row per client key; each row reuses sequence 6 (or 7 below), which works because
        // RenderPendingChange wraps each row in its own region.
        foreach (var client in _addedClientRoles.Keys)
        {
            RenderPendingChange(builder, 6, true,
                $"Add {client} roles: {string.Join(", ", _addedClientRoles[client].Select(r => r.Name))}");
        }

        foreach (var client in _removedClientRoles.Keys)
        {
            RenderPendingChange(builder, 7, false,
                $"Remove {client} roles: {string.Join(", ", _removedClientRoles[client].Select(r => r.Name))}");
        }
    }

    private static void RenderPendingChange(RenderTreeBuilder builder, int sequence, bool added, string text)
    {
        // The region gives the row its own sequence space starting at 0, so its inner numbers
        // cannot collide with the caller's.
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(2, "Gap", ControlSize.Small);
        builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<SxIcon>(5);
            row.AddComponentParameter(6, "Name", added ? "plus" : "minus");
            row.AddComponentParameter(7, "Style", added
                ? "color: var(--sx-colorPaletteGreenForeground1);"
                : "color: var(--sx-colorPaletteRedForeground1);");
            row.CloseComponent();

            row.OpenComponent<SxTypography>(8);
            row.AddComponentParameter(9, "Variant", TypographyVariant.Body);
            row.AddAttribute(10, "ChildContent", (RenderFragment)(body => body.AddContent(11, text)));
            row.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderTransfer(
        RenderTreeBuilder builder,
        int sequence,
        RenderFragment availableList,
        RenderFragment assignedList,
        Action addSelected,
        bool canAdd,
        Action removeSelected,
        bool canRemove)
    {
        // The region lets the realm and client sections call this with different outer sequences
        // (4 and 11) while sharing the same inner numbers.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-admin-user-roles-transfer");
        builder.OpenComponent<SxStack>(2);
        builder.AddComponentParameter(3, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(4, "Gap", ControlSize.Medium);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(transfer =>
        {
            // The list fragments are inserted as content and run when this child content is
            // rendered, so they read the component's state at that time.
            transfer.AddContent(6, availableList);

            transfer.OpenComponent<SxStack>(7);
            transfer.AddComponentParameter(8, "Orientation", StackOrientation.Vertical);
            transfer.AddComponentParameter(9, "Gap", ControlSize.Small);
            transfer.AddComponentParameter(10, "VerticalAlignment", VerticalAlignment.Center);
            transfer.AddAttribute(11, "ChildContent", (RenderFragment)(buttons =>
            {
                buttons.OpenComponent<SxButton>(12);
                buttons.AddComponentParameter(13, "Appearance", ButtonAppearance.Outline);
                buttons.AddComponentParameter(14, "Size", ControlSize.Small);
                // Creating the callback with this as receiver makes the component re-render after
                // the move, refreshing both lists, the button states and the pending summary.
                buttons.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, addSelected));
                buttons.AddComponentParameter(16, "Disabled", !canAdd);
                buttons.AddAttribute(17, "ChildContent", (RenderFragment)(icon =>
                {
                    icon.OpenComponent<SxIcon>(18);
                    icon.AddComponentParameter(19, "Name", "chevron-right");
                    icon.CloseComponent();
                }));
                buttons.CloseComponent();

                buttons.OpenComponent<SxButton>(20);
                buttons.AddComponentParameter(21, "Appearance", ButtonAppearance.Outline);
                buttons.AddComponentParameter(22, "Size", ControlSize.Small);
                buttons.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, removeSelected));
                buttons.AddComponentParameter(24, "Disabled", !canRemove);
                buttons.AddAttribute(25, "ChildContent", (RenderFragment)(icon =>
                {
                    icon.OpenComponent<SxIcon>(26);
                    icon.AddComponentParameter(27, "Name", "chevron-left");
                    icon.CloseComponent();
                }));
                buttons.CloseComponent();
            }));
            transfer.CloseComponent();

            transfer.AddContent(28, assignedList);
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns a fragment instead of drawing directly so RenderTransfer can place it. roles is a
    /// lazy query over component state, enumerated once for the items and again for the empty
    /// check. isSelected and toggleSelection receive the assigned flag so one pair of methods
    /// serves both sides.
    /// </summary>
    private RenderFragment RenderRoleList(
        IEnumerable<AdminRole> roles,
        bool assigned,
        string search,
        Action<string> searchChanged,
        Func<AdminRole, bool, bool> isSelected,
        Action<AdminRole, bool> toggleSelection) => builder =>
    {
        builder.OpenComponent<SxCard>(0);
        builder.AddComponentParameter(1, "Class", "sx-admin-user-roles-list");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<SxStack>(3);
            card.AddComponentParameter(4, "Orientation", StackOrientation.Vertical);
            card.AddComponentParameter(5, "Gap", ControlSize.Small);
            card.AddAttribute(6, "ChildContent", (RenderFragment)(list =>
            {
                list.OpenComponent<SxTypography>(7);
                list.AddComponentParameter(8, "Variant", TypographyVariant.Caption);
                list.AddComponentParameter(9, "Style", "font-weight: var(--sx-font-weight-semibold);");
                list.AddAttribute(10, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(11, assigned ? "Assigned Roles" : "Available Roles")));
                list.CloseComponent();

                list.OpenComponent<SxSearch>(12);
                list.AddComponentParameter(13, "Placeholder", "Search...");
                list.AddComponentParameter(14, "Size", ControlSize.Small);
                list.AddComponentParameter(15, "Value", search);
                // Typing stores the text through searchChanged; the re-render that follows re-runs
                // the filtering query.
                list.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, searchChanged));
                list.CloseComponent();

                list.OpenElement(17, "div");
                list.AddAttribute(18, "class", "sx-admin-user-roles-items");
                // Every item reuses sequences 19 to 37, 43 and 44 inside the loop, which Blazor
                // accepts for repeated content; no @key is set, so items are matched by position.
                foreach (var role in roles)
                {
                    var selected = isSelected(role, assigned);
                    list.OpenElement(19, "div");
                    // Selected rows get sx-is-selected; unselected rows end with a trailing space
                    // in the class.
                    list.AddAttribute(20, "class", "sx-admin-user-roles-item " + (selected ? "sx-is-selected" : ""));
                    // Clicking anywhere on the row toggles selection once: a click on the checkbox
                    // stops at its label and toggles through the checkbox's own change.
                    list.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => toggleSelection(role, assigned)));

                    list.OpenComponent<SxCheckbox>(22);
                    list.AddComponentParameter(23, "Value", selected);
                    list.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<bool>(this, () => toggleSelection(role, assigned)));
                    list.AddEventStopPropagationAttribute(44, "onclick", true);
                    list.CloseComponent();

                    list.OpenComponent<SxStack>(24);
                    list.AddComponentParameter(25, "Orientation", StackOrientation.Vertical);
                    list.AddComponentParameter(26, "Gap", ControlSize.None);
                    list.AddComponentParameter(27, "Style", "flex: 1;");
                    list.AddAttribute(28, "ChildContent", (RenderFragment)(details =>
                    {
                        details.OpenComponent<SxTypography>(29);
                        details.AddComponentParameter(30, "Variant", TypographyVariant.Body);
                        details.AddAttribute(31, "ChildContent", (RenderFragment)(text => text.AddContent(32, role.Name)));
                        details.CloseComponent();

                        // The description line is left out when the role has no description.
                        if (!string.IsNullOrEmpty(role.Description))
                        {
                            details.OpenComponent<SxTypography>(33);
                            details.AddComponentParameter(34, "Variant", TypographyVariant.Caption);
                            details.AddComponentParameter(35, "Style", "color: var(--sx-color-neutral-foreground-3);");
                            details.AddAttribute(36, "ChildContent", (RenderFragment)(text => text.AddContent(37, role.Description)));
                            details.CloseComponent();
                        }
                    }));
                    list.CloseComponent();

                    list.CloseElement();
                }

                // This message covers both an empty side and a search that matches nothing.
                if (!roles.Any())
                {
                    list.OpenComponent<SxTypography>(38);
                    list.AddComponentParameter(39, "Variant", TypographyVariant.Caption);
                    list.AddComponentParameter(40, "Style", "color: var(--sx-color-neutral-foreground-3); padding: 1rem; text-align: center;");
                    list.AddAttribute(41, "ChildContent", (RenderFragment)(text =>
                        text.AddContent(42, assigned ? "No assigned roles" : "No available roles")));
                    list.CloseComponent();
                }
                list.CloseElement();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    };
}

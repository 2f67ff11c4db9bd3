using Microsoft.AspNetCore.Components;
using BrinoRex.Identity.Admin.Keycloak;
using BrinoRex.Identity.Admin.Keycloak.Models;

namespace BrinoRex.Blazor.Components.Admin;

/// <summary>
/// Lists and manages users assigned to a specific role.
/// </summary>
public partial class SxAdminRoleUsers : ComponentBase
{
    private List<UserRepresentation> _users = [];
    private bool _loading = true;
    private int _currentPage;
    private int _totalCount;
    private bool _removeDialogOpen;
    private UserRepresentation? _removingUser;
    private string? _lastRoleName;
    private string? _error;

    /// <summary>
    /// The role to display users for.
    /// </summary>
    [Parameter]
    public RoleRepresentation? Role { get; set; }

    /// <summary>
    /// The Keycloak realm name.
    /// </summary>
    [Parameter]
    public string Realm { get; set; } = "master";

    /// <summary>
    /// For client roles, the client ID.
    /// </summary>
    [Parameter]
    public string? ClientId { get; set; }

    /// <summary>
    /// The Keycloak admin client.
    /// </summary>
    [Parameter]
    public IKeycloakAdminClient? KeycloakClient { get; set; }

    /// <summary>
    /// Raised when a user is removed from the role.
    /// </summary>
    [Parameter]
    public EventCallback OnUserRemoved { get; set; }

    /// <summary>
    /// Number of users per page.
    /// </summary>
    [Parameter]
    public int PageSize { get; set; } = 10;

    /// <summary>
    /// Additional CSS class.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Additional inline styles.
    /// </summary>
    [Parameter]
    public string? Style { get; set; }

    /// <summary>
    /// Rounds up so a partial last page still counts; for example, 21 users with PageSize 10 gives
    /// 3 pages.
    /// </summary>
    private int TotalPages => (int)Math.Ceiling(_totalCount / (double)PageSize);

    /// <inheritdoc/>
    protected override async Task OnParametersSetAsync()
    {
        // This runs on every parameter update, so any change from the host reloads the list; a
        // different role starts again at the first page.
        if (Role != null)
        {
            if (Role.Name != _lastRoleName)
            {
                _currentPage = 0;
                _lastRoleName = Role.Name;
            }
            await RefreshUsers();
        }
    }

    private async Task RefreshUsers()
    {
        if (KeycloakClient == null || Role == null || string.IsNullOrEmpty(Role.Name))
        {
            return;
        }

        _loading = true;
        _error = null;
        // Renders before the await so the spinner and the disabled Refresh button show while the
        // request is pending.
        StateHasChanged();

        try
        {
            // Zero-based page offset; for example, page 2 with PageSize 10 asks for users from
            // index 20.
            var first = _currentPage * PageSize;

            // A null or empty ClientId means a realm role; otherwise the role belongs to that
            // client.
            if (string.IsNullOrEmpty(ClientId))
            {
                _users = await KeycloakClient.GetRealmRoleUsersAsync(Realm, Role.Name, first, PageSize);
            }
            else
            {
                _users = await KeycloakClient.GetClientRoleUsersAsync(Realm, ClientId, Role.Name, first, PageSize);
            }

            // Estimate total count (this isn't exact, but works for pagination)
            _totalCount = _users.Count < PageSize && _currentPage == 0
                ? _users.Count
                : (_currentPage + 1) * PageSize + (_users.Count == PageSize ? 1 : 0);
        }
        catch (Exception ex)
        {
            // The empty state shows the failure, so it does not read as a role without users.
            _users = [];
            _totalCount = 0;
            _error = $"Failed to load users: {ex.Message}";
        }
        finally
        {
            _loading = false;
            // Sits in finally so loading is cleared and the view re-renders even when the request
            // throws.
            StateHasChanged();
        }
    }

    private async Task PreviousPage()
    {
        if (_currentPage > 0)
        {
            _currentPage--;
            await RefreshUsers();
        }
    }

    private async Task NextPage()
    {
        // Matches the Next button's disabled rule, so a stray click cannot move past the last
        // page.
        if (_currentPage < TotalPages - 1)
        {
            _currentPage++;
            await RefreshUsers();
        }
    }

    private void ConfirmRemoveUser(UserRepresentation user)
    {
        // The user is stored before the dialog opens so the confirmation text can name them.
        _removingUser = user;
        _removeDialogOpen = true;
    }

    private async Task RemoveUser()
    {
        if (KeycloakClient == null || Role == null || _removingUser == null)
        {
            return;
        }

        try
        {
            // The removal calls take a list; a one-item list removes only this role.
            var roles = new List<RoleRepresentation> { Role };
            if (string.IsNullOrEmpty(ClientId))
            {
                await KeycloakClient.RemoveUserRealmRolesAsync(Realm, _removingUser.Id, roles);
            }
            else
            {
                await KeycloakClient.RemoveUserClientRolesAsync(Realm, _removingUser.Id, ClientId, roles);
            }

            _removeDialogOpen = false;
            _removingUser = null;
            // Reloads before notifying the host, so the grid already reflects the removal when the
            // host reacts.
            await RefreshUsers();
            await OnUserRemoved.InvokeAsync();
        }
        catch (Exception)
        {
            // Silently handle error
        }
    }

    private static string GetUserDisplayName(UserRepresentation? user)
    {
        if (user == null) return "";
        if (!string.IsNullOrEmpty(user.FirstName) || !string.IsNullOrEmpty(user.LastName))
        {
            // Trim drops the gap when one part is missing; for example, "Ana" with no last name
            // gives "Ana".
            return $"{user.FirstName} {user.LastName}".Trim();
        }
        return user.Username ?? "";
    }
}

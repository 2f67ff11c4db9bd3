/*
 * Maps one Keycloak realm onto the provider-neutral admin model. User and role calls go through
 * IKeycloakAdminClient scoped to the realm given at construction, while the client methods take
 * their realm as an argument. Roles are addressed by their Keycloak id, so updating, deleting or
 * assigning roles first reads the realm roles and then each client's roles to find where an id
 * lives. Listing users either lets the server page and count, or fetches all search matches and
 * filters and pages them locally; each listed user then costs one more request for its realm
 * roles.
 */
using BrinoRex.Identity.Admin.Keycloak;
using BrinoRex.Identity.Admin.Keycloak.Models;

using BrinoRex.Identity.Admin.Providers;

namespace BrinoRex.Identity.Admin.Keycloak.Operations;

/// <summary>
/// Admin provider over the Keycloak admin API of one realm; also manages the realm's clients.
/// </summary>
public sealed class KeycloakAdminProvider : IAdminProvider
{
    private readonly IKeycloakAdminClient _client;
    private readonly string _realm;

    public KeycloakAdminProvider(IKeycloakAdminClient client, string realm)
    {
        _client = client;
        _realm = realm;
    }

    public IKeycloakAdminClient Client => _client;
    public string Realm => _realm;

    public async Task<PagedResult<AdminUser>> GetUsersAsync(UserQuery query)
    {
        // Pages start at 0; a page size below 1 becomes 1 and a negative page becomes 0, so page 2
        // with size 20 reads from offset 40.
        var pageSize = Math.Max(1, query.PageSize);
        var first = Math.Max(0, query.Page) * pageSize;
        List<UserRepresentation> page;
        int total;
        if (query.Username is null && query.Email is null && query.Enabled is null)
        {
            // Only free text: the server pages and counts.
            page = await _client.GetUsersAsync(_realm, query.Search, first, pageSize);
            total = await _client.GetUsersCountAsync(_realm, query.Search);
        }
        else
        {
            // With a username, e-mail or enabled filter, every user matching the search is fetched
            // in one call, filtered case-insensitively here, then counted and paged. For example,
            // 45 matches on page 2 with size 20 gives items 40 to 44 and a total of 45. A user
            // without an e-mail never matches an e-mail filter.
            var matches = (await _client.GetUsersAsync(_realm, query.Search, 0, int.MaxValue))
                .Where(u => query.Username is null || u.Username.Contains(query.Username, StringComparison.OrdinalIgnoreCase))
                .Where(u => query.Email is null || (u.Email?.Contains(query.Email, StringComparison.OrdinalIgnoreCase) ?? false))
                .Where(u => query.Enabled is null || u.Enabled == query.Enabled)
                .ToList();
            total = matches.Count;
            page = matches.Skip(first).Take(pageSize).ToList();
        }

        var items = new List<AdminUser>(page.Count);
        foreach (var user in page)
        {
            // One request per user on the page, and only realm roles are read, so client role
            // mappings do not appear in the user's Roles.
            var roles = await _client.GetUserRealmRolesAsync(_realm, user.Id);
            items.Add(ToAdminUser(user, roles.Select(r => r.Name).ToList()));
        }
        return new PagedResult<AdminUser> { Items = items, TotalCount = total };
    }

    public async Task<string> CreateUserAsync(AdminUser user)
    {
        if (string.IsNullOrWhiteSpace(user.Username))
            throw new ArgumentException("A username is required.", nameof(user));
        // The user exists before roles are added, so a failing role call leaves a created user
        // behind.
        var id = await _client.CreateUserAsync(_realm, ToRepresentation(user));
        if (user.Roles is { Count: > 0 })
        {
            var realmRoles = await _client.GetRealmRolesAsync(_realm);
            // Wanted roles are matched by name against realm roles only; names with no realm role
            // are dropped without error, and client roles are not assigned here.
            var wanted = realmRoles.Where(r => user.Roles.Contains(r.Name)).ToList();
            if (wanted.Count > 0) await _client.AddUserRealmRolesAsync(_realm, id, wanted);
        }
        return id;
    }

    public Task UpdateUserAsync(string userId, AdminUser user) =>
        _client.UpdateUserAsync(_realm, userId, ToRepresentation(user));

    public Task DeleteUserAsync(string userId) => _client.DeleteUserAsync(_realm, userId);

    public async Task<List<AdminRole>> GetRolesAsync()
    {
        var roles = (await _client.GetRealmRolesAsync(_realm)).Select(r => ToAdminRole(r, null)).ToList();
        foreach (var client in await _client.GetClientsAsync(_realm))
        {
            // AdminRole.ClientId gets the client's public ClientId, while the API calls use its
            // internal Id.
            roles.AddRange((await _client.GetClientRolesAsync(_realm, client.Id)).Select(r => ToAdminRole(r, client.ClientId)));
        }
        return roles;
    }

    /// <summary>Creates a client role when the role names a client, else a realm role.</summary>
    public async Task CreateRoleAsync(AdminRole role)
    {
        if (string.IsNullOrWhiteSpace(role.Name))
            throw new ArgumentException("A role name is required.", nameof(role));
        var representation = new RoleRepresentation { Name = role.Name, Description = role.Description, ClientRole = role.IsClientRole };
        // A role marked as a client role but without a ClientId is created as a realm role.
        if (role.IsClientRole && role.ClientId is not null)
        {
            // The lookup accepts either the public client id or the internal id and throws when
            // neither matches.
            var client = await FindClientAsync(role.ClientId);
            await _client.CreateClientRoleAsync(_realm, client.Id, representation);
        }
        else
        {
            await _client.CreateRealmRoleAsync(_realm, representation);
        }
    }

    /// <summary>Updates the stored realm or client role, so its other fields (attributes) are kept.</summary>
    public async Task UpdateRoleAsync(AdminRole role)
    {
        var (stored, clientInternalId) = await FindRoleAsync(role.Id);
        // The old name is kept because the update call addresses the role by name, which lets a
        // rename send the old name with the new representation.
        var name = stored.Name;
        stored.Name = role.Name;
        stored.Description = role.Description;
        if (clientInternalId is null) await _client.UpdateRealmRoleAsync(_realm, name, stored);
        else await _client.UpdateClientRoleAsync(_realm, clientInternalId, name, stored);
    }

    public async Task DeleteRoleAsync(string roleId)
    {
        // The role is located first because deletion goes by name and needs to know whether it is
        // a realm or a client role.
        var (role, clientInternalId) = await FindRoleAsync(roleId);
        if (clientInternalId is null) await _client.DeleteRealmRoleAsync(_realm, role.Name);
        else await _client.DeleteClientRoleAsync(_realm, clientInternalId, role.Name);
    }

    public Task AssignUserRolesAsync(string userId, IEnumerable<string> roleIds) =>
        ChangeUserRolesAsync(userId, roleIds, add: true);

    public Task RemoveUserRolesAsync(string userId, IEnumerable<string> roleIds) =>
        ChangeUserRolesAsync(userId, roleIds, add: false);

    public Task<List<ClientRepresentation>> GetClientsAsync(string realm) => _client.GetClientsAsync(realm);

    public Task<string> CreateClientAsync(ClientRepresentation client, string realm)
    {
        if (string.IsNullOrWhiteSpace(client.ClientId))
            throw new ArgumentException("A client id is required.", nameof(client));
        return _client.CreateClientAsync(realm, client);
    }

    public Task UpdateClientAsync(ClientRepresentation client, string realm) =>
        _client.UpdateClientAsync(realm, client.Id, client);

    public Task DeleteClientAsync(string id, string realm) => _client.DeleteClientAsync(realm, id);

    private async Task ChangeUserRolesAsync(string userId, IEnumerable<string> roleIds, bool add)
    {
        // Roles are selected by id; ids that match no role in the realm or in any client are
        // ignored.
        var ids = roleIds.ToHashSet();
        var realmRoles = (await _client.GetRealmRolesAsync(_realm)).Where(r => r.Id is not null && ids.Contains(r.Id)).ToList();
        // Realm roles change in one call; then each client with at least one matching role gets
        // its own call, and clients with none are skipped.
        if (realmRoles.Count > 0)
        {
            if (add) await _client.AddUserRealmRolesAsync(_realm, userId, realmRoles);
            else await _client.RemoveUserRealmRolesAsync(_realm, userId, realmRoles);
        }
        foreach (var client in await _client.GetClientsAsync(_realm))
        {
            var clientRoles = (await _client.GetClientRolesAsync(_realm, client.Id)).Where(r => r.Id is not null && ids.Contains(r.Id)).ToList();
            if (clientRoles.Count == 0) continue;
            if (add) await _client.AddUserClientRolesAsync(_realm, userId, client.Id, clientRoles);
            else await _client.RemoveUserClientRolesAsync(_realm, userId, client.Id, clientRoles);
        }
    }

    private async Task<ClientRepresentation> FindClientAsync(string clientId) =>
        (await _client.GetClientsAsync(_realm)).FirstOrDefault(c => c.ClientId == clientId || c.Id == clientId)
        ?? throw new InvalidOperationException($"Client '{clientId}' not found in realm '{_realm}'.");

    /// <summary>
    /// Realm roles are searched first, then each client's roles in order, costing one request plus
    /// one per client until found. A client role comes back with its client's internal id; an id
    /// found nowhere throws.
    /// </summary>
    private async Task<(RoleRepresentation Role, string? ClientInternalId)> FindRoleAsync(string roleId)
    {
        var realmRole = (await _client.GetRealmRolesAsync(_realm)).FirstOrDefault(r => r.Id == roleId);
        if (realmRole is not null) return (realmRole, null);
        foreach (var client in await _client.GetClientsAsync(_realm))
        {
            var clientRole = (await _client.GetClientRolesAsync(_realm, client.Id)).FirstOrDefault(r => r.Id == roleId);
            if (clientRole is not null) return (clientRole, client.Id);
        }
        throw new InvalidOperationException($"Role '{roleId}' not found in realm '{_realm}'.");
    }

    /// <summary>
    /// A role without an id maps to an empty id, and only realm roles can count as system roles.
    /// </summary>
    private AdminRole ToAdminRole(RoleRepresentation role, string? clientId) => new()
    {
        Id = role.Id ?? "",
        Name = role.Name,
        Description = role.Description,
        IsComposite = role.Composite,
        IsClientRole = clientId is not null,
        ClientId = clientId,
        IsSystem = clientId is null && IsSystemRole(role.Name)
    };

    /// <summary>
    /// For the realm "shop", "default-roles-shop" counts as a system role, as do the two fixed
    /// names.
    /// </summary>
    private bool IsSystemRole(string name) =>
        name is "offline_access" or "uma_authorization" || name == $"default-roles-{_realm}";

    /// <summary>
    /// CreatedTimestamp is read as Unix milliseconds; a missing value leaves CreatedAt null.
    /// </summary>
    private static AdminUser ToAdminUser(UserRepresentation user, List<string> roles) => new()
    {
        Id = user.Id,
        Username = user.Username,
        Email = user.Email,
        FirstName = user.FirstName,
        LastName = user.LastName,
        Enabled = user.Enabled,
        EmailVerified = user.EmailVerified,
        CreatedAt = user.CreatedTimestamp is long ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null,
        Attributes = user.Attributes,
        Roles = roles
    };

    /// <summary>
    /// A null username becomes an empty string, and the id and creation time are sent back as well,
    /// converted to Unix milliseconds.
    /// </summary>
    private static UserRepresentation ToRepresentation(AdminUser user) => new()
    {
        Id = user.Id,
        Username = user.Username ?? "",
        Email = user.Email,
        FirstName = user.FirstName,
        LastName = user.LastName,
        Enabled = user.Enabled,
        EmailVerified = user.EmailVerified,
        CreatedTimestamp = user.CreatedAt?.ToUnixTimeMilliseconds(),
        Attributes = user.Attributes
    };
}

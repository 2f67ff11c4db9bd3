// Stand-in for a Keycloak server and its admin REST API (the sign-in server behind the admin
// console). Realms, users, roles, clients and role mappings live in memory and change with each call.
using System.Collections.Concurrent;
using BrinoRex.Identity.Admin.Keycloak;
using BrinoRex.Identity.Admin.Keycloak.Models;
using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Stubs.Identity;

/// <summary>Hands out one in-memory Keycloak server per base URL.</summary>
public sealed class InMemoryKeycloakClientFactory : IKeycloakAdminClientFactory
{
    /// <summary>
    /// Keycloak admin calls are answered from in-memory realms, one server per base URL, instead of
    /// over HTTP, so failures come back as thrown NotFound, Conflict or ArgumentException
    /// exceptions rather than the 404, 409 or 400 responses Keycloak itself returns.
    /// </summary>
    private readonly ConcurrentDictionary<string, InMemoryKeycloakServer> _servers = new(StringComparer.OrdinalIgnoreCase);

    public InMemoryKeycloakServer GetServer(string baseUrl) =>
        _servers.GetOrAdd(baseUrl.TrimEnd('/'), _ => new InMemoryKeycloakServer());

    public IKeycloakAdminClient Create(AdminServer server) => GetServer(server.BaseUrl);
}

/// <summary>A Keycloak server held in memory. A realm springs into being on first use, with Keycloak's default roles.</summary>
public sealed class InMemoryKeycloakServer : IKeycloakAdminClient
{
    private sealed class Realm
    {
        public string Id { get; } = Guid.NewGuid().ToString();
        public List<UserRepresentation> Users { get; } = new();
        public Dictionary<string, string> Passwords { get; } = new();
        public List<RoleRepresentation> RealmRoles { get; } = new();
        public List<ClientRepresentation> Clients { get; } = new();
        public Dictionary<string, List<RoleRepresentation>> ClientRoles { get; } = new();
        public Dictionary<string, List<string>> Composites { get; } = new();
        /// <summary>Role id -> ids of users mapped to it.</summary>
        public Dictionary<string, HashSet<string>> Mappings { get; } = new();
    }

    private readonly Dictionary<string, Realm> _realms = new();
    private readonly object _gate = new();

    private Realm Get(string realm)
    {
        if (string.IsNullOrWhiteSpace(realm)) throw new ArgumentException("Realm is required.", nameof(realm));
        // An unknown realm is created here on first use, unlike Keycloak, which answers 404 for a
        // realm that does not exist. The new realm also starts with no clients, whereas Keycloak
        // gives every new realm built-in clients such as account and admin-cli.
        if (!_realms.TryGetValue(realm, out var r))
        {
            r = new Realm();
            // Keycloak makes default-roles-{realm} a composite of offline_access and
            // uma_authorization. This stub adds no composite entry for it, so
            // GetRealmRoleCompositesAsync returns an empty list for that role.
            foreach (var name in new[] { "offline_access", "uma_authorization", $"default-roles-{realm}" })
                r.RealmRoles.Add(new RoleRepresentation { Id = Guid.NewGuid().ToString(), Name = name, ContainerId = r.Id });
            _realms[realm] = r;
        }
        return r;
    }

    private T Locked<T>(Func<T> f) { lock (_gate) return f(); }
    private Task Run(Action a) { lock (_gate) a(); return Task.CompletedTask; }

    private static NotFound Missing(string what) => new($"{what} not found");
    public sealed class NotFound(string message) : InvalidOperationException(message);
    public sealed class Conflict(string message) : InvalidOperationException(message);

    private static UserRepresentation Copy(UserRepresentation u) => new()
    {
        Id = u.Id, Username = u.Username, Email = u.Email, FirstName = u.FirstName, LastName = u.LastName,
        Enabled = u.Enabled, EmailVerified = u.EmailVerified, CreatedTimestamp = u.CreatedTimestamp,
        Attributes = u.Attributes?.ToDictionary(k => k.Key, k => k.Value.ToList()),
        RequiredActions = u.RequiredActions?.ToList()
    };

    private static RoleRepresentation Copy(RoleRepresentation r) => new()
    {
        Id = r.Id, Name = r.Name, Description = r.Description, Composite = r.Composite, ClientRole = r.ClientRole,
        ContainerId = r.ContainerId, Attributes = r.Attributes?.ToDictionary(k => k.Key, k => k.Value.ToList())
    };

    private static ClientRepresentation Copy(ClientRepresentation c) => new()
    {
        Id = c.Id, ClientId = c.ClientId, Name = c.Name, Description = c.Description, Enabled = c.Enabled,
        Protocol = c.Protocol, PublicClient = c.PublicClient, BearerOnly = c.BearerOnly, RootUrl = c.RootUrl,
        BaseUrl = c.BaseUrl, RedirectUris = c.RedirectUris?.ToList(), WebOrigins = c.WebOrigins?.ToList(),
        StandardFlowEnabled = c.StandardFlowEnabled, ImplicitFlowEnabled = c.ImplicitFlowEnabled,
        DirectAccessGrantsEnabled = c.DirectAccessGrantsEnabled, ServiceAccountsEnabled = c.ServiceAccountsEnabled,
        AuthorizationServicesEnabled = c.AuthorizationServicesEnabled,
        Attributes = c.Attributes is null ? null : new Dictionary<string, string>(c.Attributes)
    };

    private static bool Matches(UserRepresentation u, string? search) =>
        string.IsNullOrWhiteSpace(search) ||
        new[] { u.Username, u.Email, u.FirstName, u.LastName }.Any(v => v?.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) == true);

    // Users

    public Task<List<UserRepresentation>> GetUsersAsync(string realm, string? search = null, int first = 0, int max = 100) =>
        Task.FromResult(Locked(() => Get(realm).Users.Where(u => Matches(u, search)).OrderBy(u => u.Username)
            .Skip(Math.Max(0, first)).Take(Math.Max(0, max)).Select(Copy).ToList()));

    public Task<int> GetUsersCountAsync(string realm, string? search = null) =>
        Task.FromResult(Locked(() => Get(realm).Users.Count(u => Matches(u, search))));

    public Task<string> CreateUserAsync(string realm, UserRepresentation user) => Task.FromResult(Locked(() =>
    {
        var r = Get(realm);
        if (string.IsNullOrWhiteSpace(user.Username)) throw new ArgumentException("username is required");
        var username = user.Username.Trim().ToLowerInvariant();
        if (r.Users.Any(u => u.Username == username)) throw new Conflict($"User exists with same username '{username}'");
        if (user.Email is not null && r.Users.Any(u => string.Equals(u.Email, user.Email, StringComparison.OrdinalIgnoreCase)))
            throw new Conflict($"User exists with same email '{user.Email}'");
        var stored = Copy(user);
        stored.Id = Guid.NewGuid().ToString();
        stored.Username = username;
        stored.CreatedTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        r.Users.Add(stored);
        var defaults = r.RealmRoles.First(x => x.Name == $"default-roles-{realm}");
        Map(r, defaults.Id!).Add(stored.Id);
        return stored.Id;
    }));

    public Task UpdateUserAsync(string realm, string userId, UserRepresentation user) => Run(() =>
    {
        var r = Get(realm);
        var index = r.Users.FindIndex(u => u.Id == userId);
        if (index < 0) throw Missing("User");
        var stored = Copy(user);
        stored.Id = userId;
        stored.Username = r.Users[index].Username; // usernames are not editable
        stored.CreatedTimestamp = r.Users[index].CreatedTimestamp;
        r.Users[index] = stored;
    });

    public Task DeleteUserAsync(string realm, string userId) => Run(() =>
    {
        var r = Get(realm);
        if (r.Users.RemoveAll(u => u.Id == userId) == 0) throw Missing("User");
        foreach (var users in r.Mappings.Values) users.Remove(userId);
        r.Passwords.Remove(userId);
    });

    public Task ResetPasswordAsync(string realm, string userId, string password, bool temporary) => Run(() =>
    {
        var r = Get(realm);
        var user = r.Users.FirstOrDefault(u => u.Id == userId) ?? throw Missing("User");
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password is required");
        r.Passwords[userId] = password;
        user.RequiredActions ??= new List<string>();
        if (temporary && !user.RequiredActions.Contains("UPDATE_PASSWORD")) user.RequiredActions.Add("UPDATE_PASSWORD");
        if (!temporary) user.RequiredActions.Remove("UPDATE_PASSWORD");
    });

    // Role mappings

    private static HashSet<string> Map(Realm r, string roleId)
    {
        if (!r.Mappings.TryGetValue(roleId, out var users)) r.Mappings[roleId] = users = new HashSet<string>();
        return users;
    }

    private static RoleRepresentation Resolve(IEnumerable<RoleRepresentation> pool, RoleRepresentation role) =>
        pool.FirstOrDefault(x => (role.Id is not null && x.Id == role.Id) || x.Name == role.Name) ?? throw Missing($"Role '{role.Name}'");

    private static void EnsureUser(Realm r, string userId)
    {
        if (r.Users.All(u => u.Id != userId)) throw Missing("User");
    }

    public Task<List<RoleRepresentation>> GetUserRealmRolesAsync(string realm, string userId) => Task.FromResult(Locked(() =>
    {
        var r = Get(realm);
        EnsureUser(r, userId);
        return r.RealmRoles.Where(x => Map(r, x.Id!).Contains(userId)).Select(Copy).ToList();
    }));

    public Task AddUserRealmRolesAsync(string realm, string userId, List<RoleRepresentation> roles) => Run(() =>
    {
        var r = Get(realm);
        EnsureUser(r, userId);
        foreach (var role in roles) Map(r, Resolve(r.RealmRoles, role).Id!).Add(userId);
    });

    public Task RemoveUserRealmRolesAsync(string realm, string userId, List<RoleRepresentation> roles) => Run(() =>
    {
        var r = Get(realm);
        EnsureUser(r, userId);
        foreach (var role in roles) Map(r, Resolve(r.RealmRoles, role).Id!).Remove(userId);
    });

    public Task AddUserClientRolesAsync(string realm, string userId, string clientId, List<RoleRepresentation> roles) => Run(() =>
    {
        var r = Get(realm);
        EnsureUser(r, userId);
        foreach (var role in roles) Map(r, Resolve(ClientRoleList(r, clientId), role).Id!).Add(userId);
    });

    public Task RemoveUserClientRolesAsync(string realm, string userId, string clientId, List<RoleRepresentation> roles) => Run(() =>
    {
        var r = Get(realm);
        EnsureUser(r, userId);
        foreach (var role in roles) Map(r, Resolve(ClientRoleList(r, clientId), role).Id!).Remove(userId);
    });

    // Realm roles

    public Task<List<RoleRepresentation>> GetRealmRolesAsync(string realm) =>
        Task.FromResult(Locked(() => Get(realm).RealmRoles.Select(Copy).ToList()));

    public Task CreateRealmRoleAsync(string realm, RoleRepresentation role) => Run(() =>
    {
        var r = Get(realm);
        AddRole(r.RealmRoles, role, r.Id, clientRole: false);
    });

    public Task UpdateRealmRoleAsync(string realm, string roleName, RoleRepresentation role) => Run(() =>
        UpdateRole(Get(realm).RealmRoles, roleName, role));

    public Task DeleteRealmRoleAsync(string realm, string roleName) => Run(() =>
    {
        var r = Get(realm);
        DeleteRole(r, r.RealmRoles, roleName);
    });

    public Task<List<RoleRepresentation>> GetRealmRoleCompositesAsync(string realm, string roleName) => Task.FromResult(Locked(() =>
    {
        var r = Get(realm);
        return Composites(r, r.RealmRoles, roleName);
    }));

    public Task<List<UserRepresentation>> GetRealmRoleUsersAsync(string realm, string roleName, int first = 0, int max = 100) =>
        Task.FromResult(Locked(() =>
        {
            var r = Get(realm);
            return RoleUsers(r, r.RealmRoles, roleName, first, max);
        }));

    // Client roles

    private static List<RoleRepresentation> ClientRoleList(Realm r, string clientId)
    {
        if (r.Clients.All(c => c.Id != clientId)) throw Missing("Client");
        if (!r.ClientRoles.TryGetValue(clientId, out var list)) r.ClientRoles[clientId] = list = new List<RoleRepresentation>();
        return list;
    }

    public Task<List<RoleRepresentation>> GetClientRolesAsync(string realm, string clientId) =>
        Task.FromResult(Locked(() => ClientRoleList(Get(realm), clientId).Select(Copy).ToList()));

    public Task CreateClientRoleAsync(string realm, string clientId, RoleRepresentation role) => Run(() =>
        AddRole(ClientRoleList(Get(realm), clientId), role, clientId, clientRole: true));

    public Task UpdateClientRoleAsync(string realm, string clientId, string roleName, RoleRepresentation role) => Run(() =>
        UpdateRole(ClientRoleList(Get(realm), clientId), roleName, role));

    public Task DeleteClientRoleAsync(string realm, string clientId, string roleName) => Run(() =>
    {
        var r = Get(realm);
        DeleteRole(r, ClientRoleList(r, clientId), roleName);
    });

    public Task<List<RoleRepresentation>> GetClientRoleCompositesAsync(string realm, string clientId, string roleName) =>
        Task.FromResult(Locked(() =>
        {
            var r = Get(realm);
            return Composites(r, ClientRoleList(r, clientId), roleName);
        }));

    public Task<List<UserRepresentation>> GetClientRoleUsersAsync(string realm, string clientId, string roleName, int first = 0, int max = 100) =>
        Task.FromResult(Locked(() =>
        {
            var r = Get(realm);
            return RoleUsers(r, ClientRoleList(r, clientId), roleName, first, max);
        }));

    /// <summary>Makes <paramref name="compositeName"/> (a realm role) include the given role ids.</summary>
    public void AddRealmComposite(string realm, string compositeName, params string[] roleIds)
    {
        lock (_gate)
        {
            var r = Get(realm);
            var composite = r.RealmRoles.FirstOrDefault(x => x.Name == compositeName) ?? throw Missing("Role");
            if (!r.Composites.TryGetValue(composite.Id!, out var children)) r.Composites[composite.Id!] = children = new List<string>();
            children.AddRange(roleIds.Except(children));
            composite.Composite = children.Count > 0;
        }
    }

    private static void AddRole(List<RoleRepresentation> pool, RoleRepresentation role, string containerId, bool clientRole)
    {
        if (string.IsNullOrWhiteSpace(role.Name)) throw new ArgumentException("Role name is required");
        if (pool.Any(x => x.Name == role.Name)) throw new Conflict($"Role with name '{role.Name}' already exists");
        var stored = Copy(role);
        stored.Id = Guid.NewGuid().ToString();
        stored.ContainerId = containerId;
        stored.ClientRole = clientRole;
        stored.Composite = false;
        pool.Add(stored);
    }

    private static void UpdateRole(List<RoleRepresentation> pool, string roleName, RoleRepresentation role)
    {
        var stored = pool.FirstOrDefault(x => x.Name == roleName) ?? throw Missing("Role");
        if (string.IsNullOrWhiteSpace(role.Name)) throw new ArgumentException("Role name is required");
        if (role.Name != roleName && pool.Any(x => x.Name == role.Name)) throw new Conflict($"Role with name '{role.Name}' already exists");
        stored.Name = role.Name;
        stored.Description = role.Description;
        stored.Attributes = role.Attributes?.ToDictionary(k => k.Key, k => k.Value.ToList());
    }

    private static void DeleteRole(Realm r, List<RoleRepresentation> pool, string roleName)
    {
        var stored = pool.FirstOrDefault(x => x.Name == roleName) ?? throw Missing("Role");
        pool.Remove(stored);
        r.Mappings.Remove(stored.Id!);
        r.Composites.Remove(stored.Id!);
        foreach (var children in r.Composites.Values) children.Remove(stored.Id!);
    }

    private static List<RoleRepresentation> Composites(Realm r, List<RoleRepresentation> pool, string roleName)
    {
        var role = pool.FirstOrDefault(x => x.Name == roleName) ?? throw Missing("Role");
        if (!r.Composites.TryGetValue(role.Id!, out var ids)) return new List<RoleRepresentation>();
        var all = r.RealmRoles.Concat(r.ClientRoles.Values.SelectMany(x => x));
        return all.Where(x => ids.Contains(x.Id!)).Select(Copy).ToList();
    }

    private static List<UserRepresentation> RoleUsers(Realm r, List<RoleRepresentation> pool, string roleName, int first, int max)
    {
        var role = pool.FirstOrDefault(x => x.Name == roleName) ?? throw Missing("Role");
        var ids = Map(r, role.Id!);
        return r.Users.Where(u => ids.Contains(u.Id)).OrderBy(u => u.Username)
            .Skip(Math.Max(0, first)).Take(Math.Max(0, max)).Select(Copy).ToList();
    }

    // Clients

    public Task<List<ClientRepresentation>> GetClientsAsync(string realm) =>
        Task.FromResult(Locked(() => Get(realm).Clients.OrderBy(c => c.ClientId).Select(Copy).ToList()));

    public Task<string> CreateClientAsync(string realm, ClientRepresentation client) => Task.FromResult(Locked(() =>
    {
        var r = Get(realm);
        if (string.IsNullOrWhiteSpace(client.ClientId)) throw new ArgumentException("clientId is required");
        if (r.Clients.Any(c => c.ClientId == client.ClientId)) throw new Conflict($"Client {client.ClientId} already exists");
        var stored = Copy(client);
        stored.Id = Guid.NewGuid().ToString();
        r.Clients.Add(stored);
        return stored.Id;
    }));

    public Task UpdateClientAsync(string realm, string id, ClientRepresentation client) => Run(() =>
    {
        var r = Get(realm);
        var index = r.Clients.FindIndex(c => c.Id == id);
        if (index < 0) throw Missing("Client");
        if (r.Clients.Any(c => c.Id != id && c.ClientId == client.ClientId)) throw new Conflict($"Client {client.ClientId} already exists");
        var stored = Copy(client);
        stored.Id = id;
        r.Clients[index] = stored;
    });

    public Task DeleteClientAsync(string realm, string id) => Run(() =>
    {
        var r = Get(realm);
        if (r.Clients.RemoveAll(c => c.Id == id) == 0) throw Missing("Client");
        if (r.ClientRoles.Remove(id, out var roles))
            foreach (var role in roles) r.Mappings.Remove(role.Id!);
    });
}

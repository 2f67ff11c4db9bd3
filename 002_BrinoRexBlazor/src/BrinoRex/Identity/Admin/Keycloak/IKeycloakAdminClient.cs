using BrinoRex.Identity.Admin.Keycloak.Models;
using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Identity.Admin.Keycloak;

/// <summary>
/// The Keycloak admin REST API (realm users, roles, clients and role mappings). Client ids in paths are
/// the client's internal id (<see cref="ClientRepresentation.Id"/>).
/// </summary>
public interface IKeycloakAdminClient
{
    Task<List<UserRepresentation>> GetUsersAsync(string realm, string? search = null, int first = 0, int max = 100);
    Task<int> GetUsersCountAsync(string realm, string? search = null);
    /// <summary>Creates the user and returns its new id.</summary>
    Task<string> CreateUserAsync(string realm, UserRepresentation user);
    Task UpdateUserAsync(string realm, string userId, UserRepresentation user);
    Task DeleteUserAsync(string realm, string userId);
    Task ResetPasswordAsync(string realm, string userId, string password, bool temporary);

    Task<List<RoleRepresentation>> GetUserRealmRolesAsync(string realm, string userId);
    Task AddUserRealmRolesAsync(string realm, string userId, List<RoleRepresentation> roles);
    Task RemoveUserRealmRolesAsync(string realm, string userId, List<RoleRepresentation> roles);
    Task AddUserClientRolesAsync(string realm, string userId, string clientId, List<RoleRepresentation> roles);
    Task RemoveUserClientRolesAsync(string realm, string userId, string clientId, List<RoleRepresentation> roles);

    Task<List<RoleRepresentation>> GetRealmRolesAsync(string realm);
    Task CreateRealmRoleAsync(string realm, RoleRepresentation role);
    Task UpdateRealmRoleAsync(string realm, string roleName, RoleRepresentation role);
    Task DeleteRealmRoleAsync(string realm, string roleName);
    Task<List<RoleRepresentation>> GetRealmRoleCompositesAsync(string realm, string roleName);
    Task<List<UserRepresentation>> GetRealmRoleUsersAsync(string realm, string roleName, int first = 0, int max = 100);

    Task<List<RoleRepresentation>> GetClientRolesAsync(string realm, string clientId);
    Task CreateClientRoleAsync(string realm, string clientId, RoleRepresentation role);
    Task UpdateClientRoleAsync(string realm, string clientId, string roleName, RoleRepresentation role);
    Task DeleteClientRoleAsync(string realm, string clientId, string roleName);
    Task<List<RoleRepresentation>> GetClientRoleCompositesAsync(string realm, string clientId, string roleName);
    Task<List<UserRepresentation>> GetClientRoleUsersAsync(string realm, string clientId, string roleName, int first = 0, int max = 100);

    Task<List<ClientRepresentation>> GetClientsAsync(string realm);
    /// <summary>Creates the client and returns its new internal id.</summary>
    Task<string> CreateClientAsync(string realm, ClientRepresentation client);
    Task UpdateClientAsync(string realm, string id, ClientRepresentation client);
    Task DeleteClientAsync(string realm, string id);
}

/// <summary>Opens an admin API connection to the Keycloak server an admin server entry points at.</summary>
public interface IKeycloakAdminClientFactory
{
    IKeycloakAdminClient Create(AdminServer server);
}

/// <summary>Connection test of an admin server entry that points at a Keycloak server.</summary>
public static class KeycloakAdminClientFactoryExtensions
{
    /// <summary>Reads the realm roles of the entry's realm (its default realm, else its auth realm, else master); a failure is a failed result.</summary>
    public static async Task<ConnectionTestResult> TestConnectionAsync(this IKeycloakAdminClientFactory factory, AdminServer server)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var realm = server.ManagedRealm() ?? "master";
        try
        {
            var roles = await factory.Create(server).GetRealmRolesAsync(realm);
            return ConnectionTestResult.Succeeded(watch.ElapsedMilliseconds, info: new() { ["realm"] = realm, ["realm roles"] = roles.Count.ToString() });
        }
        catch (Exception ex)
        {
            return ConnectionTestResult.Failed(ex.Message);
        }
    }
}

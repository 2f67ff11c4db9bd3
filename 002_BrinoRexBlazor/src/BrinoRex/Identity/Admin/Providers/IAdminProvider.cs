using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Identity.Admin.Providers;

/// <summary>User and role administration of one server.</summary>
public interface IAdminProvider
{
    Task<PagedResult<AdminUser>> GetUsersAsync(UserQuery query);
    /// <summary>Creates the user (with its realm roles) and returns its id.</summary>
    Task<string> CreateUserAsync(AdminUser user);
    Task UpdateUserAsync(string userId, AdminUser user);
    Task DeleteUserAsync(string userId);

    /// <summary>All realm roles and the roles of every client.</summary>
    Task<List<AdminRole>> GetRolesAsync();
    Task CreateRoleAsync(AdminRole role);
    /// <summary>Saves the name and description of the role with the given role's id.</summary>
    Task UpdateRoleAsync(AdminRole role);
    Task DeleteRoleAsync(string roleId);
    Task AssignUserRolesAsync(string userId, IEnumerable<string> roleIds);
    Task RemoveUserRolesAsync(string userId, IEnumerable<string> roleIds);
}

/// <summary>Creates the admin provider that fits an admin server entry.</summary>
public interface IAdminProviderFactory
{
    IAdminProvider CreateProvider(AdminServer server);
}

namespace BrinoRex.Identity.Admin;

/// <summary>
/// Administers the shared profiles of all users on the shared-profile server.
/// </summary>
public interface ISharedProfileAdminService
{
    /// <summary>Raised after a profile was changed or deleted.</summary>
    event Action? ProfilesChanged;

    Task<List<SharedProfile>> GetAllProfilesAsync();

    /// <summary>
    /// Sets the given camelCase fields of one profile (a null value clears the field) and bumps its version.
    /// </summary>
    Task PatchProfileAsync(string userId, IDictionary<string, object?> updates);

    Task DeleteProfileAsync(string userId);
}

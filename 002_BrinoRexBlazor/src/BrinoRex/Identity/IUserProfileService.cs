namespace BrinoRex.Identity;

/// <summary>Reads the signed-in user's shared profile (time zone, language …).</summary>
public interface IUserProfileService
{
    /// <summary>The current user's profile, or null when no user is signed in or none is stored.</summary>
    Task<SharedProfile?> GetCurrentProfileAsync();
}

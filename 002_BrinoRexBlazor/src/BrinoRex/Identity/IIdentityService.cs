namespace BrinoRex.Identity;

/// <summary>
/// Signs the user of the current circuit in and out.
/// </summary>
public interface IIdentityService
{
    /// <summary>
    /// Starts a sign-in. Remote services read <paramref name="returnUrl"/> as where to come back to and
    /// <paramref name="provider"/> as the identity provider hint; the local service reads the first
    /// argument as the id of the local user to sign in.
    /// </summary>
    Task LoginAsync(string? returnUrl = null, string? provider = null);

    Task LogoutAsync();
}

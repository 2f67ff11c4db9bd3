namespace BrinoRex.Identity.Local;

/// <summary>Keeps the accounts of this device and checks their passwords.</summary>
public interface ILocalUserService
{
    Task<IReadOnlyList<LocalUser>> GetAllUsersAsync();
    Task<LocalUser?> GetUserAsync(string userId);
    Task<LocalUser> CreateUserAsync(string displayName, string? password = null);
    Task<LocalUser> GetOrCreateGuestAsync();
    /// <summary>True when the user exists and the password matches (an account without a password accepts any).</summary>
    Task<bool> SignInAsync(string userId, string? password);
}

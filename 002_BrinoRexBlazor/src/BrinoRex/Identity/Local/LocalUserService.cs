/*
 * Keeps local accounts in a concurrent dictionary held by this instance, so they last only as long
 * as the instance does. An account may have no password hash, and then sign-in succeeds whatever
 * password is given. Otherwise the password is stored as base64 salt and base64 hash joined by a
 * colon, and it is checked with a fixed-time comparison.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace BrinoRex.Identity.Local;

/// <summary>
/// In-memory store of local accounts; passwords are kept only as salted PBKDF2 hashes.
/// </summary>
public sealed class LocalUserService : ILocalUserService
{
    public const string GuestUserId = "guest";
    private const int Iterations = 100_000;
    /// <summary>
    /// Keys compare case-insensitively, so "Guest" and "guest" find the same entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, LocalUser> _users = new(StringComparer.OrdinalIgnoreCase);

    public Task<IReadOnlyList<LocalUser>> GetAllUsersAsync() =>
        Task.FromResult<IReadOnlyList<LocalUser>>(_users.Values.OrderBy(u => u.CreatedAt).ToList());

    public Task<LocalUser?> GetUserAsync(string userId) =>
        Task.FromResult(_users.TryGetValue(userId, out var user) ? user : null);

    public Task<LocalUser> CreateUserAsync(string displayName, string? password = null)
    {
        if (string.IsNullOrWhiteSpace(displayName))
            throw new ArgumentException("A display name is required.", nameof(displayName));
        // New ids are GUIDs in N format, 32 hex digits with no dashes. Display names are trimmed
        // before they are stored.
        var user = new LocalUser
        {
            UserId = Guid.NewGuid().ToString("N"),
            DisplayName = displayName.Trim(),
            PasswordHash = string.IsNullOrEmpty(password) ? null : HashPassword(password),
            Roles = new[] { "user" }
        };
        _users[user.UserId] = user;
        return Task.FromResult(user);
    }

    /// <summary>
    /// GetOrAdd returns an existing guest when there is one, so repeated calls share a single guest
    /// entry under the fixed id.
    /// </summary>
    public Task<LocalUser> GetOrCreateGuestAsync() =>
        Task.FromResult(_users.GetOrAdd(GuestUserId, id => new LocalUser
        {
            UserId = id,
            DisplayName = "Guest",
            IsGuest = true,
            Roles = new[] { "guest" }
        }));

    public Task<bool> SignInAsync(string userId, string? password)
    {
        if (!_users.TryGetValue(userId, out var user)) return Task.FromResult(false);
        // An account without a hash, such as the guest, signs in whatever password is passed,
        // including null.
        if (user.PasswordHash is null) return Task.FromResult(true);
        return Task.FromResult(!string.IsNullOrEmpty(password) && VerifyPassword(password, user.PasswordHash));
    }

    private static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        // Uses a 16-byte random salt, 100,000 PBKDF2-SHA256 iterations and a 32-byte key. The
        // result is stored as base64(salt) + ":" + base64(hash).
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
    }

    private static bool VerifyPassword(string password, string stored)
    {
        var parts = stored.Split(':');
        if (parts.Length != 2) return false;
        var salt = Convert.FromBase64String(parts[0]);
        var expected = Convert.FromBase64String(parts[1]);
        // The derived length follows the stored hash. Malformed base64 in either part makes
        // Convert.FromBase64String throw a FormatException.
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}

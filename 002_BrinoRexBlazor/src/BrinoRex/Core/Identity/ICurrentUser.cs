namespace BrinoRex.Core.Identity;

/// <summary>
/// The user of the current circuit as the identity services signed them in.
/// </summary>
public interface ICurrentUser
{
    string? UserId { get; }
    string? DisplayName { get; }
    string? Email { get; }
    string? AvatarUrl { get; }
    bool IsAuthenticated { get; }
    IReadOnlyList<string> Roles { get; }

    /// <summary>Raised after the user signs in, signs out or switches.</summary>
    event Action? Changed;

    bool IsInRole(string role);
    bool HasPermission(string permission);
    string GetInitials();
}

/// <summary>
/// Per-circuit holder of the signed-in user; the identity services set and clear it.
/// </summary>
public sealed class CurrentUser : ICurrentUser
{
    private IReadOnlyList<string> _roles = Array.Empty<string>();
    private IReadOnlyList<string> _permissions = Array.Empty<string>();

    public string? UserId { get; private set; }
    public string? DisplayName { get; private set; }
    public string? Email { get; private set; }
    public string? AvatarUrl { get; private set; }
    public bool IsAuthenticated => !string.IsNullOrEmpty(UserId);
    public IReadOnlyList<string> Roles => _roles;

    public event Action? Changed;

    public bool IsInRole(string role) =>
        !string.IsNullOrEmpty(role) && _roles.Contains(role, StringComparer.OrdinalIgnoreCase);

    /// <summary>A permission is held when granted directly or when the user is in the "admin" role.</summary>
    public bool HasPermission(string permission) =>
        !string.IsNullOrEmpty(permission) &&
        (_permissions.Contains(permission, StringComparer.OrdinalIgnoreCase) || IsInRole("admin"));

    /// <summary>First letters of the first two words of the display name (or user id), upper case.</summary>
    public string GetInitials()
    {
        var source = DisplayName ?? UserId;
        if (string.IsNullOrWhiteSpace(source)) return "?";
        var parts = source.Split(new[] { ' ', '.', '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
        return string.Concat(parts.Take(2).Select(p => char.ToUpperInvariant(p[0])));
    }

    public void SignIn(string userId, string? displayName, string? email = null, string? avatarUrl = null,
        IEnumerable<string>? roles = null, IEnumerable<string>? permissions = null)
    {
        if (string.IsNullOrWhiteSpace(userId)) throw new ArgumentException("A user id is required.", nameof(userId));
        UserId = userId;
        DisplayName = displayName;
        Email = email;
        AvatarUrl = avatarUrl;
        _roles = roles?.ToList() ?? new List<string>();
        _permissions = permissions?.ToList() ?? new List<string>();
        Changed?.Invoke();
    }

    public void SignOut()
    {
        UserId = null;
        DisplayName = null;
        Email = null;
        AvatarUrl = null;
        _roles = Array.Empty<string>();
        _permissions = Array.Empty<string>();
        Changed?.Invoke();
    }
}

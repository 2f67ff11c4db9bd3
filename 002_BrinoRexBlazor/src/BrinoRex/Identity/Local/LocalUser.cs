namespace BrinoRex.Identity.Local;

/// <summary>An account kept on this device by the local user service.</summary>
public sealed class LocalUser
{
    public string UserId { get; init; } = "";
    public string DisplayName { get; set; } = "";
    public string? Email { get; set; }
    public string? AvatarUrl { get; set; }
    /// <summary>PBKDF2 hash of the password ("salt:hash", base64); null when the account has none.</summary>
    public string? PasswordHash { get; set; }
    public bool IsGuest { get; init; }
    public IReadOnlyList<string> Roles { get; set; } = Array.Empty<string>();
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}

namespace BrinoRex.Identity;

/// <summary>
/// The profile a user shares across BrinoRex apps (name, avatar, language, theme, time zone).
/// </summary>
public class SharedProfile
{
    public string UserId { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? AvatarUrl { get; set; }
    public string? PreferredLanguage { get; set; }
    public string? ThemePreference { get; set; }
    public string? Timezone { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public long Version { get; set; }
}

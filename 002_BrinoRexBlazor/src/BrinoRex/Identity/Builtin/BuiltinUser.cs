namespace BrinoRex.Identity.Builtin;

/// <summary>A demo user the built-in (mock) identity service offers for sign-in.</summary>
public sealed class BuiltinUser
{
    public string UserId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string? Email { get; init; }
    public string? AvatarUrl { get; init; }
    public IReadOnlyList<string> Roles { get; init; } = Array.Empty<string>();
}

namespace BrinoRex.Core;

/// <summary>
/// The signed-in user as shown by the shell (avatar, name, membership badge).
/// </summary>
public interface IUserState
{
    string? Name { get; }
    string? AvatarUrl { get; }
    bool IsGuest { get; }
    int? MembershipLevel { get; }
}

/// <summary>
/// Per-circuit user state. A user without a name is a guest.
/// </summary>
public sealed class UserState : IUserState
{
    public string? Name { get; private set; }
    public string? AvatarUrl { get; private set; }
    public int? MembershipLevel { get; private set; }
    public bool IsGuest => string.IsNullOrWhiteSpace(Name);

    /// <summary>Sets the signed-in user; a null name signs the user out.</summary>
    public void SetUser(string? name, string? avatarUrl = null, int? membershipLevel = null)
    {
        Name = name;
        AvatarUrl = string.IsNullOrWhiteSpace(name) ? null : avatarUrl;
        MembershipLevel = string.IsNullOrWhiteSpace(name) ? null : membershipLevel;
    }
}

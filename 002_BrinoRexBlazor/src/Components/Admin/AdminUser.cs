namespace BrinoRex.Blazor.Components.Admin;

/// <summary>A user as the admin user list, editor and role dialogs show and edit it.</summary>
public class AdminUser
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string? Email { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public bool Enabled { get; set; } = true;
    public bool EmailVerified { get; set; }
    public DateTime? CreatedTimestamp { get; set; }
    public List<string>? RequiredActions { get; set; }
    public Dictionary<string, List<string>>? Attributes { get; set; }
    public List<string> RealmRoles { get; set; } = new();
    /// <summary>Role names the user holds, keyed by client id.</summary>
    public Dictionary<string, List<string>> ClientRoles { get; set; } = new();
}

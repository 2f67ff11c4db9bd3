namespace BrinoRex.Blazor.Components.Admin;

/// <summary>The role names to add to and remove from a user; client roles keyed by client id.</summary>
public class UserRolesUpdate
{
    public List<string> AddRealmRoles { get; set; } = new();
    public List<string> RemoveRealmRoles { get; set; } = new();
    public Dictionary<string, List<string>> AddClientRoles { get; set; } = new();
    public Dictionary<string, List<string>> RemoveClientRoles { get; set; } = new();
}

namespace BrinoRex.Identity.Admin.Keycloak.Models;

/// <summary>A realm or client role of a Keycloak realm.</summary>
public class RoleRepresentation
{
    public string? Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public bool Composite { get; set; }
    public bool ClientRole { get; set; }
    /// <summary>The realm id for a realm role, the client's internal id for a client role.</summary>
    public string? ContainerId { get; set; }
    public Dictionary<string, List<string>>? Attributes { get; set; }
}

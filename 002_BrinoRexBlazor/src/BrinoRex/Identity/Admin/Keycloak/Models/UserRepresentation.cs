/*
 * Mutable data shape for one realm user as the admin API carries it. A new instance is enabled and
 * not email-verified.
 */
namespace BrinoRex.Identity.Admin.Keycloak.Models;

/// <summary>A user of a Keycloak realm.</summary>
public class UserRepresentation
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string? Email { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public bool Enabled { get; set; } = true;
    public bool EmailVerified { get; set; }
    /// <summary>Milliseconds since the Unix epoch.</summary>
    public long? CreatedTimestamp { get; set; }
    /// <summary>
    /// Attributes are multi-valued: each key maps to a list of strings.
    /// </summary>
    public Dictionary<string, List<string>>? Attributes { get; set; }
    public List<string>? RequiredActions { get; set; }
}

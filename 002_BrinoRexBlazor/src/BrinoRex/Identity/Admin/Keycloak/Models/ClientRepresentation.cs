/*
 * Mutable data shape for one client of a realm, as exchanged with the Keycloak admin API. A new
 * instance is an enabled openid-connect client with only the standard flow switched on.
 */
namespace BrinoRex.Identity.Admin.Keycloak.Models;

/// <summary>A client (application) of a Keycloak realm, as the admin REST API carries it.</summary>
public class ClientRepresentation
{
    /// <summary>
    /// This is the internal id that the admin calls take as the client key. ClientId is the
    /// readable identifier, and it is the one tagged onto client roles.
    /// </summary>
    public string Id { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool Enabled { get; set; } = true;
    public string? Protocol { get; set; } = "openid-connect";
    public bool PublicClient { get; set; }
    public bool BearerOnly { get; set; }
    public string? RootUrl { get; set; }
    public string? BaseUrl { get; set; }
    public List<string>? RedirectUris { get; set; }
    public List<string>? WebOrigins { get; set; }
    public bool StandardFlowEnabled { get; set; } = true;
    public bool ImplicitFlowEnabled { get; set; }
    public bool DirectAccessGrantsEnabled { get; set; }
    public bool ServiceAccountsEnabled { get; set; }
    public bool AuthorizationServicesEnabled { get; set; }
    public Dictionary<string, string>? Attributes { get; set; }
}

namespace BrinoRex.Identity.Admin.Models;

/// <summary>The kind of server an admin server entry points at.</summary>
public enum ServerType
{
    Unknown,
    Keycloak,
    DataServer,
    SharedProfile,
    BrinoRexApp
}

/// <summary>How the admin console authenticates against a server.</summary>
public enum AuthMethod
{
    None,
    BearerToken,
    BasicAuth,
    ClientCredentials,
    Password
}

/// <summary>Credentials of an admin server entry.</summary>
public class AuthConfig
{
    public AuthMethod Method { get; set; } = AuthMethod.None;
    public string? Token { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    /// <summary>The realm the credentials belong to (Keycloak: usually "master").</summary>
    public string? Realm { get; set; }
}

/// <summary>A server the admin console can manage.</summary>
public class AdminServer
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public ServerType Type { get; set; } = ServerType.Keycloak;
    public string BaseUrl { get; set; } = "";
    public AuthConfig Auth { get; set; } = new();
    public bool IsDefault { get; set; }
    /// <summary>The realm managed when none is chosen (Keycloak).</summary>
    public string? DefaultRealm { get; set; }
    public DateTime AddedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastConnectedAt { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new();

    /// <summary>The realm to manage (Keycloak): the default realm, else the auth realm; none when both are blank.</summary>
    public string? ManagedRealm() => !string.IsNullOrWhiteSpace(DefaultRealm) ? DefaultRealm : !string.IsNullOrWhiteSpace(Auth.Realm) ? Auth.Realm : null;
}

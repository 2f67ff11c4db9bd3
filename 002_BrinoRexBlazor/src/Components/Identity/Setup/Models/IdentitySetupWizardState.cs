/*
 * Immutable records that carry what the identity setup wizard detects and the OIDC settings it
 * collects. A default-constructed DetectionResult already reads as "nothing found":
 * ConfigStatus.NotFound, IdentityMode.None, a DockerStatus with both flags false, and every
 * service in ServicesStatus set to ServiceState.NotFound. All properties are init-only, so an
 * updated state is made with a `with` expression rather than by setting properties.
 */
namespace BrinoRex.Blazor.Components.Identity.Setup.Models;

/// <summary>
/// Detection result.
/// </summary>
public record DetectionResult
{
    public ConfigStatus ConfigFile { get; init; } = ConfigStatus.NotFound;
    public IdentityMode CurrentMode { get; init; } = IdentityMode.None;
    public string? CurrentAuthority { get; init; }
    public string? CurrentClientId { get; init; }
    /// <summary>
    /// Both sub-results start as fresh instances, so Docker and Services are non-null on any result
    /// built without setting them.
    /// </summary>
    public DockerStatus Docker { get; init; } = new();
    public ServicesStatus Services { get; init; } = new();
}

/// <summary>
/// Docker detection sub-result.
/// </summary>
public record DockerStatus
{
    public bool Installed { get; init; }
    public bool Running { get; init; }
    public string? Version { get; init; }
}

/// <summary>
/// Services detection sub-result.
/// </summary>
public record ServicesStatus
{
    public ServiceState Keycloak { get; init; } = ServiceState.NotFound;
    public string? KeycloakUrl { get; init; }
    public ServiceState SharedProfile { get; init; } = ServiceState.NotFound;
    public string? SharedProfileUrl { get; init; }
    public ServiceState DataServer { get; init; } = ServiceState.NotFound;
    public string? DataServerUrl { get; init; }
}

/// <summary>
/// OIDC configuration snapshot.
/// </summary>
public record OidcConfig
{
    /// <summary>
    /// Authority and ClientId default to empty strings rather than null, while the secret and the
    /// API addresses stay nullable; Scopes is one space-separated string.
    /// </summary>
    public string Provider { get; init; } = "Keycloak";
    public string Authority { get; init; } = "";
    public string ClientId { get; init; } = "";
    public string? ClientSecret { get; init; }
    public string Scopes { get; init; } = "openid profile email";
    public string? SharedProfileApi { get; init; }
    public string? DataServerApi { get; init; }
}

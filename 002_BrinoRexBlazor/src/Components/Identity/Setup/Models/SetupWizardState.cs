namespace BrinoRex.Blazor.Components.Identity.Setup.Models;

/// <summary>
/// Current mode of the SX application's identity setup
/// </summary>
public enum IdentityMode
{
    /// <summary>
    /// None means identity is not configured.
    /// </summary>
    None,
    Mock,
    Oidc
}

/// <summary>
/// State of a managed service
/// </summary>
public enum ServiceState
{
    Running,
    Stopped,
    NotFound,
    /// <summary>
    /// The service answers but reports itself unhealthy.
    /// </summary>
    Unhealthy,
    /// <summary>
    /// The service's containers exist locally but were never started.
    /// </summary>
    NotDeployed
}

using BrinoRex.Blazor.Components.Identity.Setup.Models;

namespace BrinoRex.Blazor.Components.Identity.Setup;

/// <summary>
/// Represents the complete Identity configuration being built.
/// </summary>
public record IdentityConfiguration
{
    /// <summary>
    /// Gets or sets the selected identity framework mode.
    /// </summary>
    public SetupMode Mode { get; init; }

    /// <summary>
    /// Gets or sets the OIDC configuration (when <see cref="Mode"/> is ConnectOIDC).
    /// </summary>
    public OidcConfig? OidcConfig { get; init; }

    /// <summary>
    /// Gets or sets the mock configuration (when <see cref="Mode"/> is Mock).
    /// </summary>
    public MockConfig? MockConfig { get; init; }
}

using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using BrinoRex.Blazor.Components.Identity.Setup.Models;

namespace BrinoRex.Blazor.Components.Identity.Setup;

public interface IIdentitySetupService
{
    /// <summary>
    /// Detect current sx environment status
    /// </summary>
    Task<DetectionResult> DetectEnvironmentAsync(CancellationToken ct = default);

    /// <summary>
    /// Check if required ports are available
    /// </summary>
    Task<bool> IsPortAvailableAsync(int port, CancellationToken ct = default);

    /// <summary>
    /// Validate OIDC configuration
    /// </summary>
    Task<ValidationResult> ValidateOidcConfigAsync(OidcConfig config, CancellationToken ct = default);

    /// <summary>
    /// Deploy local Postgres + Keycloak environment
    /// </summary>
    Task<bool> DeployLocalEnvironmentAsync(DeploymentOptions options, IProgress<DeploymentProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Stop local environment
    /// </summary>
    Task<bool> StopLocalEnvironmentAsync(CancellationToken ct = default);

    /// <summary>
    /// Apply configuration and save
    /// </summary>
    Task ApplyConfigurationAsync(OidcConfig? oidcConfig, MockConfig? mockConfig = null, CancellationToken ct = default);
}

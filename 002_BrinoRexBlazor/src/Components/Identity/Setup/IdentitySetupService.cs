/*
 * Wraps an identity-setup HTTP API for environment detection, OIDC validation, local deployment,
 * stopping and applying configuration, and maps the JSON replies into result models. All of these
 * calls go through the injected HttpClient using relative paths. The port check is the exception:
 * it builds its own short-lived client. DeployLocalEnvironmentAsync chains the pieces: one
 * detection to confirm Docker, a deploy POST, then repeated detections with header overrides until
 * Keycloak reports running. Detection, validation and deployment turn failures into result values,
 * while StopLocalEnvironmentAsync and ApplyConfigurationAsync let exceptions reach the caller.
 */
using System.Net.Http.Json;
using System.Text.Json;
using BrinoRex.Blazor.Components.Identity.Setup.Models;

namespace BrinoRex.Blazor.Components.Identity.Setup;

/// <summary>
/// Service for environment detection and configuration validation.
/// Uses HTTP API endpoints instead of interactive CLI commands.
/// </summary>
public class IdentitySetupService : IIdentitySetupService
{
    /// <summary>
    /// Shared by every API call; because the request paths are relative, the client needs a
    /// BaseAddress, or HttpClient refuses to send.
    /// </summary>
    private readonly HttpClient _http;

    public IdentitySetupService(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// Detects the current environment using HTTP API.
    /// </summary>
    public async Task<DetectionResult> DetectEnvironmentAsync(CancellationToken ct = default)
    {
        // Passing null headers makes detection use the API's default service URLs.
        return await DetectEnvironmentAsync(null, ct);
    }

    /// <summary>
    /// Any failure, including a timeout or a missing required property, comes back as a result with
    /// only ConfigFile set to Error.
    /// </summary>
    private async Task<DetectionResult> DetectEnvironmentAsync(IReadOnlyDictionary<string, string>? headers, CancellationToken ct = default)
    {
        try
        {
            // The linked source cancels on the caller's token or after ten seconds, whichever
            // comes first, so each deployment poll is bounded too.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(10));

            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/identity-setup/detect");
            if (headers is not null)
            {
                foreach (var (key, value) in headers)
                {
                    // Header values skip format validation, and a header that cannot be added is
                    // dropped without an error.
                    request.Headers.TryAddWithoutValidation(key, value);
                }
            }

            var response = await _http.SendAsync(request, cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                return new DetectionResult { ConfigFile = ConfigStatus.Error };
            }

            var json = await response.Content.ReadAsStringAsync(cts.Token);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // currentMode, docker and services are read with GetProperty, which throws when any of
            // them is absent, so such a reply lands in the catch below. A missing or unrecognised
            // configFile falls back to NotFound instead.
            return new DetectionResult
            {
                ConfigFile = ParseEnum(root, "configFile", ConfigStatus.NotFound),
                CurrentMode = ParseIdentityMode(root.GetProperty("currentMode").GetString()),
                CurrentAuthority = root.TryGetProperty("currentAuthority", out var auth) ? auth.GetString() : null,
                CurrentClientId = root.TryGetProperty("currentClientId", out var cid) ? cid.GetString() : null,
                Docker = ParseDockerStatus(root.GetProperty("docker")),
                Services = ParseServicesStatus(root.GetProperty("services"))
            };
        }
        catch
        {
            // The bare catch also absorbs cancellation, so a cancelled caller gets an Error result
            // rather than an exception.
            return new DetectionResult { ConfigFile = ConfigStatus.Error };
        }
    }

    /// <summary>
    /// Checks if a port is available by attempting to connect.
    /// </summary>
    public async Task<bool> IsPortAvailableAsync(int port, CancellationToken ct = default)
    {
        try
        {
            // Any response, even an error status, means something is listening, so the port counts
            // as taken. Any exception, such as a refused connection, the one-second timeout or
            // cancellation through ct, makes the method return true.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(1) };
            await client.GetAsync($"http://localhost:{port}", ct);
            return false; // Port is in use
        }
        catch
        {
            return true; // Port is available
        }
    }

    /// <summary>
    /// Validates OIDC configuration by calling the validation API.
    /// </summary>
    public async Task<ValidationResult> ValidateOidcConfigAsync(OidcConfig config, CancellationToken ct = default)
    {
        try
        {
            // Only the Authority is posted; the other OidcConfig values take no part in
            // validation.
            var response = await _http.PostAsJsonAsync(
                "/api/identity-setup/validate",
                new { authority = config.Authority },
                ct);

            // The message embeds the numeric status, for example "HTTP 404".
            if (!response.IsSuccessStatusCode)
            {
                return new ValidationResult
                {
                    Success = false,
                    ErrorMessage = $"Validation request failed (HTTP {(int)response.StatusCode}). Please check the Authority URL and try again."
                };
            }

            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);

            // Support both PascalCase (from .NET APIs) and camelCase
            var success = TryGetBool(doc.RootElement, "Success", "success");
            var errorMessage = TryGetString(doc.RootElement, "ErrorMessage", "errorMessage");
            var issuer = TryGetString(doc.RootElement, "Issuer", "issuer");

            // Parse checks array - check both PascalCase and camelCase
            List<string> checks = [];
            // EnumerateArray throws when Checks is not an array, which the general catch turns
            // into a failure result; JSON null entries become empty strings.
            if (doc.RootElement.TryGetProperty("Checks", out var checksArray) ||
                doc.RootElement.TryGetProperty("checks", out checksArray))
            {
                checks = checksArray.EnumerateArray().Select(c => c.GetString() ?? "").ToList();
            }

            return new ValidationResult
            {
                Success = success,
                ErrorMessage = errorMessage,
                Issuer = issuer,
                Checks = checks
            };
        }
        catch (HttpRequestException)
        {
            // This handler is listed before the general one so that connection failures get their
            // own message.
            return new ValidationResult
            {
                Success = false,
                ErrorMessage = "Could not connect to the server. Please check that the workbench host is running."
            };
        }
        catch (Exception)
        {
            // Covers malformed JSON, cancellation and non-array checks.
            return new ValidationResult
            {
                Success = false,
                ErrorMessage = "Failed to validate OIDC configuration. Please check the Authority URL and try again."
            };
        }
    }

    /// <summary>
    /// Tries to get a boolean from either PascalCase or camelCase property names.
    /// </summary>
    private static bool TryGetBool(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            // Names are tried in order, and the first one holding a JSON boolean decides. A name
            // whose value is not a boolean is skipped, so {"Success":"yes","success":true} gives
            // true. If no name matches, the result is false.
            if (root.TryGetProperty(name, out var val) && val.ValueKind == JsonValueKind.True) return true;
            if (root.TryGetProperty(name, out val) && val.ValueKind == JsonValueKind.False) return false;
        }
        return false;
    }

    /// <summary>
    /// Tries to get a string from either PascalCase or camelCase property names.
    /// </summary>
    private static string? TryGetString(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            // Values that are null, numbers or other non-string kinds are skipped, and the next
            // name is tried.
            if (root.TryGetProperty(name, out var val) && val.ValueKind == JsonValueKind.String)
                return val.GetString();
        }
        return null;
    }

    /// <summary>
    /// Deploys local identity services using Docker.
    /// </summary>
    public async Task<bool> DeployLocalEnvironmentAsync(DeploymentOptions options, IProgress<DeploymentProgress>? progress = null, CancellationToken ct = default)
    {
        // The log grows through the whole run; each Report sends a ToList copy, so receivers hold
        // a snapshot that later entries do not change.
        var logs = new List<DeploymentLogEntry>();

        void Log(string message, DeploymentLogLevel level = DeploymentLogLevel.Info)
        {
            logs.Add(new DeploymentLogEntry { Message = message, Level = level, Timestamp = DateTime.Now });
        }

        // Every terminal path reports 100 percent and sets isError or isComplete, so a listener
        // can tell the run has ended.
        void Report(string step, int percent, string? message = null, bool isError = false, bool isComplete = false)
        {
            progress?.Report(new DeploymentProgress
            {
                Step = step,
                PercentComplete = percent,
                Message = message,
                IsError = isError,
                IsComplete = isComplete,
                LogEntries = logs.ToList()
            });
        }

        try
        {
            Log("Starting deployment process...");
            Report("Starting deployment...", 5);

            // Log configuration
            Log($"Configuration: Keycloak Port={options.KeycloakPort}, DataServer Port={options.DataServerPort}");
            Log($"Realm: {options.RealmName}");

            // Check Docker
            Report("Checking Docker...", 10);
            // Docker is checked before anything is posted, so nothing is deployed when it is not
            // running.
            var status = await DetectEnvironmentAsync(ct);
            if (!status.Docker.Running)
            {
                Log("Docker is not running!", DeploymentLogLevel.Error);
                Report("Docker not running", 100, "Docker Desktop must be running to deploy local environment.", isError: true);
                return false;
            }
            Log("Docker is running", DeploymentLogLevel.Success);

            // Call deployment API
            Report("Sending deploy request...", 20);
            Log("Calling deployment API...");

            var response = await _http.PostAsJsonAsync("/api/identity-setup/deploy", options, ct);

            Log($"API response: {(int)response.StatusCode} {response.StatusCode}");

            if (!response.IsSuccessStatusCode)
            {
                // The raw response body goes into both the log and the progress message.
                var error = await response.Content.ReadAsStringAsync(ct);
                Log($"Error: {error}", DeploymentLogLevel.Error);
                Report("Deployment failed", 100, $"API returned error ({(int)response.StatusCode}): {error}", isError: true);
                return false;
            }

            Log("Deployment API call successful", DeploymentLogLevel.Success);
            Report("Waiting for services to start...", 50);

            // Wait for services to start
            var keycloakUrl = $"http://localhost:{options.KeycloakPort}";
            var dataServerUrl = $"http://localhost:{options.DataServerPort}";

            // Send header overrides to the detection API so it checks the deployed service URLs
            var detectHeaders = new Dictionary<string, string>
            {
                ["X-Identity-Keycloak-Url"] = keycloakUrl,
                ["X-Identity-Keycloak-Health"] = keycloakUrl + "/realms/" + options.RealmName,
                ["X-Identity-SharedProfile-Url"] = dataServerUrl,
                ["X-Identity-SharedProfile-Health"] = dataServerUrl + "/health"
            };

            // Thirty attempts with a two-second delay after each unready check, including the
            // last, give 60 seconds of waiting, plus up to ten seconds per detection call.
            var maxAttempts = 30;
            var attempt = 0;
            var keycloakReady = false;

            // If cancellation arrives during a detection, that call returns Error, and the
            // following Task.Delay throws TaskCanceledException, so the cancelled branch reports
            // it.
            while (attempt < maxAttempts && !ct.IsCancellationRequested)
            {
                attempt++;
                // Progress spans 51 to 90 percent: attempt 1 gives 50+40/30 = 51, attempt 15 gives
                // 70 and attempt 30 gives 90, which leaves 100 for the final report.
                var percent = 50 + (int)((40.0 * attempt) / maxAttempts);
                Log($"Checking services (attempt {attempt}/{maxAttempts})...");
                Report($"Waiting for services... ({attempt}/{maxAttempts})", percent);

                status = await DetectEnvironmentAsync(detectHeaders, ct);
                // Readiness depends on the Keycloak state alone; the shared-profile and
                // data-server states are not consulted.
                if (status.Services.Keycloak == ServiceState.Running)
                {
                    keycloakReady = true;
                    Log("Keycloak service is ready!", DeploymentLogLevel.Success);
                    break;
                }
                Log($"Keycloak status: {status.Services.Keycloak}");
                await Task.Delay(2000, ct);
            }

            if (!keycloakReady)
            {
                Log("Timeout waiting for Keycloak to start", DeploymentLogLevel.Error);
                Report("Deployment timeout", 100, "Keycloak service did not start within the expected time.", isError: true);
                return false;
            }

            Log("All services are running!", DeploymentLogLevel.Success);
            Report("Deployment complete!", 100, isComplete: true);
            return true;
        }
        catch (HttpRequestException ex)
        {
            Log($"Network error: {ex.Message}", DeploymentLogLevel.Error);
            Report("Network error", 100, $"Could not connect to deployment API: {ex.Message}", isError: true);
            return false;
        }
        catch (TaskCanceledException)
        {
            // HttpClient also signals its own timeout with TaskCanceledException, so a timed-out
            // request is reported here as a cancellation.
            Log("Deployment cancelled", DeploymentLogLevel.Warning);
            Report("Deployment cancelled", 100, "Deployment was cancelled.", isError: true);
            return false;
        }
        catch (Exception ex)
        {
            // Any remaining failure is logged with its exception type name, and its message is
            // passed to the progress report.
            Log($"Unexpected error: {ex.GetType().Name}: {ex.Message}", DeploymentLogLevel.Error);
            Report("Deployment failed", 100, ex.Message, isError: true);
            return false;
        }
    }

    /// <summary>
    /// Stops local identity services.
    /// </summary>
    public async Task<bool> StopLocalEnvironmentAsync(CancellationToken ct = default)
    {
        // Nothing here is caught, so network errors propagate, and only the status code is turned
        // into the bool.
        var response = await _http.PostAsync("/api/identity-setup/stop", null, ct);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Applies configuration via API.
    /// </summary>
    public async Task ApplyConfigurationAsync(OidcConfig? oidcConfig, MockConfig? mockConfig = null, CancellationToken ct = default)
    {
        // isMock is true whenever a mockConfig is given, although none of its contents are sent.
        // When oidcConfig is null, every OIDC field is null except sharedProfileApi, which falls
        // back to the fixed localhost URL.
        var request = new
        {
            isMock = mockConfig != null,
            authority = oidcConfig?.Authority,
            clientId = oidcConfig?.ClientId,
            sharedProfileApi = oidcConfig?.SharedProfileApi ?? "http://localhost:5199/api/shared-profiles",
            dataServerApi = oidcConfig?.DataServerApi
        };

        // A failure status throws, so a rejected apply is reported to the caller.
        var response = await _http.PostAsJsonAsync("/api/identity-setup/apply", request, ct);
        response.EnsureSuccessStatusCode();
    }

    #region Private Helpers

    /// <summary>
    /// Matching ignores case, and a missing or unparseable value returns the default. GetString
    /// throws on non-string values such as numbers, and the detection catch handles that.
    /// Enum.TryParse also accepts numeric strings such as "2".
    /// </summary>
    private static T ParseEnum<T>(JsonElement root, string property, T defaultValue) where T : struct, Enum
    {
        if (root.TryGetProperty(property, out var val))
        {
            if (Enum.TryParse<T>(val.GetString(), ignoreCase: true, out var result))
                return result;
        }
        return defaultValue;
    }

    /// <summary>
    /// Matching ignores case; null or any other value gives None.
    /// </summary>
    private static IdentityMode ParseIdentityMode(string? value) => value?.ToLower() switch
    {
        "mock" => IdentityMode.Mock,
        "oidc" => IdentityMode.Oidc,
        _ => IdentityMode.None
    };

    /// <summary>
    /// A missing flag counts as false, but a flag that is present and not a boolean makes
    /// GetBoolean throw.
    /// </summary>
    private static DockerStatus ParseDockerStatus(JsonElement elem) => new()
    {
        Installed = elem.TryGetProperty("installed", out var i) && i.GetBoolean(),
        Running = elem.TryGetProperty("running", out var r) && r.GetBoolean(),
        Version = elem.TryGetProperty("version", out var v) ? v.GetString() : null
    };

    private static ServicesStatus ParseServicesStatus(JsonElement elem) => new()
    {
        Keycloak = ParseServiceState(elem, "keycloak"),
        KeycloakUrl = elem.TryGetProperty("keycloakUrl", out var kUrl) ? kUrl.GetString() : null,
        SharedProfile = ParseServiceState(elem, "sharedProfile"),
        SharedProfileUrl = elem.TryGetProperty("sharedProfileUrl", out var spUrl) ? spUrl.GetString() : null,
        DataServer = ParseServiceState(elem, "dataServer"),
        DataServerUrl = elem.TryGetProperty("dataServerUrl", out var dsUrl) ? dsUrl.GetString() : null
    };

    private static ServiceState ParseServiceState(JsonElement elem, string prop)
    {
        if (elem.TryGetProperty(prop, out var val))
        {
            // Matching ignores case, so "NotDeployed" maps to NotDeployed, while JSON null or any
            // other spelling, such as "not_deployed", gives NotFound.
            return val.GetString()?.ToLower() switch
            {
                "running" => ServiceState.Running,
                "stopped" => ServiceState.Stopped,
                "unhealthy" => ServiceState.Unhealthy,
                "notdeployed" => ServiceState.NotDeployed,
                _ => ServiceState.NotFound
            };
        }
        return ServiceState.NotFound;
    }

    #endregion
}

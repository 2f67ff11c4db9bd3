// Stand-in for the workbench host's identity-setup API (/api/identity-setup/*) and the local
// Docker environment it drives: the Keycloak and shared-profile/data servers the setup wizard
// deploys. Answers are computed from the requests and the state they change.
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace BrinoRex.Stubs.Identity;

public sealed class InMemoryIdentitySetupHost : HttpMessageHandler
{
    private readonly object _gate = new();
    private string? _keycloakUrl;
    private string? _dataServerUrl;
    private string? _realm;

    public InMemoryIdentitySetupHost(bool dockerInstalled = true, bool dockerRunning = true)
    {
        DockerInstalled = dockerInstalled;
        DockerRunning = dockerRunning && dockerInstalled;
    }

    public bool DockerInstalled { get; }
    public bool DockerRunning { get; }
    public bool Deployed { get; private set; }
    public string CurrentMode { get; private set; } = "none";
    public string? CurrentAuthority { get; private set; }
    public string? CurrentClientId { get; private set; }

    /// <summary>An HttpClient whose requests this host answers.</summary>
    public HttpClient CreateClient() => new(this) { BaseAddress = new Uri("http://workbench.local") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri!.AbsolutePath;
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (_gate)
        {
            return (request.Method.Method, path) switch
            {
                ("GET", "/api/identity-setup/detect") => Json(Detect()),
                ("POST", "/api/identity-setup/validate") => Json(Validate(Read(body))),
                ("POST", "/api/identity-setup/deploy") => Deploy(Read(body)),
                ("POST", "/api/identity-setup/stop") => Stop(),
                ("POST", "/api/identity-setup/apply") => Apply(Read(body)),
                _ => new HttpResponseMessage(HttpStatusCode.NotFound)
            };
        }
    }

    private static JsonElement Read(string? body) =>
        string.IsNullOrWhiteSpace(body) ? default : JsonDocument.Parse(body).RootElement.Clone();

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static HttpResponseMessage Json(object value) =>
        new(HttpStatusCode.OK) { Content = JsonContent.Create(value) };

    /// <summary>
    /// In this stub the Docker version is a fixed value whenever Docker counts as installed, and
    /// each service state comes only from what Deploy and Stop have recorded, with no running
    /// container checked.
    /// </summary>
    private object Detect() => new
    {
        configFile = CurrentMode == "none" ? "NotFound" : "Found",
        currentMode = CurrentMode,
        currentAuthority = CurrentAuthority,
        currentClientId = CurrentClientId,
        docker = new { installed = DockerInstalled, running = DockerRunning, version = DockerInstalled ? "27.0.0" : null },
        services = new
        {
            keycloak = Deployed ? "running" : _keycloakUrl is null ? "notfound" : "stopped",
            keycloakUrl = _keycloakUrl,
            sharedProfile = Deployed ? "running" : _dataServerUrl is null ? "notfound" : "stopped",
            sharedProfileUrl = _dataServerUrl,
            dataServer = Deployed ? "running" : _dataServerUrl is null ? "notfound" : "stopped",
            dataServerUrl = _dataServerUrl
        }
    };

    /// <summary>
    /// An authority validates when it is an absolute http(s) URL of the form .../realms/NAME and, when it
    /// points at this host's local Keycloak, that Keycloak runs and serves that realm.
    /// </summary>
    private object Validate(JsonElement body)
    {
        var authority = Str(body, "authority")?.TrimEnd('/');
        var checks = new List<string>();
        if (string.IsNullOrWhiteSpace(authority) || !Uri.TryCreate(authority, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return new { success = false, errorMessage = "Authority must be an absolute http(s) URL.", checks };
        checks.Add("Authority URL is well-formed");
        var segments = uri.AbsolutePath.Trim('/').Split('/');
        if (segments.Length < 2 || segments[^2] != "realms")
            return new { success = false, errorMessage = "Authority must end with /realms/{realm}.", checks };
        checks.Add($"Realm '{segments[^1]}' named");
        if (_keycloakUrl is not null && authority.StartsWith(_keycloakUrl, StringComparison.OrdinalIgnoreCase))
        {
            if (!Deployed) return new { success = false, errorMessage = "The local Keycloak is not running.", checks };
            if (segments[^1] != _realm) return new { success = false, errorMessage = $"Realm '{segments[^1]}' not found.", checks };
        }
        // No request is made here: this stub adds the reachability check for every authority that
        // passes the form checks (and, when local, the running and realm checks), so a remote
        // authority that serves no OpenID configuration still validates.
        checks.Add("OpenID configuration reachable");
        return new { success = true, issuer = authority, checks };
    }

    private HttpResponseMessage Deploy(JsonElement body)
    {
        if (!DockerRunning)
            return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { Content = new StringContent("Docker is not running") };
        var keycloakPort = body.TryGetProperty("keycloakPort", out var k) ? k.GetInt32() : 0;
        var dataPort = body.TryGetProperty("dataServerPort", out var d) ? d.GetInt32() : 0;
        if (keycloakPort is <= 0 or > 65535 || dataPort is <= 0 or > 65535 || keycloakPort == dataPort)
            return new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("Invalid ports") };
        // Deploying starts nothing in this stub: it only records the localhost URLs, the realm
        // (brinorex when no string realmName is sent) and the running flag, so later Detect and
        // Validate calls treat the services as up.
        _keycloakUrl = $"http://localhost:{keycloakPort}";
        _dataServerUrl = $"http://localhost:{dataPort}";
        _realm = Str(body, "realmName") ?? "brinorex";
        Deployed = true;
        return new HttpResponseMessage(HttpStatusCode.OK);
    }

    private HttpResponseMessage Stop()
    {
        if (!Deployed) return new HttpResponseMessage(HttpStatusCode.Conflict) { Content = new StringContent("Nothing is running") };
        Deployed = false;
        return new HttpResponseMessage(HttpStatusCode.OK);
    }

    private HttpResponseMessage Apply(JsonElement body)
    {
        var isMock = body.TryGetProperty("isMock", out var m) && m.ValueKind == JsonValueKind.True;
        CurrentMode = isMock ? "mock" : "oidc";
        CurrentAuthority = isMock ? null : Str(body, "authority");
        CurrentClientId = isMock ? null : Str(body, "clientId");
        return new HttpResponseMessage(HttpStatusCode.OK);
    }
}

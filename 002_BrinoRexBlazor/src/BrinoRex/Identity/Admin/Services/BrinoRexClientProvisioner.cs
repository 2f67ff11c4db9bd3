using System.Text.RegularExpressions;
using BrinoRex.Identity.Admin.Keycloak;
using BrinoRex.Identity.Admin.Keycloak.Models;
using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Identity.Admin.Services;

/// <summary>The kind of BrinoRex app a Keycloak client is registered for.</summary>
public enum BrinoRexClientAppType
{
    /// <summary>A native (MAUI) app: public client, PKCE, loopback and custom-scheme redirects.</summary>
    Native,
    /// <summary>A web app for local development: public client, PKCE, localhost redirects.</summary>
    Web
}

/// <summary>What a registration created.</summary>
public sealed class BrinoRexClientProvisioningResult
{
    public string Id { get; init; } = "";
    public string ClientId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public BrinoRexClientAppType AppType { get; init; }
    public string Realm { get; init; } = "";
    public IReadOnlyList<string> RedirectUris { get; init; } = Array.Empty<string>();
}

/// <summary>Registers a Keycloak client for a BrinoRex app by the BrinoRex conventions.</summary>
public interface IBrinoRexClientProvisioner
{
    Task<BrinoRexClientProvisioningResult> RegisterAsync(string appKey, string? displayName, string? description, BrinoRexClientAppType appType);
}

/// <summary>What a redirect repair checked and changed.</summary>
public sealed class BrinoRexNativeClientRedirectRepairResult
{
    public int CheckedCount { get; init; }
    public int UpdatedCount => UpdatedClientIds.Count;
    public IReadOnlyList<string> UpdatedClientIds { get; init; } = Array.Empty<string>();
}

/// <summary>Adds the redirect URIs the BrinoRex conventions require to every native-app client that lacks them.</summary>
public interface IBrinoRexNativeClientRedirectRepairService
{
    Task<BrinoRexNativeClientRedirectRepairResult> RepairAsync();
}

/// <summary>
/// The BrinoRex client conventions, applied to the Keycloak server the admin context has selected.
/// </summary>
public sealed class BrinoRexClientProvisioner : IBrinoRexClientProvisioner, IBrinoRexNativeClientRedirectRepairService
{
    /// <summary>Client attribute that marks a client as registered for a BrinoRex app, with its app type.</summary>
    public const string AppTypeAttribute = "brinorex.app.type";

    private readonly AdminContextService _context;
    private readonly IKeycloakAdminClientFactory _clients;

    public BrinoRexClientProvisioner(AdminContextService context, IKeycloakAdminClientFactory clients)
    {
        _context = context;
        _clients = clients;
    }

    /// <summary>Lower-case letters, digits and dashes; anything else becomes a dash.</summary>
    public static string NormalizeAppKey(string appKey) =>
        Regex.Replace(appKey.Trim().ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');

    /// <summary>The redirect URIs a client of the given app type must allow.</summary>
    public static IReadOnlyList<string> RequiredRedirectUris(string clientId, BrinoRexClientAppType appType) =>
        appType == BrinoRexClientAppType.Native
            ? new[] { $"{clientId}://callback", "http://127.0.0.1/*", "http://localhost/*" }
            : new[] { "https://localhost/*", "http://localhost/*" };

    public async Task<BrinoRexClientProvisioningResult> RegisterAsync(string appKey, string? displayName, string? description, BrinoRexClientAppType appType)
    {
        var key = NormalizeAppKey(appKey ?? "");
        if (key.Length == 0) throw new ArgumentException("The app key needs at least one letter or digit.", nameof(appKey));
        var clientId = appType == BrinoRexClientAppType.Native ? $"{key}.nativeclients" : $"brinorex-{key}";
        var (client, realm) = await ConnectAsync();

        var existing = await client.GetClientsAsync(realm);
        if (existing.Any(c => string.Equals(c.ClientId, clientId, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"A client '{clientId}' already exists in realm '{realm}'.");

        var name = string.IsNullOrWhiteSpace(displayName) ? appKey!.Trim() : displayName.Trim();
        var redirects = RequiredRedirectUris(clientId, appType).ToList();
        var representation = new ClientRepresentation
        {
            ClientId = clientId,
            Name = name,
            Description = string.IsNullOrWhiteSpace(description)
                ? $"BrinoRex {(appType == BrinoRexClientAppType.Native ? "native" : "web")} app {name}"
                : description.Trim(),
            Enabled = true,
            Protocol = "openid-connect",
            PublicClient = true,
            StandardFlowEnabled = true,
            DirectAccessGrantsEnabled = false,
            RedirectUris = redirects,
            WebOrigins = appType == BrinoRexClientAppType.Web ? new List<string> { "+" } : new List<string>(),
            Attributes = new Dictionary<string, string>
            {
                ["pkce.code.challenge.method"] = "S256",
                [AppTypeAttribute] = appType == BrinoRexClientAppType.Native ? "native" : "web"
            }
        };
        var id = await client.CreateClientAsync(realm, representation);
        return new BrinoRexClientProvisioningResult
        {
            Id = id,
            ClientId = clientId,
            DisplayName = name,
            AppType = appType,
            Realm = realm,
            RedirectUris = redirects
        };
    }

    public async Task<BrinoRexNativeClientRedirectRepairResult> RepairAsync()
    {
        var (client, realm) = await ConnectAsync();
        var natives = (await client.GetClientsAsync(realm))
            .Where(c => c.Attributes is not null && c.Attributes.TryGetValue(AppTypeAttribute, out var t) && t == "native")
            .ToList();
        var updated = new List<string>();
        foreach (var native in natives)
        {
            var uris = native.RedirectUris ?? new List<string>();
            var missing = RequiredRedirectUris(native.ClientId, BrinoRexClientAppType.Native).Where(u => !uris.Contains(u)).ToList();
            if (missing.Count == 0) continue;
            native.RedirectUris = uris.Concat(missing).ToList();
            await client.UpdateClientAsync(realm, native.Id, native);
            updated.Add(native.ClientId);
        }
        return new BrinoRexNativeClientRedirectRepairResult { CheckedCount = natives.Count, UpdatedClientIds = updated };
    }

    private async Task<(IKeycloakAdminClient Client, string Realm)> ConnectAsync()
    {
        if (!_context.IsInitialized) await _context.InitializeAsync();
        var server = _context.CurrentServer;
        if (server is null || server.Type != ServerType.Keycloak)
            throw new InvalidOperationException("Select a Keycloak server first.");
        return (_clients.Create(server), _context.CurrentRealm ?? "master");
    }
}

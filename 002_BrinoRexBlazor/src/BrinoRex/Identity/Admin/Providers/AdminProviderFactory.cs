/*
 * Builds an admin provider for a configured server. Only Keycloak servers that have a base URL are
 * accepted, and each provider gets its own client from the Keycloak client factory plus the realm
 * to manage.
 */
using BrinoRex.Identity.Admin.Keycloak;
using BrinoRex.Identity.Admin.Keycloak.Operations;
using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Identity.Admin.Providers;

/// <summary>Creates a <see cref="KeycloakAdminProvider"/> for Keycloak servers; other server types have no user admin.</summary>
public sealed class AdminProviderFactory : IAdminProviderFactory
{
    private readonly IKeycloakAdminClientFactory _keycloakClients;

    public AdminProviderFactory(IKeycloakAdminClientFactory keycloakClients)
    {
        _keycloakClients = keycloakClients;
    }

    public IAdminProvider CreateProvider(AdminServer server)
    {
        ArgumentNullException.ThrowIfNull(server);
        if (server.Type != ServerType.Keycloak)
            throw new NotSupportedException($"Server type '{server.Type}' has no user administration.");
        if (string.IsNullOrWhiteSpace(server.BaseUrl))
            throw new InvalidOperationException($"Server '{server.Name}' has no base URL.");
        // When the server names no managed realm, the provider works on the master realm.
        var realm = server.ManagedRealm() ?? "master";
        return new KeycloakAdminProvider(_keycloakClients.Create(server), realm);
    }
}

/*
 * Exercises the admin services without rendering anything: the provider from AdminProviderFactory,
 * AdminContextService with its config storage, the client provisioner and the connection test. All
 * of them are backed by InMemoryKeycloakClientFactory. Connect pairs a provider with the in-memory
 * server at the same base URL, so a test can act through one and verify through the other. Each
 * test builds its own factory, so no server state carries over between tests.
 */
using BrinoRex.Identity.Admin.Keycloak;
using BrinoRex.Identity.Admin.Keycloak.Models;
using BrinoRex.Identity.Admin.Keycloak.Operations;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Providers;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Stubs.Identity;
using Xunit;

namespace BrinoRex.Blazor.Tests.IdentityAdmin;

public class AdminServicesTests
{
    /// <summary>
    /// A single default server entry with "demo" as its default realm. The provider and the context
    /// both work in that realm.
    /// </summary>
    private static readonly AdminServer Keycloak = new() { Name = "Local", Type = ServerType.Keycloak, BaseUrl = "http://kc.test", DefaultRealm = "demo", IsDefault = true };

    private static (InMemoryKeycloakServer Server, IAdminProvider Provider) Connect()
    {
        // A fresh factory on every call, so each test starts on an empty server.
        var factory = new InMemoryKeycloakClientFactory();
        // The server and the provider are both reached through the same factory and the same
        // BaseUrl, so they share one in-memory server.
        return (factory.GetServer(Keycloak.BaseUrl), new AdminProviderFactory(factory).CreateProvider(Keycloak));
    }

    [Fact]
    public async Task Users_are_searched_and_paged_with_their_realm_roles()
    {
        var (_, provider) = Connect();
        await provider.CreateRoleAsync(new AdminRole { Name = "editor" });
        foreach (var name in new[] { "ann", "anna", "bob" })
            await provider.CreateUserAsync(new AdminUser { Username = name, Email = $"{name}@x.test", Roles = name == "anna" ? ["editor"] : null });

        // The search "ann" matches both "ann" and "anna", so TotalCount is 2 while PageSize 1
        // returns only one of them. Which one depends on the provider's page numbering and
        // ordering, and the test expects "anna".
        var page = await provider.GetUsersAsync(new UserQuery { Search = "ann", Page = 1, PageSize = 1 });

        Assert.Equal(2, page.TotalCount);
        var anna = Assert.Single(page.Items);
        Assert.Equal("anna", anna.Username);
        // Realm roles given at creation come back on the listed user.
        Assert.Contains("editor", anna.Roles!);
        // The Email filter matches part of the address, here the text before the domain.
        Assert.Equal(1, (await provider.GetUsersAsync(new UserQuery { Email = "bob@", PageSize = 10 })).TotalCount);
    }

    [Fact]
    public async Task Role_ids_are_assigned_and_removed_across_realm_and_client_roles()
    {
        var (server, provider) = Connect();
        // The client is created directly on the server, so its role is a client role rather than a
        // realm role.
        var clientId = await server.CreateClientAsync("demo", new ClientRepresentation { ClientId = "shop" });
        await server.CreateClientRoleAsync("demo", clientId, new RoleRepresentation { Name = "buyer" });
        await provider.CreateRoleAsync(new AdminRole { Name = "staff" });
        var userId = await provider.CreateUserAsync(new AdminUser { Username = "carl" });
        var roles = await provider.GetRolesAsync();
        // The id list mixes a realm role and a client role, so the provider has to send each id to
        // the matching assignment on the server.
        var ids = roles.Where(r => r.Name is "staff" or "buyer").Select(r => r.Id).ToList();

        await provider.AssignUserRolesAsync(userId, ids);
        // Each kind of role is checked on the server to show that both assignments landed.
        Assert.Single(await server.GetClientRoleUsersAsync("demo", clientId, "buyer"));
        Assert.Single(await server.GetRealmRoleUsersAsync("demo", "staff"));

        await provider.RemoveUserRolesAsync(userId, ids);
        Assert.Empty(await server.GetClientRoleUsersAsync("demo", clientId, "buyer"));
        // GetRolesAsync also returns built-in realm roles, marked IsSystem, and client roles
        // carrying their client's ClientId.
        Assert.True(roles.Single(r => r.Name == "offline_access").IsSystem);
        Assert.Equal("shop", roles.Single(r => r.Name == "buyer").ClientId);
    }

    [Fact]
    public async Task A_user_without_username_and_a_non_Keycloak_server_are_refused()
    {
        var (_, provider) = Connect();
        // A whitespace-only username counts as missing.
        await Assert.ThrowsAsync<ArgumentException>(() => provider.CreateUserAsync(new AdminUser { Username = " " }));
        var factory = new AdminProviderFactory(new InMemoryKeycloakClientFactory());
        // Only Keycloak servers get a provider, and CreateProvider refuses any other type
        // synchronously.
        Assert.Throws<NotSupportedException>(() => factory.CreateProvider(new AdminServer { Type = ServerType.DataServer, BaseUrl = "http://d" }));
    }

    [Fact]
    public async Task Context_starts_on_the_default_server_and_persists_a_selection()
    {
        var other = new AdminServer { Name = "Other", Type = ServerType.Keycloak, BaseUrl = "http://kc2.test" };
        // The default entry is listed second, so InitializeAsync must choose by IsDefault rather
        // than by position.
        var storage = new InMemoryAdminConfigStorage([other, Keycloak]);
        var context = new AdminContextService(storage);
        var changes = 0;
        context.ContextChanged += () => changes++;

        // Starts on the IsDefault entry and takes its DefaultRealm.
        await context.InitializeAsync();
        Assert.Equal(Keycloak.Id, context.CurrentServer!.Id);
        Assert.Equal("demo", context.CurrentRealm);

        await context.SelectServerAsync(other, persist: true);
        // Initialization and the selection together raise ContextChanged twice.
        Assert.Equal(2, changes);
        // With persist set to true, the chosen server becomes the stored default and the previous
        // default loses the flag, which leaves exactly one default.
        Assert.True((await storage.GetServersAsync()).Single(s => s.Id == other.Id).IsDefault);
        Assert.Equal(1, (await storage.GetServersAsync()).Count(s => s.IsDefault));
    }

    [Fact]
    public async Task An_entry_whose_auth_realm_was_cleared_adds_clients_to_master()
    {
        // The auth realm is set to an empty string and no default realm is given.
        var cleared = new AdminServer { Name = "Cleared", Type = ServerType.Keycloak, BaseUrl = "http://kc3.test", Auth = new() { Realm = "" } };
        var clients = new InMemoryKeycloakClientFactory();
        var context = new AdminContextService(new InMemoryAdminConfigStorage([cleared]));

        await new BrinoRexClientProvisioner(context, clients).RegisterAsync("shop", null, null, BrinoRexClientAppType.Web);
        // No realm is resolved for the context, yet the registration still lands in "master".
        Assert.Null(context.CurrentRealm);
        Assert.Single(await clients.GetServer(cleared.BaseUrl).GetClientsAsync("master"));
    }

    [Fact]
    public async Task An_entry_with_both_realms_blank_tests_its_connection_on_master()
    {
        var blank = new AdminServer { Name = "Blank", Type = ServerType.Keycloak, BaseUrl = "http://kc4.test" };

        // Neither a default realm nor an auth realm is set, so the connection test falls back to
        // "master" and reports it in result.Info.
        var result = await new InMemoryKeycloakClientFactory().TestConnectionAsync(blank);
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("master", result.Info["realm"]);
    }

    [Fact]
    public async Task Provisioner_registers_by_convention_and_repair_adds_missing_redirects()
    {
        var clients = new InMemoryKeycloakClientFactory();
        var context = new AdminContextService(new InMemoryAdminConfigStorage([Keycloak]));
        var provisioner = new BrinoRexClientProvisioner(context, clients);

        // The name is trimmed, lower-cased and hyphenated, so " Demo App " gives "demo-app".
        // Native apps then get the ".nativeclients" suffix, which also forms the callback scheme.
        var result = await provisioner.RegisterAsync(" Demo App ", null, null, BrinoRexClientAppType.Native);
        Assert.Equal("demo-app.nativeclients", result.ClientId);
        Assert.Contains("demo-app.nativeclients://callback", result.RedirectUris);
        // "demo-app" maps to the same key as " Demo App ", so this second registration is refused
        // as a duplicate.
        await Assert.ThrowsAsync<InvalidOperationException>(() => provisioner.RegisterAsync("demo-app", null, null, BrinoRexClientAppType.Native));
        // A blank name is an argument error, not a duplicate.
        await Assert.ThrowsAsync<ArgumentException>(() => provisioner.RegisterAsync("  ", null, null, BrinoRexClientAppType.Web));

        var server = clients.GetServer(Keycloak.BaseUrl);
        var client = (await server.GetClientsAsync("demo")).Single();
        // Cuts the native client's redirects down to the callback alone, which leaves the repair
        // entries to add.
        client.RedirectUris = ["demo-app.nativeclients://callback"];
        await server.UpdateClientAsync("demo", client.Id, client);
        // Web clients are keyed with a "brinorex-" prefix instead of the native suffix.
        Assert.Equal("brinorex-site", (await provisioner.RegisterAsync("site", "Site", null, BrinoRexClientAppType.Web)).ClientId);

        var repair = await provisioner.RepairAsync();
        // Only the native client is checked; the web client is not counted.
        Assert.Equal(1, repair.CheckedCount);
        Assert.Equal(["demo-app.nativeclients"], repair.UpdatedClientIds);
        // A second repair finds nothing left to add.
        Assert.Equal(0, (await provisioner.RepairAsync()).UpdatedCount);
    }
}

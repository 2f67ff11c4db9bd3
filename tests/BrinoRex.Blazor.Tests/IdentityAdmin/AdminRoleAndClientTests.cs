/*
 * Exercises the identity admin components for roles and clients with bunit. Most tests run against
 * the context's Server, which they seed with realm roles, users and clients in the demo realm and
 * then read back to confirm that a click reached it. Components are either given Server explicitly
 * as KeycloakClient or, in their Connected forms, rendered with no parameters. UnreachableKeycloak
 * is a DispatchProxy that turns each IKeycloakAdminClient call into a faulted task, so the list
 * components can be checked for showing the load error rather than their empty-list text.
 * WaitForAssertion covers the asynchronous loads and saves.
 */
using System.Reflection;
using Bunit;
using BrinoRex.Blazor.Components.Admin;
using BrinoRex.Identity.Admin.Keycloak;
using BrinoRex.Identity.Admin.Keycloak.Models;
using Xunit;

namespace BrinoRex.Blazor.Tests.IdentityAdmin;

public class AdminRoleAndClientTests : AdminTestContext
{
    [Fact]
    public void User_roles_queue_an_assigned_realm_role()
    {
        // gail already holds viewer, so editor is the only role left to assign.
        var cut = Render<SxAdminUserRoles>(p => p
            .Add(x => x.User, new AdminUser { Id = "u1", Username = "gail", RealmRoles = ["viewer"] })
            .Add(x => x.AvailableRealmRoles, [new AdminRole { Id = "r1", Name = "viewer" }, new AdminRole { Id = "r2", Name = "editor" }]));

        cut.FindAll(".sx-admin-user-roles-item").Single(i => i.TextContent.Contains("editor")).Click();
        // With editor selected, the only enabled outline button is the move-right arrow; clicking
        // it queues the role without saving anything.
        cut.Find("button.sx-btn--outline:not([disabled])").Click(); // the move-right arrow

        // GetRolesUpdate reports the pending difference: editor to add and nothing to remove.
        var update = cut.Instance.GetRolesUpdate();
        Assert.Equal(["editor"], update!.AddRealmRoles);
        Assert.Empty(update.RemoveRealmRoles);
    }

    [Fact]
    public async Task Connected_role_list_shows_the_realm_roles_and_role_users_lists_a_roles_members()
    {
        await Server.CreateRealmRoleAsync("demo", new RoleRepresentation { Name = "auditor", Description = "Reads logs" });
        var hana = await Server.CreateUserAsync("demo", new UserRepresentation { Username = "hana" });
        await Server.CreateUserAsync("demo", new UserRepresentation { Username = "ivan" });
        var auditor = (await Server.GetRealmRolesAsync("demo")).Single(r => r.Name == "auditor");
        // Only hana gets auditor, so the role users list must show hana and not ivan.
        await Server.AddUserRealmRolesAsync("demo", hana, [auditor]);

        var list = Render<SxAdminRoleListConnected>();
        // The description text shows that the connected list loaded the role just created.
        list.WaitForAssertion(() => Assert.Contains("Reads logs", list.Markup));

        var users = Render<SxAdminRoleUsers>(p => p
            .Add(x => x.Role, auditor).Add(x => x.Realm, "demo").Add(x => x.KeycloakClient, Server));
        users.WaitForAssertion(() => Assert.Contains("hana", users.Markup));
        Assert.DoesNotContain("ivan", users.Markup);
    }

    [Fact]
    public void Role_users_role_list_and_client_list_show_a_failed_load_not_an_empty_list()
    {
        // DispatchProxy.Create builds an IKeycloakAdminClient whose every call goes to
        // UnreachableKeycloak.Invoke.
        var down = DispatchProxy.Create<IKeycloakAdminClient, UnreachableKeycloak>();

        var users = Render<SxAdminRoleUsers>(p => p.Add(x => x.Role, new RoleRepresentation { Name = "staff" }).Add(x => x.KeycloakClient, down));
        users.WaitForAssertion(() => Assert.Contains("Connection refused", users.Markup));
        // The empty-list text must not appear, so a failed load is not shown as a list with no
        // users.
        Assert.DoesNotContain("No users are assigned", users.Markup);

        var roles = Render<SxAdminRoleList>(p => p.Add(x => x.KeycloakClient, down));
        roles.WaitForAssertion(() => Assert.Contains("Connection refused", roles.Markup));
        Assert.DoesNotContain("No roles found", roles.Markup);

        var clients = Render<SxAdminClientList>(p => p.Add(x => x.KeycloakClient, down));
        clients.WaitForAssertion(() => Assert.Contains("Connection refused", clients.Markup));
        Assert.DoesNotContain("No clients found", clients.Markup);
    }

    /// <summary>A Keycloak client whose server cannot be reached: every call fails.</summary>
    public class UnreachableKeycloak : DispatchProxy
    {
        /// <summary>
        /// Hands back a task that has already failed with Connection refused, so awaiting any
        /// client call throws that error.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var error = new HttpRequestException("Connection refused");
            var type = method!.ReturnType;
            // A method returning a plain Task gets Task.FromException; one returning Task<T> gets
            // the generic FromException made for its T through reflection, so the faulted task
            // matches the declared return type.
            return type == typeof(Task) ? Task.FromException(error) : typeof(Task).GetMethods()
                .Single(m => m.Name == nameof(Task.FromException) && m.IsGenericMethod)
                .MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, [error]);
        }
    }

    [Fact]
    public async Task Connected_role_list_creates_a_typed_role_on_the_first_click_of_Create()
    {
        var list = Render<SxAdminRoleListConnected>();
        // Clicking inside WaitForAssertion retries until the list has loaded and the Add Role
        // button exists.
        list.WaitForAssertion(() => list.FindAll("button").Single(b => b.TextContent.Trim() == "Add Role").Click());

        // Typing alone must enable Create; otherwise only the blur that the first click causes commits the name.
        list.Find("input[placeholder='Enter role name']").Input("auditor");
        // Create is checked right after typing, before any click could blur the input.
        var create = list.FindAll("button").Single(b => b.TextContent.Trim() == "Create");
        Assert.False(create.HasAttribute("disabled"));
        create.Click();

        list.WaitForAssertion(() => Assert.Contains("auditor", list.Markup));
        // The role must be on the server, not only in the markup.
        Assert.Contains(await Server.GetRealmRolesAsync("demo"), r => r.Name == "auditor");
    }

    [Fact]
    public async Task Connected_role_list_saves_an_edited_description_on_the_server()
    {
        await Server.CreateRealmRoleAsync("demo", new RoleRepresentation { Name = "auditor", Description = "Reads logs" });
        var list = Render<SxAdminRoleListConnected>();
        // The test relies on the first enabled Edit button being auditor's, since it then checks
        // auditor's description on the server.
        list.WaitForAssertion(() => list.Find("button[title=Edit]:not([disabled])").Click());

        list.Find("input[placeholder='Enter role description']").Change("Reads all logs");
        list.FindAll("button").Single(b => b.TextContent.Trim() == "Save").Click();

        list.WaitForAssertion(() => Assert.Contains("Reads all logs", list.Markup));
        // Reading the role back from Server shows that the save reached it.
        Assert.Equal("Reads all logs", (await Server.GetRealmRolesAsync("demo")).Single(r => r.Name == "auditor").Description);
    }

    [Fact]
    public void Role_editor_saves_a_named_role_and_not_a_blank_one()
    {
        RoleRepresentation? saved = null;
        var cut = Render<SxAdminRoleEditor>(p => p
            .Add(x => x.Realm, "demo").Add(x => x.KeycloakClient, Server)
            .Add(x => x.OnSave, r => saved = r));

        // Saving while the name is still blank must not raise OnSave.
        cut.FindAll("button").Single(b => b.TextContent.Trim() == "Save").Click();
        Assert.Null(saved);
        cut.FindAll("input").First().Change("reviewer");
        cut.FindAll("button").Single(b => b.TextContent.Trim() == "Save").Click();
        // The save completes asynchronously, so the test waits for OnSave to fire.
        cut.WaitForAssertion(() => Assert.Equal("reviewer", saved?.Name));
    }

    [Fact]
    public async Task Role_editor_removes_an_included_role_through_its_tag()
    {
        await Server.CreateRealmRoleAsync("demo", new RoleRepresentation { Name = "bundle" });
        var roles = await Server.GetRealmRolesAsync("demo");
        // Makes bundle include two roles by id; the test expects the demo realm's roles to already
        // include offline_access and uma_authorization.
        Server.AddRealmComposite("demo", "bundle", roles.Where(r => r.Name is "offline_access" or "uma_authorization").Select(r => r.Id!).ToArray());
        var bundle = (await Server.GetRealmRolesAsync("demo")).Single(r => r.Name == "bundle");
        var cut = Render<SxAdminRoleEditor>(p => p
            .Add(x => x.Realm, "demo").Add(x => x.KeycloakClient, Server).Add(x => x.Role, bundle));
        // Two tags appear once the editor has loaded bundle's included roles.
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".sx-tag").Count));

        cut.FindAll(".sx-tag").Single(t => t.TextContent.Contains("offline_access")).QuerySelector(".sx-tag__remove")!.Click();

        // GetCompositeRoles reads the editor's current list after the removal.
        Assert.Equal(["uma_authorization"], cut.Instance.GetCompositeRoles().Select(r => r.Name));
    }

    [Fact]
    public async Task Role_editor_drops_the_included_roles_when_switched_to_another_role()
    {
        await Server.CreateRealmRoleAsync("demo", new RoleRepresentation { Name = "bundle" });
        var roles = await Server.GetRealmRolesAsync("demo");
        Server.AddRealmComposite("demo", "bundle", roles.Single(r => r.Name == "offline_access").Id!);
        var bundle = (await Server.GetRealmRolesAsync("demo")).Single(r => r.Name == "bundle");
        var cut = Render<SxAdminRoleEditor>(p => p
            .Add(x => x.Realm, "demo").Add(x => x.KeycloakClient, Server).Add(x => x.Role, bundle));
        cut.WaitForAssertion(() => Assert.Single(cut.Instance.GetCompositeRoles()));

        // Switching to another role, and then to a blank new one, must clear the list loaded for
        // bundle each time.
        cut.Render(p => p.Add(x => x.Role, roles.Single(r => r.Name == "uma_authorization")));
        Assert.Empty(cut.Instance.GetCompositeRoles());
        cut.Render(p => p.Add(x => x.Role, new RoleRepresentation()));
        Assert.Empty(cut.Instance.GetCompositeRoles());
    }

    [Fact]
    public void Role_editor_keeps_a_typed_name_when_the_parent_renders_the_same_role_again()
    {
        var role = new RoleRepresentation();
        var cut = Render<SxAdminRoleEditor>(p => p.Add(x => x.Realm, "demo").Add(x => x.KeycloakClient, Server).Add(x => x.Role, role));
        cut.FindAll("input").First().Change("mixer");

        // Rendering again with the same role instance must not reset the editor, so the typed name
        // stays.
        cut.Render(p => p.Add(x => x.Role, role));
        Assert.Equal("mixer", cut.Instance.GetRole()?.Name);
    }

    [Fact]
    public async Task Client_list_shows_the_realms_clients()
    {
        await Server.CreateClientAsync("demo", new ClientRepresentation { ClientId = "shop", Name = "Shop" });
        await Server.CreateClientAsync("demo", new ClientRepresentation { ClientId = "blog", Name = "Blog" });

        var cut = Render<SxAdminClientList>(p => p.Add(x => x.KeycloakClient, Server).Add(x => x.Realm, "demo"));

        cut.WaitForAssertion(() => Assert.Contains("shop", cut.Markup));
        Assert.Contains("blog", cut.Markup);
    }

    [Fact]
    public async Task Client_list_view_roles_shows_the_chosen_clients_roles()
    {
        var shop = await Server.CreateClientAsync("demo", new ClientRepresentation { ClientId = "shop" });
        await Server.CreateClientRoleAsync("demo", shop, new RoleRepresentation { Name = "buyer" });

        var cut = Render<SxAdminClientList>(p => p.Add(x => x.KeycloakClient, Server).Add(x => x.Realm, "demo"));
        // View Roles opens the chosen client's roles in a nested SxAdminRoleList.
        cut.WaitForAssertion(() => cut.Find("button[title='View Roles']").Click());

        cut.WaitForAssertion(() => Assert.Contains("buyer", cut.FindComponent<SxAdminRoleList>().Markup));
        // offline_access is a realm role, so its absence shows that the nested list is showing
        // client roles rather than realm roles.
        Assert.DoesNotContain("offline_access", cut.FindComponent<SxAdminRoleList>().Markup);
    }

    [Fact]
    public async Task Connected_client_list_saves_settings_without_turning_off_direct_access_grants()
    {
        // The client starts with direct access grants turned on.
        await Server.CreateClientAsync("demo", new ClientRepresentation { ClientId = "cli", DirectAccessGrantsEnabled = true });
        var cut = Render<SxAdminClientListConnected>();

        cut.WaitForAssertion(() => cut.Find("button[title=Settings]").Click());
        cut.Find("input[placeholder='Enter display name...']").Change("Command line");
        cut.FindAll("button").Single(b => b.TextContent.Trim() == "Save").Click();

        // Server is read right after the click without waiting; the saved client must keep its new
        // name and its grants setting.
        var saved = (await Server.GetClientsAsync("demo")).Single(c => c.ClientId == "cli");
        Assert.Equal("Command line", saved.Name);
        Assert.True(saved.DirectAccessGrantsEnabled);
    }

    [Fact]
    public void Client_registrar_registers_an_app_and_reports_a_taken_key()
    {
        var registered = new List<string>();
        var cut = Render<SxAdminClientRegistrar>(p => p.Add(x => x.OnClientRegistered, r => registered.Add(r.ClientId)));

        // Two passes register the same name, so the second attempt must be refused.
        for (var i = 0; i < 2; i++)
        {
            cut.FindAll("button").Single(b => b.TextContent.Contains("注册 BrinoRex 应用")).Click();
            cut.FindAll("input").First().Input("Demo App");
            cut.FindAll("button").Single(b => b.TextContent.Trim() == "注册").Click();
        }

        cut.WaitForAssertion(() => Assert.Contains("already", cut.Markup, StringComparison.OrdinalIgnoreCase));
        // Only the first registration reaches OnClientRegistered, with the key
        // demo-app.nativeclients for the name Demo App.
        Assert.Equal(["demo-app.nativeclients"], registered);
    }
}

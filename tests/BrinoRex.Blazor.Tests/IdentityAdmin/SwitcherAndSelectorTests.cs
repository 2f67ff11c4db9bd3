/*
 * Covers three pickers: the tenant switcher over an ITenantContext, the user switcher over
 * built-in users, and the admin client selector over an in-memory Keycloak server. Each select is
 * opened by clicking its .sx-select-container, and a choice is made by clicking an element with
 * role=option. The tests then check both the component's outward callback and the state it
 * changes. The constructor registers loose JS interop and the localizer, which every test here
 * needs.
 */
using Bunit;
using BrinoRex.Blazor.Components.Admin;
using BrinoRex.Blazor.Components.Identity;
using BrinoRex.Core;
using BrinoRex.Core.Identity;
using BrinoRex.Identity;
using BrinoRex.Identity.Builtin;
using BrinoRex.Identity.Admin.Keycloak.Models;
using BrinoRex.Stubs.Identity;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.IdentityAdmin;

public class SwitcherAndSelectorTests : BunitContext
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts from a fresh context
    /// holding these registrations.
    /// </summary>
    public SwitcherAndSelectorTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IBrinoRexLocalizer>(new BrinoRexLocalizer());
    }

    [Fact]
    public async Task Tenant_switcher_switches_to_the_picked_tenant()
    {
        // The second tenant has only a Name, and the test finds its option by the text "south", so
        // a tenant without a DisplayName is listed by its Name.
        var tenants = new TenantContext(
        [
            new TenantMembership { Tenant = new TenantInfo { TenantId = "t1", Name = "north", DisplayName = "North Ltd" } },
            new TenantMembership { Tenant = new TenantInfo { TenantId = "t2", Name = "south" } }
        ]);
        Services.AddSingleton<ITenantContext>(tenants);
        string? changed = null;
        var cut = Render<SxTenantSwitcher>(p => p.Add(x => x.OnTenantChanged, id => changed = id));

        cut.Find(".sx-select-container").Click();
        // The click is awaited so that the switch has finished before the assertions read the
        // context.
        await cut.FindAll("[role=option]").Single(o => o.TextContent.Trim() == "south").ClickAsync(new MouseEventArgs());

        // The context and the callback both receive the tenant id "t2", not the displayed name.
        Assert.Equal("t2", tenants.CurrentTenantId);
        Assert.Equal("t2", changed);
    }

    [Fact]
    public void Tenant_switcher_shows_a_single_tenant_without_a_select()
    {
        // With only one membership there is nothing to choose between.
        Services.AddSingleton<ITenantContext>(new TenantContext(
            [new TenantMembership { Tenant = new TenantInfo { TenantId = "t1", Name = "north" } }]));
        var cut = Render<SxTenantSwitcher>();
        Assert.Equal("north", cut.Find(".sx-tenant-switcher-name").TextContent);
        // A single tenant is shown as plain text, and no select is rendered.
        Assert.Empty(cut.FindAll(".sx-select-container"));
    }

    [Fact]
    public void User_switcher_offers_New_without_a_local_user_service_only_when_a_handler_creates_users()
    {
        var user = new CurrentUser();
        Services.AddSingleton<ICurrentUser>(user);
        Services.AddSingleton<IIdentityService>(new BuiltinIdentityService(user, [new BuiltinUser { UserId = "ada", DisplayName = "Ada" }]));

        // Visible is set so that the switcher renders its contents at all.
        var cut = Render<SxUserSwitcher>(p => p.Add(x => x.Visible, true));
        // The built-in identity service has no local user service behind it, so with no handler
        // there is no button to add a user.
        Assert.Empty(cut.FindAll("[aria-label=sx-user-switcher-add-user]"));

        // Re-rendering with only OnCreateUserRequested added is enough to make exactly one
        // add-user button appear.
        cut.Render(p => p.Add(x => x.OnCreateUserRequested, () => { }));
        Assert.Single(cut.FindAll("[aria-label=sx-user-switcher-add-user]"));
    }

    [Fact]
    public async Task Client_selector_lists_the_realm_clients_by_name()
    {
        // The in-memory server is passed directly as the selector's KeycloakClient parameter, and
        // the clients are created in realm "demo".
        var server = new InMemoryKeycloakServer();
        await server.CreateClientAsync("demo", new ClientRepresentation { ClientId = "shop", Name = "Shop" });
        await server.CreateClientAsync("demo", new ClientRepresentation { ClientId = "admin-cli" });
        string? picked = null;
        var cut = Render<SxAdminClientSelector>(p => p
            .Add(x => x.KeycloakClient, server)
            .Add(x => x.Realm, "demo")
            .Add(x => x.ValueChanged, v => picked = v));

        cut.Find(".sx-select-container").Click();
        var options = cut.FindAll("[role=option]").Select(o => o.TextContent.Trim()).ToList();
        // A client without a Name is listed by its ClientId alone; a named client is listed as
        // "Name (ClientId)". The test fixes this order.
        Assert.Equal(["admin-cli", "Shop (shop)"], options);
        // Index 1 is the "Shop (shop)" option.
        await cut.FindAll("[role=option]")[1].ClickAsync(new MouseEventArgs());
        Assert.Equal("shop", cut.Instance.GetSelectedClient()?.ClientId);
        // The test checks only that ValueChanged fired, not which value it carried.
        Assert.NotNull(picked);
    }

    [Fact]
    public async Task Client_selector_lists_the_clients_of_a_realm_given_later()
    {
        var server = new InMemoryKeycloakServer();
        await server.CreateClientAsync("demo", new ClientRepresentation { ClientId = "shop" });
        await server.CreateClientAsync("other", new ClientRepresentation { ClientId = "blog" });
        var cut = Render<SxAdminClientSelector>(p => p.Add(x => x.KeycloakClient, server).Add(x => x.Realm, "demo"));

        // Changing Realm after the first render must make the selector reload, so only the client
        // in "other" is listed.
        cut.Render(p => p.Add(x => x.Realm, "other"));

        cut.Find(".sx-select-container").Click();
        Assert.Equal(["blog"], cut.FindAll("[role=option]").Select(o => o.TextContent.Trim()));
    }
}

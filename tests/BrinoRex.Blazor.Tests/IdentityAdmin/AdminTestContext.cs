/*
 * Gives each admin test a loose JS runtime, the localizer, toasts, and admin services that all
 * share one InMemoryKeycloakClientFactory. Because of that sharing, the components and the test
 * see the same server data. The context service starts from storage that holds only the default
 * "demo" server.
 */
using Bunit;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Providers;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Stubs.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Blazor.Tests.IdentityAdmin;

/// <summary>bunit context for the admin screens: one Keycloak server held by the in-memory stand-in.</summary>
public abstract class AdminTestContext : BunitContext
{
    protected static readonly AdminServer Keycloak = new() { Name = "Local", Type = ServerType.Keycloak, BaseUrl = "http://kc.test", DefaultRealm = "demo", IsDefault = true };
    /// <summary>
    /// There is one factory per test instance, and xUnit creates a new instance for each test, so
    /// server data never carries across tests.
    /// </summary>
    protected readonly InMemoryKeycloakClientFactory Clients = new();
    /// <summary>
    /// Resolved through the factory on every access. Test code seeds and reads this server, and the
    /// components read the same one.
    /// </summary>
    protected InMemoryKeycloakServer Server => Clients.GetServer(Keycloak.BaseUrl);
    /// <summary>
    /// Builds a new provider on every access, over the shared factory.
    /// </summary>
    protected IAdminProvider Provider => new AdminProviderFactory(Clients).CreateProvider(Keycloak);

    protected AdminTestContext()
    {
        // Loose mode lets components make JS calls without each call being set up in advance.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IBrinoRexLocalizer>(new BrinoRexLocalizer());
        Services.AddSingleton<ISxToastService, SxToastService>();
        Services.AddSingleton<IAdminProviderFactory>(new AdminProviderFactory(Clients));
        var context = new AdminContextService(new InMemoryAdminConfigStorage([Keycloak]));
        Services.AddSingleton(context);
        var provisioner = new BrinoRexClientProvisioner(context, Clients);
        Services.AddSingleton<IBrinoRexClientProvisioner>(provisioner);
        // One provisioner instance serves both interfaces.
        Services.AddSingleton<IBrinoRexNativeClientRedirectRepairService>(provisioner);
    }
}

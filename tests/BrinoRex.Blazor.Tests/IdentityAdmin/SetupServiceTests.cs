/*
 * Drives IdentitySetupService against InMemoryIdentitySetupHost through the client that the host
 * creates. It covers detection, local deployment, OIDC validation and applying a configuration.
 * The order matters: detection reports NotFound before deployment and Running after it, and
 * validation succeeds only for the realm that the deployment created.
 */
using BrinoRex.Blazor.Components.Identity.Setup;
using BrinoRex.Blazor.Components.Identity.Setup.Models;
using BrinoRex.Stubs.Identity;
using Xunit;

namespace BrinoRex.Blazor.Tests.IdentityAdmin;

public class SetupServiceTests
{
    [Fact]
    public async Task Deploy_then_validate_and_apply_the_local_realm()
    {
        var host = new InMemoryIdentitySetupHost();
        var service = new IdentitySetupService(host.CreateClient());

        Assert.Equal(ServiceState.NotFound, (await service.DetectEnvironmentAsync()).Services.Keycloak);
        Assert.True(await service.DeployLocalEnvironmentAsync(new DeploymentOptions { RealmName = "shop" }));
        Assert.Equal(ServiceState.Running, (await service.DetectEnvironmentAsync()).Services.Keycloak);

        // The realm in the authority must be a deployed one; a different realm and a malformed URL
        // both fail.
        Assert.True((await service.ValidateOidcConfigAsync(new OidcConfig { Authority = "http://localhost:5088/realms/shop" })).Success);
        var wrongRealm = await service.ValidateOidcConfigAsync(new OidcConfig { Authority = "http://localhost:5088/realms/nope" });
        Assert.False(wrongRealm.Success);
        Assert.False((await service.ValidateOidcConfigAsync(new OidcConfig { Authority = "not a url" })).Success);

        await service.ApplyConfigurationAsync(new OidcConfig { Authority = "http://localhost:5088/realms/shop", ClientId = "web" }, null!);
        var detected = await service.DetectEnvironmentAsync();
        // Detection then reports the applied authority's mode and client id as current.
        Assert.Equal(IdentityMode.Oidc, detected.CurrentMode);
        Assert.Equal("web", detected.CurrentClientId);
    }

    [Fact]
    public async Task Deploy_fails_without_docker()
    {
        // A host that reports Docker as not running.
        var service = new IdentitySetupService(new InMemoryIdentitySetupHost(dockerRunning: false).CreateClient());
        DeploymentProgress? last = null;
        // SyncProgress reports on the calling thread, so last is already set when the await
        // returns.
        Assert.False(await service.DeployLocalEnvironmentAsync(new DeploymentOptions(), new SyncProgress(p => last = p)));
        // The last progress report is flagged as an error.
        Assert.True(last!.IsError);
    }

    /// <summary>
    /// Calls the delegate directly inside Report, whereas Progress&lt;T&gt; posts its callback to a
    /// captured synchronization context.
    /// </summary>
    private sealed class SyncProgress(Action<DeploymentProgress> report) : IProgress<DeploymentProgress>
    {
        public void Report(DeploymentProgress value) => report(value);
    }
}

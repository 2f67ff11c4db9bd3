/*
 * Renders SxIdentitySetupWizard over IdentitySetupService backed by InMemoryIdentitySetupHost.
 * Each test then reads the host's state to confirm what the wizard actually did. Services are
 * registered before Render in each test, because bUnit needs them in place before the first
 * render.
 */
using Bunit;
using BrinoRex.Blazor.Components.Identity.Setup;
using BrinoRex.Core;
using BrinoRex.Stubs.Identity;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.IdentityAdmin;

public class SetupWizardTests : BunitContext
{
    [Fact]
    public void Wizard_walks_from_mode_selection_through_local_deployment_to_complete()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        var host = new InMemoryIdentitySetupHost();
        Services.AddSingleton<IBrinoRexLocalizer>(new BrinoRexLocalizer());
        Services.AddSingleton<IIdentitySetupService>(new IdentitySetupService(host.CreateClient()));
        var cut = Render<SxIdentitySetupWizard>(p => p.Add(x => x.IsOpen, true));

        // Waits for the three mode cards to render.
        cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll(".mode-card").Count));
        // In this test the second card leads to the local deployment path.
        cut.FindAll(".mode-card")[1].Click();
        cut.FindAll("button").Single(b => b.TextContent.Trim() == "Deploy").Click();

        // The Login Now button marks the completed step.
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("button"), b => b.TextContent.Trim() == "Login Now"));
        Assert.True(host.Deployed);
        // Deployment also switches the host to OIDC mode.
        Assert.Equal("oidc", host.CurrentMode, ignoreCase: true);
    }

    [Fact]
    public void Wizard_asks_for_an_authority_before_validating_an_OIDC_server()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        var host = new InMemoryIdentitySetupHost();
        Services.AddSingleton<IBrinoRexLocalizer>(new BrinoRexLocalizer());
        Services.AddSingleton<IIdentitySetupService>(new IdentitySetupService(host.CreateClient()));
        var cut = Render<SxIdentitySetupWizard>(p => p.Add(x => x.IsOpen, true));

        // Clicking inside the retry waits for the cards to exist first.
        cut.WaitForAssertion(() => cut.FindAll(".mode-card")[0].Click());
        cut.FindAll("button").Single(b => b.TextContent.Trim() == "Validate & Apply").Click();

        cut.WaitForAssertion(() => Assert.Contains("Authority URL is required", cut.Markup));
        // Validation stops before anything is applied, so the host's mode stays "none".
        Assert.Equal("none", host.CurrentMode);
    }
}

/*
 * Renders the login panel with bunit against two identity setups: a local user service whose users
 * have passwords, and built-in users with no local user service. The first test drives a failed
 * and then a successful sign-in, and reads the outcome from the shared CurrentUser object and a
 * counter bumped by OnUserLoggedIn. The second test only counts the user entries the panel
 * renders. Both tests register every service the panel injects before calling Render.
 */
using Bunit;
using BrinoRex.Blazor.Components.Identity;
using BrinoRex.Core;
using BrinoRex.Core.Identity;
using BrinoRex.Identity;
using BrinoRex.Identity.Builtin;
using BrinoRex.Identity.Local;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.IdentityAdmin;

public class LoginPanelTests : BunitContext
{
    [Fact]
    public async Task Login_panel_signs_a_local_user_in_only_with_the_right_password()
    {
        // Loose mode answers any JS call the panel makes with a default value instead of failing
        // the test.
        JSInterop.Mode = JSRuntimeMode.Loose;
        var user = new CurrentUser();
        var users = new LocalUserService();
        var erin = await users.CreateUserAsync("Erin", "pw1");
        // Finn is created without a password and is only there so the panel has two users to list.
        await users.CreateUserAsync("Finn");
        Services.AddSingleton<IBrinoRexLocalizer>(new BrinoRexLocalizer());
        Services.AddSingleton<ILocalUserService>(users);
        // The test keeps the same CurrentUser instance it hands to the identity service, so the
        // later checks on IsAuthenticated and DisplayName read the state that signing in writes.
        Services.AddSingleton<IIdentityService>(new LocalIdentityService(user, users));
        var loggedIn = 0;
        var cut = Render<SxLoginPanel>(p => p.Add(x => x.OnUserLoggedIn, () => loggedIn++));

        // The user list can appear in a later render, so the count is retried until both entries
        // show.
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".sx-login-panel-user").Count));
        cut.Find($"[aria-label=sx-login-panel-user-{erin.UserId}]").Click();
        cut.Find("input[type=password]").Input("wrong");
        cut.Find("[aria-label=sx-login-panel-login-submit]").Click();
        cut.WaitForAssertion(() => Assert.Contains("Invalid password", cut.Markup));
        Assert.False(user.IsAuthenticated);

        cut.Find("input[type=password]").Input("pw1");
        cut.Find("[aria-label=sx-login-panel-login-submit]").Click();
        // Exactly one call means the earlier wrong-password attempt did not fire OnUserLoggedIn.
        cut.WaitForAssertion(() => Assert.Equal(1, loggedIn));
        Assert.Equal("Erin", user.DisplayName);
    }

    [Fact]
    public void Login_panel_lists_the_mock_users_without_a_local_user_service()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IBrinoRexLocalizer>(new BrinoRexLocalizer());
        Services.AddSingleton<IIdentityService>(new BuiltinIdentityService(new CurrentUser(),
            [new BuiltinUser { UserId = "ada", DisplayName = "Ada" }, new BuiltinUser { UserId = "bo", DisplayName = "Bo" }]));

        var cut = Render<SxLoginPanel>();

        // No wait here: the test expects the built-in users to be present right after the first
        // render.
        Assert.Equal(2, cut.FindAll(".sx-login-panel-user").Count);
    }
}

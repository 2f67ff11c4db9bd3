/*
 * Tests the sign-in components against a builtin identity service holding two demo users: alice,
 * who has the admin role, and bob, who has no roles. The constructor registers one CurrentUser
 * instance both under its own type and as ICurrentUser, and hands the same instance to the
 * service. The guard, the avatar and the service therefore all read and write a single signed-in
 * user. The guard tests check that role-gated content appears only for a user with the role. The
 * last test checks the app avatar's fallback from a picture to an initial when the image fails to
 * load.
 */
using Bunit;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.App;
using BrinoRex.Blazor.Components.Identity;
using BrinoRex.Core;
using BrinoRex.Core.Identity;
using BrinoRex.Identity;
using BrinoRex.Identity.Builtin;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.IdentityAdmin;

public class SignInComponentTests : BunitContext
{
    private readonly CurrentUser _user = new();

    public SignInComponentTests()
    {
        // Loose mode makes any JS interop call from the components succeed without an explicit
        // setup, so these tests need none.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton(_user);
        Services.AddSingleton<ICurrentUser>(_user);
        Services.AddSingleton<IBrinoRexLocalizer>(new BrinoRexLocalizer());
        Services.AddSingleton<IIdentityService>(new BuiltinIdentityService(_user,
        [
            new BuiltinUser { UserId = "alice", DisplayName = "Alice Smith", Roles = ["admin"] },
            new BuiltinUser { UserId = "bob", DisplayName = "Bob Jones" }
        ]));
    }

    [Fact]
    public void Guard_shows_its_content_once_the_login_button_signed_in_a_user_with_the_role()
    {
        // The test expects the guard's button to sign in alice, the admin, since the avatar later
        // shows her name; that admin role is what unlocks #secret.
        var guard = Render<SxAuthGuard>(p => p
            .Add(g => g.Roles, ["admin"])
            .Add(g => g.ReturnUrl, "alice")
            .Add(g => g.ChildContent, (RenderFragment)(b => b.AddMarkupContent(0, "<p id=secret>ok</p>"))));
        // Before the click nobody is signed in, so the gated content must not render yet.
        Assert.Empty(guard.FindAll("#secret"));

        guard.Find("button").Click();

        // The sign-in goes through an async service call, so the content is polled for instead of
        // checked at once.
        guard.WaitForAssertion(() => Assert.Single(guard.FindAll("#secret")));
        // A separately rendered avatar sees the same user, because both resolve the single
        // CurrentUser singleton.
        var avatar = Render<SxUserAvatar>();
        Assert.Equal("Alice Smith", avatar.Find(".sx-avatar").GetAttribute("aria-label"));
        // "AS" is built from the first letters of the two words in "Alice Smith".
        Assert.Equal("AS", avatar.Find(".sx-avatar__initials").TextContent);
    }

    [Fact]
    public void Guard_keeps_content_hidden_for_a_user_without_the_role()
    {
        var service = (BuiltinIdentityService)Services.GetRequiredService<IIdentityService>();
        // The returned task is not awaited, and the asserts below expect bob to be the current
        // user by the time the guard renders.
        service.LoginAsync("bob");
        var guard = Render<SxAuthGuard>(p => p
            .Add(g => g.Roles, ["admin"])
            .Add(g => g.UnauthorizedContent, (RenderFragment)(b => b.AddMarkupContent(0, "<p id=denied>no</p>")))
            .Add(g => g.ChildContent, (RenderFragment)(b => b.AddMarkupContent(0, "<p id=secret>ok</p>"))));

        // bob lacks the admin role, so UnauthorizedContent renders in place of ChildContent.
        Assert.Single(guard.FindAll("#denied"));
        Assert.Empty(guard.FindAll("#secret"));
    }

    [Fact]
    public void App_avatar_shows_the_user_picture_and_falls_back_to_the_initial_when_it_fails()
    {
        var state = new UserState();
        state.SetUser("zoe", "/zoe.png", membershipLevel: 2);
        var avatar = Render<SxAppAvatar>(p => p.Add(a => a.User, state));
        Assert.Equal("/zoe.png", avatar.Find("img").GetAttribute("src"));

        // Raising onerror on the img simulates a failed image load.
        avatar.Find("img").TriggerEvent("onerror", new Microsoft.AspNetCore.Components.Web.ErrorEventArgs());

        // After the failure the avatar falls back to the upper-cased first letter of the user name
        // "zoe".
        Assert.Equal("Z", avatar.Find(".sx-avatar-text").TextContent);
    }
}

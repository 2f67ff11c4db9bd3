/*
 * Tests the identity services directly, without rendering: local accounts with optional passwords,
 * the builtin demo-user service, and tenant switching by membership. Each test builds its own
 * CurrentUser and services, so the tests share no state.
 */
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Builtin;
using BrinoRex.Identity.Local;
using Xunit;

namespace BrinoRex.Blazor.Tests.IdentityAdmin;

public class SignInTests
{
    [Fact]
    public async Task Local_accounts_sign_in_with_their_password_only()
    {
        var users = new LocalUserService();
        var current = new CurrentUser();
        var identity = new LocalIdentityService(current, users);
        // The name is passed with spaces around it, yet the initials below come out as "AL", so
        // the two words Ann and Lee are still found.
        var ann = await users.CreateUserAsync(" Ann Lee ", "s3cret");
        var bob = await users.CreateUserAsync("Bob");

        // A wrong password fails the sign-in, while the right one succeeds.
        Assert.False(await users.SignInAsync(ann.UserId, "wrong"));
        Assert.True(await users.SignInAsync(ann.UserId, "s3cret"));
        // bob was created without a password, so signing in with null succeeds.
        Assert.True(await users.SignInAsync(bob.UserId, null));
        // A name that is blank after trimming is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => users.CreateUserAsync("  "));

        await identity.LoginAsync(ann.UserId);
        Assert.True(current.IsAuthenticated);
        Assert.Equal("AL", current.GetInitials());
        await identity.LogoutAsync();
        // After logging out, LoginAsync with no user id is expected to give a user in the guest
        // role.
        await identity.LoginAsync();
        Assert.True(current.IsInRole("guest"));
    }

    [Fact]
    public async Task Builtin_service_signs_in_the_chosen_demo_user()
    {
        var current = new CurrentUser();
        var service = new BuiltinIdentityService(current,
        [
            new BuiltinUser { UserId = "alice", DisplayName = "Alice", Roles = ["admin"] },
            new BuiltinUser { UserId = "bob", DisplayName = "Bob" }
        ]);

        await service.LoginAsync("bob");
        Assert.Equal("Bob", current.DisplayName);
        // Index 0 is alice, the admin, and HasPermission returns true for her on any permission
        // name.
        await service.LoginAsAsync(service.GetAvailableUsers()[0]);
        Assert.True(current.HasPermission("anything"));
        // With an empty user list there is nobody to sign in by default, so a login with no user
        // id throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new BuiltinIdentityService(new CurrentUser(), []).LoginAsync());
    }

    [Fact]
    public async Task Tenant_switch_accepts_only_member_tenants()
    {
        var context = new TenantContext(
        [
            new TenantMembership { Tenant = new TenantInfo { TenantId = "a", Name = "A" } },
            new TenantMembership { Tenant = new TenantInfo { TenantId = "b", Name = "B" } }
        ]);
        await context.SwitchTenantAsync("b");
        Assert.Equal("B", context.CurrentTenant!.Name);
        // "zzz" is not among the memberships, so the switch throws instead of changing tenant.
        await Assert.ThrowsAsync<InvalidOperationException>(() => context.SwitchTenantAsync("zzz"));
    }
}

using BrinoRex.Core.Identity;

namespace BrinoRex.Identity.Local;

/// <summary>
/// Local-mode identity: signs in accounts kept by <see cref="ILocalUserService"/>. Password checks
/// happen before (<see cref="ILocalUserService.SignInAsync"/>); LoginAsync takes the user id.
/// </summary>
public sealed class LocalIdentityService : IIdentityService
{
    private readonly CurrentUser _currentUser;
    private readonly ILocalUserService _users;

    public LocalIdentityService(CurrentUser currentUser, ILocalUserService users)
    {
        _currentUser = currentUser;
        _users = users;
    }

    /// <summary>Signs in the local user with the given id; with no id, the guest account.</summary>
    public async Task LoginAsync(string? returnUrl = null, string? provider = null)
    {
        var user = string.IsNullOrEmpty(returnUrl)
            ? await _users.GetOrCreateGuestAsync()
            : await _users.GetUserAsync(returnUrl) ?? throw new InvalidOperationException($"Unknown local user '{returnUrl}'.");
        _currentUser.SignIn(user.UserId, user.DisplayName, user.Email, user.AvatarUrl, user.Roles);
    }

    public Task LogoutAsync()
    {
        _currentUser.SignOut();
        return Task.CompletedTask;
    }
}

using BrinoRex.Core.Identity;

namespace BrinoRex.Identity.Builtin;

/// <summary>
/// Mock-mode identity: signs in one of a configured set of demo users without any sign-in server.
/// </summary>
public sealed class BuiltinIdentityService : IIdentityService
{
    private readonly CurrentUser _currentUser;
    private readonly IReadOnlyList<BuiltinUser> _users;

    public BuiltinIdentityService(CurrentUser currentUser, IEnumerable<BuiltinUser> users)
    {
        _currentUser = currentUser;
        _users = users.ToList();
    }

    public IReadOnlyList<BuiltinUser> GetAvailableUsers() => _users;

    public Task LoginAsAsync(BuiltinUser user)
    {
        ArgumentNullException.ThrowIfNull(user);
        _currentUser.SignIn(user.UserId, user.DisplayName, user.Email, user.AvatarUrl, user.Roles);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Signs in the demo user whose id equals the first argument, or the first demo user when none matches.
    /// </summary>
    public Task LoginAsync(string? returnUrl = null, string? provider = null)
    {
        var user = _users.FirstOrDefault(u => string.Equals(u.UserId, returnUrl, StringComparison.OrdinalIgnoreCase))
                   ?? _users.FirstOrDefault()
                   ?? throw new InvalidOperationException("No built-in users are configured.");
        return LoginAsAsync(user);
    }

    public Task LogoutAsync()
    {
        _currentUser.SignOut();
        return Task.CompletedTask;
    }
}

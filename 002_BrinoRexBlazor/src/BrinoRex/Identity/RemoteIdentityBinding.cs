namespace BrinoRex.Identity;

/// <summary>Outcome of binding the local profile to a remote identity.</summary>
public sealed class RemoteIdentityBindingResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>The binding continues on the sign-in server's page, so the caller just closes.</summary>
    public bool RequiresRedirect { get; init; }
}

/// <summary>
/// Binds the current local profile to an existing remote identity (the account sync uses).
/// </summary>
public interface IRemoteIdentityBindingService
{
    Task<RemoteIdentityBindingResult?> BeginInteractiveBindingAsync();
}

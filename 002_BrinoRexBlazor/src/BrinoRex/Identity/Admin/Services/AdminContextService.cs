using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Identity.Admin.Services;

/// <summary>
/// The server (and realm) the admin console currently manages. Initialization picks the default
/// server from storage; admin components listen to <see cref="ContextChanged"/> to reload.
/// </summary>
public sealed class AdminContextService
{
    private readonly IAdminConfigStorage _storage;
    private readonly SemaphoreSlim _initLock = new(1, 1);

    public AdminContextService(IAdminConfigStorage storage)
    {
        _storage = storage;
    }

    public bool IsInitialized { get; private set; }
    public AdminServer? CurrentServer { get; private set; }
    public bool HasServer => CurrentServer is not null;

    /// <summary>The realm to manage: the current server's default realm, else its auth realm.</summary>
    public string? CurrentRealm => CurrentServer?.ManagedRealm();

    public event Action? ContextChanged;

    /// <summary>Loads the servers once and selects the default one (or the first).</summary>
    public async Task InitializeAsync()
    {
        await _initLock.WaitAsync();
        try
        {
            if (IsInitialized) return;
            var servers = await _storage.GetServersAsync();
            CurrentServer ??= servers.FirstOrDefault(s => s.IsDefault) ?? servers.FirstOrDefault();
            IsInitialized = true;
        }
        finally
        {
            _initLock.Release();
        }
        ContextChanged?.Invoke();
    }

    /// <summary>
    /// Makes <paramref name="server"/> the current server; with <paramref name="persist"/> it is also
    /// stored as the default so the next session starts on it.
    /// </summary>
    public async Task SelectServerAsync(AdminServer server, bool persist = false)
    {
        ArgumentNullException.ThrowIfNull(server);
        if (persist) await _storage.SetDefaultServerAsync(server.Id);
        var changed = CurrentServer?.Id != server.Id;
        CurrentServer = server;
        IsInitialized = true;
        if (changed) ContextChanged?.Invoke();
    }
}

using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Identity.Admin.Services;

/// <summary>Keeps the list of admin server entries and which one is the default.</summary>
public interface IAdminConfigStorage
{
    Task<List<AdminServer>> GetServersAsync();
    /// <summary>Adds the server, or replaces the entry with the same id.</summary>
    Task SaveServerAsync(AdminServer server);
    Task DeleteServerAsync(string serverId);
    /// <summary>Marks one server as default and clears the flag on all others.</summary>
    Task SetDefaultServerAsync(string serverId);
}

/// <summary>Admin server entries held in memory for the lifetime of the service.</summary>
public sealed class InMemoryAdminConfigStorage : IAdminConfigStorage
{
    private readonly List<AdminServer> _servers = new();
    private readonly object _gate = new();

    public InMemoryAdminConfigStorage(IEnumerable<AdminServer>? servers = null)
    {
        if (servers is not null) _servers.AddRange(servers);
    }

    public Task<List<AdminServer>> GetServersAsync()
    {
        lock (_gate) return Task.FromResult(_servers.ToList());
    }

    public Task SaveServerAsync(AdminServer server)
    {
        ArgumentNullException.ThrowIfNull(server);
        lock (_gate)
        {
            var index = _servers.FindIndex(s => s.Id == server.Id);
            if (index >= 0) _servers[index] = server; else _servers.Add(server);
            if (server.IsDefault)
                foreach (var other in _servers.Where(s => s.Id != server.Id)) other.IsDefault = false;
        }
        return Task.CompletedTask;
    }

    public Task DeleteServerAsync(string serverId)
    {
        lock (_gate) _servers.RemoveAll(s => s.Id == serverId);
        return Task.CompletedTask;
    }

    public Task SetDefaultServerAsync(string serverId)
    {
        lock (_gate)
        {
            if (_servers.All(s => s.Id != serverId))
                throw new InvalidOperationException($"Unknown server '{serverId}'.");
            foreach (var server in _servers) server.IsDefault = server.Id == serverId;
        }
        return Task.CompletedTask;
    }
}

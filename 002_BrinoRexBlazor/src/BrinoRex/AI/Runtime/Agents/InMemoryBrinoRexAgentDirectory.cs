/*
 * Keeps agent definitions in a dictionary keyed by agent id and guarded by one lock, so every
 * async method here finishes synchronously. A save replaces any definition with the same id. A
 * save, or a delete that actually removes an entry, raises Changed after the lock is released, so
 * handlers never run while the lock is held.
 */
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime.Agents;

/// <summary>Agent definitions kept in memory for the app's lifetime.</summary>
public sealed class InMemoryBrinoRexAgentDirectory : IBrinoRexAgentDirectory
{
    private readonly object _gate = new();
    /// <summary>
    /// Ordinal comparison makes ids case-sensitive: "Helper" and "helper" are two separate agents.
    /// </summary>
    private readonly Dictionary<string, BrinoRexAgentDefinition> _agents = new(StringComparer.Ordinal);

    public event Action? Changed;

    public ValueTask<BrinoRexAgentDefinition?> GetAsync(string agentId, CancellationToken cancellationToken = default)
    {
        lock (_gate)
            return ValueTask.FromResult(_agents.GetValueOrDefault(agentId));
    }

    public ValueTask<IReadOnlyList<BrinoRexAgentDefinition>> ListAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
            return ValueTask.FromResult<IReadOnlyList<BrinoRexAgentDefinition>>(_agents.Values.ToArray());
    }

    public ValueTask SaveAsync(BrinoRexAgentDefinition definition, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // A blank id or name throws before anything is stored or any event is raised.
        ArgumentException.ThrowIfNullOrWhiteSpace(definition.AgentId);
        ArgumentException.ThrowIfNullOrWhiteSpace(definition.Name);
        lock (_gate)
            _agents[definition.AgentId] = definition;
        // Changed fires on every save, even when the stored definition is identical to the new
        // one.
        Changed?.Invoke();
        return ValueTask.CompletedTask;
    }

    public ValueTask DeleteAsync(string agentId, CancellationToken cancellationToken = default)
    {
        bool removed;
        lock (_gate)
            removed = _agents.Remove(agentId);
        // Deleting an id that is not present does nothing and raises no event.
        if (removed)
            Changed?.Invoke();
        return ValueTask.CompletedTask;
    }
}

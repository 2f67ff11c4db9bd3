/*
 * Keeps an ordered list of capability providers behind a lock. Register appends a provider and
 * returns a handle whose disposal removes it, and both steps raise Changed. All copies the list,
 * then asks each provider for its current capabilities outside the lock, keeping the first
 * descriptor of each name, ignoring case, in registration order. Find searches that freshly built
 * list.
 */
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.AI.Runtime.Capabilities;

/// <summary>
/// Thread-safe registry of capability providers. Listing reads every provider afresh, so providers
/// over live surfaces show their current entries; the first capability of a name wins.
/// </summary>
public sealed class DefaultBrinoRexAgentCapabilityRegistry : IBrinoRexAgentCapabilityRegistry
{
    private readonly object _gate = new();
    private readonly List<IBrinoRexAgentCapabilityProvider> _providers = new();

    public event Action? Changed;

    public IDisposable Register(IBrinoRexAgentCapabilityProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        lock (_gate)
        {
            _providers.Add(provider);
        }

        // The event is raised after the lock is released, so handlers run without holding it.
        NotifyChanged();
        return new Registration(this, provider);
    }

    public IReadOnlyList<BrinoRexAgentCapabilityDescriptor> All()
    {
        IBrinoRexAgentCapabilityProvider[] providers;
        lock (_gate)
        {
            // Providers are queried from this copy outside the lock, so a provider that registers
            // or removes a provider while listing does not change the list being walked.
            providers = _providers.ToArray();
        }

        // If two providers both offer "open-file", only the one registered first appears; the
        // later one stays hidden until the first is removed.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<BrinoRexAgentCapabilityDescriptor>();
        foreach (var provider in providers)
        {
            foreach (var descriptor in provider.GetCapabilities())
            {
                if (seen.Add(descriptor.Name))
                    result.Add(descriptor);
            }
        }

        return result;
    }

    public BrinoRexAgentCapabilityDescriptor? Find(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        // Each Find rebuilds the whole list, so its cost grows with the capabilities of every
        // provider.
        foreach (var descriptor in All())
        {
            if (string.Equals(descriptor.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
                return descriptor;
        }

        return null;
    }

    /// <summary>Raises <see cref="Changed"/>; providers over live surfaces call it when their surface changes.</summary>
    public void NotifyChanged() => Changed?.Invoke();

    private void Remove(IBrinoRexAgentCapabilityProvider provider)
    {
        bool removed;
        lock (_gate)
        {
            // List.Remove takes out only the first matching instance, so a provider registered
            // twice needs both handles disposed before it is gone.
            removed = _providers.Remove(provider);
        }

        if (removed)
            NotifyChanged();
    }

    private sealed class Registration(DefaultBrinoRexAgentCapabilityRegistry owner, IBrinoRexAgentCapabilityProvider provider) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // The exchange makes Dispose run once: disposing the handle again does not remove a
            // second registration of the same provider.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                owner.Remove(provider);
        }
    }
}

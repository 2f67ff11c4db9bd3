/*
 * Keeps virtual input sequence requests in memory under generated reference strings, so a stored
 * request can later be looked up by that reference; lookups trim the reference and match it
 * case-sensitively.
 */
using System.Collections.Concurrent;
using System.Threading;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Presentation.Agent;

public sealed class VirtualInputSequenceStore : IVirtualInputSequenceStore
{
    private readonly ConcurrentDictionary<string, VirtualInputSequenceRequest> _sequences =
        new(System.StringComparer.Ordinal);
    private int _counter;

    public string Store(VirtualInputSequenceRequest request)
    {
        System.ArgumentNullException.ThrowIfNull(request);
        // Interlocked.Increment gives each call a distinct number, padded to four digits: the
        // first is virtual-input-sequence-0001.
        var reference = $"virtual-input-sequence-{Interlocked.Increment(ref _counter):0000}";
        _sequences[reference] = request;
        return reference;
    }

    public bool TryResolve(string sequenceRef, out VirtualInputSequenceRequest? request)
    {
        request = null;
        if (string.IsNullOrWhiteSpace(sequenceRef))
        {
            return false;
        }

        return _sequences.TryGetValue(sequenceRef.Trim(), out request);
    }
}

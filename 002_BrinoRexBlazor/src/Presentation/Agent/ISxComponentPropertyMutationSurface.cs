using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Live component/property discovery and mutation surface.
/// </summary>
public interface ISxComponentPropertyMutationSurface
{
    /// <summary>Register a live component as discoverable + mutable.</summary>
    System.IDisposable Register(SxComponentPropertyMutationEntry entry);

    /// <summary>Point-in-time snapshot of registered properties.</summary>
    IReadOnlyList<SxComponentPropertyMutationEntry> Current();

    /// <summary>
    /// Apply a property mutation request and report the result.
    /// </summary>
    ValueTask<SxComponentPropertyMutationResult> ApplyAsync(
        SxComponentPropertyMutationRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Change notification source.
    /// </summary>
    event System.Action? Changed;
}

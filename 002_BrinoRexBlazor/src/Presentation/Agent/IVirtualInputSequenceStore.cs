using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// App-scoped carrier for virtual input sequences, resolved by a reference.
/// </summary>
public interface IVirtualInputSequenceStore
{
    /// <summary>
    /// Returns a reference string that TryResolve later maps back to the stored request.
    /// </summary>
    string Store(VirtualInputSequenceRequest request);

    /// <summary>
    /// Returns false for an unknown reference and leaves the request output unusable.
    /// </summary>
    bool TryResolve(
        string sequenceRef,
        out VirtualInputSequenceRequest request);
}

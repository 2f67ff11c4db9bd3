using System.Collections.Generic;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Registry for god-mode-discoverable UI elements.
/// </summary>
public interface ISxAgentInteractiveSurface
{
    /// <summary>
    /// Disposing the returned handle removes the entry from later Current() snapshots.
    /// </summary>
    System.IDisposable Register(SxAgentInteractiveEntry entry);

    IReadOnlyList<SxAgentInteractiveEntry> Current();

    event System.Action? Changed;
}

/// <summary>
/// Registry for god-mode-discoverable input elements.
/// </summary>
public interface ISxAgentSettableSurface
{
    System.IDisposable Register(SxAgentSettableEntry entry);

    IReadOnlyList<SxAgentSettableEntry> Current();

    event System.Action? Changed;
}

using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// A single non-settable interactive control the agent may invoke (a button, a toggle, an
/// action). <paramref name="Invoke"/> runs the control's normal click through the live UI,
/// so the action's real side effects and audit apply. Registered into an
/// <see cref="ISxAgentInteractiveSurface"/>, which exposes it to the agent generically.
/// </summary>
public sealed record SxAgentInteractiveEntry(
    string Id,
    string Label,
    string? Description,
    BrinoRexToolRiskLevel Risk,
    Func<ValueTask>? Invoke);

/// <summary>
/// Mutable surface of non-settable interactive controls. Buttons, toggles and actions that
/// are not a simple settable value register here so the agent can still trigger them
/// through a generic, model-agnostic capability.
/// </summary>
public sealed class SxAgentInteractiveSurface : ISxAgentInteractiveSurface
{
    private readonly object _gate = new();
    private readonly List<SxAgentInteractiveEntry> _entries = new();

    public event Action? Changed;

    /// <summary>
    /// Registers an interactive control. Keep the returned handle and dispose it to
    /// unregister when the control goes away.
    /// </summary>
    public IDisposable Register(SxAgentInteractiveEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Changed is raised outside the lock so handlers can call Current without deadlocking.
        lock (_gate) _entries.Add(entry);
        Changed?.Invoke();
        return new Registration(this, entry);
    }

    public IReadOnlyList<SxAgentInteractiveEntry> Current()
    {
        // A copy is returned so callers can enumerate while controls register or unregister.
        lock (_gate) return [.. _entries];
    }

    private void Remove(SxAgentInteractiveEntry entry)
    {
        var removed = false;
        // Record equality removes the first entry equal by value, so two registrations of
        // identical records each remove one copy.
        lock (_gate) removed = _entries.Remove(entry);
        if (removed) Changed?.Invoke();
    }

    private sealed class Registration : IDisposable
    {
        private readonly SxAgentInteractiveEntry _entry;
        private SxAgentInteractiveSurface? _surface;

        public Registration(SxAgentInteractiveSurface surface, SxAgentInteractiveEntry entry)
        {
            _surface = surface;
            _entry = entry;
        }

        public void Dispose()
        {
            // Exchange makes Dispose idempotent and thread-safe: only the first call removes the
            // entry.
            var surface = System.Threading.Interlocked.Exchange(ref _surface, null);
            surface?.Remove(_entry);
        }
    }
}

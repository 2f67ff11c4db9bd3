/*
 * Keeps the widget definitions known to the desktop, at most one per Id, behind a single lock. The
 * seeding constructor fills it without raising Changed. Register adds or replaces by Id, raises
 * Changed and returns a handle whose disposal removes that exact instance again. Readers get
 * snapshot arrays, so they can enumerate while others register.
 */
using System;
using System.Collections.Generic;

namespace BrinoRex.Blazor.Desktop;

public sealed class SxWidgetRegistry : ISxWidgetRegistry
{
    private readonly List<SxWidgetDefinition> _definitions = new();
    private readonly object _gate = new();

    public SxWidgetRegistry()
    {
    }

    public SxWidgetRegistry(IEnumerable<SxWidgetDefinition> seed)
    {
        foreach (var definition in seed)
        {
            RegisterCore(definition);
        }
    }

    public event Action? Changed;

    public IReadOnlyList<SxWidgetDefinition> Definitions
    {
        get
        {
            lock (_gate)
            {
                // A copy is returned, so callers never enumerate the live list.
                return _definitions.ToArray();
            }
        }
    }

    public SxWidgetDefinition? Find(string definitionId)
    {
        // Null or empty ids return null without taking the lock.
        if (string.IsNullOrEmpty(definitionId))
        {
            return null;
        }

        lock (_gate)
        {
            foreach (var definition in _definitions)
            {
                if (string.Equals(definition.Id, definitionId, StringComparison.Ordinal))
                {
                    return definition;
                }
            }

            return null;
        }
    }

    public IDisposable Register(SxWidgetDefinition definition)
    {
        RegisterCore(definition);
        // Raised after the lock is released, once the list already holds the definition.
        Changed?.Invoke();
        return new Registration(this, definition);
    }

    private void RegisterCore(SxWidgetDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        lock (_gate)
        {
            // A definition with the same Id is replaced, and the new one moves to the end of the
            // list.
            _definitions.RemoveAll(d => string.Equals(d.Id, definition.Id, StringComparison.Ordinal));
            _definitions.Add(definition);
        }
    }

    private void Unregister(SxWidgetDefinition definition)
    {
        bool changed;
        lock (_gate)
        {
            // Removal is by instance. Disposing the handle of a definition that a later same-Id
            // registration replaced changes nothing and raises no event.
            changed = _definitions.Remove(definition);
        }

        if (changed)
        {
            Changed?.Invoke();
        }
    }

    private sealed class Registration : IDisposable
    {
        private readonly SxWidgetRegistry _registry;
        private readonly SxWidgetDefinition _definition;
        private bool _disposed;

        public Registration(SxWidgetRegistry registry, SxWidgetDefinition definition)
        {
            _registry = registry;
            _definition = definition;
        }

        public void Dispose()
        {
            // Repeated Dispose calls unregister only once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _registry.Unregister(_definition);
        }
    }
}

using System;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Registers an <see cref="InteractiveSurfaceCapabilityProvider"/> into the shared
/// <see cref="IBrinoRexAgentCapabilityRegistry"/>, and re-emits the registry's Changed
/// notification when the ambient surface changes so the adapter rebinds its tools.
/// </summary>
public sealed class InteractiveSurfaceRootInitializer : ISxAppRootInitializer, IDisposable
{
    private readonly IBrinoRexAgentCapabilityRegistry _registry;
    private readonly ISxAgentInteractiveSurface _surface;
    private readonly IServiceProvider _scope;
    private Action? _onSurfaceChanged;
    // The provider reads this scope's surface, so it leaves the shared registry when the scope ends.
    private IDisposable? _registration;

    public InteractiveSurfaceRootInitializer(
        IBrinoRexAgentCapabilityRegistry registry,
        ISxAgentInteractiveSurface surface,
        IServiceProvider scope)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _surface = surface ?? throw new ArgumentNullException(nameof(surface));
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
    }

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Passing our scope makes the provider hide its tools while a run owned by another scope
        // is active.
        _registration = _registry.Register(new InteractiveSurfaceCapabilityProvider(_surface, _scope));

        // Forward surface changes to the registry's change notification.
        if (_registry is DefaultBrinoRexAgentCapabilityRegistry concrete)
        {
            // Only the default registry exposes NotifyChanged; with any other registry, surface
            // changes do not trigger a rebind.
            _onSurfaceChanged = concrete.NotifyChanged;
            // The delegate is stored so Dispose can detach the exact same instance.
            _surface.Changed += _onSurfaceChanged;
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _registration?.Dispose();
        // Safe to call twice or before initialization: the handler is detached once and then
        // cleared.
        if (_onSurfaceChanged is not null)
        {
            _surface.Changed -= _onSurfaceChanged;
            _onSurfaceChanged = null;
        }
    }
}

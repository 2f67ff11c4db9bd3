using System;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Registers the <see cref="SettableSurfaceCapabilityProvider"/> into the
/// pluggable capability registry once the root is up, and relays settable-surface
/// changes to the registry so its capabilities refresh. The agent framework stays
/// blind to the source: it only ever sees registered capability providers.
/// </summary>
public sealed class SettableSurfaceRootInitializer : ISxAppRootInitializer, IDisposable
{
    private readonly IBrinoRexAgentCapabilityRegistry _registry;
    private readonly ISxAgentSettableSurface _surface;
    private readonly IServiceProvider _scope;
    private Action? _onSurfaceChanged;
    // The provider reads this scope's surface, so it leaves the shared registry when the scope ends.
    private IDisposable? _registration;

    public SettableSurfaceRootInitializer(
        IBrinoRexAgentCapabilityRegistry registry,
        ISxAgentSettableSurface surface,
        IServiceProvider scope)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _surface = surface ?? throw new ArgumentNullException(nameof(surface));
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
    }

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // The provider is tied to this scope so its values are hidden during runs started from
        // other scopes.
        _registration = _registry.Register(new SettableSurfaceCapabilityProvider(_surface, _scope));

        // Change relay works only with the default registry; any other registry gets the provider
        // but no refresh on surface changes.
        if (_registry is DefaultBrinoRexAgentCapabilityRegistry impl)
        {
            // The delegate is kept so Dispose can unsubscribe the same instance.
            _onSurfaceChanged = impl.NotifyChanged;
            _surface.Changed += _onSurfaceChanged;
        }
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _registration?.Dispose();
        if (_onSurfaceChanged is not null)
        {
            _surface.Changed -= _onSurfaceChanged;
            _onSurfaceChanged = null;
        }
    }
}

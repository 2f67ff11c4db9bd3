using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Registers <see cref="PresentationModelCapabilityProvider"/> with the root
/// <see cref="IBrinoRexAgentCapabilityRegistry"/> and wires surface changes to bump the generation
/// so the AI facade picks up new projections on its next invocation. Ships in BrinoRex.Blazor
/// because the provider depends on the surface and presenter-model contracts; the registry it
/// targets is still owned by the runtime.
/// </summary>
public sealed class PresentationModelSurfaceRootInitializer : ISxAppRootInitializer, IDisposable
{
    private readonly IBrinoRexAgentCapabilityRegistry _registry;
    private readonly ISxPresentationModelSurface _surface;
    private readonly IServiceProvider _scope;
    private Action? _onSurfaceChanged;
    // The provider reads this scope's surface, so it leaves the shared registry when the scope ends.
    private IDisposable? _registration;

    public PresentationModelSurfaceRootInitializer(
        IBrinoRexAgentCapabilityRegistry registry,
        ISxPresentationModelSurface surface,
        IServiceProvider scope)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _surface = surface ?? throw new ArgumentNullException(nameof(surface));
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
    }

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // The provider is bound to this initializer's scope, so runs from other scopes see no
        // presentation model capabilities.
        _registration = _registry.Register(new PresentationModelCapabilityProvider(_surface, _scope));

        // Change notification is wired only for the default registry. With any other registry,
        // surface changes are not pushed, and projections still come from calls to
        // GetCapabilities.
        if (_registry is DefaultBrinoRexAgentCapabilityRegistry concrete)
        {
            // The delegate is stored so Dispose unsubscribes the same instance that was added.
            _onSurfaceChanged = concrete.NotifyChanged;
            _surface.Changed += _onSurfaceChanged;
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _registration?.Dispose();
        // Dispose is safe to call more than once or before initialization; it unsubscribes only if
        // a handler was attached.
        if (_onSurfaceChanged is not null)
        {
            _surface.Changed -= _onSurfaceChanged;
            _onSurfaceChanged = null;
        }
    }
}

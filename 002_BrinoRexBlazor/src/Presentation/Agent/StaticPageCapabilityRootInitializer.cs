using System;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Registers the <see cref="StaticPageCapabilityProvider"/> into the pluggable capability
/// registry once the root is up. The agent framework stays blind to the source: it only
/// ever sees registered capability providers. The provider closes over the page catalog
/// and the live presentation surface of the hosting ServiceProvider.
/// </summary>
public sealed class StaticPageCapabilityRootInitializer : ISxAppRootInitializer, IDisposable
{
    private readonly IBrinoRexAgentCapabilityRegistry _registry;
    private readonly ISxAgentPageCatalog _catalog;
    private readonly ISxPresentationModelSurface _liveSurface;
    private IDisposable? _registration;

    public StaticPageCapabilityRootInitializer(
        IBrinoRexAgentCapabilityRegistry registry,
        ISxAgentPageCatalog catalog,
        ISxPresentationModelSurface liveSurface)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _liveSurface = liveSurface ?? throw new ArgumentNullException(nameof(liveSurface));
    }

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // The provider reads the catalog and live surface on every call, so pages added or mounted
        // later show up without re-registering.
        _registration = _registry.Register(new StaticPageCapabilityProvider(_catalog, _liveSurface));
        return Task.CompletedTask;
    }

    /// <summary>The provider reads this scope's live surface, so it leaves the shared registry when the scope ends.</summary>
    public void Dispose() => _registration?.Dispose();
}

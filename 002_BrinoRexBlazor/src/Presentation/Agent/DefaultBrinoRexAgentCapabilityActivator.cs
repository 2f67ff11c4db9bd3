using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Lifecycle-aware capability activator over the Blazor registry. Pushes operator scopes for the
/// full turn and resolves non-always-available owners from services, navigating when a capability
/// declares a route.
/// </summary>
public sealed class DefaultBrinoRexAgentCapabilityActivator : IBrinoRexAgentCapabilityActivator
{
    private readonly IServiceProvider _services;
    private readonly ISxNavigationService? _navigation;

    public DefaultBrinoRexAgentCapabilityActivator(IServiceProvider services, ISxNavigationService? navigation = null)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _navigation = navigation;
    }

    public IDisposable PushScope(IServiceProvider scopedServices)
    {
        ArgumentNullException.ThrowIfNull(scopedServices);
        return AgentRunScope.Push(scopedServices);
    }

    public async ValueTask<object?> ResolveOwnerAsync(
        BrinoRexAgentCapabilityDescriptor descriptor,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        var activation = descriptor.Activation;

        // Always-available owners are looked up without navigating and may still come back null.
        if (activation.AlwaysAvailable)
        {
            return (AgentRunScope.Current ?? _services).GetService(activation.OwnerType);
        }

        var current = AgentRunScope.Current ?? _services;
        var existing = current.GetService(activation.OwnerType);
        if (existing is not null)
        {
            return existing;
        }

        // The injected navigation service wins; otherwise it comes from the current scope, and
        // without one no route is opened.
        var navigation = _navigation ?? current.GetService(typeof(ISxNavigationService)) as ISxNavigationService;
        if (!string.IsNullOrEmpty(activation.RequiresRoute) && navigation is not null)
        {
            await navigation.NavigateToAsync(activation.RequiresRoute!).ConfigureAwait(false);
            // Re-resolve from the scope that exists AFTER navigation: the route component's operator
            // scope is pushed as part of the navigation, and the owner a capability grants (for
            // example the editor presentation) is typically a route-local non-singleton registration
            // the base scope has never seen.
            var active = AgentRunScope.Current ?? _services;
            var resolved = active.GetService(activation.OwnerType);
            if (resolved is not null)
            {
                return resolved;
            }

            // The owner may be rendering without joining the DI graph (a hub view keeps its
            // presentation instance for its whole lifetime). Its presentation surface knows the
            // exact instance, so check the registry before giving up.
            if (active.GetService(typeof(ISxPresentationModelSurface)) is ISxPresentationModelSurface surface)
            {
                // Polls up to 40 times at 50 ms, about 2 seconds, giving the route's model time to
                // register; cancellation stops the wait by throwing from the delay.
                for (var attempt = 0; attempt < 40 && !cancellationToken.IsCancellationRequested; attempt++)
                {
                    // The first registered model assignable to the owner type wins, so subclasses
                    // also match.
                    var match = surface.Current().FirstOrDefault(m => activation.OwnerType.IsInstanceOfType(m));
                    if (match is not null)
                    {
                        return match;
                    }

                    await Task.Delay(50, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        // Null when the owner could not be found even after navigation and waiting, or when no
        // route or navigation was available.
        return null;
    }
}

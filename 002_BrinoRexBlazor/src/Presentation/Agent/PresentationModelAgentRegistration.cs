using System.Reflection;
using System.Collections.Concurrent;
using BrinoRex.AI.Abstractions.Capabilities;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Bridges presenter-model components to the agent plane: a viewmodel that is marked for
/// agentic access registers itself on the foreground <see cref="ISxPresentationModelSurface"/>
/// when its view mounts and unregisters on dispose.
/// </summary>
public static class PresentationModelAgentRegistration
{
    /// <summary>
    /// Cached per type for the whole process because the reflection scan result does not change for
    /// a given type.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, bool> HasCapabilitiesCache = new();

    /// <summary>
    /// Attaches the model to the current page-tab surface (if present) and returns the
    /// matching registration handle. Returns <c>null</c> when no agentic members exist
    /// or when no surface is published.
    /// </summary>
    public static IDisposable? TryAttach(SxPresentationModel model, IServiceProvider? services)
    {
        ArgumentNullException.ThrowIfNull(model);

        // Types with no agent action or state, or no service provider, never touch the surface.
        if (services is null || !HasAgentCapabilities(model.GetType()))
            return null;

        ISxPresentationModelSurface? surface = services.GetService<ISxPresentationModelSurface>();
        return surface?.Register(model);
    }

    public static bool HasAgentCapabilities(Type modelType)
    {
        ArgumentNullException.ThrowIfNull(modelType);

        // Under concurrency the factory may run more than once for a type, which is harmless
        // because it has no side effects.
        return HasCapabilitiesCache.GetOrAdd(modelType, static type =>
        {
            if (SxAgentIgnoreAttribute.IsClassIgnored(type))
                return false;

            // Only public instance members count, matching what a capability projection can bind
            // to.
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (method.GetCustomAttribute<SxAgentActionAttribute>() is not null)
                    return true;
            }

            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetCustomAttribute<SxAgentStateAttribute>() is not null)
                    return true;
            }

            return false;
        });
    }
}

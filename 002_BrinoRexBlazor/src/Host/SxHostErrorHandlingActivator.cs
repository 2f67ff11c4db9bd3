namespace BrinoRex.Blazor.Host;

/// <summary>
/// Explicit composition-root lifecycle step for host error handling.
/// Host packages add framework-specific overloads without changing this
/// framework-neutral surface.
/// </summary>
public static class SxHostErrorHandlingActivator
{
    /// <summary>
    /// Returns the provider unchanged; host packages add the real behaviour in their own overloads.
    /// </summary>
    public static IServiceProvider UseBrinoRexHostErrorHandling(this IServiceProvider services)
        => services;

    /// <summary>
    /// Async form of the same step, kept so callers can await it.
    /// </summary>
    public static async Task<IServiceProvider> UseBrinoRexHostErrorHandlingAsync(this IServiceProvider services)
    {
        UseBrinoRexHostErrorHandling(services);
        await Task.CompletedTask;
        return services;
    }
}

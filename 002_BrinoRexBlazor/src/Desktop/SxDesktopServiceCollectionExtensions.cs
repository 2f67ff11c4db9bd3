using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Desktop;

public static class SxDesktopServiceCollectionExtensions
{
    public static IServiceCollection AddBrinoRexDesktop(this IServiceCollection services)
    {
        // Built from every SxWidgetDefinition registered via AddBrinoRexWidget; TryAdd keeps any
        // registry the caller added first.
        services.TryAddSingleton<ISxWidgetRegistry>(sp => new SxWidgetRegistry(sp.GetServices<SxWidgetDefinition>()));
        services.TryAddScoped<ISxDeviceEmulationController, SxDeviceEmulationController>();
        return services;
    }

    /// <summary>
    /// Each call adds another singleton definition; the registry consumes them when it is first
    /// resolved.
    /// </summary>
    public static IServiceCollection AddBrinoRexWidget(this IServiceCollection services, SxWidgetDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        services.AddSingleton(definition);
        return services;
    }
}

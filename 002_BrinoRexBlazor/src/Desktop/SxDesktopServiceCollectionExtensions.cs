using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Notifications;

namespace BrinoRex.Blazor.Desktop;

public static class SxDesktopServiceCollectionExtensions
{
    public static IServiceCollection AddBrinoRexDesktop(this IServiceCollection services)
    {
        // Built from every SxWidgetDefinition registered via AddBrinoRexWidget; TryAdd keeps any
        // registry the caller added first.
        services.TryAddSingleton<ISxWidgetRegistry>(sp => new SxWidgetRegistry(sp.GetServices<SxWidgetDefinition>()));
        services.TryAddScoped<ISxDeviceEmulationController, SxDeviceEmulationController>();
        // Notification center and the system bridge's services (SxNotificationIndicator,
        // SxNotificationSystemBridge); the browser presenter shows them through the Notification API.
        services.TryAddScoped<IBrinoRexNotificationCenter, BrinoRexNotificationCenter>();
        services.TryAddScoped<IBrinoRexNotificationActivationService, BrinoRexNotificationActivationService>();
        services.TryAddScoped<IBrinoRexNotificationPresentationCoordinator, BrinoRexNotificationPresentationCoordinator>();
        services.TryAddScoped<IBrinoRexNotificationGlobalEntryCoordinator, BrinoRexNotificationGlobalEntryCoordinator>();
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IBrinoRexNotificationPresenter, BrowserNotificationPresenter>());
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

using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BrinoRex.Core;
using BrinoRex.Core.Services;
using BrinoRex.Blazor.JsInterop;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Icons;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.AspNetCore;

public static class AspNetCoreServiceCollectionExtensions
{
    public static IServiceCollection AddNextDesignSystemWithAspNetCore(
        this IServiceCollection services,
        Action<BrinoRexAspNetCoreOptions>? configure = null)
    {
        BlazorLocaleExtensions.AddBlazorLocales();
        // The texts the library registers in code, for each of its cultures.
        BrinoRexResources.Initialize();

        // Wrapped so that a null configure still registers the options with their defaults.
        services.Configure<BrinoRexAspNetCoreOptions>(options =>
        {
            configure?.Invoke(options);
        });

        services.AddHttpContextAccessor();
        services.AddScoped<CookieUserPreferences>();
        // Both interfaces resolve to the one scoped CookieUserPreferences, so they share state
        // within a scope.
        services.AddScoped<IUserPreferences>(sp => sp.GetRequiredService<CookieUserPreferences>());
        services.AddScoped<IAsyncUserPreferences>(sp => sp.GetRequiredService<CookieUserPreferences>());
        services.AddBrinoRexIconSystem();

        // TryAddEnumerable skips this pairing if it is already present, so repeated calls do not
        // register it twice.
        services.TryAddEnumerable(ServiceDescriptor.Scoped<ISxAppRootInitializer, IconThemeRootInitializer>());

        services.AddScoped<IThemeState, ThemeState>();
        services.TryAddScoped<IAppSettingsService, AppSettingsService>();
        services.TryAddScoped<IGlobalPageService, GlobalPageService>();
        // A browser host opens no native windows; a MAUI host registers its own first.
        services.TryAddSingleton<ISxWindowService, NullSxWindowService>();
        // Dictation (SxSpeechToTextButton, SxAiMarkdownInput) through the browser's speech API; a
        // MAUI host registers its native engine first.
        services.TryAddScoped<IDictationService, BrowserDictationService>();
        services.AddScoped<ILocaleState, LocaleState>();
        services.AddScoped<IUserState, UserState>();
        services.AddScoped<INavStackService, NavStackService>();
        // TryAdd keeps any implementation the app registered before this call.
        services.TryAddScoped<ISxAppShellRouteRegistry, SxAppShellRouteRegistry>();
        services.TryAddScoped<ISxNavigationService, SxNavigationService>();
        services.TryAddScoped<SxNavigationPerformanceService>();
        // The shell (SxAppShell) injects it and opens the sync dialog or the sync sign-in when asked.
        services.TryAddScoped<ISyncDialogCoordinator, SyncDialogCoordinator>();
        services.AddScoped<ISxToastService, SxToastService>();
        services.AddScoped<ISxStatusBarService, SxStatusBarService>();
        services.AddScoped<IOverlayService, OverlayService>();
        services.AddScoped<IMenuService, MenuService>();
        services.AddScoped<SxErrorService>();
        services.AddScoped<SxHostErrorService>();
        services.AddScoped<SxBrowserHostErrorBridge>();
        services.AddScoped<ThemeCssApplier>();
        // SxFriendlyTime (run views, logs) registers with it to refresh its relative times.
        services.TryAddScoped<SxFriendlyTimeService>();
        // Diagnostics: the collected logs, the operation audit (SxAppShell shows its message bar) and the
        // advisory log, and the page's virtual input, interaction map and navigation, which the agent
        // capability modules look up.
        services.TryAddSingleton<ILogCollectorService>(_ => new LogCollectorService());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, SxLogCollectorLoggerProvider>());
        services.TryAddScoped<IDiagnosticsOperationAuditService>(_ => new DiagnosticsOperationAuditService());
        services.TryAddSingleton<IDiagnosticsAdvisoryLogService>(_ => new DiagnosticsAdvisoryLogService());
        services.TryAddScoped<IVirtualInputService, SxVirtualInputService>();
        services.TryAddScoped<IInteractionMapService, SxInteractionMapService>();
        services.TryAddScoped<IDiagnosticsNavigationService, SxDiagnosticsNavigationService>();
        // The port the host listens on, where the agent workspace points agent CLIs at its MCP endpoint.
        services.TryAddSingleton<IDiagnosticsEndpointService>(sp => new ServerAddressesDiagnosticsEndpointService(sp.GetService<Microsoft.AspNetCore.Hosting.Server.IServer>()));
        // IStringLocalizer<T>, which admin pages (the data browser) inject.
        services.AddLocalization();
        services.AddScoped<BrinoRexLocalizer>();
        services.AddScoped<IBrinoRexLocalizer>(sp => sp.GetRequiredService<BrinoRexLocalizer>());
        // The language list offers the cultures the request localization accepts.
        services.TryAddSingleton<ILanguageProvider>(sp => new DefaultLanguageProvider(
            sp.GetRequiredService<IOptions<BrinoRexAspNetCoreOptions>>().Value.SupportedCultures));

        // Resolving LocaleSyncActivator builds the sync, and the sync's constructor subscribes to
        // culture changes.
        services.AddScoped<AspNetCoreLocaleSync>();
        services.AddScoped<LocaleSyncActivator>();

        Console.WriteLine("[BrinoRex] ASP.NET Core integration registered. Don't forget to add the interop script to your HTML:\n" +
            "  <script src=\"_content/BrinoRex.Blazor/js/brinorex-interop.js\"></script>");

        return services;
    }

    public static IApplicationBuilder UseBrinoRexRequestLocalization(
        this IApplicationBuilder app)
    {
        // Read from the root provider while the pipeline is built, so later option changes are not
        // picked up here.
        var options = app.ApplicationServices.GetRequiredService<IOptions<BrinoRexAspNetCoreOptions>>().Value;

        var cultures = options.SupportedCultures
            .Select(c => new CultureInfo(c))
            .ToList();

        var requestCultureOptions = new RequestLocalizationOptions
        {
            DefaultRequestCulture = new Microsoft.AspNetCore.Localization.RequestCulture(options.DefaultCulture),
            SupportedCultures = cultures,
            SupportedUICultures = cultures,
        };

        if (!string.IsNullOrEmpty(options.LocaleCookieName))
        {
            // Placed first so a saved culture cookie wins over the query string and
            // Accept-Language.
            requestCultureOptions.RequestCultureProviders.Insert(0, new CookieRequestCultureProvider
            {
                CookieName = options.LocaleCookieName,
            });
        }

        app.UseRequestLocalization(requestCultureOptions);

        return app;
    }
}

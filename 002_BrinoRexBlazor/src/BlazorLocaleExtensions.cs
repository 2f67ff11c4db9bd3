using System.Linq;
using BrinoRex.Core;
using BrinoRex.Core.Localization;

namespace BrinoRex.Blazor;

/// <summary>
/// Extension methods for registering BrinoRex.Blazor locale resources.
/// </summary>
public static class BlazorLocaleExtensions
{
    /// <summary>
    /// Serializes registration so two concurrent first calls cannot both add the provider to the
    /// localizer.
    /// </summary>
    private static readonly object _gate = new();
    private static EmbeddedResourceProvider? _provider;

    /// <summary>
    /// Registers embedded locale resources from BrinoRex.Blazor assembly.
    /// Call this during application initialization to enable localization for Blazor components.
    /// </summary>
    /// <param name="priority">Locale resource provider priority. Higher values take precedence.</param>
    public static void AddBlazorLocales(int priority = 0)
    {
        if (IsRegistered())
        {
            return;
        }

        lock (_gate)
        {
            // Rechecked under the lock because another thread may have registered between the
            // unlocked check and acquiring the lock.
            if (IsRegistered())
            {
                return;
            }

            // The provider is built once and reused, so the priority of the first call wins; later
            // priorities are ignored.
            _provider ??= new EmbeddedResourceProvider(
                typeof(BlazorLocaleExtensions).Assembly,
                "BrinoRex.Blazor.Resources.Locales",
                priority);

            BrinoRexLocalizer.AddProvider(_provider);
        }
    }

    private static bool IsRegistered()
    {
        // Reads the field once into a local so the null check and the lookup see the same
        // instance.
        var provider = _provider;
        return provider is not null && BrinoRexLocalizer.ResourceManager.Providers.Contains<ILocaleResourceProvider>(provider);
    }

    /// <summary>
    /// Registers embedded locale resources and preloads BrinoRex.Blazor strings so that
    /// synchronous <see cref="ILocalizer.GetString(string)"/> calls work on the first render.
    /// </summary>
    public static async System.Threading.Tasks.Task PreloadBlazorLocalesAsync(params string[] cultures)
    {
        // Registration must precede preloading, otherwise no Blazor strings are available to
        // preload.
        AddBlazorLocales();
        await BrinoRexLocalizer.PreloadAsync(cultures);
    }

    /// <summary>
    /// Initializes BrinoRex.Blazor localization with a default culture.
    /// Convenience method that registers locales and preloads strings for the given culture.
    /// </summary>
    /// <param name="defaultCulture">Default UI culture (for example "en-US" or "zh-CN").</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public static async System.Threading.Tasks.Task InitializeAsync(string defaultCulture = "en-US")
    {
        AddBlazorLocales();
        await BrinoRexLocalizer.PreloadAsync(new[] { defaultCulture });
    }
}

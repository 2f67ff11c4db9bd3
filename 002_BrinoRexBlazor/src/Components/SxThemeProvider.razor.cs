using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BrinoRex.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Blazor theme provider that binds to ThemeState and synchronizes CSS variables.
/// This component should be placed at the root of the Blazor application.
/// </summary>
public class SxThemeProvider : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The provider is used to resolve optional services by type at runtime, where the concrete
    /// type is not referenced at compile time.
    /// </summary>
    [Inject] private IServiceProvider ServiceProvider { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// When not passed, these are filled from DI in OnInitialized and may remain null, so every use
    /// is null-checked.
    /// </summary>
    [Parameter] public IThemeState ThemeState { get; set; } = null!;
    [Parameter] public ILocaleState LocaleState { get; set; } = null!;

    private IJSObjectReference? _themeRuntimeModule;
    private bool _isDisposed;
    private IDisposable? _localeSyncActivator; // AspNetCore locale JS activator

    // Root initializers that already ran: a singleton one is shared by every root and runs once,
    // a scoped one is new in each root's scope and runs once there.
    private static readonly ConditionalWeakTable<ISxAppRootInitializer, object> RanRootInitializers = new();

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
    }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Resolve state objects
        ThemeState ??= ServiceProvider.GetService(typeof(IThemeState)) as IThemeState;
        // Resolution goes through GetService instead of injection, so missing registrations give
        // null rather than a failure.
        LocaleState ??= ServiceProvider.GetService(typeof(ILocaleState)) as ILocaleState;

        // Activate the AspNetCore locale JS sync when available.
        try
        {
            // The type is looked up by name, so this component works whether or not the activator
            // is present. Resolving it is enough to activate it, and the reference is kept as
            // IDisposable.
            var activatorType = Type.GetType("BrinoRex.Blazor.AspNetCore.LocaleSyncActivator, BrinoRex.Blazor");
            if (activatorType != null)
            {
                _localeSyncActivator = ServiceProvider.GetService(activatorType) as IDisposable;
            }
        }
        catch
        {
            // Silently skip if activator not available
        }
    }

    /// <summary>
    /// Runs the registered root initializers (saved icon theme, agent capability registrations …)
    /// as the root starts; placed ahead of the shell, their synchronous work is done before it renders.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        foreach (var initializer in ServiceProvider.GetServices<ISxAppRootInitializer>())
        {
            if (RanRootInitializers.TryAdd(initializer, initializer))
                await initializer.InitializeAsync();
        }
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // JS interop is unavailable during prerender, so module loading waits for the first render
        // after it.
        if (firstRender)
        {
            try
            {
                // Load JS interop module using the shared BrinoRex content path.
                _themeRuntimeModule = await JS.InvokeAsync<IJSObjectReference>(
                    "import",
                    BrinoRexJsModulePaths.ForHost("/_content/BrinoRex.Blazor/js/theme-runtime.js?v=4"));

                // Initialize theme runtime
                await _themeRuntimeModule.InvokeVoidAsync("ThemeRuntime.init");

                // Sync initial theme and locale (a locale choice reloads the page) to CSS
                await SyncToCSS();
                await SyncLocaleToCSS();

                // Push the density scale once so it's in sync from first paint.
                if (ThemeState is not null)
                {
                    // This repeats the density call already made inside SyncToCSS.
                    await SyncDensityToCSS();
                }

                // Subscribe to theme changes
                if (ThemeState is not null)
                {
                    // Subscriptions are made only after the module loaded. If import throws, no
                    // handlers are attached, and the change handlers also bail while the module is
                    // null.
                    ThemeState.Changed += OnThemeChanged;
                    ThemeState.BackgroundColorChanged += OnBackgroundColorChanged;
                }

                // Subscribe to locale changes
                if (LocaleState is not null)
                {
                    LocaleState.Changed += OnLocaleChanged;
                }
            }
            catch (Exception ex)
            {
                // Failure is logged, not rethrown, so the app still runs unthemed.
                Console.Error.WriteLine($"Failed to load ThemeRuntime: {ex.Message}");
            }

            // Initialize MAUI theme bridge (if in MAUI context)
            try
            {
                // This is an optional bridge found by name and invoked by reflection. Any failure
                // is swallowed, so contexts without it are unaffected.
                var bridgeType = Type.GetType("BrinoRex.Core.Maui.BrinoRexThemeBridge, BrinoRex.Core");
                if (bridgeType != null)
                {
                    var bridge = ServiceProvider.GetService(bridgeType);
                    bridge?.GetType().GetMethod("EnsureInitialized")?.Invoke(bridge, null);
                }
            }
            catch
            {
                // Bridge not available
            }
        }
    }

    private void OnThemeChanged()
    {
        if (_isDisposed || _themeRuntimeModule is null)
            return;

        // State events can fire off the renderer's context, and InvokeAsync marshals the JS calls
        // back onto it.
        InvokeAsync(SyncToCSS);
    }

    private void OnLocaleChanged()
    {
        if (_isDisposed || _themeRuntimeModule is null)
            return;

        InvokeAsync(SyncLocaleToCSS);
    }

    /// <summary>
    /// Handles background color changes by applying the custom color through the
    /// theme runtime when the theme mode is System or Custom.
    /// </summary>
    private void OnBackgroundColorChanged(string? hex)
    {
        // Unlike the other handlers, there is no _isDisposed check here; JSDisconnectedException
        // is swallowed below.
        if (_themeRuntimeModule is null) return;

        _ = InvokeAsync(async () =>
        {
            try
            {
                // A background applies in System and Custom mode (null clears it); in Light or
                // Dark mode the hex is ignored.
                if (ThemeState?.Mode is ThemeMode.System or ThemeMode.Custom)
                {
                    await _themeRuntimeModule.InvokeVoidAsync(
                        "ThemeRuntime.setBackgroundColor",
                        hex,
                        false);
                }
            }
            catch (JSDisconnectedException) { }
        });
    }

    /// <summary>
    /// The call order is colour, font scale, density, mode, background, then design style. The
    /// background is set after the mode so that a switch to System does not replace it. A failure
    /// stops the remaining calls.
    /// </summary>
    private async Task SyncToCSS()
    {
        if (_themeRuntimeModule is null) return;

        try
        {
            if (ThemeState is not null)
            {
                // Apply primary color
                await _themeRuntimeModule.InvokeVoidAsync(
                    "ThemeRuntime.setPrimaryColor",
                    ThemeState.PrimarySeedHex,
                    false);

                // Apply scaling
                await _themeRuntimeModule.InvokeVoidAsync(
                    "ThemeRuntime.setFontScale",
                    ThemeState.FontScale,
                    false);

                await _themeRuntimeModule.InvokeVoidAsync(
                    "ThemeRuntime.setDensityScale",
                    ThemeState.DensityScale,
                    false);

                // Apply theme mode
                var mode = ThemeState.Mode.ToString().ToLowerInvariant();
                await _themeRuntimeModule.InvokeVoidAsync(
                    "ThemeRuntime.setThemeMode",
                    mode,
                    false);

                // In System mode the background colour tints the page for either OS setting; in
                // Custom mode it is the page (null clears it)
                if (ThemeState.Mode is ThemeMode.System or ThemeMode.Custom)
                {
                    await _themeRuntimeModule.InvokeVoidAsync(
                        "ThemeRuntime.setBackgroundColor",
                        ThemeState.BackgroundSeedHex,
                        false);
                }

                // Apply design style
                var designStyle = ThemeState.DesignStyle.ToString().ToLowerInvariant();
                await _themeRuntimeModule.InvokeVoidAsync(
                    "ThemeRuntime.setDesignStyle",
                    designStyle,
                    false);
            }
        }
        catch (Exception ex)
        {
            // Best effort - don't crash the app if this fails
            Console.Error.WriteLine($"Failed to sync theme to CSS: {ex.Message}");
        }
    }

    private async Task SyncLocaleToCSS()
    {
        if (_themeRuntimeModule is null || LocaleState is null) return;

        try
        {
            await _themeRuntimeModule.InvokeVoidAsync(
                "ThemeRuntime.setLocale",
                LocaleState.CultureName,
                false);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Failed to sync locale to CSS: {ex.Message}");
        }
    }

    private async Task SyncDensityToCSS()
    {
        if (_themeRuntimeModule is null || ThemeState is null) return;

        try
        {
            await _themeRuntimeModule.InvokeVoidAsync(
                "ThemeRuntime.setDensityScale",
                ThemeState.DensityScale,
                false);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Failed to sync density to CSS: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The flag is set first so that handlers already queued return early during teardown.
        _isDisposed = true;

        if (ThemeState is not null)
        {
            ThemeState.Changed -= OnThemeChanged;
            ThemeState.BackgroundColorChanged -= OnBackgroundColorChanged;
        }

        if (LocaleState is not null)
        {
            LocaleState.Changed -= OnLocaleChanged;
        }

        if (_themeRuntimeModule is not null)
        {
            try
            {
                // Disposal errors, such as a disconnected circuit, are ignored because nothing can
                // be done at this point.
                await _themeRuntimeModule.DisposeAsync();
            }
            catch
            {
                // Ignore cleanup errors
            }
        }

    }
}

/*
 * Keeps the browser's culture cookie in step with ILocaleState: the constructor subscribes to
 * CultureChanged, each change writes the cookie through JS interop and, in Reload mode, reloads
 * the page, and Dispose unsubscribes.
 */
using Microsoft.JSInterop;
using Microsoft.Extensions.Options;
using BrinoRex.Core;

namespace BrinoRex.Blazor.AspNetCore;

public sealed class AspNetCoreLocaleSync : IDisposable
{
    private readonly ILocaleState _localeState;
    private readonly IJSRuntime _jsRuntime;
    private readonly BrinoRexAspNetCoreOptions _options;

    public AspNetCoreLocaleSync(
        ILocaleState localeState,
        IJSRuntime jsRuntime,
        IOptions<BrinoRexAspNetCoreOptions> options)
    {
        _localeState = localeState;
        _jsRuntime = jsRuntime;
        _options = options.Value;
        _localeState.CultureChanged += OnCultureChanged;
    }

    private async void OnCultureChanged(LocaleChangedEventArgs args)
    {
        // An empty cookie name skips both the cookie write and the reload.
        if (string.IsNullOrEmpty(_options.LocaleCookieName))
        {
            return;
        }

        try
        {
            // The c=…|uic=… form is what the CookieRequestCultureProvider that
            // UseBrinoRexRequestLocalization registers under the same cookie name reads, for
            // example "c=zh-CN|uic=zh-CN".
            var cookieValue = $"c={args.NewCulture}|uic={args.NewCulture}";
            // The lifetime is cut to whole days: 365 days gives 365, 36 hours gives 1.
            await _jsRuntime.InvokeVoidAsync("BrinoRex.setCookie",
                _options.LocaleCookieName,
                cookieValue,
                (int)_options.CookieExpiration.TotalDays);

            if (_options.LocaleChangeMode == LocaleChangeMode.Reload)
            {
                await _jsRuntime.InvokeVoidAsync("location.reload");
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException ex)
        {
            // The two exceptions above are dropped with no output; only a JSException is written,
            // to the console.
            Console.WriteLine($"[BrinoRex] Locale sync failed: {ex.Message}");
        }
    }

    public void Dispose()
    {
        _localeState.CultureChanged -= OnCultureChanged;
    }
}

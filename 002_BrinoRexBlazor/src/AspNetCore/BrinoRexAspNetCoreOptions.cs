/*
 * Options for the ASP.NET Core integration: cookie names and lifetime, how a locale change is
 * applied, the cultures request localization accepts, and the theme defaults used before the
 * cookie is read.
 */
using Microsoft.AspNetCore.Http;

namespace BrinoRex.Blazor.AspNetCore;

public sealed class BrinoRexAspNetCoreOptions
{
    public string ThemeCookieName { get; set; } = "BrinoRex.Theme";

    /// <summary>
    /// An empty name turns off both the cookie write on a locale change and the cookie culture
    /// provider.
    /// </summary>
    public string LocaleCookieName { get; set; } = ".AspNetCore.Culture";

    public TimeSpan CookieExpiration { get; set; } = TimeSpan.FromDays(365);

    public SameSiteMode SameSiteMode { get; set; } = SameSiteMode.Lax;

    public bool SecureCookies { get; set; } = true;

    public LocaleChangeMode LocaleChangeMode { get; set; } = LocaleChangeMode.Reload;

    public string[] SupportedCultures { get; set; } = ["en-US", "zh-CN"];

    public string DefaultCulture { get; set; } = "en-US";

    public string DefaultThemeMode { get; set; } = "System";

    public string DefaultPrimaryColor { get; set; } = "#3B82F6";
}

public enum LocaleChangeMode
{
    Reload,
    None,
}

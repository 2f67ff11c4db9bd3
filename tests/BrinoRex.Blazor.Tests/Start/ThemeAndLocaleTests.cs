/*
 * Checks how theme and locale state are read from request cookies passed to StartTestContext and
 * written back through the BrinoRex.setCookie JS call. It also checks how the CSS applier and
 * theme provider hand the result to page scripts. Each cookie-based class sets one cookie in its
 * constructor. Plain ThemeState and BrinoRexLocalizer instances cover the rules that need no
 * services. Culture-changing tests restore the thread cultures in finally blocks.
 */
using System.Globalization;
using System.Text.Json;
using BrinoRex.Blazor.AspNetCore;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.Start;

public class ThemeFromCookieTests : StartTestContext
{
    // The theme cookie the browser sent: dark mode, a green brand colour, Fluent style, 125 % text.
    public ThemeFromCookieTests() : base("BrinoRex.Theme=" + Uri.EscapeDataString(
        "{\"mode\":1,\"primary\":\"#107C10\",\"designStyle\":1,\"fontScale\":1.25}"))
    {
    }

    [Fact]
    public void Theme_switch_is_read_back_from_the_cookie_and_written_to_it()
    {
        var theme = Services.GetRequiredService<IThemeState>();
        // Every field of the cookie JSON comes through: mode 1 reads as Dark and designStyle 1 as
        // Fluent.
        Assert.Equal(ThemeMode.Dark, theme.Mode);
        Assert.Equal("#107C10", theme.PrimarySeedHex);
        Assert.Equal(UIDesignStyle.Fluent, theme.DesignStyle);
        Assert.Equal(1.25, theme.FontScale);

        // Changing the mode writes the whole theme back, so the untouched primary colour is still
        // in the cookie.
        theme.SetMode(ThemeMode.Light);

        var write = JSInterop.Invocations["BrinoRex.setCookie"].Last();
        Assert.Equal("BrinoRex.Theme", write.Arguments[0]);
        using var json = JsonDocument.Parse((string)write.Arguments[1]!);
        Assert.Equal((int)ThemeMode.Light, json.RootElement.GetProperty("mode").GetInt32());
        Assert.Equal("#107C10", json.RootElement.GetProperty("primary").GetString());
        Assert.Equal(365, write.Arguments[2]);
    }

    [Fact]
    public async Task Css_applier_sends_dark_tokens_and_switches_to_light_on_change()
    {
        var theme = Services.GetRequiredService<IThemeState>();
        var applier = Services.GetRequiredService<ThemeCssApplier>();

        // The applier sends the variables, the mode name and the design style in one setVars call.
        await applier.ApplyAsync();
        var dark = JSInterop.Invocations["sx_theme.setVars"].Last();
        Assert.Equal("dark", dark.Arguments[1]);
        Assert.Equal("fluent", dark.Arguments[2]);
        var vars = Assert.IsType<Dictionary<string, string>>(dark.Arguments[0]);
        // Primary-500 is the seed colour itself, and the on-brand colour is white.
        Assert.Equal("#107C10", vars["--sx-primary-500"]);
        Assert.Equal("#FFFFFF", vars["--sx-color-on-brand"]);
        Assert.Equal("#030712", vars["--color-bg-page"]);

        theme.SetMode(ThemeMode.Light);
        // A mode change sends fresh variables by itself, with no further ApplyAsync call.
        Assert.Equal("light", JSInterop.Invocations["sx_theme.setVars"].Last().Arguments[1]);
    }
}

public class WrongTypedThemeCookieTests : StartTestContext
{
    // A theme cookie that is valid JSON but holds the mode as text.
    public WrongTypedThemeCookieTests() : base("BrinoRex.Theme=" + Uri.EscapeDataString("{\"mode\":\"dark\"}"))
    {
    }

    [Fact]
    public void A_theme_cookie_with_a_wrongly_typed_value_leaves_the_default_theme()
    {
        var theme = Services.GetRequiredService<IThemeState>();
        // A mode given as text is not read, and the theme keeps its defaults.
        Assert.Equal(ThemeMode.System, theme.Mode);
        Assert.Equal(ThemeState.DefaultPrimaryHex, theme.PrimarySeedHex);
    }
}

public class CustomBackgroundTests : StartTestContext
{
    // The theme cookie the browser sent: Custom mode with the Peach background.
    public CustomBackgroundTests() : base("BrinoRex.Theme=" + Uri.EscapeDataString("{\"mode\":3,\"background\":\"#FFDAB9\"}"))
    {
    }

    [Fact]
    public void Theme_provider_hands_the_custom_background_to_the_page()
    {
        // The provider imports this module, and Loose mode lets unplanned calls succeed so that
        // only the recorded ones are checked.
        var runtime = JSInterop.SetupModule("/_content/BrinoRex.Blazor/js/theme-runtime.js?v=4");
        runtime.Mode = JSRuntimeMode.Loose;
        var theme = Services.GetRequiredService<IThemeState>();

        Render<SxThemeProvider>();
        // The cookie's background is handed over on the first render.
        Assert.Equal("#FFDAB9", runtime.Invocations["ThemeRuntime.setBackgroundColor"].Last().Arguments[0]);

        // Later background changes reach the page script without a new render.
        theme.SetBackgroundSeedHex("#1A1A2E");
        Assert.Equal("#1A1A2E", runtime.Invocations["ThemeRuntime.setBackgroundColor"].Last().Arguments[0]);
    }
}

public class ThemeRulesTests
{
    [Fact]
    public void Custom_mode_resolves_by_background_and_bad_colours_are_ignored()
    {
        // Built directly, with no cookie or JS involved.
        var theme = new ThemeState();
        theme.SetMode(ThemeMode.Custom);
        theme.SetBackgroundSeedHex("#101820");
        // In Custom mode the resolved mode follows the background, and this background resolves to
        // Dark.
        Assert.Equal(ThemeMode.Dark, theme.ResolvedMode);

        theme.SetPrimarySeedHex("not-a-colour");
        // An invalid colour is ignored, and the default stays.
        Assert.Equal(ThemeState.DefaultPrimaryHex, theme.PrimarySeedHex);

        theme.SetFontScale(9);
        // Font scale is clamped, so 9 becomes MaxScale.
        Assert.Equal(ThemeState.MaxScale, theme.FontScale);
    }

    [Fact]
    public void Recent_colours_move_to_front_without_duplicates()
    {
        var theme = new ThemeState();
        // The input is lower-case, and the check below ignores case when looking for it.
        theme.SetPrimarySeedHex("#107c10", addToRecent: true);
        theme.SetPrimarySeedHex("#0078D4", addToRecent: true);

        // The newest colour goes first, and the older one appears only once.
        Assert.Equal("#0078D4", theme.RecentColors[0]);
        Assert.Single(theme.RecentColors, c => c.Equals("#107C10", StringComparison.OrdinalIgnoreCase));
    }
}

public class LocaleSwitchTests : StartTestContext
{
    /// <summary>
    /// A cookie in the ASP.NET Core culture format that selects zh-CN for both culture and UI
    /// culture.
    /// </summary>
    public LocaleSwitchTests() : base(".AspNetCore.Culture=" + Uri.EscapeDataString("c=zh-CN|uic=zh-CN"))
    {
    }

    [Fact]
    public void Locale_switch_tells_the_localizer_and_saves_the_culture_cookie()
    {
        var previous = CultureInfo.CurrentUICulture;
        try
        {
            // Resolved only for its side effect, and the instance is not kept.
            Services.GetRequiredService<LocaleSyncActivator>();
            var locale = Services.GetRequiredService<ILocaleState>();
            var localizer = Services.GetRequiredService<IBrinoRexLocalizer>();
            Assert.Equal("zh-CN", locale.CultureName);

            var changed = 0;
            localizer.Changed += () => changed++;
            // One SetCulture call must raise Changed exactly once, save the cookie in the same
            // c=|uic= format and reload the page once.
            locale.SetCulture("en-US");

            Assert.Equal(1, changed);
            Assert.Equal("en-US", localizer.CultureName);
            Assert.Contains(JSInterop.Invocations["BrinoRex.setCookie"],
                i => (string?)i.Arguments[0] == ".AspNetCore.Culture" && (string?)i.Arguments[1] == "c=en-US|uic=en-US");
            Assert.Single(JSInterop.Invocations["location.reload"]);
        }
        finally
        {
            // Both thread cultures are restored, whatever SetCulture changed.
            CultureInfo.CurrentUICulture = previous;
            CultureInfo.CurrentCulture = previous;
        }
    }

    [Fact]
    public void After_the_reload_the_theme_provider_gives_the_page_the_chosen_language()
    {
        // The request carries the culture cookie that choosing 简体中文 wrote before the reload.
        var runtime = JSInterop.SetupModule("/_content/BrinoRex.Blazor/js/theme-runtime.js?v=4");
        runtime.Mode = JSRuntimeMode.Loose;

        Render<SxThemeProvider>();

        // The culture from the cookie reaches the page script as "zh-CN".
        Assert.Contains(runtime.Invocations["ThemeRuntime.setLocale"], i => (string?)i.Arguments[0] == "zh-CN");
    }

    [Fact]
    public void Language_list_offers_the_cultures_the_options_support()
    {
        var languages = Services.GetRequiredService<ILanguageProvider>().GetSupportedLanguages();
        // Only the two cultures the options allow are listed, in that order.
        Assert.Equal(new[] { "en-US", "zh-CN" }, languages.Select(l => l.CultureName));
    }

    [Fact]
    public void Unknown_culture_is_refused()
    {
        var locale = Services.GetRequiredService<ILocaleState>();
        // An unknown culture throws and leaves the current one in place.
        Assert.Throws<CultureNotFoundException>(() => locale.SetCulture("xx-NOPE"));
        Assert.Equal("zh-CN", locale.CultureName);
    }
}

public class LocalizerTests
{
    [Fact]
    public void Texts_fall_back_to_english_then_to_the_key_and_format_arguments()
    {
        BlazorLocaleExtensions.AddBlazorLocales();
        // A new localizer reads the shared texts that AddBlazorLocales and the static Add fill.
        var localizer = new BrinoRexLocalizer();

        // zh-CN falls back to the English text here.
        Assert.Equal("Something went wrong", localizer.GetIn("Error.Title", "zh-CN"));
        // An unknown key returns the key itself.
        Assert.Equal("No.Such.Key", localizer.GetIn("No.Such.Key", "en-US"));

        BrinoRexLocalizer.Add("de", "StartTests.Count", "{0} Einträge");
        // "de-AT" falls back to the "de" text, and string.Format fills {0} with 3.
        Assert.Equal("3 Einträge", string.Format(CultureInfo.InvariantCulture, localizer.GetIn("StartTests.Count", "de-AT"), 3));
    }
}

/*
 * Renders a side drawer for choosing a theme colour and writes the choice into the shared
 * `IThemeState`. `Mode` selects the target: the background seed for "background", otherwise the
 * primary seed and its name. `BuildRenderTree` wraps an `SxDrawer` whose body, built by
 * `RenderContent` only while open, shows recent colours, a custom hex editor and the static
 * palette groups. Palette buttons apply a colour through `SelectColor`. The custom editor keeps
 * its text in `_customHex` and applies it through `ApplyCustomHex` on Enter, blur or native picker
 * input. `OnParametersSet` reseeds `_customHex` from the theme each time the drawer goes from
 * closed to open.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Models;
using BrinoRex.Core;
using System.Text.RegularExpressions;
using static BrinoRex.Core.SxPalettes;
using System.Globalization;

namespace BrinoRex.Blazor.Components.App;

public class SxColorPickerDrawer  : ComponentBase
{
    /// <summary>
    /// Added as a bare attribute to every rendered element, so the stylesheet's selectors keyed on
    /// this attribute match them.
    /// </summary>
    private const string CssScope = "brinorex-blazor";
    /// <summary>
    /// Appended straight after the check icon's `color: X` value, which is why it starts with a
    /// semicolon.
    /// </summary>
    private const string CheckIconFontSize = "; font-size: var(--sx-color-picker-drawer-check-icon-size)";

    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public EventCallback<bool> IsOpenChanged { get; set; }

    [Parameter, EditorRequired] public required IBrinoRexLocalizer L { get; set; }

    /// <summary>
    /// Ссылка на сервис настроек темы.
    /// </summary>
    [Parameter, EditorRequired] public required IThemeState Theme { get; set; }

    /// <summary>
    /// Only the exact string "background" is tested anywhere, so any other value, including a typo,
    /// behaves as brand mode.
    /// </summary>
    [Parameter] public string Mode { get; set; } = "brand"; // "brand" or "background"
    [Parameter] public SxDrawerOverlayMode OverlayMode { get; set; } = SxDrawerOverlayMode.Hidden;

    /// <summary>
    /// Text of the custom hex box. The input binder updates it on every keystroke, so it may hold
    /// invalid text until an apply step validates it.
    /// </summary>
    private string _customHex = "#3B82F6";
    /// <summary>
    /// `IsOpen` as seen on the previous `OnParametersSet`, used to detect the closed-to-open
    /// transition.
    /// </summary>
    private bool _prevOpen;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxDrawer>(0);
        builder.AddComponentParameter(1, "IsOpen", IsOpen);
        // The drawer's close notification goes through `HandleDrawerClosed`, so this component
        // updates its own `IsOpen` before telling the parent.
        builder.AddComponentParameter(2, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, HandleDrawerClosed));
        builder.AddComponentParameter(3, "HeaderText", GetHeaderText());
        builder.AddComponentParameter(4, "Width", "var(--sx-color-picker-drawer-width)");
        builder.AddComponentParameter(5, "BodyPadding", "0");
        builder.AddComponentParameter(6, "OverlayMode", OverlayMode);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        // The body is not built while closed, so nothing inside it renders or reads the theme
        // until the drawer opens.
        if (!IsOpen) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-color-picker-drawer");
        builder.AddAttribute(2, CssScope);

        // A null list makes the comparison false, so the section is skipped for both null and
        // empty.
        if (Theme.RecentColors?.Count > 0)
        {
            // Regions give each helper its own sequence-number space, so every helper can start
            // counting at 0 without clashing with this method's numbers.
            builder.OpenRegion(3);
            RenderRecentSection(builder);
            builder.CloseRegion();
        }

        builder.OpenRegion(4);
        RenderCustomSection(builder);
        builder.CloseRegion();

        foreach (var group in _groups)
        {
            // The same region sequence is reused per group; each region is a separate subtree, so
            // the repeated 5 is allowed.
            builder.OpenRegion(5);
            RenderGroupSection(builder, group);
            builder.CloseRegion();
        }

        builder.CloseElement();
    }

    private void RenderRecentSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-cpd-section");
        builder.AddAttribute(2, CssScope);

        builder.OpenRegion(3);
        RenderSectionHeader(builder, "clock-rotate-left", "color-picker.recent", L["ThemeEditor_Recent"]);
        builder.CloseRegion();

        builder.AddMarkupContent(4, "\n");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sx-cpd-color-grid");
        builder.AddAttribute(7, CssScope);
        foreach (var color in Theme.RecentColors)
        {
            builder.OpenRegion(8);
            // Every recent colour uses the custom name key, so picking one in brand mode sets the
            // primary name to custom rather than a palette name.
            RenderColorButton(builder, color, "Color_Name_Custom",
                new object[] { color, "color-picker.selected" });
            builder.CloseRegion();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderCustomSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-cpd-section");
        builder.AddAttribute(2, CssScope);

        builder.OpenRegion(3);
        RenderSectionHeader(builder, "wand-magic-sparkles", "color-picker.custom", L["ThemeEditor_Custom"]);
        builder.CloseRegion();

        builder.AddMarkupContent(4, "\n");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sx-cpd-custom-row");
        builder.AddAttribute(7, CssScope);

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "sx-cpd-color-btn preview");
        // Preview and title follow the box as typed, not the applied theme value, because
        // `_customHex` changes on each input event.
        builder.AddAttribute(10, "style", "background-color: " + _customHex);
        builder.AddAttribute(11, "title", GetColorName(_customHex));
        builder.AddAttribute(12, CssScope);
        builder.CloseElement();

        builder.AddMarkupContent(13, "\n");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "sx-cpd-custom-info");
        builder.AddAttribute(16, CssScope);

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "sx-cpd-color-name");
        builder.AddAttribute(19, CssScope);
        builder.AddContent(20, GetColorName(_customHex));
        builder.CloseElement();

        builder.AddMarkupContent(21, "\n");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "sx-cpd-custom-controls");
        builder.AddAttribute(24, CssScope);

        builder.OpenElement(25, "input");
        builder.AddAttribute(26, "type", "text");
        builder.AddAttribute(27, "class", "sx-cpd-hex-input");
        builder.AddAttribute(28, "style", "background-color: " + _customHex + "; color: " + GetContrastColor(_customHex));
        builder.AddAttribute(29, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnHexKeyDown));
        builder.AddAttribute(30, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnHexBlur));
        builder.AddAttribute(31, "placeholder", "#RRGGBB");
        // Two-way binding: the value is formatted from `_customHex`, `oninput` writes it back, and
        // `SetUpdatesAttributeName` tells the renderer that the browser updates `value` itself.
        builder.AddAttribute(32, "value", BindConverter.FormatValue(_customHex));
        builder.AddAttribute(33, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _customHex = value, _customHex));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(34, CssScope);
        builder.CloseElement();

        builder.AddMarkupContent(35, "\n");
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "sx-cpd-picker-wrap");
        builder.AddAttribute(38, CssScope);

        builder.OpenElement(39, "input");
        builder.AddAttribute(40, "type", "color");
        builder.AddAttribute(41, "class", "sx-cpd-native-picker");
        builder.AddAttribute(42, "value", _customHex);
        // Each native picker input applies at once, unlike the text box, which waits for Enter or
        // blur.
        builder.AddAttribute(43, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnNativePickerChanged));
        builder.AddAttribute(44, CssScope);
        builder.CloseElement();

        builder.AddMarkupContent(45, "\n");
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "sx-cpd-picker-icon");
        builder.AddAttribute(48, CssScope);
        builder.OpenComponent<SxIcon>(49);
        builder.AddComponentParameter(50, "Name", "eye-dropper");
        builder.AddComponentParameter(51, "ColorKey", "color-picker.custom.picker");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement(); // picker-wrap
        builder.CloseElement(); // custom-controls
        builder.CloseElement(); // custom-info
        builder.CloseElement(); // custom-row
        builder.CloseElement(); // section
    }

    private void RenderGroupSection(RenderTreeBuilder builder, ColorGroup group)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-cpd-section");
        builder.AddAttribute(2, CssScope);

        builder.OpenRegion(3);
        // The header icon colour key is built from the group's title key and icon name.
        RenderSectionHeader(builder, group.IconName, SxIconColorKey.From(group.TitleKey, group.IconName), L[group.TitleKey]);
        builder.CloseRegion();

        builder.AddMarkupContent(4, "\n");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sx-cpd-color-grid");
        builder.AddAttribute(7, CssScope);
        foreach (var color in group.Colors)
        {
            builder.OpenRegion(8);
            // Palette buttons pass their own name key, so selecting one in brand mode also records
            // that colour's name.
            RenderColorButton(builder, color.Hex, color.NameKey,
                new object[] { color.Hex, color.NameKey, "color-picker.selected" });
            builder.CloseRegion();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private static void RenderSectionHeader(RenderTreeBuilder builder, string iconName, string colorKey, string title)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-cpd-section-header");
        builder.AddAttribute(2, CssScope);
        builder.OpenComponent<SxIcon>(3);
        builder.AddComponentParameter(4, "Name", iconName);
        builder.AddComponentParameter(5, "ColorKey", colorKey);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, CssScope);
        builder.AddContent(9, title);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderColorButton(RenderTreeBuilder builder, string hex, string nameKey, object[] selectedColorKeyParts)
    {
        // Compares against the seed for the current mode, ignoring case, so `#3b82f6` marks the
        // `#3B82F6` button active.
        var active = IsActive(hex);

        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "sx-cpd-color-btn " + (active ? "active" : ""));
        builder.AddAttribute(2, "style", "background-color: " + hex);
        builder.AddAttribute(3, "title", GetColorName(hex));
        // The lambda captures this button's hex and name key, so each button selects its own
        // colour.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectColor(hex, nameKey)));
        builder.AddAttribute(5, CssScope);
        if (active)
        {
            builder.OpenComponent<SxIcon>(6);
            builder.AddComponentParameter(7, "Name", "check");
            // The check mark uses black or white, picked from the button's colour, so it stays
            // visible on light and dark swatches.
            builder.AddComponentParameter(8, "Style", "color: " + GetContrastColor(hex) + CheckIconFontSize);
            builder.AddComponentParameter(9, "ColorKey", SxIconColorKey.From(selectedColorKeyParts));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Resets only on the closed-to-open edge, so parent re-renders while open do not overwrite
        // what the user is typing. Null seeds fall back to `#FFFFFF` for background and `#3B82F6`
        // for brand.
        if (IsOpen && !_prevOpen)
        {
            _customHex = Mode == "background"
                ? Theme.BackgroundSeedHex ?? "#FFFFFF"
                : Theme.PrimarySeedHex ?? "#3B82F6";
        }
        _prevOpen = IsOpen;
    }

    private string GetHeaderText()
    {
        return Mode == "background"
            ? L["ThemeEditor_BackgroundColor"]
            : L["ThemeEditor_ThemeColor"];
    }

    private bool IsActive(string hex)
    {
        // If the seed is null, no button is active.
        return string.Equals(Mode == "background" ? Theme.BackgroundSeedHex : Theme.PrimarySeedHex,
            hex, StringComparison.OrdinalIgnoreCase);
    }

    private void SelectColor(string hex, string nameKey = "Color_Name_Custom")
    {
        // Background mode sets only the seed; brand mode also records the colour's name key.
        if (Mode == "background")
        {
            Theme.SetBackgroundSeedHex(hex);
        }
        else
        {
            Theme.SetPrimarySeedHex(hex, true);
            Theme.SetPrimaryName(nameKey);
        }
        // Syncs the custom editor to the picked colour so its preview and hex box show the
        // selection.
        _customHex = hex;
    }

    private void ApplyCustomHex()
    {
        // Invalid text is silently ignored, and the box keeps showing it. Only `#RRGGBB` or `#RGB`
        // passes.
        if (!IsValidHex(_customHex)) return;

        if (Mode == "background")
        {
            Theme.SetBackgroundSeedHex(_customHex);
        }
        else
        {
            Theme.SetPrimarySeedHex(_customHex, true);
            Theme.SetPrimaryName("Color_Name_Custom");
        }
    }

    private void OnHexKeyDown(KeyboardEventArgs e)
    {
        // Only Enter applies; other keys are ordinary typing handled by the binder.
        if (e.Key == "Enter")
        {
            ApplyCustomHex();
        }
    }

    private void OnHexBlur(FocusEventArgs e)
    {
        ApplyCustomHex();
    }

    private void OnNativePickerChanged(ChangeEventArgs e)
    {
        var val = e.Value?.ToString();
        // A null or empty value leaves both `_customHex` and the theme unchanged.
        if (!string.IsNullOrEmpty(val))
        {
            _customHex = val;
            ApplyCustomHex();
        }
    }

    private async Task HandleDrawerClosed(bool open)
    {
        // Setting `IsOpen` locally makes the next render reflect the drawer's state even if the
        // parent does not bind `IsOpenChanged`.
        IsOpen = open;
        await IsOpenChanged.InvokeAsync(open);
    }

    private string GetColorName(string hex)
    {
        var match = SxPalettes.FindColorName(hex, null, 35d);
        // With no palette match, the title is the localized custom label with the raw hex, e.g.
        // "Custom (#123456)".
        if (match is null) return $"{L["Color_Name_Custom"]} ({hex})";

        // An approximate match is shown with a "≈ " prefix.
        var approx = match.IsApproximate ? "≈ " : "";
        var primary = L[match.NameKey];

        // Если у нас английский — не добиваем скобками, всё уже на английском
        var language = L.CultureName ?? "";
        // Any English culture, such as "en-GB", gets only the localized name, since it is already
        // English.
        if (language.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            return approx + primary;

        // Русский перфекционизм: добавляем английский эквивалент
        var english = L.GetIn(match.NameKey, "en-US");
        // For other cultures the English name is appended when it differs, e.g. localized X with
        // English "Blue" gives "X (Blue)".
        if (!string.Equals(primary, english, StringComparison.OrdinalIgnoreCase))
            return $"{approx}{primary} ({english})";

        // Эквиваленты совпали или перевода нет — возвращаем только основное
        return approx + primary;
    }

    private static string GetContrastColor(string hex)
    {
        // A `#` and at least 7 characters are required, so the short `#RGB` form gets black.
        // Characters after the sixth digit are ignored.
        if (string.IsNullOrEmpty(hex) || !hex.StartsWith('#') || hex.Length < 7) return "#000000";
        try
        {
            var digits = hex.TrimStart('#');
            var r = int.Parse(digits.Substring(0, 2), NumberStyles.HexNumber);
            var g = int.Parse(digits.Substring(2, 2), NumberStyles.HexNumber);
            var b = int.Parse(digits.Substring(4, 2), NumberStyles.HexNumber);
            // Перцептивная яркость (YIQ formula)
            var yiq = ((r * 0.299) + (g * 0.587) + (b * 0.114)) / 255.0;
            return yiq > 0.5 ? "#000000" : "#ffffff";
        }
        catch { return "#000000"; }
    }

    private static bool IsValidHex(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return false;
        // Anchored at both ends and case-insensitive, so `#abc` and `#A1B2C3` pass while `#ABCD`
        // or a missing `#` fail.
        return Regex.IsMatch(hex, @"^#([A-Fa-f0-9]{6}|[A-Fa-f0-9]{3})$");
    }

    /// <summary>
    /// Palette groups in display order, each holding a localization key for its title, an icon name
    /// and its colours. The list is shared by all instances.
    /// </summary>
    private static readonly List<ColorGroup> _groups = new()
    {
        new("ThemeEditor_Basic", "palette", SxPalettes.Basic),
        new("ThemeEditor_Material", "m", SxPalettes.Material),
        new("ThemeEditor_Brand", "mobile-screen", SxPalettes.Brand),
        new("ThemeEditor_X11", "x", SxPalettes.X11)
    };

    private record ColorGroup(string TitleKey, string IconName, IReadOnlyList<ThemeColor> Colors);
}

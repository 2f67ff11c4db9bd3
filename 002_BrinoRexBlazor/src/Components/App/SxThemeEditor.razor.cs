/*
 * Renders a theme colour editor by building the render tree by hand. It shows up to four kinds of
 * cards: recently used primary colours, a custom primary colour, a background colour (only in
 * custom mode), and one card per palette group. Swatch clicks and picker changes write straight to
 * the injected theme state. Text boxes only edit two private draft hex strings until Apply
 * validates and commits them. OnInitialized seeds those drafts from the theme state. Tooltips and
 * labels come from a lookup across all palettes, and check-mark colours come from a luminance
 * test.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Core;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BrinoRex.Blazor.Components.App;

public class SxThemeEditor : ComponentBase
{
    /// <summary>
    /// Added as a valueless attribute on every element, so stylesheet rules scoped by this
    /// attribute match the generated markup.
    /// </summary>
    private const string CssScope = "brinorex-blazor";

    /// <summary>
    /// Source of every visible string: the indexer maps a key to text in the current culture,
    /// CultureName and GetIn drive the bilingual colour names.
    /// </summary>
    [Parameter] public required IBrinoRexLocalizer L { get; set; }
    /// <summary>
    /// Shared theme state read on each render (recent colours, primary seed, mode, background seed)
    /// and written by every click and Apply handler.
    /// </summary>
    [Parameter] public required IThemeState Theme { get; set; }

    /// <summary>
    /// Each entry pairs the hex used for the swatch and for the active check with the localization
    /// key shown as the button title.
    /// </summary>
    private static readonly (string, string)[] _backgroundPresets = new[]
    {
        ("#FFFFF0", "BgColor_Ivory"),
        ("#F0FFF0", "BgColor_Honeydew"),
        ("#E6E6FA", "BgColor_Lavender"),
        ("#FFDAB9", "BgColor_Peach"),
        ("#F0F8FF", "BgColor_AliceBlue"),
        ("#F5F5DC", "BgColor_Beige"),
        ("#2B2B2B", "BgColor_Graphite"),
        ("#1A1A2E", "BgColor_DeepBlue"),
        ("#1A2E1A", "BgColor_DeepForest"),
        ("#2E1A1A", "BgColor_DeepWine"),
        ("#2D1B69", "BgColor_DeepPurple"),
        ("#1B3D2F", "BgColor_InkGreen"),
    };

    /// <summary>
    /// Cards are rendered in list order; each group's icon name is also folded into that header
    /// icon's colour key.
    /// </summary>
    private static readonly List<ColorGroup> _groups = new()
    {
        new("ThemeEditor_Group_Basic", "palette", SxPalettes.Basic),
        new("ThemeEditor_Group_Material", "m", SxPalettes.Material),
        new("ThemeEditor_Group_Brand", "mobile-screen", SxPalettes.Brand),
        new("ThemeEditor_Group_X11", "x", SxPalettes.X11)
    };

    /// <summary>
    /// Sequence numbers are fixed per source position and reused on every loop iteration. No
    /// element carries a key, so the diff matches swatches by position within each loop.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-settings-container");
        builder.AddAttribute(2, CssScope);

        // Recently used colours
        if (Theme.RecentColors.Count > 0)
        {
            // This card appears only when the theme holds at least one recent colour; an empty
            // list renders nothing here.
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "sx-card");
            builder.AddAttribute(5, CssScope);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "sx-card-header");
            builder.AddAttribute(8, CssScope);
            builder.OpenComponent<SxIcon>(9);
            builder.AddComponentParameter(10, "Name", "clock-rotate-left");
            builder.AddComponentParameter(11, "IconStyle", IconStyle.Solid);
            builder.AddComponentParameter(12, "ColorKey", "theme-editor.recent");
            builder.CloseComponent();
            builder.AddMarkupContent(13, " ");
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, CssScope);
            builder.AddContent(16, L["ThemeEditor_Recent"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(17, " ");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "sx-card-body");
            builder.AddAttribute(20, CssScope);
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "color-grid-justify");
            builder.AddAttribute(23, CssScope);

            // The lambda captures the per-iteration loop variable, so each swatch applies its own
            // colour when clicked.
            foreach (var color in Theme.RecentColors)
            {
                // Case-insensitive, so a recent "#3b82f6" is marked active while the seed is
                // "#3B82F6".
                var isActive = Theme.PrimarySeedHex.Equals(color, StringComparison.OrdinalIgnoreCase);

                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "sx-color-item " + (isActive ? "active" : ""));
                builder.AddAttribute(26, "data-sx-tooltip", GetColorName(color));
                builder.AddAttribute(27, "style", "background-color: " + color);
                // No name key is passed, so the default custom name is stored even when the hex
                // also appears in a palette.
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetThemeColor(color)));
                builder.AddAttribute(29, CssScope);
                if (isActive)
                {
                    builder.OpenComponent<SxIcon>(30);
                    builder.AddComponentParameter(31, "Name", "check");
                    builder.AddComponentParameter(32, "IconStyle", IconStyle.Solid);
                    // Black or white is picked from the swatch's luminance, so the check stays
                    // readable on light and dark colours.
                    builder.AddComponentParameter(33, "Color", GetCheckIconColor(color));
                    builder.AddComponentParameter(34, "ColorKey", SxIconColorKey.From(new object[] { color, "theme-editor.selected" }));
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Custom primary colour
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "sx-card");
        builder.AddAttribute(37, CssScope);

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "sx-card-header");
        builder.AddAttribute(40, CssScope);
        builder.OpenComponent<SxIcon>(41);
        builder.AddComponentParameter(42, "Name", "wand-magic-sparkles");
        builder.AddComponentParameter(43, "IconStyle", IconStyle.Solid);
        builder.AddComponentParameter(44, "ColorKey", "theme-editor.custom");
        builder.CloseComponent();
        builder.AddMarkupContent(45, " ");
        builder.OpenElement(46, "span");
        builder.AddAttribute(47, CssScope);
        builder.AddContent(48, L["ThemeEditor_Custom"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(49, " ");
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "sx-card-body");
        builder.AddAttribute(52, CssScope);
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "style", "display: flex; flex-direction: column; gap: 1rem;");
        builder.AddAttribute(55, CssScope);
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "style", "display: flex; align-items: center; gap: 0.75rem; flex-wrap: nowrap;");
        builder.AddAttribute(58, CssScope);

        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "sx-color-item");
        // Tooltip and label read the draft, which the text box rewrites on every keystroke, so the
        // preview and name follow typing before Apply.
        builder.AddAttribute(61, "data-sx-tooltip", GetColorName(_customHex));
        builder.AddAttribute(62, "style", "background-color: " + _customHex + "; cursor: default; flex-shrink: 0;");
        builder.AddAttribute(63, CssScope);
        builder.CloseElement();

        builder.AddMarkupContent(64, " ");
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "style", "flex: 1; min-width: 0; display: flex; flex-direction: column; gap: 0.25rem;");
        builder.AddAttribute(67, CssScope);

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "style", "font-weight: var(--sx-font-weight-semibold); color: var(--color-text-primary); white-space: nowrap; overflow: hidden; text-overflow: ellipsis;");
        builder.AddAttribute(70, CssScope);
        builder.AddContent(71, GetColorName(_customHex));
        builder.CloseElement();

        builder.AddMarkupContent(72, " ");
        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "style", "display: flex; align-items: center; gap: 0.5rem;");
        builder.AddAttribute(75, CssScope);

        builder.OpenElement(76, "input");
        builder.AddAttribute(77, "type", "text");
        builder.AddAttribute(78, "class", "sx-select");
        builder.AddAttribute(79, "style", "width: 7.5rem; font-size: var(--sx-type-code-font-size); font-family: var(--sx-type-code-font-family); height: 2.25rem;");
        builder.AddAttribute(80, "placeholder", "#RRGGBB");
        // The value is bound to the draft through oninput. SetUpdatesAttributeName tells the
        // renderer this event updates "value", keeping the DOM and the field in step. No
        // validation happens until Apply.
        builder.AddAttribute(81, "value", BindConverter.FormatValue(_customHex));
        builder.AddAttribute(82, "oninput", EventCallback.Factory.CreateBinder(this, value => _customHex = value, _customHex));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(83, CssScope);
        builder.CloseElement();

        builder.AddMarkupContent(84, " ");
        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "style", "position: relative; flex-shrink: 0; width: 2.25rem; height: 2.25rem;");
        builder.AddAttribute(87, CssScope);

        // The native colour input is fully transparent and stacked above the eye-dropper icon,
        // whose pointer-events are off. A click therefore opens the picker while the icon stays
        // visible.
        builder.OpenElement(88, "input");
        builder.AddAttribute(89, "type", "color");
        builder.AddAttribute(90, "id", "colorPicker");
        builder.AddAttribute(91, "style", "position: absolute; top: 0; left: 0; width: 100%; height: 100%; opacity: 0; cursor: pointer; z-index: 2;");
        builder.AddAttribute(92, "value", _customHex);
        // Unlike the text box, a committed picker change is applied at once through
        // OnPickerChanged.
        builder.AddAttribute(93, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPickerChanged));
        builder.AddAttribute(94, CssScope);
        builder.CloseElement();

        builder.AddMarkupContent(95, " ");
        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "sx-btn-mini");
        builder.AddAttribute(98, "style", "position: absolute; top: 0; left: 0; width: 100%; height: 100%; pointer-events: none; display: flex; align-items: center; justify-content: center; z-index: 1;");
        builder.AddAttribute(99, CssScope);
        builder.OpenComponent<SxIcon>(100);
        builder.AddComponentParameter(101, "Name", "eye-dropper");
        builder.AddComponentParameter(102, "IconStyle", IconStyle.Solid);
        builder.AddComponentParameter(103, "ColorKey", "theme-editor.custom.picker");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(104, " ");
        builder.OpenElement(105, "button");
        builder.AddAttribute(106, "type", "button");
        builder.AddAttribute(107, "class", "sx-btn-text");
        builder.AddAttribute(108, "style", "flex-shrink: 0; white-space: nowrap; align-self: flex-end; margin-bottom: 0.1rem;");
        // Apply commits the draft only if it passes IsValidHex; otherwise nothing happens and no
        // message is shown.
        builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyCustomColor));
        builder.AddAttribute(110, CssScope);
        builder.AddContent(111, L["Common_Apply"]);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Background colour, only in the custom mode
        if (Theme.Mode == ThemeMode.Custom)
        {
            // Rendered only while the theme mode is Custom. The background draft field is kept in
            // other modes, so it reappears unchanged when Custom returns.
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "sx-card");
            builder.AddAttribute(114, CssScope);

            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "sx-card-header");
            builder.AddAttribute(117, CssScope);
            builder.OpenComponent<SxIcon>(118);
            builder.AddComponentParameter(119, "Name", "fill-drip");
            builder.AddComponentParameter(120, "IconStyle", IconStyle.Solid);
            builder.AddComponentParameter(121, "ColorKey", "theme-editor.background");
            builder.CloseComponent();
            builder.AddMarkupContent(122, " ");
            builder.OpenElement(123, "span");
            builder.AddAttribute(124, CssScope);
            builder.AddContent(125, L["ThemeEditor_BackgroundColor"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(126, " ");
            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "sx-card-body");
            builder.AddAttribute(129, CssScope);

            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "sx-bg-color-grid");
            builder.AddAttribute(132, CssScope);
            // Preset buttons set the background immediately without validation. They are marked
            // active by a case-insensitive match against the theme's current background seed.
            foreach (var bg in _backgroundPresets)
            {
                builder.OpenElement(133, "button");
                builder.AddAttribute(134, "class", "sx-color-btn " + (IsBgColorActive(bg.Item1) ? "active" : ""));
                builder.AddAttribute(135, "style", "background-color: " + bg.Item1);
                builder.AddAttribute(136, "title", L[bg.Item2]);
                builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetBackgroundColor(bg.Item1)));
                builder.AddAttribute(138, CssScope);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(139, " ");
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "style", "display: flex; align-items: center; gap: 0.5rem; margin-top: 0.75rem;");
            builder.AddAttribute(142, CssScope);

            builder.OpenElement(143, "input");
            builder.AddAttribute(144, "type", "text");
            builder.AddAttribute(145, "class", "sx-select");
            builder.AddAttribute(146, "style", "width: 7.5rem; font-size: var(--sx-type-code-font-size); font-family: var(--sx-type-code-font-family); height: 2.25rem;");
            builder.AddAttribute(147, "placeholder", "#RRGGBB");
            // Same draft binding as the primary text box: typing only updates the field, and the
            // Apply button below validates and commits it.
            builder.AddAttribute(148, "value", BindConverter.FormatValue(_customBgHex));
            builder.AddAttribute(149, "oninput", EventCallback.Factory.CreateBinder(this, value => _customBgHex = value, _customBgHex));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(150, CssScope);
            builder.CloseElement();

            builder.AddMarkupContent(151, " ");
            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "style", "position: relative; flex-shrink: 0; width: 2.25rem; height: 2.25rem;");
            builder.AddAttribute(154, CssScope);

            builder.OpenElement(155, "input");
            builder.AddAttribute(156, "type", "color");
            builder.AddAttribute(157, "style", "position: absolute; top: 0; left: 0; width: 100%; height: 100%; opacity: 0; cursor: pointer; z-index: 2;");
            builder.AddAttribute(158, "value", _customBgHex);
            // A committed picker change writes the draft and applies it straight away, like the
            // primary picker.
            builder.AddAttribute(159, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnBgPickerChanged));
            builder.AddAttribute(160, CssScope);
            builder.CloseElement();

            builder.AddMarkupContent(161, " ");
            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "sx-btn-mini");
            builder.AddAttribute(164, "style", "position: absolute; top: 0; left: 0; width: 100%; height: 100%; pointer-events: none; display: flex; align-items: center; justify-content: center; z-index: 1;");
            builder.AddAttribute(165, CssScope);
            builder.OpenComponent<SxIcon>(166);
            builder.AddComponentParameter(167, "Name", "eye-dropper");
            builder.AddComponentParameter(168, "IconStyle", IconStyle.Solid);
            builder.AddComponentParameter(169, "ColorKey", "theme-editor.background.picker");
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(170, " ");
            builder.OpenElement(171, "button");
            builder.AddAttribute(172, "type", "button");
            builder.AddAttribute(173, "class", "sx-btn-text");
            builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyCustomBgColor));
            builder.AddAttribute(175, CssScope);
            builder.AddContent(176, L["Common_Apply"]);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Palette groups
        foreach (var group in _groups)
        {
            // One card per group in _groups order, each listing that palette's colours as
            // swatches.
            builder.OpenElement(177, "div");
            builder.AddAttribute(178, "class", "sx-card");
            builder.AddAttribute(179, CssScope);

            builder.OpenElement(180, "div");
            builder.AddAttribute(181, "class", "sx-card-header");
            builder.AddAttribute(182, CssScope);
            builder.OpenComponent<SxIcon>(183);
            builder.AddComponentParameter(184, "Name", group.Icon);
            builder.AddComponentParameter(185, "IconStyle", IconStyle.Solid);
            // The icon colour key is built from the group's title key and icon name.
            builder.AddComponentParameter(186, "ColorKey", SxIconColorKey.From(new object[] { group.TitleKey, group.Icon }));
            builder.CloseComponent();
            builder.AddMarkupContent(187, " ");
            builder.OpenElement(188, "span");
            builder.AddAttribute(189, CssScope);
            builder.AddContent(190, L[group.TitleKey]);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(191, " ");
            builder.OpenElement(192, "div");
            builder.AddAttribute(193, "class", "sx-card-body");
            builder.AddAttribute(194, CssScope);
            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "color-grid-justify");
            builder.AddAttribute(197, CssScope);

            foreach (var color in group.Colors)
            {
                var isActive = Theme.PrimarySeedHex.Equals(color.Hex, StringComparison.OrdinalIgnoreCase);

                builder.OpenElement(198, "div");
                builder.AddAttribute(199, "class", "sx-color-item " + (isActive ? "active" : ""));
                builder.AddAttribute(200, "data-sx-tooltip", GetColorName(color.Hex));
                builder.AddAttribute(201, "style", "background-color: " + color.Hex);
                // Palette swatches pass their own name key, so the theme records the palette name
                // instead of the custom name.
                builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetThemeColor(color.Hex, color.NameKey)));
                builder.AddAttribute(203, CssScope);
                if (isActive)
                {
                    builder.OpenComponent<SxIcon>(204);
                    builder.AddComponentParameter(205, "Name", "check");
                    builder.AddComponentParameter(206, "IconStyle", IconStyle.Solid);
                    builder.AddComponentParameter(207, "Color", GetCheckIconColor(color.Hex));
                    // The selected check's colour key combines the hex, the palette name key and a
                    // selected marker.
                    builder.AddComponentParameter(208, "ColorKey", SxIconColorKey.From(new object[] { color.Hex, color.NameKey, "theme-editor.selected" }));
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Runs once per component instance, so later theme changes made elsewhere do not reach the
    /// drafts except through this component's own handlers.
    /// </summary>
    protected override void OnInitialized()
    {
        // The primary text box opens showing the colour currently in use.
        _customHex = Theme.PrimarySeedHex;
        if (Theme.BackgroundSeedHex is not null)
        {
            // Without a background seed the draft keeps its field default, which is also the first
            // background preset.
            _customBgHex = Theme.BackgroundSeedHex;
        }
    }

    /// <summary>
    /// Searches Basic, Material, Brand and X11 in that order, and the first case-insensitive hex
    /// match wins. An unmatched hex such as "#123456" returns the localized custom label followed
    /// by "(#123456)". Every call is a linear scan across all four palettes, and it runs once per
    /// swatch on each render.
    /// </summary>
    private string GetColorName(string hex)
    {
        var color = SxPalettes.Basic.Concat(SxPalettes.Material).Concat(SxPalettes.Brand).Concat(SxPalettes.X11)
            .FirstOrDefault(p => p.Hex.Equals(hex, StringComparison.OrdinalIgnoreCase));
        if (color == null)
        {
            return $"{L["Color_Name_Custom"]} ({hex})";
        }

        var localized = L[color.NameKey];
        // Any culture name starting with "en" (e.g. "en-US", "en-GB") gets the localized name
        // alone, without an English suffix.
        if (L.CultureName.StartsWith("en", StringComparison.OrdinalIgnoreCase))
        {
            return localized;
        }

        // In other cultures the English name is appended for reference: a localized "Rot" with
        // English "Red" gives "Rot (Red)".
        var english = L.GetIn(color.NameKey, "en-US");
        if (string.Equals(localized, english, StringComparison.OrdinalIgnoreCase))
        {
            // Avoids a repeated name when a translation equals the English text, e.g. "Magenta"
            // rather than "Magenta (Magenta)".
            return localized;
        }

        return $"{localized} ({english})";
    }

    /// <summary>
    /// Used by swatch clicks; the default name key applies to recent colours. Copying the hex into
    /// the draft makes the custom card mirror whatever was last picked.
    /// </summary>
    private void SetThemeColor(string hex, string name = "Color_Name_Custom")
    {
        // Every primary-colour setter call in this component passes true as the second argument.
        Theme.SetPrimarySeedHex(hex, true);
        Theme.SetPrimaryName(name);
        _customHex = hex;
    }

    /// <summary>
    /// Draft values edited by the text boxes and pickers; these literals hold only until
    /// OnInitialized overwrites them from the theme.
    /// </summary>
    private string _customHex = "#3B82F6";
    private string _customBgHex = "#FFFFF0";

    /// <summary>
    /// Always records the custom name key, even if the typed hex equals a palette entry; an invalid
    /// draft leaves the theme untouched.
    /// </summary>
    private void ApplyCustomColor()
    {
        if (IsValidHex(_customHex))
        {
            Theme.SetPrimarySeedHex(_customHex, true);
            Theme.SetPrimaryName("Color_Name_Custom");
        }
    }

    /// <summary>
    /// A null or empty picker value is ignored. Otherwise the draft takes the picked value and then
    /// goes through the same validation as Apply.
    /// </summary>
    private void OnPickerChanged(ChangeEventArgs e)
    {
        var val = e.Value?.ToString();
        if (!string.IsNullOrEmpty(val))
        {
            _customHex = val;
            ApplyCustomColor();
        }
    }

    /// <summary>
    /// Strips every leading '#' and requires exactly six hex digits, so 3-digit shorthand, empty or
    /// other lengths fall back to white. The weighted sum is scaled to 0..1 and compared with 0.6.
    /// For "#3B82F6": 0.299·59 + 0.587·130 + 0.114·246 = 121.995, and /255 ≈ 0.478 gives white. For
    /// "#FFFF00": 225.93 / 255 ≈ 0.886 gives black.
    /// </summary>
    private static string GetCheckIconColor(string hex)
    {
        if (string.IsNullOrEmpty(hex)) return "white";
        hex = hex.TrimStart('#');
        if (hex.Length != 6) return "white";

        // int.Parse throws on non-hex pairs such as "GG", and the catch turns that into white.
        try
        {
            var r = int.Parse(hex[0..2], System.Globalization.NumberStyles.HexNumber);
            var g = int.Parse(hex[2..4], System.Globalization.NumberStyles.HexNumber);
            var b = int.Parse(hex[4..6], System.Globalization.NumberStyles.HexNumber);

            double luminance = (0.299 * r + 0.587 * g + 0.114 * b) / 255;
            return luminance > 0.6 ? "black" : "white";
        }
        catch
        {
            return "white";
        }
    }

    /// <summary>
    /// Requires a leading '#' followed by exactly 6 or 3 hex digits of either case: "#abc" and
    /// "#A1B2C3" pass; "abc", "#abcd" and whitespace fail.
    /// </summary>
    private static bool IsValidHex(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return false;
        return Regex.IsMatch(hex, @"^#([A-Fa-f0-9]{6}|[A-Fa-f0-9]{3})$");
    }

    /// <summary>
    /// string.Equals with a null background seed returns false, so no preset is marked active until
    /// a background is set.
    /// </summary>
    private bool IsBgColorActive(string hex)
    {
        return string.Equals(Theme.BackgroundSeedHex, hex, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Preset path: no validation is needed for the fixed preset list, and the draft is synced so
    /// the text box shows the chosen preset.
    /// </summary>
    private void SetBackgroundColor(string hex)
    {
        _customBgHex = hex;
        Theme.SetBackgroundSeedHex(hex);
    }

    /// <summary>
    /// Invalid background drafts are silently ignored, matching the primary Apply behaviour.
    /// </summary>
    private void ApplyCustomBgColor()
    {
        if (IsValidHex(_customBgHex))
        {
            Theme.SetBackgroundSeedHex(_customBgHex);
        }
    }

    /// <summary>
    /// Same flow as OnPickerChanged, but for the background draft and setter.
    /// </summary>
    private void OnBgPickerChanged(ChangeEventArgs e)
    {
        var val = e.Value?.ToString();
        if (!string.IsNullOrEmpty(val))
        {
            _customBgHex = val;
            ApplyCustomBgColor();
        }
    }

    /// <summary>
    /// TitleKey serves both as the header's localization key and as part of its icon colour key;
    /// each colour supplies the Hex and NameKey used by swatches and clicks.
    /// </summary>
    private record ColorGroup(string TitleKey, string Icon, IReadOnlyList<SxPalettes.ThemeColor> Colors);
}

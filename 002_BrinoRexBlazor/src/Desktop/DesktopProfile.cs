using System;
using System.Collections.Generic;
using System.Linq;

namespace BrinoRex.Blazor.Desktop;

/// <summary>
/// How the desktop's grid decides its size. The grid always has exactly
/// <b>Columns × Rows</b> cells and every cell is a square of the same pixel size —
/// those are the invariants the device set rests on. Which of the two a profile wants
/// follows from its kind: see <see cref="IsResponsive"/>.
/// <list type="bullet">
/// <item><b>Responsive</b> (<see cref="Fill"/>): the grid is measured once, against the
/// space with no virtual device around it, and then frozen. From then on the emulated
/// device outline is composited over that area; the device resizing, rotating, or being
/// dragged to larger and back again doesn't change the grid, the cell size, or the
/// widget positions. Whatever the outline no longer covers reads as outside the device.</item>
/// <item><b>Fixed</b> (a named device from <see cref="Presets"/>): sized to the device at the device's cell
/// size. Its width decides how many columns fit across; its CSS pixels decide how big a
/// cell is. Every other device is this, under its own name.</item>
/// </list>
/// A fixed device that doesn't fill the space — a phone against the wide
/// desktop, say — is letterboxed rather than stretched, which is what keeps every cell
/// the same size regardless of shape. The device profiles are also the desktop's other <b>runtime
/// mode</b>, distinct from the build-time presentation modes in
/// <see cref="BrinoRex.Core.SxHostPresentation"/>.
/// <para>
/// The immutable profile record is the pipeline's main frame description. Logical grid
/// dimensions, CSS pixel canvas size, cell size, safe insets, orientation, and notch
/// topology all live here so measurement, rendering, persistence, gestures, and device
/// emulation can agree without looking at presentation controls.
/// </para>
/// </summary>
public sealed record DesktopProfile(
    string Id,
    string DisplayName,
    string Icon,
    int Columns,
    int Rows,
    double CanvasWidth,
    double CanvasHeight,
    double CornerRadius = 0,
    double SafeTop = 0,
    double SafeBottom = 0,
    string? Notch = null,
    bool SupportsUpsideDown = true)
{
    /// <summary>The responsive <see cref="Fill"/> profile's id.</summary>
    public const string FillId = "fill";

    /// <summary>The fixed-device <see cref="Native"/> profile's id.</summary>
    public const string NativeId = "native";

    /// True for the responsive <see cref="Fill"/> profile.
    public bool IsFill => string.Equals(Id, FillId, StringComparison.Ordinal);

    /// True for the <see cref="Native"/> profile.
    public bool IsNative => string.Equals(Id, NativeId, StringComparison.Ordinal);

    /// True when the grid is sized to fit the space rather than to a device.
    public bool IsResponsive => IsNative || IsFill;

    /// <summary>The editor cell size this profile implies, in CSS pixels. For a fixed device
    /// this is the size that shows the device's CSS pixels 1:1, so a widget's footprint
    /// in the editor matches what it is on screen. Zero for the responsive profiles.
    /// </summary>
    public double CellSize => Columns > 0 && CanvasWidth > 0
        ? CanvasWidth / Columns
        : 0;

    /// <summary>The device's resolution — its logical CSS-pixel canvas as <c>1440×2560</c> — or empty for the responsive profiles.</summary>
    public string Resolution => CanvasWidth > 0 && CanvasHeight > 0
        ? $"{(int)CanvasWidth}×{(int)CanvasHeight}"
        : string.Empty;

    /// Builds one virtual device with portrait-default logical metrics.
    private static DesktopProfile Device(
        string id, string name, double width, double height, string icon, double cornerRadius,
        double safeTop = 0, double safeBottom = 0, string? notch = null, bool supportsUpsideDown = true)
    {
        // One column per roughly 190 CSS pixels, clamped to 1–8 columns. Rows are as many whole
        // square cells as fit the height, clamped to 1–16. For example, 440×956 gives
        // round(2.32)=2 columns of 220 px and floor(4.35)=4 rows. A 1032-wide tablet gives
        // round(5.43)=5 columns. A 176-wide watch gives round(0.93)=1, and the clamp keeps
        // any narrower device at 1.
        int columns = Math.Clamp((int)Math.Round(width / 190.0), 1, 8);
        // The row clamp of 16 is twice the column clamp. Tall canvases such as 1032×1376 still
        // give only floor(6.67)=6 rows, so the limit matters only for much taller inputs.
        int rows = Math.Clamp((int)Math.Floor(height / (width / columns)), 1, 16);
        // Columns and rows are derived here from the portrait canvas, so CellSize later equals
        // width / columns. For example, 440 / 2 gives 220 px.
        return new DesktopProfile(id, name, icon, columns, rows, width, height, cornerRadius,
            safeTop, safeBottom, notch, supportsUpsideDown);
    }

    /// <summary>The emulation target with the given id, or <see cref="Fill"/> when none matches.</summary>
    public static DesktopProfile Find(string id) =>
        EmulationTargets.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal)) ?? Fill;

    /// <summary>The fill-space <see cref="Fill"/> profile, measured from the space itself.</summary>
    public static readonly DesktopProfile Fill = new(
        FillId, "Responsive", "expand", 0, 0, 0, 0);

    /// <summary>The <see cref="Native"/> profile, sized from the measured device.</summary>
    public static readonly DesktopProfile Native = new(
        NativeId, "This device", "display", 0, 0, 0, 0);

    /// <summary>
    /// Every virtual device available for emulation. The overall desktop always starts with
    /// <see cref="Fill"/>; most named entries are model-specific phone, tablet, and wearable
    /// profiles. Watch/square rows describe the compact BrinoRex desktop target shape for those
    /// classes. Built once and shared by every caller, as are its subsets below.
    /// </summary>
    public static readonly IReadOnlyList<DesktopProfile> Presets = new[]
    {
        Fill,
        Device("iphone-16-pro-max",     "iPhone 16 Pro Max",      440,  956, "mobile-screen",        55, 62, 34, "island", supportsUpsideDown: false),
        Device("iphone-16-pro",         "iPhone 16 Pro",          402,  874, "mobile-screen",        55, 62, 34, "island", supportsUpsideDown: false),
        Device("iphone-16-plus",        "iPhone 16 Plus",         430,  932, "mobile-screen",        53, 59, 34, "island", supportsUpsideDown: false),
        Device("iphone-16",             "iPhone 16",              393,  852, "mobile-screen",        47, 59, 34, "island", supportsUpsideDown: false),
        Device("iphone-12-pro",         "iPhone 12 Pro",          390,  844, "mobile-screen",        47, 47, 34, "notch", supportsUpsideDown: false),
        Device("iphone-11",             "iPhone 11",              414,  896, "mobile-screen",        41, 48, 34, "notch", supportsUpsideDown: false),
        Device("iphone-13-mini",        "iPhone 13 mini",         375,  812, "mobile-screen",        44, 50, 34, "notch", supportsUpsideDown: false),
        Device("iphone-se",             "iPhone SE",              375,  667, "mobile-screen-button",  8, 20, 0, supportsUpsideDown: false),
        Device("ipad-pro-13",           "iPad Pro 13\"",         1032, 1376, "tablet-screen-button",  22, 24, 20),
        Device("ipad-pro-11",           "iPad Pro 11\"",          834, 1194, "tablet-screen-button",  18, 24, 20),
        Device("ipad-air",              "iPad Air",               820, 1180, "tablet-screen-button",  18, 24, 20),
        Device("ipad-mini",             "iPad mini",               744, 1133, "tablet-screen-button", 18, 24, 20),
        Device("ipad-9",                "iPad (9th gen)",          810, 1080, "tablet-screen-button",  0, 20, 0),
        Device("pixel-9-pro-xl",        "Pixel 9 Pro XL",          448,  997, "mobile-screen",        30, 48, 24, "punch"),
        Device("pixel-9",               "Pixel 9",                360,  808, "mobile-screen",        28, 44, 24, "punch"),
        Device("pixel-9-pro-fold",      "Pixel 9 Pro Fold",       768,  892, "tablet-screen-button", 20, 40, 24, "punch"),
        Device("pixel-tablet",          "Pixel Tablet",          1280,  800, "tablet-screen-button", 20, 24, 0),
        Device("galaxy-s24-ultra",      "Galaxy S24 Ultra",       384,  824, "mobile-screen",        16, 40, 20, "punch"),
        Device("galaxy-s24",            "Galaxy S24",             360,  780, "mobile-screen",        30, 36, 20, "punch"),
        Device("galaxy-z-fold-6",       "Galaxy Z Fold 6",        928, 1080, "tablet-screen-button", 18, 40, 24, "punch"),
        Device("surface-pro-9",         "Surface Pro 9",          912, 1368, "laptop",                8),
        Device("surface-duo",           "Surface Duo",            540,  720, "mobile-screen",         6, 24, 0),
        Device("zenbook-fold",          "Asus Zenbook Fold",      853, 1280, "laptop",                10),
        Device("nest-hub",              "Nest Hub",              1024,  600, "display",              12),
        Device("apple-watch-41",        "Apple Watch 41mm",       176,  215, "stopwatch",             40, supportsUpsideDown: false),
        Device("apple-watch-45",        "Apple Watch 45mm",       198,  242, "stopwatch",             44, supportsUpsideDown: false),
        Device("apple-watch-ultra",     "Apple Watch Ultra",      205,  251, "stopwatch",             38, supportsUpsideDown: false),
        Device("pixel-watch",           "Pixel Watch (round)",    384,  384, "clock",                192, supportsUpsideDown: false),
        Device("galaxy-watch",          "Galaxy Watch (round)",   450,  450, "clock",                225, supportsUpsideDown: false),
        Device("virtual-square",        "Square (768)",           768,  768, "square",                16),
        Device("virtual-square-lg",     "Square (1024)",         1024, 1024, "square",                16),
    };

    /// <summary>
    /// Every profile the emulation control offers: the overall desktop first, then the
    /// virtual devices. Selecting a virtual device <i>emulates</i> that device,
    /// width-independently — fixed grid, device-ratio cells, fixed padding — regardless of
    /// viewport width. Built once and shared by callers.
    /// </summary>
    public static readonly IReadOnlyList<DesktopProfile> EmulationTargets =
        new[] { Native }.Concat(Presets).ToList();

    /// <summary>
    /// Profiles that only fit this device's own CSS canvas — the "This device" button.
    /// No virtual devices or emulation happen in this mode: the desktop just lays out
    /// over whatever viewport the user has. Kept so a consumer can offer a strict
    /// "native only" surface even when <see cref="EmulationTargets"/> is the default.
    /// </summary>
    public static readonly IReadOnlyList<DesktopProfile> NativeOnly =
        new[] { Native };

    /// <summary>General-purpose reference screen sizes, from QVGA up to 8K UHD.</summary>
    public static readonly IReadOnlyList<StandardSize> StandardSizes = new[]
    {
        new StandardSize("QVGA",    320,  240),
        new StandardSize("VGA",     640,  480),
        new StandardSize("SVGA",    800,  600),
        new StandardSize("XGA",    1024,  768),
        new StandardSize("HD",     1280,  720),
        new StandardSize("WXGA",   1280,  800),
        new StandardSize("WXGA+",  1440,  900),
        new StandardSize("HD+",    1600,  900),
        new StandardSize("FHD",    1920, 1080),
        new StandardSize("WUXGA",  1920, 1200),
        new StandardSize("QHD",    2560, 1440),
        new StandardSize("UWQHD",  3440, 1440),
        new StandardSize("4K UHD", 3840, 2160),
        new StandardSize("DCI 4K", 4096, 2160),
        new StandardSize("5K",     5120, 2880),
        new StandardSize("6K",     6016, 3384),
        new StandardSize("8K UHD", 7680, 4320),
    };
}

/// <summary>A named screen size a viewport can match. Built-in BrinoRex virtual-desktop targets
/// use <see cref="DesktopProfile"/>; these are general-purpose reference sizes for pickers and
/// gallery checks, not a device registry.</summary>
public readonly record struct StandardSize(string Name, int Width, int Height)
{
    /// <summary>The size as <c>width × height</c> CSS pixels.</summary>
    public string Resolution => $"{Width} × {Height}";
}

namespace BrinoRex.Blazor.Desktop;

/// <summary>
/// Pure logical-device geometry for a virtual-desktop profile: orientation, safe insets, and
/// notch topology. These helpers never touch CSS variables or viewport state — callers (the
/// <see cref="SxDesktop"/> component) apply the results once and feed them to the renderer,
/// comparer, gesture classifier, and demo harness from that single shared source.
/// </summary>
public static class DeviceGeometry
{
    /// <summary>The well-known supported-orientation sets, in degrees (0 = portrait,
    /// 90 = landscape-right, 180 = upside-down, 270 = landscape-left).</summary>
    public static readonly int[] OrientationsFour = [SxDesktopOrientation.Portrait, SxDesktopOrientation.Landscape, SxDesktopOrientation.PortraitUpsideDown, SxDesktopOrientation.LandscapeFlipped];
    /// <summary>
    /// Used for profiles with SupportsUpsideDown false, so rotating skips 180 and goes 0 → 90 → 270
    /// → 0.
    /// </summary>
    public static readonly int[] OrientationsThree = [SxDesktopOrientation.Portrait, SxDesktopOrientation.Landscape, SxDesktopOrientation.LandscapeFlipped];

    /// <summary>Orientations supported by <paramref name="profile"/>.</summary>
    public static int[] SupportedOrientations(DesktopProfile profile) =>
        profile.SupportsUpsideDown ? OrientationsFour : OrientationsThree;

    /// <summary>
    /// Clamps a requested orientation to the closest supported value. Values outside
    /// {0, 90, 180, 270} (including negatives and 360+) are normalized into range first;
    /// unsupported values after normalization return to portrait (0).
    /// </summary>
    public static int ClampOrientation(DesktopProfile profile, int degrees)
    {
        // C# % keeps the sign of the dividend, so adding 360 and taking the remainder again maps
        // negatives into 0–359. For example, -90 gives (-90 + 360) % 360 = 270, and 450 gives 90.
        // Any angle that is not a right angle, such as 45, then falls back to 0.
        int normalized = ((degrees % 360) + 360) % 360;
        int[] supported = SupportedOrientations(profile);
        // A normalized 180 on a profile without upside-down support returns 0 rather than the
        // nearest landscape angle.
        return System.Array.IndexOf(supported, normalized) >= 0 ? normalized : SxDesktopOrientation.Portrait;
    }

    /// <summary>The next supported orientation after <paramref name="current"/>,
    /// cycling through the profile's supported set.</summary>
    public static int NextOrientation(DesktopProfile profile, int current)
    {
        // The current angle is not normalized here. An unsupported or out-of-range value is
        // treated as index 0, so the result is then the second entry, 90.
        int[] supported = SupportedOrientations(profile);
        int idx = System.Array.IndexOf(supported, current);
        if (idx < 0) idx = 0;
        // Wraps from the last supported angle back to the first. For example, 270 goes to 0 in
        // both sets.
        return supported[(idx + 1) % supported.Length];
    }

    /// <summary>True when <paramref name="orientation"/> is landscape (90 or 270).</summary>
    public static bool IsLandscape(int orientation) => orientation is SxDesktopOrientation.Landscape or SxDesktopOrientation.LandscapeFlipped;

    /// <summary>
    /// Safe inset at the given logical edge (degrees) accounting for orientation.
    /// Portrait (0°) reserves the top inset at 0° and the bottom inset at 180°.
    /// Rotated 90°, the logical top moves to 90° (right), etc. The physical
    /// <see cref="DesktopProfile.SafeTop"/> inset tracks whichever edge is the "top" under
    /// rotation, and <see cref="DesktopProfile.SafeBottom"/> tracks the "bottom".
    /// </summary>
    public static double SafeInset(DesktopProfile profile, int orientation, int edgeDeg)
    {
        // The responsive profile has no device edges, so every edge reads 0 even though its insets
        // already default to 0.
        if (profile.IsFill) return 0;
        // The % only reduces angles of 360 and above. A negative orientation stays negative and
        // matches no edge, so it returns 0 unless callers pass ClampOrientation output.
        int topEdge = orientation % 360;                 // logical top edge
        // The bottom edge sits opposite the top. For example, at 90 the top is 90 and the bottom
        // is 270, and at 270 the bottom is (180 + 270) % 360 = 90.
        int bottomEdge = (180 + orientation) % 360;      // logical bottom edge
        // Top is checked first. The two edges differ by 180, so both tests can never match the
        // same edgeDeg.
        if (topEdge == edgeDeg) return profile.SafeTop;
        if (bottomEdge == edgeDeg) return profile.SafeBottom;
        return 0;
    }

    /// <summary>Maps a logical edge in degrees to its CSS edge name (for CSS variables).</summary>
    public static string EdgeName(int deg) => deg switch
    {
        90 => "right",
        180 => "bottom",
        270 => "left",
        _ => "top",
    };

    /// <summary>
    /// CSS edge name carrying the device's notch at <paramref name="orientation"/>, or
    /// <see langword="null"/> for notchless profiles (non-device, or no top insets).
    /// Portrait (0°) puts the notch on <c>top</c>, landscape (90°) on <c>right</c>,
    /// upside-down (180°) on <c>bottom</c>, landscape-left (270°) on <c>left</c> — the
    /// notch travels with the device's own top edge. The device frame derives the same
    /// answer in CSS (its notch child keys off orientation classes), so frame cutout and
    /// content padding always sit on one edge in every supported orientation.
    /// </summary>
    public static string? NotchEdge(DesktopProfile profile, int orientation) =>
        profile.IsFill || profile.SafeTop <= 0 ? null : EdgeName(orientation % 360);

    /// <summary>
    /// CSS edge name carrying the home affordance (gesture bar / indicator) at
    /// <paramref name="orientation"/> — the bottom-inset edge in logical terms — or
    /// <see langword="null"/> without one (non-device, or no bottom insets). It travels
    /// with the logical bottom exactly as <see cref="NotchEdge"/> travels with the top.
    /// </summary>
    public static string? HomeEdge(DesktopProfile profile, int orientation) =>
        profile.IsFill || profile.SafeBottom <= 0 ? null : EdgeName((180 + orientation) % 360);

    /// <summary>
    /// Computes the visual scale for the given <paramref name="mode"/>. The viewport always reports
    /// the desktop/device bounds (<c>containerW</c>/<c>containerH</c>) — there is no real phone chassis,
    /// so every mode that picks its own factor works on those bounds; <see cref="SxDesktopFitMode.Zoom"/>
    /// is the only one taking its factor from the user. Returns 1 when the canvas or container dimensions
    /// are not yet known (avoid division by zero).
    /// </summary>
    public static double ComputeScale(SxDesktopFitMode mode, double canvasW, double canvasH,
        double containerW, double containerH, double zoom)
    {
        // Zoom returns the user factor before the size guard, so it applies even while the sizes
        // are still unknown or zero.
        if (mode == SxDesktopFitMode.Zoom)
            return zoom;

        // Any unmeasured dimension returns 1, which keeps the division below from producing
        // infinity or NaN.
        if (canvasW <= 0 || canvasH <= 0 || containerW <= 0 || containerH <= 0)
            return 1;

        // With a 402×874 canvas in an 804×874 container, wRatio is 2 and hRatio is 1. Fit gives
        // min(2, 1, 1) = 1, Fill gives 2, and Actual gives 1.
        double wRatio = containerW / canvasW;
        double hRatio = containerH / canvasH;
        // Fit and the default arm cap the scale at 1, so a canvas is shrunk to fit but never
        // enlarged. Fill takes the larger ratio, so it covers the container and may crop.
        return mode switch
        {
            SxDesktopFitMode.Actual => 1,
            SxDesktopFitMode.Fit => System.Math.Min(System.Math.Min(wRatio, hRatio), 1),
            SxDesktopFitMode.Fill => System.Math.Max(wRatio, hRatio),
            _ => System.Math.Min(System.Math.Min(wRatio, hRatio), 1),
        };
    }
}

namespace BrinoRex.Blazor.Desktop;

/// <summary>
/// Named device orientations, in the degrees <see cref="SxDeviceViewModel.Orientation"/> and
/// <see cref="DeviceGeometry"/> use.
/// </summary>
public static class SxDesktopOrientation
{
    public const int Portrait = 0;
    public const int Landscape = 90;
    public const int PortraitUpsideDown = 180;
    public const int LandscapeFlipped = 270;
}

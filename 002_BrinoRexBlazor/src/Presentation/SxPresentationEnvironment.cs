/*
 * Holds the display context as one immutable record: breakpoint, orientation, device class, host,
 * input kind and optional size. It provides a preset and a factory that derives the device class
 * from a breakpoint.
 */
using BrinoRex.Blazor.Components;

namespace BrinoRex.Blazor.Presentation;

/// <summary>
/// Host-neutral presentation context used by cross-platform Sx models and Blazor host components.
/// </summary>
public sealed record SxPresentationEnvironment(
    Breakpoint Breakpoint,
    SxPresentationOrientation Orientation = SxPresentationOrientation.Unknown,
    SxPresentationDeviceClass DeviceClass = SxPresentationDeviceClass.Unknown,
    SxPresentationHostKind HostKind = SxPresentationHostKind.Blazor,
    SxPresentationInputKind InputKind = SxPresentationInputKind.Unknown,
    double? Width = null,
    double? Height = null)
{
    public static SxPresentationEnvironment Default { get; } = new(Breakpoint.LG);

    /// <summary>
    /// Copies Default, so orientation and input stay Unknown, the host stays Blazor and the size
    /// stays null. For example, MD gives Tablet, and any breakpoint not listed gives Unknown.
    /// </summary>
    public static SxPresentationEnvironment FromBreakpoint(Breakpoint breakpoint)
        => Default with
        {
            Breakpoint = breakpoint,
            DeviceClass = breakpoint switch
            {
                Breakpoint.XS or Breakpoint.SM => SxPresentationDeviceClass.Phone,
                Breakpoint.MD => SxPresentationDeviceClass.Tablet,
                Breakpoint.LG or Breakpoint.XL => SxPresentationDeviceClass.Desktop,
                Breakpoint.XXL => SxPresentationDeviceClass.LargeScreen,
                _ => SxPresentationDeviceClass.Unknown
            }
        };
}

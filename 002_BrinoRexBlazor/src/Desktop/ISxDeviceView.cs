/*
 * Declares the control contract for a device preview. It covers a profile list with one active
 * profile, orientation, fit mode, zoom and scale, canvas size, safe-area insets and notch
 * geometry, and a window rectangle that can be moved. SwitchProfile, Rotate and SetFitMode return
 * bool, while SetZoom, SetViewport and the window setters return nothing. The single parameterless
 * Changed event is the only notification, so a listener has to re-read the properties it needs
 * after the event fires.
 */
using System.Collections.Generic;

namespace BrinoRex.Blazor.Desktop
{
    /// <summary>
    /// Egy device nézetének (desktop méretű széles táblakép vs. adaptív/natív összerendezés)
    /// közös vezérlési szerződése.
    /// </summary>
    public interface ISxDeviceView
    {
        // nézetréteg-független
        IReadOnlyList<DesktopProfile> Profiles { get; }
        DesktopProfile ActiveProfile { get; }
        string ActiveProfileId { get; }

        bool SwitchProfile(string profileId);
        SxDesktopSizeMode SizeMode { get; }
        int Orientation { get; }
        int OrientationTick { get; }
        bool Rotate();
        SxDesktopFitMode FitMode { get; }
        bool SetFitMode(SxDesktopFitMode mode);
        double Scale { get; }
        double ZoomLevel { get; }
        void SetZoom(double level);
        bool ShowDeviceFrame { get; }
        void ToggleDeviceFrame();

        // vászon
        double CanvasWidth { get; }
        double CanvasHeight { get; }

        // biztonsági zóna
        double SafeTop { get; }
        double SafeRight { get; }
        double SafeBottom { get; }
        double SafeLeft { get; }
        string Notch { get; }
        string NotchEdge { get; }
        string HomeEdge { get; }
        double NotchBand { get; }
        double ActiveCornerRadius { get; }
        void SetViewport(double width, double height, double gapPx);

        bool IsAdaptive { get; }
        bool SupportsSizePresets { get; }
        void FitToContainer();

        // ablak-helyzet
        double WindowX { get; }
        double WindowY { get; }
        double WindowWidth { get; }
        double WindowHeight { get; }
        /// <summary>
        /// SetWindowGeometry sets both position and size, while SetWindowSize changes only the
        /// size.
        /// </summary>
        void SetWindowGeometry(double x, double y, double width, double height);
        void SetWindowSize(double width, double height);
        void CenterWindow();

        event System.Action? Changed;
    }
}

using System;



namespace BrinoRex.Blazor.Models
{
    public interface ISxDocService
    {
        string? GetDoc(string componentName);
    }

    public enum NavMenuExpanderPosition { Top, Bottom, None }

    public enum NavMenuItemLayout { OneLine, TwoLine }

    public enum NavMenuTextOverflow { Truncate, Wrap }

    public enum SxAppShellSidebarStyle { Standard, Inset }

    public enum SxAppShellSizingMode { Viewport, Container }

    public enum SxAppShellLayoutMode { Auto, Sidebar, Drawer }

    public enum SxAppShellCollapsedRailMode { Auto, Show, Hidden }

    public enum SxAppShellDrawerOverlayMode { Transparent, Hidden }

    /// <summary>
    /// Auto lets the shell pick between internal and external navigation.
    /// </summary>
    public enum SxAppShellNavigationMode { Auto, Internal, External }

    /// <summary>
    /// Controls whether parameterized routes share one cached instance.
    /// </summary>
    public enum SxAppShellRouteCacheMode { FullRoute, ReuseParameterizedRoutes }

    public enum SxDrawerOverlayMode { Default, Transparent, Hidden }

    public enum SxDrawerPositioningMode { Fixed, Absolute }

    /// <summary>
    /// Overlay presentation backend for SxDialog / SxDrawer.
    /// Dim = current radial-gradient + backdrop-blur (fast, always supported).
    /// Glass = SVG refraction filter (chroma-filter sandwich).
    /// </summary>
    public enum SxDialogOverlayEffect { Dim, Glass }

    public enum SxNavMenuItemKind
    {
        Link,

        Group
    }

    public enum SxNavMenuNavigationTarget
    {
        Auto,

        /// <summary>
        /// Same as <see cref="Auto"/>: no explicit target was chosen.
        /// </summary>
        Default = Auto,

        Self,

        /// <summary>
        /// Same as <see cref="Self"/>: client-side routing in the current view.
        /// </summary>
        RouterLink = Self,

        External,

        NewTab,

        /// <summary>
        /// Opens the target through the global page service instead of the router.
        /// </summary>
        GlobalPage,

        /// <summary>
        /// Opens the target in its own app window (a full page load).
        /// </summary>
        Window,

        /// <summary>
        /// Pops the target out of the shell into a separate window (a full page load).
        /// </summary>
        PopOut,
    }

    /// <summary>
    /// Chooses the host in which components run.
    /// </summary>
    public enum SxRuntimeMode { Blazor, WebComponent, Config }

    /// <summary>
    /// Flags enum with one bit per edge, so edges combine with bitwise OR; for example Top | Left
    /// is 9, and All is 15.
    /// </summary>
    [Flags]
    public enum SxSafeAreaEdges
    {
        None = 0,
        Top = 1,
        Right = 2,
        Bottom = 4,
        Left = 8,
        Horizontal = Right | Left,
        Vertical = Top | Bottom,
        All = Top | Right | Bottom | Left,
    }

    public enum SxSafeSurfaceMode { Auto, Enabled, Disabled }

    public enum SxSafeSurfaceShape
    {
        AllRounded,
        LeftRounded,
        RightRounded,
        TopRounded,
        BottomRounded,
        TopLeftRounded,
        TopRightRounded,
        BottomRightRounded,
        BottomLeftRounded,
    }

    /// <summary>
    /// Uses the same bit layout as SxSafeAreaEdges, where Horizontal is Right | Left, which is 10,
    /// and Vertical is Top | Bottom, which is 5.
    /// </summary>
    [Flags]
    public enum SxViewportFadeEdges
    {
        None = 0,
        Top = 1,
        Right = 2,
        Bottom = 4,
        Left = 8,
        Horizontal = Right | Left,
        Vertical = Top | Bottom,
        All = Top | Right | Bottom | Left,
    }

    public enum SxViewportFadeStrength { Subtle, Medium, Strong }

    public enum TreeIndentMode { Normal, Flat }

    public enum TreeItemActionsPlacement { AfterIcon, End, Start, BeforeAndAfterIcon }
}

namespace BrinoRex.Blazor.Desktop
{
    /// <summary>
    /// A felhasználó-stage belső elrendezése.
    /// </summary>
    public enum SxDesktopLayoutMode
    {
        Auto,

        HorizontalScroll,

        VerticalScroll,

        /// <summary>Lapozható.</summary>
        Paged
    }

    /// <summary>
    /// A nézet illesztési módja.
    /// </summary>
    public enum SxDesktopFitMode
    {
        /// <summary>100%-os logikai méret.</summary>
        Actual,

        /// <summary>A látható területhez igazít.</summary>
        Fit,

        /// <summary>
        /// Fills the area, which may crop the content.
        /// </summary>
        Fill,

        /// <summary>
        /// Uses the zoom level that the user sets.
        /// </summary>
        Zoom
    }

    /// <summary>
    /// A desktopon igénybe vehető méretszerződés.
    /// </summary>
    public enum SxDesktopSizeMode
    {
        Fill,

        Canvas
    }

    /// <summary>
    /// A rail elhelyezése a felhasználó-stage-en.
    /// </summary>
    public enum SxRailPlacement
    {
        Left,

        Right,

        Top,

        Bottom,

        /// <summary>Nincs rail ezen az oldalon.</summary>
        None
    }

    /// <summary>
    /// Hova tartozik a desktop-eszköztár.
    /// </summary>
    public enum SxDesktopToolbarHost
    {
        Inline,

        NavBar
    }

    /// <summary>
    /// Widget-méretosztály.
    /// </summary>
    public enum WidgetSize
    {
        Small,

        Wide,

        Tall,

        Large,

        WideLarge,

        TallLarge,

        ExtraLarge,

        WideStrip,

        TallStrip
    }

    public enum WidgetSizeTier
    {
        /// <summary>
        /// Size tiers run from the smallest, Glance, up to Expanded.
        /// </summary>
        Glance,

        Compact,

        Standard,

        Expanded
    }

    public enum WidgetPreviewPolicy
    {
        /// <summary>
        /// Previews can render live, light, or as a static snapshot.
        /// </summary>
        Live,

        Light,

        Snapshot
    }
}

namespace BrinoRex.Blazor.Services
{
    /// <summary>
    /// Controls how the assistant wrapper presents the AI chat surface.
    /// </summary>
    public enum SxAssistantPresentation
    {
        /// <summary>
        /// Renders the assistant as a side dock.
        /// </summary>
        Docked,

        /// <summary>
        /// Renders the assistant as a floating shell panel.
        /// </summary>
        Floating,

        /// <summary>
        /// Renders the assistant as a dedicated page or page-like host surface.
        /// </summary>
        Page
    }

    /// <summary>
    /// Controls which edge the assistant dock uses when it is docked.
    /// </summary>
    public enum SxAssistantDockPlacement
    {
        /// <summary>
        /// Docks the assistant on the right edge.
        /// </summary>
        Right,

        /// <summary>
        /// Docks the assistant on the left edge.
        /// </summary>
        Left,

        /// <summary>
        /// Docks the assistant along the top edge.
        /// </summary>
        Top,

        /// <summary>
        /// Docks the assistant along the bottom edge.
        /// </summary>
        Bottom
    }
}

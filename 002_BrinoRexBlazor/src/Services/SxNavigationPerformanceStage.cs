namespace BrinoRex.Blazor.Services
{
    /// <summary>
    /// Stage reported by Blazor route-switch performance diagnostics.
    /// </summary>
    public enum SxNavigationPerformanceStage
    {
        /// <summary>
        /// The router asked Blazor to display a component.
        /// </summary>
        Requested,

        /// <summary>
        /// The route switch was intentionally skipped.
        /// </summary>
        Skipped,

        /// <summary>
        /// A new route-switch entry was created.
        /// </summary>
        EntryCreated,

        /// <summary>
        /// A cached route-switch entry was reused.
        /// </summary>
        EntryReused,

        /// <summary>
        /// The requested component became the active route display.
        /// </summary>
        ActiveRouteCommitted,

        /// <summary>
        /// Blazor scheduled a render for the route-switch component.
        /// </summary>
        RenderRequested,

        /// <summary>
        /// The route-switch component completed its first render.
        /// </summary>
        FirstRouteRenderCompleted,

        /// <summary>
        /// The route-switch operation completed.
        /// </summary>
        Completed
    }
}

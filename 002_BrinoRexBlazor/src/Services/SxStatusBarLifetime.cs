namespace BrinoRex.Blazor.Services
{
    /// <summary>
    /// Controls whether a temporary Status bar notification clears when the activity stops.
    /// </summary>
    public enum SxStatusBarLifetime
    {
        /// <summary>
        /// Automatically clear the status when the activity is cancelled or finishes without a replacement.
        /// </summary>
        Auto,

        /// <summary>
        /// Keep the current status until it is explicitly replaced or cleared.
        /// </summary>
        Sticky
    }
}

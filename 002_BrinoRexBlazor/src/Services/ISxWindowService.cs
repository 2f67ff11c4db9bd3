using System.Threading.Tasks;

namespace BrinoRex.Blazor.Services
{
    /// <summary>
    /// Provides native window helpers for hybrid apps that expose a host bridge.
    /// </summary>
    public interface ISxWindowService
    {
        /// <summary>
        /// Gets whether the current host can open a new native window from the Blazor app.
        /// </summary>
        bool IsSupported { get; }

        /// <summary>
        /// Requests that the host open a new window for the supplied route.
        /// </summary>
        /// <param name="request">The host request containing the target path and window shell options.</param>
        /// <returns><c>true</c> when the host accepts the request; otherwise, <c>false</c>.</returns>
        Task<bool> OpenInNewWindowAsync(SxNewWindowRequest request);

        /// <summary>
        /// Requests that the active host window close itself.
        /// </summary>
        /// <returns>A task that completes after the host receives the close request.</returns>
        Task CloseActiveWindowAsync();
    }
}

/*
 * Declares an overlay stack with two entry styles: Push and Pop with registrations, and
 * ShowOverlay and DismissOverlay with requests. Both styles identify entries by a returned string
 * id, and StackChanged signals changes.
 */
namespace BrinoRex.Blazor.Services
{
    public interface IOverlayService
    {
        int GetNextZIndex();

        string Push(OverlayRegistration registration);

        void Pop(string overlayId);

        string? GetTopOverlayId();

        IReadOnlyList<OverlayRegistration> GetStack();

        string ShowOverlay(OverlayRequest request);

        void DismissOverlay(string overlayId);

        bool DismissTopOverlay();

        IReadOnlyList<OverlayRequest> GetActiveOverlays();

        event Action? StackChanged;
    }
}

/*
 * Toast contract: Notify takes text and display options, OnShow delivers a ToastMessage and
 * OnDismissed a Guid.
 */
using BrinoRex.Blazor.Components;

namespace BrinoRex.Blazor.Services;

public interface ISxToastService
{
    void Notify(string message, string? title = null, ToastAppearance appearance = ToastAppearance.Neutral, int timeout = 3000, ToastPosition position = ToastPosition.TopRight);
    event Action<ToastMessage>? OnShow;
    event Action<Guid>? OnDismissed;

    public class ToastMessage
    {
        /// <summary>
        /// Each instance draws its own Guid at creation and has no setter, so Id can key one
        /// message.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public string Message { get; set; } = "";
        public string? Title { get; set; }
        public ToastAppearance Appearance { get; set; }
        public int Timeout { get; set; }
        public ToastPosition Position { get; set; }
    }
}

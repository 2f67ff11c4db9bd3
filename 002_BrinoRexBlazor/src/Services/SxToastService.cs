/*
 * Passes toast requests and dismissals on through events without keeping any state: Notify builds
 * an ISxToastService.ToastMessage from its arguments and raises OnShow, and NotifyDismissed raises
 * OnDismissed with the toast's id.
 */
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;
using System.ComponentModel.DataAnnotations;

namespace BrinoRex.Blazor.Services
{
    public class SxToastService : ISxToastService
    {
        public event Action<ISxToastService.ToastMessage>? OnShow;
        public event Action<Guid>? OnDismissed;

        public void Notify(string message, string? title = null, ToastAppearance appearance = ToastAppearance.Neutral, int timeout = 3000, ToastPosition position = ToastPosition.TopRight)
        {
            var toast = new ISxToastService.ToastMessage
            {
                Message = message,
                Title = title,
                Appearance = appearance,
                Timeout = timeout,
                Position = position
            };
            // With no subscriber attached, the toast goes nowhere.
            OnShow?.Invoke(toast);
        }

        public void NotifyDismissed(Guid id)
        {
            OnDismissed?.Invoke(id);
        }
    }
}

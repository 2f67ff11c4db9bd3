using BrinoRex.Blazor.Components;

namespace BrinoRex.Blazor.Services;

/// <summary>Shorthands for a success or error toast: a title and an optional detail line.</summary>
public static class SxToastServiceExtensions
{
    public static void Success(this ISxToastService toasts, string title, string? detail = null)
        => toasts.Notify(detail ?? title, detail is null ? null : title, ToastAppearance.Success);

    public static void Error(this ISxToastService toasts, string title, string? detail = null)
        => toasts.Notify(detail ?? title, detail is null ? null : title, ToastAppearance.Error);
}

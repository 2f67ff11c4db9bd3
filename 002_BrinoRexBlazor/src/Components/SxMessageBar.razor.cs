/*
 * Renders a message bar whose icon, CSS modifier and ARIA role follow the Intent. Warning and
 * Error announce as an assertive alert, and other intents as a polite status. Dismissing sets a
 * local flag and raises OnDismiss, unless the bar is disabled.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// SxMessageBar 组件，消息条容器，支持 Info、Success、Warning、Error 四种语义。
/// 集成 SafeSurface 安全图面处理。
/// </summary>
public partial class SxMessageBar : SxComponentBase
{
    /// <summary>
    /// Set by HandleDismiss and never cleared in this class.
    /// </summary>
    private bool _dismissed;

    /// <summary>
    /// 消息条内容。
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// HTML 消息内容（AllowHtml 为 true 时使用）。
    /// </summary>
    [Parameter]
    public string? Message { get; set; }

    /// <summary>
    /// 消息语义。
    /// </summary>
    [Parameter]
    public MessageIntent Intent { get; set; }

    /// <summary>
    /// 是否允许解析 HTML 消息，默认 false。
    /// </summary>
    [Parameter]
    public bool AllowHtml { get; set; }

    /// <summary>
    /// 是否可关闭，默认 true。
    /// </summary>
    [Parameter]
    public bool IsDismissable { get; set; } = true;

    /// <summary>
    /// 关闭事件。
    /// </summary>
    [Parameter]
    public EventCallback OnDismiss { get; set; }

    /// <summary>
    /// SafeSurface 取色合同。
    /// </summary>
    [Parameter]
    public SxSafeSurfaceMode SafeSurfaceMode { get; set; }

    /// <summary>
    /// Warning and Error get role alert for immediate announcement. Info, Success and any other
    /// value fall back to status, with MessageAriaLive following the same split.
    /// </summary>
    private string MessageRole => Intent is MessageIntent.Warning or MessageIntent.Error
        ? "alert"
        : "status";

    private string MessageAriaLive => Intent is MessageIntent.Warning or MessageIntent.Error
        ? "assertive"
        : "polite";

    private string GetIconColorKey(string iconName)
    {
        // The colour key is built from the intent, title, message, id and icon name.
        return SxIconColorKey.From(Intent, Title, Message, Id, iconName);
    }

    private string GetClass()
    {
        // The modifier is the lower-cased enum name; for example, Intent Warning gives
        // sx-message-bar--warning. The disabled class is passed as null when the bar is enabled.
        return CombineClass(
            "sx-message-bar",
            "sx-safe-surface",
            "sx-safe-surface--all-rounded",
            "sx-safe-surface__content",
            GetSafeSurfaceModeClass(SafeSurfaceMode),
            $"sx-message-bar--{Intent.ToString().ToLower()}",
            IsDisabled ? "sx-is-disabled" : null);
    }

    private string GetIcon()
    {
        // Any intent other than Success, Warning or Error, including Info, uses circle-info.
        return Intent switch
        {
            MessageIntent.Success => "circle-check",
            MessageIntent.Warning => "triangle-exclamation",
            MessageIntent.Error => "circle-xmark",
            _ => "circle-info"
        };
    }

    private async Task HandleDismiss()
    {
        // Ignored while disabled. The flag is set before the callback runs, so the bar counts as
        // dismissed even when no OnDismiss handler is attached.
        if (IsDisabled)
        {
            return;
        }

        _dismissed = true;
        await OnDismiss.InvokeAsync();
    }
}

/*
 * Renders a clickable avatar: an image when a URL is available and has not failed to load,
 * otherwise one upper-cased letter, plus a check overlay when selected and an optional VIP badge.
 * When User is set, its avatar URL, name, guest flag and membership level replace the matching
 * parameters through the Effective* properties. A failed image load sets _imageFailed, which
 * switches the avatar to the letter until the next parameter update clears it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using System.Threading.Tasks;
using System;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components.App;

/// <summary>
/// Sx 头像或 VIP 标签展示组件：支持图片、占位符和会员标识
/// </summary>
public class SxAppAvatar : ComponentBase
{
    /// <summary>
    /// Set by the img onerror handler and cleared in OnParametersSet, so it only hides the image
    /// until new parameters arrive.
    /// </summary>
    private bool _imageFailed;

    /// <summary>
    /// 当前用户状态
    /// </summary>
    [Parameter]
    public IUserState? User { get; set; }

    /// <summary>
    /// 头像地址
    /// </summary>
    [Parameter]
    public string? ImageUrl { get; set; }

    /// <summary>
    /// 头像占位文本
    /// </summary>
    [Parameter]
    public string Placeholder { get; set; } = "U";

    /// <summary>
    /// 是否携带 VIP 标记
    /// </summary>
    [Parameter]
    public bool HasVipTag { get; set; }

    /// <summary>
    /// VIP 等级
    /// </summary>
    [Parameter]
    public int VipLevel { get; set; }

    /// <summary>
    /// VIP 标签文本
    /// </summary>
    [Parameter]
    public string VipLabel { get; set; } = "VIP";

    /// <summary>
    /// 外部 CSS 类名
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// 内联样式
    /// </summary>
    [Parameter]
    public string? Style { get; set; }

    /// <summary>
    /// 头像大小
    /// </summary>
    [Parameter]
    public string? Size { get; set; }

    /// <summary>
    /// 是否处于选中状态
    /// </summary>
    [Parameter]
    public bool IsSelected { get; set; }

    /// <summary>
    /// 头像点击回调
    /// </summary>
    [Parameter]
    public EventCallback Click { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // A null Class or an unselected state only leaves extra spaces in the class list.
        __builder.AddAttribute(1, "class", "sx-avatar-container " + Class + " " + (IsSelected ? "selected" : ""));
        __builder.AddAttribute(2, "style", GetContainerStyle());
        __builder.AddAttribute(3, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnClick));
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "sx-avatar-main");
        __builder.AddAttribute(6, "style", GetMainStyle());
        // The image branch needs both a non-empty URL and no earlier load error; otherwise the
        // letter branch renders.
        if (!string.IsNullOrEmpty(EffectiveImageUrl) && !_imageFailed)
        {
            __builder.OpenElement(7, "img");
            __builder.AddAttribute(8, "src", EffectiveImageUrl);
            __builder.AddAttribute(9, "class", "sx-avatar-img");
            __builder.AddAttribute(10, "alt", "avatar");
            __builder.AddAttribute(11, "style", "object-fit: cover;");
            __builder.AddAttribute(12, "onerror", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, OnImageError));
            // Keying the img by its URL makes a changed URL produce a new img element instead of
            // updating the old one.
            __builder.SetKey(EffectiveImageUrl);
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(13, "span");
            __builder.AddAttribute(14, "class", "sx-avatar-text");
            __builder.AddAttribute(15, "style", GetTextStyle());
            // Only the first character is shown, upper-cased, e.g. "alice" gives "A"; a null or
            // empty name and placeholder give "U".
            __builder.AddContent(16, string.IsNullOrEmpty(EffectivePlaceholder) ? "U" : EffectivePlaceholder.Substring(0, 1).ToUpper());
            __builder.CloseElement();
        }
        if (IsSelected)
        {
            __builder.OpenElement(17, "div");
            __builder.AddAttribute(18, "class", "sx-avatar-selected-overlay");
            __builder.OpenComponent<SxIcon>(19);
            __builder.AddComponentParameter(20, "Name", "check");
            __builder.AddComponentParameter(21, "IconStyle", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IconStyle>(IconStyle.Solid));
            __builder.AddComponentParameter(22, "Color", "var(--sx-color-on-brand)");
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        if (EffectiveHasVipTag)
        {
            __builder.OpenElement(23, "div");
            __builder.AddAttribute(24, "class", "sx-avatar-vip " + VipClass);
            __builder.AddContent(25, VipLabel);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    private void OnImageError()
    {
        _imageFailed = true;
        // Re-renders at once so the letter replaces the broken image.
        StateHasChanged();
    }

    protected override void OnParametersSet()
    {
        // Runs on every parameter update, so a parent re-render retries the image even when the
        // URL is unchanged.
        _imageFailed = false;
    }

    /// <summary>
    /// User values win only when they are non-null, e.g. a User with a null AvatarUrl falls back to
    /// ImageUrl.
    /// </summary>
    private string? EffectiveImageUrl => User?.AvatarUrl ?? ImageUrl;
    private string? EffectivePlaceholder => User?.Name ?? Placeholder;
    /// <summary>
    /// With a User present, every non-guest gets the badge and HasVipTag is ignored.
    /// </summary>
    private bool EffectiveHasVipTag => User is null ? HasVipTag : !User.IsGuest;
    private int EffectiveVipLevel => User?.MembershipLevel ?? VipLevel;

    private string? GetContainerStyle()
    {
        if (!string.IsNullOrEmpty(Style)) return Style;
        return "";
    }

    private string? GetMainStyle()
    {
        if (string.IsNullOrEmpty(Size)) return "";
        // Size is used verbatim for both width and height, e.g. "3rem" gives "width: 3rem; height:
        // 3rem;".
        return $"width: {Size}; height: {Size};";
    }

    private string? GetTextStyle()
    {
        if (string.IsNullOrEmpty(Size)) return "";
        // The letter scales only for rem sizes: "2.5rem" gives "font-size: 1rem;", while "40px"
        // leaves the font size unset. Parsing and output use the invariant culture, so a decimal
        // point is read and written the same in any locale; a non-numeric value before "rem" makes
        // double.Parse throw.
        if (Size.EndsWith("rem"))
        {
            var val = double.Parse(Size.Replace("rem", ""), CultureInfo.InvariantCulture);
            return FormattableString.Invariant($"font-size: {val * 0.4}rem;");
        }
        return "";
    }

    /// <summary>
    /// Levels 2, 3 and 4 get their own class; any other level, such as 0, 1 or 5, uses vip-default.
    /// </summary>
    private string VipClass => EffectiveVipLevel switch
    {
        2 => "vip-lv2",
        3 => "vip-lv3",
        4 => "vip-lv4",
        _ => "vip-default"
    };

    private async Task OnClick()
    {
        // With no bound handler the click does nothing.
        if (Click.HasDelegate)
        {
            await Click.InvokeAsync();
        }
    }
}

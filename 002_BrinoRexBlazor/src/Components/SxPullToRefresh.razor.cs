/*
 * Tracks a vertical touch drag on a host div and turns it into a refresh request. Touch start
 * records the starting Y, and touch move stores how far the finger has travelled down. Touch end
 * raises OnRefresh when that distance reaches Threshold, then resets it. The stored distance
 * drives CSS custom properties on the host for the indicator's height, opacity and arrow rotation.
 * Refreshing swaps the arrow for a spinner and makes the touch handlers ignore input.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using BrinoRex.Blazor.Components;
using Microsoft.JSInterop;



namespace BrinoRex.Blazor.Components;

public class SxPullToRefresh : SxComponentBase
{
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public int Threshold { get; set; } = 60;

    [Parameter]
    public bool Refreshing { get; set; }

    [Parameter]
    public EventCallback OnRefresh { get; set; }

    /// <summary>
    /// Gesture state that the three touch handlers share and that GetHostStyle reads while
    /// rendering.
    /// </summary>
    private double _startY;
    private double _currentY;
    private double _pullDistance;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetClass());
        builder.AddAttribute(3, "style", GetHostStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, HandleTouchStart));
        builder.AddAttribute(7, "ontouchmove", EventCallback.Factory.Create<TouchEventArgs>(this, HandleTouchMove));
        builder.AddAttribute(8, "ontouchend", EventCallback.Factory.Create<TouchEventArgs>(this, HandleTouchEnd));

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "sx-pull-to-refresh-indicator");
        // While a refresh runs, the spinner replaces the arrow icon entirely.
        if (Refreshing)
        {
            builder.AddMarkupContent(11, "<div class=\"sx-refresh-spinner\"></div>");
        }
        else
        {
            builder.OpenComponent<SxIcon>(12);
            builder.AddComponentParameter(13, "Name", "arrow-down");
            builder.AddComponentParameter(14, "Class", "sx-pull-to-refresh-icon");
            builder.AddComponentParameter(15, "ColorKey", SxIconColorKey.From(Title, Id, "pull-to-refresh"));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "sx-pull-to-refresh-content");
        builder.AddContent(18, ChildContent);
        builder.CloseElement();

        builder.CloseElement();
    }

    private string GetClass() => CombineClass("sx-pull-to-refresh", Refreshing ? "sx-is-refreshing" : null, IsDisabled ? "sx-is-disabled" : null);

    private string GetHostStyle()
    {
        // Worked numbers for Threshold 60: a 30px pull gives height 30, opacity 0.5 and rotation
        // 0. A 100px pull caps the height at 80 and the opacity at 1, and flips the arrow to 180
        // degrees.
        var visibleHeight = Math.Min(_pullDistance, Threshold + 20);
        // The Threshold check keeps the division from producing infinity or NaN when the threshold
        // is zero or negative.
        var opacity = Threshold <= 0 ? 0 : Math.Min(_pullDistance / Threshold, 1);
        var rotation = _pullDistance >= Threshold ? 180 : 0;

        // Numbers are formatted with the invariant culture so the CSS always gets a dot as the
        // decimal separator, whatever the current culture.
        return CombineStyle(
            $"--sx-pull-height: {visibleHeight.ToString(System.Globalization.CultureInfo.InvariantCulture)}px",
            $"--sx-pull-opacity: {opacity.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
            $"--sx-pull-rotate: {rotation}deg",
            Style
        );
    }

    private void HandleTouchStart(TouchEventArgs e)
    {
        // Gestures are ignored while disabled or refreshing, so a second pull cannot start during
        // a refresh.
        if (IsDisabled || Refreshing) return;
        _startY = e.Touches[0].ClientY;
    }

    private void HandleTouchMove(TouchEventArgs e)
    {
        if (IsDisabled || Refreshing) return;
        _currentY = e.Touches[0].ClientY;
        // Clamped at zero so an upward swipe never produces a negative indicator height.
        _pullDistance = Math.Max(0, _currentY - _startY);
    }

    private async Task HandleTouchEnd()
    {
        if (IsDisabled || Refreshing) return;

        // The pull must reach Threshold exactly or beyond; with Threshold 60, a 59px pull only
        // resets.
        if (_pullDistance >= Threshold)
        {
            await OnRefresh.InvokeAsync();
        }

        // The reset runs after OnRefresh completes and also after a short pull, so the indicator
        // height returns to 0 on the next render.
        _pullDistance = 0;
    }
}

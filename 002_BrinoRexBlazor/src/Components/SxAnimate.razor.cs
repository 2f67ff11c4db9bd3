/*
 * Wraps child content in an element whose class picks an animation from the lowercased Animation
 * name and whose inline style sets its duration and delay.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

public partial class SxAnimate : SxComponentBase
{
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public AnimationType Animation { get; set; }

    [Parameter]
    public int Duration { get; set; } = 400;

    [Parameter]
    public int Delay { get; set; }

    private string GetClass()
    {
        var animClass = "sx-animate--" + Animation.ToString().ToLower();

        return CombineClass("sx-animate", animClass);
    }

    /// <summary>
    /// With the defaults this yields "animation-duration: 400ms;" and "animation-delay: 0ms;".
    /// </summary>
    private string GetAnimateStyle()
    {
        var style = CombineStyle(
            $"animation-duration: {Duration}ms;",
            $"animation-delay: {Delay}ms;"
        );

        return style;
    }
}

/*
 * Renders a single HTML video element. The source, poster, playback flags, preload mode and
 * object-fit class all come from parameters. The data attribute makes the element easy to find in
 * the markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components;

public class SxVideoPlayer : SxComponentBase
{
    [Parameter] public string? Source { get; set; }
    [Parameter] public string? Poster { get; set; }
    [Parameter] public bool Controls { get; set; } = true;
    [Parameter] public bool AutoPlay { get; set; }
    [Parameter] public bool Muted { get; set; }
    [Parameter] public bool Loop { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public string Preload { get; set; } = "metadata";
    [Parameter] public ObjectFit Fit { get; set; } = ObjectFit.Contain;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "video");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetClass());
        builder.AddAttribute(3, "style", GetStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddAttribute(5, "src", Source);
        builder.AddAttribute(6, "poster", Poster);
        // Blazor renders a boolean attribute only when its value is true. Controls is true by
        // default, while autoplay, muted and loop are left out unless they are set.
        builder.AddAttribute(7, "controls", Controls);
        builder.AddAttribute(8, "autoplay", AutoPlay);
        builder.AddAttribute(9, "muted", Muted);
        builder.AddAttribute(10, "loop", Loop);
        // Always added, so the video plays inline wherever the browser honors this attribute.
        builder.AddAttribute(11, "playsinline");
        builder.AddAttribute(12, "preload", Preload);
        builder.AddAttribute(13, "aria-label", AriaLabel);
        builder.AddAttribute(14, "data-sx-video-player", "true");
        builder.AddMultipleAttributes(15, AdditionalAttributes);
        builder.AddAttribute(16, "brinorex-blazor");
        builder.CloseElement();
    }

    /// <summary>
    /// With the default Fit of Contain, the class becomes "sx-video-player--fit-contain".
    /// </summary>
    private string GetClass() => CombineClass("sx-video-player", $"sx-video-player--fit-{Fit.ToString().ToLowerInvariant()}");
    private string GetStyle() => CombineStyle();
}

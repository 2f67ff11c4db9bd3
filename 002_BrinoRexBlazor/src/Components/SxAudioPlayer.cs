/*
 * Renders a section that holds an optional artwork block and a native audio element, copying the
 * component's parameters straight onto the audio tag's attributes. The section's class and style
 * come from the base class's CombineClass and CombineStyle helpers.
 */
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A small container around the native audio element.
/// </summary>
public class SxAudioPlayer : SxComponentBase
{
    [Parameter] public string? Source { get; set; }
    [Parameter] public bool Controls { get; set; } = true;
    [Parameter] public bool AutoPlay { get; set; }
    [Parameter] public bool Muted { get; set; }
    [Parameter] public bool Loop { get; set; }
    /// <summary>
    /// The default "metadata" tells the browser to fetch only the duration and basic details up
    /// front, not the whole file.
    /// </summary>
    [Parameter] public string Preload { get; set; } = "metadata";
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public RenderFragment? Artwork { get; set; }
    /// <summary>
    /// The sequence numbers are fixed constants, so Blazor's diff can match the same frames from
    /// one render to the next.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", GetClass());
        __builder.AddAttribute(3, "style", GetStyle());
        __builder.AddAttribute(4, "title", Title);
        __builder.AddAttribute(5, "aria-label", AriaLabel);
        __builder.AddAttribute(6, "data-sx-audio-player", "true");
        // Extra attributes are applied after the fixed ones, so a matching key from the caller
        // overrides the value set above it.
        __builder.AddMultipleAttributes(7, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IEnumerable<global::System.Collections.Generic.KeyValuePair<string, object>>>(AdditionalAttributes));
        __builder.AddAttribute(8, "brinorex-blazor");
        // The artwork wrapper is emitted only when a fragment is supplied, so no empty div is
        // rendered.
        if (Artwork is not null)
        {
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", "sx-audio-player__artwork");
            __builder.AddAttribute(11, "brinorex-blazor");
            __builder.AddContent(12, Artwork);
            __builder.CloseElement();
        }

        __builder.OpenElement(13, "audio");
        __builder.AddAttribute(14, "class", "sx-audio-player__control");
        __builder.AddAttribute(15, "src", Source);
        // Blazor renders a true bool as a bare attribute and leaves out a false one, so controls,
        // autoplay, muted and loop act as on and off switches.
        __builder.AddAttribute(16, "controls", Controls);
        __builder.AddAttribute(17, "autoplay", AutoPlay);
        __builder.AddAttribute(18, "muted", Muted);
        __builder.AddAttribute(19, "loop", Loop);
        __builder.AddAttribute(20, "preload", Preload);
        __builder.AddAttribute(21, "brinorex-blazor");
        __builder.CloseElement();
        __builder.CloseElement();
    }

    private string GetClass()
    {
        return CombineClass("sx-audio-player");
    }

    private string GetStyle()
    {
        return CombineStyle();
    }
}

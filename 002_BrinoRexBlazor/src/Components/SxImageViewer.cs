/*
 * Exposes image settings as parameters and builds the root class from the fit mode, leaving styles
 * to the shared CombineStyle helper.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

public partial class SxImageViewer : SxComponentBase
{
    [Parameter] public string? Source { get; set; }
    [Parameter] public string Alt { get; set; } = "";
    [Parameter] public ObjectFit Fit { get; set; } = ObjectFit.Contain;
    [Parameter] public string ImageLoading { get; set; } = "lazy";
    [Parameter] public string Decoding { get; set; } = "async";
    [Parameter] public RenderFragment? Placeholder { get; set; }

    private string GetClass() => CombineClass(
        "sx-image-viewer",
        $"sx-image-viewer--fit-{Fit.ToString().ToLowerInvariant()}");

    private string GetStyle() => CombineStyle();
}

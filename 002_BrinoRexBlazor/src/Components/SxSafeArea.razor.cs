using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// An edge-to-edge aware, safe-area-padded container. Padding tracks the
/// <c>--sx-safe-area-inset-*</c> custom properties on notched/gesture-navigation
/// devices. Renders a plain <c>div</c>.
/// </summary>
public class SxSafeArea : SxComponentBase
{
    /// <summary>Content inside the safe-area container.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>The edges whose inset is applied (default: all four).</summary>
    [Parameter] public SxSafeAreaEdges Edges { get; set; } = SxSafeAreaEdges.All;

    /// <summary>When true, all padding is removed so content draws edge to edge.</summary>
    [Parameter] public bool FullBleed { get; set; }

    /// <summary>An optional minimum padding floor, e.g. "0.5rem".</summary>
    [Parameter] public string? MinPadding { get; set; }

    /// <summary>When true, applies the fill modifier class.</summary>
    [Parameter] public bool Fill { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetClass());
        // The padding style is passed to CombineStyle alongside the component's own style.
        builder.AddAttribute(3, "style", CombineStyle(PaddingStyle()));
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");
        builder.AddContent(7, ChildContent);
        builder.CloseElement();
    }

    private string GetClass() =>
        CombineClass(
            "sx-safe-area",
            FullBleed ? "sx-safe-area--full-bleed" : null,
            Fill ? "sx-safe-area--fill" : null);

    private string PaddingStyle()
    {
        // FullBleed overrides Edges and MinPadding, so even the minimum floor is dropped.
        if (FullBleed)
        {
            return "padding:0;";
        }

        var top = Edge(SxSafeAreaEdges.Top, "top");
        var right = Edge(SxSafeAreaEdges.Right, "right");
        var bottom = Edge(SxSafeAreaEdges.Bottom, "bottom");
        var left = Edge(SxSafeAreaEdges.Left, "left");

        // CSS shorthand order is top, right, bottom, left; reordering these would pad the wrong
        // sides.
        return $"padding:{top} {right} {bottom} {left};";
    }

    /// <summary>
    /// Builds one padding component: the edge's inset variable, raised to MinPadding when set.
    /// Edges not in Edges still get MinPadding, or "0" without it.
    /// </summary>
    private string Edge(SxSafeAreaEdges edge, string name)
    {
        var floor = string.IsNullOrWhiteSpace(MinPadding) ? null : MinPadding!.Trim();

        // Edges is a flag set; a zero result means this edge's flag is not included.
        if ((Edges & edge) == 0)
        {
            return floor ?? "0";
        }

        var inset = $"var(--sx-safe-area-inset-{name})";
        // With MinPadding "0.5rem" and a 44px top inset, this yields
        // max(var(--sx-safe-area-inset-top), 0.5rem), so the padding is 44px.
        return floor is not null ? $"max({inset}, {floor})" : inset;
    }
}

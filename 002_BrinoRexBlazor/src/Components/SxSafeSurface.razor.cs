/*
 * Draws a surface div whose classes come from Shape and SafeSurfaceMode and whose inline style
 * sets the rounded-radius custom property. ChildContent goes either inside an inner content div
 * (WrapContent true) or directly inside the surface. When ViewportFadeEdges is not None, the
 * content is first passed through an SxViewportFade child that receives the fade parameters. The
 * inner content div carries the omit-inset modifier classes and four padding custom properties,
 * all set to the one value from ResolvePadding.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Safe Surface wrapper that applies native SafeRoundedRect/SafeCapsule shape classes.
/// </summary>
public class SxSafeSurface : SxComponentBase
{
    /// <summary>
    /// Child content to be clipped within the safe surface.
    /// </summary>
    [Parameter] public RenderFragment ChildContent { get; set; } = default!;

    /// <summary>
    /// How the replaced native safe inset is emitted.
    /// </summary>
    [Parameter] public SxSafeSurfaceMode SafeSurfaceMode { get; set; }

    /// <summary>
    /// The geometric outline for the safe surface.
    /// </summary>
    [Parameter] public SxSafeSurfaceShape Shape { get; set; }

    /// <summary>
    /// Internal padding magnitude as a CSS length.
    /// </summary>
    [Parameter] public string? Padding { get; set; }

    /// <summary>
    /// Rounded-shape radius as a CSS length (defaults to --sx-safe-surface-rounded-radius-default).
    /// </summary>
    [Parameter] public string? SurfaceRadius { get; set; }

    /// <summary>
    /// Internal padding scale emitted on the content wrapper.
    /// </summary>
    [Parameter] public ControlSize PaddingSize { get; set; } = ControlSize.Medium;

    /// <summary>
    /// These flags only add modifier classes to the inner content div, so they have no effect when
    /// WrapContent is false.
    /// </summary>
    [Parameter] public bool OmitTopInset { get; set; }
    [Parameter] public bool OmitRightInset { get; set; }
    [Parameter] public bool OmitBottomInset { get; set; }
    [Parameter] public bool OmitLeftInset { get; set; }

    /// <summary>
    /// These values are forwarded to SxViewportFade and are read only when ViewportFadeEdges is not
    /// None.
    /// </summary>
    [Parameter] public SxViewportFadeEdges ViewportFadeEdges { get; set; }
    [Parameter] public SxViewportFadeStrength ViewportFadeStrength { get; set; }
    [Parameter] public string? ViewportFadeSize { get; set; }
    [Parameter] public string? ViewportFadeSurfaceColor { get; set; }

    /// <summary>
    /// Wraps the content in a default :content slot div by default.
    /// </summary>
    [Parameter] public bool WrapContent { get; set; } = true;

    /// <summary>
    /// Auto-detect dense/compact parent density to adjust the default fade strength.
    /// </summary>
    [Parameter] public bool ViewportFadeAutoDetect { get; set; } = true;

    /// <summary>
    /// Sequence numbers are fixed literals tied to source positions, so the diff matches the same
    /// frames across renders. The wrapped branch (6–17) and the unwrapped branch (18–27) use
    /// disjoint ranges.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", GetSurfaceClass());
        __builder.AddAttribute(3, "style", GetSurfaceStyle());
        __builder.AddAttribute(4, "title", Title);
        // Splatted attributes come after id, class, style and title, so a caller's entry with the
        // same name replaces the computed value.
        __builder.AddMultipleAttributes(5, AdditionalAttributes);

        // Padding, PaddingSize and the omit flags reach the markup only through this inner div;
        // with WrapContent false they are not emitted.
        if (WrapContent)
        {
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", GetContentClass());
            __builder.AddAttribute(8, "style", GetContentStyle());

            if (ViewportFadeEdges != SxViewportFadeEdges.None)
            {
                __builder.OpenComponent<SxViewportFade>(10);
                __builder.AddComponentParameter(11, "Edges", ViewportFadeEdges);
                __builder.AddComponentParameter(12, "Strength", ViewportFadeStrength);
                __builder.AddComponentParameter(13, "Size", ViewportFadeSize);
                __builder.AddComponentParameter(14, "SurfaceColor", ViewportFadeSurfaceColor);
                __builder.AddComponentParameter(15, "AutoDetect", ViewportFadeAutoDetect);
                // ChildContent is handed to SxViewportFade as its own ChildContent through a
                // nested fragment, so the fade component decides where it renders.
                __builder.AddAttribute(16, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.AddContent(17, ChildContent);
                }));
                __builder.CloseComponent();
            }
            else
            {
                __builder.AddContent(9, ChildContent);
            }
            __builder.CloseElement();
        }
        else
        {
            // Here the fade component receives WrapContent false explicitly, whereas the wrapped
            // branch leaves that parameter at SxViewportFade's own default.
            if (ViewportFadeEdges != SxViewportFadeEdges.None)
            {
                __builder.OpenComponent<SxViewportFade>(19);
                __builder.AddComponentParameter(20, "Edges", ViewportFadeEdges);
                __builder.AddComponentParameter(21, "Strength", ViewportFadeStrength);
                __builder.AddComponentParameter(22, "Size", ViewportFadeSize);
                __builder.AddComponentParameter(23, "SurfaceColor", ViewportFadeSurfaceColor);
                __builder.AddComponentParameter(24, "AutoDetect", ViewportFadeAutoDetect);
                __builder.AddComponentParameter(25, "WrapContent", false);
                __builder.AddAttribute(26, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.AddContent(27, ChildContent);
                }));
                __builder.CloseComponent();
            }
            else
            {
                __builder.AddContent(18, ChildContent);
            }
        }

        __builder.CloseElement();
    }

    private string GetSurfaceClass()
        => CombineClass(
            "sx-safe-surface",
            GetSafeSurfaceShapeClass(Shape),
            GetSafeSurfaceModeClass(SafeSurfaceMode));

    private string GetContentClass()
        => CombineClass(
            "sx-safe-surface__content",
            OmitTopInset ? "sx-safe-surface__content--omit-top" : null,
            OmitRightInset ? "sx-safe-surface__content--omit-right" : null,
            OmitBottomInset ? "sx-safe-surface__content--omit-bottom" : null,
            OmitLeftInset ? "sx-safe-surface__content--omit-left" : null);

    /// <summary>
    /// With SurfaceRadius null this yields "--sx-safe-surface-rounded-radius:
    /// var(--sx-safe-surface-rounded-radius-default)". With "12px" it yields
    /// "--sx-safe-surface-rounded-radius: 12px", and the string is inserted unchanged.
    /// </summary>
    private string GetSurfaceStyle()
        => CombineStyle(
            $"--sx-safe-surface-rounded-radius: {SurfaceRadius ?? "var(--sx-safe-surface-rounded-radius-default)"}");

    /// <summary>
    /// All four sides share one value. For example, Padding null and PaddingSize Large sets each
    /// property to var(--sx-page-box-padding-large).
    /// </summary>
    private string GetContentStyle()
    {
        var pad = ResolvePadding();
        return CombineStyle(
            $"--sx-safe-surface-content-pad-top: {pad}",
            $"--sx-safe-surface-content-pad-right: {pad}",
            $"--sx-safe-surface-content-pad-bottom: {pad}",
            $"--sx-safe-surface-content-pad-left: {pad}");
    }

    private string ResolvePadding()
    {
        // A whitespace-only Padding counts as unset and falls through to the PaddingSize scale.
        if (!string.IsNullOrWhiteSpace(Padding)) return Padding!;

        // None maps to a safe-surface token, while the other sizes map to page-box padding tokens.
        // An undefined enum value falls back to the medium token.
        var val = PaddingSize switch
        {
            ControlSize.None => "var(--sx-safe-surface-content-pad-none)",
            ControlSize.XSmall => "var(--sx-page-box-padding-xsmall)",
            ControlSize.Small => "var(--sx-page-box-padding-small)",
            ControlSize.Medium => "var(--sx-page-box-padding-medium)",
            ControlSize.Large => "var(--sx-page-box-padding-large)",
            ControlSize.XLarge => "var(--sx-page-box-padding-xlarge)",
            _ => "var(--sx-page-box-padding-medium)"
        };
        return val;
    }
}

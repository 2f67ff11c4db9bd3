/*
 * Renders a card as a div holding an optional header, a body and an optional footer, with the same
 * name-only scope attribute on each of these elements. BuildRenderTree drives the output. Root
 * classes and size styles come from GetClass and GetCardStyle, and the body's class and style come
 * from GetBodyClass and GetBodyStyle. The body either shows ChildContent directly or, when any
 * fade edge is requested, hands it to an SxViewportFade together with the five ViewportFade
 * settings.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components
{
    /// <summary>
    /// Content container with optional header/footer slots.
    /// </summary>
    public class SxCard : SxComponentBase
    {
        /// <summary>
        /// Emitted as a valueless attribute on every element this component renders; the sibling
        /// components repeat the same constant.
        /// </summary>
        private const string ScopeAttribute = "brinorex-blazor";

        // #region SxCard_BindingProperties
        [Parameter] public RenderFragment? ChildContent { get; set; }
        [Parameter] public RenderFragment? Header { get; set; }
        /// <summary>
        /// Plain-text header, used only when the Header fragment is null.
        /// </summary>
        [Parameter] public string? HeaderText { get; set; }
        [Parameter] public RenderFragment? Footer { get; set; }
        [Parameter] public bool Hoverable { get; set; } = false;
        [Parameter] public bool Flat { get; set; } = false;
        [Parameter] public bool NoPadding { get; set; } = false;
        /// <summary>
        /// Height and Width are raw CSS values copied verbatim into the root style; null or empty
        /// omits that declaration.
        /// </summary>
        [Parameter] public string? Height { get; set; }
        [Parameter] public string? Width { get; set; }
        [Parameter] public SxSafeSurfaceMode SafeSurfaceMode { get; set; }
        /// <summary>
        /// Any value other than None wraps the body content in SxViewportFade; the other
        /// ViewportFade parameters matter only then.
        /// </summary>
        [Parameter] public SxViewportFadeEdges ViewportFadeEdges { get; set; }
        [Parameter] public SxViewportFadeStrength ViewportFadeStrength { get; set; }
        [Parameter] public string? ViewportFadeSize { get; set; }
        [Parameter] public string? ViewportFadeSurfaceColor { get; set; }
        [Parameter] public bool ViewportFadeAutoDetect { get; set; } = true;
        // #endregion SxCard_BindingProperties

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals, so each element keeps the same position on
            // every render; optional branches keep their numbers even when skipped.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", Id);
            builder.AddAttribute(2, "class", GetClass());
            builder.AddAttribute(3, "style", GetCardStyle());
            builder.AddAttribute(4, "title", Title);
            // Added after id, class, style and title, so a same-named key in AdditionalAttributes
            // is the later value for that attribute.
            builder.AddMultipleAttributes(5, AdditionalAttributes);
            builder.AddAttribute(6, ScopeAttribute);

            // The header row appears if either slot is set; when both are set the Header fragment
            // wins and HeaderText is ignored.
            if (Header != null || !string.IsNullOrEmpty(HeaderText))
            {
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "sx-card-header sx-safe-surface__content");
                builder.AddAttribute(9, ScopeAttribute);
                if (Header != null)
                {
                    builder.AddContent(10, Header);
                }
                else
                {
                    builder.AddContent(11, HeaderText);
                }
                builder.CloseElement();
            }

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", GetBodyClass());
            builder.AddAttribute(14, "style", GetBodyStyle());
            builder.AddAttribute(15, ScopeAttribute);
            // With no fade edges the content goes straight into the body; otherwise it sits one
            // level deeper, inside the fade component.
            if (ViewportFadeEdges == SxViewportFadeEdges.None)
            {
                builder.AddContent(16, ChildContent);
            }
            else
            {
                builder.OpenComponent<SxViewportFade>(17);
                builder.AddComponentParameter(18, "Edges", ViewportFadeEdges);
                builder.AddComponentParameter(19, "Strength", ViewportFadeStrength);
                builder.AddComponentParameter(20, "Size", ViewportFadeSize);
                builder.AddComponentParameter(21, "SurfaceColor", ViewportFadeSurfaceColor);
                builder.AddComponentParameter(22, "AutoDetect", ViewportFadeAutoDetect);
                // The card's ChildContent becomes the fade component's ChildContent through a
                // fragment that renders it unchanged.
                builder.AddAttribute(23, "ChildContent", (RenderFragment)(fadeBuilder => fadeBuilder.AddContent(24, ChildContent)));
                builder.CloseComponent();
            }
            builder.CloseElement();

            // The footer has only a fragment slot; there is no text alternative as there is for
            // the header.
            if (Footer != null)
            {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "sx-card-footer sx-safe-surface__content");
                builder.AddAttribute(27, ScopeAttribute);
                builder.AddContent(28, Footer);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Flags that are off contribute null to CombineClass; SafeSurfaceMode adds whatever class
        /// GetSafeSurfaceModeClass maps it to.
        /// </summary>
        private string GetClass()
        {
            return CombineClass(
                "sx-card",
                "sx-safe-surface",
                "sx-safe-surface--all-rounded",
                GetSafeSurfaceModeClass(SafeSurfaceMode),
                Hoverable ? "sx-is-hoverable" : null,
                Flat ? "sx-card--flat" : null
            );
        }

        /// <summary>
        /// NoPadding acts in two places: it drops sx-safe-surface__content here, and GetBodyStyle
        /// adds an inline padding: 0.
        /// </summary>
        private string GetBodyClass()
        {
            return CombineClass(
                "sx-card-body",
                GetTextSelectionContentClass(),
                NoPadding ? null : "sx-safe-surface__content"
            );
        }

        /// <summary>
        /// Example: Width "20rem" with Height null gives the single part "width: 20rem"; with both
        /// empty, CombineStyle receives an empty array.
        /// </summary>
        private string GetCardStyle()
        {
            var parts = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(Width)) parts.Add($"width: {Width}");
            if (!string.IsNullOrEmpty(Height)) parts.Add($"height: {Height}");
            return CombineStyle(parts.ToArray());
        }

        private string GetBodyStyle()
        {
            return NoPadding ? "padding: 0;" : "";
        }
    }
}

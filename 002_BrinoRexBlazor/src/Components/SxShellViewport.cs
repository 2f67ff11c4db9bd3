using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;
/// <summary>
/// Hosts shell content with optional own scrolling and max-width control.
/// </summary>
public class SxShellViewport : SxComponentBase
{
    /// <summary>
    /// Gets or sets the viewport content.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the viewport owns scrolling directly. When false,
    /// the shell that hosts the viewport owns scrolling instead.
    /// </summary>
    [Parameter]
    public bool OwnScroll { get; set; }

    /// <summary>
    /// Gets or sets the optional maximum content width.
    /// </summary>
    [Parameter]
    public string? MaxWidth { get; set; }

    /// <summary>
    /// Gets or sets horizontal content alignment.
    /// </summary>
    [Parameter]
    public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;

    /// <summary>
    /// Gets or sets vertical content alignment.
    /// </summary>
    [Parameter]
    public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;

    /// <summary>
    /// Builds the viewport markup.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Three layers: the outer element holds the max width, the scroller does the scrolling,
        // and the inner element holds the alignment classes.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetViewportClass());
        builder.AddAttribute(3, "style", GetViewportStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "sx-shell-viewport__scroller");
        builder.AddAttribute(9, "brinorex-blazor");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", GetContentClass());
        builder.AddAttribute(12, "brinorex-blazor");
        builder.AddContent(13, ChildContent);
        builder.CloseElement();
        // The tail spacer is only added when the viewport scrolls itself; when the shell scrolls,
        // it is left out.
        if (OwnScroll)
        {
            // Hidden from assistive technology because it holds no content.
            builder.AddMarkupContent(14, "<div class=\"sx-shell-viewport__tail-spacer\" aria-hidden=\"true\" brinorex-blazor></div>");
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private string GetViewportClass()
    {
        return CombineClass(
            "sx-shell-viewport",
            OwnScroll ? "sx-shell-viewport--own-scroll" : null,
            IsDisabled ? "sx-is-disabled" : null);
    }

    private string GetContentClass()
    {
        return CombineClass(
            "sx-shell-viewport__content",
            $"sx-shell-viewport__content--h-{ResolveHorizontalAlignment()}",
            $"sx-shell-viewport__content--v-{ResolveVerticalAlignment()}");
    }

    private string GetViewportStyle()
    {
        // Max width goes in as a CSS variable and is left unset when blank; the value is written
        // unchanged, so it must be a valid CSS length.
        return CombineStyle(
            !string.IsNullOrWhiteSpace(MaxWidth) ? $"--sx-shell-viewport-max-width: {MaxWidth}" : null);
    }

    private string ResolveHorizontalAlignment()
    {
        // Any value not listed maps to "start", so the content class is always one of four known
        // suffixes.
        return HorizontalAlignment switch
        {
            HorizontalAlignment.Center => "center",
            HorizontalAlignment.End => "end",
            HorizontalAlignment.Stretch => "stretch",
            _ => "start"
        };
    }

    private string ResolveVerticalAlignment()
    {
        // Same mapping as the horizontal one; unknown values fall back to "start".
        return VerticalAlignment switch
        {
            VerticalAlignment.Center => "center",
            VerticalAlignment.End => "end",
            VerticalAlignment.Stretch => "stretch",
            _ => "start"
        };
    }
}

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Teaching-bubble component for UI introductions, hints, or secondary guidance.
/// </summary>
public class SxTeachingBubble : SxComponentBase
{
    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxPopover>(0);
        builder.AddComponentParameter(1, "Id", Id);
        builder.AddComponentParameter(2, "Open", Visible);
        // Popover open-state changes go straight to VisibleChanged. Visible is not updated
        // locally, so a parent must bind it for the state to persist.
        builder.AddComponentParameter(3, "OpenChanged", EventCallback.Factory.Create<bool>(this, VisibleChanged));
        builder.AddComponentParameter(4, "AnchorId", TargetId);
        // Always placed below the anchor; this component offers no way to change the position.
        builder.AddComponentParameter(5, "Position", TooltipPosition.Bottom);
        builder.AddComponentParameter(6, "SafeSurfaceMode", SafeSurfaceMode);
        builder.AddComponentParameter(7, "Class", Class);
        builder.AddComponentParameter(8, "Style", CombineStyle(Array.Empty<string>()));
        builder.AddComponentParameter(9, "Title", Title);
        builder.AddComponentParameter(10, "Disabled", IsDisabled);
        builder.AddMultipleAttributes(11, AdditionalAttributes);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(bubbleBuilder =>
        {
            bubbleBuilder.OpenElement(13, "div");
            bubbleBuilder.AddAttribute(14, "class", "sx-teaching-bubble");
            bubbleBuilder.AddAttribute(15, "brinorex-blazor");

            if (Illustration != null)
            {
                bubbleBuilder.OpenElement(16, "div");
                bubbleBuilder.AddAttribute(17, "class", "sx-teaching-bubble-illustration");
                bubbleBuilder.AddAttribute(18, "brinorex-blazor");
                bubbleBuilder.AddContent(19, Illustration);
                bubbleBuilder.CloseElement();
            }

            bubbleBuilder.OpenElement(20, "div");
            bubbleBuilder.AddAttribute(21, "class", "sx-teaching-bubble-content");
            bubbleBuilder.AddAttribute(22, "brinorex-blazor");
            if (!string.IsNullOrEmpty(Headline))
            {
                bubbleBuilder.OpenElement(23, "div");
                bubbleBuilder.AddAttribute(24, "class", "sx-teaching-bubble-headline");
                bubbleBuilder.AddAttribute(25, "brinorex-blazor");
                bubbleBuilder.AddContent(26, Headline);
                bubbleBuilder.CloseElement();
            }
            bubbleBuilder.OpenElement(27, "div");
            bubbleBuilder.AddAttribute(28, "class", "sx-teaching-bubble-body");
            bubbleBuilder.AddAttribute(29, "brinorex-blazor");
            bubbleBuilder.AddContent(30, ChildContent);
            bubbleBuilder.CloseElement();
            bubbleBuilder.CloseElement();

            // A footer is rendered only when at least one button label is set; with neither label
            // there is no way to dismiss from inside the bubble.
            if (!string.IsNullOrEmpty(PrimaryButtonText) || !string.IsNullOrEmpty(SecondaryButtonText))
            {
                bubbleBuilder.OpenElement(31, "div");
                bubbleBuilder.AddAttribute(32, "class", "sx-teaching-bubble-footer");
                bubbleBuilder.AddAttribute(33, "brinorex-blazor");

                // The secondary button is added first, so it comes before the primary button in
                // the footer.
                if (!string.IsNullOrEmpty(SecondaryButtonText))
                {
                    bubbleBuilder.OpenComponent<SxButton>(34);
                    bubbleBuilder.AddComponentParameter(35, "Appearance", ButtonAppearance.Outline);
                    // Both buttons run the same dismiss handler, so a caller cannot tell from the
                    // callbacks which one was clicked.
                    bubbleBuilder.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleDismiss));
                    bubbleBuilder.AddAttribute(37, "ChildContent", (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(38, SecondaryButtonText)));
                    bubbleBuilder.CloseComponent();
                }

                if (!string.IsNullOrEmpty(PrimaryButtonText))
                {
                    bubbleBuilder.OpenComponent<SxButton>(39);
                    bubbleBuilder.AddComponentParameter(40, "Appearance", ButtonAppearance.Accent);
                    bubbleBuilder.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleDismiss));
                    bubbleBuilder.AddAttribute(42, "ChildContent", (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(43, PrimaryButtonText)));
                    bubbleBuilder.CloseComponent();
                }

                bubbleBuilder.CloseElement();
            }

            bubbleBuilder.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Gets or sets the body content of the teaching bubble.
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Gets or sets the optional illustration rendered above the headline.
    /// </summary>
    [Parameter] public RenderFragment? Illustration { get; set; }

    /// <summary>
    /// Gets or sets the headline displayed inside the bubble.
    /// </summary>
    [Parameter] public string? Headline { get; set; }

    /// <summary>
    /// Gets or sets the primary footer action label.
    /// </summary>
    [Parameter] public string? PrimaryButtonText { get; set; }

    /// <summary>
    /// Gets or sets the secondary footer action label.
    /// </summary>
    [Parameter] public string? SecondaryButtonText { get; set; }

    /// <summary>
    /// Gets or sets the anchor element id the bubble points to.
    /// </summary>
    [Parameter] public string? TargetId { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the bubble is visible.
    /// </summary>
    [Parameter] public bool Visible { get; set; }

    /// <summary>
    /// Gets or sets the event invoked when the visible state changes.
    /// </summary>
    [Parameter] public EventCallback<bool> VisibleChanged { get; set; }

    /// <summary>
    /// Gets or sets the event invoked when the user dismisses the bubble.
    /// </summary>
    [Parameter] public EventCallback OnDismiss { get; set; }

    /// <summary>
    /// Gets or sets the safe-surface mode used for placement.
    /// </summary>
    [Parameter] public SxSafeSurfaceMode SafeSurfaceMode { get; set; }

    /// <summary>
    /// Hides the bubble locally, tells a bound parent through VisibleChanged(false), then raises
    /// OnDismiss. The order means the parent's visible state is already false when OnDismiss runs.
    /// </summary>
    private async Task HandleDismiss()
    {
        Visible = false;
        await VisibleChanged.InvokeAsync(false);
        await OnDismiss.InvokeAsync();
    }
}

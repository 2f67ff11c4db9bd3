/*
 * Renders a toolbar as one root div that carries the base component's class, style, title and any
 * extra attributes, plus its own aria-label. Inside, up to four optional regions appear in a fixed
 * order: a "more options" menu button, a primary tools group, status content, and a secondary
 * tools group. Each region except status is emitted only when its fragment is non-null. The Size
 * parameter only affects the menu button's trigger.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

public class SxAiInputToolbar : SxComponentBase
{
    [Parameter]
    public RenderFragment? MoreMenuContent { get; set; }

    [Parameter]
    public RenderFragment? PrimaryContent { get; set; }

    [Parameter]
    public RenderFragment? StatusContent { get; set; }

    [Parameter]
    public RenderFragment? SecondaryContent { get; set; }

    [Parameter]
    public string ToolbarAriaLabel { get; set; } = "AI input tools";

    [Parameter]
    public string MoreOptionsLabel { get; set; } = "More input options";

    [Parameter]
    public ControlSize Size { get; set; } = ControlSize.Small;

    /// <summary>
    /// Used as the root div's class; the fixed toolbar class is passed through the base's
    /// CombineClass.
    /// </summary>
    private string GetToolbarClass()
    {
        return CombineClass("sx-ai-markdown-input__toolbar");
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals, one per call site, so Blazor's diff can match
        // frames between renders; keep them unique and increasing when inserting calls.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", GetToolbarClass());
        builder.AddAttribute(2, "style", CombineStyle());
        builder.AddAttribute(3, "title", Title);
        builder.AddAttribute(4, "aria-label", ToolbarAriaLabel);
        // Added after the fixed attributes, so a caller's attribute with the same name, such as
        // class or aria-label, overrides them.
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        // Name-only attribute, rendered as a valueless marker; the two tool groups carry it too.
        builder.AddAttribute(6, "brinorex-blazor");

        if (MoreMenuContent is not null)
        {
            builder.OpenComponent<SxMenuButton>(7);
            builder.AddComponentParameter(8, "TriggerAppearance", ButtonAppearance.Lightweight);
            builder.AddComponentParameter(9, "TriggerShape", ButtonShape.Circular);
            builder.AddComponentParameter(10, "TriggerSize", Size);
            builder.AddComponentParameter(11, "TriggerIcon", "ellipsis-vertical");
            builder.AddComponentParameter(12, "TriggerIconOnly", true);
            builder.AddComponentParameter(13, "TriggerAriaLabel", MoreOptionsLabel);
            builder.AddComponentParameter(14, "StopPropagation", true);
            builder.AddComponentParameter(15, "Placement", MenuPlacement.Top);
            builder.AddComponentParameter(16, "Alignment", MenuAlignment.Start);
            builder.AddComponentParameter(17, "UseMenuService", false);
            builder.AddComponentParameter(18, "Class", "sx-ai-markdown-input__more");
            // The menu's ChildContent wraps MoreMenuContent in a new fragment.
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(childBuilder =>
                {
                    childBuilder.AddContent(20, MoreMenuContent);
                }));
            builder.CloseComponent();
        }

        if (PrimaryContent is not null)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "sx-ai-markdown-input__tools sx-ai-markdown-input__tools--primary");
            builder.AddAttribute(23, "brinorex-blazor");
            builder.AddContent(24, PrimaryContent);
            builder.CloseElement();
        }

        // Added without a wrapper div, so it sits directly between the primary and secondary
        // groups.
        builder.AddContent(25, StatusContent);

        if (SecondaryContent is not null)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "sx-ai-markdown-input__tools sx-ai-markdown-input__tools--secondary");
            builder.AddAttribute(28, "brinorex-blazor");
            builder.AddContent(29, SecondaryContent);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

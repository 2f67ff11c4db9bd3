/*
 * Renders a fieldset that wraps child content, with an optional legend and an optional
 * description, written directly against the render tree builder. The root element takes its id,
 * style, title and disabled state from the base class, and GetRootClass adds a disabled modifier
 * to the root class.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Groups a set of form controls under one legend.
/// </summary>
public class SxFieldset : SxComponentBase
{
    /// <summary>
    /// Gets or sets the legend text.
    /// </summary>
    [Parameter]
    public string? Legend { get; set; }

    /// <summary>
    /// Gets or sets a custom legend template.
    /// </summary>
    [Parameter]
    public RenderFragment? LegendTemplate { get; set; }

    /// <summary>
    /// Gets or sets extra helper text.
    /// </summary>
    [Parameter]
    public string? Description { get; set; }

    /// <summary>
    /// Gets or sets child content.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "fieldset");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetRootClass());
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        // Blazor writes a boolean attribute only when it is true, so an enabled fieldset carries
        // no disabled attribute; when it is present, the browser disables every control inside.
        builder.AddAttribute(5, "disabled", IsDisabled);
        // These are added after the fixed attributes, so an entry with the same name, such as
        // class or id, replaces the value set above.
        builder.AddMultipleAttributes(6, AdditionalAttributes);
        builder.AddAttribute(7, "brinorex-blazor");

        // A template counts even when Legend is blank; a Legend that is whitespace only, with no
        // template, renders no legend element at all.
        var hasLegend = LegendTemplate != null || !string.IsNullOrWhiteSpace(Legend);
        if (hasLegend)
        {
            builder.OpenElement(8, "legend");
            builder.AddAttribute(9, "class", "sx-fieldset__legend");
            builder.AddAttribute(10, "brinorex-blazor");
            // When both are set the template wins and Legend is ignored.
            if (LegendTemplate != null)
            {
                builder.AddContent(11, LegendTemplate);
            }
            else
            {
                builder.AddContent(12, Legend);
            }
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(Description))
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "sx-fieldset__description");
            builder.AddAttribute(15, "brinorex-blazor");
            builder.AddContent(16, Description);
            builder.CloseElement();
        }

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "sx-fieldset__content");
        builder.AddAttribute(19, "brinorex-blazor");
        builder.AddContent(20, ChildContent);
        builder.CloseElement();

        builder.CloseElement();
    }

    private string GetRootClass()
    {
        // A disabled fieldset passes "sx-fieldset" and "sx-is-disabled"; otherwise the second part
        // is null and only the base class name is passed to CombineClass.
        return CombineClass("sx-fieldset", IsDisabled ? "sx-is-disabled" : null);
    }
}

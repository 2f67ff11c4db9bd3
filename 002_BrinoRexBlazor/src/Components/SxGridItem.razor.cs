/*
 * Renders one grid cell whose width at each viewport size is expressed as CSS classes built from
 * the Xs, Sm, Md, Lg and Xl column counts. Xs always contributes a class, and the other sizes add
 * one only when set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Collections.Generic;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// The <see cref="SxGridItem"/> component represents a single column within a grid.
/// </summary>
public class SxGridItem : SxComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", GetClass());
        // Style is written as given, with no component-generated style added to it.
        __builder.AddAttribute(3, "style", Style);
        __builder.AddAttribute(4, "title", Title);
        __builder.AddMultipleAttributes(5, AdditionalAttributes);
        __builder.AddAttribute(6, "brinorex-blazor");
        __builder.AddContent(7, ChildContent);
        __builder.CloseElement();
    }

    /// <summary>
    /// Cascading parameter that links to the parent grid.
    /// </summary>
    [CascadingParameter] public SxGrid? Parent { get; set; }

    /// <summary>
    /// Gets or sets the content of the grid item.
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Gets or sets the number of columns for extra small viewports (default is 12).
    /// </summary>
    [Parameter] public int Xs { get; set; } = 12;

    /// <summary>
    /// Gets or sets the number of columns for small viewports (640px and above).
    /// </summary>
    [Parameter] public int? Sm { get; set; }

    /// <summary>
    /// Gets or sets the number of columns for medium viewports (768px and above).
    /// </summary>
    [Parameter] public int? Md { get; set; }

    /// <summary>
    /// Gets or sets the number of columns for large viewports (1024px and above).
    /// </summary>
    [Parameter] public int? Lg { get; set; }

    /// <summary>
    /// Gets or sets the number of columns for extra large viewports (1280px and above).
    /// </summary>
    [Parameter] public int? Xl { get; set; }

    private string GetClass()
    {
        // Xs is always present, so the default yields "sx-grid-item--xs-12". Values are not
        // range-checked, so 0 or 15 become class names as they stand.
        var classes = new List<string> { "sx-grid-item", $"sx-grid-item--xs-{Xs}" };

        // Each optional size adds a class only when it has a value. For example, Xs 12 and Md 6
        // give "sx-grid-item", "sx-grid-item--xs-12" and "sx-grid-item--md-6", with no Sm, Lg or
        // Xl class.
        if (Sm.HasValue)
        {
            classes.Add($"sx-grid-item--sm-{Sm.Value}");
        }
        if (Md.HasValue)
        {
            classes.Add($"sx-grid-item--md-{Md.Value}");
        }
        if (Lg.HasValue)
        {
            classes.Add($"sx-grid-item--lg-{Lg.Value}");
        }
        if (Xl.HasValue)
        {
            classes.Add($"sx-grid-item--xl-{Xl.Value}");
        }

        // Classes go in a fixed order: the base class, then xs, then sm through xl.
        return CombineClass(classes.ToArray());
    }
}

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Declarative specialized NavBar command that maps to a command-like SxCommandItem.
/// </summary>
public class SxNavAction : SxComponentBase
{
    /// <summary>
    /// Gets or sets the icon displayed by the action.
    /// </summary>
    [Parameter]
    public string? Icon { get; set; }

    /// <summary>
    /// Gets or sets the action label.
    /// </summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// Gets or sets the callback invoked when the action is clicked.
    /// </summary>
    [Parameter]
    public EventCallback OnClick { get; set; }

    /// <summary>
    /// Gets or sets the visual appearance override.
    /// </summary>
    [Parameter]
    public ButtonAppearance? Appearance { get; set; }

    /// <summary>
    /// Gets or sets the control size override.
    /// </summary>
    [Parameter]
    public ControlSize? Size { get; set; }

    /// <summary>
    /// Gets or sets the label display mode override.
    /// </summary>
    [Parameter]
    public LabelMode? LabelMode { get; set; }

    /// <summary>
    /// Gets or sets the priority used by responsive layout and overflow policies.
    /// </summary>
    [Parameter]
    public int Priority { get; set; }

    /// <summary>
    /// Gets or sets the icon rendering style.
    /// </summary>
    [Parameter]
    public IconStyle IconStyle { get; set; } = IconStyle.Regular;

    /// <summary>
    /// Gets or sets a value indicating whether the action may collapse into menus when space is constrained.
    /// </summary>
    [Parameter]
    public bool Collapsible { get; set; } = true;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // This component renders nothing of its own; it passes every parameter, along with any
        // unmatched attributes, straight to SxCommandItem.
        __builder.OpenComponent<SxCommandItem>(0);
        __builder.AddComponentParameter(1, "Id", Id);
        __builder.AddComponentParameter(2, "Class", Class);
        __builder.AddComponentParameter(3, "Style", Style);
        __builder.AddComponentParameter(4, "Title", Title);
        __builder.AddComponentParameter(5, "Disabled", Disabled);
        __builder.AddComponentParameter(6, "Icon", Icon);
        __builder.AddComponentParameter(7, "Label", Label);
        __builder.AddComponentParameter(8, "OnClick", OnClick);
        __builder.AddComponentParameter(9, "Appearance", Appearance);
        __builder.AddComponentParameter(10, "IconStyle", IconStyle);
        __builder.AddComponentParameter(11, "Size", Size);
        __builder.AddComponentParameter(12, "LabelMode", LabelMode);
        __builder.AddComponentParameter(13, "Priority", Priority);
        __builder.AddComponentParameter(14, "Collapsible", Collapsible);
        __builder.AddMultipleAttributes(15, AdditionalAttributes);
        __builder.CloseComponent();
    }
}

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A sidebar component for use within SxLayout.
/// It provides a fixed-width area that typically holds Navigation, ScrollContainer, or NavigationBar.
/// </summary>
public class SxSider : SxComponentBase
{
    [CascadingParameter] public SxLayout? Parent { get; set; }

    /// <summary>
    /// The content to be rendered inside the sider.
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// The width of the sider in its normal state.
    /// </summary>
    [Parameter] public string Width { get; set; } = "var(--sx-layout-sider-width)";

    /// <summary>
    /// Whether the sider is currently collapsed.
    /// When collapsed, the width transitions to CollapsedWidth.
    /// </summary>
    [Parameter] public bool Collapsed { get; set; }

    /// <summary>
    /// The width of the sider when it is collapsed.
    /// </summary>
    [Parameter] public string CollapsedWidth { get; set; } = "var(--sx-layout-sider-collapsed-width)";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "aside");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", CombineClass("sx-layout-sider", Collapsed ? "sx-is-collapsed" : null));
        __builder.AddAttribute(3, "style", GetStyle());
        __builder.AddAttribute(4, "title", Title);
        __builder.AddMultipleAttributes(5, AdditionalAttributes);
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "sx-layout-sider-content");
        __builder.AddContent(8, ChildContent);
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Tells the cascading layout that a sider is present; this only happens once, at
    /// initialisation.
    /// </summary>
    protected override void OnInitialized()
    {
        Parent?.RegisterSider();
    }

    /// <summary>
    /// Width, flex basis, min and max all use the same value so the sider neither grows nor shrinks
    /// in the flex row. A null Style still leaves a leading "; ".
    /// </summary>
    private string GetStyle()
    {
        var activeWidth = Collapsed ? CollapsedWidth : Width;
        return $"{Style ?? ""}; width: {activeWidth}; flex: 0 0 {activeWidth}; max-width: {activeWidth}; min-width: {activeWidth};";
    }
}

/*
 * Renders a layout div that cascades the component itself to its descendants and adds the "has
 * sider" class once any descendant calls RegisterSider.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// SxLayout 布局组件
/// </summary>
public class SxLayout : SxComponentBase
{
    /// <summary>
    /// Starts false, is set at most once and is never reset back to false.
    /// </summary>
    private bool _hasSider;

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// 注册侧边栏
    /// </summary>
    public void RegisterSider()
    {
        // Only the first registration changes state and requests a re-render; later calls return
        // without re-rendering.
        if (!_hasSider)
        {
            _hasSider = true;
            StateHasChanged();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass(
            "sx-layout",
            _hasSider ? "sx-layout--has-sider" : null
        ));
        builder.AddAttribute(3, "style", Style);
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);

        builder.OpenComponent<CascadingValue<SxLayout>>(6);
        builder.AddAttribute(7, "Value", this);
        // IsFixed is true because the cascaded reference is always this same instance, so
        // descendants are not subscribed to updates.
        builder.AddAttribute(8, "IsFixed", true);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.AddContent(10, ChildContent);
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }
}

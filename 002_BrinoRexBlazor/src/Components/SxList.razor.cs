/*
 * Renders a div with role "list" around ChildContent, adding no per-item wrapper and applying the
 * disabled class only when IsDisabled.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// SxList 列表容器组件
/// </summary>
public class SxList : SxComponentBase
{
    /// <summary>
    /// 子列表项内容
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass("sx-list", IsDisabled ? "sx-is-disabled" : null));
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddAttribute(5, "role", "list");
        builder.AddMultipleAttributes(6, AdditionalAttributes);

        builder.AddContent(7, ChildContent);

        builder.CloseElement();
    }
}

/*
 * Renders ChildContent only when RenderKey changes under ordinal comparison. A re-render with the
 * same key keeps the previous output, even if ChildContent changed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// 基于稳定 Key 抑制重复渲染的包装容器。
/// 适合宿主已维护稳定渲染身份、且不希望动态生成内容在同 Key 下重复刷新时使用。
/// </summary>
public class SxRenderGate : ComponentBase
{
    private string? _lastRenderedKey;

    [Parameter]
    public string? RenderKey { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override bool ShouldRender()
    {
        if (string.Equals(_lastRenderedKey, RenderKey, StringComparison.Ordinal))
        {
            return false;
        }

        // ShouldRender is skipped on the first render, so the key is first recorded at the first
        // re-render.
        _lastRenderedKey = RenderKey;
        return true;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (ChildContent is not null)
        {
            builder.AddContent(0, ChildContent);
        }
    }
}

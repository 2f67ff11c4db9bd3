/*
 * Wraps SxNavMenuLink. Each render opens one SxNavMenuLink and passes it the six value parameters
 * this class declares, together with the inherited Id, Class, Style, Title, TabIndex, AccessKey,
 * Disabled, Loading and AdditionalAttributes members, so this class holds no state or logic of its
 * own. ChildContent is handed on inside a new fragment, so whatever the caller nests under the
 * item renders wherever SxNavMenuLink places its own child content.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
namespace BrinoRex.Blazor.Components;

public class SxNavMenuItem : SxComponentBase
{
    /// <summary>
    /// 菜单显示文本
    /// </summary>
    [Parameter]
    public string? Text { get; set; }

    /// <summary>
    /// 导航链接地址
    /// </summary>
    [Parameter]
    public string? Href { get; set; }

    /// <summary>
    /// 图标名称
    /// </summary>
    [Parameter]
    public string? IconName { get; set; }

    /// <summary>
    /// URL 匹配模式
    /// </summary>
    [Parameter]
    public NavLinkMatch Match { get; set; } = NavLinkMatch.All;

    /// <summary>
    /// 是否显示缩进竖线（嵌套子菜单时使用）
    /// </summary>
    [Parameter]
    public bool ShowIndentLine { get; set; }

    /// <summary>
    /// Optional extra terms for the item. The value is not read here; it is only forwarded
    /// unchanged as the SearchAliases parameter.
    /// </summary>
    [Parameter]
    public IEnumerable<string>? SearchAliases { get; set; }

    /// <summary>
    /// Nested markup is wrapped rather than passed directly, so SxNavMenuLink always receives a
    /// non-null ChildContent fragment, even when this one is null.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Sequence numbers 0 to 17 are fixed literals so the renderer can match frames between
        // renders; a new parameter needs its own unused, ascending literal rather than a computed
        // one.
        __builder.OpenComponent<SxNavMenuLink>(0);
        // Each TypeCheck call returns its argument unchanged and only makes the compiler confirm
        // the value's type. The string names must match parameters on SxNavMenuLink, or setting
        // them throws at runtime unless that component captures unmatched values.
        __builder.AddComponentParameter(1, "Id", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Id));
        __builder.AddComponentParameter(2, "Class", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Class));
        __builder.AddComponentParameter(3, "Style", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Style));
        __builder.AddComponentParameter(4, "Title", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Title));
        __builder.AddComponentParameter(5, "TabIndex", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TabIndex));
        __builder.AddComponentParameter(6, "AccessKey", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(AccessKey));
        __builder.AddComponentParameter(7, "Disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Disabled));
        __builder.AddComponentParameter(8, "Loading", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Loading));
        __builder.AddComponentParameter(9, "Text", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Text));
        __builder.AddComponentParameter(10, "Href", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Href));
        __builder.AddComponentParameter(11, "IconName", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(IconName));
        __builder.AddComponentParameter(12, "Match", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Match));
        __builder.AddComponentParameter(13, "ShowIndentLine", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ShowIndentLine));
        __builder.AddComponentParameter(14, "SearchAliases", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(SearchAliases));
        __builder.AddComponentParameter(15, "AdditionalAttributes", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(AdditionalAttributes));
        __builder.AddAttribute(16, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddContent(17, ChildContent);
        }));
        __builder.CloseComponent();
    }
}

/*
 * Renders either a navigation row or its own ChildContent, depending on values cascaded from an
 * SxSettingsContainer. As a row it passes its title, description, icons, link and click callback
 * on to SxSettingsItem; otherwise ChildContent is rendered in its place.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components.App;

/// <summary>
/// Sx 设置项扩展版：提供更大的交互区域和更丰富的样式定制，适合用于主要功能入口
/// </summary>
public class SxSettingsAdaptiveItem : ComponentBase
{
    /// <summary>
    /// 设置项标题
    /// </summary>
    [Parameter]
    public string Title { get; set; } = "";

    /// <summary>
    /// 大紧凑集合中的目标分组标识
    /// </summary>
    [Parameter]
    public string? GroupId { get; set; }

    /// <summary>
    /// 补充说明
    /// </summary>
    [Parameter]
    public string? Description { get; set; }

    /// <summary>
    /// 左侧图标
    /// </summary>
    [Parameter]
    public string? Icon { get; set; }

    /// <summary>
    /// 跳转地址
    /// </summary>
    [Parameter]
    public string? Href { get; set; }

    /// <summary>
    /// 点击回调
    /// </summary>
    [Parameter]
    public EventCallback OnClick { get; set; }

    /// <summary>
    /// 自定义右侧内容
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// 右侧图标
    /// </summary>
    [Parameter]
    public string? EndIcon { get; set; } = "chevron-right";

    /// <summary>
    /// Only whether a container is present is checked; without one the item always renders
    /// ChildContent.
    /// </summary>
    [CascadingParameter]
    private SxSettingsContainer? Container { get; set; }

    [CascadingParameter(Name = "SxSettings.SelectedGroupId")]
    private string? CascadedSelectedGroupId { get; set; }

    [CascadingParameter(Name = "SxSettings.IsNarrow")]
    private bool CascadedIsNarrow { get; set; }

    /// <summary>
    /// A row is shown inside a container when no group is selected, or when the layout is narrow
    /// and this item has no GroupId or is not the selected group. E.g. narrow with "privacy"
    /// selected: the privacy item shows its content and the others stay rows; wide with any
    /// selection: every item shows its content.
    /// </summary>
    private bool ShouldRenderNavigationItem =>
        Container is not null
        && (CascadedSelectedGroupId is null
            || (CascadedIsNarrow
                && (GroupId is null
                    || !IsGroupSelected(GroupId))));

    /// <summary>
    /// The comparison ignores case, so "Privacy" matches "privacy".
    /// </summary>
    private bool IsGroupSelected(string id)
        => string.Equals(CascadedSelectedGroupId, id, StringComparison.OrdinalIgnoreCase);

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (ShouldRenderNavigationItem)
        {
            __builder.OpenComponent<SxSettingsItem>(0);
            __builder.AddComponentParameter(1, nameof(SxSettingsItem.Icon), Icon);
            __builder.AddComponentParameter(2, nameof(SxSettingsItem.Title), Title);
            __builder.AddComponentParameter(3, nameof(SxSettingsItem.Description), Description);
            __builder.AddComponentParameter(4, nameof(SxSettingsItem.Href), Href);
            __builder.AddComponentParameter(5, nameof(SxSettingsItem.OnClick), EventCallback.Factory.Create(this, OnClick));
            __builder.AddComponentParameter(6, nameof(SxSettingsItem.EndIcon), EndIcon);
            __builder.CloseComponent();
        }
        else
        {
            __builder.AddContent(7, ChildContent);
        }
    }
}

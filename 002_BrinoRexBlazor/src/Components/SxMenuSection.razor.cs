/*
 * Backs a collapsible menu section. The header toggle flips Expanded and reports the new value
 * through ExpandedChanged, so a parent can bind the state two-way. The ids for the trigger, label
 * and content are all derived from one base id, which lets the markup reference them from one
 * another.
 */
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// SxMenuSection 组件，通用菜单 section，仅提供可展开/收起的 Header 和内容区域。
/// </summary>
public partial class SxMenuSection : SxComponentBase
{
    /// <summary>
    /// This fallback base id is created once per component instance, so the derived ids stay stable
    /// across renders. It is used only when Id is null, empty or whitespace.
    /// </summary>
    private readonly string _generatedId = $"sx-menu-section-{Guid.NewGuid():N}";

    /// <summary>
    /// Header 文本。
    /// </summary>
    [Parameter, EditorRequired]
    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Header 图标名称。
    /// </summary>
    [Parameter]
    public string? Icon { get; set; }

    /// <summary>
    /// 图标样式。
    /// </summary>
    [Parameter]
    public IconStyle IconStyle { get; set; } = IconStyle.Regular;

    /// <summary>
    /// 是否展开，默认 true。
    /// </summary>
    [Parameter]
    public bool Expanded { get; set; } = true;

    /// <summary>
    /// 展开状态变化回调。
    /// </summary>
    [Parameter]
    public EventCallback<bool> ExpandedChanged { get; set; }

    /// <summary>
    /// 菜单 section 内的其他内容。
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    private bool IsExpanded => Expanded;

    private string ResolvedId => !string.IsNullOrWhiteSpace(Id)
        ? Id!
        : _generatedId;

    /// <summary>
    /// For example, with Id "nav" this yields "nav-trigger", and LabelId and ContentId follow the
    /// same pattern as "nav-label" and "nav-content".
    /// </summary>
    private string TriggerId => $"{ResolvedId}-trigger";

    private string LabelId => $"{ResolvedId}-label";

    private string ContentId => $"{ResolvedId}-content";

    /// <summary>
    /// Does nothing while disabled. The local value changes before the callback runs, so the
    /// section holds the new state even when no parent listens; a parent that passes Expanded back
    /// will overwrite it on its next render.
    /// </summary>
    private async Task ToggleExpandedAsync()
    {
        if (IsDisabled)
        {
            return;
        }

        Expanded = !Expanded;

        if (ExpandedChanged.HasDelegate)
        {
            await ExpandedChanged.InvokeAsync(Expanded);
        }
    }

    private string GetIconColorKey(string iconName)
    {
        // The colour key combines the section's Id, Label and Title with the icon name.
        return SxIconColorKey.From(Id, Label, Title, iconName);
    }
}

/*
 * Describes one panel of a multi-splitter. It registers with the cascaded parent when initialized
 * and unregisters when disposed, and it turns its size, limits and collapsed flag into inline flex
 * styles. The parent reads Resizable and Collapsed to decide whether bars are enabled and when to
 * reapply collapse.
 */
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// SxMultiSplitterPanel 组件，位于 <see cref="SxMultiSplitter"/> 中的可调节面板。
/// </summary>
public partial class SxMultiSplitterPanel : SxComponentBase, IDisposable
{
    /// <summary>
    /// 父级 SxMultiSplitter。
    /// </summary>
    [CascadingParameter]
    public SxMultiSplitter? Parent { get; set; }

    /// <summary>
    /// 面板内容。
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// 面板尺寸，作为 CSS flex-basis 使用。
    /// </summary>
    [Parameter]
    public string? Size { get; set; }

    /// <summary>
    /// 最小尺寸；设置空字符串可禁用最小尺寸限制。
    /// </summary>
    [Parameter]
    public string? MinSize { get; set; }

    /// <summary>
    /// 最大尺寸；设置空字符串可禁用最大尺寸限制。
    /// </summary>
    [Parameter]
    public string? MaxSize { get; set; }

    /// <summary>
    /// 简化别名，等价于 <see cref="MinSize"/>。
    /// </summary>
    [Parameter]
    public string? Min { get; set; }

    /// <summary>
    /// 简化别名，等价于 <see cref="MaxSize"/>。
    /// </summary>
    [Parameter]
    public string? Max { get; set; }

    /// <summary>
    /// 是否允许拖拽调整尺寸，默认 true。
    /// </summary>
    [Parameter]
    public bool Resizable { get; set; } = true;

    /// <summary>
    /// 是否允许通过 SplitterBar 拖拽收起/展开面板。
    /// </summary>
    [Parameter]
    public bool Collapsible { get; set; }

    /// <summary>
    /// 是否处于收起状态（CollapseWithoutLines）。
    /// </summary>
    [Parameter]
    public bool Collapsed { get; set; }

    /// <summary>
    /// The short alias takes precedence. An empty Min still wins over MinSize and removes the
    /// limit, because empty values are skipped when styles are built.
    /// </summary>
    private string? EffectiveMin => Min ?? MinSize;

    private string? EffectiveMax => Max ?? MaxSize;

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        // Without a cascaded parent, the panel is not registered anywhere.
        Parent?.RegisterPanel(this);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Parent?.UnregisterPanel(this);
    }

    private string GetPanelClass()
    {
        return CombineClass(
            "sx-multi-splitter-panel",
            Resizable ? null : "sx-is-static",
            Collapsed ? "sx-is-collapsed" : null
        );
    }

    /// <summary>
    /// Collapsed overrides Size and the limits. Size "200px" gives "flex: 0 1 200px", while no Size
    /// gives "flex: 1 1 0". Limits apply to both width and height regardless of orientation; for
    /// example, Min "100px" sets both min-width and min-height to 100px.
    /// </summary>
    private string GetPanelStyle()
    {
        var styles = new List<string>();

        if (Collapsed)
        {
            // The collapsed size comes from a CSS variable, and the hidden overflow clips the
            // content.
            styles.Add("flex: 0 0 var(--sx-dock-collapsed-size)");
            styles.Add("overflow: hidden");
        }
        else if (!string.IsNullOrEmpty(Size))
        {
            styles.Add($"flex: 0 1 {Size}");
        }
        else
        {
            styles.Add("flex: 1 1 0");
        }

        if (!Collapsed)
        {
            if (!string.IsNullOrEmpty(EffectiveMin))
            {
                styles.Add($"min-width: {EffectiveMin}");
                styles.Add($"min-height: {EffectiveMin}");
            }

            if (!string.IsNullOrEmpty(EffectiveMax))
            {
                styles.Add($"max-width: {EffectiveMax}");
                styles.Add($"max-height: {EffectiveMax}");
            }
        }

        return CombineStyle(styles.ToArray());
    }

    private string GetAriaOrientation()
    {
        // Uses the opposite of the parent's orientation. A horizontal parent gives vertical; a
        // vertical parent or no parent gives horizontal.
        return Parent?.Orientation == StackOrientation.Horizontal
            ? "vertical"
            : "horizontal";
    }
}

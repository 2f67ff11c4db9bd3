/*
 * Serves as the abstract base for components, supplying common parameters and helpers that fold
 * them into class and style strings. CombineClass and CombineStyle append the caller's pieces
 * first, then the component's own Class or Style; CombineClass also adds a text-selection class
 * last. The agent helpers fetch optional surfaces from the injected service provider. Each
 * instance registers at most one interactive entry and at most one settable entry, and the
 * matching Dispose methods release them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Abstractions;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Blazor.Models;
using System.Text;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// 组件基类 - 提供通用参数和功能
/// </summary>
public abstract class SxComponentBase : ComponentBase
{
    // ==================== 通用参数 ====================

    /// <summary>
    /// 组件 ID
    /// </summary>
    [Parameter]
    public string Id { get; set; }

    /// <summary>
    /// CSS 类名
    /// </summary>
    [Parameter]
    public string Class { get; set; }

    /// <summary>
    /// 内联样式
    /// </summary>
    [Parameter]
    public string Style { get; set; }

    /// <summary>
    /// 标题/提示
    /// </summary>
    [Parameter]
    public string Title { get; set; }

    /// <summary>
    /// Tab 索引
    /// </summary>
    [Parameter]
    public int? TabIndex { get; set; }

    /// <summary>
    /// 快捷键
    /// </summary>
    [Parameter]
    public string AccessKey { get; set; }

    /// <summary>
    /// 文本选择行为。None 禁用功能区/应用壳对话类文本的选择；Selectable 恢复局部选择。
    /// </summary>
    [Parameter]
    public SxTextSelection TextSelection { get; set; }

    /// <summary>
    /// 禁用
    /// </summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// 加载中
    /// </summary>
    [Parameter]
    public bool Loading { get; set; }

    /// <summary>
    /// Agent 可发现的人可读标签；附加到组件根元素。
    /// </summary>
    [Parameter]
    public string AgentLabel { get; set; }

    /// <summary>
    /// 主动代表用户调用此交互面时应用的风险级别。
    /// </summary>
    [Parameter]
    public BrinoRexToolRiskLevel AgentRisk { get; set; }

    /// <summary>
    /// 是否禁用（考虑 Disabled 和 Loading）
    /// </summary>
    public bool IsDisabled => Disabled || Loading;

    /// <summary>
    /// 额外的属性
    /// </summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IEnumerable<KeyValuePair<string, object>> AdditionalAttributes { get; set; }

    /// <summary>
    /// Returns the captured attributes without any "title" key, matched case-insensitively, so a
    /// captured title never reaches the element; returns null when nothing was captured.
    /// </summary>
    protected IEnumerable<KeyValuePair<string, object>> GetAdditionalAttributesWithoutNativeTitle()
    {
        if (AdditionalAttributes is null)
            return null;

        // Where is lazy, so the filter runs again each time the result is enumerated.
        return AdditionalAttributes.Where(attribute =>
            !string.Equals(attribute.Key, "title", StringComparison.OrdinalIgnoreCase));
    }

    // ==================== CSS 构建辅助 ====================

    /// <summary>
    /// 合并 CSS 类名
    /// </summary>
    protected string CombineClass(params string[] classes)
    {
        // Blank pieces are skipped and single spaces separate the rest; for example ("sx-btn",
        // null, "x") with Class "mine" and TextSelection Selectable gives "sx-btn x mine
        // sx-text-selection--selectable".
        var result = new StringBuilder();

        foreach (var cls in classes)
        {
            if (string.IsNullOrWhiteSpace(cls))
                continue;

            if (result.Length > 0)
                result.Append(' ');

            result.Append(cls);
        }

        if (!string.IsNullOrWhiteSpace(Class))
        {
            if (result.Length > 0)
                result.Append(' ');
            result.Append(Class);
        }

        // GetTextSelectionClass never returns a blank string, so the result always ends with
        // exactly one text-selection class, even when every other input is empty.
        AppendClass(result, GetTextSelectionClass());

        return result.ToString();
    }

    private static void AppendClass(StringBuilder builder, string cls)
    {
        if (string.IsNullOrWhiteSpace(cls))
            return;

        if (builder.Length > 0)
            builder.Append(' ');

        builder.Append(cls);
    }

    private string GetTextSelectionClass()
    {
        // Any value other than Selectable or None, including undefined enum values, gets the auto
        // class.
        return TextSelection switch
        {
            SxTextSelection.Selectable => "sx-text-selection--selectable",
            SxTextSelection.None => "sx-text-selection--none",
            _ => "sx-text-selection--auto"
        };
    }

    /// <summary>
    /// Returns a fixed class name that does not depend on TextSelection or any other parameter.
    /// </summary>
    protected string GetTextSelectionContentClass()
    {
        return "sx-text-selection__content";
    }

    /// <summary>
    /// 合并内联样式
    /// </summary>
    protected string CombineStyle(params string[] styles)
    {
        // Each piece passes through AppendStyle and the Style parameter goes last; for example ("
        // color:red ", "margin:0;") with a null Style yields "color:red; margin:0;".
        var result = new StringBuilder();

        foreach (var style in styles)
            AppendStyle(result, style);

        AppendStyle(result, Style);
        return result.ToString();
    }

    private static void AppendStyle(StringBuilder builder, string style)
    {
        if (string.IsNullOrWhiteSpace(style))
            return;

        // Trimming and forcing a trailing semicolon keep neighbouring declarations from running
        // together.
        var normalized = style.Trim();
        if (!normalized.EndsWith(';'))
            normalized += ";";

        // Each appended piece is trimmed and ends in ';', so every later piece gets exactly one
        // separating space.
        if (builder.Length > 0 && builder[^1] != ' ')
            builder.Append(' ');

        builder.Append(normalized);
    }

    /// <summary>
    /// 获取安全表面模式的 CSS 类
    /// </summary>
    protected string GetSafeSurfaceModeClass(SxSafeSurfaceMode mode)
    {
        // Values other than Enabled and Disabled yield null, which CombineClass skips as blank.
        return mode switch
        {
            SxSafeSurfaceMode.Enabled => "sx-safe-surface--enabled",
            SxSafeSurfaceMode.Disabled => "sx-safe-surface--disabled",
            _ => null
        };
    }

    /// <summary>
    /// 获取安全表面形状的 CSS 类
    /// </summary>
    protected string GetSafeSurfaceShapeClass(SxSafeSurfaceShape shape)
    {
        // Undefined values fall back to the all-rounded class, so this never returns null.
        return shape switch
        {
            SxSafeSurfaceShape.AllRounded => "sx-safe-surface--all-rounded",
            SxSafeSurfaceShape.LeftRounded => "sx-safe-surface--left-rounded",
            SxSafeSurfaceShape.RightRounded => "sx-safe-surface--right-rounded",
            SxSafeSurfaceShape.TopRounded => "sx-safe-surface--top-rounded",
            SxSafeSurfaceShape.BottomRounded => "sx-safe-surface--bottom-rounded",
            SxSafeSurfaceShape.TopLeftRounded => "sx-safe-surface--top-left-rounded",
            SxSafeSurfaceShape.TopRightRounded => "sx-safe-surface--top-right-rounded",
            SxSafeSurfaceShape.BottomRightRounded => "sx-safe-surface--bottom-right-rounded",
            SxSafeSurfaceShape.BottomLeftRounded => "sx-safe-surface--bottom-left-rounded",
            _ => "sx-safe-surface--all-rounded"
        };
    }

    /// <summary>
    /// GetService returns null for an unregistered surface, so a missing surface ends registration
    /// quietly instead of throwing.
    /// </summary>
    [Inject]
    private IServiceProvider AgentAffordanceServices { get; set; }

    /// <summary>
    /// Each attempted flag is set before any other check, so a registration is tried at most once
    /// per instance, even when the label is blank or no surface exists.
    /// </summary>
    private IDisposable _agentAffordanceRegistration;
    private bool _agentAffordanceAttempted;
    private IDisposable _agentSettableRegistration;
    private bool _agentSettableAttempted;

    /// <summary>
    /// 交互事件真正发生时再登记当前可见的 Agent 功效；渲染期不得刷新会触发渲染事件的快照。
    /// </summary>
    protected void TryRegisterAgentAffordance(
        Func<ValueTask> invoke,
        string idPrefix)
    {
        // Uses the AgentLabel and AgentRisk parameters as the label and risk.
        TryRegisterAgentAffordance(invoke, idPrefix, AgentLabel, AgentRisk);
    }

    protected void TryRegisterAgentAffordance(
        Func<ValueTask> invoke,
        string idPrefix,
        string label,
        BrinoRexToolRiskLevel risk = default)
    {
        if (_agentAffordanceAttempted)
            return;

        _agentAffordanceAttempted = true;

        // The flag is already set at this point, so a label supplied after a blank first attempt
        // is never registered.
        if (string.IsNullOrWhiteSpace(label))
            return;

        var surface = AgentAffordanceServices?.GetService<ISxAgentInteractiveSurface>();
        if (surface is null)
            return;

        // An explicit Id is reused; otherwise, for example, prefix "menu" gives "menu-" followed
        // by 32 hex digits with no hyphens.
        var id = !string.IsNullOrWhiteSpace(Id)
            ? Id
            : $"{idPrefix}-{Guid.NewGuid():N}";
        // The label is passed for both text arguments, and the returned handle is kept for
        // DisposeAgentAffordance.
        _agentAffordanceRegistration = surface.Register(new SxAgentInteractiveEntry(
            id,
            label,
            label,
            risk,
            invoke));
    }

    /// <summary>
    /// Releases the handle and clears the field, so a second call does nothing; the attempted flag
    /// stays set, so this instance never registers again.
    /// </summary>
    protected void DisposeAgentAffordance()
    {
        _agentAffordanceRegistration?.Dispose();
        _agentAffordanceRegistration = null;
    }

    protected void TryRegisterAgentSettable(
        Func<string, ValueTask> setValue,
        Func<string> getValue,
        string idPrefix)
    {
        // A separate flag keeps this guard independent of the affordance path, so one component
        // can hold both kinds of entry.
        if (_agentSettableAttempted)
            return;

        _agentSettableAttempted = true;

        // Only the AgentLabel and AgentRisk parameters are used here; there is no overload that
        // takes a label or risk.
        if (string.IsNullOrWhiteSpace(AgentLabel))
            return;

        var surface = AgentAffordanceServices?.GetService<ISxAgentSettableSurface>();
        if (surface is null)
            return;

        var id = !string.IsNullOrWhiteSpace(Id)
            ? Id
            : $"{idPrefix}-{Guid.NewGuid():N}";

        // The setter and getter delegates are passed into the entry, and the handle is kept for
        // DisposeAgentSettable.
        _agentSettableRegistration = surface.Register(new SxAgentSettableEntry(
            id,
            AgentLabel,
            AgentLabel,
            AgentRisk,
            setValue,
            getValue));
    }

    protected void DisposeAgentSettable()
    {
        _agentSettableRegistration?.Dispose();
        _agentSettableRegistration = null;
    }
}

/*
 * Hosts resizable panels and hands the dragging over to the JavaScript object sx_splitter. Child
 * panels register here, and their registration order defines their positions. After each render
 * the component calls multiInit again whenever the id, orientation, panel count or serialized
 * positions changed, and it calls multiApplyCollapse whenever the panels' collapsed flags changed.
 * JavaScript reports new ratios through UpdatePositions, which stores them, raises
 * PositionsChanged and re-renders. Disposal marks the component as disposed, asks JavaScript to
 * clean up, and releases the .NET reference.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// SxMultiSplitter 组件，多面板分割器容器。
/// </summary>
public partial class SxMultiSplitter : SxComponentBase, IAsyncDisposable
{
    internal enum SplitterBarVisual
    {
        Handle,
        Line
    }

    /// <summary>
    /// Holds the panels in registration order. Bar i sits between panel i and panel i + 1.
    /// </summary>
    private readonly List<SxMultiSplitterPanel> _panels = new();
    /// <summary>
    /// Created once on the first render after construction and passed to multiInit so JavaScript
    /// can call UpdatePositions; it is released in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<SxMultiSplitter>? _objRef;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Set at disposal so that later JavaScript callbacks and render passes return immediately.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// 容器内的面板。
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// 分割方向。
    /// </summary>
    [Parameter]
    public StackOrientation Orientation { get; set; }

    /// <summary>
    /// 分割条外观。
    /// </summary>
    [Parameter]
    public SplitterAppearance Appearance { get; set; }

    /// <summary>
    /// 是否始终显示分割条。
    /// 设为 false 时鼠标悬停时才显示。
    /// </summary>
    [Parameter]
    public bool BarVisible { get; set; }

    /// <summary>
    /// Handle 模式下，鼠标不在分割条上时是否显示分割条。
    /// 仅 Handle 参与 brinorex 样式向外扩散；会使布局整体向外偏移半个分割条。
    /// </summary>
    [Parameter]
    public bool ShowHandleWhenInactive { get; set; }

    /// <summary>
    /// JS 回传的面板比例。
    /// </summary>
    [Parameter]
    public double[]? Positions { get; set; }

    /// <summary>
    /// 面板比例变化回调。
    /// </summary>
    [Parameter]
    public EventCallback<double[]> PositionsChanged { get; set; }

    private string? _generatedId;

    private string EffectiveId
    {
        get
        {
            if (!string.IsNullOrEmpty(Id))
            {
                return Id!;
            }

            // The fallback uses the first eight hex characters of a new GUID. It is created once
            // and kept, so JavaScript keeps targeting the same element.
            return _generatedId ??= $"sx-msplt-{Guid.NewGuid().ToString("N")[..8]}";
        }
    }

    /// <summary>
    /// Line, Edge and Underline all render as Line bars; every other appearance uses Handle.
    /// </summary>
    internal SplitterBarVisual ResolvedAppearance => Appearance switch
    {
        SplitterAppearance.Line or
        SplitterAppearance.Edge or
        SplitterAppearance.Underline => SplitterBarVisual.Line,
        _ => SplitterBarVisual.Handle
    };

    internal bool UsesHandle => ResolvedAppearance == SplitterBarVisual.Handle;

    /// <summary>
    /// 注册面板。
    /// </summary>
    public void RegisterPanel(SxMultiSplitterPanel panel)
    {
        // Duplicates are ignored. The re-render is queued through InvokeAsync so that it runs on
        // the renderer's context and is not awaited by the caller.
        if (_panels.Contains(panel))
        {
            return;
        }

        _panels.Add(panel);
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// 注销面板。
    /// </summary>
    public void UnregisterPanel(SxMultiSplitterPanel panel)
    {
        // Re-renders only when the panel was actually registered.
        if (_panels.Remove(panel))
        {
            _ = InvokeAsync(StateHasChanged);
        }
    }

    internal int GetPanelIndex(SxMultiSplitterPanel panel)
    {
        // Returns -1 for a panel that is not registered.
        return _panels.IndexOf(panel);
    }

    internal string GetBarClass(int barIndex)
    {
        // A bar is enabled only when both neighbours exist and are Resizable. For example, with
        // three panels and a non-resizable middle one, both bar 0 and bar 1 get sx-is-disabled; an
        // index past the end has no panel after it and is disabled.
        var beforePanel = barIndex >= 0 && barIndex < _panels.Count
            ? _panels[barIndex]
            : null;
        var afterIndex = barIndex + 1;
        var afterPanel = afterIndex >= 0 && afterIndex < _panels.Count
            ? _panels[afterIndex]
            : null;
        var enabled = beforePanel?.Resizable == true && afterPanel?.Resizable == true;

        return string.Join(" ", new[]
        {
            "sx-multi-splitter-bar",
            $"sx-multi-splitter-bar--{ResolvedAppearance.ToString().ToLower()}",
            enabled ? null : "sx-is-disabled"
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    private string GetClass()
    {
        return CombineClass(
            "sx-multi-splitter",
            $"sx-splitter--{Orientation.ToString().ToLower()}",
            BarVisible ? "sx-multi-splitter--bar-visible" : "sx-multi-splitter--bar-hidden",
            ShowHandleWhenInactive ? "sx-multi-splitter--inactive-handle-visible" : "sx-multi-splitter--inactive-handle-hidden"
        );
    }

    private string GetStyle()
    {
        return CombineStyle();
    }

    private string GetPositionsData()
    {
        // Null or empty positions give "". Other positions use the invariant culture, so the
        // decimal separator is always a dot; for example, [0.3, 0.7] becomes "0.3,0.7".
        if (Positions == null || Positions.Length <= 0)
        {
            return "";
        }

        return string.Join(",", Positions.Select(value => value.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// These fields record the values last sent to JavaScript. The initial -1 panel count and the
    /// null id guarantee a mismatch on the first render.
    /// </summary>
    private string? _initializedId;
    private StackOrientation? _initializedOrientation;
    private int _initializedPanelCount = -1;
    private string _initializedPositions = "";
    private string _initializedCollapsed = "";

    /// <summary>
    /// JS 回调：面板比例更新。
    /// </summary>
    [JSInvokable]
    public async Task UpdatePositions(double[] positions)
    {
        if (_isDisposed)
        {
            return;
        }

        // Changing Positions also changes the serialized string, so the next render sees a
        // mismatch and calls multiInit again with the new ratios.
        Positions = positions;
        await PositionsChanged.InvokeAsync(positions);
        StateHasChanged();
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_isDisposed)
        {
            return;
        }

        _objRef ??= DotNetObjectReference.Create(this);

        var positionsData = GetPositionsData();
        // Any single difference triggers re-initialization; for example, adding a third panel
        // changes the count from 2 to 3.
        var needsInit = _initializedId != EffectiveId
                        || _initializedOrientation != Orientation
                        || _initializedPanelCount != _panels.Count
                        || _initializedPositions != positionsData;
        if (needsInit)
        {
            try
            {
                await JS.InvokeVoidAsync(
                    "sx_splitter.multiInit",
                    EffectiveId,
                    _objRef,
                    (int)Orientation);
            }
            catch
            {
                // Ignore JS errors during initialization
            }

            // The snapshot is updated even when the call threw, so a failed init is not retried
            // until one of the tracked values changes.
            _initializedId = EffectiveId;
            _initializedOrientation = Orientation;
            _initializedPanelCount = _panels.Count;
            _initializedPositions = positionsData;
        }

        // For example, collapsed, expanded and collapsed panels give "1,0,1". With no panels the
        // string is "", which matches the initial value, so no call is made.
        var collapsedState = string.Join(",", _panels.Select(panel => panel.Collapsed ? "1" : "0"));
        if (_initializedCollapsed != collapsedState)
        {
            _initializedCollapsed = collapsedState;
            try
            {
                await JS.InvokeVoidAsync("sx_splitter.multiApplyCollapse", EffectiveId);
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Set before the awaited cleanup, so callbacks that arrive during it are ignored.
        _isDisposed = true;
        try
        {
            await JS.InvokeVoidAsync("sx_splitter.multiForceCleanup", EffectiveId);
        }
        catch
        {
            // Ignore JS errors during disposal
        }

        _objRef?.Dispose();
    }
}

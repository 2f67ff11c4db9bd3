/*
 * Shows toast notifications pushed by the injected toast service, grouped into one container per
 * screen position. HandleShow queues each incoming message on the renderer, and StartAutoClose
 * runs a per-toast countdown that hover can pause. RemoveToast is the single exit path for both
 * timeouts and the close button: it cancels the timer, marks the toast as closing for an
 * animation, then drops it and tells the service. The list, the closing and paused sets, and the
 * timer map are all keyed by toast Id. Dispose unsubscribes from the service and cancels any
 * running countdowns.
 */
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// 原子 Toast 容器组件（支持多位置）。
/// 放置在页面布局的恰当位置，自动响应 ISxToastService.OnShow。
/// </summary>
public class SxToast : SxComponentBase, IDisposable
{
    [Inject]
    private ISxToastService ToastService { get; set; } = default!;

    /// <summary>全局默认位置（可被单条消息的 Position 覆盖）。</summary>
    [Parameter]
    public ToastPosition Position { get; set; }

    [Parameter]
    public SxSafeSurfaceMode SafeSurfaceMode { get; set; }

    /// <summary>鼠标驻留时暂停自动关闭。</summary>
    [Parameter]
    public bool PauseOnHover { get; set; } = true;

    /// <summary>
    /// The colour key is derived from the toast's identity and content plus an icon name, so the
    /// close button passes "dismiss" to get a key distinct from the appearance icon.
    /// </summary>
    private static string GetToastIconColorKey(ISxToastService.ToastMessage toast, string iconName)
    {
        return SxIconColorKey.From(toast.Id, toast.Title, toast.Message, toast.Appearance, iconName);
    }

    /// <summary>
    /// Toasts in arrival order; GroupBy keeps this order within each position group.
    /// </summary>
    private readonly List<ISxToastService.ToastMessage> _toasts = new();
    /// <summary>
    /// Ids in their 300 ms close animation; still rendered, but with sx-is-closing.
    /// </summary>
    private readonly HashSet<Guid> _closingIds = new();
    /// <summary>
    /// Ids whose countdown is frozen while the pointer is over them.
    /// </summary>
    private readonly HashSet<Guid> _pausedIds = new();
    /// <summary>
    /// One cancellation source per live toast; RemoveToast and Dispose cancel and dispose it.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> _timerCancellations = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (var group in GetGroupedToasts())
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", GetContainerClass(group.Key));
            builder.AddMultipleAttributes(2, GetContainerAttributes());
            builder.AddAttribute(3, "brinorex-blazor");

            foreach (var toast in group)
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", GetToastClass(toast, group.Key));
                builder.AddAttribute(6, "role", GetToastRole(toast.Appearance));
                builder.AddAttribute(7, "aria-live", GetToastAriaLive(toast.Appearance));
                builder.AddAttribute(8, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleMouseEnter(toast.Id)));
                builder.AddAttribute(9, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleMouseLeave(toast.Id)));
                builder.AddAttribute(10, "brinorex-blazor");
                // Keying by Id lets the diff keep each toast's element when others are added or
                // removed, so the closing class and animation land on the right toast.
                builder.SetKey(toast.Id);

                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "sx-toast-icon");
                builder.AddAttribute(13, "brinorex-blazor");
                builder.OpenComponent<SxIcon>(14);
                builder.AddComponentParameter(15, "Name", GetIcon(toast.Appearance));
                builder.AddComponentParameter(16, "IconStyle", IconStyle.Solid);
                builder.AddComponentParameter(17, "ColorKey", GetToastIconColorKey(toast, GetIcon(toast.Appearance)));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "sx-toast-content");
                builder.AddAttribute(21, "brinorex-blazor");
                if (!string.IsNullOrEmpty(toast.Title))
                {
                    builder.OpenElement(22, "div");
                    builder.AddAttribute(23, "class", "sx-toast-title");
                    builder.AddAttribute(24, "brinorex-blazor");
                    builder.AddContent(25, toast.Title);
                    builder.CloseElement();
                }
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "sx-toast-message");
                builder.AddAttribute(28, "brinorex-blazor");
                builder.AddContent(29, toast.Message);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(31, "button");
                builder.AddAttribute(32, "class", "sx-toast-close");
                builder.AddAttribute(33, "aria-label", "关闭");
                builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveToast(toast.Id)));
                builder.AddAttribute(35, "brinorex-blazor");
                builder.OpenComponent<SxIcon>(36);
                builder.AddComponentParameter(37, "Name", "xmark");
                builder.AddComponentParameter(38, "IconStyle", IconStyle.Regular);
                builder.AddComponentParameter(39, "ColorKey", GetToastIconColorKey(toast, "dismiss"));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }

    protected override void OnInitialized()
    {
        // Must stay paired with the unsubscribe in Dispose, or the service keeps a reference to
        // this component and keeps calling it.
        ToastService.OnShow += HandleShow;
    }

    private void HandleShow(ISxToastService.ToastMessage toast)
    {
        // While disabled, shown toasts are dropped, not queued for later.
        if (IsDisabled)
            return;

        // OnShow may be raised off the renderer's thread, so the list change and render are
        // marshalled through InvokeAsync.
        InvokeAsync(() =>
        {
            _toasts.Add(toast);
            StateHasChanged();
            StartAutoClose(toast);
        });
    }

    private void StartAutoClose(ISxToastService.ToastMessage toast)
    {
        var cts = new CancellationTokenSource();
        _timerCancellations[toast.Id] = cts;
        // The countdown is deliberately not awaited; it ends through RemoveToast or through
        // cancellation.
        _ = AutoCloseAsync(toast, cts.Token);
    }

    private async Task AutoCloseAsync(ISxToastService.ToastMessage toast, CancellationToken ct)
    {
        try
        {
            // Counts down in 100 ms ticks, and a tick does not count while the toast is paused.
            // For example, a Timeout of 250 goes 150, 50, then -50, so it closes after three
            // ticks, about 300 ms. A Timeout of zero or less skips the loop and removes the toast
            // immediately.
            var remaining = toast.Timeout;
            var interval = 100;

            while (remaining > 0)
            {
                ct.ThrowIfCancellationRequested();
                if (!_pausedIds.Contains(toast.Id))
                {
                    remaining -= interval;
                }
                await Task.Delay(interval, ct);
            }

            // Both the timeout and the close button end in RemoveToast, so the cleanup lives in
            // one place.
            await RemoveToast(toast.Id);
        }
        catch (OperationCanceledException)
        {
            // Timer cancelled, toast was closed manually
        }
    }

    private void HandleMouseEnter(Guid id)
    {
        if (PauseOnHover)
        {
            // Leaving always unpauses, even if PauseOnHover changed while the pointer was inside.
            _pausedIds.Add(id);
        }
    }

    private void HandleMouseLeave(Guid id)
    {
        _pausedIds.Remove(id);
    }

    private IEnumerable<IGrouping<ToastPosition, ISxToastService.ToastMessage>> GetGroupedToasts()
    {
        // A toast whose Position is the enum's default value falls back to this component's
        // Position parameter.
        return _toasts.GroupBy(t => t.Position == default ? Position : t.Position);
    }

    private string GetContainerClass(ToastPosition position)
        => $"sx-toast-container sx-toast-container--{ToPositionCss(position)}";

    private Dictionary<string, object?>? GetContainerAttributes()
    {
        // Copies AdditionalAttributes into a new dictionary, or yields null when there are none.
        return AdditionalAttributes?.Any() == true
            ? new Dictionary<string, object?>(AdditionalAttributes)
            : null;
    }

    private string GetAnimationClass(ToastPosition position)
    {
        // Picks the direction by enum name: BottomLeft gives slide-left, TopCenter gives
        // slide-down, and anything else, such as TopRight, gives slide-right.
        var positionName = position.ToString();
        if (positionName.Contains("Left"))
            return "sx-toast--slide-left";
        if (positionName.Contains("Center"))
            return "sx-toast--slide-down";
        return "sx-toast--slide-right";
    }

    private string GetToastClass(ISxToastService.ToastMessage toast, ToastPosition position)
    {
        return CombineClass(
            "sx-toast",
            $"sx-toast--{toast.Appearance.ToString().ToLower()}",
            "sx-safe-surface",
            "sx-safe-surface--all-rounded",
            "sx-safe-surface__content",
            GetSafeSurfaceModeClass(SafeSurfaceMode),
            _closingIds.Contains(toast.Id) ? "sx-is-closing" : null,
            GetAnimationClass(position)
        );
    }

    /// <summary>
    /// Any unlisted value renders as top-right.
    /// </summary>
    private static string ToPositionCss(ToastPosition position) => position switch
    {
        ToastPosition.TopRight => "top-right",
        ToastPosition.TopLeft => "top-left",
        ToastPosition.BottomRight => "bottom-right",
        ToastPosition.BottomLeft => "bottom-left",
        ToastPosition.TopCenter => "top-center",
        ToastPosition.BottomCenter => "bottom-center",
        _ => "top-right"
    };

    private async Task RemoveToast(Guid id)
    {
        // Returns with no effect when the Id is not in the list, for example once the toast has
        // already been removed.
        var toast = _toasts.FirstOrDefault(t => t.Id == id);
        if (toast != null)
        {
            if (_timerCancellations.TryGetValue(id, out var cts))
            {
                cts.Cancel();
                cts.Dispose();
                _timerCancellations.Remove(id);
            }
            // The toast is first rendered with sx-is-closing, then removed 300 ms later so the
            // closing animation can play.
            _closingIds.Add(id);
            _pausedIds.Remove(id);
            await InvokeAsync(StateHasChanged);

            await Task.Delay(300);
            _toasts.Remove(toast);
            _closingIds.Remove(id);

            // Only the concrete SxToastService receives the dismissal notice; other
            // implementations are not told.
            if (ToastService is SxToastService sp)
                sp.NotifyDismissed(id);

            await InvokeAsync(StateHasChanged);
        }
    }

    private string GetIcon(ToastAppearance appearance) => appearance switch
    {
        ToastAppearance.Success => "circle-check",
        ToastAppearance.Warning => "triangle-exclamation",
        ToastAppearance.Error => "circle-xmark",
        _ => "circle-info"
    };

    private static string GetToastRole(ToastAppearance appearance)
    {
        // Errors and warnings use alert/assertive so screen readers interrupt; other appearances
        // use status/polite.
        return appearance is ToastAppearance.Error or ToastAppearance.Warning ? "alert" : "status";
    }

    private static string GetToastAriaLive(ToastAppearance appearance)
    {
        return appearance is ToastAppearance.Error or ToastAppearance.Warning ? "assertive" : "polite";
    }

    public void Dispose()
    {
        ToastService.OnShow -= HandleShow;

        // Cancelling ends any pending countdown loops, so none of them calls RemoveToast after
        // disposal.
        foreach (var cts in _timerCancellations.Values)
        {
            cts.Cancel();
            cts.Dispose();
        }
        _timerCancellations.Clear();
    }
}

using System.Collections.Generic;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Notifications;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Compact notification entry with a panel for the current notification queue.
/// </summary>
public class SxNotificationIndicator : SxComponentBase, IAsyncDisposable
{
    private const string ScopeAttribute = "brinorex-blazor";

    private readonly string _generatedRootId;
    private readonly string _panelId;
    private readonly string _instanceId = Guid.NewGuid().ToString("N");

    private bool _open;
    private bool _wasOpen;
    private bool _dismissRegistered;
    private bool _movedToPortal;
    private bool _scrollWatcherRegistered;
    private bool _isDisposed;
    private bool _positionCalculated;
    private string? _panelStyle;
    private IJSObjectReference? _jsPositionModule;
    private DotNetObjectReference<SxNotificationIndicator>? _objRef;

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;

    [Inject]
    private ISxNavigationService AppNavigation { get; set; } = default!;

    [Inject]
    private IBrinoRexNotificationCenter NotificationCenter { get; set; } = default!;

    /// <summary>
    /// Gets or sets the semantic icon used by the pinned trigger.
    /// </summary>
    [Parameter]
    public string Icon { get; set; } = "bell";

    /// <summary>
    /// Gets or sets the trigger accessibility label.
    /// </summary>
    [Parameter]
    public string AriaLabel { get; set; } = "通知";

    /// <summary>
    /// Gets or sets the panel heading.
    /// </summary>
    [Parameter]
    public string PanelTitle { get; set; } = "通知";

    /// <summary>
    /// Gets or sets the primary navigation action label.
    /// </summary>
    [Parameter]
    public string OpenText { get; set; } = "打开";

    /// <summary>
    /// Gets or sets the per-notification dismissal label.
    /// </summary>
    [Parameter]
    public string DismissText { get; set; } = "关闭通知";

    /// <summary>
    /// Gets or sets the empty-state message.
    /// </summary>
    [Parameter]
    public string EmptyText { get; set; } = "暂无通知";

    /// <summary>
    /// Gets or sets a value indicating whether the trigger stays visible even when there are no active notifications.
    /// </summary>
    [Parameter]
    public bool AlwaysVisible { get; set; }

    /// <summary>
    /// Gets or sets an optional route opened by the trigger for navigation-center mode.
    /// </summary>
    [Parameter]
    public string? NavigateTo { get; set; }

    public SxNotificationIndicator()
    {
        _generatedRootId = $"sx-notification-indicator-{_instanceId}";
        _panelId = $"sx-notification-indicator-panel-{_instanceId}";
    }

    private string RootId => string.IsNullOrWhiteSpace(Id) ? _generatedRootId : Id;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var notifications = NotificationCenter.Current;
        var activeCount = notifications.Count;
        var unreadCount = notifications.Count(notification => !notification.IsRead);

        if (activeCount == 0 && !AlwaysVisible)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", RootId);
        builder.AddAttribute(2, "class", GetRootClass(notifications, unreadCount));
        builder.AddAttribute(3, "style", CombineStyle(Array.Empty<string>()));
        builder.AddAttribute(4, "title", Title);
        builder.AddAttribute(5, "data-notification-count", activeCount);
        builder.AddAttribute(6, "data-unread-count", unreadCount);
        builder.AddEventStopPropagationAttribute(7, "onclick", true);
        builder.AddMultipleAttributes(8, AdditionalAttributes);
        builder.AddAttribute(9, ScopeAttribute);

        builder.OpenComponent<SxButton>(10);
        builder.AddComponentParameter(11, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(12, "Shape", ButtonShape.Circular);
        builder.AddComponentParameter(13, "IconOnly", true);
        builder.AddComponentParameter(14, "IconStart", Icon);
        builder.AddComponentParameter(15, "AriaLabel", BuildTriggerLabel(activeCount, unreadCount));
        builder.AddComponentParameter(16, "Class", "sx-notification-indicator__button");
        builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePanel));
        builder.CloseComponent();

        if (unreadCount > 0)
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "sx-notification-indicator__badge");
            builder.AddAttribute(20, "aria-hidden", "true");
            builder.AddAttribute(21, ScopeAttribute);
            builder.AddContent(22, FormatCount(unreadCount));
            builder.CloseElement();
        }

        if (_open)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "id", _panelId);
            builder.AddAttribute(25, "class", "sx-notification-indicator__panel");
            builder.AddAttribute(26, "style", _panelStyle);
            builder.AddAttribute(27, "role", "region");
            builder.AddAttribute(28, "aria-label", PanelTitle);
            builder.AddAttribute(29, ScopeAttribute);

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "sx-notification-indicator__header");
            builder.AddAttribute(32, ScopeAttribute);
            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "sx-notification-indicator__title");
            builder.AddAttribute(35, ScopeAttribute);
            builder.AddContent(36, PanelTitle);
            builder.CloseElement();
            if (activeCount > 1)
            {
                builder.OpenElement(37, "span");
                builder.AddAttribute(38, "class", "sx-notification-indicator__count");
                builder.AddAttribute(39, ScopeAttribute);
                builder.AddContent(40, activeCount);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "sx-notification-indicator__list");
            builder.AddAttribute(44, ScopeAttribute);

            if (activeCount == 0)
            {
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "sx-notification-indicator__empty-state");
                builder.AddAttribute(47, ScopeAttribute);
                builder.AddContent(48, EmptyText);
                builder.CloseElement();
            }
            else
            {
                foreach (var notification in notifications)
                {
                    BuildNotificationItem(builder, notification);
                }
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void BuildNotificationItem(RenderTreeBuilder builder, BrinoRexNotificationItem notification)
    {
        builder.OpenElement(49, "article");
        builder.AddAttribute(50, "class", GetItemClass(notification));
        builder.AddAttribute(51, "data-notification-id", notification.Id);
        builder.AddAttribute(52, "data-notification-severity", notification.Severity.ToString().ToLowerInvariant());
        builder.AddAttribute(53, ScopeAttribute);

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "sx-notification-indicator__item-icon");
        builder.AddAttribute(56, "aria-hidden", "true");
        builder.AddAttribute(57, ScopeAttribute);
        builder.OpenComponent<SxIcon>(58);
        builder.AddComponentParameter(59, "Name", GetSeverityIcon(notification.Severity));
        builder.AddComponentParameter(60, "ColorKey", SxIconColorKey.From(new object[] { notification.Id, notification.Title, notification.Severity }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "sx-notification-indicator__item-body");
        builder.AddAttribute(64, ScopeAttribute);

        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "sx-notification-indicator__item-header");
        builder.AddAttribute(67, ScopeAttribute);
        builder.OpenElement(68, "span");
        builder.AddAttribute(69, "class", "sx-notification-indicator__item-title");
        builder.AddAttribute(70, ScopeAttribute);
        builder.AddContent(71, notification.Title);
        builder.CloseElement();
        builder.OpenComponent<SxButton>(73);
        builder.AddComponentParameter(74, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(75, "Size", ControlSize.Small);
        builder.AddComponentParameter(76, "Shape", ButtonShape.Circular);
        builder.AddComponentParameter(77, "IconOnly", true);
        builder.AddComponentParameter(78, "IconStart", "xmark");
        builder.AddComponentParameter(79, "Class", "sx-notification-indicator__dismiss");
        builder.AddComponentParameter(80, "AriaLabel", DismissText);
        builder.AddComponentParameter(81, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleDismissAsync(notification.Id)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(83, "p");
        builder.AddAttribute(84, "class", "sx-notification-indicator__message");
        builder.AddAttribute(85, ScopeAttribute);
        builder.AddContent(86, notification.Message);
        builder.CloseElement();

        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "sx-notification-indicator__meta");
        builder.AddAttribute(90, ScopeAttribute);
        builder.AddContent(91, BuildMeta(notification));
        builder.CloseElement();

        if (notification.NavigateTo is not null || notification.Actions.Count > 0)
        {
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "sx-notification-indicator__actions");
            builder.AddAttribute(94, ScopeAttribute);

            if (notification.NavigateTo is not null)
            {
                builder.OpenComponent<SxButton>(95);
                builder.AddComponentParameter(96, "Appearance", ButtonAppearance.Stealth);
                builder.AddComponentParameter(97, "Size", ControlSize.Small);
                builder.AddComponentParameter(98, "IconStart", "arrow-up-right-from-square");
                builder.AddComponentParameter(99, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleOpenNotification(notification)));
                builder.AddComponentParameter(100, "ChildContent", (RenderFragment)(content => content.AddContent(101, OpenText)));
                builder.CloseComponent();
            }

            foreach (var action in notification.Actions)
            {
                builder.OpenComponent<SxButton>(102);
                builder.AddComponentParameter(103, "Appearance", GetActionAppearance(action.Style));
                builder.AddComponentParameter(104, "Size", ControlSize.Small);
                builder.AddComponentParameter(105, "IconStart", action.Icon);
                builder.AddComponentParameter(106, "Class", GetActionClass(action.Style));
                builder.AddComponentParameter(107, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleAction(notification.Id, action.Id)));
                builder.AddComponentParameter(108, "ChildContent", (RenderFragment)(content => content.AddContent(109, action.Label)));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        NotificationCenter.Changed += HandleNotificationChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_isDisposed)
        {
            return;
        }

        if (firstRender)
        {
            _objRef = DotNetObjectReference.Create(this);
            try
            {
                _jsPositionModule = await JSRuntime.InvokeAsync<IJSObjectReference>(
                    "import",
                    BrinoRexJsModulePaths.MenuPositionForHost);
            }
            catch
            {
            }
        }

        if (_open)
        {
            if (!_wasOpen)
            {
                _objRef ??= DotNetObjectReference.Create(this);

                if (!_dismissRegistered && _jsPositionModule is not null)
                {
                    try
                    {
                        await _jsPositionModule.InvokeVoidAsync(
                            "registerPopupDismiss",
                            _panelId,
                            RootId,
                            _objRef,
                            nameof(HandleClickOutside),
                            nameof(HandleEscapeKey),
                            new Dictionary<string, object?>
                            {
                                ["closeOnWindowBlur"] = false
                            });
                        _dismissRegistered = true;
                    }
                    catch
                    {
                    }
                }
            }

            _wasOpen = true;

            if (!_positionCalculated)
            {
                await UpdatePanelPositionAsync();
            }

            return;
        }

        if (_wasOpen)
        {
            await ResetOpenStateAsync();
        }
    }

    private async Task TogglePanel()
    {
        if (!string.IsNullOrWhiteSpace(NavigateTo))
        {
            if (NotificationCenter.ActiveCount > 0)
            {
                NotificationCenter.MarkAllRead();
            }

            await NavigateAsync(NavigateTo);
            return;
        }

        _open = !_open;

        if (_open)
        {
            _panelStyle = "position: fixed; top: 0; left: -9999px; visibility: hidden; opacity: 0; pointer-events: none;";
            _positionCalculated = false;
            NotificationCenter.MarkAllRead();
            return;
        }
    }

    [JSInvokable]
    public async Task HandleClickOutside()
    {
        await ClosePanelAsync();
    }

    [JSInvokable]
    public async Task HandleEscapeKey()
    {
        await ClosePanelAsync();
    }

    [JSInvokable]
    public async Task HandleAnchorOutOfView()
    {
        await ClosePanelAsync();
    }

    private async Task ClosePanelAsync()
    {
        if (!_open && !_wasOpen)
        {
            return;
        }

        _open = false;

        if (_wasOpen)
        {
            await ResetOpenStateAsync();
        }

        await InvokeAsync(StateHasChanged);
    }

    private async Task ResetOpenStateAsync()
    {
        _wasOpen = false;
        _positionCalculated = false;
        _panelStyle = null;

        if (_dismissRegistered && _jsPositionModule is not null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("unregisterPopupDismiss", _panelId);
            }
            catch
            {
            }
            _dismissRegistered = false;
        }

        if (_movedToPortal && _jsPositionModule is not null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("removeFromPortal", _panelId);
            }
            catch
            {
            }
            _movedToPortal = false;
        }

        if (_scrollWatcherRegistered && _jsPositionModule is not null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("unwatchAnchorScroll", _panelId);
            }
            catch
            {
            }
            _scrollWatcherRegistered = false;
        }
    }

    private async Task UpdatePanelPositionAsync()
    {
        if (_jsPositionModule is null)
        {
            _panelStyle = null;
            _positionCalculated = true;
            return;
        }

        try
        {
            if (!_movedToPortal)
            {
                await _jsPositionModule.InvokeVoidAsync(
                    "moveToPortal",
                    _panelId,
                    new Dictionary<string, object?>
                    {
                        ["anchorId"] = RootId
                    });
                _movedToPortal = true;
            }

            _objRef ??= DotNetObjectReference.Create(this);
            var position = await _jsPositionModule.InvokeAsync<PopupPosition>(
                "calculateMenuPosition",
                RootId,
                _panelId,
                new Dictionary<string, object?>
                {
                    ["preferredPlacement"] = "bottom",
                    ["preferredAlignment"] = "end",
                    ["offsetToken"] = "--sx-spacing-xs",
                    ["viewportPaddingToken"] = "--sx-spacing-md",
                    ["dotNetRef"] = _objRef,
                    ["closeMethod"] = nameof(HandleAnchorOutOfView)
                });

            _panelStyle = string.Create(CultureInfo.InvariantCulture, $"top: {position.Top}px; left: {position.Left}px; position: fixed; visibility: visible; opacity: 1; pointer-events: auto;");
            _scrollWatcherRegistered = true;
        }
        catch
        {
            _panelStyle = null;
        }

        _positionCalculated = true;
        await InvokeAsync(StateHasChanged);
    }

    private async Task HandleDismissAsync(Guid notificationId)
    {
        NotificationCenter.Dismiss(notificationId);

        if (NotificationCenter.ActiveCount == 0 && !AlwaysVisible)
        {
            await ClosePanelAsync();
        }
    }

    private async Task HandleOpenNotification(BrinoRexNotificationItem notification)
    {
        NotificationCenter.MarkRead(notification.Id);

        if (!string.IsNullOrWhiteSpace(notification.NavigateTo))
        {
            await NavigateAsync(notification.NavigateTo!);
            _open = false;
        }
    }

    private async Task HandleAction(Guid notificationId, string actionId)
    {
        var result = await NotificationCenter.ExecuteActionAsync(notificationId, actionId);
        if (!string.IsNullOrWhiteSpace(result.NavigateTo))
        {
            await NavigateAsync(result.NavigateTo!);
            _open = false;
        }

        if (NotificationCenter.ActiveCount == 0 && !AlwaysVisible)
        {
            await ClosePanelAsync();
        }
    }

    private void HandleNotificationChanged()
    {
        if (_open && NotificationCenter.ActiveCount == 0 && !AlwaysVisible)
        {
            _ = InvokeAsync(ClosePanelAsync);
            return;
        }

        _ = InvokeAsync(StateHasChanged);
    }

    private Task NavigateAsync(string href)
    {
        return AppNavigation.NavigateToAsync(href, new SxNavigateOptions
        {
            TabKey = href,
            Target = SxNavMenuNavigationTarget.Auto
        });
    }

    public async ValueTask DisposeAsync()
    {
        _isDisposed = true;
        NotificationCenter.Changed -= HandleNotificationChanged;

        if (_dismissRegistered && _jsPositionModule is not null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("unregisterPopupDismiss", _panelId);
            }
            catch
            {
            }
        }

        if (_movedToPortal && _jsPositionModule is not null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("removeFromPortal", _panelId);
            }
            catch
            {
            }
        }

        if (_scrollWatcherRegistered && _jsPositionModule is not null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("unwatchAnchorScroll", _panelId);
            }
            catch
            {
            }
        }

        if (_jsPositionModule is not null)
        {
            try
            {
                await _jsPositionModule.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
        }

        _objRef?.Dispose();
    }

    private string GetRootClass(IReadOnlyList<BrinoRexNotificationItem> notifications, int unreadCount)
    {
        if (notifications.Count == 0)
        {
            return CombineClass(
                "sx-notification-indicator",
                "sx-notification-indicator--empty",
                _open ? "sx-notification-indicator--open" : null);
        }

        var latest = notifications.First();
        return CombineClass(
            "sx-notification-indicator",
            "sx-notification-indicator--active",
            _open ? "sx-notification-indicator--open" : null,
            unreadCount > 0 ? "sx-notification-indicator--unread" : null,
            latest.Attention == BrinoRexNotificationAttention.ActionRequired ? "sx-notification-indicator--prominent" : null,
            $"sx-notification-indicator--{latest.Severity.ToString().ToLowerInvariant()}");
    }

    private string GetItemClass(BrinoRexNotificationItem notification)
    {
        return string.Join(
            " ",
            "sx-notification-indicator__item",
            notification.IsRead ? "sx-notification-indicator__item--read" : "sx-notification-indicator__item--unread",
            $"sx-notification-indicator__item--{notification.Severity.ToString().ToLowerInvariant()}");
    }

    private static string BuildMeta(BrinoRexNotificationItem notification)
    {
        var source = string.IsNullOrWhiteSpace(notification.Source) ? "app" : notification.Source;
        return notification.OccurrenceCount > 1 ? $"{source} x{notification.OccurrenceCount}" : source;
    }

    private string BuildTriggerLabel(int activeCount, int unreadCount)
    {
        if (activeCount == 0)
        {
            return AriaLabel;
        }

        return unreadCount > 0
            ? $"{AriaLabel}: {activeCount}，{unreadCount} 未读"
            : $"{AriaLabel}: {activeCount}";
    }

    private static string FormatCount(int count)
    {
        return count > 99 ? "99+" : count.ToString();
    }

    private static string GetSeverityIcon(BrinoRexNotificationSeverity severity)
    {
        return severity switch
        {
            BrinoRexNotificationSeverity.Success => "circle-check",
            BrinoRexNotificationSeverity.Warning => "triangle-exclamation",
            BrinoRexNotificationSeverity.Error => "circle-exclamation",
            _ => "circle-info"
        };
    }

    private static ButtonAppearance GetActionAppearance(BrinoRexNotificationActionStyle style)
    {
        return style == BrinoRexNotificationActionStyle.Primary
            ? ButtonAppearance.Accent
            : ButtonAppearance.Stealth;
    }

    private static string GetActionClass(BrinoRexNotificationActionStyle style)
    {
        return style == BrinoRexNotificationActionStyle.Danger
            ? "sx-notification-indicator__action sx-notification-indicator__action--danger"
            : "sx-notification-indicator__action";
    }

    private sealed class PopupPosition
    {
        public double Top { get; set; }
        public double Left { get; set; }
    }
}

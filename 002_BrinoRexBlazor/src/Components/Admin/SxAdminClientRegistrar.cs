/*
 * Renders a toolbar, shown only when the current admin server is Keycloak, that repairs native
 * client redirects and opens a dialog for registering a BrinoRex client. Dialog fields are kept in
 * private state and written back through ValueChanged callbacks, and RegisterAsync passes them to
 * the provisioner. The _submitting and _repairing flags drive the busy labels and disable buttons,
 * so a repair and a registration never run from this component at the same time. Because every
 * handler is bound with EventCallback.Factory.Create(this, ...), Blazor re-renders this component
 * after each handler, and at its first await, which is how the flag changes reach the UI.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Services;
using BrinoRex.Identity.Admin.Services;

namespace BrinoRex.Blazor.Components.Admin;

/// <summary>
/// 面向当前 Keycloak 服务的 BrinoRex client 注册入口。
/// </summary>
public class SxAdminClientRegistrar : ComponentBase
{
    /// <summary>
    /// The dialog exists in the render tree only while this is true; closing it removes the
    /// SxDialog entirely.
    /// </summary>
    private bool _dialogOpen;
    private bool _submitting;
    /// <summary>
    /// Set for the duration of RepairNativeRedirectsAsync; it disables both toolbar buttons and
    /// swaps the repair button to a busy label.
    /// </summary>
    private bool _repairing;
    private string? _error;
    private string _appKey = "";
    private string _displayName = "";
    private string _description = "";
    /// <summary>
    /// Native is the default here and is restored by OpenDialog, so each new dialog starts on
    /// Native.
    /// </summary>
    private BrinoRexClientAppType _appType = BrinoRexClientAppType.Native;

    [Parameter] public string? Class { get; set; }
    [Parameter] public string? Style { get; set; }
    /// <summary>
    /// Raised only after a successful registration, with the provisioner's result, after the dialog
    /// has been closed and the toast shown.
    /// </summary>
    [Parameter] public EventCallback<BrinoRexClientProvisioningResult> OnClientRegistered { get; set; }

    [Inject] private ISxToastService ToastService { get; set; } = null!;
    [Inject] private IBrinoRexNativeClientRedirectRepairService ClientRedirectRepairService { get; set; } = null!;
    [Inject] private IBrinoRexClientProvisioner ClientProvisioner { get; set; } = null!;
    [Inject] private AdminContextService ContextService { get; set; } = null!;

    /// <summary>
    /// A null CurrentServer compares unequal to Keycloak, so the component renders nothing until
    /// the context has a Keycloak server.
    /// </summary>
    private bool IsKeycloakServer =>
        ContextService.CurrentServer?.Type == BrinoRex.Identity.Admin.Models.ServerType.Keycloak;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returning before OpenElement leaves an empty fragment, so Class and Style have no effect
        // on non-Keycloak servers.
        if (!IsKeycloakServer) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", Class);
        builder.AddAttribute(2, "style", Style);

        builder.OpenComponent<SxStack>(3);
        builder.AddComponentParameter(4, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(5, "Gap", ControlSize.Small);
        builder.AddComponentParameter(6, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)RenderToolbar);
        builder.CloseComponent();

        // Visible is always true when passed, since the dialog is only built while open;
        // VisibleChanged writing false is what hides it.
        if (_dialogOpen)
        {
            builder.OpenComponent<SxDialog>(8);
            builder.AddComponentParameter(9, "Title", "注册 BrinoRex 应用");
            builder.AddComponentParameter(10, "Width", "640px");
            builder.AddComponentParameter(11, "Visible", _dialogOpen);
            builder.AddComponentParameter(12, "VisibleChanged",
                EventCallback.Factory.Create<bool>(this, (bool value) => _dialogOpen = value));
            builder.AddComponentParameter(13, "ChildContent", (RenderFragment)RenderDialogBody);
            builder.AddComponentParameter(14, "Footer", (RenderFragment)RenderDialogFooter);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The repair button is disabled during either operation, but the register button only during a
    /// repair, so the dialog cannot be opened mid-repair.
    /// </summary>
    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxButton>(0);
        builder.AddComponentParameter(1, "Appearance", ButtonAppearance.Outline);
        builder.AddComponentParameter(2, "Size", ControlSize.Small);
        builder.AddComponentParameter(3, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, RepairNativeRedirectsAsync));
        builder.AddComponentParameter(4, "Disabled", _repairing || _submitting);
        // The busy and idle labels use separate sequence ranges (0–4 and 10–14), so the diff
        // treats a switch between them as new content rather than patching frames in place.
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content =>
        {
            if (_repairing) RenderBusyLabel(content, "修复中...");
            else RenderIconLabel(content, "wrench", "修复 Native 回调");
        }));
        builder.CloseComponent();

        builder.OpenComponent<SxButton>(6);
        builder.AddComponentParameter(7, "Appearance", ButtonAppearance.Accent);
        builder.AddComponentParameter(8, "Size", ControlSize.Small);
        builder.AddComponentParameter(9, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, OpenDialog));
        builder.AddComponentParameter(10, "Disabled", _repairing);
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<SxIcon>(0);
            content.AddComponentParameter(1, "Name", "plus");
            content.CloseComponent();
            content.AddContent(2, " 注册 BrinoRex 应用 ");
        }));
        builder.CloseComponent();
    }

    private void RenderDialogBody(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(2, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)RenderFormFields);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each input writes straight into its field, and the next render reads that field back, so the
    /// footer's Disabled check sees the latest App Key.
    /// </summary>
    private void RenderFormFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxTypography>(0);
        builder.AddComponentParameter(1, "Variant", TypographyVariant.Body);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
            content.AddContent(0, "按 BrinoRex 约定快速生成 Keycloak client，适合原生 MAUI 和本地开发用 web 应用。")));
        builder.CloseComponent();

        builder.OpenComponent<SxInput>(3);
        builder.AddComponentParameter(4, "Label", "App Key");
        builder.AddComponentParameter(5, "Placeholder", "例如 demo-app");
        builder.AddComponentParameter(6, "Required", true);
        builder.AddComponentParameter(7, "Immediate", true);
        builder.AddComponentParameter(8, "Value", _appKey);
        builder.AddComponentParameter(9, "ValueChanged",
            EventCallback.Factory.Create<string>(this, (string value) => _appKey = value));
        builder.CloseComponent();

        builder.OpenComponent<SxInput>(10);
        builder.AddComponentParameter(11, "Label", "显示名称");
        builder.AddComponentParameter(12, "Placeholder", "例如 Demo App");
        builder.AddComponentParameter(13, "Immediate", true);
        builder.AddComponentParameter(14, "Value", _displayName);
        builder.AddComponentParameter(15, "ValueChanged",
            EventCallback.Factory.Create<string>(this, (string value) => _displayName = value));
        builder.CloseComponent();

        builder.OpenComponent<SxTextArea>(16);
        builder.AddComponentParameter(17, "Label", "描述");
        builder.AddComponentParameter(18, "Placeholder", "可选。留空将使用默认描述。");
        builder.AddComponentParameter(19, "Rows", (int?)3);
        builder.AddComponentParameter(20, "Value", _description);
        builder.AddComponentParameter(21, "ValueChanged",
            EventCallback.Factory.Create<string>(this, (string value) => _description = value));
        builder.CloseComponent();

        builder.OpenComponent<SxStack>(22);
        builder.AddComponentParameter(23, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(24, "Gap", ControlSize.XSmall);
        builder.AddComponentParameter(25, "ChildContent", (RenderFragment)RenderAppTypeChoice);
        builder.CloseComponent();

        // _error is set only by a failed RegisterAsync and cleared on open, close and each new
        // attempt, so the bar shows the latest failure only.
        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenComponent<SxMessageBar>(26);
            builder.AddComponentParameter(27, "Intent", MessageIntent.Error);
            builder.AddComponentParameter(28, "ChildContent", (RenderFragment)(content => content.AddContent(0, _error)));
            builder.CloseComponent();
        }
    }

    private void RenderAppTypeChoice(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxTypography>(0);
        builder.AddComponentParameter(1, "Variant", TypographyVariant.Caption);
        builder.AddComponentParameter(2, "Style", "font-weight: var(--sx-font-weight-semibold);");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, "应用类型")));
        builder.CloseComponent();

        // The radio group is generic over BrinoRexClientAppType, so the selected value arrives
        // typed and is stored in _appType without conversion.
        builder.OpenComponent<SxRadioGroup<BrinoRexClientAppType>>(4);
        builder.AddComponentParameter(5, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(6, "Value", _appType);
        builder.AddComponentParameter(7, "ValueChanged",
            EventCallback.Factory.Create<BrinoRexClientAppType>(this, (BrinoRexClientAppType value) => _appType = value));
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(options =>
        {
            options.OpenComponent<SxRadio<BrinoRexClientAppType>>(0);
            options.AddComponentParameter(1, "Value", BrinoRexClientAppType.Native);
            options.AddComponentParameter(2, "Label", "Native：生成 {appkey}.nativeclients，并带上 PKCE 与 loopback redirect。");
            options.CloseComponent();

            options.OpenComponent<SxRadio<BrinoRexClientAppType>>(3);
            options.AddComponentParameter(4, "Value", BrinoRexClientAppType.Web);
            options.AddComponentParameter(5, "Label", "Web：生成 brinorex-{appkey}，用于本地 web 应用调试。");
            options.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Cancel is disabled while submitting, so the dialog cannot be dismissed through this button
    /// with a registration in flight.
    /// </summary>
    private void RenderDialogFooter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxButton>(0);
        builder.AddComponentParameter(1, "Appearance", ButtonAppearance.Outline);
        builder.AddComponentParameter(2, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
        builder.AddComponentParameter(3, "Disabled", _submitting);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, "取消")));
        builder.CloseComponent();

        builder.OpenComponent<SxButton>(5);
        builder.AddComponentParameter(6, "Appearance", ButtonAppearance.Accent);
        builder.AddComponentParameter(7, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, RegisterAsync));
        // A blank or whitespace-only App Key keeps Register disabled, matching the guard at the
        // start of RegisterAsync.
        builder.AddComponentParameter(8, "Disabled", _submitting || string.IsNullOrWhiteSpace(_appKey));
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(content =>
        {
            if (_submitting) RenderBusyLabel(content, "注册中...");
            else RenderIconLabel(content, "plus", "注册");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows a small progress ring followed by the text, used for both the repair and register
    /// buttons while their operation runs.
    /// </summary>
    private static void RenderBusyLabel(RenderTreeBuilder builder, string text)
    {
        builder.OpenComponent<SxProgressRing>(0);
        // The size is passed as the ControlSize enum value, as the other components receive.
        builder.AddComponentParameter(1, "Size", ControlSize.Small);
        builder.CloseComponent();
        builder.AddContent(2, " ");
        builder.OpenElement(3, "span");
        builder.AddContent(4, text);
        builder.CloseElement();
    }

    private static void RenderIconLabel(RenderTreeBuilder builder, string icon, string text)
    {
        builder.OpenComponent<SxIcon>(10);
        builder.AddComponentParameter(11, "Name", icon);
        builder.CloseComponent();
        builder.AddContent(12, " ");
        builder.OpenElement(13, "span");
        builder.AddContent(14, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Initializes the shared admin context once; until it completes, IsKeycloakServer reads
    /// whatever server state the context already holds, and Blazor renders again when this task
    /// finishes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!ContextService.IsInitialized) await ContextService.InitializeAsync();
    }

    /// <summary>
    /// Clears all form state, including any earlier error and submit flag, so reopening after a
    /// failure or cancel starts from a blank form.
    /// </summary>
    private void OpenDialog()
    {
        _appKey = "";
        _displayName = "";
        _description = "";
        _appType = BrinoRexClientAppType.Native;
        _error = null;
        _submitting = false;
        _dialogOpen = true;
    }

    private async Task RegisterAsync()
    {
        // Repeats the button's disabled rule in case the handler is reached with an empty key.
        if (string.IsNullOrWhiteSpace(_appKey)) return;
        _submitting = true;
        _error = null;

        try
        {
            // The display name and description are passed as entered, possibly empty; the
            // description placeholder says the default is applied when it is blank.
            var result = await ClientProvisioner.RegisterAsync(_appKey, _displayName, _description, _appType);
            _dialogOpen = false;
            ToastService.Success($"已注册 {result.DisplayName}", result.ClientId);
            await OnClientRegistered.InvokeAsync(result);
        }
        catch (Exception ex)
        {
            // On failure the dialog stays open with the inputs intact, and the exception message
            // appears in the error bar, so the user can correct and retry.
            _error = ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, re-enabling the footer and toolbar buttons.
            _submitting = false;
        }
    }

    /// <summary>
    /// Not tied to the dialog; it runs the repair service and reports the outcome only through
    /// toasts.
    /// </summary>
    private async Task RepairNativeRedirectsAsync()
    {
        _repairing = true;
        try
        {
            var result = await ClientRedirectRepairService.RepairAsync();
            // Chooses the wording by UpdatedCount: 0 reports that nothing needed updating,
            // otherwise it reports how many were fixed; both include CheckedCount.
            var message = result.UpdatedCount == 0
                ? $"没有需要更新的 client（检查 {result.CheckedCount} 个）"
                : $"已修复 {result.UpdatedCount} 个 client（检查 {result.CheckedCount} 个）";
            // At most five client ids are listed. For example, with seven updated ids the detail
            // is the first five joined by ", " and then "，另 2 个"; with none it is an empty string.
            var detail = string.Join(", ", result.UpdatedClientIds.Take(5));
            if (result.UpdatedClientIds.Count > 5) detail += $"，另 {result.UpdatedClientIds.Count - 5} 个";
            ToastService.Success(message, detail);
        }
        catch (Exception ex)
        {
            // A failed repair is reported as an error toast only; no component state other than
            // _repairing changes.
            ToastService.Error("修复 native 回调失败", ex.Message);
        }
        finally
        {
            _repairing = false;
        }
    }

    /// <summary>
    /// Clearing _error here means a later OpenDialog or retry will not show a stale message.
    /// </summary>
    private void CloseDialog()
    {
        _dialogOpen = false;
        _error = null;
    }
}

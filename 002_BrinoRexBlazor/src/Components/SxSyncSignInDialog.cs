/*
 * A Blazor dialog that shows an optional error bar, help text, and Cancel and Submit buttons, and
 * links the current profile through an optionally registered IRemoteIdentityBindingService.
 * Visibility is two-way bound: the parent sets Visible, and every close path goes through
 * SetVisibleAsync, which raises VisibleChanged. OnParametersSet compares Visible with _wasVisible
 * so that the busy flag and error text are cleared only when the dialog goes from hidden to shown.
 * SubmitAsync drives _busy and _message, which the render tree reads on the next render.
 */
using BrinoRex.Identity;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Dialog that binds the current profile to an existing remote identity.
/// </summary>
public class SxSyncSignInDialog : ComponentBase
{
    /// <summary>
    /// Null when no binding service is registered. In that case SubmitAsync shows the unavailable
    /// message instead of calling it.
    /// </summary>
    private IRemoteIdentityBindingService? _remoteBindingService;
    private bool _busy;
    private string? _message;
    /// <summary>
    /// The last visibility this component saw, from the parent or from its own SetVisibleAsync. It
    /// is used to detect reopening rather than re-rendering.
    /// </summary>
    private bool _wasVisible;

    /// <summary>
    /// The provider is injected instead of the service itself because a missing registration would
    /// make [Inject] throw. GetService in OnInitialized returns null instead.
    /// </summary>
    [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;
    [Inject] private BrinoRex.Core.IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>
    /// Dialog width. Defaults to the theme's CSS variable; consumers can override it with their own px/rem/% values.
    /// </summary>
    [Parameter] public string Width { get; set; } = "var(--sx-sync-signin-dialog-width)";
    /// <summary>Gets or sets whether the dialog is Visible.</summary>
    [Parameter] public bool Visible { get; set; }
    /// <summary>Gets or sets the callback that fires when Visible changes.</summary>
    [Parameter] public EventCallback<bool> VisibleChanged { get; set; }
    /// <summary>Gets or sets the callback that fires when Success.</summary>
    [Parameter] public EventCallback<RemoteIdentityBindingResult> OnSuccess { get; set; }
    /// <summary>Gets or sets the Dialog aria label.</summary>
    [Parameter] public string? DialogAriaLabel { get; set; }
    /// <summary>Gets or sets the Submit aria label.</summary>
    [Parameter] public string? SubmitAriaLabel { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxDialog>(0);
        builder.AddComponentParameter(1, "Title", L["Profile.BindDialogTitle"]);
        builder.AddComponentParameter(2, "Width", Width);
        builder.AddComponentParameter(3, "aria-label", DialogAriaLabel);
        builder.AddComponentParameter(4, "Visible", Visible);
        // A close request from the inner dialog updates the local Visible flag and raises VisibleChanged.
        builder.AddComponentParameter(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, SetVisibleAsync));
        // The content is nested as dialog, then vertical stack, then message bar, help text and
        // right-aligned button row. Sequence numbers are constants so the diff stays stable
        // between renders.
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(dialogContent =>
        {
            dialogContent.OpenComponent<SxStack>(7);
            dialogContent.AddComponentParameter(8, "Orientation", StackOrientation.Vertical);
            dialogContent.AddComponentParameter(9, "Gap", ControlSize.Medium);
            dialogContent.AddAttribute(10, "ChildContent", (RenderFragment)(stackContent =>
            {
                // Whitespace-only text counts as no message, so the error bar is left out.
                if (!string.IsNullOrWhiteSpace(_message))
                {
                    stackContent.OpenComponent<SxMessageBar>(11);
                    stackContent.AddComponentParameter(12, "Intent", MessageIntent.Error);
                    stackContent.AddComponentParameter(13, "IsDismissable", false);
                    stackContent.AddAttribute(14, "ChildContent", (RenderFragment)(messageContent => messageContent.AddContent(15, _message)));
                    stackContent.CloseComponent();
                }

                stackContent.OpenComponent<SxTypography>(16);
                stackContent.AddComponentParameter(17, "Variant", TypographyVariant.Body);
                stackContent.AddAttribute(18, "ChildContent", (RenderFragment)(helpContent => helpContent.AddContent(19, L["Profile.BindExistingHelp"])));
                stackContent.CloseComponent();

                stackContent.OpenComponent<SxStack>(21);
                stackContent.AddComponentParameter(22, "Orientation", StackOrientation.Horizontal);
                stackContent.AddComponentParameter(23, "Gap", ControlSize.Small);
                stackContent.AddComponentParameter(24, "HorizontalAlignment", HorizontalAlignment.End);
                stackContent.AddAttribute(25, "ChildContent", (RenderFragment)(buttons =>
                {
                    buttons.OpenComponent<SxButton>(26);
                    buttons.AddComponentParameter(27, "Appearance", ButtonAppearance.Outline);
                    buttons.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
                    buttons.AddAttribute(29, "ChildContent", (RenderFragment)(cancelContent => cancelContent.AddContent(30, L["Profile.Cancel"])));
                    buttons.CloseComponent();

                    buttons.OpenComponent<SxButton>(32);
                    buttons.AddComponentParameter(33, "Appearance", ButtonAppearance.Accent);
                    // Shows a loading state while SubmitAsync awaits the binding service. The
                    // finally block in SubmitAsync clears it.
                    buttons.AddComponentParameter(34, "Loading", _busy);
                    buttons.AddComponentParameter(35, "AriaLabel", SubmitAriaLabel);
                    buttons.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
                    buttons.AddAttribute(37, "ChildContent", (RenderFragment)(submitContent => submitContent.AddContent(38, L["Profile.BindSubmit"])));
                    buttons.CloseComponent();
                }));
                stackContent.CloseComponent();
            }));
            dialogContent.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        _remoteBindingService = ServiceProvider.GetService<IRemoteIdentityBindingService>();
    }

    protected override void OnParametersSet()
    {
        // Example: the parent changes Visible from false to true, so a previous error and busy
        // flag are cleared. Re-renders that keep Visible true leave the current message in place.
        if (Visible && !_wasVisible)
        {
            _busy = false;
            _message = null;
        }

        _wasVisible = Visible;
    }

    private async Task CloseAsync()
    {
        // Clearing here means a later reopen by any route starts without the old error.
        _message = null;
        await SetVisibleAsync(false);
    }

    private async Task SubmitAsync()
    {
        try
        {
            if (_remoteBindingService is null)
            {
                _message = L["Profile.SyncIdUnavailable"];
                return;
            }

            _busy = true;
            _message = null;

            // A null result is replaced by a failure carrying the unavailable message, so the
            // checks below always have an object to inspect.
            var result = await _remoteBindingService.BeginInteractiveBindingAsync() ?? new RemoteIdentityBindingResult { Success = false, ErrorMessage = L["Profile.SyncIdUnavailable"] };
            // A redirect result closes the dialog without raising OnSuccess or setting an error.
            if (result.RequiresRedirect)
            {
                await SetVisibleAsync(false);
                return;
            }

            if (!result.Success)
            {
                // Falls back to the localized unavailable text when the service gives no error
                // message.
                _message = result.ErrorMessage ?? L["Profile.SyncIdUnavailable"];
                return;
            }

            // OnSuccess runs before the dialog closes. If it throws, the dialog stays open, and
            // the finally block still clears the busy flag.
            await OnSuccess.InvokeAsync(result);
            await SetVisibleAsync(false);
        }
        finally
        {
            // Runs on every exit, including the early return when no service is registered and any
            // exception.
            _busy = false;
        }
    }

    private async Task SetVisibleAsync(bool visible)
    {
        Visible = visible;
        // Setting this alongside Visible means that when the parent echoes the same value back,
        // OnParametersSet sees no transition and does not reset state.
        _wasVisible = visible;
        await VisibleChanged.InvokeAsync(visible);
    }
}

/*
 * Shows a full-screen error dialog whenever an error is reported by either injected error service
 * or caught by Blazor's built-in ErrorBoundary, which wraps the child content. OnInitialized
 * subscribes to both services' OnError events and to navigation changes, and shows any error
 * already recorded, preferring the host service's. ApplyErrorState is where the dialog fields are
 * set. ClearErrorState resets them and both services. Recovery either clears at once or first
 * navigates to the safe route and finishes in HandleLocationChanged, then calls Recover on the
 * captured ErrorBoundary. Dispose removes all three subscriptions.
 */
#nullable enable
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Components;

public class SxErrorBoundary : ComponentBase, IDisposable
{
    /// <summary>
    /// Added as a value-less attribute to every element this component builds, so CSS rules keyed
    /// on this attribute name match them.
    /// </summary>
    private const string CssScope = "brinorex-blazor";

    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Inject] private BrinoRex.Blazor.Services.SxErrorService ErrorService { get; set; } = null!;
    [Inject] private BrinoRex.Blazor.Services.SxHostErrorService HostErrorService { get; set; } = null!;
    [Inject] private BrinoRex.Blazor.Services.SxBrowserHostErrorBridge BrowserHostErrorBridge { get; set; } = null!;
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Used only to look up the optional log collector at the moment a render error is captured.
    /// </summary>
    [Inject] private System.IServiceProvider Services { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The host div is always rendered and is empty unless an error is active.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", "sx-error-host");
        builder.AddAttribute(2, CssScope);

        // The whole dialog subtree exists only while _isError is true, so clearing that flag and
        // re-rendering removes it.
        if (_isError)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "sx-error-mask-blur");
            builder.AddAttribute(5, CssScope);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "sx-error-dialog");
            builder.AddAttribute(8, CssScope);

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "sx-error-header");
            builder.AddAttribute(11, CssScope);
            // Raw markup cannot receive attributes through the builder, so the scope attribute is
            // written into the HTML literal itself.
            builder.AddMarkupContent(12, "<div class=\"sx-error-visual-wrapper\" brinorex-blazor><i class=\"fa-solid fa-triangle-exclamation sx-error-top-icon\" brinorex-blazor></i></div>\n");
            builder.OpenElement(13, "h3");
            builder.AddAttribute(14, "class", "sx-error-title");
            builder.AddAttribute(15, CssScope);
            builder.AddContent(16, L["Error.Title"]);
            builder.CloseElement();
            builder.AddMarkupContent(17, "\n");
            builder.OpenElement(18, "p");
            builder.AddAttribute(19, "class", "sx-error-intro");
            builder.AddAttribute(20, CssScope);
            builder.AddContent(21, L["Error.Intro"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(22, "\n");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "sx-error-body");
            builder.AddAttribute(25, CssScope);
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "sx-error-message-container");
            builder.AddAttribute(28, CssScope);
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "sx-error-message-box");
            builder.AddAttribute(31, CssScope);
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "sx-error-tag");
            builder.AddAttribute(34, CssScope);
            // The tag label depends on _isJsError, which ApplyErrorState sets from the message
            // prefix.
            builder.AddContent(35, _isJsError ? L["Error.JavaScript"] : L["Error.CSharp"]);
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n");
            builder.AddContent(37, _errorMessage);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(38, "\n");
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "sx-error-footer");
            builder.AddAttribute(41, CssScope);
            builder.AddMarkupContent(42, "<div class=\"sx-error-footer-left-spacer\" brinorex-blazor></div>\n");

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "sx-error-main-actions");
            builder.AddAttribute(45, CssScope);
            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "class", "sx-error-btn sx-btn-primary");
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TryRecoverAsync));
            builder.AddAttribute(49, CssScope);
            builder.AddContent(50, L["Error.TryRecover"]);
            builder.CloseElement();
            builder.AddMarkupContent(51, "\n");
            builder.OpenElement(52, "button");
            builder.AddAttribute(53, "class", "sx-error-btn sx-btn-secondary");
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadToSafeRoute));
            builder.AddAttribute(55, CssScope);
            builder.AddContent(56, L["Error.Reload"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(57, "\n");
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "sx-error-footer-right");
            builder.AddAttribute(60, CssScope);
            builder.OpenElement(61, "button");
            // _copied swaps the class, the icon and the title for about two seconds after a copy,
            // as CopyErrorToClipboard sets and resets it.
            builder.AddAttribute(62, "class", "sx-error-icon-btn " + (_copied ? "is-copied" : ""));
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyErrorToClipboard));
            builder.AddAttribute(64, "type", "button");
            builder.AddAttribute(65, "title", _copied ? L["Common.Copied"] : L["Error.CopyError"]);
            builder.AddAttribute(66, CssScope);
            builder.OpenElement(67, "i");
            builder.AddAttribute(68, "class", "fa-regular " + (_copied ? "fa-circle-check" : "fa-copy"));
            builder.AddAttribute(69, CssScope);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The ErrorBoundary is rendered as a sibling after the host div, so the child content
        // stays outside the dialog markup.
        builder.CloseElement();
        builder.AddMarkupContent(70, "\n\n");

        builder.OpenComponent<ErrorBoundary>(71);
        builder.AddComponentParameter(72, "ChildContent", (RenderFragment)(content => content.AddContent(73, ChildContent)));
        // When the boundary has caught an exception, it renders this fragment instead of the
        // children; CaptureBlazorError outputs nothing but raises the dialog.
        builder.AddComponentParameter(74, "ErrorContent", (RenderFragment<Exception>)(error => content => content.AddContent(75, CaptureBlazorError(error))));
        // The reference is kept so that both recovery paths can call Recover and make the boundary
        // render its children again.
        builder.AddComponentReferenceCapture(76, boundary => _blazorBoundary = (ErrorBoundary)boundary);
        builder.CloseComponent();
    }

    /// <summary>
    /// Handlers are attached before the stored errors are read, so an error reported after this
    /// point still reaches HandleError.
    /// </summary>
    protected override void OnInitialized()
    {
        ErrorService.OnError += HandleError;
        HostErrorService.OnError += HandleError;
        NavigationManager.LocationChanged += HandleLocationChanged;

        // Shows an error that was recorded before this component was created; when both services
        // hold one, the host service's error wins.
        if (HostErrorService.LastError is { } hostEx)
        {
            ApplyErrorState(hostEx);
        }
        else if (ErrorService.LastError is { } ex)
        {
            ApplyErrorState(ex);
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs on the first render only, so the bridge is started once for each instance of this
        // component.
        if (firstRender)
        {
            await BrowserHostErrorBridge.EnsureInitializedAsync();
        }
    }
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private BrinoRex.Core.IBrinoRexLocalizer L { get; set; } = null!;

    /// <summary>
    /// GetSafeRoute normalises this value before it is used for navigation or comparison.
    /// </summary>
    [Parameter] public string SafeRoute { get; set; } = "/";
    
    private bool _isError;
    private bool _isJsError;
    private string _errorMessage = "";
    private string _stackTrace = "";
    private bool _copied;
    private ErrorBoundary? _blazorBoundary;
    /// <summary>
    /// The exception last handled by CaptureBlazorError, compared by reference so that each
    /// exception is handled once.
    /// </summary>
    private Exception? _lastCapturedBlazorError;
    /// <summary>
    /// Set by TryRecoverAsync when it has to navigate away first; HandleLocationChanged reads it to
    /// finish the recovery.
    /// </summary>
    private bool _pendingSafeRouteRecovery;

    /// <summary>
    /// Events may fire outside the renderer's context, so the re-render is queued through
    /// InvokeAsync rather than called directly.
    /// </summary>
    private void HandleError(Exception ex)
    {
        ApplyErrorState(ex);
        InvokeAsync(StateHasChanged);
    }

    private void ApplyErrorState(Exception ex)
    {
        _isError = true;
        // The message prefix decides the tag: "JS Error: x is undefined" gives true, while "Object
        // reference not set to an instance of an object." gives false.
        _isJsError = ex.Message.StartsWith("JS Error:") || ex.Message.StartsWith("Unhandled promise rejection:") || ex.Message.StartsWith("Blazor host error:");
        _errorMessage = ex.Message;
        _stackTrace = ex.StackTrace ?? "";
    }

    /// <summary>
    /// The ErrorBoundary renders ErrorContent on each of its renders, so the reference check makes
    /// logging and state changes happen once per exception instance. StateHasChanged is queued with
    /// InvokeAsync because this code runs during a render.
    /// </summary>
    private RenderFragment CaptureBlazorError(Exception error) => __builder =>
    {
        if (!ReferenceEquals(_lastCapturedBlazorError, error))
        {
            _lastCapturedBlazorError = error;
            // When no collector is registered, LogCollector is null and logging is skipped.
            LogCollector?.Log(BrinoRex.Core.Services.Diagnostics.LogSeverity.Error, error.Message, "Blazor render boundary", error.ToString());
            ApplyErrorState(error);
            InvokeAsync(StateHasChanged);
        }
    };

    /// <summary>
    /// Resolved through GetService on each access, which yields null rather than throwing when the
    /// service is not registered.
    /// </summary>
    private BrinoRex.Core.Services.Diagnostics.ILogCollectorService? LogCollector =>
        Services.GetService(typeof(BrinoRex.Core.Services.Diagnostics.ILogCollectorService))
        as BrinoRex.Core.Services.Diagnostics.ILogCollectorService;

    /// <summary>
    /// Acts only on the navigation that TryRecoverAsync started, and only once it reaches the safe
    /// route; any other location change leaves the dialog as it is.
    /// </summary>
    private void HandleLocationChanged(object? sender, LocationChangedEventArgs args)
    {
        if (!_pendingSafeRouteRecovery || !IsAtSafeRoute(args.Location))
        {
            return;
        }

        _pendingSafeRouteRecovery = false;
        ClearErrorState();
        _blazorBoundary?.Recover();
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Examples: null, empty or whitespace gives "/"; "home" gives "/home"; "/home" is returned
    /// unchanged.
    /// </summary>
    private string GetSafeRoute()
    {
        if (string.IsNullOrWhiteSpace(SafeRoute))
        {
            return "/";
        }

        return SafeRoute.StartsWith('/') ? SafeRoute : "/" + SafeRoute;
    }

    private bool IsAtSafeRoute(string location)
    {
        var safeUri = NavigationManager.ToAbsoluteUri(GetSafeRoute());
        var currentUri = new Uri(location);
        return string.Equals(currentUri.AbsolutePath, safeUri.AbsolutePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Clearing the services' stored errors as well keeps a later OnInitialized from showing the
    /// same error again.
    /// </summary>
    private void ClearErrorState()
    {
        _isError = false;
        _isJsError = false;
        _errorMessage = "";
        _stackTrace = "";
        _copied = false;
        _lastCapturedBlazorError = null;
        ErrorService.ClearError();
        HostErrorService.ClearError();
    }

    /// <summary>
    /// Builds a plain-text report and embeds it in a script. In a secure context the script uses
    /// the async clipboard API; otherwise it copies through a hidden textarea and execCommand.
    /// </summary>
    private async Task CopyErrorToClipboard()
    {
        string errText = $"[BrinoRex Error Report]\nType: {(_isJsError ? "JS" : "C#")}\nMessage: {_errorMessage}\n\nStack Trace:\n{_stackTrace}";
        
        // Safe fallback copying mechanism for non-secure contexts (http://) 
        string fallbackScript = @"
                (function(text) {
                    if (navigator.clipboard && window.isSecureContext) {
                        navigator.clipboard.writeText(text);
                    } else {
                        var textArea = document.createElement('textarea');
                        textArea.value = text;
                        textArea.style.position = 'fixed';
                        textArea.style.left = '-9999px';
                        textArea.style.top = '0';
                        document.body.appendChild(textArea);
                        textArea.focus();
                        textArea.select();
                        try { document.execCommand('copy'); } catch (err) { }
                        document.body.removeChild(textArea);
                    }
                })(" + System.Text.Json.JsonSerializer.Serialize(errText) + @")
            ";
        
        try
        {
            // The text is inserted into the script as a JSON string literal, so quotes or newlines
            // in the message do not change the code that runs.
            await JS.InvokeVoidAsync("eval", fallbackScript);

            // The flag is set once the script call returns, shown for 2000 ms, then cleared with a
            // second render.
            _copied = true;
            StateHasChanged();
            await Task.Delay(2000);
            _copied = false;
            StateHasChanged();
        }
        catch { /* Clipboard access might fail in some environments */ }
    }

    /// <summary>
    /// Example: at "/orders/5" with SafeRoute "/", this only sets the pending flag and navigates,
    /// and HandleLocationChanged finishes the job; already at "/", it clears the state and recovers
    /// immediately.
    /// </summary>
    private Task TryRecoverAsync()
    {
        if (!IsAtSafeRoute(NavigationManager.Uri))
        {
            _pendingSafeRouteRecovery = true;
            // With forceLoad false the app stays loaded, so this instance and its boundary
            // reference survive to handle the LocationChanged event; replace keeps the failed page
            // out of history.
            NavigationManager.NavigateTo(GetSafeRoute(), forceLoad: false, replace: true);
            return Task.CompletedTask;
        }

        ClearErrorState();
        _blazorBoundary?.Recover();
        StateHasChanged();
        return Task.CompletedTask;
    }

    private void ReloadToSafeRoute()
    {
        // A forced load restarts the app at the safe route and drops all in-memory state,
        // including the stored errors.
        NavigationManager.NavigateTo(GetSafeRoute(), forceLoad: true, replace: true);
    }

    public void Dispose()
    {
        // The services' events hold references to these handlers until they are removed here.
        ErrorService.OnError -= HandleError;
        HostErrorService.OnError -= HandleError;
        NavigationManager.LocationChanged -= HandleLocationChanged;
    }
}

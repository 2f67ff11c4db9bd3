/*
 * Shows BrinoRex notifications in the browser through a JavaScript module that is imported lazily.
 * The first presenter call imports the module and registers this object as the JS click handler,
 * and later calls reuse the cached module. The permission methods turn the module's string answer
 * into a permission state. Clicks on a shown notification come back through
 * HandleNotificationActivated and go on to the activation service. DisposeAsync clears the JS-side
 * handler before it releases the module and the .NET object reference.
 */
using Microsoft.JSInterop;
using BrinoRex.Core.Notifications;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Presents BrinoRex notifications through the browser Notification API.
/// </summary>
public sealed class BrowserNotificationPresenter
    : IBrinoRexNotificationPresenter, IAsyncDisposable
{
    /// <summary>
    /// Static web asset path passed to the JS import call; the module it names must export
    /// getPermissionState, requestPermission, showNotification and setActivationHandler.
    /// </summary>
    private const string ModulePath = "./_content/BrinoRex.Blazor/js/sx-notifications.js";

    private readonly IJSRuntime _jsRuntime;
    private readonly IBrinoRexNotificationActivationService _activationService;
    /// <summary>
    /// Null until the first GetModuleAsync call, then returned directly by every later call instead
    /// of importing again.
    /// </summary>
    private IJSObjectReference? _module;
    /// <summary>
    /// Handle that lets JS call HandleNotificationActivated on this instance; it is created at most
    /// once and released in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<BrowserNotificationPresenter>? _objRef;

    public BrowserNotificationPresenter(
        IJSRuntime jsRuntime,
        IBrinoRexNotificationActivationService activationService)
    {
        _jsRuntime=jsRuntime;
        _activationService=activationService;
    }

    /// <inheritdoc />
    public string PresenterId => "browser";

    /// <inheritdoc />
    public async Task<BrinoRexNotificationPermissionState> GetPermissionStateAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            var module=await GetModuleAsync(cancellationToken).ConfigureAwait(false);
            var value=await module.InvokeAsync<string>("getPermissionState").ConfigureAwait(false);
            return ParsePermissionState(value);
        }
        catch (Exception exception) when (IsUnavailable(exception))
        {
            // JS errors, a lost circuit or an InvalidOperationException are reported as
            // Unsupported rather than thrown, so callers can treat a missing browser API and a
            // broken connection the same way.
            return BrinoRexNotificationPermissionState.Unsupported;
        }
    }

    /// <inheritdoc />
    public async Task<BrinoRexNotificationPermissionState> RequestPermissionAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            var module=await GetModuleAsync(cancellationToken).ConfigureAwait(false);
            var value=await module.InvokeAsync<string>("requestPermission").ConfigureAwait(false);
            return ParsePermissionState(value);
        }
        catch (Exception exception) when (IsUnavailable(exception))
        {
            return BrinoRexNotificationPermissionState.Unsupported;
        }
    }

    /// <inheritdoc />
    public async Task PresentAsync(
        BrinoRexNotificationPresentationRequest request,
        CancellationToken cancellationToken = default)
    {
        // Unlike the permission methods, this catches nothing, so any interop failure reaches the
        // caller.
        var module=await GetModuleAsync(cancellationToken).ConfigureAwait(false);
        var payload=CreatePayload(request);
        await module.InvokeVoidAsync("showNotification", payload).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            try
            {
                // The JS handler is detached before the object reference is disposed so the
                // browser cannot call back into a released reference; failures are ignored because
                // the connection may already be gone.
                await _module.InvokeVoidAsync("setActivationHandler", [null, null]).ConfigureAwait(false);
            }
            catch (Exception exception) when (IsUnavailable(exception))
            {
            }
            await _module.DisposeAsync().ConfigureAwait(false);
        }

        _objRef?.Dispose();
    }

    /// <summary>Invoked from the browser notification click listener.</summary>
    [JSInvokable]
    public async Task HandleNotificationActivated(Dictionary<string, string>? activationArguments)
    {
        // A null dictionary from JS becomes an empty ordinal one, so the activation service always
        // receives a non-null argument set.
        var arguments=activationArguments ?? new Dictionary<string, string>(StringComparer.Ordinal);
        await _activationService.ActivateAsync(arguments).ConfigureAwait(false);
    }

    private async Task<IJSObjectReference> GetModuleAsync(CancellationToken cancellationToken)
    {
        if (_module is not null)
        {
            return _module;
        }

        var module=await _jsRuntime
            .InvokeAsync<IJSObjectReference>("import", cancellationToken, ModulePath)
            .ConfigureAwait(false);
        _module=module;
        // ??= keeps any reference created earlier, so this instance never owns more than one.
        _objRef??=DotNetObjectReference.Create(this);
        await module
            .InvokeVoidAsync("setActivationHandler", cancellationToken, [
                _objRef,
                nameof(HandleNotificationActivated),
            ])
            .ConfigureAwait(false);
        return module;
    }

    /// <summary>
    /// Severity is sent as the enum member name in lower case, so the JS side never sees numeric
    /// enum values.
    /// </summary>
    private static BrowserNotificationPayload CreatePayload(
        BrinoRexNotificationPresentationRequest request)
        => new BrowserNotificationPayload(
            Id: request.PresentationId,
            Title: request.Title,
            Message: request.Message,
            Severity: request.Notification.Severity.ToString().ToLowerInvariant(),
            NavigateTo: request.NavigateTo,
            ActivationArguments: request.ActivationArguments);

    /// <summary>
    /// Input is trimmed and lower-cased first, so " Granted " maps to Granted; null, "default" or
    /// any other text falls through to Unknown.
    /// </summary>
    private static BrinoRexNotificationPermissionState ParsePermissionState(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            "granted" => BrinoRexNotificationPermissionState.Granted,
            "denied" => BrinoRexNotificationPermissionState.Denied,
            "not-supported" => BrinoRexNotificationPermissionState.Unsupported,
            _ => BrinoRexNotificationPermissionState.Unknown,
        };

    /// <summary>
    /// Groups the interop failures that mean the browser side cannot be reached: a JS-side
    /// exception, a disconnected circuit, or an invalid operation.
    /// </summary>
    private static bool IsUnavailable(Exception? exception)
        => exception is JSException or
            JSDisconnectedException or
            InvalidOperationException;

    private sealed record BrowserNotificationPayload(
        string Id,
        string Title,
        string Message,
        string Severity,
        string? NavigateTo,
        IReadOnlyDictionary<string, string> ActivationArguments);
}

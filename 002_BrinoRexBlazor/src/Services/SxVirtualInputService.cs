/*
 * Runs virtual input inside the app's WebView by forwarding requests to a JavaScript module that
 * is imported on first use and then cached. GetCapabilitiesAsync answers from a fixed list without
 * calling JavaScript. ExecuteAsync, ExecuteSequenceAsync and ListTargetsAsync each get the module
 * and call its execute, executeSequence or listTargets export with the request as the only
 * argument. ListTargetsAsync also fills in a payload byte limit when the caller gave none, and
 * DisposeAsync releases the module reference.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Services;

public sealed class SxVirtualInputService : IVirtualInputService, IAsyncDisposable
{
    /// <summary>
    /// Static web asset path of the BrinoRex.Blazor package, resolved relative to the app base.
    /// </summary>
    private const string ModulePath = "./_content/BrinoRex.Blazor/js/sx-virtual-input.js";
    private readonly IJSRuntime _jsRuntime;
    private readonly SxJsInteropPayloadOptions? _payloadOptions;
    /// <summary>
    /// Null until the first import succeeds.
    /// </summary>
    private IJSObjectReference? _module;

    /// <summary>
    /// payloadOptions may be null; it is only passed to the budget resolver in ListTargetsAsync.
    /// </summary>
    public SxVirtualInputService(IJSRuntime jsRuntime, SxJsInteropPayloadOptions? payloadOptions = null)
    {
        _jsRuntime = jsRuntime;
        _payloadOptions = payloadOptions;
    }

    /// <summary>
    /// Returns an already-completed task built from a fixed list, so it succeeds even before the
    /// module has been loaded; IsAvailable and RequiresConfirmation are always true.
    /// </summary>
    public Task<VirtualInputCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new VirtualInputCapabilities(
            IsAvailable: true,
            Actions:
            [
                new VirtualInputActionInfo("click", "Click", "Dispatch a virtual click in the app WebView."),
                new VirtualInputActionInfo("doubleClick", "Double click", "Dispatch two virtual clicks and a double-click event in the app WebView."),
                new VirtualInputActionInfo("rightClick", "Right click", "Dispatch a virtual secondary-button click and contextmenu event in the app WebView."),
                new VirtualInputActionInfo("longPress", "Long press", "Hold a virtual pointer down before releasing it in the app WebView."),
                new VirtualInputActionInfo("type", "Type text", "Focus an editable element and set text through DOM input events."),
                new VirtualInputActionInfo("key", "Key", "Dispatch virtual keyboard events to the target or active element."),
                new VirtualInputActionInfo("selectText", "Select text", "Select text in an editable element before copy, paste, or delete key gestures."),
                new VirtualInputActionInfo("scroll", "Scroll", "Scroll an element or the document inside the app WebView."),
                new VirtualInputActionInfo("wheel", "Wheel", "Dispatch a virtual wheel event and apply scroll deltas."),
                new VirtualInputActionInfo("drag", "Drag", "Dispatch a virtual pointer drag path inside the app WebView."),
                new VirtualInputActionInfo("drawText", "Draw text", "Draw text on a pointer-driven drawing surface by dispatching visible drag strokes."),
                new VirtualInputActionInfo("pointer", "Pointer", "Dispatch one low-level pointer or mouse event."),
                new VirtualInputActionInfo("touch", "Touch", "Dispatch a simple virtual touch/pointer contact."),
                new VirtualInputActionInfo("gesture", "Gesture", "Dispatch a simple virtual gesture using pointer events."),
                new VirtualInputActionInfo("wait", "Wait", "Wait inside a virtual input sequence."),
                new VirtualInputActionInfo("waitUntil", "Wait until", "Wait until a target exists, is visible, is hidden, or is gone.")
            ],
            SupportedSelectors: ["selector", "point", "object", "text", "label", "role", "active"],
            IsExperimental: false,
            Notes: "Virtual input runs inside the app WebView. Browser and OS security mark generated events as untrusted.",
            RequiresConfirmation: true));

    /// <summary>
    /// The token covers both the module import and the call; the reply is deserialized into
    /// VirtualInputActionResult.
    /// </summary>
    public async Task<VirtualInputActionResult> ExecuteAsync(VirtualInputActionRequest request, CancellationToken cancellationToken = default)
    {
        var module = await GetModuleAsync(cancellationToken);
        return await module.InvokeAsync<VirtualInputActionResult>("execute", cancellationToken, request);
    }

    public async Task<VirtualInputSequenceResult> ExecuteSequenceAsync(VirtualInputSequenceRequest request, CancellationToken cancellationToken = default)
    {
        var module = await GetModuleAsync(cancellationToken);
        return await module.InvokeAsync<VirtualInputSequenceResult>("executeSequence", cancellationToken, request);
    }

    public async Task<VirtualInputTargetsResult> ListTargetsAsync(VirtualInputTargetsRequest request, CancellationToken cancellationToken = default)
    {
        // A MaxPayloadBytes given by the caller is kept, otherwise the resolved budget is used;
        // the with expression builds a new record, so the caller's request object stays unchanged.
        request = request with
        {
            MaxPayloadBytes = request.MaxPayloadBytes ?? SxJsInteropPayloadBudget.Resolve(_jsRuntime, _payloadOptions)
        };

        var module = await GetModuleAsync(cancellationToken);
        return await module.InvokeAsync<VirtualInputTargetsResult>("listTargets", cancellationToken, request);
    }

    private async ValueTask<IJSObjectReference> GetModuleAsync(CancellationToken cancellationToken)
    {
        // The first call performs the dynamic import and later calls reuse the cached reference; a
        // cancelled or failed import leaves _module null, so the next call tries again.
        _module ??= await _jsRuntime.InvokeAsync<IJSObjectReference>("import", cancellationToken, ModulePath);
        return _module;
    }

    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            // A module that was never loaded needs no disposal. JSDisconnectedException means the
            // JavaScript side is already gone, so there is nothing left to release and it is
            // ignored.
            try
            {
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
        }
    }
}

/*
 * Wraps child content in a device-emulation stage, but only when an emulation controller service
 * is registered. Without one, the component stays inactive and skips all interop. After each
 * render, it initializes the controller, loads the JS module once, and attaches or detaches the
 * viewport observer to match the enabled state. The observer then reports sizes back through
 * OnViewportChanged into the controller's view. The style methods turn that view into inline CSS
 * and return empty strings while inactive. DisposeAsync unsubscribes, detaches the observer and
 * releases both interop references.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Components;

public partial class SxDeviceEmulationHost : IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;

    [Parameter] public RenderFragment? ChildContent { get; set; }

    private ISxDeviceEmulationController? _controller;
    private ElementReference _stageRef;
    private IJSObjectReference? _module;
    private DotNetObjectReference<SxDeviceEmulationHost>? _dotNetRef;
    /// <summary>
    /// Records whether attachViewport has been called, so each on/off transition triggers exactly
    /// one JS call.
    /// </summary>
    private bool _observerAttached;

    // Device emulation is on.
    private bool Active => _controller?.IsEnabled == true;

    // Hardware details are drawn only when the device frame is shown.
    private bool ShowChrome => _controller?.View.ShowDeviceFrame == true;

    protected override void OnInitialized()
    {
        // GetService returns null for an unregistered service, which makes the controller
        // optional.
        _controller = Services.GetService(typeof(ISxDeviceEmulationController))
            as ISxDeviceEmulationController;

        if (_controller is not null)
            _controller.Changed += OnControllerChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_controller is null)
            return;

        try
        {
            // This runs after every render, not only the first.
            await _controller.EnsureInitializedAsync(
                new SxPresentationModelContext(Services, "device-emulation", this));

            // The ??= operators import the module and create the .NET reference once, then reuse
            // them on later renders.
            _module ??= await JS.InvokeAsync<IJSObjectReference>("import",
                "./_content/BrinoRex.Blazor/js/sx-desktop.js");
            _dotNetRef ??= DotNetObjectReference.Create(this);

            if (Active && !_observerAttached)
            {
                _observerAttached = true;
                await _module.InvokeVoidAsync("attachViewport", _stageRef, _dotNetRef);
            }
            else if (!Active && _observerAttached)
            {
                _observerAttached = false;
                await _module.InvokeVoidAsync("detachViewport", _stageRef);
            }
        }
        catch (JSDisconnectedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Called from JS with the measured stage width, height and gap.
    /// </summary>
    [JSInvokable]
    public void OnViewportChanged(double width, double height, double gap)
    {
        _controller?.View.SetViewport(width, height, gap);
    }

    private void OnControllerChanged() => InvokeAsync(StateHasChanged);

    private Task HandleExit()
    {
        _controller?.Disable();
        return Task.CompletedTask;
    }

    private string RootClass()
    {
        return CombineClass("sx-device-emulation",
            Active ? "sx-device-emulation--on" : "sx-device-emulation--off");
    }

    private string StageClass()
    {
        return CombineClass("sx-device-emulation__stage",
            _controller?.View.IsAdaptive == true ? "sx-device-emulation__stage--adaptive" : null);
    }

    // Sizes the scaled box: canvas × scale is the device's visible footprint.
    private string ScaleBoxStyle()
    {
        if (!Active)
            return string.Empty;

        var view = _controller!.View;
        // The outer box reserves the scaled size, because a CSS transform does not change layout.
        // For example, a 390px canvas at scale 0.5 yields a width of 195px.
        return $"width:{Px(view.CanvasWidth * view.Scale)}px;" +
               $"height:{Px(view.CanvasHeight * view.Scale)}px;";
    }

    private string ScalerStyle()
    {
        if (!Active)
            return string.Empty;

        var view = _controller!.View;
        // Scale keeps four decimals, where Px keeps two. For example, 0.83333 becomes "0.8333".
        var scale = view.Scale.ToString("0.####", CultureInfo.InvariantCulture);

        // Without a device frame, the border is transparent and has no radius.
        var frameVisible = view.ShowDeviceFrame;
        var radius = frameVisible ? view.ActiveCornerRadius : 0;
        var frame = frameVisible ? "var(--sx-color-neutral-stroke-1)" : "transparent";

        // Anchoring the transform at the top left keeps the scaled canvas aligned with the scale
        // box's corner.
        return $"width:{Px(view.CanvasWidth)}px;height:{Px(view.CanvasHeight)}px;" +
               $"transform:scale({scale});transform-origin:top left;" +
               $"border:1px solid {frame};border-radius:{Px(radius)}px;";
    }

    // Device safe area as SX safe-area environment variables for the screen.
    private string ScreenSafeAreaStyle()
    {
        if (!Active)
            return string.Empty;

        var view = _controller!.View;
        return $"--sx-safe-area-inset-top:{Px(view.SafeTop)}px;" +
               $"--sx-safe-area-inset-right:{Px(view.SafeRight)}px;" +
               $"--sx-safe-area-inset-bottom:{Px(view.SafeBottom)}px;" +
               $"--sx-safe-area-inset-left:{Px(view.SafeLeft)}px;";
    }

    /// <summary>
    /// The invariant culture always uses a dot separator. For example, 12.0 gives "12" and 12.345
    /// gives "12.35".
    /// </summary>
    private static string Px(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    public async ValueTask DisposeAsync()
    {
        if (_controller is not null)
            _controller.Changed -= OnControllerChanged;

        try
        {
            if (_module is not null)
            {
                // The module exists only after a render with a controller, and detachViewport is
                // called whenever it exists.
                await _module.InvokeVoidAsync("detachViewport", _stageRef);
                await _module.DisposeAsync();
            }
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException)
        {
        }
        catch (InvalidOperationException)
        {
        }
        finally
        {
            // The reference is released in finally, so it is freed even when the JS calls throw.
            _dotNetRef?.Dispose();
        }
    }
}

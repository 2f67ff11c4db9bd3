/*
 * Renders a floating window around child content, taking its position, width, height and scale
 * from the View entry, and connects it to a JavaScript module that handles dragging and resizing
 * in the browser. After each render, OnAfterRenderAsync attaches the module when Active turns on
 * and detaches it when Active turns off. The module reports new geometry through
 * OnWindowGeometryChanged, which writes it back into View. When Active is false, only the outer
 * div and the body with the child content are emitted, with no inline geometry, titlebar or resize
 * handles.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Core;
using BrinoRex.Blazor.Desktop;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Simulated floating window shell for Adaptive mode. It owns no geometry state:
/// it reads the pane's <see cref="ISxDeviceView"/> entry and renders a movable, resizable frame from it.
/// <para>Moves and resizes made in the browser are reported back through <see cref="OnWindowGeometryChanged"/>;
/// centring uses <see cref="ISxDeviceView.CenterWindow"/>.
/// Inactive mode renders only a pass-through frame around the content.</para>
/// </summary>
public class SxAdaptiveFrame : SxComponentBase, IAsyncDisposable
{
    private const string ScopeAttribute = "brinorex-blazor";

    /// <summary>
    /// Eight handle divs, one per edge and corner, are joined once into a static string. Each div
    /// carries its direction in data-resize-dir, and every active render reuses the same markup.
    /// </summary>
    private static readonly string ResizeHandlesMarkup = string.Concat(
        new[] { "n", "e", "s", "w", "ne", "nw", "se", "sw" }.Select(dir =>
            $"<div class=\"sx-adaptive-frame__resize sx-adaptive-frame__resize--{dir}\" data-resize-dir=\"{dir}\" brinorex-blazor></div>"));

    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>The Adaptive-mode entry for the active device (Platform×Style×Runtime).</summary>
    [Parameter, EditorRequired] public ISxDeviceView View { get; set; } = default!;
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public bool Active { get; set; } = true;

    /// <summary>
    /// These are filled by element reference captures during rendering and are only usable from
    /// OnAfterRenderAsync on. _titleRef is captured only while Active, which is also the only case
    /// in which it is passed to attach.
    /// </summary>
    private ElementReference _frameRef, _titleRef;
    /// <summary>
    /// The module and the .NET reference are created on the first attach and reused until
    /// DisposeAsync. _attached records whether attach last completed, so JavaScript is only called
    /// when it disagrees with Active.
    /// </summary>
    private IJSObjectReference? _module;
    private DotNetObjectReference<SxAdaptiveFrame>? _dotNetRef;
    private bool _attached;

    /// <summary>
    /// Each dimension is rounded to a whole number for display, so a width of 799.6 and a height of
    /// 600.2 give "800 × 600".
    /// </summary>
    private string SizeText => $"{(int)Math.Round(View.WindowWidth)} × {(int)Math.Round(View.WindowHeight)}";
    /// <summary>
    /// A zero or negative scale falls back to 1, so the transform never collapses the frame.
    /// ScaleAttr keeps up to five decimals, so 0.75 gives "0.75" and 1 gives "1".
    /// </summary>
    private double Scale => View.Scale > 0 ? View.Scale : 1.0;
    private string ScaleAttr => Scale.ToString("0.#####", CultureInfo.InvariantCulture);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", FrameClass());
        // In passthrough mode the style value is null, and Blazor omits the attribute, so no
        // position, width or transform is applied.
        builder.AddAttribute(2, "style", Active ? FrameStyle() : null);
        builder.AddAttribute(3, "data-scale", ScaleAttr);
        builder.AddAttribute(4, ScopeAttribute);
        builder.AddElementReferenceCapture(5, element => _frameRef = element);

        if (Active)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "sx-adaptive-frame__titlebar");
            builder.AddAttribute(8, ScopeAttribute);
            builder.AddElementReferenceCapture(9, element => _titleRef = element);

            builder.OpenComponent<SxIcon>(10);
            builder.AddComponentParameter(11, "Name", "expand");
            builder.AddComponentParameter(12, "Class", "sx-adaptive-frame__title-icon");
            builder.CloseComponent();

            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "sx-adaptive-frame__title");
            builder.AddAttribute(16, ScopeAttribute);
            builder.AddContent(17, L["DeviceEmulation.Adaptive"]);
            builder.CloseElement();

            builder.AddMarkupContent(18, "<span class=\"sx-adaptive-frame__spacer\" brinorex-blazor></span>");

            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "sx-adaptive-frame__size");
            builder.AddAttribute(21, ScopeAttribute);
            builder.AddContent(22, SizeText);
            builder.CloseElement();

            builder.OpenComponent<SxButton>(24);
            builder.AddComponentParameter(25, "Appearance", ButtonAppearance.Stealth);
            builder.AddComponentParameter(26, "Shape", ButtonShape.Rounded);
            builder.AddComponentParameter(27, "Size", ControlSize.Small);
            builder.AddComponentParameter(28, "IconStart", "arrows-to-dot");
            builder.AddComponentParameter(29, "IconOnly", true);
            builder.AddComponentParameter(30, "StopPropagation", true);
            builder.AddComponentParameter(31, "AriaLabel", L["DeviceEmulation.Center"]);
            builder.AddComponentParameter(32, "Title", L["DeviceEmulation.Center"]);
            builder.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCenter));
            builder.CloseComponent();

            builder.CloseElement();
        }

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "sx-adaptive-frame__body");
        builder.AddAttribute(36, "style", Active ? BodyStyle() : null);
        builder.AddAttribute(37, ScopeAttribute);
        builder.AddContent(38, ChildContent);
        builder.CloseElement();

        if (Active)
        {
            builder.AddMarkupContent(39, ResizeHandlesMarkup);
        }

        builder.CloseElement();
    }

    private string FrameClass()
        => CombineClass("sx-adaptive-frame", Active ? null : "sx-adaptive-frame--passthrough");

    /// <summary>
    /// Width and scale go on the outer frame while height goes on the body, so the titlebar adds to
    /// the visible height. Scaling from the top left keeps the frame's corner at the given left and
    /// top.
    /// </summary>
    private string FrameStyle()
        => $"left:{Px(View.WindowX)}px;top:{Px(View.WindowY)}px;width:{Px(View.WindowWidth)}px;" +
           $"transform:scale({ScaleAttr});transform-origin:top left;";

    private string BodyStyle()
        => $"height:{Px(View.WindowHeight)}px;";

    /// <summary>
    /// The invariant culture keeps a dot as the decimal separator in CSS, and at most two decimals
    /// are kept, so 100.456 becomes "100.46".
    /// </summary>
    private static string Px(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    private void OnCenter() => View.CenterWindow();

    /// <summary>
    /// JavaScript calls this through the reference passed to attach. It only forwards the values to
    /// View and does not call StateHasChanged itself.
    /// </summary>
    [JSInvokable]
    public void OnWindowGeometryChanged(double x, double y, double width, double height) =>
        View.SetWindowGeometry(x, y, width, height);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Guarded: during a prerender/teardown the circuit may be gone, so JS interop can throw —
        // swallow and leave state untouched (no phantom attach) so a later render can still attach.
        try
        {
            if (Active && !_attached)
            {
                _module ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-adaptive-window.js");
                _dotNetRef ??= DotNetObjectReference.Create(this);
                await _module.InvokeVoidAsync("attach", _frameRef, _titleRef, _dotNetRef);
                _attached = true;
            }
            else if (!Active && _attached)
            {
                // Detach needs only the frame element. If no module was ever imported, the flag is
                // still cleared.
                if (_module is not null) await _module.InvokeVoidAsync("detach", _frameRef);
                _attached = false;
            }
        }
        catch (JSDisconnectedException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// The frame is detached only if attach had completed, and then the module is disposed. The
    /// finally block disposes the .NET reference even when interop throws, including a JSException
    /// from the module.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_attached && _module is not null) await _module.InvokeVoidAsync("detach", _frameRef);
            if (_module is not null) await _module.DisposeAsync();
        }
        catch (JSDisconnectedException) { }
        catch (JSException) { }
        catch (InvalidOperationException) { }
        finally { _dotNetRef?.Dispose(); }
    }
}

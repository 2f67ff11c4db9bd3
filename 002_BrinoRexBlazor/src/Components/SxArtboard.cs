using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Event args fired after the user completes a resize drag.
/// </summary>
public class ArtboardResizeEventArgs : EventArgs
{
    public double Width { get; init; }
    public double Height { get; init; }
    public double Left { get; init; }
    public double Top { get; init; }
}
/// <summary>
/// Artboard - A freely resizable design canvas with grid background.
///
/// Structure:
/// - div.sx-artboard__space: NON-resizable grid background (the "desk" you design on)
/// - div.sx-artboard__frame: RESIZABLE canvas sized by the user
/// - div.sx-artboard__content: aspect-ratio locked content area, CENTERED in frame
///
/// When nested (ancestor cascade), the resize handles are hidden and the
/// artboard defers to its parent.
/// </summary>
public class SxArtboard : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// 12 prefix characters plus the first 8 hex digits of the GUID; the id is used as a CSS
    /// selector for the script calls, so it must stay valid after "#".
    /// </summary>
    private readonly string _artboardId = $"sx-artboard-{Guid.NewGuid():N}".Substring(0, 20);
    private DotNetObjectReference<SxArtboard>? _dotNetRef;
    private bool _isInitialized;
    private bool _isDisposed;
    private bool _isNested;
    private double _frameWidth;
    private double _frameHeight;
    private double _frameLeft;
    private double _frameTop;
    /// <summary>
    /// Until the script reports bounds, FrameWidth and FrameHeight return the current Default
    /// parameters instead of the stored fields.
    /// </summary>
    private bool _frameInitialized;

    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>Internal cascade - set by ancestor artboards only.</summary>
    [CascadingParameter(Name = "InsideArtboard")]
    private bool InsideArtboard { get; set; }

    // ===== Parameters =====

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>Default frame width in pixels.</summary>
    [Parameter]
    public double DefaultWidth { get; set; } = 960;

    /// <summary>Default frame height in pixels.</summary>
    [Parameter]
    public double DefaultHeight { get; set; } = 576;

    /// <summary>Minimum frame width in pixels.</summary>
    [Parameter]
    public double MinWidth { get; set; } = 100;

    /// <summary>Minimum frame height in pixels.</summary>
    [Parameter]
    public double MinHeight { get; set; } = 80;

    /// <summary>How content is displayed within the frame.</summary>
    [Parameter]
    public ArtboardContentMode ContentMode { get; set; }

    /// <summary>Fired after the user finishes dragging the resize handle.</summary>
    [Parameter]
    public EventCallback<ArtboardResizeEventArgs> OnResize { get; set; }

    /// <summary>Current rendered width of the artboard frame.</summary>
    public double FrameWidth => _frameInitialized ? _frameWidth : DefaultWidth;

    /// <summary>Current rendered height of the artboard frame.</summary>
    public double FrameHeight => _frameInitialized ? _frameHeight : DefaultHeight;

    /// <summary>Current screen-space left coordinate of the design space.</summary>
    public double FrameLeft => _frameLeft;

    /// <summary>Current screen-space top coordinate of the design space.</summary>
    public double FrameTop => _frameTop;

    // ===== Lifecycle =====

    protected override void OnInitialized()
    {
        base.OnInitialized();
        _frameWidth = DefaultWidth;
        _frameHeight = DefaultHeight;
        // Nesting is decided once and only ever turns on; a component that starts nested never
        // becomes top-level again.
        _isNested = InsideArtboard;
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        // Cascade may not be resolved in OnInitialized; recheck in params set
        if (!_isNested && InsideArtboard)
        {
            _isNested = true;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_isNested)
        {
            // Nested artboards do not initialize the drag interaction; the outermost
            // artboard already handles resizing and we want the content to be
            // rendered inline inside that frame.
            return;
        }

        // The .NET reference is created only on the first render and only for a top-level
        // artboard, so the script can call UpdateFrameBounds; nested artboards never hold one.
        if (firstRender)
        {
            _dotNetRef = DotNetObjectReference.Create(this);

            await JS.InvokeVoidAsync("sx_artboard.init",
                $"#{_artboardId}",
                _dotNetRef);

            // Set only after init completes, so refresh is never sent before the script knows this
            // element; if init throws, no later render refreshes.
            _isInitialized = true;
        }
        else if (_isInitialized)
        {
            // After re-render (e.g. parameter change), refresh JS state
            await JS.InvokeVoidAsync("sx_artboard.refresh",
                $"#{_artboardId}",
                _dotNetRef);
        }
    }

    /// <summary>Whether this artboard is nested inside another artboard.</summary>
    public bool IsNested => _isNested;

    // ===== JSInvokable =====

    [JSInvokable]
    public async Task UpdateFrameBounds(double width, double height, double left, double top)
    {
        // Sizes reported by the script are floored at the current minimums, e.g. width 60 with
        // MinWidth 100 is stored and reported as 100; left and top are kept as given.
        _frameWidth = Math.Max(MinWidth, width);
        _frameHeight = Math.Max(MinHeight, height);
        _frameLeft = left;
        _frameTop = top;
        _frameInitialized = true;

        // The callback gets the clamped values, not the raw ones the script sent.
        if (OnResize.HasDelegate)
        {
            await OnResize.InvokeAsync(new ArtboardResizeEventArgs
            {
                Width = _frameWidth,
                Height = _frameHeight,
                Left = _frameLeft,
                Top = _frameTop
            });
        }
    }

    // ===== Rendering =====

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Every artboard cascades InsideArtboard = true to its content, which is how a descendant
        // artboard knows it is nested; IsFixed avoids tracking subscribers since the value never
        // changes.
        builder.OpenComponent<CascadingValue<bool>>(0);
        builder.AddComponentParameter(1, nameof(CascadingValue<bool>.Value), true);
        builder.AddComponentParameter(2, nameof(CascadingValue<bool>.Name), "InsideArtboard");
        builder.AddComponentParameter(3, nameof(CascadingValue<bool>.IsFixed), true);
        builder.AddComponentParameter(4, nameof(CascadingValue<bool>.ChildContent), (RenderFragment)RenderArtboard);
        builder.CloseComponent();
    }

    private void RenderArtboard(RenderTreeBuilder builder)
    {
        // The nested and top-level branches use separate sequence numbers (0-9 and 10-32), so the
        // diff never mixes their elements when switching.
        if (_isNested)
        {
            // Nested: no design space, no handles, content rendered inline
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sx-artboard sx-artboard--nested " + Class);
            builder.AddAttribute(2, "style", Style);
            builder.AddMultipleAttributes(3, AdditionalAttributes);
            builder.AddAttribute(4, "brinorex-blazor");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "sx-artboard__content sx-artboard__content--nested");
            builder.AddAttribute(7, "style", GetContentStyle());
            builder.AddAttribute(8, "brinorex-blazor");
            builder.AddContent(9, ChildContent);
            builder.CloseElement();

            builder.CloseElement();
            return;
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "id", _artboardId);
        builder.AddAttribute(12, "class", GetContainerClass());
        builder.AddAttribute(13, "style", Style);
        builder.AddAttribute(14, "title", Title);
        builder.AddMultipleAttributes(15, AdditionalAttributes);
        builder.AddAttribute(16, "brinorex-blazor");

        builder.AddMarkupContent(17,
            "<div class=\"sx-artboard__space\" data-artboard-space=\"1\" brinorex-blazor></div>");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "sx-artboard__frame");
        builder.AddAttribute(20, "style", GetFrameStyle());
        builder.AddAttribute(21, "data-artboard-frame", "1");
        // Default and minimum sizes go to the script as data attributes, since the drag logic
        // reads them from the element rather than from .NET.
        builder.AddAttribute(22, "data-default-width", DefaultWidth);
        builder.AddAttribute(23, "data-default-height", DefaultHeight);
        builder.AddAttribute(24, "data-min-width", MinWidth);
        builder.AddAttribute(25, "data-min-height", MinHeight);
        builder.AddAttribute(26, "brinorex-blazor");

        builder.AddMarkupContent(27,
            "<div class=\"sx-artboard__handle sx-artboard__handle--top\" data-artboard-resize=\"top\" role=\"presentation\" brinorex-blazor></div>" +
            "<div class=\"sx-artboard__handle sx-artboard__handle--left\" data-artboard-resize=\"left\" role=\"presentation\" brinorex-blazor></div>" +
            "<div class=\"sx-artboard__handle sx-artboard__handle--right\" data-artboard-resize=\"right\" role=\"presentation\" brinorex-blazor></div>" +
            "<div class=\"sx-artboard__handle sx-artboard__handle--bottom\" data-artboard-resize=\"bottom\" role=\"presentation\" brinorex-blazor></div>" +
            "<div class=\"sx-artboard__handle sx-artboard__handle--corner-tr\" data-artboard-resize=\"top-right\" role=\"presentation\" brinorex-blazor></div>" +
            "<div class=\"sx-artboard__handle sx-artboard__handle--corner-tl\" data-artboard-resize=\"top-left\" role=\"presentation\" brinorex-blazor></div>" +
            "<div class=\"sx-artboard__handle sx-artboard__handle--corner-br\" data-artboard-resize=\"bottom-right\" role=\"presentation\" brinorex-blazor></div>" +
            "<div class=\"sx-artboard__handle sx-artboard__handle--corner-bl\" data-artboard-resize=\"bottom-left\" role=\"presentation\" brinorex-blazor></div>");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "sx-artboard__content");
        builder.AddAttribute(30, "style", GetContentStyle());
        builder.AddAttribute(31, "brinorex-blazor");
        builder.AddContent(32, ChildContent);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    // ===== Style builders =====

    private string GetContainerClass()
    {
        return CombineClass(["sx-artboard", Class]);
    }

    private string GetFrameStyle()
    {
        return "";
    }

    private string GetContentStyle()
    {
        // CONTENT is aspect-ratio locked and CENTERED in the frame.
        // The frame is fluid/resizable.
        // Layout and scaling rules are CSS-only.
        return ContentMode switch
        {
            // Fit: CSS aspect-ratio scales the content to fit entirely within frame
            ArtboardContentMode.Fit => $"",
            // Center: content preserves aspect ratio and is centered without enlarging
            ArtboardContentMode.Center =>
                "display: flex; align-items: center; justify-content: center;",
            // HorizontalFill: one axis fills the frame, the other preserves ratio
            ArtboardContentMode.HorizontalFill =>
                "display: flex; flex-direction: column; align-items: stretch; justify-content: center;",
            ArtboardContentMode.VerticalFill =>
                "display: flex; flex-direction: row; align-items: stretch; justify-content: center;",
            // Contain: CSS replaced element scaling with object-fit
            ArtboardContentMode.Contain =>
                "display: flex; align-items: center; justify-content: center; object-fit: contain;",
            // Cover: CSS replaced element scaling with object-fit
            ArtboardContentMode.Cover =>
                "object-fit: cover;",
            _ => ""
        };
    }

    // ===== Disposal =====

    public async ValueTask DisposeAsync()
    {
        // Guards against a second dispose sending dispose to the script again or disposing the
        // reference twice.
        if (_isDisposed) return;
        _isDisposed = true;

        // Nested artboards never called init, so there is nothing to tear down on the script side.
        if (!_isNested)
        {
            try
            {
                await JS.InvokeVoidAsync("sx_artboard.dispose", $"#{_artboardId}");
            }
            catch
            {
                // Circuit may already be disconnected
            }
        }

        // Disposed after the script call so the script no longer holds the reference when it is
        // released.
        _dotNetRef?.Dispose();
        GC.SuppressFinalize(this);
    }
}

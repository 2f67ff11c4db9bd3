using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Desktop;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Page navigator on the edge of a <see cref="SxDesktop"/> stage: one
/// <see cref="SxStagePreview"/> per page, so switched or added pages show up
/// as another miniature.
/// </summary>
/// <remarks>
/// The thumb size is derived from what the rail measured rather than fixed:
/// a vertical rail uses the measured width, a horizontal one derives the
/// width from the measured height of its track (the rail keeps the room
/// for each thumb's name row below the track). Until a measurement arrives
/// <see cref="PreviewSize"/> holds. This rail only reports its viewport to
/// the script.
/// </remarks>
public class SxStageRail : SxComponentBase, IAsyncDisposable
{
    private ElementReference _trackRef;
    private IJSObjectReference? _module;
    private DotNetObjectReference<SxStageRail>? _dotNetRef;
    private bool _attached;
    private double _measuredWidth;
    private double _measuredHeight;

    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>Shell model; its <see cref="SxDesktopModel.Pages"/> define the thumbs.</summary>
    [Parameter, EditorRequired] public SxDesktopModel Model { get; set; } = default!;

    /// <summary>Initial thumb size; replaced by the measured size once the panel is laid out.</summary>
    [Parameter] public double PreviewSize { get; set; } = 168;

    /// <summary>Which edge of the stage the rail sits on.</summary>
    [Parameter] public SxRailPlacement Placement { get; set; }

    /// <summary>
    /// While true each thumb exposes its remove button and the owner is laying
    /// the stage out for rearranging. The rail itself never toggles this.
    /// </summary>
    [Parameter] public bool EditMode { get; set; }

    /// <summary>
    /// Render small numbered page buttons instead of live thumbs. Live thumbs
    /// render every page as a whole desktop at once; on a narrow surface such
    /// as a phone screen that is both slow and hard to tell apart, so a
    /// numbered navigator replaces it there. Off by default because the full
    /// view is what the component exists for.
    /// </summary>
    [Parameter] public bool LabelsOnly { get; set; }

    private bool IsVertical =>
        Placement is SxRailPlacement.Left or SxRailPlacement.Right;

    // Vertical: the thumb is as wide as the measured rail. Horizontal: the
    // thumb is as tall as the measured track, and as wide as the canvas
    // proportions make it.
    // Measurement is a request, not a demand — until it arrives the parameter
    // value holds, so automated tests that never measure still render.
    private double EffectivePreviewWidth
    {
        get
        {
            if (IsVertical)
            {
                // A measurement of 40px or less is treated as not yet laid out, and the parameter
                // value holds instead.
                return _measuredWidth > 40 ? _measuredWidth : PreviewSize;
            }

            // A horizontal rail needs both canvas sides to turn a height into a width; without
            // them the parameter value holds.
            if (_measuredHeight > 40 && Model.CanvasWidth > 0 && Model.CanvasHeight > 0)
            {
                // The track leaves out the label room: a 160px rail at 16px a rem gives a 124px
                // track and thumb, which becomes 198.4px wide on a 1600×1000 canvas.
                return Math.Max(40, _measuredHeight * Model.CanvasWidth / Model.CanvasHeight);
            }

            return PreviewSize;
        }
    }

    private string PageName(DesktopPageState page, int index) =>
        page.Title ?? $"{L["SxDesktop.Page"]} {index + 1}";

    private string GetClass() => CombineClass(
        "sx-stage-rail",
        IsVertical ? "sx-stage-rail--vertical" : "sx-stage-rail--horizontal",
        LabelsOnly ? "sx-stage-rail--labels" : null);

    private string AddStyle()
    {
        // Uses the same 0.62 fallback ratio and 40px minimum as the rail's width calculation, so
        // the sizes stay consistent before the canvas is measured.
        var ratio = Model.CanvasWidth > 0 ? Model.CanvasHeight / Model.CanvasWidth : 0.62;
        var width = EffectivePreviewWidth;
        var height = Math.Max(40, width * ratio);
        return $"width:{Px(width)}px;height:{Px(height)}px;";
    }

    private static string Px(double value) =>
        value.ToString("0.##", CultureInfo.InvariantCulture);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", GetClass());
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-label", L["SxDesktop.Page"]);
        builder.AddAttribute(4, "brinorex-blazor");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sx-stage-rail__track");
        builder.AddAttribute(7, "brinorex-blazor");
        // The track element is handed to the script after render; it is the element whose size is
        // reported back.
        builder.AddElementReferenceCapture(8, value => _trackRef = value);

        if (LabelsOnly)
        {
            for (var i = 0; i < Model.Pages.Count; i++)
            {
                // Copies of the loop variables are captured so each button's handler targets its
                // own page and not the last index.
                var index = i;
                var page = Model.Pages[i];
                var active = page.PageId == Model.ActivePageId;

                builder.OpenElement(9, "button");
                builder.AddAttribute(10, "type", "button");
                builder.AddAttribute(11, "class", active ? "sx-stage-rail__chip sx-stage-rail__chip--active" : "sx-stage-rail__chip");
                builder.AddAttribute(12, "title", PageName(page, index));
                builder.AddAttribute(13, "aria-label", PageName(page, index));
                builder.AddAttribute(14, "aria-current", active ? "true" : null);
                // Chips switch the page on the model directly and offer no remove action.
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Model.SwitchPage(page.PageId)));
                builder.AddAttribute(16, "brinorex-blazor");
                builder.AddContent(17, index + 1);
                builder.CloseElement();
            }
        }
        else
        {
            for (var i = 0; i < Model.Pages.Count; i++)
            {
                var index = i;
                var page = Model.Pages[i];

                builder.OpenComponent<SxStagePreview>(18);
                builder.AddComponentParameter(19, "Model", Model);
                builder.AddComponentParameter(20, "Page", page);
                builder.AddComponentParameter(21, "Index", index);
                builder.AddComponentParameter(22, "IsActive", page.PageId == Model.ActivePageId);
                builder.AddComponentParameter(23, "EditMode", EditMode);
                // The last remaining page cannot be removed, so a desktop always keeps at least
                // one page.
                builder.AddComponentParameter(24, "CanRemove", Model.Pages.Count > 1);
                builder.AddComponentParameter(25, "PreviewWidth", EffectivePreviewWidth);
                builder.AddComponentParameter(26, "OnSelect", EventCallback.Factory.Create(this, () => Model.SwitchPage(page.PageId)));
                builder.AddComponentParameter(27, "OnRemove", EventCallback.Factory.Create(this, () => Model.RemovePage(page.PageId)));
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Attaches once for the component's lifetime. Numbered chips do not depend on size, so
        // they are never measured; if the rail starts as chips and later switches to thumbs, it
        // attaches on the next render.
        if (_attached || LabelsOnly)
        {
            return;
        }

        // Set before the awaits, so a render that overlaps a pending import does not attach a
        // second time.
        _attached = true;
        try
        {
            // A disconnected circuit, or a render where script calls are not available, leaves the
            // rail unmeasured and falling back to PreviewSize instead of failing.
            _module ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-desktop.js");
            _dotNetRef = DotNetObjectReference.Create(this);
            await _module.InvokeVoidAsync("attachViewport", _trackRef, _dotNetRef);
        }
        catch (JSDisconnectedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>Called from JavaScript when the rail viewport changes size.</summary>
    [JSInvokable]
    public void OnViewportChanged(double width, double height, double gap)
    {
        // Changes of half a pixel or less are ignored, so sub-pixel jitter from the script does
        // not set off a loop of re-renders. The gap value is not used.
        if (Math.Abs(width - _measuredWidth) > 0.5 || Math.Abs(height - _measuredHeight) > 0.5)
        {
            _measuredWidth = width;
            _measuredHeight = height;
            // The callback can arrive off the renderer's context, so the re-render is marshalled
            // through InvokeAsync and not awaited.
            _ = InvokeAsync(StateHasChanged);
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_module is not null)
            {
                // Detach before disposing the module so the script stops calling back into an
                // object that is about to be released.
                await _module.InvokeVoidAsync("detachViewport", _trackRef);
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
            // Released even when the script calls fail, so the .NET reference is never kept alive
            // by a disconnected page.
            _dotNetRef?.Dispose();
        }
    }
}

using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Desktop;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// The desktop surface: widget pages on a grid, a detachable page rail with a
/// draggable splitter, toolbars and a widget gallery.
/// </summary>
public partial class SxDesktop : SxComponentBase, IAsyncDisposable
{
    private SxDesktopModel? _model;
    private SxDesktopPage? _primaryPage;
    private ISxWidgetRegistry? _registry;
    private bool _galleryOpen;
    private bool _suppressEditCallback;
    private SxRailPlacement _railPlacement;
    private bool _railCollapsed;
    private ElementReference _viewportRef;
    private ElementReference _contentRef;
    private ElementReference _rootRef;
    private ElementReference _dividerRef;
    private IJSObjectReference? _module;
    private DotNetObjectReference<SxDesktop>? _dotNetRef;
    private bool _viewportAttached;
    private bool _splitterAttached;
    private bool _pagingAttached;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Inject]
    private IBrinoRexLocalizer L { get; set; } = null!;

    [Inject]
    private IServiceProvider Services { get; set; } = null!;

    [Parameter]
    [EditorRequired]
    public string SurfaceKey { get; set; } = "default";

    [Parameter]
    public DesktopLayout? DefaultLayout { get; set; }

    [Parameter]
    public int NarrowColumns { get; set; } = 2;

    [Parameter]
    public int MediumColumns { get; set; } = 4;

    [Parameter]
    public int WideColumns { get; set; } = 6;

    [Parameter]
    public string Profile { get; set; } = "fill";

    [Parameter]
    public SxRailPlacement RailPlacement { get; set; }

    [Parameter]
    public bool FillViewport { get; set; }

    [Parameter]
    public SxDesktopFitMode FitMode { get; set; } = SxDesktopFitMode.Fit;

    [Parameter]
    public bool AllowGallery { get; set; } = true;

    [Parameter]
    public SxDesktopToolbarHost ToolbarHost { get; set; }

    [Parameter]
    public bool ShowToolbar { get; set; } = true;

    [Parameter]
    public bool ShowRailToolbar { get; set; } = true;

    [Parameter]
    public bool EditMode { get; set; }

    [Parameter]
    public EventCallback<bool> EditModeChanged { get; set; }

    [Parameter]
    public bool AllowEmulation { get; set; }

    [Parameter]
    public SxDesktopLayoutMode Mode { get; set; }

    [Parameter]
    public EventCallback<SxDesktopModel> OnReady { get; set; }

    /// <summary>The view model driving the desktop, or <c>null</c> before it initializes.</summary>
    public SxDesktopModel? Model => _model;

    /// <summary>
    /// True when the desktop renders its toolbars into the hosting shell nav
    /// bar's slots instead of inside its own frame.
    /// </summary>
    private bool RelocateToNavBar =>
        ToolbarHost == SxDesktopToolbarHost.NavBar && (ShowToolbar || ShowRailToolbar);

    /// <summary>Base dots row class, modified by the model's home edge.</summary>
    private string DotsClass() =>
        CombineClass("sx-desktop__dots", "sx-desktop__dots--" + _model!.HomeEdgeOrBottom);

    /// <summary>
    /// Inline style setting the dot gap from the page count: 0.75rem at six pages
    /// or fewer, 0.3125rem at eighteen or more, linear between.
    /// </summary>
    private string DotsStyle()
    {
        var count = _model!.Pages.Count;
        // Example: 12 pages gives 0.75 - 6 * 0.4375 / 12 = 0.53125, written as "0.531".
        var gap = count <= 6 ? 0.75
            : count >= 18 ? 0.3125
            : 0.75 - (count - 6) * 0.4375 / 12d;
        // Invariant culture keeps the decimal point a dot in CSS, whatever the current culture is.
        return "--sx-dot-gap:" + gap.ToString("0.###", CultureInfo.InvariantCulture) + "rem;";
    }

    /// <summary>
    /// The key changes whenever the toolbar's inputs change, so the nav bar slot knows to re-render
    /// its relocated content.
    /// </summary>
    private object RailToolbarKey() => $"{_railPlacement}-{_railCollapsed}-{_model?.EditMode}";

    /// <summary>
    /// Same rule as the rail toolbar key, for the content toolbar's inputs.
    /// </summary>
    private object ContentToolbarKey() => $"{_model?.ActiveProfileId}-{_model?.FitModeName}-{_model?.EditMode}";

    protected override async Task OnInitializedAsync()
    {
        _railPlacement = RailPlacement;
        _registry = Services.GetService<ISxWidgetRegistry>();
        _model = ActivatorUtilities.CreateInstance<SxDesktopModel>(Services);
        _model.Configure(SurfaceKey, DefaultLayout, NarrowColumns, MediumColumns, WideColumns, Profile, FitMode, fillViewport: FillViewport, layoutMode: Mode, allowEmulation: AllowEmulation);
        _model.Changed += OnModelChanged;
        _model.EditModeChanged += OnModelEditModeChanged;
        await _model.InitializeAsync(new SxPresentationModelContext(Services, SurfaceKey, this));

        // Applied after InitializeAsync so the initial edit mode is in place before OnReady hands
        // out the model.
        if (EditMode)
        {
            _model.SetEditMode(true);
        }

        if (OnReady.HasDelegate)
        {
            await OnReady.InvokeAsync(_model);
        }

        // Subscribed last, so locale changes only re-render once initialization has completed.
        L.Changed += OnLocaleChanged;
    }

    protected override void OnParametersSet()
    {
        if (_model is not null && _model.EditMode != EditMode)
        {
            // The flag stops a parent-driven edit mode change from echoing back through
            // EditModeChanged. It must be cleared right after SetEditMode, or later user toggles
            // would be swallowed too.
            _suppressEditCallback = true;
            _model.SetEditMode(EditMode);
            _suppressEditCallback = false;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_model is null)
        {
            return;
        }

        try
        {
            // The module is imported once and reused on every later render. A disconnected circuit
            // or prerendering without JS raises the exceptions swallowed below, and the next
            // render retries.
            _module ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-desktop.js");
            if (!_viewportAttached)
            {
                // The flag is set before the await so that a render arriving while attachViewport
                // is pending does not attach a second time or create a second
                // DotNetObjectReference.
                _viewportAttached = true;
                _dotNetRef = DotNetObjectReference.Create(this);
                await _module.InvokeVoidAsync("attachViewport", _viewportRef, _dotNetRef, true);
            }

            // The splitter is attached whenever the divider is shown and not yet wired.
            // SetRailPlacement and ToggleRailCollapsed clear the flag because they re-render the
            // divider element, so the next render re-attaches to the new element.
            if (ShowDivider && !_splitterAttached)
            {
                _splitterAttached = true;
                await _module.InvokeVoidAsync("attachSplitter", _dividerRef, _rootRef);
            }
            else if (!ShowDivider && _splitterAttached)
            {
                _splitterAttached = false;
            }

            // Paging is wired only in paged mode with at least two pages. A single page has
            // nothing to flip to, so any existing wiring is detached.
            var paging = _model.ResolvedLayoutMode == SxDesktopLayoutMode.Paged && _model.Pages.Count > 1;
            if (paging && !_pagingAttached)
            {
                // The flag is set before the await, for the same re-entrancy reason as the
                // viewport.
                _pagingAttached = true;
                await _module.InvokeVoidAsync("attachPaging", _viewportRef, _dotNetRef);
            }
            else if (!paging && _pagingAttached)
            {
                _pagingAttached = false;
                await _module.InvokeVoidAsync("detachPaging", _viewportRef);
            }
        }
        catch (JSDisconnectedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    [JSInvokable]
    public void OnViewportChanged(double width, double height, double gap, double rootWidth = 0, double effectiveRemPx = 0) =>
        _model?.SetViewport(width, height, gap, rootWidth, effectiveRemPx);

    /// <summary>
    /// Page flip from the script side: one step from the active page's index in the
    /// given direction, clamped to the first and last page.
    /// </summary>
    [JSInvokable]
    public void OnPageFlip(int direction)
    {
        var model = _model;
        var pages = model?.Pages;
        if (model is null || pages is null)
        {
            return;
        }

        // Stays -1 when the active page id matches no page, and the flip is then ignored.
        var activeIndex = -1;
        for (var i = 0; i < pages.Count; i++)
        {
            if (pages[i].PageId == model.ActivePageId)
            {
                activeIndex = i;
                break;
            }
        }

        if (activeIndex < 0)
        {
            return;
        }

        // Clamped to the valid range. With 5 pages, active index 4 and direction +1, the target
        // stays 4. With active index 0 and direction -1, it stays 0.
        var target = Math.Max(0, Math.Min(pages.Count - 1, activeIndex + direction));
        model.SwitchToIndex(target);
    }

    /// <summary>
    /// Model events may be raised outside the renderer's synchronization context, so the re-render
    /// is marshalled through InvokeAsync.
    /// </summary>
    private void OnModelChanged() => InvokeAsync(StateHasChanged);

    private void OnLocaleChanged() => InvokeAsync(StateHasChanged);

    private void OnModelEditModeChanged(bool value)
    {
        // Skips notifying the parent while OnParametersSet applies the parent's own value.
        if (_suppressEditCallback)
        {
            return;
        }

        // Keeps the local parameter in step with the model. Otherwise the comparison in
        // OnParametersSet would see a mismatch on the next pass and revert the model.
        EditMode = value;
        if (EditModeChanged.HasDelegate)
        {
            // Fire-and-forget, because this handler is synchronous. Exceptions from the parent's
            // callback are not observed here.
            _ = EditModeChanged.InvokeAsync(value);
        }
    }

    private void OpenGallery() => _galleryOpen = true;

    /// <summary>Opens the widget gallery programmatically.</summary>
    public void OpenWidgetGallery()
    {
        _galleryOpen = true;
        StateHasChanged();
    }

    private async Task HandleRotate()
    {
        if (_model is null)
        {
            return;
        }

        if (_primaryPage is not null)
        {
            // The page state is captured before Rotate changes the model.
            await _primaryPage.FlipCaptureAsync();
        }

        _model.Rotate();
    }

    /// <summary>Adds the picked widget to the desktop and closes the gallery.</summary>
    private void OnGalleryPick(string definitionId)
    {
        // The gallery closes even when the model is null and nothing is added.
        _model?.AddWidget(definitionId);
        _galleryOpen = false;
    }

    /// <summary>
    /// Moves the stage rail to another edge. The splitter handle is detached here
    /// and re-wired by the next OnAfterRenderAsync.
    /// </summary>
    private void SetRailPlacement(SxRailPlacement placement)
    {
        // Same placement: no re-render and the splitter wiring is kept.
        if (_railPlacement == placement)
        {
            return;
        }

        _railPlacement = placement;
        // The divider moves to another edge and becomes a new element, so it must be wired again.
        _splitterAttached = false;
        StateHasChanged();
    }

    private void ToggleRailCollapsed()
    {
        _railCollapsed = !_railCollapsed;
        // Collapsing hides the divider and expanding recreates it, so the splitter must be wired
        // again either way.
        _splitterAttached = false;
        StateHasChanged();
    }

    /// <summary>The stage rail exists when a placement is set and the model shows a page rail without preferring in-surface dots.</summary>
    private bool HasRail => _railPlacement != SxRailPlacement.None && _model?.ShowPageRail == true && _model?.PrefersInSurfaceDots != true;

    /// <summary>The floating rail toolbar shows when no rail placement is set, the toolbar is not relocated to the nav bar and the model shows a page rail.</summary>
    private bool ShowFloatbar => ShowRailToolbar && !RelocateToNavBar
        && _railPlacement == SxRailPlacement.None && _model?.ShowPageRail == true;
    private bool RailVertical => _railPlacement is SxRailPlacement.Left or SxRailPlacement.Right;
    private bool RailBefore => _railPlacement is SxRailPlacement.Left or SxRailPlacement.Top;

    /// <summary>The splitter between content and rail; hidden while the rail is collapsed.</summary>
    private bool ShowDivider => HasRail && !_railCollapsed;
    private string DividerClass() => CombineClass(
        "sx-desktop__divider",
        RailVertical ? "sx-desktop__divider--vertical" : "sx-desktop__divider--horizontal");
    /// <summary>
    /// Lower-cased placement name, matched by the splitter script through data-side.
    /// </summary>
    private string DividerSide() => _railPlacement.ToString().ToLowerInvariant();
    private string RailZoneClass() => CombineClass(
        "sx-desktop__railzone",
        RailVertical ? "sx-desktop__railzone--vertical" : "sx-desktop__railzone--horizontal",
        _railCollapsed ? "sx-desktop__railzone--collapsed" : null);

    /// <summary>Modifier classes for the viewport box: the sizing mode and the layout mode.</summary>
    private string ViewportModeClass()
    {
        if (_model is null)
        {
            // Defaults used before the model exists.
            return "sx-desktop__viewport--fill sx-desktop__viewport--vscroll";
        }

        var sizing = _model.SizeMode == SxDesktopSizeMode.Canvas ? "sx-desktop__viewport--canvas" : "sx-desktop__viewport--fill";
        // Any mode other than the two scroll modes renders as paged.
        var layout = _model.ResolvedLayoutMode switch
        {
            SxDesktopLayoutMode.HorizontalScroll => "sx-desktop__viewport--hscroll",
            SxDesktopLayoutMode.VerticalScroll => "sx-desktop__viewport--vscroll",
            _ => "sx-desktop__viewport--paged",
        };
        return sizing + " " + layout;
    }

    /// <summary>
    /// Padding on the native surface that clears the in-surface dots band on its edge.
    /// Empty when no band reserves space.
    /// </summary>
    private string NativeStyle()
    {
        var model = _model;
        // No padding unless the band is positive. The edge name becomes the CSS side, as in
        // padding-bottom.
        return model is not null && model.InSurfaceDotsBand > 0
            ? $"padding-{model.InSurfaceDotsEdge}:{Px(model.InSurfaceDotsBand)}px;"
            : string.Empty;
    }

    /// <summary>
    /// Scaled-box dimensions on the canvas branch: the canvas at the fitted scale;
    /// empty in fill mode.
    /// </summary>
    private string ScaleBoxStyle()
    {
        var model = _model;
        // Fill mode sizes to the viewport, so no explicit box is set.
        return model is null || model.SizeMode == SxDesktopSizeMode.Fill
            ? string.Empty
            : $"width:{Px(model.CanvasWidth * model.Scale)}px;height:{Px(model.CanvasHeight * model.Scale)}px;";
    }

    /// <summary>The device frame draws only on canvas sizing and only when the model shows it.</summary>
    private bool ShowChrome => _model is { ShowDeviceFrame: true, SizeMode: SxDesktopSizeMode.Canvas };

    /// <summary>
    /// Canvas scaler: the canvas in logical units at the model's fitted scale, with a
    /// frame border when the device frame shows and padding for the safe insets and
    /// the in-surface dots band.
    /// </summary>
    private string ScalerStyle()
    {
        var model = _model;
        if (model is null || model.SizeMode == SxDesktopSizeMode.Fill)
        {
            return string.Empty;
        }

        var scale = model.Scale.ToString("0.####", CultureInfo.InvariantCulture);
        var showFrame = model.ShowDeviceFrame;
        var frameStroke = showFrame ? "var(--sx-color-neutral-stroke-1)" : "transparent";
        var cornerRadius = showFrame ? model.ActiveCornerRadius : 0;
        // The dots band adds to the padding on its single edge only.
        var band = model.InSurfaceDotsBand;
        var edge = model.InSurfaceDotsEdge;
        // Each side is the base spacing plus its safe inset. Only the dots edge also gets the
        // band: with SafeBottom 20, band 24 and edge "bottom", the bottom is
        // calc(var(--sx-spacing-md, 0px) + 44px).
        var top = $"calc(var(--sx-spacing-md, 0px) + {Px(model.SafeTop + (edge == "top" ? band : 0))}px)";
        var right = $"calc(var(--sx-spacing-md, 0px) + {Px(model.SafeRight + (edge == "right" ? band : 0))}px)";
        var bottom = $"calc(var(--sx-spacing-md, 0px) + {Px(model.SafeBottom + (edge == "bottom" ? band : 0))}px)";
        var left = $"calc(var(--sx-spacing-md, 0px) + {Px(model.SafeLeft + (edge == "left" ? band : 0))}px)";
        // The box keeps its logical canvas size and is scaled visually from the top-left corner.
        // ScaleBoxStyle reserves the scaled footprint in layout.
        return $"width:{Px(model.CanvasWidth)}px;height:{Px(model.CanvasHeight)}px;transform:scale({scale});transform-origin:top left;" +
               $"border:1px dashed {frameStroke};border-radius:{Px(cornerRadius)}px;" +
               $"padding:{top} {right} {bottom} {left};";
    }

    /// <summary>
    /// CSS number formatting: invariant culture and at most two decimals, so 12.345 becomes "12.35"
    /// and 10 becomes "10".
    /// </summary>
    private static string Px(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private string GetClass() => CombineClass(
        "sx-desktop",
        RailVertical ? "sx-desktop--rail-vertical" : "sx-desktop--rail-horizontal",
        _model?.EditMode == true ? "sx-desktop--editing" : null);

    public async ValueTask DisposeAsync()
    {
        L.Changed -= OnLocaleChanged;
        try
        {
            if (_module is not null)
            {
                // Paging is detached before the viewport, and the module is disposed only after
                // both script calls.
                if (_pagingAttached)
                {
                    await _module.InvokeVoidAsync("detachPaging", _viewportRef);
                }

                await _module.InvokeVoidAsync("detachViewport", _viewportRef);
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
            // Disposed in finally so the .NET reference is released even when the circuit is gone
            // or a script call fails.
            _dotNetRef?.Dispose();
        }

        // Model events are unsubscribed before the model is disposed, so a Changed raised during
        // disposal does not re-render a disposed component.
        if (_model is not null)
        {
            _model.Changed -= OnModelChanged;
            _model.EditModeChanged -= OnModelEditModeChanged;
            await _model.DisposeAsync();
        }
    }
}

/*
 * Renders a two-panel resizable layout: an outer div carrying size limits and flags as data-
 * attributes, plus the position as a CSS variable; two panel divs whose flex styles come from
 * explicit sizes or the percentage Position; and a separator bar between them. After a render it
 * calls the script function sx_splitter.init with the container id and a DotNetObjectReference
 * whenever the id, orientation or reverse flag differs from the last successful init. Script then
 * calls UpdatePosition, which stores the position, raises PositionChanged and possibly
 * PanelSizesChanged, and decides whether to re-render. DisposeAsync flags the instance as
 * disposed, asks script to clean up and releases the reference.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

#pragma warning disable BL0005
/// <summary>
/// Splitter — draggable divider between two panels.
/// Supports Horizontal / Vertical orientation, appearance presets,
/// bar visibility / gap controls, a bar double-click callback, and
/// JS interop that reports position changes back to .NET.
/// </summary>
public class SxSplitter : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Supplies the default aria-label when AriaLabel is not set.
    /// </summary>
    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter] public RenderFragment? Panel1 { get; set; }
    [Parameter] public RenderFragment? Panel2 { get; set; }

    [Parameter] public StackOrientation Orientation { get; set; } = StackOrientation.Horizontal;
    [Parameter] public SplitterAppearance Appearance { get; set; } = SplitterAppearance.Bar;
    [Parameter] public bool BarVisible { get; set; }
    [Parameter] public bool ShowHandleWhenInactive { get; set; }
    [Parameter] public ControlSize BarGapSize { get; set; } = ControlSize.None;
    [Parameter] public SplitterGapSides BarGapSides { get; set; } = SplitterGapSides.Both;
    [Parameter] public bool Reverse { get; set; }

    [Parameter] public double Position { get; set; } = 50;
    [Parameter] public EventCallback<double> PositionChanged { get; set; }
    [Parameter] public bool UpdatePositionWhileDragging { get; set; } = true;

    [Parameter] public string? Panel1Size { get; set; }
    [Parameter] public string? Panel2Size { get; set; }
    [Parameter] public string? Panel1MinSize { get; set; }
    [Parameter] public string? Panel2MinSize { get; set; }
    [Parameter] public string? Panel1MaxSize { get; set; }
    [Parameter] public string? Panel2MaxSize { get; set; }

    [Parameter] public string? AriaLabel { get; set; }

    [Parameter] public EventCallback<SxSplitterBarDoubleClickEventArgs> OnBarDoubleClick { get; set; }
    [Parameter] public EventCallback<SxSplitterPanelSizesChangedEventArgs> PanelSizesChanged { get; set; }

    /// <summary>
    /// Created on the first after-render and reused for every re-init; disposed in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<SxSplitter>? _objRef;
    private bool _isDisposed;
    /// <summary>
    /// Values from the last successful sx_splitter.init call. They start null, so the first render
    /// always triggers an init.
    /// </summary>
    private string? _initializedId;
    private StackOrientation? _initializedOrientation;
    private bool? _initializedReverse;
    /// <summary>
    /// Cached so that a generated id stays the same across renders.
    /// </summary>
    private string? _generatedId;

    /// <summary>
    /// An explicit Id wins. Otherwise the id is "sx-splt-" plus the first 8 hex digits of a GUID,
    /// computed once. The same value reaches init, forceCleanup and the DOM, so script can find the
    /// element.
    /// </summary>
    private string EffectiveId =>
        !string.IsNullOrEmpty(Id)
            ? Id!
            : (_generatedId ??= "sx-splt-" + Guid.NewGuid().ToString("N")[..8]);

    private string EffectiveAriaLabel =>
        AriaLabel ?? L["Splitter.ResizePanels"];

    /// <summary>
    /// Line, Pill and Invisible collapse to the Line visual. Every other appearance, including the
    /// default Bar, gets a Handle child element inside the bar.
    /// </summary>
    private SplitterBarVisual ResolvedAppearance =>
        Appearance is SplitterAppearance.Line    or
                      SplitterAppearance.Pill    or
                      SplitterAppearance.Invisible
            ? SplitterBarVisual.Line
            : SplitterBarVisual.Handle;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", EffectiveId);
        builder.AddAttribute(2, "class", GetClass());
        builder.AddAttribute(3, "style", GetStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddAttribute(5, "data-panel1-size", Panel1Size);
        builder.AddAttribute(6, "data-panel2-size", Panel2Size);
        builder.AddAttribute(7, "data-panel1-min", Panel1MinSize);
        builder.AddAttribute(8, "data-panel2-min", Panel2MinSize);
        builder.AddAttribute(9, "data-panel1-max", Panel1MaxSize);
        builder.AddAttribute(10, "data-panel2-max", Panel2MaxSize);
        builder.AddAttribute(11, "data-reverse", BoolAttr(Reverse));
        builder.AddAttribute(12, "data-update-position-while-dragging", BoolAttr(UpdatePositionWhileDragging));
        builder.AddMultipleAttributes(13, AdditionalAttributes);

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "sx-splitter-panel sx-splitter-panel-1");
        builder.AddAttribute(16, "style", GetPanel1Style());
        builder.AddContent(17, Panel1);
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", GetBarClass());
        builder.AddAttribute(20, "role", "separator");
        builder.AddAttribute(21, "aria-label", EffectiveAriaLabel);
        builder.AddAttribute(22, "aria-orientation", GetAriaOrientation());
        builder.AddAttribute(23, "aria-valuemin", "0");
        builder.AddAttribute(24, "aria-valuemax", "100");
        // Invariant culture keeps a value such as 33.5 from being written as "33,5" under other
        // cultures. The same applies to the CSS variable in GetStyle.
        builder.AddAttribute(25, "aria-valuenow", Position.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(26, "tabindex", "0");
        builder.AddAttribute(27, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleBarDoubleClick));
        // The double-click's browser default action is cancelled, and the event is stopped from
        // bubbling to ancestor handlers.
        builder.AddEventPreventDefaultAttribute(28, "ondblclick", true);
        builder.AddEventStopPropagationAttribute(29, "ondblclick", true);
        if (ResolvedAppearance == SplitterBarVisual.Handle)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "sx-splitter-handle");
            builder.AddAttribute(32, "aria-hidden", "true");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "sx-splitter-panel sx-splitter-panel-2");
        builder.AddAttribute(35, "style", GetPanel2Style());
        builder.AddContent(36, Panel2);
        builder.CloseElement();

        builder.CloseElement();
    }

    private string GetClass()
    {
        // Orientation is lowercased, e.g. "sx-splitter--vertical". BarVisible and
        // ShowHandleWhenInactive each always emit one of two opposite classes, so the stylesheet
        // can target either state.
        return CombineClass(
            "sx-splitter",
            $"sx-splitter--{Orientation.ToString().ToLower()}",
            Reverse ? "sx-splitter--reverse" : null,
            BarVisible ? "sx-splitter--bar-visible" : "sx-splitter--bar-hidden",
            ShowHandleWhenInactive ? "sx-splitter--inactive-handle-visible" : "sx-splitter--inactive-handle-hidden",
            $"sx-splitter--bar-gap-{BarGapSides.ToString().ToLowerInvariant()}");
    }

    private string GetStyle()
    {
        return CombineStyle(
            $"--sx-splitter-pos: {Position.ToString(CultureInfo.InvariantCulture)}%;",
            "--sx-splitter-gap-size: " + ResolveBarGapSize() + ";");
    }

    /// <summary>
    /// Adds the declared appearance only when it differs from the resolved visual. Pill gives
    /// "sx-splitter-bar sx-splitter-bar--line sx-splitter-bar--pill", Bar gives "... --handle
    /// --bar", and Line gives only "sx-splitter-bar sx-splitter-bar--line".
    /// </summary>
    private string GetBarClass()
    {
        var resolved = "sx-splitter-bar--" + ResolvedAppearance.ToString().ToLower();
        var declared = "sx-splitter-bar--" + Appearance.ToString().ToLower();
        return string.Join(" ", new[]
        {
            "sx-splitter-bar",
            resolved,
            (declared == resolved) ? null : declared
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    private string GetAriaOrientation()
    {
        // A horizontal splitter sizes its panels by width, so they sit side by side and the
        // separator runs vertically; the ARIA orientation is therefore the opposite of
        // Orientation.
        return Orientation == StackOrientation.Horizontal
            ? "vertical" : "horizontal";
    }

    /// <summary>
    /// Precedence: Panel1Size fixes panel 1. Otherwise, if only Panel2Size is set, panel 1 flexes
    /// into the remaining space. Otherwise Position applies, e.g. Position 30 in horizontal
    /// orientation gives "flex: 0 0 30%" and "width: 30%".
    /// </summary>
    private string GetPanel1Style()
    {
        var styles = new System.Collections.Generic.List<string>();
        var axisSizeProperty = GetAxisSizeProperty();

        if (!string.IsNullOrWhiteSpace(Panel1Size))
        {
            styles.Add($"flex: 0 0 {Panel1Size}");
            styles.Add($"{axisSizeProperty}: {Panel1Size}");
        }
        else if (!string.IsNullOrWhiteSpace(Panel2Size))
        {
            styles.Add("flex: 1 1 0");
        }
        else
        {
            var position = Position.ToString(CultureInfo.InvariantCulture);
            styles.Add($"flex: 0 0 {position}%");
            styles.Add($"{axisSizeProperty}: {position}%");
        }

        AddPanelConstraints(styles, Panel1MinSize, Panel1MaxSize);
        return CombineStyle(styles.ToArray());
    }

    /// <summary>
    /// Panel 2 is either fixed by Panel2Size or grows into whatever panel 1 leaves. Position never
    /// sizes it directly.
    /// </summary>
    private string GetPanel2Style()
    {
        var styles = new System.Collections.Generic.List<string>();
        var axisSizeProperty = GetAxisSizeProperty();

        if (!string.IsNullOrWhiteSpace(Panel2Size))
        {
            styles.Add($"flex: 0 0 {Panel2Size}");
            styles.Add($"{axisSizeProperty}: {Panel2Size}");
        }
        else
        {
            styles.Add("flex: 1 1 0");
        }

        AddPanelConstraints(styles, Panel2MinSize, Panel2MaxSize);
        return CombineStyle(styles.ToArray());
    }

    private string GetAxisSizeProperty()
    {
        return Orientation == StackOrientation.Horizontal
            ? "width"
            : "height";
    }

    /// <summary>
    /// Limits go on the min/max property of the sizing axis. Null or whitespace values add nothing.
    /// </summary>
    private void AddPanelConstraints(System.Collections.Generic.List<string> styles, string? minSize, string? maxSize)
    {
        var minProperty    = Orientation == StackOrientation.Horizontal ? "min-width"  : "min-height";
        var maxProperty    = Orientation == StackOrientation.Horizontal ? "max-width"  : "max-height";

        if (!string.IsNullOrWhiteSpace(minSize))
        {
            styles.Add($"{minProperty}: {minSize}");
        }

        if (!string.IsNullOrWhiteSpace(maxSize))
        {
            styles.Add($"{maxProperty}: {maxSize}");
        }
    }

    private static string BoolAttr(bool value) => value ? "true" : "false";

    /// <summary>
    /// Maps the gap size onto spacing variables. None, the default, and any unlisted size give
    /// "0px".
    /// </summary>
    private string ResolveBarGapSize()
    {
        return BarGapSize switch
        {
            ControlSize.XSmall => "var(--sx-spacing-xxs)",
            ControlSize.Small  => "var(--sx-spacing-xs)",
            ControlSize.Medium => "var(--sx-spacing-sm)",
            ControlSize.Large  => "var(--sx-spacing-md)",
            ControlSize.XLarge => "var(--sx-spacing-lg)",
            _                  => "0px"
        };
    }

    private async Task HandleBarDoubleClick(MouseEventArgs args)
    {
        // Ignores double-clicks that arrive after disposal has started.
        if (_isDisposed)
            return;

        // Selection is cleared before the owner's callback, and cleared again after it has
        // finished in case any selection remains.
        await ClearSelectionAsync();

        if (OnBarDoubleClick.HasDelegate)
        {
            await OnBarDoubleClick.InvokeAsync(new SxSplitterBarDoubleClickEventArgs
            {
                Position = Position,
                Orientation = Orientation,
                Panel1Size = Panel1Size,
                Panel2Size = Panel2Size,
                MouseEventArgs = args
            });
        }

        await ClearSelectionAsync();
    }

    private async Task ClearSelectionAsync()
    {
        // Any interop failure is swallowed, so a double-click never throws when the connection to
        // the browser is gone.
        try { await JS.InvokeVoidAsync("sx_splitter.clearSelection"); }
        catch { /* circuit may be disconnected */ }
    }

    [JSInvokable]
    public async Task UpdatePosition(double newPosition, double panel1Size = double.NaN, double panel2Size = double.NaN)
    {
        if (_isDisposed)
            return;

        Position = newPosition;
        await PositionChanged.InvokeAsync(Position);

        var hasMeasuredPanelSize = NumberIsFinite(panel1Size) || NumberIsFinite(panel2Size);
        var hasConfiguredSplitSize = !string.IsNullOrWhiteSpace(Panel1Size) || !string.IsNullOrWhiteSpace(Panel2Size);
        // Example: Panel1Size "200px", script reports panel1Size 240 and PanelSizesChanged is
        // bound, so the owner is expected to render and StateHasChanged is skipped. With NaN sizes
        // or no configured size, the local re-render still runs.
        var ownerWillRenderMeasuredPanelSize = hasMeasuredPanelSize && hasConfiguredSplitSize && PanelSizesChanged.HasDelegate;

        if (hasMeasuredPanelSize && PanelSizesChanged.HasDelegate)
        {
            await PanelSizesChanged.InvokeAsync(new SxSplitterPanelSizesChangedEventArgs
            {
                Position = Position,
                Orientation = Orientation,
                Panel1Size = panel1Size,
                Panel2Size = panel2Size,
                ConfiguredPanel1Size = Panel1Size,
                ConfiguredPanel2Size = Panel2Size
            });
        }

        // When a measured size is present the owner callback is expected to
        // fully render the new position and sizes. Otherwise re-render here so
        // position-only sections keep the pre-existing behavior.
        if (!ownerWillRenderMeasuredPanelSize)
        {
            StateHasChanged();
        }
    }

    /// <summary>
    /// NaN and both infinities count as "not measured".
    /// </summary>
    private static bool NumberIsFinite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_isDisposed)
            return;

        // A single reference is reused for every init, so script callbacks keep reaching this
        // instance after a re-init.
        _objRef ??= DotNetObjectReference.Create(this);

        // Re-init when the container id or any structural state changes so the
        // JS layer can attach to the new DOM node. Runs on every render so
        // callers can swap orientation or reverse without changing ids.
        if (_initializedId != EffectiveId
            || _initializedOrientation != Orientation
            || _initializedReverse != Reverse)
        {
            try
            {
                await JS.InvokeVoidAsync(
                    "sx_splitter.init",
                    EffectiveId,
                    _objRef,
                    (int)Orientation,
                    Reverse);

                // Recorded only after init succeeds, so a failed call is retried after the next
                // render.
                _initializedId          = EffectiveId;
                _initializedOrientation = Orientation;
                _initializedReverse     = Reverse;
            }
            catch
            {
                // Circuit may be disconnected.
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Set first, so UpdatePosition and HandleBarDoubleClick calls that arrive during cleanup
        // return at once.
        _isDisposed = true;

        try
        {
            // Uses EffectiveId, the same id given to init, so script releases the matching element
            // state before the .NET reference is disposed.
            await JS.InvokeVoidAsync("sx_splitter.forceCleanup", EffectiveId);
        }
        catch
        {
            // Circuit may already be gone.
        }

        _objRef?.Dispose();
    }

    /// <summary>
    /// Lowercased into the bar's resolved class name; also decides whether the handle element is
    /// rendered.
    /// </summary>
    private enum SplitterBarVisual
    {
        Handle = 0,
        Line = 1
    }
}
#pragma warning restore BL0005

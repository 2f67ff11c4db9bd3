/*
 * Renders one desktop page as a CSS grid. The root div carries layout data attributes and CSS
 * variables, and each widget in the page becomes one keyed SxWidget tile placed from its size
 * clamped to the current column count; outside preview a peek dialog follows, driven by
 * _peekWidget. On the primary interactive page, OnAfterRenderAsync imports a JS module once,
 * attaches the grid with a .NET callback reference, and plays a flip whenever RotationTick changes
 * after first render. JS then calls the JSInvokable methods to move, reflow or resize widgets,
 * switch pages or toggle edit mode on the shared SxDesktopModel. DisposeAsync detaches the grid
 * and disposes the module before releasing the callback reference.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Desktop;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// One page of the desktop: a responsive grid of widgets plus the peek dialog.
/// Also used with <see cref="IsPreview"/> by the settings widget to render a
/// faithful miniature of the desktop outside the edit-mode screen.
/// </summary>
public class SxDesktopPage : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Added as a valueless attribute on each element this class opens directly, so the package's
    /// scoped CSS selectors match them.
    /// </summary>
    private const string CssScope = "brinorex-blazor";

    /// <summary>
    /// Filled by AddElementReferenceCapture during rendering, so it only points at a real element
    /// after the first render; that is why every JS call using it runs from OnAfterRenderAsync or
    /// later.
    /// </summary>
    private ElementReference _gridRef;
    /// <summary>
    /// Stays null until the first render of a primary, non-preview page, so FlipCaptureAsync and
    /// DisposeAsync do nothing with JS before then.
    /// </summary>
    private IJSObjectReference? _module;
    private DotNetObjectReference<SxDesktopPage>? _dotNetRef;
    /// <summary>
    /// Makes attachGrid run at most once per component instance, even if a later render reports
    /// firstRender again.
    /// </summary>
    private bool _attached;
    /// <summary>
    /// -1 is only a start value; the first render overwrites it with RotationTick, so only later
    /// changes trigger a flip.
    /// </summary>
    private int _lastRotationTick = -1;

    [Inject] private IServiceProvider Services { get; set; } = null!;

    [Inject] private NavigationManager Nav { get; set; } = null!;

    [Inject] private IBrinoRexLocalizer L { get; set; } = null!;

    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Parameter] [EditorRequired] public SxDesktopModel Model { get; set; } = null!;

    [Parameter] [EditorRequired] public DesktopPageState Page { get; set; } = null!;

    /// <summary>The designated page that owns touch/keyboard JS interop.</summary>
    [Parameter] public bool IsPrimary { get; set; } = true;

    /// <summary>Renders as a non-interactive miniature (settings widget preview).</summary>
    [Parameter] public bool IsPreview { get; set; }

    /// <summary>
    /// Renders widgets as their static miniature snapshots instead of their
    /// live content, e.g. while the desktop is offscreen or frozen by power
    /// management. Only applies to widget tiles in non-interactive
    /// (<see cref="IsPreview"/>) surfaces.
    /// </summary>
    [Parameter] public bool ForceStatic { get; set; }
    /// <summary>
    /// Read only in UseSnapshot, where a Light preview policy shows live content when this is true
    /// and a snapshot when it is false.
    /// </summary>
    [Parameter] public bool IsPeek { get; set; }

    /// <summary>True while the desktop is in edit mode (subtly emphasises the grid).</summary>
    [Parameter] public bool EditMode { get; set; }

    /// <summary>
    /// Monotonic counter bumped by the shell when this page's visibility
    /// changes. Each change after the first render plays one flip on this
    /// surface; the value seen at first render never animates. Ignored in
    /// <see cref="IsPreview"/>.
    /// </summary>
    [Parameter] public int RotationTick { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", GetClass());
        builder.AddAttribute(2, "role", "group");
        // A page without a title gets the localized generic page label.
        builder.AddAttribute(3, "aria-label", Page.Title ?? L["SxDesktop.Page"]);
        builder.AddAttribute(4, "data-sx-interaction-map-control", "desktop-grid");
        builder.AddAttribute(5, "data-sx-interaction-map-label", "Desktop grid");
        builder.AddAttribute(6, "data-sx-desktop-page-id", Page.PageId);
        // Casting to object picks the general AddAttribute overload for these non-string values.
        builder.AddAttribute(7, "data-sx-desktop-layout-mode", (object)Model.LayoutMode);
        builder.AddAttribute(8, "data-sx-desktop-resolved-layout-mode", (object)Model.ResolvedLayoutMode);
        builder.AddAttribute(9, "data-sx-desktop-flow-axis", DesktopFlowAxis);
        builder.AddAttribute(10, "data-sx-desktop-columns", (object)Columns);
        builder.AddAttribute(11, "data-sx-desktop-rows", (object)Model.RowsPerPage);
        builder.AddAttribute(12, "style", GridStyle());
        builder.AddAttribute(13, CssScope);
        builder.AddElementReferenceCapture(14, value => _gridRef = value);

        // A preview of an empty page renders the bare grid with no empty-state message.
        if (Page.Widgets.Count == 0 && !IsPreview)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "sx-desktop-page__empty");
            builder.AddAttribute(17, CssScope);
            builder.OpenComponent<SxTypography>(18);
            builder.AddComponentParameter(19, "Variant", TypographyVariant.Body);
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(content => content.AddContent(21, L["SxDesktop.Empty"])));
            builder.CloseComponent();
            builder.CloseElement();
        }

        foreach (var widget in Page.Widgets)
            RenderWidget(builder, widget);

        // The grid is closed before the peek dialog opens, so the dialog is a sibling of the grid
        // and never becomes a grid item.
        builder.CloseElement();

        // IsOpen is derived from _peekWidget; closing the dialog reports false through
        // OnPeekOpenChanged, which clears the field and closes it on the next render.
        if (!IsPreview)
        {
            builder.OpenComponent<SxWidgetPeek>(78);
            builder.AddComponentParameter(79, "IsOpen", _peekWidget is not null);
            builder.AddComponentParameter(80, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, OnPeekOpenChanged));
            builder.AddComponentParameter(81, "Definition", _peekWidget is null ? null : Model.Resolve(_peekWidget));
            builder.AddComponentParameter(82, "InstanceId", _peekWidget?.InstanceId);
            builder.AddComponentParameter(83, "Settings", _peekWidget?.Settings);
            builder.CloseComponent();
        }
    }

    /// <summary>One widget tile on the grid, with its chrome, toolbars and content.</summary>
    private void RenderWidget(RenderTreeBuilder builder, WidgetInstance widget)
    {
        // Resolve can return null for an unknown definition; the tile still renders, with the
        // missing-widget placeholder as content and no expand or open-page actions.
        var def = Model.Resolve(widget);
        // Expanding is offered when a full page exists or the expanded size differs from the
        // current one; for example, with no route and ExpandedSize equal to widget.Size there is
        // nothing to expand into.
        var canExpand = !IsPreview && def is not null
            && (!string.IsNullOrEmpty(def.FullPageRoute) || !(def.ExpandedSize == widget.Size));
        var canOpenPage = !IsPreview && def is not null && !string.IsNullOrEmpty(def.FullPageRoute);
        var pageRoute = def?.FullPageRoute;
        // The declared size is clamped to the live column count, then FromSpan maps the clamped
        // span back to a WidgetSize, keeping the declared size when no size matches that span.
        var span = widget.Size.ClampTo(Columns);
        var renderSize = WidgetSizeExtensions.FromSpan(span.Columns, span.Rows) ?? widget.Size;
        var renderContext = new WidgetInstanceContext(widget.InstanceId, renderSize, widget.Settings, IsPreview);
        // The localized definition name wins, then the instance's own name, then the raw
        // definition id.
        var displayName = def?.GetDisplayName(L) ?? widget.DisplayName ?? widget.DefinitionId;
        var showTitle = def is not null && def.ShowChromeTitle;

        builder.OpenComponent<SxWidget>(22);
        builder.AddComponentParameter(23, "InstanceId", widget.InstanceId);
        builder.AddComponentParameter(24, "Size", widget.Size);
        builder.AddComponentParameter(25, "HeaderText", showTitle ? displayName : null);
        builder.AddComponentParameter(26, "Header", showTitle ? WidgetHeader(def!, displayName, renderContext) : null);
        builder.AddComponentParameter(27, "Actions", def?.RenderActions?.Invoke(renderContext));
        builder.AddComponentParameter(28, "LeftToolbar", def?.RenderLeftToolbar?.Invoke(renderContext));
        builder.AddComponentParameter(29, "RightToolbar", def?.RenderRightToolbar?.Invoke(renderContext));
        builder.AddComponentParameter(30, "BottomToolbar", def?.RenderBottomToolbar?.Invoke(renderContext));
        builder.AddComponentParameter(31, "ReserveTopToolbarSpace", def?.ReserveTopToolbarSpace ?? false);
        builder.AddComponentParameter(32, "ReserveLeftToolbarSpace", def?.ReserveLeftToolbarSpace ?? false);
        builder.AddComponentParameter(33, "ReserveRightToolbarSpace", def?.ReserveRightToolbarSpace ?? false);
        builder.AddComponentParameter(34, "ReserveBottomToolbarSpace", def?.ReserveBottomToolbarSpace ?? false);
        builder.AddComponentParameter(35, "ShowRightToolbarDivider", def?.ShowRightToolbarDivider ?? true);
        builder.AddComponentParameter(36, "Menu", def?.RenderMenu?.Invoke(renderContext));
        builder.AddComponentParameter(37, "ShowChrome", !IsPreview);
        builder.AddComponentParameter(38, "EditMode", EditMode && !IsPreview);
        builder.AddComponentParameter(39, "SupportedSizes", def is null ? null : Model.ValidSizes(def));
        // No in-place resize sizes are offered while editing or for an unknown definition.
        builder.AddComponentParameter(40, "ResizeEnabledSizes", def is null || EditMode ? null : Model.InPlaceResizeSizes(widget, def));
        builder.AddComponentParameter(41, "CanExpand", canExpand);
        // Each lambda captures its own widget from the loop, so every tile's callbacks act on that
        // tile's instance.
        builder.AddComponentParameter(42, "OnExpand", EventCallback.Factory.Create(this, () => OpenPeek(widget)));
        builder.AddComponentParameter(43, "CanOpenPage", canOpenPage);
        // The callback is built for every tile, but the route is only used when canOpenPage is
        // true, and OpenFullPageAsync also returns early on an empty route.
        builder.AddComponentParameter(44, "OnOpenPage", EventCallback.Factory.Create(this, () => OpenFullPageAsync(pageRoute!)));
        builder.AddComponentParameter(45, "AriaLabel", displayName);
        builder.AddComponentParameter(46, "Style", Placement(widget));
        builder.AddComponentParameter(47, "data-sx-interaction-map-control", "widget");
        builder.AddComponentParameter(48, "data-sx-interaction-map-label", displayName);
        builder.AddComponentParameter(49, "data-sx-widget-definition-id", widget.DefinitionId);
        builder.AddComponentParameter(50, "data-sx-widget-display-name", displayName);
        builder.AddComponentParameter(51, "data-sx-widget-column", widget.Column);
        builder.AddComponentParameter(52, "data-sx-widget-row", widget.Row);
        builder.AddComponentParameter(53, "data-sx-widget-page-id", Page.PageId);
        builder.AddComponentParameter(54, "data-sx-widget-w", span.Columns);
        builder.AddComponentParameter(55, "data-sx-widget-h", span.Rows);
        builder.AddComponentParameter(56, "data-sx-widget-resize-spans", def is null ? null : ResizeSpans(def));
        builder.AddComponentParameter(57, "OnClose", EventCallback.Factory.Create(this, () => Model.RemoveWidget(widget.InstanceId)));
        builder.AddComponentParameter(58, "OnResize", EventCallback.Factory.Create<WidgetSize>(this, size => Model.ResizeWidget(widget.InstanceId, size)));
        // Content follows three cases in order: a placeholder with the name for an unknown
        // definition, a static icon-and-name snapshot when UseSnapshot says so, otherwise the
        // definition's live render.
        builder.AddAttribute(59, "ChildContent", (RenderFragment)(content =>
        {
            if (def is null)
            {
                content.OpenElement(60, "div");
                content.AddAttribute(61, "class", "sx-widget__missing");
                content.AddAttribute(62, CssScope);
                content.OpenComponent<SxTypography>(63);
                content.AddComponentParameter(64, "Variant", TypographyVariant.Body);
                content.AddAttribute(65, "ChildContent", (RenderFragment)(text => text.AddContent(66, displayName)));
                content.CloseComponent();
                content.CloseElement();
                return;
            }

            if (UseSnapshot(widget, def))
            {
                content.OpenElement(67, "div");
                content.AddAttribute(68, "class", "sx-widget__snapshot");
                content.AddAttribute(69, CssScope);
                content.OpenComponent<SxIcon>(70);
                content.AddComponentParameter(71, "Name", def.Icon ?? "table-cells");
                content.AddComponentParameter(72, "Size", IconSize.Size24);
                content.CloseComponent();
                content.AddMarkupContent(73, "\n                    ");
                content.OpenElement(74, "span");
                content.AddAttribute(75, CssScope);
                content.AddContent(76, displayName);
                content.CloseElement();
                content.CloseElement();
                return;
            }

            content.AddContent(77, def.Render(renderContext));
        }));
        // Keying by InstanceId keeps each tile's component state with its widget when widgets are
        // reordered, added or removed.
        builder.SetKey(widget.InstanceId);
        builder.CloseComponent();
    }

    /// <summary>
    /// Whether this widget renders as its static miniature snapshot rather
    /// than its live content, per <see cref="ForceStatic"/> and its
    /// definition's <see cref="WidgetPreviewPolicy"/>. Always false outside a
    /// non-interactive preview surface.
    /// </summary>
    private bool UseSnapshot(WidgetInstance widget, SxWidgetDefinition def)
    {
        // Interactive pages always render live content, whatever ForceStatic says.
        if (!IsPreview)
            return false;
        if (ForceStatic)
            return true;
        // Snapshot policy is always static in preview; Light is static except inside the peek; any
        // other policy renders live.
        var policy = Model.EffectivePreviewPolicy(widget);
        return policy == WidgetPreviewPolicy.Snapshot
            || (policy == WidgetPreviewPolicy.Light && !IsPeek);
    }

    // The one widget currently raised into the peek dialog (null = closed).
    private WidgetInstance? _peekWidget;

    /// <summary>
    /// Called through an EventCallback bound to this component, so the page re-renders and the peek
    /// dialog opens for this widget.
    /// </summary>
    private void OpenPeek(WidgetInstance widget) => _peekWidget = widget;

    /// <summary>
    /// The standard, uniform widget header: the definition's icon followed by
    /// its display name, rendered at the same small table-cell size. Every
    /// widget's chrome uses this one format (or is hidden entirely via
    /// <see cref="SxWidgetDefinition.ShowChromeTitle"/>); a widget that needs a
    /// heavier header treatment graduates to <see cref="SxWidgetDefinition.RenderHeaderIcon"/>.
    /// The localized <paramref name="displayName"/> wins over the definition's;
    /// it falls back to the latter for previews that render without one.
    /// <see cref="SxWidgetDefinition.RenderHeaderAccessory"/> renders after the
    /// name as a small trailing affordance.
    /// </summary>
    private RenderFragment WidgetHeader(SxWidgetDefinition def, string displayName, WidgetInstanceContext context) => builder =>
    {
        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "sx-widget__heading");
        builder.AddAttribute(86, CssScope);
        // A custom header icon from the definition takes precedence; otherwise a small named icon
        // is drawn only when the icon name is not blank.
        if (def.RenderHeaderIcon is { } headerIcon)
        {
            builder.AddContent(87, headerIcon(context));
        }
        else if (!string.IsNullOrWhiteSpace(def.Icon))
        {
            builder.OpenComponent<SxIcon>(88);
            builder.AddComponentParameter(89, "Name", def.Icon);
            builder.AddComponentParameter(90, "Size", IconSize.Size12);
            builder.AddComponentParameter(91, "Class", "sx-widget__heading-icon");
            builder.CloseComponent();
        }
        builder.OpenComponent<SxTypography>(92);
        builder.AddComponentParameter(93, "Variant", TypographyVariant.Label);
        builder.AddComponentParameter(94, "Class", "sx-widget__heading-text");
        builder.AddAttribute(95, "ChildContent", (RenderFragment)(text => text.AddContent(96, displayName ?? def.DisplayName)));
        builder.CloseComponent();
        if (def.RenderHeaderAccessory is { } headerAccessory)
        {
            builder.OpenElement(97, "span");
            builder.AddAttribute(98, "class", "sx-widget__heading-extra");
            builder.AddAttribute(99, CssScope);
            builder.AddContent(100, headerAccessory(context));
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// "Open the page": navigates to the widget definition's dedicated full
    /// page (<see cref="SxWidgetDefinition.FullPageRoute"/>), never to its
    /// <c>Path</c> settings route. Only offered when the definition has one
    /// (<c>CanOpenPage</c>), so a null/empty route short-circuits unchanged
    /// (and a missing navigation service falls back to a plain one).
    /// </summary>
    private async Task OpenFullPageAsync(string route)
    {
        if (string.IsNullOrEmpty(route))
            return;
        // The optional navigation service is looked up at call time, and the built-in
        // NavigationManager is used when none is registered.
        if (Services.GetService(typeof(ISxNavigationService)) is ISxNavigationService nav)
            await nav.NavigateToAsync(route);
        else
            Nav.NavigateTo(route);
    }

    private void OnPeekOpenChanged(bool open)
    {
        // Only closing is handled here; opening happens through OpenPeek when a tile's expand
        // action fires.
        if (!open)
            _peekWidget = null;
    }

    private int Columns => Model.CurrentColumns;

    /// <summary>
    /// Every layout mode other than horizontal scroll and paged is reported as vertical.
    /// </summary>
    private string DesktopFlowAxis => Model.ResolvedLayoutMode switch
    {
        SxDesktopLayoutMode.HorizontalScroll => "horizontal",
        SxDesktopLayoutMode.Paged => "paged",
        _ => "vertical",
    };

    /// <summary>
    /// When CellWidthPx is zero or negative, no cell-size variables are emitted; the cell variable
    /// reuses the width, not the height.
    /// </summary>
    private string CellStyle =>
        Model.CellWidthPx > 0
            ? $"--sx-desktop-colw:{Px(Model.CellWidthPx)}px;--sx-desktop-rowh:{Px(Model.CellHeightPx)}px;--sx-desktop-cell:{Px(Model.CellWidthPx)}px;"
            : string.Empty;

    /// <summary>
    /// Two decimals at most with invariant culture, so 123.456 becomes "123.46" and 80.0 becomes
    /// "80", always with a dot separator.
    /// </summary>
    private static string Px(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private string GridStyle()
    {
        var scale = Model.Scale.ToString("0.####", CultureInfo.InvariantCulture);
        var cssVars = $"--sx-desktop-cols:{Columns};--sx-desktop-rows:{Model.RowsPerPage};--sx-desktop-scale:{scale};{CellStyle}";
        // The component's own Style is appended after the variables, so its declarations come
        // later in the style attribute.
        return string.IsNullOrEmpty(Style) ? cssVars : $"{cssVars} {Style}";
    }

    /// <summary>Captures the current tile layout so a following content change FLIP-animates.</summary>
    public async Task FlipCaptureAsync()
    {
        // Only the primary interactive page has a module; JS disconnection or invalid-state errors
        // are swallowed so a lost connection does not fail the caller.
        if (!IsPrimary || IsPreview || _module is null) return;
        try { await _module.InvokeVoidAsync("flipCapture", _gridRef); }
        catch (JSDisconnectedException) { } catch (InvalidOperationException) { }
    }

    private string GetClass() => CombineClass(
        "sx-desktop-page",
        IsPreview ? "sx-desktop-page--preview" : null,
        EditMode && !IsPreview ? "sx-desktop-page--editing" : null,
        Model.ResolvedLayoutMode == SxDesktopLayoutMode.HorizontalScroll ? "sx-desktop-page--hscroll" : null);

    /// <summary>
    /// Worked example: 4 columns, a widget spanning 2 columns and 1 row at Column 3 and Row -1
    /// gives maxCol 2, col 2 and row 0, producing "grid-column:3 / span 2;grid-row:1 / span 1;".
    /// The data-sx-widget-column attribute still reports the raw Column.
    /// </summary>
    private string Placement(WidgetInstance widget)
    {
        var s = widget.Size.ClampTo(Columns);
        var maxCol = Math.Max(0, Columns - s.Columns);
        var col = Math.Clamp(widget.Column < 0 ? 0 : widget.Column, 0, maxCol);
        var row = widget.Row < 0 ? 0 : widget.Row;
        return $"grid-column:{col + 1} / span {s.Columns};grid-row:{row + 1} / span {s.Rows};";
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Secondary and preview pages never touch JS, so they are never attached or animated.
        if (!IsPrimary || IsPreview) return;
        try
        {
            if (firstRender)
            {
                // Imported only once per instance; later renders reuse the same module reference.
                if (_module is null)
                    _module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-desktop.js");
                if (!_attached)
                {
                    _attached = true;
                    // The reference lets the JS module call the JSInvokable methods below on this
                    // instance; DisposeAsync releases it.
                    _dotNetRef = DotNetObjectReference.Create(this);
                    await _module.InvokeVoidAsync("attachGrid", _gridRef, _dotNetRef);
                }
                // A desktop that mounts while already hidden must not animate on
                // its first appearance — only a later visibility CHANGE flips.
                _lastRotationTick = RotationTick;
            }
            else if (_module is not null && RotationTick != _lastRotationTick)
            {
                // Recording the tick before playing means each change triggers one flip, even if
                // the JS call then fails.
                _lastRotationTick = RotationTick;
                await _module.InvokeVoidAsync("flipPlay", _gridRef, 360);
            }
        }
        catch (JSDisconnectedException) { }
        catch (InvalidOperationException) { }
    }

    [JSInvokable]
    public void OnWidgetMoved(string instanceId, int column, int row) =>
        Model.MoveWidget(instanceId, column, row);

    [JSInvokable]
    public void OnWidgetsReflowed(WidgetPlacementUpdate[] placements)
    {
        // Null or empty batches are ignored, and entries without an instance id are dropped before
        // the model sees them.
        if (placements is null || placements.Length == 0) return;
        Model.ApplyWidgetPlacements(placements
            .Where(p => !string.IsNullOrWhiteSpace(p.InstanceId))
            .Select(p => new DesktopWidgetPlacement(p.InstanceId!, p.Column, p.Row)));
    }

    [JSInvokable]
    public void OnWidgetResized(string instanceId, int columns, int rows) =>
        Model.ResizeWidgetToSpan(instanceId, columns, rows);

    [JSInvokable]
    public bool OnDragPageEdge(int direction)
    {
        // Only the sign of direction matters, and page dragging only applies in paged layout.
        if (direction == 0 || Model.ResolvedLayoutMode != SxDesktopLayoutMode.Paged)
            return false;
        var pages = Model.Pages;
        var index = -1;
        for (var i = 0; i < pages.Count; i++)
        {
            if (pages[i].PageId == Model.ActivePageId)
            {
                index = i;
                break;
            }
        }
        // If the active page id is not among the pages, no switch is attempted.
        if (index < 0)
            return false;
        // Worked example: at index 0, direction -5 gives target clamp(-1) = 0, which equals the
        // index, so false is returned; with 3 pages at index 1, direction 3 targets index 2.
        var target = Math.Clamp(index + Math.Sign(direction), 0, pages.Count - 1);
        return target != index && Model.SwitchToIndex(target);
    }

    [JSInvokable]
    public void OnLongPress() => Model.SetEditMode(!Model.EditMode);

    /// <summary>
    /// Plain settable shape that JS interop deserializes; InstanceId may arrive null or blank,
    /// which OnWidgetsReflowed filters out.
    /// </summary>
    public sealed class WidgetPlacementUpdate
    {
        public string? InstanceId { get; set; }
        public int Column { get; set; }
        public int Row { get; set; }
    }

    private string ResizeSpans(SxWidgetDefinition definition)
    {
        // Horizontal scroll clamps only rows, not columns; sizes that clamp to the same span
        // appear once, as space-separated "ColumnsxRows" pairs.
        var spans = Model.ValidSizes(definition)
            .Select(s => s.ClampTo(Model.ResolvedLayoutMode == SxDesktopLayoutMode.HorizontalScroll ? int.MaxValue : Columns))
            .Select(s => $"{s.Columns}x{s.Rows}");
        return string.Join(" ", spans.Distinct(StringComparer.Ordinal));
    }

    // Detach and destroy the JS module before releasing the callback reference
    // it retains.
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_module is not null)
            {
                // The grid is detached before the module is disposed, so JS stops using the
                // callback reference before it is released.
                await _module.InvokeVoidAsync("detachGrid", _gridRef);
                await _module.DisposeAsync();
            }
        }
        catch (JSDisconnectedException) { }
        catch (JSException) { }
        catch (InvalidOperationException) { }
        finally
        {
            // Runs even when the JS calls throw, so the callback reference is always released.
            _dotNetRef?.Dispose();
        }
    }
}

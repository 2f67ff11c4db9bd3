/*
 * Renders a design lab that shows one registered widget definition at each of its enabled sizes on
 * a nine-column grid canvas. It adds rulers, zoom, cell size, aspect and font-scale controls, and
 * lets you rearrange the previews by dragging them with the pointer. The selected definition sets
 * the enabled size set, and AutoArrange turns that set into first-fit grid placements in
 * MatrixSizes order. Render then converts those cell placements into absolute rem positions,
 * scaled by zoom times font scale. During a drag, BuildDragPreview computes a reflowed layout that
 * is shown live but written to _placements only on pointer release. A JavaScript module is
 * imported on first use to attach rulers, measure the viewport and canvas, and auto-scroll; every
 * call into it tolerates failure and falls back to an in-process estimate where one exists.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Desktop;
using BrinoRex.Blazor.Services;
using System.Globalization;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Implements IAsyncDisposable so that DisposeAsync can remove the registry and localizer handlers
/// added in OnInitialized and release the imported script module.
/// </summary>
public class SxWidgetVisualLab : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Identifies the toolbar popup that is open; _openFlyout holds a single nullable value, so at
    /// most one popup is open at a time.
    /// </summary>
    private enum LabFlyout
    {
        Zoom,
        CellSize,
        Aspect,
        FontScale,
        Sizes
    }

    /// <summary>
    /// Top-left grid cell of a preview, zero-based, counted in canvas columns and rows; one unit is
    /// one cell whatever the cell size or zoom.
    /// </summary>
    private readonly record struct LabPlacement(int Column, int Row)
    {
        public int Column { get; init; } = Column;
        public int Row { get; init; } = Row;
    }

    /// <summary>
    /// One rendered preview: the size, its cell span from ToSpan, and its stored placement, which
    /// is (0, 0) when _placements has no entry yet.
    /// </summary>
    private readonly record struct LabPreview(WidgetSize Size, WidgetSpan Span, LabPlacement Placement)
    {
        public WidgetSize Size { get; init; } = Size;
        public WidgetSpan Span { get; init; } = Span;
        public LabPlacement Placement { get; init; } = Placement;
    }

    /// <summary>
    /// Snapshot of a drag in progress: the ghost's clamped target, whether the requested drop is
    /// allowed, and the full reflowed placement map to apply on drop. Placements is the shared
    /// empty map whenever IsValid is false.
    /// </summary>
    private readonly record struct LabDragPreview(
        WidgetSize Size,
        WidgetSpan Span,
        LabPlacement Placement,
        bool IsValid,
        IReadOnlyDictionary<WidgetSize, LabPlacement> Placements)
    {
        public WidgetSize Size { get; init; } = Size;
        public WidgetSpan Span { get; init; } = Span;
        public LabPlacement Placement { get; init; } = Placement;
        public bool IsValid { get; init; } = IsValid;
        public IReadOnlyDictionary<WidgetSize, LabPlacement> Placements { get; init; } = Placements;
    }

    /// <summary>
    /// One ruler mark: its CSS class, an absolute-position style, and a text label that only even
    /// whole-rem marks carry.
    /// </summary>
    private readonly record struct LabRulerTick(string Class, string Style, string? Label)
    {
        public string Class { get; init; } = Class;
        public string Style { get; init; } = Style;
        public string? Label { get; init; } = Label;
    }

    /// <summary>
    /// The grid is always nine columns wide; rows grow past CanvasMinimumRows when placed previews
    /// reach lower, and placement and dragging stop at MaxPreviewRows.
    /// </summary>
    private const int CanvasColumns = 9;
    private const int CanvasMinimumRows = 9;
    private const double BaseGridGapRem = 0.75;
    /// <summary>
    /// Aspect times this value is the fraction by which cell width shrinks and height grows: aspect
    /// 1 turns a 10rem cell into 9rem wide by 11rem tall.
    /// </summary>
    private const double AspectDelta = 0.1;
    private const double RulerSizeRem = 3.0;
    private const double RulerStepRem = 0.5;
    /// <summary>
    /// Pointer travel shorter than this many CSS pixels after a press counts as a click, not the
    /// start of a drag.
    /// </summary>
    private const double DragStartThresholdPx = 6.0;
    /// <summary>
    /// Row limit for placement searches and drag targets; a drag whose layout would reach below it
    /// is refused.
    /// </summary>
    private const int MaxPreviewRows = 24;
    /// <summary>
    /// Added as a bare attribute on every element this component renders, giving stylesheets one
    /// attribute that matches all of the lab's markup.
    /// </summary>
    private const string CssScope = "brinorex-blazor";
    /// <summary>
    /// Imported on first use and cached in _module; the code calls attachRulers, detachRulers,
    /// measureViewport, measureCanvasPoint and autoScrollViewport on it.
    /// </summary>
    private const string JsModulePath = "./_content/BrinoRex.Blazor/js/sx-widget-visual-lab.js";

    /// <summary>
    /// Queried in OpenFullPageAsync so that an optional navigation service is used when one is
    /// registered.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = null!;
    /// <summary>
    /// Navigation fallback used only when no ISxNavigationService is found.
    /// </summary>
    [Inject] private NavigationManager? Nav { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private BrinoRex.Core.IBrinoRexLocalizer L { get; set; } = null!;
    [Inject] private ISxWidgetRegistry Registry { get; set; } = null!;

    /// <summary>
    /// Widget to select on first load. It is ignored if no definition has exactly this id, and
    /// ignored once a selection exists.
    /// </summary>
    [Parameter] public string? InitialWidgetId { get; set; }
    /// <summary>
    /// When true, FitCanvas runs once after the first render, after the rulers are attached, so
    /// zoom matches the measured viewport.
    /// </summary>
    [Parameter] public bool AutoFitOnFirstRender { get; set; }

    /// <summary>
    /// Fixed order of the nine sizes. It sets the placement priority for auto-arrange and reflow,
    /// the order of the size checkboxes, and the order of the toolbar matrix-icon cells.
    /// </summary>
    private static readonly WidgetSize[] MatrixSizes =
    [
        WidgetSize.Small,
        WidgetSize.Wide,
        WidgetSize.WideStrip,
        WidgetSize.Tall,
        WidgetSize.Large,
        WidgetSize.WideLarge,
        WidgetSize.TallStrip,
        WidgetSize.TallLarge,
        WidgetSize.ExtraLarge
    ];

    /// <summary>
    /// Id of the shown definition; EnsureSelectedDefinition keeps it pointing at a registered
    /// definition.
    /// </summary>
    private string? _selectedDefinitionId;
    /// <summary>
    /// Id of the definition that _enabledSizes and _placements belong to. Sizes are reset only when
    /// this differs from the selection, so rerunning EnsureSelectedDefinition for the same widget
    /// keeps a manual layout.
    /// </summary>
    private string? _sizeStateDefinitionId;
    /// <summary>
    /// Size under a pressed pointer that has not yet moved DragStartThresholdPx; it moves to
    /// _draggedSize once the pointer does.
    /// </summary>
    private WidgetSize? _pendingDragSize;
    private WidgetSize? _draggedSize;
    private LabDragPreview? _dragPreview;
    /// <summary>
    /// Client coordinates at pointer down, used only for the drag-start distance check.
    /// </summary>
    private double _dragStartClientX;
    private double _dragStartClientY;
    /// <summary>
    /// Grab point inside the pressed preview, in pixels. It is subtracted from canvas points so the
    /// preview keeps its grab point instead of snapping its corner to the pointer.
    /// </summary>
    private double _dragPointerOffsetX;
    private double _dragPointerOffsetY;
    /// <summary>
    /// Element references are filled in during render, so script calls that pass them only work
    /// after the first render.
    /// </summary>
    private ElementReference _canvasRef;
    private ElementReference _viewportRef;
    private IJSObjectReference? _module;
    /// <summary>
    /// Set only after attachRulers succeeds, so dispose detaches only what was actually attached.
    /// </summary>
    private bool _rulersAttached;
    /// <summary>
    /// True after a drag is committed. While it is set, toggling a size only places newly enabled
    /// sizes and does not re-arrange the rest.
    /// </summary>
    private bool _manualLayout;
    /// <summary>
    /// Cell aspect in [-1, 1]; negative values widen cells, positive values make them taller.
    /// </summary>
    private double _aspect;
    /// <summary>
    /// A non-null definition here means the peek panel is open, showing this definition with
    /// _peekInstanceId.
    /// </summary>
    private SxWidgetDefinition? _peekDefinition;
    private string? _peekInstanceId;

    /// <summary>
    /// Re-sorted on every access by localized display name, case-insensitive in the current
    /// culture; the first entry is the fallback selection.
    /// </summary>
    private IReadOnlyList<SxWidgetDefinition> Definitions => Registry.Definitions
        .OrderBy(d => d.GetDisplayName(L), StringComparer.CurrentCultureIgnoreCase)
        .ToArray();

    private IReadOnlyList<string> WidgetIds => Definitions.Select(d => d.Id).ToArray();

    /// <summary>
    /// Exact id lookup in the sorted list; null when nothing is selected or the id has left the
    /// registry.
    /// </summary>
    private SxWidgetDefinition? SelectedDefinition =>
        Definitions.FirstOrDefault(d => d.Id == _selectedDefinitionId);

    /// <summary>
    /// ResetSizes and EnableAllSizes replace this set outright; ToggleSize mutates it.
    /// </summary>
    private HashSet<WidgetSize> _enabledSizes = [];
    /// <summary>
    /// Grid cell per size. ToggleSize removes entries for disabled sizes, and AutoArrange clears
    /// and rebuilds the whole map.
    /// </summary>
    private readonly Dictionary<WidgetSize, LabPlacement> _placements = [];
    /// <summary>
    /// Enabled sizes in MatrixSizes order, each with its stored placement; a size without an entry
    /// sits at (0, 0) until placement fills it in.
    /// </summary>
    private IReadOnlyList<LabPreview> PreviewItems => MatrixSizes
        .Where(_enabledSizes.Contains)
        .Select(size => new LabPreview(
            size,
            size.ToSpan(),
            _placements.TryGetValue(size, out var placement) ? placement : new LabPlacement(0, 0)))
        .ToArray();

    /// <summary>
    /// Right and bottom edge of the lowest and rightmost occupied cell, using reflowed positions
    /// during a valid drag, or nine by nine with no previews. Example: a 2-row item at row 3 makes
    /// ContentRows 5, while CanvasRows stays 9.
    /// </summary>
    private int ContentColumns => Math.Max(1, PreviewItems.Count == 0 ? CanvasColumns : PreviewItems.Max(item => EffectivePlacement(item).Column + item.Span.Columns));
    private int ContentRows => Math.Max(1, PreviewItems.Count == 0 ? CanvasMinimumRows : PreviewItems.Max(item => EffectivePlacement(item).Row + item.Span.Rows));
    /// <summary>
    /// Never below nine rows, so the grid does not shrink under a small layout.
    /// </summary>
    private int CanvasRows => Math.Max(CanvasMinimumRows, ContentRows);
    /// <summary>
    /// Count of grid cell spans to render, e.g. 9 × 9 = 81 at the minimum.
    /// </summary>
    private int GridCellCount => CanvasColumns * CanvasRows;

    private bool _showGrid = true;
    /// <summary>
    /// Percent; the slider handler clamps it to 40–140, and FitCanvas caps it at 100.
    /// </summary>
    private double _zoomPercent = 85;
    /// <summary>
    /// Base cell edge in rem before aspect and scaling, clamped to 9–12.
    /// </summary>
    private double _cellSizeRem = 10;

    private double _fontScalePercent = 100;

    /// <summary>
    /// Reflowed placements of a valid drag, else null; with null, previews render at their stored
    /// placements.
    /// </summary>
    private IReadOnlyDictionary<WidgetSize, LabPlacement>? PreviewPlacements =>
        _dragPreview is { IsValid: true } preview
            ? preview.Placements
            : null;

    /// <summary>
    /// Shared empty map given to invalid drag previews so their Placements is never null.
    /// </summary>
    private static readonly IReadOnlyDictionary<WidgetSize, LabPlacement> EmptyPreviewPlacements =
        new Dictionary<WidgetSize, LabPlacement>();

    private double ZoomScale => _zoomPercent / 100.0;
    private double FontScale => _fontScalePercent / 100.0;
    /// <summary>
    /// Zoom and font scale multiply: 85% zoom at 100% font gives 0.85.
    /// </summary>
    private double CanvasScale => ZoomScale * FontScale;

    /// <summary>
    /// Aspect trades width for height, then each is clamped to 9–12 rem. Example: size 10 and
    /// aspect -1 give 11 wide and 9 tall; size 12 and aspect -1 give 13.2, clamped to 12, by 10.8.
    /// </summary>
    private double CellWidthRem => Math.Clamp(_cellSizeRem * (1 - _aspect * AspectDelta), 9.0, 12.0);
    private double CellHeightRem => Math.Clamp(_cellSizeRem * (1 + _aspect * AspectDelta), 9.0, 12.0);
    private double DisplayCellWidthRem => CellWidthRem * CanvasScale;
    private double DisplayCellHeightRem => CellHeightRem * CanvasScale;
    private double DisplayGridGapRem => BaseGridGapRem * CanvasScale;

    /// <summary>
    /// Unscaled canvas size, nine cells plus eight gaps: 9 × 10 + 8 × 0.75 = 96 rem, which renders
    /// 81.6 rem wide at a scale of 0.85.
    /// </summary>
    private double LogicalCanvasWidthRem => CanvasColumns * CellWidthRem + (CanvasColumns - 1) * BaseGridGapRem;
    private double LogicalCanvasHeightRem => CanvasRows * CellHeightRem + (CanvasRows - 1) * BaseGridGapRem;
    private double CanvasWidthRem => LogicalCanvasWidthRem * CanvasScale;
    private double CanvasHeightRem => LogicalCanvasHeightRem * CanvasScale;

    /// <summary>
    /// Zero when the grid is hidden, so no space is reserved for the rulers.
    /// </summary>
    private double DisplayRulerSizeRem => _showGrid ? RulerSizeRem * CanvasScale : 0.0;

    /// <summary>
    /// Ticks are built from the logical length, so labels read unscaled rem while their positions
    /// are scaled.
    /// </summary>
    private IEnumerable<LabRulerTick> HorizontalRulerTicks => BuildRulerTicks(LogicalCanvasWidthRem, horizontal: true);
    private IEnumerable<LabRulerTick> VerticalRulerTicks => BuildRulerTicks(LogicalCanvasHeightRem, horizontal: false);
    private string GridActionText => _showGrid ? L["SxWidgetVisualLab.HideGrid"] : L["SxWidgetVisualLab.ShowGrid"];

    /// <summary>
    /// Values within ±0.15 of zero read as square.
    /// </summary>
    private string AspectLabel => _aspect switch
    {
        < -0.15 => L["SxWidgetVisualLab.Wide"],
        > 0.15 => L["SxWidgetVisualLab.Tall"],
        _ => L["SxWidgetVisualLab.Square"]
    };
    private string LabStyle => string.Empty;

    private LabFlyout? _openFlyout;

    /// <summary>
    /// Label for the open flyout dialog; the generic controls label applies when none is open.
    /// </summary>
    private string OpenFlyoutTitle => _openFlyout switch
    {
        LabFlyout.Zoom => L["SxWidgetVisualLab.Zoom"],
        LabFlyout.CellSize => L["SxWidgetVisualLab.CellSize"],
        LabFlyout.Aspect => L["SxWidgetVisualLab.CellAspect"],
        LabFlyout.FontScale => L["SxWidgetVisualLab.FontScale"],
        LabFlyout.Sizes => L["SxWidgetVisualLab.SupportedSizes"],
        _ => L["SxWidgetVisualLab.Controls"]
    };

    /// <summary>
    /// Passes every layout dimension to the stylesheet as custom properties, with invariant-culture
    /// numbers so a comma decimal separator never reaches CSS.
    /// </summary>
    private string CanvasStyle => string.Join(
        ';',
        CssVar("--sx-widget-lab-cols", CanvasColumns.ToString(CultureInfo.InvariantCulture)),
        CssVar("--sx-widget-lab-rows", CanvasRows.ToString(CultureInfo.InvariantCulture)),
        CssVar("--sx-widget-lab-cell-w", $"{CssNumber(DisplayCellWidthRem)}rem"),
        CssVar("--sx-widget-lab-cell-h", $"{CssNumber(DisplayCellHeightRem)}rem"),
        CssVar("--sx-widget-lab-gap", $"{CssNumber(DisplayGridGapRem)}rem"),
        CssVar("--sx-widget-lab-canvas-w", $"{CssNumber(CanvasWidthRem)}rem"),
        CssVar("--sx-widget-lab-canvas-h", $"{CssNumber(CanvasHeightRem)}rem"),
        CssVar("--sx-widget-lab-ruler-size", $"{CssNumber(DisplayRulerSizeRem)}rem"),
        CssVar("--sx-widget-lab-preview-scale", CssNumber(CanvasScale)),
        CssVar("--sx-font-scale", CssNumber(FontScale)));

    /// <summary>
    /// Builds the markup by hand. The empty state and the full lab use separate sequence-number
    /// ranges, so the renderer's diff stays stable when switching between them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var definition = SelectedDefinition;
        // With no registered definitions, only an empty-state message is rendered: no toolbar, no
        // canvas and no peek panel.
        if (definition is null)
        {
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "id", Id);
            builder.AddAttribute(2, "class", GetClass());
            builder.AddAttribute(3, "style", Style);
            builder.AddAttribute(4, "title", Title);
            builder.AddMultipleAttributes(5, AdditionalAttributes);
            builder.AddAttribute(6, CssScope);
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "sx-widget-lab__empty");
            builder.AddAttribute(9, "role", "status");
            builder.AddAttribute(10, CssScope);
            builder.OpenComponent<SxIcon>(11);
            builder.AddComponentParameter(12, nameof(SxIcon.Name), "table-cells-large");
            builder.AddComponentParameter(13, nameof(SxIcon.Size), IconSize.Size32);
            builder.CloseComponent();
            builder.AddContent(14, TypographyText(TypographyVariant.BodyStrong, L["SxWidgetVisualLab.EmptyTitle"]));
            builder.AddContent(15, TypographyText(TypographyVariant.Caption, L["SxWidgetVisualLab.EmptyText"]));
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(20, "section");
        builder.AddAttribute(21, "id", Id);
        builder.AddAttribute(22, "class", GetClass());
        builder.AddAttribute(23, "style", CombineStyle(Style, LabStyle));
        builder.AddAttribute(24, "title", Title);
        builder.AddMultipleAttributes(25, AdditionalAttributes);
        builder.AddAttribute(26, CssScope);

        // Click-catching layer, present only while a flyout is open; clicking it closes the
        // flyout.
        if (_openFlyout is not null)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "sx-widget-lab__flyout-dismiss");
            builder.AddAttribute(29, "aria-hidden", "true");
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseFlyout));
            builder.AddAttribute(31, CssScope);
            builder.CloseElement();
        }

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "sx-widget-lab__toolbar-shell");
        builder.AddAttribute(34, CssScope);

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "sx-widget-lab__toolbar");
        builder.AddAttribute(37, "aria-label", L["SxWidgetVisualLab.Controls"]);
        builder.AddAttribute(38, CssScope);

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "sx-widget-lab__toolbar-primary");
        builder.AddAttribute(41, CssScope);
        builder.OpenComponent<SxSelect<string>>(42);
        builder.AddComponentParameter(43, nameof(SxSelect<string>.Options), WidgetIds);
        builder.AddComponentParameter(44, nameof(SxSelect<string>.Value), _selectedDefinitionId);
        builder.AddComponentParameter(45, nameof(SxSelect<string>.ValueChanged), EventCallback.Factory.Create<string>(this, OnWidgetChanged));
        builder.AddComponentParameter(46, nameof(SxSelect<string>.LabelSelector), (Func<string, string>)WidgetLabel);
        builder.AddComponentParameter(47, nameof(SxSelect<string>.AutoWidth), true);
        builder.AddComponentParameter(48, nameof(SxSelect<string>.Compact), true);
        builder.AddComponentParameter(49, nameof(SxSelect<string>.AriaLabel), L["SxWidgetVisualLab.Widget"]);
        builder.CloseComponent();
        builder.OpenComponent<SxTag>(50);
        // Number of enabled previews out of the nine matrix sizes.
        builder.AddComponentParameter(51, nameof(SxTag.Text), $"{PreviewItems.Count} / 9");
        builder.AddComponentParameter(52, nameof(SxTag.Appearance), TagAppearance.Subtle);
        builder.AddComponentParameter(53, nameof(SxTag.Class), "sx-widget-lab__count-tag");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "sx-widget-lab__toolbar-actions");
        builder.AddAttribute(56, "role", "group");
        builder.AddAttribute(57, "aria-label", L["SxWidgetVisualLab.LayoutActions"]);
        builder.AddAttribute(58, CssScope);
        builder.AddContent(59, LabButton(
            ButtonAppearance.NeutralOutline,
            GridActionText,
            EventCallback.Factory.Create<MouseEventArgs>(this, ToggleGrid),
            ariaLabel: GridActionText,
            icon: _showGrid ? "table-cells" : "table-cells-large",
            pressed: _showGrid,
            adaptive: true));
        builder.AddContent(60, LabButton(
            ButtonAppearance.NeutralOutline,
            L["SxWidgetVisualLab.AutoArrange"],
            EventCallback.Factory.Create<MouseEventArgs>(this, AutoArrange),
            ariaLabel: L["SxWidgetVisualLab.AutoArrange"],
            icon: "wand-magic-sparkles",
            adaptive: true));
        builder.AddContent(61, LabButton(
            ButtonAppearance.Accent,
            L["SxWidgetVisualLab.Fit"],
            EventCallback.Factory.Create<MouseEventArgs>(this, FitCanvas),
            ariaLabel: L["SxWidgetVisualLab.Fit"],
            icon: "down-left-and-up-right-to-center",
            adaptive: true));
        builder.AddContent(62, LabButton(
            ButtonAppearance.NeutralOutline,
            L["SxWidgetVisualLab.Zoom"] + " " + _zoomPercent.ToString("0", CultureInfo.InvariantCulture) + "%",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFlyout(LabFlyout.Zoom)),
            ariaLabel: L["SxWidgetVisualLab.Zoom"],
            icon: "magnifying-glass-plus",
            pressed: IsFlyoutOpen(LabFlyout.Zoom),
            adaptive: true));
        builder.AddContent(63, LabButton(
            ButtonAppearance.NeutralOutline,
            L["SxWidgetVisualLab.CellSize"] + " " + _cellSizeRem.ToString("0.#", CultureInfo.InvariantCulture) + "rem",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFlyout(LabFlyout.CellSize)),
            ariaLabel: L["SxWidgetVisualLab.CellSize"],
            icon: "ruler-combined",
            pressed: IsFlyoutOpen(LabFlyout.CellSize),
            adaptive: true));
        builder.AddContent(64, LabButton(
            ButtonAppearance.NeutralOutline,
            L["SxWidgetVisualLab.CellAspect"] + " " + AspectLabel,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFlyout(LabFlyout.Aspect)),
            ariaLabel: L["SxWidgetVisualLab.CellAspect"],
            icon: "arrows-left-right-to-line",
            pressed: IsFlyoutOpen(LabFlyout.Aspect),
            adaptive: true));
        builder.AddContent(65, LabButton(
            ButtonAppearance.NeutralOutline,
            L["SxWidgetVisualLab.FontScale"] + " " + _fontScalePercent.ToString("0", CultureInfo.InvariantCulture) + "%",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFlyout(LabFlyout.FontScale)),
            ariaLabel: L["SxWidgetVisualLab.FontScale"],
            icon: "font",
            pressed: IsFlyoutOpen(LabFlyout.FontScale),
            adaptive: true));
        builder.AddContent(66, LabButton(
            ButtonAppearance.NeutralOutline,
            L["SxWidgetVisualLab.SupportedSizes"],
            EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFlyout(LabFlyout.Sizes)),
            ariaLabel: L["SxWidgetVisualLab.SupportedSizes"],
            iconContent: RenderSizeMatrixIcon(),
            pressed: IsFlyoutOpen(LabFlyout.Sizes),
            adaptive: true));
        builder.CloseElement();
        builder.CloseElement();

        // The flyout stops click propagation, so clicks on its own controls do not bubble past it.
        if (_openFlyout is { } openFlyout)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "sx-widget-lab__flyout");
            builder.AddAttribute(72, "role", "dialog");
            builder.AddAttribute(73, "aria-label", OpenFlyoutTitle);
            builder.AddEventStopPropagationAttribute(74, "onclick", true);
            builder.AddAttribute(75, CssScope);

            switch (openFlyout)
            {
                case LabFlyout.Zoom:
                    // Slider range and presets match the 40–140 clamp in OnZoomChanged.
                    builder.AddContent(76, FlyoutField(
                        L["SxWidgetVisualLab.Zoom"],
                        _zoomPercent.ToString("0", CultureInfo.InvariantCulture) + "%",
                        40, 140, 5, _zoomPercent, OnZoomChanged));
                    builder.AddContent(77, PresetRow(
                        null,
                        ("50%", () => OnZoomChanged(50)),
                        ("75%", () => OnZoomChanged(75)),
                        (L["SxWidgetVisualLab.ActualSize"], () => OnZoomChanged(100)),
                        ("125%", () => OnZoomChanged(125))));
                    break;
                case LabFlyout.CellSize:
                    builder.AddContent(78, FlyoutField(
                        L["SxWidgetVisualLab.CellSize"],
                        _cellSizeRem.ToString("0.#", CultureInfo.InvariantCulture) + "rem",
                        9, 12, 0.5, _cellSizeRem, OnCellSizeChanged));
                    builder.AddContent(79, PresetRow(
                        null,
                        ("9rem", () => OnCellSizeChanged(9)),
                        ("10rem", () => OnCellSizeChanged(10)),
                        ("11rem", () => OnCellSizeChanged(11)),
                        ("12rem", () => OnCellSizeChanged(12))));
                    break;
                case LabFlyout.Aspect:
                    // Steps of AspectDelta across [-1, 1]; the three range labels mark the wide,
                    // square and tall positions.
                    builder.AddContent(80, FlyoutField(
                        L["SxWidgetVisualLab.CellAspect"],
                        AspectLabel,
                        -1, 1, AspectDelta, _aspect, OnAspectChanged,
                        L["SxWidgetVisualLab.Wide"],
                        L["SxWidgetVisualLab.Square"],
                        L["SxWidgetVisualLab.Tall"]));
                    break;
                case LabFlyout.FontScale:
                    builder.AddContent(81, FlyoutField(
                        L["SxWidgetVisualLab.FontScale"],
                        _fontScalePercent.ToString("0", CultureInfo.InvariantCulture) + "%",
                        80, 130, 5, _fontScalePercent, OnFontScaleChanged,
                        "80%", "100%", "130%"));
                    // Presets set the scale directly; S at 92.5% falls between the slider's 5%
                    // steps.
                    builder.AddContent(82, PresetRow(
                        "sx-widget-lab__font-presets",
                        ("XS", () => OnFontScaleChanged(85)),
                        ("S", () => OnFontScaleChanged(92.5)),
                        ("M", () => OnFontScaleChanged(100)),
                        ("L", () => OnFontScaleChanged(115)),
                        ("XL", () => OnFontScaleChanged(130))));
                    break;
                case LabFlyout.Sizes:
                    builder.OpenElement(83, "div");
                    builder.AddAttribute(84, "class", "sx-widget-lab__sizes");
                    builder.AddAttribute(85, "role", "group");
                    builder.AddAttribute(86, "aria-label", L["SxWidgetVisualLab.SupportedSizes"]);
                    builder.AddAttribute(87, CssScope);

                    builder.OpenElement(88, "div");
                    builder.AddAttribute(89, "class", "sx-widget-lab__sizes-heading");
                    builder.AddAttribute(90, CssScope);
                    builder.AddContent(91, TypographyText(TypographyVariant.BodyStrong, L["SxWidgetVisualLab.SupportedSizes"]));
                    builder.AddContent(92, TypographyText(TypographyVariant.Caption, L["SxWidgetVisualLab.SupportedSizesHint"]));
                    builder.CloseElement();

                    builder.OpenElement(93, "div");
                    builder.AddAttribute(94, "class", "sx-widget-lab__size-actions");
                    builder.AddAttribute(95, CssScope);
                    // Restores the definition's declared sizes and re-arranges them, discarding
                    // any manual layout.
                    builder.AddContent(96, LabButton(
                        ButtonAppearance.Stealth,
                        L["SxWidgetVisualLab.ResetSizes"],
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => ResetSizes(definition)),
                        icon: "rotate-left"));
                    builder.AddContent(97, LabButton(
                        ButtonAppearance.Stealth,
                        L["SxWidgetVisualLab.AllSizes"],
                        EventCallback.Factory.Create<MouseEventArgs>(this, EnableAllSizes),
                        icon: "border-all"));
                    builder.CloseElement();

                    builder.OpenElement(98, "div");
                    builder.AddAttribute(99, "class", "sx-widget-lab__size-grid");
                    builder.AddAttribute(100, CssScope);
                    foreach (var size in MatrixSizes)
                    {
                        var currentSize = size;
                        builder.OpenComponent<SxCheckbox>(101);
                        builder.AddComponentParameter(102, nameof(SxCheckbox.Value), _enabledSizes.Contains(currentSize));
                        // Each checkbox toggles one size; ToggleSize decides whether to re-arrange
                        // everything or only place the new size.
                        builder.AddComponentParameter(103, nameof(SxCheckbox.ValueChanged), EventCallback.Factory.Create<bool>(this, value => ToggleSize(currentSize, value)));
                        builder.AddComponentParameter(104, nameof(SxCheckbox.Label), SizeLabel(currentSize));
                        builder.AddComponentParameter(105, nameof(SxCheckbox.AriaLabel), SizeLabel(currentSize));
                        builder.CloseComponent();
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                    break;
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(110, "main");
        builder.AddAttribute(111, "class", "sx-widget-lab__workspace");
        // Grid, rulers and previews all read the same scaled dimensions from this style.
        builder.AddAttribute(112, "style", CanvasStyle);
        builder.AddAttribute(113, CssScope);

        // Rulers appear only while the grid is shown, which matches DisplayRulerSizeRem dropping
        // to zero.
        if (_showGrid)
        {
            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "sx-widget-lab__ruler-layer");
            builder.AddAttribute(116, "aria-hidden", "true");
            builder.AddAttribute(117, CssScope);
            builder.OpenElement(118, "div");
            builder.AddAttribute(119, "class", "sx-widget-lab__ruler-corner");
            builder.AddAttribute(120, CssScope);
            builder.AddContent(121, "rem");
            builder.CloseElement();
            builder.AddContent(122, RenderRuler("top", HorizontalRulerTicks));
            builder.AddContent(123, RenderRuler("left", VerticalRulerTicks));
            builder.CloseElement();
        }

        builder.OpenElement(124, "div");
        builder.AddAttribute(125, "class", "sx-widget-lab__viewport");
        builder.AddAttribute(126, CssScope);
        // The script measures this element for Fit and auto-scrolls it during drags.
        builder.AddElementReferenceCapture(127, value => _viewportRef = value);

        builder.OpenElement(128, "div");
        builder.AddAttribute(129, "class", "sx-widget-lab__canvas-shell");
        builder.AddAttribute(130, CssScope);

        builder.OpenElement(131, "div");
        builder.AddAttribute(132, "class", "sx-widget-lab__canvas");
        // Cancelling the default on dragover lets the browser fire drop on the canvas, as the HTML
        // drag-and-drop model requires.
        builder.AddEventPreventDefaultAttribute(133, "ondragover", true);
        builder.AddAttribute(134, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, HandleDrop));
        // Move and release are handled on the canvas, not on each preview, so a drag started on
        // one preview keeps tracking across the canvas; cancel or leaving the canvas ends it.
        builder.AddAttribute(135, "onpointermove", EventCallback.Factory.Create<PointerEventArgs>(this, HandlePointerMove));
        builder.AddAttribute(136, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, HandlePointerDrop));
        builder.AddAttribute(137, "onpointercancel", EventCallback.Factory.Create<PointerEventArgs>(this, EndPointerDrag));
        builder.AddAttribute(138, "onpointerleave", EventCallback.Factory.Create<PointerEventArgs>(this, EndPointerDrag));
        builder.AddAttribute(139, CssScope);
        builder.AddElementReferenceCapture(140, value => _canvasRef = value);

        if (_showGrid)
        {
            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "sx-widget-lab__grid");
            builder.AddAttribute(143, "aria-hidden", "true");
            builder.AddAttribute(144, CssScope);
            for (var i = 0; i < GridCellCount; i++)
            {
                builder.OpenElement(145, "span");
                builder.AddAttribute(146, "class", "sx-widget-lab__grid-cell");
                builder.AddAttribute(147, CssScope);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The ghost marks where the dragged size would land, including an invalid spot, and
        // renders a non-interactive copy under its own instance id.
        if (_dragPreview is { } dragPreview)
        {
            var ghostContext = ContextFor(definition, dragPreview.Size, "drag");
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "sx-widget-lab__drag-layer");
            builder.AddAttribute(150, "aria-hidden", "true");
            builder.AddAttribute(151, CssScope);
            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", DragGhostClass(dragPreview));
            builder.AddAttribute(154, "style", DragGhostStyle(dragPreview));
            builder.AddAttribute(155, CssScope);
            builder.AddContent(156, RenderWidget(definition, dragPreview.Size, ghostContext, interactive: false));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(157, "div");
        builder.AddAttribute(158, "class", "sx-widget-lab__items");
        builder.AddAttribute(159, CssScope);
        // During a valid drag, PreviewStyle uses the reflowed placements, so other previews move
        // out of the way live.
        foreach (var preview in PreviewItems)
        {
            var item = preview;
            var context = ContextFor(definition, item.Size);
            var displayName = definition.GetDisplayName(L);
            builder.OpenElement(160, "article");
            builder.AddAttribute(161, "class", PreviewClass(item));
            builder.AddAttribute(162, "style", PreviewStyle(item));
            builder.AddAttribute(163, "aria-label", displayName + " " + SizeLabel(item.Size));
            // Native HTML dragging is turned off so pointer events alone drive the drag.
            builder.AddAttribute(164, "draggable", "false");
            // The press only arms a drag; HandlePointerMove starts it after enough travel.
            builder.AddAttribute(165, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, args => BeginPointerDrag(args, item.Size)));
            builder.AddAttribute(166, CssScope);
            builder.AddContent(167, RenderWidget(definition, item.Size, context, interactive: true));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Open state is derived from _peekDefinition; closing flows back through
        // OnPeekOpenChanged.
        builder.OpenComponent<SxWidgetPeek>(170);
        builder.AddComponentParameter(171, nameof(SxWidgetPeek.IsOpen), _peekDefinition is not null);
        builder.AddComponentParameter(172, nameof(SxWidgetPeek.IsOpenChanged), EventCallback.Factory.Create<bool>(this, OnPeekOpenChanged));
        builder.AddComponentParameter(173, nameof(SxWidgetPeek.Definition), _peekDefinition);
        builder.AddComponentParameter(174, nameof(SxWidgetPeek.InstanceId), _peekInstanceId);
        builder.CloseComponent();
    }

    private static RenderFragment TextContent(string text) => builder => builder.AddContent(0, text);

    private static RenderFragment TypographyText(TypographyVariant variant, string text) => builder =>
    {
        builder.OpenComponent<SxTypography>(0);
        builder.AddComponentParameter(1, nameof(SxTypography.Variant), variant);
        builder.AddComponentParameter(2, nameof(SxTypography.ChildContent), TextContent(text));
        builder.CloseComponent();
    };

    /// <summary>
    /// Optional parameters are passed only when supplied, so SxButton keeps its own defaults
    /// otherwise. Each one has a fixed sequence number, so skipping one does not shift the others.
    /// </summary>
    private static RenderFragment LabButton(
        ButtonAppearance appearance,
        string text,
        EventCallback<MouseEventArgs> onClick,
        string? ariaLabel = null,
        string? icon = null,
        RenderFragment? iconContent = null,
        bool? pressed = null,
        bool adaptive = false) => builder =>
    {
        builder.OpenComponent<SxButton>(0);
        builder.AddComponentParameter(1, nameof(SxButton.Appearance), appearance);
        builder.AddComponentParameter(2, nameof(SxButton.Size), ControlSize.Small);
        if (adaptive)
            builder.AddComponentParameter(3, nameof(SxButton.Adaptive), true);
        if (icon is not null)
            builder.AddComponentParameter(4, nameof(SxButton.IconStart), icon);
        if (iconContent is not null)
            builder.AddComponentParameter(5, nameof(SxButton.IconStartContent), iconContent);
        if (pressed is not null)
            builder.AddComponentParameter(6, nameof(SxButton.Pressed), pressed);
        if (ariaLabel is not null)
            builder.AddComponentParameter(7, nameof(SxButton.AriaLabel), ariaLabel);
        builder.AddComponentParameter(8, nameof(SxButton.OnClick), onClick);
        builder.AddComponentParameter(9, nameof(SxButton.ChildContent), TextContent(text));
        builder.CloseComponent();
    };

    /// <summary>
    /// Renders a label row with the value text, a slider bound to onChanged, and optional range
    /// labels beneath it. The slider shows the caller's current value, and the handler does the
    /// clamping.
    /// </summary>
    private RenderFragment FlyoutField(
        string label,
        string value,
        double min,
        double max,
        double step,
        double current,
        Action<double> onChanged,
        params string[] rangeLabels) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-widget-lab__flyout-field");
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sx-widget-lab__field-label");
        builder.AddAttribute(5, CssScope);
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, CssScope);
        builder.AddContent(8, label);
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, CssScope);
        builder.AddContent(11, value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<SxSlider<double>>(12);
        builder.AddComponentParameter(13, nameof(SxSlider<double>.Min), min);
        builder.AddComponentParameter(14, nameof(SxSlider<double>.Max), max);
        builder.AddComponentParameter(15, nameof(SxSlider<double>.Step), step);
        builder.AddComponentParameter(16, nameof(SxSlider<double>.Value), current);
        builder.AddComponentParameter(17, nameof(SxSlider<double>.ValueChanged), EventCallback.Factory.Create<double>(this, onChanged));
        builder.AddComponentParameter(18, nameof(SxSlider<double>.AriaLabel), label);
        builder.CloseComponent();

        if (rangeLabels.Length > 0)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "sx-widget-lab__range-labels");
            builder.AddAttribute(21, "aria-hidden", "true");
            builder.AddAttribute(22, CssScope);
            foreach (var rangeLabel in rangeLabels)
            {
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, CssScope);
                builder.AddContent(25, rangeLabel);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>
    /// Renders stealth buttons in a labeled row; the optional class is appended to the base row
    /// class.
    /// </summary>
    private RenderFragment PresetRow(string? extraClass, params (string Text, Action OnClick)[] presets) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", extraClass is null ? "sx-widget-lab__preset-row" : "sx-widget-lab__preset-row " + extraClass);
        builder.AddAttribute(2, "aria-label", L["SxWidgetVisualLab.Presets"]);
        builder.AddAttribute(3, CssScope);
        foreach (var preset in presets)
            builder.AddContent(4, LabButton(ButtonAppearance.Stealth, preset.Text, EventCallback.Factory.Create<MouseEventArgs>(this, preset.OnClick)));
        builder.CloseElement();
    };

    /// <summary>
    /// Wraps the ticks in a viewport element and a ruler element, both carrying side-specific
    /// classes such as --top or --left.
    /// </summary>
    private static RenderFragment RenderRuler(string side, IEnumerable<LabRulerTick> ticks) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-widget-lab__ruler-viewport sx-widget-lab__ruler-viewport--" + side);
        builder.AddAttribute(2, CssScope);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sx-widget-lab__ruler sx-widget-lab__ruler--" + side);
        builder.AddAttribute(5, CssScope);
        foreach (var tick in ticks)
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", tick.Class);
            builder.AddAttribute(8, "style", tick.Style);
            builder.AddAttribute(9, CssScope);
            if (tick.Label is not null)
            {
                builder.OpenElement(10, "span");
                builder.AddAttribute(11, "class", "sx-widget-lab__ruler-label");
                builder.AddAttribute(12, CssScope);
                builder.AddContent(13, tick.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Wraps the definition's content in SxWidget chrome, with toolbars and menu built from the
    /// same instance context. Close and resize are off because the lab controls size. With
    /// interactive false, as for the drag ghost, the expand and open-page callbacks are not wired.
    /// </summary>
    private RenderFragment RenderWidget(SxWidgetDefinition definition, WidgetSize size, WidgetInstanceContext context, bool interactive) => builder =>
    {
        var displayName = definition.GetDisplayName(L);
        builder.OpenComponent<SxWidget>(0);
        builder.AddComponentParameter(1, nameof(SxWidget.InstanceId), context.InstanceId);
        builder.AddComponentParameter(2, nameof(SxWidget.Size), size);
        builder.AddComponentParameter(3, nameof(SxWidget.HeaderText), definition.ShowChromeTitle ? displayName : null);
        builder.AddComponentParameter(4, nameof(SxWidget.Header), definition.ShowChromeTitle ? WidgetHeader(definition, displayName, context) : null);
        builder.AddComponentParameter(5, nameof(SxWidget.Actions), definition.RenderActions?.Invoke(context));
        builder.AddComponentParameter(6, nameof(SxWidget.LeftToolbar), definition.RenderLeftToolbar?.Invoke(context));
        builder.AddComponentParameter(7, nameof(SxWidget.RightToolbar), definition.RenderRightToolbar?.Invoke(context));
        builder.AddComponentParameter(8, nameof(SxWidget.BottomToolbar), definition.RenderBottomToolbar?.Invoke(context));
        builder.AddComponentParameter(9, nameof(SxWidget.ReserveTopToolbarSpace), definition.ReserveTopToolbarSpace);
        builder.AddComponentParameter(10, nameof(SxWidget.ReserveLeftToolbarSpace), definition.ReserveLeftToolbarSpace);
        builder.AddComponentParameter(11, nameof(SxWidget.ReserveRightToolbarSpace), definition.ReserveRightToolbarSpace);
        builder.AddComponentParameter(12, nameof(SxWidget.ReserveBottomToolbarSpace), definition.ReserveBottomToolbarSpace);
        builder.AddComponentParameter(13, nameof(SxWidget.ShowRightToolbarDivider), definition.ShowRightToolbarDivider);
        builder.AddComponentParameter(14, nameof(SxWidget.Menu), definition.RenderMenu?.Invoke(context));
        // Passes a snapshot array of the currently enabled sizes.
        builder.AddComponentParameter(15, nameof(SxWidget.SupportedSizes), _enabledSizes.ToArray());
        builder.AddComponentParameter(16, nameof(SxWidget.CanClose), false);
        builder.AddComponentParameter(17, nameof(SxWidget.CanResize), false);
        builder.AddComponentParameter(18, nameof(SxWidget.CanExpand), HasExpandAffordance(definition, size));
        if (interactive)
            builder.AddComponentParameter(19, nameof(SxWidget.OnExpand), EventCallback.Factory.Create(this, () => OpenPeek(definition, context.InstanceId)));
        builder.AddComponentParameter(20, nameof(SxWidget.CanOpenPage), HasFullPage(definition));
        if (interactive)
            builder.AddComponentParameter(21, nameof(SxWidget.OnOpenPage), EventCallback.Factory.Create(this, () => OpenFullPageAsync(definition.FullPageRoute)));
        builder.AddComponentParameter(22, nameof(SxWidget.AriaLabel), displayName + " " + SizeLabel(size));
        builder.AddComponentParameter(23, nameof(SxWidget.ChildContent), (RenderFragment)(b => b.AddContent(0, definition.Render(context))));
        builder.CloseComponent();
    };

    /// <summary>
    /// Subscribes before choosing a definition; DisposeAsync removes both handlers.
    /// </summary>
    protected override void OnInitialized()
    {
        Registry.Changed += OnRegistryChanged;
        L.Changed += OnLocaleChanged;
        EnsureSelectedDefinition();
    }

    /// <summary>
    /// Runs on every parameter update; sizes reset only when the selected definition actually
    /// changes.
    /// </summary>
    protected override void OnParametersSet()
    {
        EnsureSelectedDefinition();
    }

    /// <summary>
    /// Script work waits for the first render because the element references are empty before then.
    /// Rulers attach before Fit measures the viewport.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
            await AttachRulers();

        if (firstRender && AutoFitOnFirstRender)
            await FitCanvas();
    }

    /// <summary>
    /// Imports the module once, then attaches rulers to the viewport. Failures are ignored, and
    /// since only the first render calls this, the lab then has no script-driven rulers.
    /// </summary>
    private async Task AttachRulers()
    {
        if (_rulersAttached)
            return;

        try
        {
            _module ??= await JS.InvokeAsync<IJSObjectReference>(
                "import",
                JsModulePath);

            await _module.InvokeVoidAsync("attachRulers", _viewportRef);
            _rulersAttached = true;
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
    }

    /// <summary>
    /// Clears all size state when the registry is empty. Otherwise InitialWidgetId applies only
    /// while nothing is selected and only on an exact match, and a missing or vanished selection
    /// falls back to the first definition by display name. Sizes reset only when the selection
    /// differs from _sizeStateDefinitionId.
    /// </summary>
    private void EnsureSelectedDefinition()
    {
        var definitions = Definitions;
        if (definitions.Count == 0)
        {
            _selectedDefinitionId = null;
            _sizeStateDefinitionId = null;
            _enabledSizes.Clear();
            _placements.Clear();
            return;
        }

        if (!string.IsNullOrWhiteSpace(InitialWidgetId) &&
            definitions.Any(d => string.Equals(d.Id, InitialWidgetId, StringComparison.Ordinal)) &&
            _selectedDefinitionId is null)
        {
            _selectedDefinitionId = InitialWidgetId;
        }

        if (_selectedDefinitionId is null || definitions.All(d => !string.Equals(d.Id, _selectedDefinitionId, StringComparison.Ordinal)))
            _selectedDefinitionId = definitions[0].Id;

        var selected = SelectedDefinition;
        if (selected is not null && !string.Equals(_sizeStateDefinitionId, selected.Id, StringComparison.Ordinal))
            ResetSizes(selected);
    }

    /// <summary>
    /// Ignores blank ids and reselection of the current id, so picking the same widget again keeps
    /// its layout.
    /// </summary>
    private Task OnWidgetChanged(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || string.Equals(_selectedDefinitionId, id, StringComparison.Ordinal))
            return Task.CompletedTask;

        _selectedDefinitionId = id;
        var selected = SelectedDefinition;
        if (selected is not null)
            ResetSizes(selected);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shows the raw id when the registry cannot find the definition.
    /// </summary>
    private string WidgetLabel(string id) => Registry.Find(id)?.GetDisplayName(L) ?? id;

    /// <summary>
    /// Enables the definition's supported sizes, or AllSizes when it declares none, and falls back
    /// to its default size if that still leaves none. Manual mode is dropped and everything is
    /// re-arranged.
    /// </summary>
    private void ResetSizes(SxWidgetDefinition definition)
    {
        _sizeStateDefinitionId = definition.Id;
        _enabledSizes = [.. definition.SupportedSizes is { Count: > 0 } ? definition.SupportedSizes : SxWidgetDefinition.AllSizes];
        if (_enabledSizes.Count == 0)
            _enabledSizes.Add(definition.DefaultSize);

        _manualLayout = false;
        AutoArrange();
    }

    /// <summary>
    /// Turns on all nine matrix sizes and discards the manual layout.
    /// </summary>
    private void EnableAllSizes()
    {
        _enabledSizes = [.. MatrixSizes];
        _manualLayout = false;
        AutoArrange();
    }

    /// <summary>
    /// Disabling a size also drops its placement so its cells become free. In manual layout,
    /// existing previews stay put and a newly enabled size takes the first free slot; otherwise
    /// everything is re-arranged.
    /// </summary>
    private void ToggleSize(WidgetSize size, bool enabled)
    {
        if (enabled)
        {
            _enabledSizes.Add(size);
        }
        else
        {
            _enabledSizes.Remove(size);
            _placements.Remove(size);
        }

        if (_manualLayout)
        {
            EnsureMissingPlacements();
            return;
        }

        AutoArrange();
    }

    private void ToggleGrid() => _showGrid = !_showGrid;

    /// <summary>
    /// Sliders and presets both pass through these clamps, so stored values stay in range whatever
    /// the caller sends.
    /// </summary>
    private void OnZoomChanged(double value) =>
        _zoomPercent = Math.Clamp(value, 40.0, 140.0);

    private void OnCellSizeChanged(double value) =>
        _cellSizeRem = Math.Clamp(value, 9.0, 12.0);

    private void OnAspectChanged(double value) =>
        _aspect = Math.Clamp(value, -1, 1);

    private void OnFontScaleChanged(double value) =>
        _fontScalePercent = Math.Clamp(value, 80.0, 130.0);

    /// <summary>
    /// Pressing the open flyout's button closes it; pressing another button switches to that
    /// flyout.
    /// </summary>
    private void ToggleFlyout(LabFlyout flyout)
    {
        _openFlyout = _openFlyout == flyout ? null : flyout;
    }

    private void CloseFlyout() => _openFlyout = null;

    private bool IsFlyoutOpen(LabFlyout flyout) => _openFlyout == flyout;

    /// <summary>
    /// Takes the measured fit scale or an estimate, rounds it down to a 5% step and clamps to
    /// 40–100%, so Fit never zooms past actual size. Example: 0.73 gives floor(14.6) × 5 = 70%.
    /// StateHasChanged is requested because a call from OnAfterRenderAsync is not followed by an
    /// automatic re-render.
    /// </summary>
    private async Task FitCanvas()
    {
        var scale = await TryMeasureFitScale() ?? ComputeFallbackFitScale();
        _zoomPercent = Math.Clamp(Math.Floor(scale * 100.0 / 5.0) * 5.0, 40.0, 100.0);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Assumes 58 × 36 rem of space. Example: content of 9 columns by 3 rows with 10 rem cells is
    /// 96 × 31.5 rem, giving ratios of 0.604 and 1.14; the minimum, 0.604, becomes 60% in
    /// FitCanvas. Font scale enlarges the content being fitted.
    /// </summary>
    private double ComputeFallbackFitScale()
    {
        var columns = Math.Max(ContentColumns, 1);
        var rows = Math.Max(ContentRows, 1);
        var width = columns * CellWidthRem + (columns - 1) * BaseGridGapRem;
        var height = rows * CellHeightRem + (rows - 1) * BaseGridGapRem;
        return Math.Min(1, Math.Min(
            58.0 / Math.Max(width * FontScale, 1),
            36.0 / Math.Max(height * FontScale, 1)));
    }

    /// <summary>
    /// Converts the measured pixels to rem with the root font size and subtracts 2 rem of padding,
    /// then divides by the unscaled content times font scale, capped at 1. Example: 1200 × 800 px
    /// at 16 px is 73 × 48 rem; for 96 × 31.5 rem content the result is about 0.76, which becomes
    /// 75%. Returns null on script failure or a non-positive measurement.
    /// </summary>
    private async Task<double?> TryMeasureFitScale()
    {
        try
        {
            _module ??= await JS.InvokeAsync<IJSObjectReference>(
                "import",
                JsModulePath);

            var measurement = await _module.InvokeAsync<ViewportMeasurement>("measureViewport", _viewportRef);
            if (measurement is null || measurement.Width <= 0 || measurement.Height <= 0 || measurement.RootFontSize <= 0)
                return null;

            const double ViewportCanvasPaddingRem = 2.0;
            var availableWidth = Math.Max(1, measurement.Width / measurement.RootFontSize - ViewportCanvasPaddingRem);
            var availableHeight = Math.Max(1, measurement.Height / measurement.RootFontSize - ViewportCanvasPaddingRem);
            var columns = Math.Max(ContentColumns, 1);
            var rows = Math.Max(ContentRows, 1);
            var width = columns * CellWidthRem + (columns - 1) * BaseGridGapRem;
            var height = rows * CellHeightRem + (rows - 1) * BaseGridGapRem;
            return Math.Min(1, Math.Min(availableWidth / Math.Max(width * FontScale, 1), availableHeight / Math.Max(height * FontScale, 1)));
        }
        catch (JSDisconnectedException)
        {
            return null;
        }
        catch (JSException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Rebuilds the layout from scratch: enabled sizes placed first-fit in MatrixSizes order, with
    /// manual mode cleared.
    /// </summary>
    private void AutoArrange()
    {
        // Clearing must come first, or BuildOccupancy inside PlaceSizes would count the old
        // positions as taken.
        _placements.Clear();
        PlaceSizes(MatrixSizes.Where(_enabledSizes.Contains));
        _manualLayout = false;
    }

    /// <summary>
    /// Places only enabled sizes with no placement yet, leaving existing positions untouched.
    /// </summary>
    private void EnsureMissingPlacements()
    {
        var sizes = MatrixSizes.Where(size => _enabledSizes.Contains(size) && !_placements.ContainsKey(size)).ToArray();
        if (sizes.Length == 0)
            return;

        PlaceSizes(sizes);
    }

    /// <summary>
    /// Starts from the cells already taken and marks each new placement before placing the next
    /// size, so sizes in one batch never overlap. A size with no room is stored at (0,
    /// MaxPreviewRows), below the search area.
    /// </summary>
    private void PlaceSizes(IEnumerable<WidgetSize> sizes)
    {
        var occupied = BuildOccupancy();
        foreach (var size in sizes)
        {
            var span = size.ToSpan();
            var placement = FindPlacement(span, occupied, MaxPreviewRows);
            _placements[size] = placement;
            MarkOccupied(span, placement, occupied);
        }
    }

    /// <summary>
    /// Counts only enabled sizes with a stored placement; one size can be left out through
    /// excludeSize.
    /// </summary>
    private HashSet<(int Column, int Row)> BuildOccupancy(WidgetSize? excludeSize = null)
    {
        HashSet<(int Column, int Row)> occupied = [];
        foreach (var item in PreviewItems.Where(item => _placements.ContainsKey(item.Size) && item.Size != excludeSize))
            MarkOccupied(item.Span, item.Placement, occupied);
        return occupied;
    }

    /// <summary>
    /// Scans rows top to bottom and columns left to right, returning the first slot where the whole
    /// span is free, so items pack upward first. Example: a 2-column, 1-row span with cells 0–3 of
    /// row 0 taken tries columns 0–3, then lands at column 4 of row 0.
    /// </summary>
    private static LabPlacement FindPlacement(WidgetSpan span, HashSet<(int Column, int Row)> occupied, int maxRows)
    {
        for (var row = 0; row < maxRows; row++)
        {
            for (var column = 0; column <= CanvasColumns - span.Columns; column++)
            {
                var candidate = new LabPlacement(column, row);
                if (Fits(span, candidate, occupied))
                    return candidate;
            }
        }

        // Sentinel below the search range; callers that check row plus span rows against maxRows
        // treat it as no room.
        return new LabPlacement(0, maxRows);
    }

    /// <summary>
    /// Checks the left, top and right bounds, then every cell the span covers; callers limit the
    /// bottom row themselves.
    /// </summary>
    private static bool Fits(WidgetSpan span, LabPlacement placement, HashSet<(int Column, int Row)> occupied)
    {
        if (placement.Column < 0 || placement.Row < 0 || placement.Column + span.Columns > CanvasColumns)
            return false;

        for (var row = placement.Row; row < placement.Row + span.Rows; row++)
        {
            for (var column = placement.Column; column < placement.Column + span.Columns; column++)
            {
                if (occupied.Contains((column, row)))
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Adds every cell covered by the span at this placement to the occupancy set.
    /// </summary>
    private static void MarkOccupied(WidgetSpan span, LabPlacement placement, HashSet<(int Column, int Row)> occupied)
    {
        for (var row = placement.Row; row < placement.Row + span.Rows; row++)
        {
            for (var column = placement.Column; column < placement.Column + span.Columns; column++)
                occupied.Add((column, row));
        }
    }

    /// <summary>
    /// Instance ids follow lab-&lt;id&gt;-&lt;size in lower case&gt;, e.g. lab-&lt;id&gt;-wide; the
    /// drag ghost appends -drag so it never shares an id with the preview it copies.
    /// </summary>
    private WidgetInstanceContext ContextFor(SxWidgetDefinition definition, WidgetSize size, string? suffix = null)
    {
        var suffixPart = string.IsNullOrWhiteSpace(suffix) ? string.Empty : "-" + suffix;
        return new WidgetInstanceContext(
            $"lab-{definition.Id}-{size.ToString().ToLowerInvariant()}{suffixPart}",
            size);
    }

    /// <summary>
    /// Only the primary button arms a drag. The grab offset is the pointer's canvas point minus the
    /// preview's top-left in pixels, clamped to the preview's size. If the script cannot measure,
    /// the offset stays zero and the preview's corner follows the pointer.
    /// </summary>
    private async Task BeginPointerDrag(PointerEventArgs args, WidgetSize size)
    {
        if (args.Button != 0)
            return;

        _pendingDragSize = size;
        _draggedSize = null;
        _dragPreview = null;
        _dragStartClientX = args.ClientX;
        _dragStartClientY = args.ClientY;
        _dragPointerOffsetX = 0;
        _dragPointerOffsetY = 0;

        if (await TryMeasureCanvasPoint(args.ClientX, args.ClientY) is { } canvasPoint &&
            _placements.TryGetValue(size, out var placement))
        {
            var itemPoint = PlacementToCanvasPoint(placement);
            _dragPointerOffsetX = Math.Clamp(canvasPoint.X - itemPoint.X, 0, ItemWidthPx(size.ToSpan()));
            _dragPointerOffsetY = Math.Clamp(canvasPoint.Y - itemPoint.Y, 0, ItemHeightPx(size.ToSpan()));
        }
    }

    /// <summary>
    /// Acts only while a pointer drag is in progress, placing it from the drop event's offsets.
    /// </summary>
    private void HandleDrop(DragEventArgs args)
    {
        if (_draggedSize is not { } size)
            return;

        PlaceDraggedSize(size, Math.Max(0, args.OffsetX), Math.Max(0, args.OffsetY));
    }

    /// <summary>
    /// Before a drag starts, compares straight-line travel from the press point with the threshold:
    /// 3 and 4 px (5 px) stay a click, while 4.5 and 4.5 px (about 6.4 px) start the drag. It then
    /// asks the script to auto-scroll the viewport and rebuilds the preview from the measured
    /// canvas point, or from the event offsets if measuring fails.
    /// </summary>
    private async Task HandlePointerMove(PointerEventArgs args)
    {
        if (_draggedSize is null)
        {
            if (_pendingDragSize is not { } pendingSize)
                return;

            var dx = args.ClientX - _dragStartClientX;
            var dy = args.ClientY - _dragStartClientY;
            if (Math.Sqrt(dx * dx + dy * dy) < DragStartThresholdPx)
                return;

            _draggedSize = pendingSize;
            _pendingDragSize = null;
        }

        var size = _draggedSize.Value;
        await AutoScrollViewport(args.ClientX, args.ClientY);
        var canvasPoint = await TryMeasureCanvasPoint(args.ClientX, args.ClientY);
        UpdateDragPreview(
            size,
            canvasPoint?.X ?? Math.Max(0, args.OffsetX),
            canvasPoint?.Y ?? Math.Max(0, args.OffsetY));
    }

    /// <summary>
    /// A release with no active drag only disarms the pending press, leaving a plain click.
    /// </summary>
    private async Task HandlePointerDrop(PointerEventArgs args)
    {
        if (_draggedSize is not { } size)
        {
            _pendingDragSize = null;
            return;
        }

        var canvasPoint = await TryMeasureCanvasPoint(args.ClientX, args.ClientY);
        PlaceDraggedSize(
            size,
            canvasPoint?.X ?? Math.Max(0, args.OffsetX),
            canvasPoint?.Y ?? Math.Max(0, args.OffsetY));
    }

    /// <summary>
    /// Cancelling or leaving the canvas drops the drag without changing any placement.
    /// </summary>
    private void EndPointerDrag(PointerEventArgs _)
    {
        _pendingDragSize = null;
        _draggedSize = null;
        _dragPreview = null;
    }

    /// <summary>
    /// Recomputes the preview at the release point and commits every placement in it, since reflow
    /// may have moved other previews too. An invalid drop leaves the layout unchanged, and either
    /// way all drag state is cleared.
    /// </summary>
    private void PlaceDraggedSize(WidgetSize size, double offsetX, double offsetY)
    {
        var preview = BuildDragPreview(size, offsetX, offsetY);
        _dragPreview = preview;
        if (!preview.IsValid)
        {
            _pendingDragSize = null;
            _draggedSize = null;
            _dragPreview = null;
            return;
        }

        foreach (var item in preview.Placements)
            _placements[item.Key] = item.Value;

        // Marks the layout as manual so that later size toggles keep these positions.
        _manualLayout = true;
        _pendingDragSize = null;
        _draggedSize = null;
        _dragPreview = null;
    }

    private void UpdateDragPreview(WidgetSize size, double offsetX, double offsetY)
    {
        _dragPreview = BuildDragPreview(size, offsetX, offsetY);
    }

    /// <summary>
    /// Maps a canvas pixel point to a cell using the pitch of scaled cell plus gap, at 16 px per
    /// rem. Example: 10 rem cells at 85% give 8.5 + 0.6375 = 9.1375 rem, about 146.2 px; x 500 with
    /// a 40 px grab offset gives floor(460 / 146.2) = column 3.
    /// </summary>
    private LabDragPreview BuildDragPreview(WidgetSize size, double offsetX, double offsetY)
    {
        var span = size.ToSpan();
        var cellPitchPx = (DisplayCellWidthRem + DisplayGridGapRem) * 16.0;
        var rowPitchPx = (DisplayCellHeightRem + DisplayGridGapRem) * 16.0;

        var candidateColumn = (int)Math.Floor((offsetX - _dragPointerOffsetX) / Math.Max(cellPitchPx, 1));
        var candidateRow = (int)Math.Floor((offsetY - _dragPointerOffsetY) / Math.Max(rowPitchPx, 1));

        // Clamped values only position the ghost; validity uses the unclamped cell, so a drop off
        // the grid is refused rather than snapped into place.
        var clampedColumn = Math.Clamp(candidateColumn, 0, Math.Max(0, CanvasColumns - span.Columns));
        var clampedRow = Math.Clamp(candidateRow, 0, MaxPreviewRows - span.Rows);
        var target = new LabPlacement(clampedColumn, clampedRow);

        var requestedFits = candidateColumn >= 0 &&
            candidateRow >= 0 &&
            candidateColumn + span.Columns <= CanvasColumns &&
            candidateRow + span.Rows <= MaxPreviewRows;

        // Reflow is attempted only when the requested cell lies fully inside the grid.
        var preview = requestedFits ? BuildReflowPreview(size, target) : null;
        return new LabDragPreview(
            size,
            span,
            target,
            requestedFits && preview is not null,
            preview ?? EmptyPreviewPlacements);
    }

    /// <summary>
    /// Pins the dragged size at the target and re-places every other enabled size first-fit in
    /// MatrixSizes order around it, ignoring their current positions. Returns null, meaning an
    /// invalid drop, when the target is out of bounds or any other size would extend past
    /// MaxPreviewRows.
    /// </summary>
    private IReadOnlyDictionary<WidgetSize, LabPlacement>? BuildReflowPreview(WidgetSize draggedSize, LabPlacement target)
    {
        var draggedSpan = draggedSize.ToSpan();
        if (target.Column < 0 ||
            target.Row < 0 ||
            target.Column + draggedSpan.Columns > CanvasColumns ||
            target.Row + draggedSpan.Rows > MaxPreviewRows)
            return null;

        HashSet<(int Column, int Row)> occupied = [];
        var preview = new Dictionary<WidgetSize, LabPlacement>
        {
            [draggedSize] = target
        };
        MarkOccupied(draggedSpan, target, occupied);

        foreach (var size in MatrixSizes.Where(size => _enabledSizes.Contains(size) && size != draggedSize))
        {
            var span = size.ToSpan();
            var placement = FindPlacement(span, occupied, MaxPreviewRows);
            // Catches both a slot that reaches too low and the (0, MaxPreviewRows) no-room
            // sentinel.
            if (placement.Row + span.Rows > MaxPreviewRows)
                return null;

            preview[size] = placement;
            MarkOccupied(span, placement, occupied);
        }

        return preview;
    }

    /// <summary>
    /// Asks the script to convert client coordinates into canvas pixels; returns null when the
    /// script fails, and callers then fall back to the event offsets.
    /// </summary>
    private async Task<CanvasPoint?> TryMeasureCanvasPoint(double clientX, double clientY)
    {
        try
        {
            _module ??= await JS.InvokeAsync<IJSObjectReference>(
                "import",
                JsModulePath);

            return await _module.InvokeAsync<CanvasPoint>("measureCanvasPoint", _canvasRef, clientX, clientY);
        }
        catch (JSDisconnectedException)
        {
            return null;
        }
        catch (JSException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Errors are ignored, so a drag continues without scrolling when the script is unavailable.
    /// </summary>
    private async Task AutoScrollViewport(double clientX, double clientY)
    {
        try
        {
            _module ??= await JS.InvokeAsync<IJSObjectReference>(
                "import",
                JsModulePath);

            await _module.InvokeVoidAsync("autoScrollViewport", _viewportRef, clientX, clientY);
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
    }

    private static bool HasFullPage(SxWidgetDefinition definition) =>
        !string.IsNullOrEmpty(definition.FullPageRoute);

    /// <summary>
    /// Expand is offered when there is a full page or when the expanded size differs from the size
    /// shown; a preview already at its expanded size with no page gets no expand control.
    /// </summary>
    private static bool HasExpandAffordance(SxWidgetDefinition definition, WidgetSize size) =>
        HasFullPage(definition) || definition.ExpandedSize != size;

    private void OpenPeek(SxWidgetDefinition definition, string instanceId)
    {
        _peekDefinition = definition;
        _peekInstanceId = instanceId;
    }

    /// <summary>
    /// Handles only closing; OpenPeek does the opening.
    /// </summary>
    private Task OnPeekOpenChanged(bool open)
    {
        if (!open)
        {
            _peekDefinition = null;
            _peekInstanceId = null;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Uses a registered ISxNavigationService when available and otherwise NavigationManager; with
    /// neither, or with a blank route, nothing happens.
    /// </summary>
    private async Task OpenFullPageAsync(string? route)
    {
        if (string.IsNullOrEmpty(route))
            return;

        if (Services.GetService(typeof(ISxNavigationService)) is ISxNavigationService nav)
            await nav.NavigateToAsync(route)!;
        else
            Nav?.NavigateTo(route);
    }

    /// <summary>
    /// A header-icon renderer takes precedence over a named icon; the accessory content is wrapped
    /// in its own span.
    /// </summary>
    private RenderFragment WidgetHeader(SxWidgetDefinition definition, string displayName, WidgetInstanceContext context) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-widget-lab__widget-heading");
        builder.AddAttribute(14, CssScope);

        if (definition.RenderHeaderIcon is not null)
        {
            builder.AddContent(2, definition.RenderHeaderIcon(context));
        }
        else if (!string.IsNullOrWhiteSpace(definition.Icon))
        {
            builder.OpenComponent<SxIcon>(3);
            builder.AddComponentParameter(4, nameof(SxIcon.Name), definition.Icon);
            builder.AddComponentParameter(5, nameof(SxIcon.Size), IconSize.Size12);
            builder.AddComponentParameter(6, nameof(SxIcon.Class), "sx-widget-lab__widget-heading-icon");
            builder.CloseComponent();
        }

        builder.OpenComponent<SxTypography>(7);
        builder.AddComponentParameter(8, nameof(SxTypography.Variant), TypographyVariant.Label);
        builder.AddComponentParameter(9, nameof(SxTypography.Class), "sx-widget-lab__widget-heading-text");
        builder.AddComponentParameter(10, nameof(SxTypography.ChildContent), (RenderFragment)(b => b.AddContent(0, displayName)));
        builder.CloseComponent();

        if (definition.RenderHeaderAccessory is not null)
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "sx-widget-lab__widget-heading-extra");
            builder.AddAttribute(15, CssScope);
            builder.AddContent(13, definition.RenderHeaderAccessory(context));
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>
    /// Draws one cell per matrix size, in MatrixSizes order, marking enabled sizes active.
    /// </summary>
    private RenderFragment RenderSizeMatrixIcon() => builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "sx-widget-lab__matrix-icon");
        builder.AddAttribute(2, "aria-hidden", "true");
        builder.AddAttribute(5, CssScope);

        foreach (var size in MatrixSizes)
        {
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", GetMatrixCellClass(size));
            builder.AddAttribute(6, CssScope);
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>
    /// Uses the reflowed placement during a valid drag and the stored placement otherwise.
    /// </summary>
    private LabPlacement EffectivePlacement(LabPreview item)
    {
        return PreviewPlacements?.TryGetValue(item.Size, out var placement) == true
            ? placement
            : item.Placement;
    }

    private string PreviewStyle(LabPreview item)
    {
        return PositionedStyle(EffectivePlacement(item), item.Span);
    }

    private string DragGhostStyle(LabDragPreview preview)
    {
        return PositionedStyle(preview.Placement, preview.Span);
    }

    /// <summary>
    /// Left and top are the cell index times the pitch; width and height cover the spanned cells
    /// plus the gaps between them. Example at 85%: column 2 is 2 × 9.1375 = 18.275 rem, and a
    /// 2-column span is 2 × 8.5 + 0.6375 = 17.6375 rem, written with at most three decimals.
    /// </summary>
    private string PositionedStyle(LabPlacement placement, WidgetSpan span)
    {
        var left = placement.Column * (DisplayCellWidthRem + DisplayGridGapRem);
        var top = placement.Row * (DisplayCellHeightRem + DisplayGridGapRem);
        var width = span.Columns * DisplayCellWidthRem + (span.Columns - 1) * DisplayGridGapRem;
        var height = span.Rows * DisplayCellHeightRem + (span.Rows - 1) * DisplayGridGapRem;

        return string.Join(
            ';',
            $"left:{CssNumber(left)}rem",
            $"top:{CssNumber(top)}rem",
            $"width:{CssNumber(width)}rem",
            $"height:{CssNumber(height)}rem");
    }

    /// <summary>
    /// Marks the preview being dragged so it can be styled apart from the ghost.
    /// </summary>
    private string PreviewClass(LabPreview item) => CombineClass(
        "sx-widget-lab__preview",
        _draggedSize == item.Size ? "sx-is-dragging" : null);

    /// <summary>
    /// Same geometry as PositionedStyle but in pixels at 16 per rem, for comparison with canvas
    /// points measured by the script.
    /// </summary>
    private CanvasPoint PlacementToCanvasPoint(LabPlacement placement) => new(
        placement.Column * (DisplayCellWidthRem + DisplayGridGapRem) * 16.0,
        placement.Row * (DisplayCellHeightRem + DisplayGridGapRem) * 16.0);

    private double ItemWidthPx(WidgetSpan span) =>
        (span.Columns * DisplayCellWidthRem + (span.Columns - 1) * DisplayGridGapRem) * 16.0;

    private double ItemHeightPx(WidgetSpan span) =>
        (span.Rows * DisplayCellHeightRem + (span.Rows - 1) * DisplayGridGapRem) * 16.0;

    /// <summary>
    /// Reads rows first, so a span of 2 rows and 4 columns shows as "2×4".
    /// </summary>
    private static string SizeLabel(WidgetSize size)
    {
        var span = size.ToSpan();
        return $"{span.Rows}×{span.Columns}";
    }

    /// <summary>
    /// Emits one tick per 0.5 logical rem from zero to the canvas length, inclusive. Whole-rem
    /// ticks get the whole class, and even ones also get a label with the unscaled value. Example:
    /// a 96 rem canvas gives floor(96 / 0.5) + 1 = 193 ticks labeled 0, 2, …, 96, each placed at
    /// value × CanvasScale.
    /// </summary>
    private IEnumerable<LabRulerTick> BuildRulerTicks(double logicalLengthRem, bool horizontal)
    {
        var count = (int)Math.Floor(logicalLengthRem / RulerStepRem);
        for (var i = 0; i <= count; i++)
        {
            var value = i * RulerStepRem;
            var isWhole = Math.Abs(value - Math.Round(value)) < 0.001;
            var isLabeled = isWhole && ((int)Math.Round(value) % 2 == 0);
            var cssClass = CombineClass(
                "sx-widget-lab__ruler-tick",
                isWhole ? "sx-is-whole" : "sx-is-half",
                isLabeled ? "sx-is-labeled" : null);
            var position = horizontal
                ? $"left:{CssNumber(value * CanvasScale)}rem"
                : $"top:{CssNumber(value * CanvasScale)}rem";

            yield return new LabRulerTick(
                cssClass,
                position,
                isLabeled ? CssNumber(value) : null);
        }
    }

    private string GetMatrixCellClass(WidgetSize size)
    {
        return CombineClass(
            "sx-widget-lab__matrix-cell",
            _enabledSizes.Contains(size) ? "sx-is-active" : null);
    }

    private string DragGhostClass(LabDragPreview preview)
    {
        return CombineClass(
            "sx-widget-lab__drag-ghost",
            preview.IsValid ? "sx-is-valid" : "sx-is-invalid");
    }

    private static string CssVar(string name, string value) => $"{name}:{value}";

    /// <summary>
    /// Invariant culture with at most three decimals: 0.85 prints as "0.85" and 81.6 as "81.6".
    /// </summary>
    private static string CssNumber(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Re-selects and re-renders through InvokeAsync so both run on the component's dispatcher; a
    /// removed selection falls back to the first definition.
    /// </summary>
    private void OnRegistryChanged()
    {
        _ = InvokeAsync(() =>
        {
            EnsureSelectedDefinition();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Re-renders through the dispatcher so labels pick up the new locale.
    /// </summary>
    private void OnLocaleChanged() => _ = InvokeAsync(StateHasChanged);

    private string GetClass() => CombineClass("sx-widget-lab", Class);

    /// <summary>
    /// Unsubscribes first, then detaches the rulers only if they were attached, and releases the
    /// module; script failures during teardown are ignored.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Registry.Changed -= OnRegistryChanged;
        L.Changed -= OnLocaleChanged;

        if (_module is not null)
        {
            try
            {
                if (_rulersAttached)
                    await _module.InvokeVoidAsync("detachRulers", _viewportRef);

                await _module.DisposeAsync();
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
        }
    }

    /// <summary>
    /// Result shape of measureViewport: width and height in pixels plus the root font size in
    /// pixels.
    /// </summary>
    private sealed record ViewportMeasurement(double Width, double Height, double RootFontSize);

    /// <summary>
    /// Canvas coordinates in pixels, returned by measureCanvasPoint and also computed for preview
    /// corners by PlacementToCanvasPoint.
    /// </summary>
    private sealed record CanvasPoint(double X, double Y);
}

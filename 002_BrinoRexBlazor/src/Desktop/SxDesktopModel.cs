/*
 * Holds the live state of a widget desktop: one layout of pages and widgets per profile, the
 * floating window or device canvas those layouts render into, and the grid geometry derived from
 * both. Measurements and view actions mostly end in Recompute, which resolves the layout mode,
 * derives columns, cell sizes and rows per page, swaps in the positions stored for the resulting
 * grid shape, and then repacks or repaginates the widgets. Widget and page actions change
 * CurrentLayout, reflow it and persist it, while the agent-facing JSON properties read the same
 * state. Layouts and view settings are saved as JSON preferences under keys built from the surface
 * key, and preference events reload them unless the model is editing or saving. Configure must run
 * before initialization, because once IsInitialized is true it returns without changing anything.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Desktop;

/// <summary>
/// Exposed to agents as the "desktop" object; members tagged SxAgentState are readable state, and
/// members tagged SxAgentAction are callable actions that change it.
/// </summary>
[SxAgentObject("Desktop", Name = "desktop", Description = "Live desktop widget layout object.")]
public sealed class SxDesktopModel : SxComponentModel, ISxDeviceView
{
    /// <summary>
    /// Used whenever the browser reports no rem size. With it, the default scroll cell bounds come
    /// to 9 × 16 = 144 px and 12 × 16 = 192 px.
    /// </summary>
    private const double DefaultEffectiveRemPx = 16D;
    private const double DefaultMinScrollCellRem = 9d;
    private const double DefaultMaxScrollCellRem = 12d;
    private const double DefaultMinScrollCellPx = DefaultMinScrollCellRem * DefaultEffectiveRemPx;
    private const double DefaultMaxScrollCellPx = DefaultMaxScrollCellRem * DefaultEffectiveRemPx;

    // Height (in CSS px) reserved for the in-surface page dots when the
    // presentation decides to render them. Both App-Canvas and Max-Window
    // decide independently (see ShouldShowInSurfaceDots), and DesktopView's
    // wrapper height and the inner canvas layout agree on this band size.
    private const double DotsBandPx = 28d;

    private readonly ISxWidgetRegistry _registry;
    private readonly IUserPreferences? _preferences;
    private readonly IUserPreferencesChangeNotifier? _preferenceNotifier;
    /// <summary>
    /// Seed layout from Configure. BuildSeed clones it for a profile that has no saved layout, and
    /// Configure reads its placed cells into _seedPins.
    /// </summary>
    private DesktopLayout _seed;
    /// <summary>
    /// Cache holding one layout per profile id. ActivateProfileLayout fills it lazily from
    /// preferences or the seed, and a preference change for a layout key evicts that profile's
    /// entry.
    /// </summary>
    private readonly Dictionary<string, DesktopLayout> _layouts = new(StringComparer.Ordinal);
    private IReadOnlyList<DesktopProfile> _profiles = DesktopProfile.Presets;
    private string _activeProfileId = "fill";
    /// <summary>
    /// Rotation of the active profile in degrees. Each profile's last value is kept in
    /// _orientations so that switching back restores it.
    /// </summary>
    private int _orientation;
    private SxDesktopFitMode _fitMode = SxDesktopFitMode.Fit;
    private double _zoomLevel = 1d;
    private bool _editMode;
    private bool _showDeviceFrame = true;
    private bool _squareCells;
    /// <summary>
    /// Always equal to _cellWidthPx after Recompute; kept as a separate public value for callers
    /// that read a single cell size.
    /// </summary>
    private double _cellSizePx;
    private double _cellWidthPx;
    private double _cellHeightPx;
    private int _rowsPerPage;
    /// <summary>
    /// Per-profile orientation in degrees, saved in the view record and normalized on load into the
    /// 0–359 range.
    /// </summary>
    private readonly Dictionary<string, int> _orientations = new(StringComparer.Ordinal);
    /// <summary>
    /// Container size last passed to SetViewport. Zero means nothing has been measured yet, and the
    /// window and scale helpers then fall back to defaults.
    /// </summary>
    private double _measuredWidth;
    private double _measuredHeight;
    private double _rootWidth;
    private double _gapPx;
    private double _canvasWidth;
    private double _canvasHeight;
    private DesktopPageState _active = new();
    /// <summary>
    /// Shape key ("v4", "h3", "p4x6") whose positions are live in CurrentLayout. Null means the
    /// next Recompute adopts the current shape without first capturing the outgoing one.
    /// </summary>
    private string? _activeLayoutShapeKey;

    // The droppable surface: all breakpoint logic is relative to the viewport
    // of this surface (width-based switch between horizontal and vertical
    // scrolling), so an App Canvas inside a constrained window — for example a
    // wide, short window — no longer degenerates into a tiny grid.
    private double _windowX;
    private double _windowY;
    private double _windowWidth;
    private double _windowHeight;
    /// <summary>
    /// Stays false until a measurement or a restored view sets the window. Until then, fill
    /// surfaces size themselves from the measured container instead of the window.
    /// </summary>
    private bool _windowInitialized;
    /// <summary>
    /// When set, every SetViewport resets the fill window to the full container and centers it.
    /// FitToContainer sets it; SetWindowSize clears it.
    /// </summary>
    private bool _autoFill;
    /// <summary>
    /// Grid column count after the last Recompute or pack. In horizontal scroll it is an extent
    /// that packing and ApplyWidgetPlacements can widen, not a cap on placement.
    /// </summary>
    private int _currentColumns = 4;
    private double _scale = 1d;
    /// <summary>
    /// Mode resolved by the previous Recompute, compared on the next pass to detect a grid-shape
    /// change.
    /// </summary>
    private SxDesktopLayoutMode _resolvedMode = SxDesktopLayoutMode.VerticalScroll;
    private double _minScrollCellPx = DefaultMinScrollCellPx;
    private double _maxScrollCellPx = DefaultMaxScrollCellPx;
    private bool _minScrollCellTracksEffectiveRem = true;
    private bool _maxScrollCellTracksEffectiveRem = true;
    private double _effectiveRemPx = DefaultEffectiveRemPx;
    /// <summary>
    /// Width threshold for Auto mode: at or above it the surface scrolls vertically, and a native
    /// surface hides its in-surface dots.
    /// </summary>
    private double _desktopMinWidthPx = 1024;
    /// <summary>
    /// Row count of horizontal scrolling, set by Recompute and read by PackScroll and the shape and
    /// arrangement keys.
    /// </summary>
    private int _scrollRows = 1;
    private SxDesktopLayoutMode _layoutMode = SxDesktopLayoutMode.Auto;
    private bool _allowEmulation = true;
    /// <summary>
    /// Column counts chosen by ComputeColumns for paged responsive surfaces. Widths up to 600 px
    /// use the narrow count, up to 1040 px the medium count, and wider surfaces the wide count.
    /// </summary>
    private int _narrowColumns = 2;
    private int _mediumColumns = 4;
    private int _wideColumns = 6;
    private readonly double _narrowMaxWidth = 600d;
    private readonly double _mediumMaxWidth = 1040d;
    // Clamp for dragged/resized windows: keep at least this much of the
    // window visible horizontally and vertically inside the surface.
    private const double KeepVisible = 48d;
    /// <summary>
    /// Smallest window side in px. ClampWindow and SetWindowSize raise narrower or shorter windows
    /// to it; ClampWindow first caps it at the surface size.
    /// </summary>
    private const double MinWindow = 240d;
    private const double FitMargin = 24d;

    /// <summary>
    /// Shared by layout, view and snapshot serialization. Enums are written by name, and null
    /// members are omitted, so an absent snapshot position disappears from the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// Seed cells keyed by instance id as [column, row]. ApplyOrAutoArrange uses them only when a
    /// layout has no stored arrangement at all.
    /// </summary>
    private Dictionary<string, int[]> _seedPins = new(StringComparer.Ordinal);
    private string _surfaceKey = "default";
    /// <summary>
    /// Set around each preferences write so that HandlePreferenceChanged ignores any change event
    /// the write raises while it is in progress.
    /// </summary>
    private bool _isSavingPreferences;

    /// <summary>
    /// The registry is required. The change notifier is the same preferences object whenever it
    /// also implements IUserPreferencesChangeNotifier; otherwise external edits go unobserved.
    /// </summary>
    public SxDesktopModel(
        ISxWidgetRegistry registry,
        IUserPreferences? preferences = null)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _preferences = preferences;
        _preferenceNotifier = preferences as IUserPreferencesChangeNotifier;
    }

    /// <summary>
    /// Raised with the new value only when SetEditMode actually flips the flag, after the layout
    /// and view have been saved on exit.
    /// </summary>
    public event Action<bool>? EditModeChanged;
    /// <summary>
    /// Fires when the effective layout mode (horizontal / vertical /
    /// paged / etc.) changes — e.g. through the geometry toolbar, a
    /// preference round-trip, or the widget editor. Consumers that need
    /// the new mode confirmed before applying further changes (the
    /// blueprint UI editor's <c>UIDesktopLayout</c> binding) hook this
    /// instead of forcing a second save.
    /// </summary>
    public event Action<SxDesktopLayoutMode>? LayoutModeChanged;

    /// <summary>
    /// Sets the surface key, seed, breakpoints, profiles and cell bounds. It takes effect only
    /// before initialization; on an initialized model it returns immediately.
    /// </summary>
    public void Configure(
        string surfaceKey,
        DesktopLayout? seed,
        int narrowColumns,
        int mediumColumns,
        int wideColumns,
        string defaultProfileId = "fill",
        SxDesktopFitMode fitMode = SxDesktopFitMode.Fit,
        IReadOnlyList<DesktopProfile>? profiles = null,
        bool fillViewport = false,
        SxDesktopLayoutMode layoutMode = SxDesktopLayoutMode.Auto,
        bool allowEmulation = true,
        double minScrollCellPx = DefaultMinScrollCellPx,
        double maxScrollCellPx = DefaultMaxScrollCellPx)
    {
        if (IsInitialized)
        {
            return;
        }

        _autoFill = fillViewport;
        _allowEmulation = allowEmulation;
        _layoutMode = layoutMode;
        // A bound that is non-positive or equal to its default follows the browser rem size
        // instead of staying fixed. For example, 144 px tracks the rem size, while 150 px stays
        // fixed at 150.
        _minScrollCellTracksEffectiveRem = minScrollCellPx <= 0 || Math.Abs(minScrollCellPx - DefaultMinScrollCellPx) < 0.001;
        _maxScrollCellTracksEffectiveRem = maxScrollCellPx <= 0 || Math.Abs(maxScrollCellPx - DefaultMaxScrollCellPx) < 0.001;
        // The maximum is never allowed below the minimum: a minimum of 200 with a maximum of 150
        // stores 200 for both.
        _minScrollCellPx = minScrollCellPx > 0 ? minScrollCellPx : DefaultMinScrollCellPx;
        _maxScrollCellPx = maxScrollCellPx > 0
            ? Math.Max(maxScrollCellPx, _minScrollCellPx)
            : Math.Max(DefaultMaxScrollCellPx, _minScrollCellPx);
        _surfaceKey = string.IsNullOrWhiteSpace(surfaceKey) ? "default" : surfaceKey;
        _seed = seed;
        // Pins are rebuilt from scratch, so only widgets placed in the current seed, with column
        // and row both at least 0, are remembered.
        _seedPins = [];
        if (seed is not null)
        {
            foreach (var page in seed.Pages)
            {
                foreach (var widget in page.Widgets)
                {
                    if (widget.Column >= 0 && widget.Row >= 0)
                    {
                        _seedPins[widget.InstanceId] = [widget.Column, widget.Row];
                    }
                }
            }
        }

        // Column counts are forced to at least 1, because the grid math divides by them.
        _narrowColumns = Math.Max(1, narrowColumns);
        _mediumColumns = Math.Max(1, mediumColumns);
        _wideColumns = Math.Max(1, wideColumns);
        _fitMode = fitMode;

        if (!allowEmulation)
        {
            // Native-only: ignore the emulation profiles, stay on the fill
            // profile so the surface fills the container with a live cell
            // grid, and resolve the effective layout mode from the width
            // alone. The native renderer key is "native" — a distinct
            // profile that shares layout-management semantics with fill.
            _profiles = DesktopProfile.NativeOnly;
            _activeProfileId = "native";
        }
        else
        {
            _profiles = profiles is { Count: > 0 }
                ? profiles
                : DesktopProfile.EmulationTargets;
            // An unknown default id resolves to the first fill profile in the list, or to
            // DesktopProfile.Fill when the list has none.
            _activeProfileId = ResolveProfile(defaultProfileId).Id;
        }

        // Starting column count: the medium breakpoint for responsive profiles, otherwise the
        // profile's fixed column count. Recompute overwrites it once a size is measured.
        _currentColumns = ActiveProfile.IsResponsive ? _mediumColumns : ActiveProfile.Columns;
    }

    protected override async ValueTask OnInitializeAsync(
        SxPresentationModelContext context,
        CancellationToken cancellationToken)
    {
        if (_preferences is not null)
        {
            _preferences.ScopeChanged += HandlePreferenceScopeChanged;
            // Each subscription registers its own removal with OnDispose, so disposal detaches the
            // handlers.
            OnDispose(() => _preferences.ScopeChanged -= HandlePreferenceScopeChanged);
        }

        if (_preferenceNotifier is not null)
        {
            _preferenceNotifier.PreferenceChanged += HandlePreferenceChanged;
            OnDispose(() =>
                _preferenceNotifier.PreferenceChanged -= HandlePreferenceChanged);
        }

        // The synchronous reads below see only what the store holds in memory; a browser store
        // keeps these keys in localStorage, so they are read into it first, every profile's
        // layout too, because a profile switch reads its layout synchronously.
        if (_preferences is IAsyncUserPreferences asyncPreferences)
        {
            await asyncPreferences.GetAsync(ViewKey(), string.Empty, cancellationToken);
            foreach (var profile in _profiles)
            {
                await asyncPreferences.GetAsync(LayoutKey(profile.Id), string.Empty, cancellationToken);
            }
        }

        // Order matters: LoadView restores the saved orientations before they are clamped for the
        // active profile, and the profile's layout is activated only after the view (including the
        // layout mode) is known.
        LoadView();
        _orientation = DeviceGeometry.ClampOrientation(
            ActiveProfile,
            _orientations.GetValueOrDefault(_activeProfileId));
        ActivateProfileLayout();
    }

    public IReadOnlyList<DesktopPageState> Pages => CurrentLayout.Pages;
    public DesktopPageState ActivePage => _active;
    public IReadOnlyList<DesktopProfile> Profiles => _profiles;
    /// <summary>
    /// Resolved again on every read, so an id missing from the profile list silently maps to the
    /// fill fallback chain in ResolveProfile.
    /// </summary>
    public DesktopProfile ActiveProfile => ResolveProfile(_activeProfileId);
    /// <summary>
    /// Responsive profiles fill their container; fixed device profiles render as a canvas of their
    /// own size.
    /// </summary>
    public SxDesktopSizeMode SizeMode => ActiveProfile.IsResponsive
        ? SxDesktopSizeMode.Fill
        : SxDesktopSizeMode.Canvas;
    public bool IsNative => ActiveProfile.IsNative;

    /// <summary>
    /// Whether the surface should offer and use device emulation. False in
    /// native-only mode: no geometry toolbar, no page dots, no grid
    /// overlay — the surface is a plain, live native desktop.
    /// </summary>
    public bool AllowEmulation => _allowEmulation;

    public SxDesktopLayoutMode LayoutMode => _layoutMode;
    /// <summary>
    /// Recomputed on every read from the current window or measurement; it is not the cached value
    /// _resolvedMode.
    /// </summary>
    public SxDesktopLayoutMode ResolvedLayoutMode => ResolveMode();

    /// <summary>The surface renders its own page rail (fill + paged).</summary>
    public bool ShowPageRail => ResolveMode() == SxDesktopLayoutMode.Paged;
    public SxDesktopFitMode FitMode => _fitMode;
    public int CurrentColumns => _currentColumns;
    public double CellSizePx => _cellSizePx;
    public double CellWidthPx => _cellWidthPx;
    public double CellHeightPx => _cellHeightPx;
    public int RowsPerPage => _rowsPerPage;
    public double CanvasWidth => _canvasWidth;
    public double CanvasHeight => _canvasHeight;
    public double Scale => _scale;
    public double MeasuredWidth => _measuredWidth;
    public double MeasuredHeight => _measuredHeight;
    /// <summary>
    /// Sums only positive badge values. A widget whose definition is missing, or whose definition
    /// has no badge function, adds nothing. Each widget is passed to the badge function through a
    /// fresh WidgetInstanceContext.
    /// </summary>
    public int PageBadge(DesktopPageState page)
    {
        var total = 0;
        foreach (var widget in page.Widgets)
        {
            var badge = _registry.Find(widget.DefinitionId)?.Badge?.Invoke(
                new WidgetInstanceContext(widget.InstanceId, widget.Size, widget.Settings, true));
            if (badge is > 0)
            {
                total += badge.Value;
            }
        }

        return total;
    }

    public SxWidgetDefinition? Resolve(WidgetInstance instance) => _registry.Find(instance.DefinitionId);

    /// <summary>
    /// The instance override wins, then the definition's policy, and Live when neither exists.
    /// </summary>
    public WidgetPreviewPolicy EffectivePreviewPolicy(WidgetInstance instance)
        => instance.PreviewPolicyOverride ?? Resolve(instance)?.PreviewPolicy ?? WidgetPreviewPolicy.Live;

    [SxAgentState("Id of the active desktop page.", Name = "active-page-id", Domain = "desktop")]
    public string? ActivePageId => _active.PageId;

    [SxAgentState("Number of desktop pages (spaces) in the active profile.", Name = "page-count", Domain = "desktop")]
    public int PageCount => CurrentLayout.Pages.Count;

    /// <summary>
    /// Counts widgets on every page of the active profile's layout, not only on the active page.
    /// </summary>
    [SxAgentState("Total number of placed widgets across all pages of the active profile.", Name = "widget-count", Domain = "desktop")]
    public int WidgetCount => CurrentLayout.Pages.Sum(page => page.Widgets.Count);

    [SxAgentState("Whether the desktop is in edit mode (drag / resize / add / remove enabled).", Name = "edit-mode", Domain = "desktop")]
    public bool EditMode => _editMode;

    [SxAgentState("Active device/canvas profile id (e.g. fill, iphone, ipad-portrait).", Name = "active-profile", Domain = "desktop")]
    public string? ActiveProfileId => _activeProfileId;

    [SxAgentState("How the canvas fits the container: Actual, Fit, Fill or Zoom.", Name = "fit-mode", Domain = "desktop")]
    public string FitModeName => _fitMode.ToString();

    [SxAgentState("The configured layout mode: Auto, HorizontalScroll, VerticalScroll or Paged.", Name = "layout-mode", Domain = "desktop")]
    public string LayoutModeName => _layoutMode.ToString();

    [SxAgentState("The concrete layout mode in effect after resolving Auto: HorizontalScroll, VerticalScroll or Paged.", Name = "resolved-layout-mode", Domain = "desktop")]
    public string ResolvedLayoutModeName => ResolveMode().ToString();

    [SxAgentState("Compact JSON catalog of widgets that can be added to this desktop: id, displayName, defaultSize, and supportedSizes.", Name = "available-widgets", Domain = "desktop")]
    public string AvailableWidgetsJson => JsonSerializer.Serialize(
        _registry.Definitions.Take(80).Select(definition => new
        {
            id = definition.Id,
            displayName = definition.DisplayName,
            description = definition.Description,
            defaultSize = definition.DefaultSize.ToString(),
            supportedSizes = definition.SupportedSizes.Select(size => size.ToString()).ToArray()
        }),
        JsonOptions);

    [SxAgentState(
        "Compact JSON snapshot of the current desktop grid layout: active page, columns, row limits, widget placements, occupied cells, and free placement candidates by span. Read this before invoking layout-changing widget actions.",
        Name = "layout-snapshot",
        Domain = "desktop")]
    public string LayoutSnapshotJson => JsonSerializer.Serialize(BuildLayoutSnapshot(), JsonOptions);

    /// <summary>
    /// Builds the snapshot from the active page alone. Columns and row limits follow the resolved
    /// mode, widgets are capped at 160 and occupied cells at 400, and placement candidates are
    /// scanned over at most 16 rows.
    /// </summary>
    private DesktopLayoutSnapshot BuildLayoutSnapshot()
    {
        var resolvedMode = ResolveMode();
        var columns = SnapshotColumns(resolvedMode);
        var rowsPerPage = SnapshotRowsPerPage(resolvedMode);
        var availableWidgets = _registry.Definitions
            .Take(80)
            .Select(definition => new DesktopLayoutSnapshotAvailableWidget(
                definition.Id,
                definition.DisplayName,
                definition.Description,
                definition.DefaultSize.ToString(),
                [.. definition.SupportedSizes.Select(size => size.ToString())]))
            .ToArray();
        var widgets = _active.Widgets
            .Take(160)
            .Select(widget =>
            {
                // The span is clamped to the snapshot column count, so a span wider than the grid
                // is reported at the grid's width.
                var span = WidgetSizeExtensions.ClampTo(widget.Size, columns);
                return new DesktopLayoutSnapshotWidget(
                    widget.InstanceId,
                    widget.DefinitionId,
                    widget.DisplayName,
                    widget.Size.ToString(),
                    $"{span.Columns}x{span.Rows}",
                    span.Columns,
                    span.Rows,
                    widget.Column,
                    widget.Row);
            })
            .ToArray();
        var occupiedCells = BuildOccupiedCells(_active, columns, 400);
        var placements = BuildPlacementCandidates(_active, columns, rowsPerPage, scanRowLimit: 16);

        return new DesktopLayoutSnapshot(
            _active.PageId,
            _activeProfileId,
            _layoutMode.ToString(),
            resolvedMode.ToString(),
            EditMode,
            LayoutChangesRequireEditMode: true,
            Columns: columns,
            RowsPerPage: rowsPerPage,
            ActivePage: new DesktopLayoutSnapshotPage(_active.PageId, _active.Title, widgets, occupiedCells),
            Placements: placements,
            AvailableWidgets: availableWidgets);
    }

    /// <summary>
    /// Horizontal scroll reports enough columns to cover the rightmost placed widget. For example,
    /// a span two columns wide at column 5 with 4 current columns reports 7. The result is always
    /// clamped to the range 1 to 48.
    /// </summary>
    private int SnapshotColumns(SxDesktopLayoutMode resolvedMode)
    {
        var columns = Math.Max(1, _currentColumns);
        if (resolvedMode == SxDesktopLayoutMode.HorizontalScroll)
        {
            var usedColumns = _active.Widgets
                .Where(widget => widget.Column >= 0)
                .Select(widget =>
                {
                    var unlimited = WidgetSizeExtensions.ClampTo(widget.Size, int.MaxValue);
                    return widget.Column + unlimited.Columns;
                })
                .DefaultIfEmpty(columns)
                .Max();
            columns = Math.Max(columns, usedColumns);
        }

        return Math.Clamp(columns, 1, 48);
    }

    /// <summary>
    /// Only horizontal scroll and paged mode with a positive row count report a row limit; every
    /// other case yields null, so JSON output omits it.
    /// </summary>
    private int? SnapshotRowsPerPage(SxDesktopLayoutMode resolvedMode)
        => resolvedMode switch
        {
            SxDesktopLayoutMode.HorizontalScroll => _rowsPerPage > 0 ? _rowsPerPage : null,
            SxDesktopLayoutMode.Paged when _rowsPerPage > 0 => _rowsPerPage,
            _ => null,
        };

    /// <summary>
    /// Expands each placed widget into its individual cells. Cells beyond the right edge are
    /// dropped, and the result stops as soon as the limit is reached, even partway through a
    /// widget.
    /// </summary>
    private DesktopLayoutSnapshotCell[] BuildOccupiedCells(
        DesktopPageState page,
        int columns,
        int limit)
    {
        var cells = new List<DesktopLayoutSnapshotCell>();
        foreach (var widget in page.Widgets)
        {
            if (widget.Column < 0 || widget.Row < 0)
            {
                continue;
            }

            var span = WidgetSizeExtensions.ClampTo(widget.Size, columns);
            for (var row = widget.Row; row < widget.Row + span.Rows; row++)
            {
                for (var column = widget.Column; column < widget.Column + span.Columns; column++)
                {
                    if (column < 0 || column >= columns)
                    {
                        continue;
                    }

                    cells.Add(new DesktopLayoutSnapshotCell(column, row, widget.InstanceId));
                    if (cells.Count >= limit)
                    {
                        return cells.ToArray();
                    }
                }
            }
        }

        return cells.ToArray();
    }

    /// <summary>
    /// For each candidate span, reports the first free cell scanning rows top to bottom and columns
    /// left to right, whether the top-right corner is free, and the rightmost free position in row
    /// 0.
    /// </summary>
    private DesktopLayoutSnapshotPlacement[] BuildPlacementCandidates(
        DesktopPageState page,
        int columns,
        int? rowsPerPage,
        int scanRowLimit)
    {
        var occupiedRowCount = page.Widgets
            .Where(widget => widget.Row >= 0)
            .Select(widget => widget.Row + WidgetSizeExtensions.ClampTo(widget.Size, columns).Rows)
            .DefaultIfEmpty(1)
            .Max();
        // Without a row limit the scan covers the occupied rows plus four (at least 4 rows); a row
        // limit replaces that. Either way the result is capped at scanRowLimit. For example, rows
        // occupied up to 5 give min(9, 16) = 9 rows, while a limit of 6 rows gives 6.
        var scanRows = Math.Max(1, Math.Min(rowsPerPage ?? Math.Max(4, occupiedRowCount + 4), scanRowLimit));
        var placements = new List<DesktopLayoutSnapshotPlacement>();
        // Widths are capped at the column count, so on a one-column grid several entries become
        // the same span.
        var candidateSpans = new[]
        {
            new WidgetSpan(1, 1),
            new WidgetSpan(Math.Min(2, columns), 1),
            new WidgetSpan(1, 2),
            new WidgetSpan(Math.Min(2, columns), 2),
            new WidgetSpan(Math.Min(3, columns), 1),
            new WidgetSpan(Math.Min(3, columns), 2),
        };

        // Distinct drops repeated spans according to WidgetSpan equality, and spans with a zero
        // dimension are skipped.
        foreach (var span in candidateSpans.Distinct().Where(span => span.Columns > 0 && span.Rows > 0).ToArray())
        {
            var firstFree = FindFirstFreePosition(page, columns, scanRows, span.Columns, span.Rows, preferRight: false);
            var rightmostFreeTopRow = FindRightmostFreeTopRowPosition(page, columns, span.Columns, span.Rows);
            // A span wider than the grid gives a negative column here, and the top-right position
            // is then reported as absent.
            var topRightColumn = columns - span.Columns;
            var topRight = topRightColumn >= 0 &&
                IsFootprintFree(page, null, topRightColumn, 0, span.Columns, span.Rows, columns) &&
                FitsRowLimit(0, span.Rows, rowsPerPage)
                    ? new DesktopLayoutSnapshotPosition(topRightColumn, 0)
                    : null;
            placements.Add(new DesktopLayoutSnapshotPlacement(
                $"{span.Columns}x{span.Rows}",
                span.Columns,
                span.Rows,
                firstFree,
                topRight,
                rightmostFreeTopRow));
        }

        return placements.ToArray();
    }

    private DesktopLayoutSnapshotPosition? FindFirstFreePosition(
        DesktopPageState page,
        int columns,
        int scanRows,
        int width,
        int height,
        bool preferRight)
    {
        for (var row = 0; row < scanRows; row++)
        {
            // Stops at the first row where the span's height would pass scanRows. No later row can
            // fit either, so breaking out of the loop loses nothing.
            if (!FitsRowLimit(row, height, scanRows))
            {
                break;
            }

            // With preferRight the column loop runs from the rightmost fitting column down to 0;
            // otherwise it runs from 0 up to the last fitting column.
            var startColumn = preferRight ? columns - width : 0;
            var endColumn = preferRight ? -1 : columns - width + 1;
            var step = preferRight ? -1 : 1;
            for (var column = startColumn; column != endColumn; column += step)
            {
                if (column < 0 || column + width > columns)
                {
                    continue;
                }

                if (IsFootprintFree(page, null, column, row, width, height, columns))
                {
                    return new DesktopLayoutSnapshotPosition(column, row);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Checks row 0 only, from the right edge leftwards. When the span is wider than the grid the
    /// loop never runs and the result is null.
    /// </summary>
    private DesktopLayoutSnapshotPosition? FindRightmostFreeTopRowPosition(
        DesktopPageState page,
        int columns,
        int width,
        int height)
    {
        for (var column = columns - width; column >= 0; column--)
        {
            if (IsFootprintFree(page, null, column, 0, width, height, columns))
            {
                return new DesktopLayoutSnapshotPosition(column, 0);
            }
        }

        return null;
    }

    /// <summary>
    /// A null limit means unbounded. Otherwise the span must end at or before the limit: row 4 with
    /// height 2 fits a limit of 6, while row 5 does not.
    /// </summary>
    private static bool FitsRowLimit(int row, int height, int? rowsPerPage)
        => rowsPerPage is not { } rows || row + height <= rows;

    /// <summary>
    /// Both shorter overloads pass 0 for the missing values, which the full overload replaces with
    /// the measured width and the default rem size.
    /// </summary>
    public void SetViewport(double width, double height, double gapPx)
    {
        SetViewport(width, height, gapPx, rootWidth: 0);
    }

    public void SetViewport(double width, double height, double gapPx, double rootWidth)
    {
        SetViewport(width, height, gapPx, rootWidth, effectiveRemPx: 0);
    }

    /// <param name="rootWidth">
    /// Width of the native guest host root. For emulated shapes the toolbar
    /// and page-dot band are computed from host width, while column count uses
    /// the measured target browser width.
    /// </param>
    /// <param name="effectiveRemPx">
    /// Effective rem size of the browser. Responsive scroll cells are measured
    /// in rem; Desktop uses the same metric before falling back to pixels.
    /// </param>
    public void SetViewport(double width, double height, double gapPx, double rootWidth, double effectiveRemPx)
    {
        // A zero or negative width is ignored entirely, so a hidden or collapsed container keeps
        // the last geometry.
        if (width <= 0)
        {
            return;
        }

        _measuredWidth = width;
        _measuredHeight = height;
        // Root width falls back to the measured width and matters only for deciding whether native
        // dots are shown.
        _rootWidth = rootWidth > 0 ? rootWidth : width;
        _effectiveRemPx = effectiveRemPx > 0 ? effectiveRemPx : DefaultEffectiveRemPx;
        _gapPx = Math.Max(0, gapPx);
        // Gives the window its first size, 80% of the container and centered, but only the first
        // time a valid measurement arrives.
        EnsureWindowInitialized();

        // Auto-fill mode: the window tracks the container exactly, and CenterWindow then places it
        // and saves the view.
        if (_autoFill && ActiveProfile.IsFill)
        {
            _windowWidth = _measuredWidth;
            _windowHeight = _measuredHeight;
            _fitMode = SxDesktopFitMode.Fit;
            Recompute(repaginate: true);
            CenterWindow();
            return;
        }

        // An existing window is re-clamped on every resize so that at least KeepVisible px of it
        // stays on the shrunken surface.
        if (_windowInitialized)
        {
            var clamped = ClampWindow(
                _windowX,
                _windowY,
                _windowWidth,
                _windowHeight);
            _windowX = clamped.X;
            _windowY = clamped.Y;
            _windowWidth = clamped.Width;
            _windowHeight = clamped.Height;
        }

        Recompute(repaginate: true);
    }

    public bool IsAdaptive => ActiveProfile.IsFill;
    public bool SupportsSizePresets => ActiveProfile.IsFill;

    /// <summary>Reset the fill profile's window to the full size of the container.</summary>
    public void FitToContainer()
    {
        // Applies only to fill profiles that have been measured; otherwise nothing changes and
        // nothing is saved.
        if (!IsAdaptive || _measuredWidth <= 0 || _measuredHeight <= 0)
        {
            return;
        }

        _autoFill = true;
        _windowWidth = _measuredWidth;
        _windowHeight = _measuredHeight;
        _windowInitialized = true;
        _fitMode = SxDesktopFitMode.Fit;
        Recompute(repaginate: true);
        CenterWindow();
        SaveView();
        NotifyChanged();
    }

    public double WindowX => _windowX;
    public double WindowY => _windowY;
    public double WindowWidth => _windowWidth;
    public double WindowHeight => _windowHeight;

    /// <summary>
    /// Commits a new window rectangle after clamping, recomputes the grid, saves the view and
    /// notifies. A call that changes nothing measurable returns early, which keeps repeated calls
    /// from the view from re-saving.
    /// </summary>
    public void SetWindowGeometry(double x, double y, double width, double height)
    {
        // Dragging or resizing the handle means the user is driving the
        // geometry directly — switch to Actual mode.
        var manual = Math.Abs(width - _windowWidth) > 0.5 || Math.Abs(height - _windowHeight) > 0.5;
        if (manual)
        {
            _fitMode = SxDesktopFitMode.Actual;
        }

        // The size given to ClampWindow here is still unscaled; clamping uses the scaled size only
        // to decide how far the window may move.
        var clamped = ClampWindow(x, y, width, height);
        // The early exit applies only to pure moves. A size change always commits, because it has
        // already switched the fit mode to Actual.
        if (!manual &&
            _windowInitialized &&
            Math.Abs(clamped.X - _windowX) < 0.5 &&
            Math.Abs(clamped.Y - _windowY) < 0.5 &&
            Math.Abs(clamped.Width - _windowWidth) < 0.5 &&
            Math.Abs(clamped.Height - _windowHeight) < 0.5)
        {
            return;
        }

        _windowX = clamped.X;
        _windowY = clamped.Y;
        _windowWidth = clamped.Width;
        _windowHeight = clamped.Height;
        _windowInitialized = true;
        Recompute(repaginate: true);
        SaveView();
        NotifyChanged();
    }

    /// <summary>
    /// Used by the size presets: the window becomes at least MinWindow on each side, auto-fill
    /// turns off, fit mode returns to Fit, and the window is centered.
    /// </summary>
    public void SetWindowSize(double width, double height)
    {
        if (!IsAdaptive || width <= 0 || height <= 0)
        {
            return;
        }

        _autoFill = false;
        _windowWidth = Math.Max(width, MinWindow);
        _windowHeight = Math.Max(height, MinWindow);
        _windowInitialized = true;
        _fitMode = SxDesktopFitMode.Fit;
        Recompute(repaginate: true);
        CenterWindow();
        SaveView();
        NotifyChanged();
    }

    /// <summary>
    /// Centers on the scaled footprint. For example, a 1000 px container with an 800 px window at
    /// scale 0.5 gives x = (1000 − 400) / 2 = 300. The size passed on is unchanged, so
    /// SetWindowGeometry treats the call as a move and keeps the fit mode.
    /// </summary>
    public void CenterWindow()
    {
        if (_measuredWidth <= 0 || _measuredHeight <= 0)
        {
            return;
        }

        var width = _windowWidth > 0 ? _windowWidth : _measuredWidth * 0.8;
        var height = _windowHeight > 0 ? _windowHeight : _measuredHeight * 0.8;
        var scale = _scale > 0 ? _scale : 1;
        SetWindowGeometry(
            (_measuredWidth - width * scale) / 2,
            (_measuredHeight - height * scale) / 2,
            width,
            height);
    }

    /// <summary>
    /// Returns the rectangle with its size raised to the minimum and its position limited so that
    /// KeepVisible px remain on the surface. For example, a 400 px window at scale 1 on a 1000 px
    /// surface gets x between −352 and 952.
    /// </summary>
    private (double X, double Y, double Width, double Height) ClampWindow(
        double x,
        double y,
        double width,
        double height)
    {
        var surfaceWidth = _measuredWidth > 0 ? _measuredWidth : width;
        var surfaceHeight = _measuredHeight > 0 ? _measuredHeight : height;

        // The minimum is capped at the surface size, so a surface smaller than MinWindow does not
        // force a window larger than itself.
        width = Math.Max(width, Math.Min(MinWindow, surfaceWidth));
        height = Math.Max(height, Math.Min(MinWindow, surfaceHeight));

        var scale = AdaptiveScale(width, height);
        if (scale <= 0)
        {
            scale = 1;
        }

        var scaledWidth = width * scale;
        var scaledHeight = height * scale;
        var visibleX = Math.Min(KeepVisible, scaledWidth);
        var visibleY = Math.Min(KeepVisible, scaledHeight);
        // The window may slide left until only visibleX px remain on screen, and right until
        // visibleX px remain.
        x = Math.Clamp(
            x,
            visibleX - scaledWidth,
            surfaceWidth - visibleX);
        // The top edge may not go above 0 unless the window is taller than the surface, and at
        // least visibleY px must stay above the bottom.
        y = Math.Clamp(
            y,
            Math.Min(0, surfaceHeight - scaledHeight),
            surfaceHeight - visibleY);
        return (x, y, width, height);
    }

    /// <summary>
    /// Runs only before any window exists. For example, a 1000 × 800 container gets an 800 × 640
    /// window at (100, 80).
    /// </summary>
    private void EnsureWindowInitialized()
    {
        if (_windowInitialized || _measuredWidth <= 0 || _measuredHeight <= 0)
        {
            return;
        }

        var width = _measuredWidth * 0.8;
        var height = _measuredHeight * 0.8;
        _windowWidth = width;
        _windowHeight = height;
        _windowX = (_measuredWidth - width) / 2;
        _windowY = (_measuredHeight - height) / 2;
        _windowInitialized = true;
    }

    /// <summary>
    /// Derives the surface size, scale, columns, cell size and rows per page for the active profile
    /// and resolved mode, and stores them. It then switches per-shape positions, repacks or
    /// repaginates when asked, and notifies only when something changed visibly.
    /// </summary>
    private void Recompute(bool repaginate = true)
    {
        var profile = ActiveProfile;
        var gap = _gapPx;
        var resolved = ResolveMode();
        var surfaceW = 0.0d;
        var surfaceH = 0.0d;
        var scale = 1.0d;
        var surfaceSafeTop = 0.0d;
        var surfaceSafeRight = 0.0d;
        var surfaceSafeLeft = 0.0d;
        var surfaceSafeBottom = 0.0d;
        int columns;
        double cellWidth;
        double cellHeight;
        int rowsPerPage;

        // Native surfaces use the measured box at scale 1. An unmeasured height falls back to the
        // width.
        if (profile.IsNative)
        {
            // A native shape is the guest host's own content box — the
            // frame is DesktopView's div, the notch lives outside it — so
            // safe offsets are 0 here by construction. The root box already
            // excludes any Max-Window dots band because DesktopView wraps the
            // surface in its own grid row when paged dots live below.
            surfaceW = _measuredWidth > 0 ? _measuredWidth : _mediumMaxWidth;
            surfaceH = _measuredHeight > 0 ? _measuredHeight : surfaceW;
            scale = 1;
        }
        else if (profile.IsFill)
        {
            // Fill surfaces use the floating window once it exists, otherwise the container,
            // otherwise the medium breakpoint width.
            var surfaceWidth = _windowInitialized && _windowWidth > 0
                ? _windowWidth
                : _measuredWidth > 0
                    ? _measuredWidth
                    : _mediumMaxWidth;
            var surfaceHeight = _windowInitialized && _windowHeight > 0
                ? _windowHeight
                : _measuredHeight;
            surfaceW = surfaceWidth;
            surfaceH = surfaceHeight;
            scale = AdaptiveScale(surfaceWidth, surfaceHeight);
        }
        else
        {
            // Device canvases swap width and height in landscape, inherit the profile's safe
            // insets for the current orientation, and scale by the fit mode against the container.
            var landscape = IsLandscape;
            surfaceW = landscape ? profile.CanvasHeight : profile.CanvasWidth;
            surfaceH = landscape ? profile.CanvasWidth : profile.CanvasHeight;
            surfaceSafeLeft = SafeLeft;
            surfaceSafeRight = SafeRight;
            surfaceSafeTop = SafeTop;
            surfaceSafeBottom = SafeBottom;
            scale = DeviceGeometry.ComputeScale(
                _fitMode,
                surfaceW,
                surfaceH,
                _measuredWidth,
                _measuredHeight,
                _zoomLevel);
        }

        // Paged dots inside the DesktopView clips below the widget surface
        // only once a surface actually falls below the native-layout
        // threshold.
        if (resolved == SxDesktopLayoutMode.Paged &&
            ShouldShowInSurfaceDots(resolved, surfaceW))
        {
            // Responsive surfaces always put the dots at the bottom; device canvases put them at
            // the home edge for the current orientation.
            var edge = profile.IsResponsive
                ? "bottom"
                : HomeEdge ?? "bottom";
            switch (edge)
            {
                case "top":
                    surfaceSafeTop += DotsBandPx;
                    break;
                case "right":
                    surfaceSafeRight += DotsBandPx;
                    break;
                case "left":
                    surfaceSafeLeft += DotsBandPx;
                    break;
                default:
                    surfaceSafeBottom += DotsBandPx;
                    break;
            }
        }

        // Only paged mode limits rows per page; the scroll modes below either set 0 (no limit) or
        // store the scroll row count as rowsPerPage.
        if (resolved == SxDesktopLayoutMode.Paged)
        {
            if (profile.IsResponsive)
            {
                // Paged responsive: square cells, columns from the breakpoint.
                columns = ComputeColumns(surfaceW);
                // Square cells fill the width exactly. For example, 800 px with 4 columns and an 8
                // px gap gives (800 − 24) / 4 = 194 px.
                var cell = Math.Max(1d, (surfaceW - (columns - 1) * gap) / columns);
                cellWidth = cell;
                cellHeight = cell;
                // Whole rows after the insets. For example, a 700 px height, a 28 px dots band, an
                // 8 px gap and 100 px cells give floor((700 − 28 + 8) / 108) = 6 rows.
                rowsPerPage = cell + gap > 0
                    ? Math.Max(1, (int)Math.Floor((surfaceH - surfaceSafeTop - surfaceSafeBottom + gap) / (cell + gap)))
                    : 1;
            }
            else
            {
                // Paged device canvas: whole cells on both axes inside the
                // safe area. In paged mode widgets do not scroll, so the grid
                // has to fit the device screen.
                var interiorW = Math.Max(1d, surfaceW - surfaceSafeLeft - surfaceSafeRight - 2 * gap);
                // The gap is subtracted on both sides, so cells keep a gap from each edge of the
                // safe area.
                var interiorH = Math.Max(1d, surfaceH - surfaceSafeTop - surfaceSafeBottom - 2 * gap);
                // Rows and columns are sized independently here, so cells are rectangular unless
                // square cells are requested.
                var (colCount, widthCell) = CellMetrics(interiorW, gap);
                var (rowCount, heightCell) = CellMetrics(interiorH, gap);
                columns = Math.Max(1, colCount);
                rowsPerPage = Math.Max(1, rowCount);
                // Square cells take the smaller of the two sizes, which leaves unused space along
                // one axis.
                if (_squareCells)
                {
                    var cell = Math.Max(1d, Math.Min(widthCell, heightCell));
                    cellWidth = cell;
                    cellHeight = cell;
                }
                else
                {
                    cellWidth = Math.Max(1d, widthCell);
                    cellHeight = Math.Max(1d, heightCell);
                }
            }
        }
        else if (resolved == SxDesktopLayoutMode.VerticalScroll)
        {
            if (profile.IsResponsive)
            {
                // Scrolling responsive: the count is capped by the minimum
                // cell size; when the width does not divide evenly the cells
                // grow beyond the minimum rather than leaving a gap.
                columns = ResponsiveScrollCount(surfaceW, gap);
                // The column count comes from the min and max cell bounds rather than from the
                // breakpoints used by paged mode.
                var cell = Math.Max(1d, (surfaceW - (columns - 1) * gap) / columns);
                cellWidth = cell;
                cellHeight = cell;
            }
            else
            {
                // Device canvases in vertical scroll size columns from the safe interior width;
                // cells stay square.
                var interiorW = Math.Max(1d, surfaceW - surfaceSafeLeft - surfaceSafeRight - 2 * gap);
                var (count, cell) = CellMetrics(interiorW, gap);
                columns = count;
                cellWidth = Math.Max(1d, cell);
                cellHeight = Math.Max(1d, cell);
            }
            // Zero marks an unbounded row count: pagination packs without a limit, and the
            // snapshot reports no limit.
            rowsPerPage = 0;
        }
        else // HorizontalScroll
        {
            if (profile.IsResponsive)
            {
                // Horizontal scroll fixes the row count from the height, and columns come from
                // whatever extent packing produces.
                var rows = ResponsiveScrollCount(surfaceH, gap);
                var cell = Math.Max(1d, (surfaceH - (rows - 1) * gap) / rows);
                _scrollRows = rows;
                rowsPerPage = rows;
                cellWidth = cell;
                cellHeight = cell;
            }
            else
            {
                var interiorH = Math.Max(1d, surfaceH - surfaceSafeTop - surfaceSafeBottom - 2 * gap);
                var (rowCount, cell) = CellMetrics(interiorH, gap);
                _scrollRows = rowCount;
                rowsPerPage = rowCount;
                cellWidth = Math.Max(1d, cell);
                cellHeight = Math.Max(1d, cell);
            }
            // The previous column count is carried over here; PackScroll recalculates it from the
            // packed widgets.
            columns = Math.Max(1, _currentColumns);
        }

        // Keeps rowsPerPage non-negative before it is compared with and stored over the previous
        // value.
        rowsPerPage = Math.Max(0, rowsPerPage);
        // A shape change (mode, column count or row count) is what triggers repagination in paged
        // mode.
        var shapeChanged =
            resolved != _resolvedMode ||
            columns != _currentColumns ||
            rowsPerPage != _rowsPerPage;

        // Sub-pixel cell or canvas changes and scale changes of 0.001 or less count as no change,
        // which avoids notification loops from measurement jitter.
        var changed = shapeChanged ||
            Math.Abs(cellWidth - _cellWidthPx) > 0.5 ||
            Math.Abs(cellHeight - _cellHeightPx) > 0.5 ||
            Math.Abs(scale - _scale) > 0.001 ||
            Math.Abs(surfaceW - _canvasWidth) > 0.5 ||
            Math.Abs(surfaceH - _canvasHeight) > 0.5;

        // Fields are written before the layout shape switches, because the shape key is built from
        // these new values.
        _resolvedMode = resolved;
        _currentColumns = columns;
        _cellSizePx = cellWidth;
        _cellWidthPx = cellWidth;
        _cellHeightPx = cellHeight;
        _canvasWidth = surfaceW;
        _canvasHeight = surfaceH;
        _scale = scale;
        _rowsPerPage = rowsPerPage;

        // Stored per-shape positions are restored before packing, so packing starts from the
        // arrangement last saved for this grid shape.
        var layoutShapeChanged = SwitchLayoutShapeIfNeeded();
        // Paged layouts repaginate only on a shape change, so a plain rescale keeps the pages.
        // Scroll modes always repack.
        if (repaginate)
        {
            if (resolved == SxDesktopLayoutMode.Paged)
            {
                if (shapeChanged)
                {
                    EnforcePagination();
                }
            }
            else
            {
                PackScroll(resolved);
            }
        }

        // A shape switch notifies even when the geometry is unchanged, because widget positions
        // may have been replaced.
        if (changed || layoutShapeChanged)
        {
            NotifyChanged();
        }
    }

    /// <summary>
    /// Cell size and count for an interior span: as many cells as fit at
    /// least the minimum cell size, capped by the maximum cell size; when
    /// the interior does not divide evenly the cells grow instead of
    /// leaving a gap. Columns are whole cells only — an even leftover
    /// stays an edge.
    /// </summary>
    private (int Count, double Cell) CellMetrics(double interior, double gap)
    {
        // Returns a whole-cell count and a cell size that fills the interior exactly. When the min
        // and max bounds conflict, the minimum wins. An interior of zero or less yields one cell
        // of minimum size.
        var minCell = MinScrollCellPx();
        var maxCell = MaxScrollCellPx(minCell);
        if (interior <= 0)
        {
            return (1, minCell);
        }

        // Count is the smallest number of cells no larger than the maximum, capped at the most
        // cells no smaller than the minimum. For example, with 1000 px, an 8 px gap and bounds
        // 144–192: ceil(1008 / 200) = 6, floor(1008 / 152) = 6, so 6 cells of 160 px. With 400 px:
        // ceil(2.04) = 3 is capped at floor(2.68) = 2, giving 196 px cells above the maximum.
        var minCount = Math.Max(1, (int)Math.Ceiling((interior + gap) / (maxCell + gap)));
        var maxCount = Math.Max(1, (int)Math.Floor((interior + gap) / (minCell + gap)));
        var count = Math.Clamp(minCount, 1, maxCount);
        var cell = (interior - (count - 1) * gap) / count;
        // Only reachable when the gaps consume the interior; the single cell then spans
        // everything.
        if (cell < 1)
        {
            // Minimum larger than the whole interior (edge case): a single
            // cell spans it.
            cell = interior;
        }

        return (count, cell);
    }

    /// <summary>
    /// Responsive scroll count on one axis: as many cells as fit at least
    /// the minimum cell size, capped by the maximum cell size; when the
    /// extent does not divide evenly the cells grow instead of leaving a
    /// gap.
    /// </summary>
    private int ResponsiveScrollCount(double extent, double gap)
    {
        // Same count rule as CellMetrics without the cell size. For example, a 600 px height with
        // an 8 px gap and bounds 144–192 gives ceil(608 / 200) = 4, capped at floor(608 / 152) = 4
        // rows.
        if (extent <= 0)
        {
            return 1;
        }

        var minCell = MinScrollCellPx();
        var maxCell = MaxScrollCellPx(minCell);
        var minCount = (int)Math.Ceiling((extent + gap) / (maxCell + gap));
        var maxCount = Math.Max(1, (int)Math.Floor((extent + gap) / (minCell + gap)));
        return Math.Clamp(minCount, 1, maxCount);
    }

    /// <summary>
    /// The rem-tracking bound is 9 rem at the current rem size, such as 9 × 20 = 180 px; a fixed
    /// bound keeps its configured px. The result is never below 1.
    /// </summary>
    private double MinScrollCellPx()
    {
        var value = _minScrollCellTracksEffectiveRem
            ? DefaultMinScrollCellRem * Math.Max(1, _effectiveRemPx)
            : _minScrollCellPx;
        return Math.Max(1, value);
    }

    /// <summary>
    /// Never below the minimum passed in, so CellMetrics always has a minimum no larger than its
    /// maximum.
    /// </summary>
    private double MaxScrollCellPx(double min)
    {
        var value = _maxScrollCellTracksEffectiveRem
            ? DefaultMaxScrollCellRem * Math.Max(1, _effectiveRemPx)
            : _maxScrollCellPx;
        return Math.Max(min, value);
    }

    /// <summary>
    /// Resolve the layout mode against the surface logical size: an explicit
    /// mode is used as is; in Auto, an unknown size or a width at or above the
    /// desktop threshold scrolls vertically, and below it a surface at least
    /// as wide as it is tall scrolls horizontally while a portrait surface
    /// scrolls vertically.
    /// </summary>
    private SxDesktopLayoutMode ResolveMode()
    {
        // Auto example: 800 × 600 resolves to horizontal scroll, 600 × 800 to vertical scroll, and
        // 1200 × 600 to vertical scroll because 1200 reaches the 1024 px threshold.
        if (_layoutMode != SxDesktopLayoutMode.Auto)
        {
            return _layoutMode;
        }

        var (width, height) = SurfaceLogicalSize();
        if (width <= 0 || height <= 0)
        {
            return SxDesktopLayoutMode.VerticalScroll;
        }

        if (width >= _desktopMinWidthPx)
        {
            return SxDesktopLayoutMode.VerticalScroll;
        }

        return width >= height
            ? SxDesktopLayoutMode.HorizontalScroll
            : SxDesktopLayoutMode.VerticalScroll;
    }

    /// <summary>
    /// Fill profiles report the window once it exists, device profiles their rotated canvas, and
    /// other responsive profiles the measured container.
    /// </summary>
    private (double Width, double Height) SurfaceLogicalSize()
    {
        var profile = ActiveProfile;
        if (profile.IsFill)
        {
            var width = _windowInitialized && _windowWidth > 0 ? _windowWidth : _measuredWidth;
            var height = _windowInitialized && _windowHeight > 0 ? _windowHeight : _measuredHeight;
            return (width, height);
        }

        if (!profile.IsResponsive)
        {
            var landscape = IsLandscape;
            var width = landscape ? profile.CanvasHeight : profile.CanvasWidth;
            var height = landscape ? profile.CanvasWidth : profile.CanvasHeight;
            return (width, height);
        }

        return (_measuredWidth, _measuredHeight);
    }

    /// <summary>
    /// Whether the in-surface dots band applies to this surface. Fixed device
    /// canvases always show it when paged. Native shapes show it only while
    /// they are embedded on a small device-like surface, such as a small
    /// native browser window.
    /// </summary>
    private bool ShouldShowInSurfaceDots(SxDesktopLayoutMode resolved, double surfaceW)
    {
        // Only paged surfaces reserve a dots band. Non-native responsive (fill) surfaces never do,
        // and fixed devices always do.
        if (resolved != SxDesktopLayoutMode.Paged)
        {
            return false;
        }

        if (!ActiveProfile.IsResponsive)
        {
            return true;
        }

        // Native surfaces reserve the band only while the host root, or the surface when no root
        // width is known, is narrower than the desktop threshold.
        if (ActiveProfile.IsNative)
        {
            var informationWidth = _rootWidth > 0 ? _rootWidth : surfaceW;
            return informationWidth > 0 && informationWidth < _desktopMinWidthPx;
        }

        return false;
    }

    /// <summary>
    /// Whether the surface owns a dots band below its widget viewport and
    /// there is more than one page to show.
    /// </summary>
    public bool ShowInSurfaceDots => ShouldShowInSurfaceDots(ResolveMode(), SurfaceLogicalSize().Width) && Pages.Count > 1;

    /// <summary>
    /// Same test as ShowInSurfaceDots without the page-count check, so the band can be reserved
    /// before a second page exists.
    /// </summary>
    public bool PrefersInSurfaceDots => ShouldShowInSurfaceDots(ResolveMode(), SurfaceLogicalSize().Width);

    /// <summary>
    /// Mirrors the edge choice in Recompute, so the rendered band sits on the same side that the
    /// grid reserved.
    /// </summary>
    public string HomeEdgeOrBottom => ActiveProfile.IsResponsive ? "bottom" : (HomeEdge ?? "bottom");

    public double InSurfaceDotsBand => ShouldShowInSurfaceDots(ResolveMode(), SurfaceLogicalSize().Width) ? DotsBandPx : 0;

    public string InSurfaceDotsEdge => HomeEdgeOrBottom;

    /// <summary>
    /// Re-flatten the surface into a single page and re-pack it against the
    /// mode's single dimension. Scroll modes are continuous surfaces with
    /// stable positions: the per-shape arrangements captured for paged mode
    /// (<c>h1</c> / <c>v4</c> / ...) are paged-pagination artifacts and must
    /// not drive scroll packing — a 3-column captured position inside a
    /// 4-column scroll leaves an unreachable hole.
    /// </summary>
    private void PackScroll(SxDesktopLayoutMode mode)
    {
        // Multiple pages are merged by appending every later page's widgets to page 0, which then
        // becomes the only and the active page.
        var layout = CurrentLayout;
        if (layout.Pages.Count > 1)
        {
            var flattened = layout.Pages[0];
            for (var i = 1; i < layout.Pages.Count; i++)
            {
                flattened.Widgets.AddRange(layout.Pages[i].Widgets);
            }

            layout.Pages.RemoveRange(1, layout.Pages.Count - 1);
            _active = flattened;
            layout.ActivePageId = flattened.PageId;
        }

        // Device profiles repack every time from the current widgets; only responsive profiles
        // remember arrangements per axis.
        var page = layout.Pages[0];
        if (!ActiveProfile.IsResponsive)
        {
            // Device mode: responsive packing, no persisted arrangement for
            // this axis.
            if (mode == SxDesktopLayoutMode.HorizontalScroll)
            {
                // PackHorizontal's result becomes the column count, which is how horizontal scroll
                // widens to fit its widgets.
                _currentColumns = Math.Max(1, GridPlacement.PackHorizontal(page.Widgets, Math.Max(1, _scrollRows)));
            }
            else
            {
                GridPlacement.Pack(page.Widgets, Math.Max(1, _currentColumns));
            }

            return;
        }

        // Responsive: saved arrangement for this axis, else auto-pack; the
        // arrangement is re-captured afterwards for persistence.
        if (mode == SxDesktopLayoutMode.HorizontalScroll)
        {
            // The row count is captured before the lambda runs, so the arrangement key and the
            // packing use the same value.
            var rows = Math.Max(1, _scrollRows);
            ApplyOrAutoArrange(page, $"h{rows}", w =>
            {
                _currentColumns = Math.Max(1, GridPlacement.PackHorizontal(w, rows));
            });
        }
        else
        {
            var columns = Math.Max(1, _currentColumns);
            ApplyOrAutoArrange(page, $"v{columns}", w => GridPlacement.Pack(w, columns));
        }
    }

    /// <summary>
    /// Key identifying the current responsive arrangement. Scroll modes key
    /// by the single cross-axis dimension only (never the scroll extent) so
    /// arrangements captured by paged mode for the same axis length apply;
    /// paged mode keys grid shapes.
    /// </summary>
    private string CurrentArrangementKey()
    {
        // Keys are "v" plus the column count, or "h" plus the row count in horizontal scroll,
        // matching the keys PackScroll passes to ApplyOrAutoArrange.
        if (ResolveMode() != SxDesktopLayoutMode.HorizontalScroll)
        {
            return $"v{Math.Max(1, _currentColumns)}";
        }

        return $"h{Math.Max(1, _scrollRows)}";
    }

    /// <summary>
    /// Scroll shapes are the only remaining natural layout shapes: they
    /// persist independently, but paged mode no longer creates phone/tablet
    /// shape variants.
    /// </summary>
    private string CurrentLayoutShapeKey()
        => _resolvedMode switch
        {
            SxDesktopLayoutMode.HorizontalScroll => $"h{Math.Max(1, _scrollRows)}",
            SxDesktopLayoutMode.Paged => $"p{Math.Max(1, _currentColumns)}x{Math.Max(1, _rowsPerPage)}",
            _ => $"v{Math.Max(1, _currentColumns)}",
        };

    /// <summary>
    /// Keep every natural layout shape's saved positions current: save the
    /// live layout under the old shape first, then (when the shape changed)
    /// restore the layout stored for the new one — or, for a shape never seen
    /// before, re-derive it from the old one. Logical widget times carry
    /// across untouched; the stored placements are what change.
    /// </summary>
    private bool SwitchLayoutShapeIfNeeded()
    {
        // Unchanged shape keys return false immediately, which makes repeated Recompute calls
        // cheap.
        var shape = CurrentLayoutShapeKey();
        if (string.Equals(_activeLayoutShapeKey, shape, StringComparison.Ordinal))
        {
            return false;
        }

        var layout = CurrentLayout;
        // The outgoing shape's positions are captured before any restore, so returning to that
        // shape later brings them back.
        if (!string.IsNullOrEmpty(_activeLayoutShapeKey))
        {
            StampWidgetDisplayNames(layout);
            layout.ShapeLayouts[_activeLayoutShapeKey] = layout.CaptureSnapshot();
        }

        // A stored shape is restored as-is (pack: false); a shape never seen before is flattened
        // to one page. The very first shape after a reset just adopts the live layout.
        if (layout.ShapeLayouts.TryGetValue(shape, out var snapshot))
        {
            layout.ApplySnapshot(snapshot);
            NormalizeAndActivate(layout, pack: false);
        }
        else if (!string.IsNullOrEmpty(_activeLayoutShapeKey))
        {
            DeriveLayoutForNewShape(layout);
            NormalizeAndActivate(layout, pack: false);
        }

        // Returns true for any key change, including the first adoption, so Recompute notifies.
        _activeLayoutShapeKey = shape;
        return true;
    }

    /// <summary>
    /// Record the live positions under the current shape key without
    /// switching shapes (used at save time, so an unvisited shape keeps its
    /// stored arrangement).
    /// </summary>
    private void SaveCurrentShapeSnapshot()
    {
        // Without an active shape there is no key to store under, so nothing is captured.
        if (string.IsNullOrEmpty(_activeLayoutShapeKey))
        {
            return;
        }

        var layout = CurrentLayout;
        StampWidgetDisplayNames(layout);
        layout.ShapeLayouts[_activeLayoutShapeKey] = layout.CaptureSnapshot();
    }

    /// <summary>
    /// First switch to a shape with no stored layout: flatten every page into
    /// one fresh page, in page, row, column and list order.
    /// </summary>
    private void DeriveLayoutForNewShape(DesktopLayout layout)
    {
        // Widgets are cloned in page order, then row, then column, with unplaced widgets (−1)
        // last, then original list order. The page's existing widget objects are not reused.
        var flattened = layout.Pages
            .SelectMany((page, pageIndex) => page.Widgets.Select((widget, index) => new
            {
                PageIndex = pageIndex,
                Index = index,
                Widget = widget
            }))
            .OrderBy(entry => entry.PageIndex)
            .ThenBy(entry => entry.Widget.Row < 0 ? int.MaxValue : entry.Widget.Row)
            .ThenBy(entry => entry.Widget.Column < 0 ? int.MaxValue : entry.Widget.Column)
            .ThenBy(entry => entry.Index)
            .Select(entry => DesktopLayout.CloneWidget(entry.Widget))
            .ToList();

        layout.Pages = [new DesktopPageState { Widgets = flattened }];
        layout.ActivePageId = layout.Pages[0].PageId;
        _active = layout.Pages[0];
    }

    /// <summary>
    /// Apply the responsive arrangement stored for this axis dimension
    /// (placed widgets pinned at their cells), or auto-pack when none is
    /// stored. Either way the arrangement is re-captured afterwards, so the
    /// current arrangement is always persisted under the current key.
    /// </summary>
    private void ApplyOrAutoArrange(DesktopPageState page, string key, Action<List<WidgetInstance>> pack)
    {
        // Three cases: a stored arrangement for this key pins its widgets and leaves the rest
        // unplaced; arrangements for other keys only leave everything unplaced; no arrangements at
        // all applies the seed pins.
        var arrangements = CurrentLayout.Arrangements;
        // An empty stored arrangement counts as missing.
        if (arrangements.TryGetValue(key, out var stored) && stored.Count > 0)
        {
            foreach (var widget in page.Widgets)
            {
                if (stored.TryGetValue(widget.InstanceId, out var cell) && cell.Length == 2)
                {
                    widget.Column = cell[0];
                    widget.Row = cell[1];
                }
                else
                {
                    widget.Column = -1;
                    widget.Row = -1;
                }
            }
        }
        else if (arrangements.Count > 0)
        {
            // Arrangements exist for other shapes only: start with every
            // widget unplaced and pack normally below.
            foreach (var widget in page.Widgets)
            {
                widget.Column = -1;
                widget.Row = -1;
            }
        }
        else
        {
            // Seed pins apply only when the layout has never recorded any arrangement.
            foreach (var widget in page.Widgets)
            {
                if (_seedPins.TryGetValue(widget.InstanceId, out var cell) && cell.Length == 2)
                {
                    widget.Column = cell[0];
                    widget.Row = cell[1];
                }
                else
                {
                    widget.Column = -1;
                    widget.Row = -1;
                }
            }

        }

        // The pack callback fills the unplaced widgets, and the result is stored under the same
        // key so that the next pass reapplies it.
        pack(page.Widgets);
        RememberArrangement(key, page);
    }

    /// <summary>
    /// Store the widgets' current placed positions as the arrangement for
    /// the given axis dimension.
    /// </summary>
    private void RememberArrangement(string key, DesktopPageState page)
    {
        // Only placed widgets are recorded; an unplaced widget drops out of the arrangement and is
        // packed freely next time.
        var cells = new Dictionary<string, int[]>(StringComparer.Ordinal);
        foreach (var widget in page.Widgets)
        {
            if (widget.Column >= 0 && widget.Row >= 0)
            {
                cells[widget.InstanceId] = [widget.Column, widget.Row];
            }
        }

        CurrentLayout.Arrangements[key] = cells;
    }

    /// <summary>
    /// Reflow for the current mode: scrolling modes stay in one flexible surface
    /// and only re-pack it against the new single dimension (widget times are
    /// preserved); paged modes repaginate. No user-facing distinction between
    /// device and fill beyond the layout mode.
    /// </summary>
    private void Reflow()
    {
        // Used after widget and page edits, where the geometry is unchanged and only the widgets
        // need to be redistributed.
        var resolved = ResolveMode();
        if (resolved == SxDesktopLayoutMode.Paged)
        {
            EnforcePagination();
        }
        else
        {
            PackScroll(resolved);
        }
    }

    /// <summary>
    /// Breakpoints are inclusive: exactly 600 px is narrow and exactly 1040 px is medium.
    /// </summary>
    private int ComputeColumns(double width)
    {
        if (width <= _narrowMaxWidth)
        {
            return _narrowColumns;
        }

        if (width <= _mediumMaxWidth)
        {
            return _mediumColumns;
        }

        return _wideColumns;
    }

    /// <summary>
    /// In Fit mode the space is reduced by KeepVisible on each axis so that the scaled window
    /// leaves room around it. An unmeasured container yields scale 1.
    /// </summary>
    private double AdaptiveScale(double w, double h)
    {
        var availW = _measuredWidth;
        var availH = _measuredHeight;
        if (availW <= 0 || availH <= 0)
        {
            return 1;
        }

        if (_fitMode == SxDesktopFitMode.Fit)
        {
            availW = Math.Max(1, availW - KeepVisible);
            availH = Math.Max(1, availH - KeepVisible);
        }

        return DeviceGeometry.ComputeScale(_fitMode, w, h, availW, availH, _zoomLevel);
    }

    [SxAgentAction(
        "Enable or disable edit mode (drag, resize, add and remove of widgets).",
        Name = "set-edit-mode",
        Domain = "desktop",
        Risk = BrinoRexToolRiskLevel.Normal)]
    public void SetEditMode(bool enabled)
    {
        // Setting the current value again does nothing: no save and no event.
        if (_editMode == enabled)
        {
            return;
        }

        _editMode = enabled;
        // Leaving edit mode saves the layout and view, because edits made while editing are only
        // persisted here or by individual actions.
        if (!enabled)
        {
            SaveLayout();
            SaveView();
        }

        EditModeChanged?.Invoke(enabled);
        NotifyChanged();
    }

    public void ToggleEditMode() => SetEditMode(!_editMode);

    [SxAgentAction(
        "Switch the active device/canvas profile (e.g. fill, iphone, ipad-portrait). Each profile has its own saved layout.",
        Name = "switch-profile",
        Domain = "desktop",
        Risk = BrinoRexToolRiskLevel.Normal)]
    public bool SwitchProfile(string profileId)
    {
        // Matching is exact and ordinal, and only against the configured profile list, unlike
        // ResolveProfile, which falls back.
        var profile = _profiles.FirstOrDefault(p =>
            string.Equals(p.Id, profileId, StringComparison.Ordinal));
        if (profile is null || string.Equals(profile.Id, _activeProfileId, StringComparison.Ordinal))
        {
            return false;
        }

        // The outgoing profile's layout is saved before the id changes, because SaveLayout writes
        // under the active profile's key.
        SaveLayout();
        _activeProfileId = profile.Id;
        // Clearing the shape key makes the incoming layout adopt the new shape without its
        // positions being captured under the old profile's key.
        _activeLayoutShapeKey = null;
        _orientation = DeviceGeometry.ClampOrientation(
            profile,
            _orientations.GetValueOrDefault(profile.Id));
        ActivateProfileLayout();
        Recompute(repaginate: true);
        SaveView();
        NotifyChanged();
        return true;
    }

    /// <summary>
    /// Responsive profiles always report portrait, whatever value is stored for them.
    /// </summary>
    public int Orientation => ActiveProfile.IsResponsive ? SxDesktopOrientation.Portrait : _orientation;
    public bool IsLandscape => !ActiveProfile.IsResponsive && DeviceGeometry.IsLandscape(_orientation);

    /// <summary>
    /// Stepped in <see cref="Rotate"/> so the frame can drive an orientation flip
    /// animation (90° spin for device-shaped surfaces, flip-x for round ones).
    /// </summary>
    public int OrientationTick { get; private set; }
    public double ActiveCornerRadius => ActiveProfile.CornerRadius;
    /// <summary>
    /// The arguments are edges in degrees: 0 top, 90 right, 180 bottom, 270 left, resolved for the
    /// current orientation.
    /// </summary>
    public double SafeTop => SafeInset(0);
    public double SafeRight => SafeInset(90);
    public double SafeBottom => SafeInset(180);
    public double SafeLeft => SafeInset(270);
    public string Notch => ActiveProfile.Notch;
    public string NotchEdge => DeviceGeometry.NotchEdge(ActiveProfile, _orientation);
    public string HomeEdge => DeviceGeometry.HomeEdge(ActiveProfile, _orientation);
    /// <summary>
    /// The profile's top inset, independent of the current rotation.
    /// </summary>
    public double NotchBand => ActiveProfile.SafeTop;

    private double SafeInset(int edgeDeg)
        => DeviceGeometry.SafeInset(ActiveProfile, _orientation, edgeDeg);

    [SxAgentState("Whether the device frame outline is shown around a fixed device canvas.", Name = "device-frame", Domain = "desktop")]
    public bool ShowDeviceFrame => _showDeviceFrame;

    /// <summary>
    /// Returns false when nothing rotates: native profiles, or a fill window with no size yet.
    /// </summary>
    public bool Rotate()
    {
        if (ActiveProfile.IsNative)
        {
            return false; // a native window's dimensions are the window's own
        }

        if (ActiveProfile.IsFill)
        {
            // Rotation for fill is a width/height swap of the floating
            // window — the gap and layout mode stay untouched.
            if (_windowWidth <= 0 || _windowHeight <= 0)
            {
                return false;
            }

            (_windowWidth, _windowHeight) = (_windowHeight, _windowWidth);
            // The swapped window is re-clamped, since its new height may run past the surface.
            var clamped = ClampWindow(_windowX, _windowY, _windowWidth, _windowHeight);
            _windowX = clamped.X;
            _windowY = clamped.Y;
            _windowWidth = clamped.Width;
            _windowHeight = clamped.Height;
            OrientationTick++;
            Recompute(repaginate: true);
            SaveView();
            PersistAndNotify();
            return true;
        }

        // Device profiles step to the next orientation that the profile allows and remember it for
        // this profile.
        var newOrientation = DeviceGeometry.NextOrientation(ActiveProfile, _orientation);
        var wasLandscape = DeviceGeometry.IsLandscape(_orientation);
        var nowLandscape = DeviceGeometry.IsLandscape(newOrientation);
        _orientation = newOrientation;
        _orientations[_activeProfileId] = _orientation;
        OrientationTick++;

        // In paged mode an aspect change records the outgoing positions
        // under their shape key, forgets the active shape, and transposes
        // every widget: its span rotates and its position swaps column and
        // row. Scroll modes are not repositioned here; the recompute below
        // re-packs them against the new canvas.
        var resolved = ResolveMode();
        // Paged widgets are transposed only when the aspect flips; a 180° turn keeps positions.
        if (resolved == SxDesktopLayoutMode.Paged && wasLandscape != nowLandscape)
        {
            SaveCurrentShapeSnapshot();
            _activeLayoutShapeKey = null;
            TransposeWidgets();
        }

        // Paged mode skips repagination here so that the transposed positions are kept; scroll
        // modes repack against the rotated canvas.
        Recompute(repaginate: resolved != SxDesktopLayoutMode.Paged);
        SaveView();
        PersistAndNotify();
        return true;
    }

    public bool ToggleOrientation() => Rotate();

    private void TransposeWidgets()
    {
        foreach (var page in CurrentLayout.Pages)
        {
            foreach (var widget in page.Widgets)
            {
                var column = widget.Column;
                var row = widget.Row;
                // The size rotates even for unplaced widgets, whose −1 coordinates are left as
                // they are.
                widget.Size = WidgetSizeExtensions.Rotate(widget.Size);
                if (column >= 0 && row >= 0)
                {
                    widget.Column = row;
                    widget.Row = column;
                }
            }
        }
    }

    [SxAgentAction(
        "Show or hide the device frame outline around a fixed device canvas.",
        Name = "set-device-frame",
        Domain = "desktop",
        Risk = BrinoRexToolRiskLevel.Normal)]
    public void SetDeviceFrame(bool enabled)
    {
        // Only the view is saved; the frame does not affect the grid, so there is no Recompute.
        if (_showDeviceFrame == enabled)
        {
            return;
        }

        _showDeviceFrame = enabled;
        SaveView();
        NotifyChanged();
    }

    public void ToggleDeviceFrame() => SetDeviceFrame(!_showDeviceFrame);

    [SxAgentState("Whether widget cells are forced to a square 1:1 shape (vs filling the available space).", Name = "square-cells", Domain = "desktop")]
    public bool SquareCells => _squareCells;

    [SxAgentAction(
        "Force widget cells to a square 1:1 shape, or let them fill the available space.",
        Name = "set-square-cells",
        Domain = "desktop",
        Risk = BrinoRexToolRiskLevel.Normal)]
    public void SetSquareCells(bool square)
    {
        // Square cells only change the paged device-canvas branch of Recompute; the other branches
        // already use square cells.
        if (_squareCells == square)
        {
            return;
        }

        _squareCells = square;
        Recompute(repaginate: true);
        SaveView();
        NotifyChanged();
    }

    public void ToggleSquareCells() => SetSquareCells(!_squareCells);

    [SxAgentAction(
        "Set how the canvas fits the container: Actual, Fit or Fill.",
        Name = "set-fit-mode",
        Domain = "desktop",
        Risk = BrinoRexToolRiskLevel.Normal)]
    public bool SetFitMode(string mode)
    {
        // Parsing ignores case; an unknown name returns false without changing anything.
        if (!Enum.TryParse<SxDesktopFitMode>(mode, true, out var fitMode))
        {
            return false;
        }

        return SetFitMode(fitMode);
    }

    /// <summary>
    /// Always recomputes and saves, even when the mode is unchanged, and always returns true.
    /// </summary>
    public bool SetFitMode(SxDesktopFitMode mode)
    {
        _fitMode = mode;
        Recompute(repaginate: true);
        SaveView();
        NotifyChanged();
        return true;
    }

    [SxAgentAction(
        "Set the desktop layout mode: Auto (follow the surface), HorizontalScroll, VerticalScroll or Paged.",
        Name = "set-layout-mode",
        Domain = "desktop",
        Risk = BrinoRexToolRiskLevel.Normal)]
    public bool SetLayoutMode(string mode)
    {
        if (!Enum.TryParse<SxDesktopLayoutMode>(mode, true, out var layoutMode))
        {
            return false;
        }

        SetLayoutMode(layoutMode);
        return true;
    }

    /// <summary>
    /// Setting the same mode does nothing and raises no event.
    /// </summary>
    public void SetLayoutMode(SxDesktopLayoutMode mode)
    {
        if (_layoutMode == mode)
        {
            return;
        }

        _layoutMode = mode;
        // Fire before repaint so consumers that apply UI sizing (the
        // blueprint UI editor's UIDesktopLayout.InlineSize binding) get
        // the new mode to their state machine first.
        LayoutModeChanged?.Invoke(mode);
        Recompute(repaginate: true);
        // The layout is saved as well as the view, because the recompute may have repacked or
        // repaginated the widgets.
        SaveLayout();
        SaveView();
        NotifyChanged();
    }

    public double ZoomLevel => _zoomLevel;

    /// <summary>
    /// Values outside 0.25–5 are clamped, for example 8 becomes 5. Zooming always switches the fit
    /// mode to Zoom.
    /// </summary>
    public void SetZoom(double level)
    {
        _zoomLevel = Math.Clamp(level, 0.25, 5);
        _fitMode = SxDesktopFitMode.Zoom;
        Recompute(repaginate: true);
        SaveView();
        NotifyChanged();
    }

    [SxAgentAction(
        "Add a widget of the given type to a desktop page, optionally at a size and grid position. Returns the new instance id.",
        Name = "add-widget",
        Domain = "desktop",
        Risk = BrinoRexToolRiskLevel.Normal)]
    public string? AddWidget(string definitionId, string? size = null, string? pageId = null, int column = -1, int row = -1)
    {
        // Unknown definition ids return null and add nothing.
        var definition = _registry.Find(definitionId);
        if (definition is null)
        {
            return null;
        }

        // The size falls back to the definition's default when the string is empty or unparseable,
        // and the definition then coerces it.
        var resolvedSize = definition.CoerceSize(TryParseSize(size, definition.DefaultSize));
        var instance = new WidgetInstance
        {
            DefinitionId = definition.Id,
            DisplayName = definition.DisplayName,
            Size = resolvedSize,
            Column = column,
            Row = row
        };

        (FindPage(pageId) ?? _active).Widgets.Add(instance);
        if (column >= 0 && row >= 0 && ActiveProfile.IsResponsive && ResolveMode() != SxDesktopLayoutMode.Paged)
        {
            // An explicit cell on a responsive scroll surface is recorded as part of the current
            // arrangement, so the pack below keeps it pinned there.
            RememberArrangement(CurrentArrangementKey(), FindPage(pageId) ?? _active);
        }
        // Reflow may repack the new widget or move it to another page during pagination, so the
        // page is looked up afterwards and made active.
        Reflow();
        var (_, adoptedPage) = Locate(instance.InstanceId);
        if (adoptedPage is not null)
        {
            _active = adoptedPage;
            CurrentLayout.ActivePageId = adoptedPage.PageId;
        }

        PersistAndNotify();
        return instance.InstanceId;
    }

    [SxAgentAction(
        "Remove a widget instance from the desktop.",
        Name = "remove-widget",
        Domain = "desktop",
        Risk = BrinoRexToolRiskLevel.Sensitive)]
    public bool RemoveWidget(string instanceId)
    {
        foreach (var page in CurrentLayout.Pages)
        {
            // Only the first page that contains the id is changed; the widget is removed from that
            // page, then the layout reflows and is saved.
            if (page.Widgets.RemoveAll(w => string.Equals(w.InstanceId, instanceId, StringComparison.Ordinal)) > 0)
            {
                Reflow();
                PersistAndNotify();
                return true;
            }
        }

        return false;
    }

    [SxAgentAction(
        "Move a widget to a free grid cell (column,row), optionally onto another page. The widget is PINNED there; other widgets stay put (no reflow). The cell must be free and in-bounds, else the move is a no-op.",
        Name = "move-widget",
        Domain = "desktop",
        Risk = BrinoRexToolRiskLevel.Normal)]
    public bool MoveWidget(string instanceId, int column, int row, string? pageId = null)
    {
        var (widget, source) = Locate(instanceId);
        if (widget is null || source is null)
        {
            return false;
        }

        var target = FindPage(pageId) ?? source;
        // Negative grid coordinates are never valid: the canvas only places
        // widgets at column >= 0, row >= 0.
        column = Math.Max(0, column);
        row = Math.Max(0, row);
        // The span is clamped to the current columns, so in horizontal scroll the check uses the
        // current extent as its width.
        var span = WidgetSizeExtensions.ClampTo(widget.Size, Math.Max(1, _currentColumns));
        // The moving widget is excluded from the overlap test, so a move onto its own current
        // cells succeeds.
        if (!IsCellFree(target, widget, column, row, span.Columns, span.Rows))
        {
            return false;
        }

        // Moving to another page transfers the same instance object rather than a copy.
        if (!ReferenceEquals(target, source))
        {
            source.Widgets.Remove(widget);
            target.Widgets.Add(widget);
        }

        widget.Column = column;
        widget.Row = row;

        _active = target;
        CurrentLayout.ActivePageId = target.PageId;
        if (ActiveProfile.IsResponsive && ResolveMode() != SxDesktopLayoutMode.Paged)
        {
            // Manual responsive moves are arrangement authority for the
            // current scroll shape — paged mode keeps the authority role.
            RememberArrangement(CurrentArrangementKey(), target);
        }
        PersistAndNotify();
        return true;
    }

    /// <summary>
    /// Applies all placements at once or none: every widget on the page is validated first against
    /// bounds and overlap, and widgets not named keep their current cells. Returns false when
    /// nothing changes.
    /// </summary>
    public bool ApplyWidgetPlacements(IEnumerable<DesktopWidgetPlacement> placements, string? pageId = null)
    {
        ArgumentNullException.ThrowIfNull(placements);

        var page = FindPage(pageId) ?? _active;
        if (page.Widgets.Count == 0)
        {
            return false;
        }

        // Placements with blank ids are ignored, and when an id repeats, its last placement wins.
        var requested = placements
            .Where(placement => !string.IsNullOrWhiteSpace(placement.InstanceId))
            .GroupBy(placement => placement.InstanceId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);
        if (requested.Count == 0)
        {
            return false;
        }

        var mode = ResolveMode();
        // Horizontal scroll has no column bound but limits rows to at least 1; paged mode limits
        // rows only when a row count is known.
        var columns = mode == SxDesktopLayoutMode.HorizontalScroll
            ? int.MaxValue
            : Math.Max(1, _currentColumns);
        var rowsLimit = mode switch
        {
            SxDesktopLayoutMode.HorizontalScroll => Math.Max(1, _rowsPerPage),
            SxDesktopLayoutMode.Paged when _rowsPerPage > 0 => _rowsPerPage,
            _ => int.MaxValue,
        };
        var occupied = new HashSet<(int Column, int Row)>();
        var resolved = new Dictionary<WidgetInstance, DesktopWidgetPlacement>();

        // Negative requested coordinates are raised to 0 before the checks.
        foreach (var widget in page.Widgets)
        {
            var placement = requested.TryGetValue(widget.InstanceId, out var requestedPlacement)
                ? requestedPlacement
                : new DesktopWidgetPlacement(widget.InstanceId, widget.Column, widget.Row);
            var column = Math.Max(0, placement.Column);
            var row = Math.Max(0, placement.Row);
            var span = WidgetSizeExtensions.ClampTo(widget.Size,
                mode == SxDesktopLayoutMode.HorizontalScroll ? int.MaxValue : Math.Max(1, _currentColumns));
            // Any widget running past the bounds rejects the whole request before any position is
            // written.
            if (column + span.Columns > columns || row + span.Rows > rowsLimit)
            {
                return false;
            }

            for (var r = row; r < row + span.Rows; r++)
            {
                for (var c = column; c < column + span.Columns; c++)
                {
                    // A cell already claimed by an earlier widget on the page rejects the whole
                    // request.
                    if (!occupied.Add((c, r)))
                    {
                        return false;
                    }
                }
            }

            resolved[widget] = new DesktopWidgetPlacement(widget.InstanceId, column, row);
        }

        var changed = false;
        foreach (var (widget, placement) in resolved)
        {
            if (widget.Column != placement.Column || widget.Row != placement.Row)
            {
                widget.Column = placement.Column;
                widget.Row = placement.Row;
                changed = true;
            }
        }

        if (!changed)
        {
            return false;
        }

        // Horizontal scroll widens the column count to the new rightmost extent, but never narrows
        // it.
        if (mode == SxDesktopLayoutMode.HorizontalScroll)
        {
            var usedColumns = page.Widgets
                .Select(widget =>
                {
                    var span = WidgetSizeExtensions.ClampTo(widget.Size, int.MaxValue);
                    return widget.Column + span.Columns;
                })
                .DefaultIfEmpty(1)
                .Max();
            _currentColumns = Math.Max(_currentColumns, usedColumns);
        }

        _active = page;
        CurrentLayout.ActivePageId = page.PageId;
        // Responsive scroll surfaces record the result as the arrangement for the current axis, so
        // later repacks keep it.
        if (ActiveProfile.IsResponsive && mode != SxDesktopLayoutMode.Paged)
        {
            RememberArrangement(CurrentArrangementKey(), page);
        }

        PersistAndNotify();
        return true;
    }

    /// <summary>
    /// Uses the current column count as the grid width.
    /// </summary>
    private bool IsCellFree(DesktopPageState page, WidgetInstance? moving, int col, int row, int w, int h)
        => IsFootprintFree(page, moving, col, row, w, h);

    /// <summary>
    /// Free means inside the columns, inside one paged window and clear of every other placed
    /// widget. Unplaced widgets and the moving widget are ignored.
    /// </summary>
    private bool IsFootprintFree(DesktopPageState page, WidgetInstance? moving, int col, int row, int w, int h, int? gridColumns = null)
    {
        var columns = Math.Max(1, gridColumns ?? _currentColumns);
        if (col < 0 || row < 0 || col + w > columns)
        {
            return false;
        }

        // Paged windows hold at most RowsPerPage rows of cells: a widget whose
        // footprint would reach into the next window is not a free cell.
        if (ResolveMode() == SxDesktopLayoutMode.Paged &&
            _rowsPerPage > 0 && row + h > _rowsPerPage)
        {
            return false;
        }

        foreach (var widget in page.Widgets)
        {
            if (moving is not null && ReferenceEquals(widget, moving))
            {
                continue;
            }

            if (widget.Column < 0 || widget.Row < 0)
            {
                continue;
            }

            var span = WidgetSizeExtensions.ClampTo(widget.Size, columns);
            // Rectangles overlap when they intersect on both axes. For example, a 2 × 2 widget at
            // (1, 0) blocks a 1 × 1 probe at (2, 1), because 2 < 3, 3 > 1, 1 < 2 and 2 > 0.
            var overlaps = col < widget.Column + span.Columns
                && col + w > widget.Column
                && row < widget.Row + span.Rows
                && row + h > widget.Row;
            if (overlaps)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Same rectangle test as IsFootprintFree for a single widget; an unplaced widget never
    /// overlaps.
    /// </summary>
    private static bool OverlapsFootprint(WidgetInstance widget, int column, int row, int width, int height, int columns)
    {
        if (widget.Column < 0 || widget.Row < 0)
        {
            return false;
        }

        var span = WidgetSizeExtensions.ClampTo(widget.Size, columns);
        return column < widget.Column + span.Columns
            && column + width > widget.Column
            && row < widget.Row + span.Rows
            && row + height > widget.Row;
    }

    [SxAgentAction(
        "Resize a widget instance. Size is one of: Small, Wide, Tall, Large, WideLarge, TallLarge, ExtraLarge.",
        Name = "resize-widget",
        Domain = "desktop",
        Risk = BrinoRexToolRiskLevel.Normal)]
    public bool ResizeWidget(string instanceId, string size)
    {
        var (widget, page) = Locate(instanceId);
        if (widget is null || page is null)
        {
            return false;
        }

        if (!Enum.TryParse<WidgetSize>(size, true, out var parsed))
        {
            return false;
        }

        var definition = _registry.Find(widget.DefinitionId);
        // Without a registry definition the parsed size is used uncoerced; names are matched
        // ignoring case.
        widget.Size = definition?.CoerceSize(parsed) ?? parsed;
        Reflow();
        PersistAndNotify();
        return true;
    }

    public bool ResizeWidget(string instanceId, WidgetSize size) => ResizeWidget(instanceId, size.ToString());

    /// <summary>
    /// Resize a widget to the catalog size whose footprint is closest to the given
    /// column/row span (distance = |Δcolumns| + |Δrows|), chosen from the sizes
    /// that fit the current grid.
    /// </summary>
    public bool ResizeWidgetToSpan(string instanceId, int columns, int rows)
    {
        // Returns true whenever the widget exists; the size set may equal the current one.
        var (widget, page) = Locate(instanceId);
        if (widget is null || page is null)
        {
            return false;
        }

        var definition = _registry.Find(widget.DefinitionId);
        // Only sizes that fit the current grid are candidates, except that a widget without a
        // definition may take any catalog size.
        var allowed = definition is not null ? ValidSizes(definition) : SxWidgetDefinition.AllSizes;
        widget.Size = NearestSize(allowed, columns, rows);
        Reflow();
        PersistAndNotify();
        return true;
    }

    /// <summary>Closest catalog size (by |Δcolumns| + |Δrows|) in the allowed set; ties go to the first in catalog order.</summary>
    internal static WidgetSize NearestSize(IReadOnlyList<WidgetSize> allowed, int columns, int rows)
    {
        // Requested spans below 1 are raised to 1, and an empty allowed list yields Small.
        columns = Math.Max(1, columns);
        rows = Math.Max(1, rows);
        var best = allowed.Count > 0 ? allowed[0] : WidgetSize.Small;
        var bestDistance = int.MaxValue;
        foreach (var candidate in allowed)
        {
            var span = candidate.ToSpan();
            var distance = Math.Abs(span.Columns - columns) + Math.Abs(span.Rows - rows);
            // The comparison is strict, so ties keep the earlier size. For example, a target of 3
            // × 1 is 1 away from a 2 × 1 size and 3 away from a 4 × 2 size.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = candidate;
            }
        }

        return best;
    }

    [SxAgentAction(
        "Add a new desktop page (space). Returns the new page id.",
        Name = "add-page",
        Domain = "desktop",
        Risk = BrinoRexToolRiskLevel.Normal)]
    public string AddPage(string? title = null)
    {
        // A blank title is stored as null. The new page is appended at the end and is not
        // activated.
        var page = new DesktopPageState { Title = string.IsNullOrWhiteSpace(title) ? null : title };
        CurrentLayout.Pages.Add(page);
        PersistAndNotify();
        return page.PageId;
    }

    [SxAgentAction(
        "Remove a desktop page and its widgets. The last remaining page cannot be removed.",
        Name = "remove-page",
        Domain = "desktop",
        Risk = BrinoRexToolRiskLevel.Sensitive)]
    public bool RemovePage(string pageId)
    {
        var layout = CurrentLayout;
        // The last page is never removed.
        if (layout.Pages.Count <= 1)
        {
            return false;
        }

        var page = FindPage(pageId);
        if (page is null)
        {
            return false;
        }

        var index = layout.Pages.IndexOf(page);
        layout.Pages.Remove(page);

        if (layout.Pages.Count == 0)
        {
            layout.Pages.Add(new DesktopPageState());
        }

        // When the active page is removed, the page now at its index becomes active. For example,
        // removing the third of three pages activates the new last one, at index 1.
        if (ReferenceEquals(page, _active) || !layout.Pages.Contains(_active))
        {
            var nextIndex = Math.Clamp(index, 0, layout.Pages.Count - 1);
            _active = layout.Pages[nextIndex];
            layout.ActivePageId = _active.PageId;
        }

        Reflow();
        PersistAndNotify();
        return true;
    }

    [SxAgentAction(
        "Activate a desktop page by id.",
        Name = "switch-page",
        Domain = "desktop",
        Risk = BrinoRexToolRiskLevel.Normal)]
    public bool SwitchPage(string pageId)
    {
        // An unknown id or the page already active returns false without saving.
        var page = FindPage(pageId);
        if (page is null || ReferenceEquals(page, _active))
        {
            return false;
        }

        SetActive(page);
        PersistAndNotify();
        return true;
    }

    /// <summary>
    /// Out-of-range indexes return false; valid ones go through SwitchPage.
    /// </summary>
    public bool SwitchToIndex(int index)
    {
        var pages = CurrentLayout.Pages;
        if (index < 0 || index >= pages.Count)
        {
            return false;
        }

        // Switching pages must leave every arrangement untouched.
        return SwitchPage(pages[index].PageId);
    }

    [SxAgentAction(
        "Reset the active profile's desktop to its default layout, discarding user changes.",
        Name = "reset-layout",
        Domain = "desktop",
        Risk = BrinoRexToolRiskLevel.Sensitive)]
    public void ResetLayout()
    {
        // The active profile's layout is replaced by a fresh seed clone, and the cleared shape key
        // makes the next Recompute adopt it without capturing the discarded positions.
        var layout = BuildSeed();
        _layouts[_activeProfileId] = layout;
        _activeLayoutShapeKey = null;
        NormalizeAndActivate(layout);
        Reflow();
        PersistAndNotify();
    }

    /// <summary>
    /// Reading this can load and activate a layout as a side effect when the active profile has
    /// none cached.
    /// </summary>
    private DesktopLayout CurrentLayout =>
        _layouts.TryGetValue(_activeProfileId, out var layout) ? layout : ActivateProfileLayout();

    /// <summary>
    /// A layout comes from the cache, else the saved preference, else the seed. It is always
    /// normalized, which sets _active as well.
    /// </summary>
    private DesktopLayout ActivateProfileLayout()
    {
        if (!_layouts.TryGetValue(_activeProfileId, out var layout))
        {
            layout = LoadLayout(_activeProfileId) ?? BuildSeed();
            _layouts[_activeProfileId] = layout;
        }

        NormalizeAndActivate(layout);
        return layout;
    }

    /// <summary>
    /// A seed with no pages, or no seed at all, gets one empty page so every layout has a page to
    /// activate.
    /// </summary>
    private DesktopLayout BuildSeed()
    {
        var layout = _seed?.Clone() ?? new DesktopLayout();

        if (layout.Pages.Count == 0)
        {
            layout.Pages.Add(new DesktopPageState());
        }

        return layout;
    }

    /// <summary>
    /// Guarantees at least one page, activates the saved active page or the first one, and
    /// refreshes display names. When pack is true, every page is packed at the responsive column
    /// count or the profile's fixed columns.
    /// </summary>
    private void NormalizeAndActivate(DesktopLayout layout, bool pack = true)
    {
        if (layout.Pages.Count == 0)
        {
            layout.Pages.Add(new DesktopPageState());
        }

        _active = layout.Pages.FirstOrDefault(p => string.Equals(p.PageId, layout.ActivePageId, StringComparison.Ordinal))
            ?? layout.Pages[0];

        layout.ActivePageId = _active.PageId;
        StampWidgetDisplayNames(layout);
        if (pack)
        {
            var packColumns = ActiveProfile.IsResponsive ? Math.Max(1, _currentColumns) : ActiveProfile.Columns;
            foreach (var page in layout.Pages)
            {
                GridPlacement.Pack(page.Widgets, packColumns);
            }
        }
    }

    /// <summary>
    /// Refresh widget display names from the registry so stale captured
    /// titles never survive a page-model switch or a restore.
    /// </summary>
    private void StampWidgetDisplayNames(DesktopLayout layout)
    {
        foreach (var page in layout.Pages)
        {
            foreach (var widget in page.Widgets)
            {
                var definition = _registry.Find(widget.DefinitionId);
                if (definition is not null)
                {
                    widget.DisplayName = definition.DisplayName;
                }
            }
        }
    }

    /// <summary>
    /// Activation also packs the page at the current column count before it is shown.
    /// </summary>
    private void SetActive(DesktopPageState page)
    {
        _active = page;
        CurrentLayout.ActivePageId = page.PageId;
        GridPlacement.Pack(page.Widgets, _currentColumns);
    }

    /// <summary>
    /// Repaginates the whole layout to the current grid. Overflow spills forward, later widgets are
    /// pulled back while they fit, each page is packed again, trailing empty pages are dropped, and
    /// the same page index stays active.
    /// </summary>
    private void EnforcePagination()
    {
        var layout = CurrentLayout;
        var columns = Math.Max(1, _currentColumns);
        var rows = _rowsPerPage;
        // Captured as an index, so the active page stays at the same position even when pages are
        // added or dropped.
        var anchor = Math.Max(0, layout.Pages.IndexOf(_active));

        // With no row limit, each page is packed in place and nothing moves between pages.
        if (rows <= 0)
        {
            foreach (var page in layout.Pages)
            {
                GridPlacement.Pack(page.Widgets, columns);
            }

            return;
        }

        // Bounded pack per page: spillover (widgets that do not fit in the
        // window's rows) moves to the next page.
        for (var i = 0; i < layout.Pages.Count; i++)
        {
            // PackBounded reports the widgets that did not fit. They are moved to the front of the
            // next page, creating it when needed, and the loop then visits that page too.
            var overflow = GridPlacement.PackBounded(layout.Pages[i].Widgets, columns, rows);
            if (overflow.Count == 0)
            {
                continue;
            }

            foreach (var widget in overflow)
            {
                layout.Pages[i].Widgets.Remove(widget);
            }

            if (i + 1 >= layout.Pages.Count)
            {
                layout.Pages.Add(new DesktopPageState());
            }

            layout.Pages[i + 1].Widgets.InsertRange(0, overflow);
        }

        // Consolidate: pull the head of the next page back while it still fits,
        // so the window is full instead of sparse.
        for (var i = 0; i < layout.Pages.Count - 1; i++)
        {
            while (layout.Pages[i + 1].Widgets.Count > 0)
            {
                var candidate = layout.Pages[i + 1].Widgets[0];
                // A trial copy is used so that the page itself is only changed when the next
                // page's head widget actually fits.
                var test = new List<WidgetInstance>(layout.Pages[i].Widgets) { candidate };
                if (GridPlacement.PackBounded(test, columns, rows).Count > 0)
                {
                    break;
                }

                layout.Pages[i + 1].Widgets.RemoveAt(0);
                layout.Pages[i].Widgets.Add(candidate);
            }
        }

        // Re-flow every page in bounded mode: rows limited to the window, and
        // widgets that no longer fit inside it are pushed to the next page
        // (which shifts the cascade down) instead of going negative.
        foreach (var page in layout.Pages)
        {
            GridPlacement.PackBounded(page.Widgets, columns, rows);
        }

        // Drop trailing empty pages.
        for (var i = layout.Pages.Count - 1; i > 0; i--)
        {
            if (layout.Pages[i].Widgets.Count > 0)
            {
                break;
            }

            layout.Pages.RemoveAt(i);
        }

        // When dropped pages make the anchor index invalid, the last remaining page becomes
        // active.
        var next = Math.Clamp(anchor, 0, layout.Pages.Count - 1);
        _active = layout.Pages[next];
        layout.ActivePageId = _active.PageId;
    }

    public IReadOnlyList<WidgetSize> ValidSizes(SxWidgetDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        var sizes = definition.SupportedSizes ?? SxWidgetDefinition.AllSizes;
        // A size fits when its span is within the grid, with unbounded columns in horizontal
        // scroll and unbounded rows when rowsPerPage is 0.
        var cols = ResolveMode() == SxDesktopLayoutMode.HorizontalScroll
            ? int.MaxValue
            : Math.Max(1, _currentColumns);
        // When nothing fits, the smallest-area size is returned as the only option, even though it
        // exceeds the grid.
        var rows = _rowsPerPage > 0 ? _rowsPerPage : int.MaxValue;
        var fits = sizes.Where(s =>
        {
            var span = s.ToSpan();
            return span.Columns <= cols && span.Rows <= rows;
        }).ToList();

        if (fits.Count > 0)
        {
            return fits;
        }

        // Nothing fits the page: fall back to the smallest footprint so the
        // editor always has something to show.
        return [sizes.OrderBy(s => s.ToSpan().Columns * s.ToSpan().Rows).First()];
    }

    /// <summary>
    /// Returns the valid sizes the widget can take where it stands: its current size, any span that
    /// is no larger on both axes, or any span whose footprint at its position is free. An instance
    /// not found gives an empty set.
    /// </summary>
    public IReadOnlySet<WidgetSize> InPlaceResizeSizes(WidgetInstance instance, SxWidgetDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(definition);

        var sizes = ValidSizes(definition);
        var result = new HashSet<WidgetSize>();
        var (widget, page) = Locate(instance.InstanceId);
        if (widget is null || page is null)
        {
            return result;
        }

        var current = widget.Size.ClampTo(Math.Max(1, _currentColumns));
        foreach (var size in sizes)
        {
            var span = size.ClampTo(Math.Max(1, _currentColumns));
            var shrinks = span.Columns <= current.Columns && span.Rows <= current.Rows;
            // Shrinking spans never need a free-cell check, because they stay inside the widget's
            // current footprint.
            if (size == widget.Size || shrinks || IsCellFree(page, widget, widget.Column, widget.Row, span.Columns, span.Rows))
            {
                result.Add(size);
            }
        }

        return result;
    }

    /// <summary>
    /// Searches pages in order and returns the first match, with its page, or a null pair when
    /// absent.
    /// </summary>
    private (WidgetInstance? Widget, DesktopPageState? Page) Locate(string instanceId)
    {
        foreach (var page in CurrentLayout.Pages)
        {
            var widget = page.Widgets.FirstOrDefault(w => string.Equals(w.InstanceId, instanceId, StringComparison.Ordinal));
            if (widget is not null)
            {
                return (widget, page);
            }
        }

        return (null, null);
    }

    /// <summary>
    /// A null or empty id returns null, which callers treat as "use the active page".
    /// </summary>
    private DesktopPageState? FindPage(string? pageId)
    {
        return string.IsNullOrEmpty(pageId)
            ? null
            : CurrentLayout.Pages.FirstOrDefault(p => string.Equals(p.PageId, pageId, StringComparison.Ordinal));
    }

    /// <summary>
    /// An unknown id falls back to the first fill profile, then to the built-in fill profile, so
    /// this never returns null.
    /// </summary>
    private DesktopProfile ResolveProfile(string? id) =>
        _profiles.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal))
        ?? _profiles.FirstOrDefault(p => p.IsFill)
        ?? DesktopProfile.Fill;

    private static WidgetSize TryParseSize(string? size, WidgetSize fallback)
        => TryParseSizeLiteral(size, fallback, out var parsed) ? parsed : fallback;

    /// <summary>
    /// Accepts an empty value (the fallback, treated as success), an enum name in any case, or a
    /// span such as "2x1", "2×1" or "2*1" that FromSpan maps to a catalog size.
    /// </summary>
    private static bool TryParseSizeLiteral(string? size, WidgetSize fallback, out WidgetSize parsed)
    {
        if (string.IsNullOrWhiteSpace(size))
        {
            parsed = fallback;
            return true;
        }

        if (Enum.TryParse(size, true, out parsed))
        {
            return true;
        }

        var normalized = size.Trim().Replace('×', 'x').Replace('*', 'x');
        var parts = normalized.Split('x', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 2 &&
            int.TryParse(parts[0], out var columns) &&
            int.TryParse(parts[1], out var rows) &&
            WidgetSizeExtensions.FromSpan(columns, rows) is { } span)
        {
            parsed = span;
            return true;
        }

        parsed = fallback;
        return false;
    }

    /// <summary>
    /// Prefix shared by all layout keys of this surface. For example, surface "home" and profile
    /// "fill" give "sx.desktop.home.fill.layout".
    /// </summary>
    private string LayoutKeyPrefix() => "sx.desktop." + _surfaceKey + ".";

    private string LayoutKey(string profileId) =>
        LayoutKeyPrefix() + profileId + ".layout";

    /// <summary>
    /// The reverse of LayoutKey. It accepts only keys of this surface with a non-blank profile id
    /// between the prefix and ".layout".
    /// </summary>
    private bool TryGetLayoutProfileId(string key, out string profileId)
    {
        profileId = string.Empty;
        var prefix = LayoutKeyPrefix();
        var suffix = ".layout";
        if (!key.StartsWith(prefix, StringComparison.Ordinal) ||
            !key.EndsWith(suffix, StringComparison.Ordinal) ||
            key.Length <= prefix.Length + suffix.Length)
        {
            return false;
        }

        profileId = key[prefix.Length..^suffix.Length];
        return !string.IsNullOrWhiteSpace(profileId);
    }

    /// <summary>
    /// Ignored while editing, so that an outside reload does not overwrite unsaved edits. Otherwise
    /// the view and every cached layout are reloaded, and the active profile is activated again.
    /// </summary>
    private void HandlePreferenceScopeChanged()
    {
        if (IsDisposed || _editMode)
        {
            return;
        }

        var mode = _layoutMode;
        LoadView();
        // Clearing the cache means other profiles reload lazily on their next switch.
        _layouts.Clear();
        _activeLayoutShapeKey = null;
        ActivateProfileLayout();
        Recompute(repaginate: true);
        if (mode != _layoutMode)
        {
            LayoutModeChanged?.Invoke(_layoutMode);
        }

        NotifyChanged();
    }

    /// <summary>
    /// Ignores events raised during this model's own writes and while editing. A view key reloads
    /// the view; a layout key evicts that profile and rebuilds it only when it is the active
    /// profile.
    /// </summary>
    private void HandlePreferenceChanged(string key)
    {
        if (IsDisposed || _isSavingPreferences || _editMode)
        {
            return;
        }

        if (string.Equals(key, ViewKey(), StringComparison.Ordinal))
        {
            var mode = _layoutMode;
            LoadView();
            Recompute(repaginate: true);
            if (mode != _layoutMode)
            {
                LayoutModeChanged?.Invoke(_layoutMode);
            }

            NotifyChanged();
            return;
        }

        if (!TryGetLayoutProfileId(key, out var profileId))
        {
            return;
        }

        // A layout key for another profile only evicts that profile's cache entry; it is reloaded
        // when that profile is next activated.
        _layouts.Remove(profileId);
        if (!string.Equals(profileId, _activeProfileId, StringComparison.Ordinal))
        {
            return;
        }

        _activeLayoutShapeKey = null;
        ActivateProfileLayout();
        Recompute(repaginate: true);
        NotifyChanged();
    }

    /// <summary>
    /// Returns null for a missing, blank, unparseable or page-less record, so the caller falls back
    /// to the seed.
    /// </summary>
    private DesktopLayout? LoadLayout(string profileId)
    {
        var json = _preferences?.Get(LayoutKey(profileId), string.Empty);
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            var layout = JsonSerializer.Deserialize<DesktopLayout>(json, JsonOptions);
            return layout?.Pages is { Count: > 0 } ? layout : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Saves and notifies without recomputing geometry; callers reflow first when widgets move.
    /// </summary>
    private void PersistAndNotify()
    {
        SaveLayout();
        NotifyChanged();
    }

    /// <summary>
    /// Writes nothing without a preferences store, and a failing serialization or write is ignored.
    /// </summary>
    private void SaveLayout()
    {
        if (_preferences is null)
        {
            return;
        }

        try
        {
            // Positions for the current shape are captured first, so the saved JSON includes the
            // arrangement now on screen.
            SaveCurrentShapeSnapshot();
            // The flag is raised just before the write and cleared in finally, so it covers only
            // this write.
            _isSavingPreferences = true;
            _preferences.Set(LayoutKey(_activeProfileId), JsonSerializer.Serialize(CurrentLayout, JsonOptions));
        }
        catch
        {
            // Layout persistence is a preference, not a requirement for rendering.
        }
        finally
        {
            _isSavingPreferences = false;
        }
    }

    private string ViewKey() => "sx.desktop." + _surfaceKey + ".view";

    /// <summary>
    /// Only values present in a stored record replace the fields; a missing, blank or corrupt
    /// record keeps the current values.
    /// </summary>
    private void LoadView()
    {
        var json = _preferences?.Get(ViewKey(), string.Empty);
        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        try
        {
            var settings = JsonSerializer.Deserialize<ViewSettings>(json, JsonOptions);
            if (settings is null)
            {
                return;
            }

            _fitMode = settings.FitMode;
            // Zoom outside 0.25–5 resets to 1 rather than being clamped.
            _zoomLevel = settings.ZoomLevel is >= 0.25 and <= 5 ? settings.ZoomLevel : 1d;
            _showDeviceFrame = settings.ShowDeviceFrame;
            _squareCells = settings.SquareCells;
            _autoFill = settings.AutoFill;
            _layoutMode = settings.LayoutMode;
            if (settings.Orientation is { Count: > 0 } orientations)
            {
                foreach (var entry in orientations)
                {
                    // Degrees are normalized into 0–359. For example, −90 becomes 270 and 450
                    // becomes 90.
                    _orientations[entry.Key] = ((entry.Value % 360) + 360) % 360;
                }
            }
            else if (settings.Landscape is { Count: > 0 } landscape)
            {
                // The landscape flags are read only when no orientation map is stored; true maps
                // to 90 and false to 0.
                foreach (var entry in landscape)
                {
                    _orientations[entry.Key] = entry.Value ? 90 : 0;
                }
            }

            // A window is restored only with a positive size; otherwise the current window state
            // remains.
            if (settings.WindowWidth > 0 && settings.WindowHeight > 0)
            {
                _windowX = settings.WindowX;
                _windowY = settings.WindowY;
                _windowWidth = settings.WindowWidth;
                _windowHeight = settings.WindowHeight;
                _windowInitialized = true;
            }
        }
        catch
        {
            // A corrupt view record falls back to the defaults.
        }
    }

    /// <summary>
    /// Writes the whole view record, including each profile's orientation and the window rectangle,
    /// with failures ignored.
    /// </summary>
    private void SaveView()
    {
        if (_preferences is null)
        {
            return;
        }

        try
        {
            var settings = new ViewSettings
            {
                FitMode = _fitMode,
                ZoomLevel = _zoomLevel,
                ShowDeviceFrame = _showDeviceFrame,
                SquareCells = _squareCells,
                AutoFill = _autoFill,
                LayoutMode = _layoutMode,
                Orientation = new Dictionary<string, int>(_orientations, StringComparer.Ordinal),
                WindowX = _windowX,
                WindowY = _windowY,
                WindowWidth = _windowWidth,
                WindowHeight = _windowHeight
            };
            _isSavingPreferences = true;
            _preferences.Set(ViewKey(), JsonSerializer.Serialize(settings, JsonOptions));
        }
        catch
        {
            // View-state persistence is a preference, not a requirement for rendering.
        }
        finally
        {
            _isSavingPreferences = false;
        }
    }

    /// <summary>
    /// Shape of the layout-snapshot JSON. The property names are fixed by attributes, and null
    /// members such as a missing row limit are omitted.
    /// </summary>
    private sealed record DesktopLayoutSnapshot(
        [property: JsonPropertyName("activePageId")] string? ActivePageId,
        [property: JsonPropertyName("activeProfileId")] string? ActiveProfileId,
        [property: JsonPropertyName("layoutMode")] string LayoutMode,
        [property: JsonPropertyName("resolvedLayoutMode")] string ResolvedLayoutMode,
        [property: JsonPropertyName("editMode")] bool EditMode,
        [property: JsonPropertyName("layoutChangesRequireEditMode")] bool LayoutChangesRequireEditMode,
        [property: JsonPropertyName("columns")] int Columns,
        [property: JsonPropertyName("rowsPerPage")] int? RowsPerPage,
        [property: JsonPropertyName("activePage")] DesktopLayoutSnapshotPage? ActivePage,
        [property: JsonPropertyName("placements")] DesktopLayoutSnapshotPlacement[] Placements,
        [property: JsonPropertyName("availableWidgets")] DesktopLayoutSnapshotAvailableWidget[] AvailableWidgets);

    private sealed record DesktopLayoutSnapshotAvailableWidget(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("displayName")] string DisplayName,
        [property: JsonPropertyName("description")] string Description,
        [property: JsonPropertyName("defaultSize")] string DefaultSize,
        [property: JsonPropertyName("supportedSizes")] string[] SupportedSizes);

    private sealed record DesktopLayoutSnapshotPage(
        [property: JsonPropertyName("pageId")] string PageId,
        [property: JsonPropertyName("title")] string? Title,
        [property: JsonPropertyName("widgets")] DesktopLayoutSnapshotWidget[] Widgets,
        [property: JsonPropertyName("occupiedCells")] DesktopLayoutSnapshotCell[] OccupiedCells);

    private sealed record DesktopLayoutSnapshotWidget(
        [property: JsonPropertyName("instanceId")] string InstanceId,
        [property: JsonPropertyName("definitionId")] string DefinitionId,
        [property: JsonPropertyName("displayName")] string DisplayName,
        [property: JsonPropertyName("size")] string Size,
        [property: JsonPropertyName("span")] string Span,
        [property: JsonPropertyName("columns")] int Columns,
        [property: JsonPropertyName("rows")] int Rows,
        [property: JsonPropertyName("column")] int Column,
        [property: JsonPropertyName("row")] int Row);

    private sealed record DesktopLayoutSnapshotCell(
        [property: JsonPropertyName("column")] int Column,
        [property: JsonPropertyName("row")] int Row,
        [property: JsonPropertyName("instanceId")] string InstanceId);

    /// <summary>
    /// One entry per candidate span. FirstFree, TopRight and RightmostFreeTopRow are null, and so
    /// omitted, when no fitting position exists.
    /// </summary>
    private sealed record DesktopLayoutSnapshotPlacement(
        [property: JsonPropertyName("span")] string Span,
        [property: JsonPropertyName("columns")] int Columns,
        [property: JsonPropertyName("rows")] int Rows,
        [property: JsonPropertyName("firstFree")] DesktopLayoutSnapshotPosition? FirstFree,
        [property: JsonPropertyName("topRight")] DesktopLayoutSnapshotPosition? TopRight,
        [property: JsonPropertyName("rightmostFreeTopRow")] DesktopLayoutSnapshotPosition? RightmostFreeTopRow);

    private sealed record DesktopLayoutSnapshotPosition(
        [property: JsonPropertyName("column")] int Column,
        [property: JsonPropertyName("row")] int Row);

    /// <summary>
    /// Persisted view record. Its defaults match the model's field defaults, so a partial record
    /// leaves the missing settings at their usual values.
    /// </summary>
    private sealed class ViewSettings
    {
        public SxDesktopFitMode FitMode { get; set; } = SxDesktopFitMode.Fit;
        public double ZoomLevel { get; set; } = 1d;
        public bool ShowDeviceFrame { get; set; } = true;
        public bool SquareCells { get; set; }
        public bool AutoFill { get; set; }
        public Dictionary<string, int> Orientation { get; set; } = new();
        /// <summary>
        /// Read only as a fallback when the orientation map is empty; SaveView never fills it.
        /// </summary>
        public Dictionary<string, bool> Landscape { get; set; } = new();
        public SxDesktopLayoutMode LayoutMode { get; set; } = SxDesktopLayoutMode.Auto;
        public double WindowX { get; set; }
        public double WindowY { get; set; }
        public double WindowWidth { get; set; }
        public double WindowHeight { get; set; }
    }
}

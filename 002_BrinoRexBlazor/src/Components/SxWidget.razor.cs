/*
 * Renders a desktop widget card in C#, with an optional top bar, a body row with left and right
 * toolbars, an optional bottom toolbar, an edit-mode resize handle and a dropdown menu. The menu
 * is emitted as a sibling after the widget element, and it is tied to its trigger button through a
 * per-instance id generated in OnInitialized. That menu holds the open-page item, a 3×3 size grid,
 * the consumer's items and the remove item. The private _menuOpen flag is shared by the trigger,
 * the menu's IsOpenChanged callback and every action handler, and each handler closes the menu
 * before raising its callback. The component subscribes to locale changes on initialization and
 * unsubscribes in Dispose, and it drops an entry CSS class 260 ms after the first render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Desktop;
using BrinoRex.Blazor.Models;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Desktop widget/card shell. Header shows <see cref="HeaderText"/>; when a
/// menu is available, a 3-dot button opens an <see cref="SxMenu"/> dropdown
/// containing the consumer's <see cref="SxMenuItem"/>s together with the
/// open-page, resize and remove actions.
/// </summary>
public class SxWidget : SxComponentBase, IDisposable
{
    /// <summary>
    /// Added as a valueless attribute to every element built here, including each size-grid cell
    /// and glyph, so styles keyed on it also reach this hand-built markup.
    /// </summary>
    private const string ScopeAttribute = "brinorex-blazor";

    /// <summary>
    /// Supplies every visible label and raises Changed, which triggers a re-render; the handler is
    /// attached in OnInitialized and detached in Dispose.
    /// </summary>
    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>
    /// Shared open state of the dropdown: ToggleMenu flips it, SxMenu reports changes through
    /// IsOpenChanged, and every action handler clears it.
    /// </summary>
    private bool _menuOpen;
    /// <summary>
    /// Empty until OnInitialized fills it, and then used both as the trigger button's Id and as the
    /// menu's AnchorId, so both must read this same value.
    /// </summary>
    private string _menuButtonId = string.Empty;
    /// <summary>
    /// Starts true so the first render carries the enter class; OnAfterRenderAsync clears it once,
    /// after the first render.
    /// </summary>
    private bool _entering = true;

    [Parameter] public string? HeaderText { get; set; }
    [Parameter] public RenderFragment? Header { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public RenderFragment? Menu { get; set; }
    [Parameter] public RenderFragment? Actions { get; set; }

    /// <summary>Toolbar rendered to the left of the widget body.</summary>
    [Parameter] public RenderFragment? LeftToolbar { get; set; }

    /// <summary>Toolbar rendered to the right of the widget body.</summary>
    [Parameter] public RenderFragment? RightToolbar { get; set; }

    /// <summary>Toolbar rendered below the widget body.</summary>
    [Parameter] public RenderFragment? BottomToolbar { get; set; }

    /// <summary>
    /// Reserves top chrome space even when no header/action content is
    /// currently present.
    /// </summary>
    [Parameter] public bool ReserveTopToolbarSpace { get; set; }

    /// <summary>Reserves left toolbar space even when <see cref="LeftToolbar"/> is not set.</summary>
    [Parameter] public bool ReserveLeftToolbarSpace { get; set; }

    /// <summary>Reserves right toolbar space even when <see cref="RightToolbar"/> is not set.</summary>
    [Parameter] public bool ReserveRightToolbarSpace { get; set; }

    /// <summary>Reserves bottom toolbar space even when <see cref="BottomToolbar"/> is not set.</summary>
    [Parameter] public bool ReserveBottomToolbarSpace { get; set; }

    /// <summary>
    /// Passed to the viewport fade wrapping the widget content as its
    /// auto-detect setting.
    /// </summary>
    [Parameter] public bool ViewportFadeAutoDetect { get; set; } = true;

    /// <summary>
    /// When false, the widget gets a class that hides the right toolbar divider.
    /// </summary>
    [Parameter] public bool ShowRightToolbarDivider { get; set; } = true;

    /// <summary>When false, the top bar, action buttons and menu are omitted.</summary>
    [Parameter] public bool ShowChrome { get; set; } = true;

    /// <summary>Edges on which a viewport fade is painted over the widget content.</summary>
    [Parameter] public SxViewportFadeEdges ViewportFadeEdges { get; set; }

    /// <summary>Strength of the viewport fade.</summary>
    [Parameter] public SxViewportFadeStrength ViewportFadeStrength { get; set; }

    /// <summary>Optional fade band length.</summary>
    [Parameter] public string? ViewportFadeSize { get; set; }

    /// <summary>Optional CSS color override for the fade surface.</summary>
    [Parameter] public string? ViewportFadeSurfaceColor { get; set; }

    // ---- Desktop edit mode ------------------------------------------------

    /// <summary>True when the desktop is in edit mode. The Remove action
    /// (when <see cref="CanClose"/>) and the resize handle (when
    /// <see cref="CanResize"/>) are then rendered.</summary>
    [Parameter] public bool EditMode { get; set; }

    /// <summary>When true the widget can be removed from the desktop in edit mode.</summary>
    [Parameter] public bool CanClose { get; set; } = true;

    /// <summary>When true the widget shows a size grid in its menu.</summary>
    [Parameter] public bool CanResize { get; set; } = true;

    /// <summary>When true the widget shows a small expand button that
    /// invokes <see cref="OnExpand"/>.</summary>
    [Parameter] public bool CanExpand { get; set; }

    /// <summary>
    /// Raised by the expand button after the menu flag is cleared; with no delegate bound, a click
    /// only closes the menu.
    /// </summary>
    [Parameter] public EventCallback OnExpand { get; set; }

    /// <summary>When true the widget adds an "Open full page" menu item that
    /// invokes <see cref="OnOpenPage"/>.</summary>
    [Parameter] public bool CanOpenPage { get; set; }

    [Parameter] public EventCallback OnOpenPage { get; set; }

    /// <summary>Current widget size; marks the current cell of the size grid.</summary>
    [Parameter] public WidgetSize Size { get; set; }

    /// <summary>
    /// Sizes offered by the size grid. Null or empty hides the grid.
    /// </summary>
    [Parameter] public IReadOnlyList<WidgetSize>? SupportedSizes { get; set; }

    /// <summary>Optional subset of <see cref="SupportedSizes"/> that
    /// can actually be applied. <c>null</c> means every supported size is
    /// available (the default).</summary>
    [Parameter] public IReadOnlySet<WidgetSize>? ResizeEnabledSizes { get; set; }

    /// <summary>DOM identifier matching the host instance id, emitted as
    /// <c>data-sx-widget-id</c>.</summary>
    [Parameter] public string? InstanceId { get; set; }

    [Parameter] public string? AriaLabel { get; set; }

    /// <summary>
    /// Raised by the Remove menu item, which exists only while EditMode and CanClose are both true;
    /// the widget does not remove itself.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Receives the size picked in the grid; the widget does not change Size itself, so the parent
    /// has to pass the new value back for the grid and classes to follow.
    /// </summary>
    [Parameter] public EventCallback<WidgetSize> OnResize { get; set; }

    /// <summary>
    /// Label used in the data-sx-agent-label attributes, chosen by null-coalescing: with AriaLabel
    /// null and HeaderText "Sales" it gives "Sales", and with all three null it gives "Widget"; an
    /// empty string is not null and is therefore kept.
    /// </summary>
    private string WidgetDiagnosticsLabel =>
        AriaLabel ??
        HeaderText ??
        InstanceId ??
        "Widget";

    /// <summary>
    /// Formats the current size's span as columns x rows, for example a span of 2 columns and 1 row
    /// gives "2x1".
    /// </summary>
    private string SizeSpanLabel
    {
        get
        {
            var span = Size.ToSpan();
            return $"{span.Columns}x{span.Rows}";
        }
    }

    /// <summary>
    /// A Header fragment counts even when HeaderText is empty, and a non-empty HeaderText counts
    /// without a fragment.
    /// </summary>
    private bool HasHeader =>
        Header != null || !string.IsNullOrEmpty(HeaderText);

    /// <summary>
    /// With ShowChrome false the bar is never rendered, even when a header or reserved space is
    /// requested.
    /// </summary>
    private bool ShouldRenderTopBar =>
        ShowChrome && (HasHeader || HasActionArea || ReserveTopToolbarSpace);

    private bool ShouldRenderLeftToolbar =>
        LeftToolbar != null || ReserveLeftToolbarSpace;

    private bool ShouldRenderRightToolbar =>
        RightToolbar != null || ReserveRightToolbarSpace;

    private bool ShouldRenderBottomToolbar =>
        BottomToolbar != null || ReserveBottomToolbarSpace;

    /// <summary>
    /// The menu exists when at least one item would appear in it; the size grid alone needs
    /// CanResize and a non-empty SupportedSizes, and it is not tied to EditMode.
    /// </summary>
    private bool HasMenu =>
        ShowChrome && (CanOpenPage || Menu != null || (EditMode && CanClose) || (CanResize && SupportedSizes is { Count: > 0 }));

    /// <summary>
    /// Reads HasMenu, which already requires ShowChrome, but the leading check also covers the
    /// CanExpand and Actions cases.
    /// </summary>
    private bool HasActionArea =>
        ShowChrome && (CanExpand || HasMenu || Actions != null);

    /// <summary>
    /// Outer element first, then the top bar, the body row, the bottom toolbar and the resize
    /// handle inside it; the menu goes after the closing tag, and each helper works inside its own
    /// region.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetClass());
        builder.AddAttribute(3, "style", Style);
        builder.AddAttribute(4, "title", Title);
        builder.AddAttribute(5, "role", "group");
        // When both values are null the attribute value is null, and Blazor omits the attribute
        // rather than rendering it empty.
        builder.AddAttribute(6, "aria-label", AriaLabel ?? HeaderText);
        builder.AddAttribute(7, "data-sx-widget-id", InstanceId);
        builder.AddAttribute(8, "data-sx-agent-label", WidgetDiagnosticsLabel);
        // Enum name of the size as written, whereas GetClass lower-cases the same name for the CSS
        // modifier.
        builder.AddAttribute(9, "data-sx-widget-size", Size.ToString());
        builder.AddAttribute(10, "data-sx-widget-span", SizeSpanLabel);
        // Bool writes the literal strings "true"/"false", because a raw false value would make
        // Blazor drop the attribute entirely.
        builder.AddAttribute(11, "data-sx-widget-edit-mode", Bool(EditMode));
        builder.AddAttribute(12, "data-sx-widget-menu-open", Bool(_menuOpen));
        builder.AddAttribute(13, "data-sx-widget-has-menu", Bool(HasMenu));
        builder.AddAttribute(14, "data-sx-widget-can-close", Bool(CanClose));
        builder.AddAttribute(15, "data-sx-widget-close-available", Bool(EditMode && CanClose));
        builder.AddAttribute(16, "data-sx-widget-can-resize", Bool(CanResize));
        builder.AddAttribute(17, "data-sx-widget-can-expand", Bool(CanExpand));
        builder.AddAttribute(18, "data-sx-widget-can-open-page", Bool(CanOpenPage));
        // A null value omits the attribute, so it is present only in edit mode, unlike the
        // true/false flags above.
        builder.AddAttribute(19, "data-sx-widget-drag-handle", EditMode ? "true" : null);
        // Consumer attributes come after the fixed ones, so under Blazor's last-one-wins rule a
        // duplicate name such as class or id supplied by the consumer overrides the value set
        // above.
        builder.AddMultipleAttributes(20, AdditionalAttributes);
        builder.AddAttribute(21, ScopeAttribute);

        // The numbers 22–24 and 30 passed to the helpers become region sequence numbers, so each
        // helper can number its own frames from 0 without colliding with this method.
        if (ShouldRenderTopBar)
        {
            RenderTopBar(builder, 22);
        }

        // The body row is always rendered, even when ChildContent is null.
        RenderMiddle(builder, 23);

        if (ShouldRenderBottomToolbar)
        {
            RenderEdgeToolbar(builder, 24, "bottom", BottomToolbar);
        }

        // The handle carries only a data attribute and is hidden from assistive technology; no
        // resize logic is attached here.
        if (EditMode && CanResize)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "sx-widget__resize");
            builder.AddAttribute(27, "data-sx-widget-resize");
            builder.AddAttribute(28, "aria-hidden", "true");
            builder.AddAttribute(29, ScopeAttribute);
            builder.CloseElement();
        }

        // The widget element closes here, before the menu, so the dropdown markup is a sibling of
        // the widget and not nested inside it.
        builder.CloseElement();

        // Same condition as the trigger button in RenderTopBar; ShowChrome is part of HasMenu, so
        // no menu is emitted without chrome.
        if (HasMenu)
        {
            RenderMenu(builder, 30);
        }
    }

    // Top bar: header on the left, the consumer's action slot and the
    // expand/more buttons on the right.
    private void RenderTopBar(RenderTreeBuilder builder, int sequence)
    {
        // Region keeps sequence numbers 0–48 local to the top bar, so they do not clash with the
        // caller's numbering.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-widget__bar");
        builder.AddAttribute(2, ScopeAttribute);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sx-widget__title");
        builder.AddAttribute(5, "data-sx-widget-title", Bool(true));
        builder.AddAttribute(6, "data-sx-agent-label", WidgetDiagnosticsLabel + " title");
        builder.AddAttribute(7, "data-sx-agent-purpose", "Long-press this widget title to toggle desktop edit mode.");
        builder.AddAttribute(8, "data-sx-interaction-map-control", "widget-title");
        builder.AddAttribute(9, "data-sx-interaction-map-label", WidgetDiagnosticsLabel + " title");
        builder.AddAttribute(10, ScopeAttribute);
        // Header takes precedence: when a fragment is given, HeaderText is not shown in the title
        // even if it is set.
        if (Header is not null)
        {
            builder.AddContent(11, Header);
        }
        else if (!string.IsNullOrEmpty(HeaderText))
        {
            builder.OpenComponent<SxTypography>(12);
            builder.AddComponentParameter(13, "Variant", TypographyVariant.Label);
            // HeaderText is wrapped in a fragment because SxTypography receives its text as
            // ChildContent.
            builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(title => title.AddContent(0, HeaderText)));
            builder.CloseComponent();
        }
        builder.CloseElement();

        if (Actions is not null)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "sx-widget__slot");
            builder.AddAttribute(17, ScopeAttribute);
            builder.AddContent(18, Actions);
            builder.CloseElement();
        }

        // The actions container is emitted only when it will hold at least one button; the
        // consumer's Actions slot sits beside it in its own element.
        if (CanExpand || HasMenu)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "sx-widget__actions");
            builder.AddAttribute(21, ScopeAttribute);

            if (CanExpand)
            {
                builder.OpenComponent<SxButton>(22);
                builder.AddComponentParameter(23, "Appearance", ButtonAppearance.Stealth);
                builder.AddComponentParameter(24, "Shape", ButtonShape.Circular);
                builder.AddComponentParameter(25, "Size", ControlSize.Small);
                builder.AddComponentParameter(26, "IconStart", "window-restore");
                builder.AddComponentParameter(27, "IconOnly", true);
                builder.AddComponentParameter(28, "AriaLabel", L["SxWidget.Expand"]);
                builder.AddComponentParameter(29, "Title", L["SxWidget.Expand"]);
                builder.AddComponentParameter(30, "data-sx-agent-label", WidgetDiagnosticsLabel + " expand");
                builder.AddComponentParameter(31, "data-sx-widget-action", "expand");
                builder.AddComponentParameter(32, "data-sx-widget-owner-id", InstanceId);
                // StopPropagation keeps the click from bubbling up to the widget's own element,
                // which acts as the drag handle in edit mode.
                builder.AddComponentParameter(33, "StopPropagation", true);
                builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleExpand));
                builder.CloseComponent();
            }

            if (HasMenu)
            {
                builder.OpenComponent<SxButton>(35);
                // Must equal the AnchorId passed to SxMenu in RenderMenu; both read _menuButtonId.
                builder.AddComponentParameter(36, "Id", _menuButtonId);
                builder.AddComponentParameter(37, "Appearance", ButtonAppearance.Stealth);
                builder.AddComponentParameter(38, "Shape", ButtonShape.Circular);
                builder.AddComponentParameter(39, "Size", ControlSize.Small);
                builder.AddComponentParameter(40, "IconStart", "ellipsis-vertical");
                builder.AddComponentParameter(41, "IconOnly", true);
                builder.AddComponentParameter(42, "Class", "sx-menu-trigger");
                builder.AddComponentParameter(43, "AriaLabel", L["SxWidget.More"]);
                builder.AddComponentParameter(44, "data-sx-agent-label", WidgetDiagnosticsLabel + " more options");
                builder.AddComponentParameter(45, "data-sx-widget-action", "more");
                builder.AddComponentParameter(46, "data-sx-widget-owner-id", InstanceId);
                builder.AddComponentParameter(47, "StopPropagation", true);
                // ToggleMenu flips _menuOpen, which flows into SxMenu's IsOpen on the next render.
                builder.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMenu));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    // Body row: optional left toolbar + content + optional right toolbar.
    // The toolbars sit beside the body container, not inside it.
    private void RenderMiddle(RenderTreeBuilder builder, int sequence)
    {
        // Region numbering lets the left and right toolbars use sequence numbers 3 and 15 inside
        // RenderEdgeToolbar without clashing with the body's numbers.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-widget__middle");
        builder.AddAttribute(2, ScopeAttribute);

        if (ShouldRenderLeftToolbar)
        {
            RenderEdgeToolbar(builder, 3, "left", LeftToolbar);
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sx-widget__body");
        builder.AddAttribute(6, ScopeAttribute);
        // With no fade edges the content is added directly; any other value wraps it in
        // SxViewportFade and turns on the has-viewport-fade class in GetClass.
        if (ViewportFadeEdges == SxViewportFadeEdges.None)
        {
            builder.AddContent(7, ChildContent);
        }
        else
        {
            builder.OpenComponent<SxViewportFade>(8);
            builder.AddComponentParameter(9, "Edges", ViewportFadeEdges);
            builder.AddComponentParameter(10, "Strength", ViewportFadeStrength);
            builder.AddComponentParameter(11, "Size", ViewportFadeSize);
            builder.AddComponentParameter(12, "SurfaceColor", ViewportFadeSurfaceColor);
            builder.AddComponentParameter(13, "AutoDetect", ViewportFadeAutoDetect);
            // ChildContent is passed through a wrapping lambda so the fade receives it as its own
            // ChildContent fragment.
            builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(fade => fade.AddContent(0, ChildContent)));
            builder.CloseComponent();
        }
        builder.CloseElement();

        if (ShouldRenderRightToolbar)
        {
            RenderEdgeToolbar(builder, 15, "right", RightToolbar);
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Used for the left, right and bottom toolbars; a null content means the slot was only
    /// reserved, so an empty placeholder element is rendered.
    /// </summary>
    private void RenderEdgeToolbar(RenderTreeBuilder builder, int sequence, string edge, RenderFragment? content)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        // reservedOnly is true exactly when content is null, for example a reserved left slot
        // yields the edge-toolbar, edge-toolbar--left and edge-toolbar--reserved classes.
        builder.AddAttribute(1, "class", EdgeToolbarClass(edge, content is null));
        // An empty reserved slot is hidden from assistive technology; when content is present the
        // attribute value is null and the attribute is omitted.
        builder.AddAttribute(2, "aria-hidden", content is null ? "true" : null);
        builder.AddAttribute(3, ScopeAttribute);
        builder.AddContent(4, content);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders the dropdown tied to the trigger button by id; the menu's open state is two-way
    /// bound to _menuOpen through IsOpen and IsOpenChanged.
    /// </summary>
    private void RenderMenu(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxMenu>(0);
        builder.AddComponentParameter(1, "AnchorId", _menuButtonId);
        builder.AddComponentParameter(2, "Placement", MenuPlacement.Bottom);
        builder.AddComponentParameter(3, "Alignment", MenuAlignment.End);
        builder.AddComponentParameter(4, "data-sx-widget-id", InstanceId);
        builder.AddComponentParameter(5, "data-sx-widget-size", Size.ToString());
        builder.AddComponentParameter(6, "data-sx-widget-span", SizeSpanLabel);
        builder.AddComponentParameter(7, "IsOpen", _menuOpen);
        // Lets SxMenu close itself, for example on an outside click, and keeps _menuOpen in step
        // so the next toggle starts from the real state.
        builder.AddComponentParameter(8, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, (bool open) => { _menuOpen = open; }));
        // Passing the method as a fragment defers item rendering to SxMenu, so the items run with
        // the menu's builder.
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)RenderMenuItems);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Item order is fixed: open full page, then the size grid, then the consumer's Menu content,
    /// and the Remove item last.
    /// </summary>
    private void RenderMenuItems(RenderTreeBuilder builder)
    {
        if (CanOpenPage)
        {
            builder.OpenComponent<SxMenuItem>(0);
            builder.AddComponentParameter(1, "Text", L["SxWidgetPeek.OpenFullPage"]);
            builder.AddComponentParameter(2, "Icon", "arrow-up-right-from-square");
            builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create(this, HandleOpenPage));
            builder.AddComponentParameter(4, "data-sx-agent-label", WidgetDiagnosticsLabel + " open full page");
            builder.AddComponentParameter(5, "data-sx-agent-purpose", "Open this widget's full page.");
            builder.AddComponentParameter(6, "data-sx-widget-action", "open-full-page");
            builder.AddComponentParameter(7, "data-sx-widget-owner-id", InstanceId);
            builder.CloseComponent();
        }

        // Binds the list to supported so the cell checks below use the same non-empty list.
        if (CanResize && SupportedSizes is { Count: > 0 } supported)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "sx-widget__sizegrid");
            builder.AddAttribute(10, "role", "group");
            builder.AddAttribute(11, "aria-label", L["SxDesktop.Size"]);
            builder.AddAttribute(12, ScopeAttribute);
            // Rows form the outer loop and columns the inner one, so cells run left to right, top
            // to bottom; the same sequence numbers 13–29 repeat on each pass, as Blazor expects
            // inside loops.
            for (int r = 1; r <= 3; r++)
            {
                for (int c = 1; c <= 3; c++)
                {
                    var columns = c;
                    var rows = r;
                    // Locals declared in the loop body are fresh on each pass, so every cell's
                    // click lambda captures its own sizeOpt and enabled instead of a shared loop
                    // variable.
                    var sizeOpt = WidgetSizeExtensions.FromSpan(columns, rows);
                    // A cell is enabled only if the span maps to a size, the size is in
                    // SupportedSizes, and it is in ResizeEnabledSizes when that set is non-null;
                    // for example FromSpan(3,3) returning null disables the 3×3 cell.
                    var enabled = sizeOpt is { } sz && supported.Contains(sz) && (ResizeEnabledSizes?.Contains(sz) ?? true);
                    // Marks the cell that matches the Size parameter; a null mapping is never
                    // current.
                    var current = sizeOpt is { } cur && cur == Size;

                    builder.OpenElement(13, "button");
                    builder.AddAttribute(14, "type", "button");
                    builder.AddAttribute(15, "class", SizeCellClass(enabled, current));
                    // Custom properties carry the cell's column and row, for example
                    // --sx-sizecell-c:2;--sx-sizecell-r:1; for the second cell of the first row.
                    builder.AddAttribute(16, "style", $"--sx-sizecell-c:{columns};--sx-sizecell-r:{rows};");
                    // Blazor renders a boolean attribute only when it is true, so enabled cells
                    // carry no disabled attribute.
                    builder.AddAttribute(17, "disabled", !enabled);
                    builder.AddAttribute(18, "aria-label", $"{columns}×{rows}");
                    builder.AddAttribute(19, "aria-pressed", current ? "true" : "false");
                    builder.AddAttribute(20, "title", $"{columns} × {rows}");
                    builder.AddAttribute(21, "data-sx-agent-label", $"{WidgetDiagnosticsLabel} resize to {columns}x{rows}");
                    builder.AddAttribute(22, "data-sx-widget-action", "resize");
                    builder.AddAttribute(23, "data-sx-widget-owner-id", InstanceId);
                    builder.AddAttribute(24, "data-sx-widget-size-span", $"{columns}x{rows}");
                    // Disabled cells still get a handler, and HandleResizeCell ignores them using
                    // the captured enabled flag.
                    builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleResizeCell(sizeOpt, enabled)));
                    builder.AddAttribute(26, ScopeAttribute);
                    builder.OpenElement(27, "span");
                    builder.AddAttribute(28, "class", "sx-widget__sizecell-glyph");
                    builder.AddAttribute(29, ScopeAttribute);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }

        // Consumer items sit between the size grid and the Remove item; a null Menu adds nothing.
        builder.AddContent(30, Menu);

        // Remove appears only in edit mode, while the open-page item and size grid do not depend
        // on EditMode.
        if (EditMode && CanClose)
        {
            builder.OpenComponent<SxMenuItem>(31);
            builder.AddComponentParameter(32, "Text", L["SxWidget.Close"]);
            builder.AddComponentParameter(33, "Icon", "xmark");
            builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create(this, HandleClose));
            builder.AddComponentParameter(35, "data-sx-agent-label", WidgetDiagnosticsLabel + " remove widget");
            builder.AddComponentParameter(36, "data-sx-agent-purpose", "Remove this widget from the desktop layout.");
            builder.AddComponentParameter(37, "data-sx-widget-action", "remove");
            builder.AddComponentParameter(38, "data-sx-widget-owner-id", InstanceId);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Runs before the first render, so the trigger and menu both read a filled-in id.
    /// </summary>
    protected override void OnInitialized()
    {
        // The "N" format gives 32 hex digits with no hyphens, which keeps the id unique per
        // instance and usable as an HTML id.
        _menuButtonId = $"sx-widget-menu-{Guid.NewGuid():N}";
        // Subscribed once per instance; Dispose removes the same handler, and without that the
        // localizer would keep calling into a disposed component.
        L.Changed += OnLocaleChanged;
    }

    /// <summary>
    /// InvokeAsync moves the re-render onto the renderer's context, because the event can be raised
    /// from outside it; the returned task is discarded.
    /// </summary>
    private void OnLocaleChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Runs the enter-class removal only on the first render; later renders find firstRender false
    /// and do nothing.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Drop the enter class shortly after the first render.
        if (firstRender && _entering)
        {
            // If disposal surfaces as ObjectDisposedException during the wait, the method returns
            // without touching state.
            try { await Task.Delay(260); }
            catch (ObjectDisposedException) { return; }
            // Clearing the flag drops the enter class from GetClass on the re-render requested
            // next.
            _entering = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Called from the trigger button; the explicit StateHasChanged pushes the new flag to SxMenu's
    /// IsOpen.
    /// </summary>
    private void ToggleMenu()
    {
        _menuOpen = !_menuOpen;
        StateHasChanged();
    }

    /// <summary>
    /// Closes the menu first, so the re-render after the callback shows it closed; with no OnResize
    /// bound, a pick only closes the menu.
    /// </summary>
    private async Task HandleResize(WidgetSize size)
    {
        _menuOpen = false;
        if (OnResize.HasDelegate)
        {
            await OnResize.InvokeAsync(size);
        }
    }

    /// <summary>
    /// Guards the grid clicks: disabled cells and spans with no size return a completed task, so
    /// OnResize only ever receives sizes that passed the checks in RenderMenuItems.
    /// </summary>
    private Task HandleResizeCell(WidgetSize? size, bool enabled)
    {
        if (!enabled || size is not { } s)
        {
            return Task.CompletedTask;
        }
        return HandleResize(s);
    }

    /// <summary>
    /// A cell can be both current and disabled, for example when the current size is absent from
    /// ResizeEnabledSizes, and it then gets both modifier classes.
    /// </summary>
    private string SizeCellClass(bool enabled, bool current) => CombineClass(
        "sx-widget__sizecell",
        current ? "sx-widget__sizecell--current" : null,
        !enabled ? "sx-widget__sizecell--disabled" : null);

    /// <summary>
    /// Builds the base, per-edge and optional reserved classes, for example
    /// "sx-widget__edge-toolbar--bottom" for the bottom edge.
    /// </summary>
    private string EdgeToolbarClass(string edge, bool reservedOnly) => CombineClass(
        "sx-widget__edge-toolbar",
        "sx-widget__edge-toolbar--" + edge,
        reservedOnly ? "sx-widget__edge-toolbar--reserved" : null);

    /// <summary>
    /// Clears the menu flag before raising OnClose, so the menu is shown closed when the component
    /// re-renders after the callback.
    /// </summary>
    private async Task HandleClose()
    {
        _menuOpen = false;
        if (OnClose.HasDelegate)
        {
            await OnClose.InvokeAsync();
        }
    }

    private async Task HandleOpenPage()
    {
        _menuOpen = false;
        if (OnOpenPage.HasDelegate)
        {
            await OnOpenPage.InvokeAsync();
        }
    }

    /// <summary>
    /// Also clears the menu flag, even though the expand button sits outside the menu, so a menu
    /// left open closes on expand.
    /// </summary>
    private async Task HandleExpand()
    {
        _menuOpen = false;
        if (OnExpand.HasDelegate)
        {
            await OnExpand.InvokeAsync();
        }
    }

    /// <summary>
    /// The size modifier is the lower-cased enum name; every other entry is null when its condition
    /// is off.
    /// </summary>
    private string GetClass() => CombineClass(
        "sx-widget",
        $"sx-widget--{Size.ToString().ToLowerInvariant()}",
        _entering ? "sx-widget--enter" : null,
        EditMode ? "sx-widget--editing" : null,
        HasMenu ? "sx-widget--has-menu" : null,
        Actions is null ? null : "sx-widget--has-action-slot",
        ViewportFadeEdges != SxViewportFadeEdges.None ? "sx-widget--has-viewport-fade" : null,
        ShouldRenderTopBar ? "sx-widget--has-top-toolbar" : null,
        ShouldRenderLeftToolbar ? "sx-widget--has-left-toolbar" : null,
        ShouldRenderRightToolbar ? "sx-widget--has-right-toolbar" : null,
        !ShowRightToolbarDivider ? "sx-widget--no-right-toolbar-divider" : null,
        ShouldRenderBottomToolbar ? "sx-widget--has-bottom-toolbar" : null);

    /// <summary>
    /// Always yields an explicit string, so a false flag stays visible as "false" instead of the
    /// attribute disappearing.
    /// </summary>
    private static string Bool(bool value) => value ? "true" : "false";

    /// <summary>
    /// Removes the handler added in OnInitialized, so the localizer no longer calls into this
    /// instance after disposal.
    /// </summary>
    public void Dispose() => L.Changed -= OnLocaleChanged;
}

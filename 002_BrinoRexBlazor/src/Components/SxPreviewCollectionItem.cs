/*
 * Renders one media item as an article element in either a grid layout (preview area, title row,
 * two-slot toolbar) or a list layout (thumbnail area, title line with optional meta and actions,
 * optional subtitle path). Both layouts reuse the same preview-area buttons, each built by its own
 * render fragment, and each button stops click propagation so only its own handler fires. Every
 * part gets an "sx-preview-collection-item__part" class, plus a parallel prefixed class when
 * LegacyClassPrefix is set, and the root adds modifier classes from the boolean flags. Clicks,
 * double clicks, key presses and play toggles are forwarded to the matching EventCallback only
 * when a delegate is bound.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Public preview-collection item element wrapped by media-library grid and list presentations.
/// </summary>
public class SxPreviewCollectionItem : SxComponentBase
{
    [Parameter] public SxPreviewCollectionItemMode Mode { get; set; } = SxPreviewCollectionItemMode.Grid;
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public string? TitleText { get; set; }
    [Parameter] public string? Subtitle { get; set; }
    [Parameter] public RenderFragment? SubtitleContent { get; set; }
    [Parameter] public RenderFragment? PreviewContent { get; set; }
    [Parameter] public RenderFragment? MetaContent { get; set; }
    [Parameter] public RenderFragment? StartActions { get; set; }
    [Parameter] public RenderFragment? EndActions { get; set; }
    [Parameter] public bool Selected { get; set; }
    [Parameter] public bool SelectionMode { get; set; }
    [Parameter] public bool Favorite { get; set; }
    [Parameter] public bool Playable { get; set; }
    [Parameter] public bool Playing { get; set; }
    [Parameter] public bool Draggable { get; set; }
    [Parameter] public string? LegacyClassPrefix { get; set; }
    [Parameter] public string? PreviewButtonLegacyPart { get; set; }
    [Parameter] public string? PreviewButtonAriaLabel { get; set; }
    [Parameter] public string? PreviewButtonAgentLabel { get; set; }
    [Parameter] public string? SelectionAriaLabel { get; set; }
    [Parameter] public string? PlayAriaLabel { get; set; }
    [Parameter] public string? ItemId { get; set; }
    [Parameter] public string? SelectActionName { get; set; }
    [Parameter] public string? SelectionCheckboxActionName { get; set; }
    [Parameter] public string? PlayActionName { get; set; }
    [Parameter] public string? ActionsAriaLabel { get; set; }
    [Parameter] public IReadOnlyDictionary<string, object>? GridChromeAttributes { get; set; }
    [Parameter] public IReadOnlyDictionary<string, object>? GridTitleRowAttributes { get; set; }
    [Parameter] public IReadOnlyDictionary<string, object>? GridToolbarAttributes { get; set; }
    [Parameter] public IReadOnlyDictionary<string, object>? ListThumbnailAttributes { get; set; }
    [Parameter] public IReadOnlyDictionary<string, object>? ListMetadataAttributes { get; set; }
    [Parameter] public IReadOnlyDictionary<string, object>? ListActionsAttributes { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnSelect { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnDoubleClick { get; set; }
    [Parameter] public EventCallback<KeyboardEventArgs> OnKeyDown { get; set; }
    [Parameter] public EventCallback OnTogglePlay { get; set; }
    [Parameter] public string? Role { get; set; } = "listitem";
    [Parameter] public bool RootSelectsInListMode { get; set; } = true;
    [Parameter] public string? ToolbarRole { get; set; } = "toolbar";

    /// <summary>
    /// Feeds the data-sx-preview-collection-view attribute; any mode other than List reads as
    /// "grid".
    /// </summary>
    private string? ViewAttribute => Mode == SxPreviewCollectionItemMode.List ? "list" : "grid";
    private int? EffectiveTabIndex => TabIndex;
    private string? SelectedAttribute => BoolAttr(Selected);
    /// <summary>
    /// A blank PreviewButtonLegacyPart falls back to "main" in grid mode and "open" in list mode,
    /// so with prefix "lib" the grid button gets "lib__main"; without a prefix LegacyPartClass
    /// drops the value entirely.
    /// </summary>
    private string? EffectivePreviewButtonLegacyPart => string.IsNullOrWhiteSpace(PreviewButtonLegacyPart)
        ? (Mode == SxPreviewCollectionItemMode.Grid ? "main" : "open")
        : PreviewButtonLegacyPart;
    /// <summary>
    /// Each state flag contributes a standard modifier and, through LegacyStateClass, a prefixed
    /// one; with prefix "lib" and Selected true the entries passed include "sx-is-selected
    /// sx-preview-collection-item--selected", "lib" and "lib--selected", while inactive flags pass
    /// null.
    /// </summary>
    private string RootClass => CombineClass(
        "sx-preview-collection-item",
        Mode == SxPreviewCollectionItemMode.Grid ? "sx-preview-collection-item--grid" : "sx-preview-collection-item--list",
        Selected ? "sx-is-selected sx-preview-collection-item--selected" : null,
        SelectionMode ? "sx-preview-collection-item--selection-mode" : null,
        Favorite ? "sx-preview-collection-item--favorite" : null,
        Playable ? "sx-preview-collection-item--playable" : null,
        Playing ? "sx-preview-collection-item--inline-playing" : null,
        LegacyClassPrefix,
        Selected ? LegacyStateClass("selected") : null,
        SelectionMode ? LegacyStateClass("selection-mode") : null,
        Favorite ? LegacyStateClass("favorite") : null,
        Playable ? LegacyStateClass("playable") : null,
        Playing ? LegacyStateClass("inline-playing") : null
    );

    /// <summary>
    /// Sequence numbers are distinct throughout this method so the renderer's diff can match frames
    /// between renders; any new frame needs a number that collides with none of these.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "article");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", RootClass);
        __builder.AddAttribute(3, "style", CombineStyle());
        __builder.AddAttribute(4, "title", Title);
        __builder.AddAttribute(5, "role", Role);
        // A null tab index leaves the tabindex attribute out of the markup.
        __builder.AddAttribute(6, "tabindex", EffectiveTabIndex);
        __builder.AddAttribute(7, "aria-label", AriaLabel);
        __builder.AddAttribute(8, "data-sx-preview-collection-item", "true");
        __builder.AddAttribute(9, "data-sx-preview-collection-view", ViewAttribute);
        // BoolAttr writes the strings "true" and "false", so these attributes stay present when
        // false, whereas a plain bool false would make Blazor drop the attribute.
        __builder.AddAttribute(10, "data-sx-preview-collection-selected", BoolAttr(Selected));
        __builder.AddAttribute(11, "data-sx-preview-collection-selection-mode", BoolAttr(SelectionMode));
        __builder.AddAttribute(12, "draggable", BoolAttr(Draggable));
        // Splatted attributes come after the fixed ones and before the handlers; since the last
        // value for a name wins, callers can override id, class, role or draggable but not
        // onclick, ondblclick or onkeydown.
        __builder.AddMultipleAttributes(13, AdditionalAttributes);
        // The root selects only in list mode with RootSelectsInListMode; in grid mode selection
        // comes from the preview button, selection indicator and title row.
        __builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleRootClickAsync));
        __builder.AddAttribute(15, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleDoubleClickAsync));
        __builder.AddAttribute(16, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDownAsync));
        __builder.AddAttribute(17, "brinorex-blazor");

        // Any mode other than Grid takes the list branch.
        if (Mode == SxPreviewCollectionItemMode.Grid)
        {
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "class", PartClass("preview"));
            __builder.AddAttribute(20, "brinorex-blazor");
            // The selection indicator and play button fragments are null unless SelectionMode or
            // Playable is set, and AddContent with a null fragment adds nothing.
            __builder.AddContent(21, RenderPreviewButton());
            __builder.AddMarkupContent(22, "\n            ");
            __builder.AddContent(23, RenderSelectionIndicator());
            __builder.AddMarkupContent(24, "\n            ");
            __builder.AddContent(25, RenderPlayButton());
            __builder.CloseElement();

            __builder.OpenElement(26, "div");
            __builder.AddAttribute(27, "class", PartClass("chrome"));
            __builder.AddMultipleAttributes(28, GridChromeAttributes);
            __builder.AddAttribute(29, "brinorex-blazor");

            __builder.OpenElement(30, "div");
            __builder.AddAttribute(31, "class", PartClass("title-row"));
            // The caller's title-row attributes precede the onclick, so the select handler
            // replaces any onclick supplied in that dictionary.
            __builder.AddMultipleAttributes(32, GridTitleRowAttributes);
            // This click does not stop propagation, but the root handler ignores it because grid
            // mode never selects from the root.
            __builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSelectAsync));
            __builder.AddAttribute(34, "brinorex-blazor");
            __builder.OpenElement(35, "span");
            __builder.AddAttribute(36, "class", PartClass("title"));
            __builder.AddAttribute(37, "brinorex-blazor");
            __builder.AddContent(38, TitleText);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(39, "\n\n            ");

            // Both toolbar slots are always rendered in grid mode, leaving empty start or end divs
            // when StartActions or EndActions is null.
            __builder.OpenElement(40, "div");
            __builder.AddAttribute(41, "class", PartClass("toolbar"));
            __builder.AddAttribute(42, "role", ToolbarRole);
            __builder.AddAttribute(43, "aria-label", ActionsAriaLabel);
            __builder.AddMultipleAttributes(44, GridToolbarAttributes);
            __builder.AddAttribute(45, "brinorex-blazor");
            __builder.OpenElement(46, "div");
            __builder.AddAttribute(47, "class", PartClass("toolbar-start"));
            __builder.AddAttribute(48, "brinorex-blazor");
            __builder.AddContent(49, StartActions);
            __builder.CloseElement();
            __builder.AddMarkupContent(50, "\n                ");
            __builder.OpenElement(51, "div");
            __builder.AddAttribute(52, "class", PartClass("toolbar-end"));
            __builder.AddAttribute(53, "brinorex-blazor");
            __builder.AddContent(54, EndActions);
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.CloseElement();
        }
        else
        {
            // List mode applies ListThumbnailAttributes to the preview area; StartActions, the
            // Grid* attribute dictionaries and the toolbar are not used in this branch.
            __builder.OpenElement(55, "div");
            __builder.AddAttribute(56, "class", PartClass("preview"));
            __builder.AddMultipleAttributes(57, ListThumbnailAttributes);
            __builder.AddAttribute(58, "brinorex-blazor");
            __builder.AddContent(59, RenderPreviewButton());
            __builder.AddMarkupContent(60, "\n            ");
            __builder.AddContent(61, RenderSelectionIndicator());
            __builder.AddMarkupContent(62, "\n            ");
            __builder.AddContent(63, RenderPlayButton());
            __builder.CloseElement();

            __builder.OpenElement(64, "div");
            __builder.AddAttribute(65, "class", PartClass("main"));
            __builder.AddMultipleAttributes(66, ListMetadataAttributes);
            __builder.AddAttribute(67, "brinorex-blazor");

            __builder.OpenElement(68, "div");
            __builder.AddAttribute(69, "class", PartClass("title-line"));
            __builder.AddAttribute(70, "brinorex-blazor");
            __builder.OpenElement(71, "span");
            __builder.AddAttribute(72, "class", PartClass("title"));
            __builder.AddAttribute(73, "brinorex-blazor");
            __builder.AddContent(74, TitleText);
            __builder.CloseElement();

            // Meta and actions spans exist only when their fragments are set, unlike the grid
            // toolbar slots.
            if (MetaContent != null)
            {
                __builder.OpenElement(75, "span");
                __builder.AddAttribute(76, "class", PartClass("meta"));
                __builder.AddAttribute(77, "brinorex-blazor");
                __builder.AddContent(78, MetaContent);
                __builder.CloseElement();
            }

            // Clicks inside the actions span reach the root handler unless the supplied content
            // stops them, so with RootSelectsInListMode they also raise OnSelect.
            if (EndActions != null)
            {
                __builder.OpenElement(79, "span");
                __builder.AddAttribute(80, "class", PartClass("actions"));
                __builder.AddMultipleAttributes(81, ListActionsAttributes);
                __builder.AddAttribute(82, "brinorex-blazor");
                __builder.AddContent(83, EndActions);
                __builder.CloseElement();
            }
            __builder.CloseElement();

            // SubtitleContent takes precedence over Subtitle, and a Subtitle that is null, empty
            // or whitespace renders no path span.
            if (SubtitleContent != null)
            {
                __builder.OpenElement(84, "span");
                __builder.AddAttribute(85, "class", PartClass("path"));
                __builder.AddAttribute(86, "brinorex-blazor");
                __builder.AddContent(87, SubtitleContent);
                __builder.CloseElement();
            }
            else if (!string.IsNullOrWhiteSpace(Subtitle))
            {
                __builder.OpenElement(88, "span");
                __builder.AddAttribute(89, "class", PartClass("path"));
                __builder.AddAttribute(90, "brinorex-blazor");
                __builder.AddContent(91, Subtitle);
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    /// <summary>
    /// For "title" with prefix "lib" this gives "sx-preview-collection-item__title lib__title";
    /// without a prefix only the first class remains.
    /// </summary>
    private string PartClass(string part) =>
        CombineClasses(
            $"sx-preview-collection-item__{part}",
            LegacyPartClass(part)
        );

    private string PreviewButtonClass =>
        CombineClasses(
            "sx-preview-collection-item__preview-button",
            LegacyPartClass(EffectivePreviewButtonLegacyPart)
        );

    private string SelectionIndicatorClass =>
        CombineClasses(
            "sx-preview-collection-item__selection-indicator",
            LegacyPartClass("selection-indicator")
        );

    /// <summary>
    /// While Playing, adds the active modifier in both schemes, e.g.
    /// "sx-preview-collection-item__play-button--active" and "lib__play-button--active".
    /// </summary>
    private string PlayButtonClass =>
        CombineClasses(
            "sx-preview-collection-item__play-button",
            Playing ? "sx-preview-collection-item__play-button--active" : null,
            LegacyPartClass("play-button"),
            Playing ? LegacyPartStateClass("play-button", "active") : null
        );

    /// <summary>
    /// Returns null when either the prefix or the part is blank, so CombineClasses drops it rather
    /// than emitting "lib__" or a bare "__part".
    /// </summary>
    private string? LegacyPartClass(string? part)
        => string.IsNullOrWhiteSpace(LegacyClassPrefix) || string.IsNullOrWhiteSpace(part)
            ? null
            : $"{LegacyClassPrefix}__{part}";

    /// <summary>
    /// Builds a root modifier such as "lib--favorite"; null without a prefix.
    /// </summary>
    private string? LegacyStateClass(string state)
        => string.IsNullOrWhiteSpace(LegacyClassPrefix)
            ? null
            : $"{LegacyClassPrefix}--{state}";

    private string? LegacyPartStateClass(string part, string state)
        => string.IsNullOrWhiteSpace(LegacyClassPrefix)
            ? null
            : $"{LegacyClassPrefix}__{part}--{state}";

    /// <summary>
    /// The preview button carries the item id and SelectActionName as data attributes, mirrors
    /// Selected in aria-pressed, and wraps PreviewContent as its visible body.
    /// </summary>
    private RenderFragment RenderPreviewButton() => __builder2 =>
    {
        __builder2.OpenElement(92, "button");
        __builder2.AddAttribute(93, "type", "button");
        __builder2.AddAttribute(94, "class", PreviewButtonClass);
        __builder2.AddAttribute(95, "title", TitleText);
        __builder2.AddAttribute(96, "aria-label", PreviewButtonAriaLabel);
        __builder2.AddAttribute(97, "aria-pressed", SelectedAttribute);
        __builder2.AddAttribute(98, "data-sx-agent-label", PreviewButtonAgentLabel);
        __builder2.AddAttribute(99, "data-media-library-action", SelectActionName);
        __builder2.AddAttribute(100, "data-media-library-item-id", ItemId);
        __builder2.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSelectAsync));
        // Stopping propagation keeps this click from also reaching the root, where list mode would
        // raise OnSelect a second time.
        __builder2.AddEventStopPropagationAttribute(102, "onclick", true);
        __builder2.AddAttribute(103, "brinorex-blazor");
        __builder2.AddContent(104, PreviewContent);
        __builder2.CloseElement();
    };

    /// <summary>
    /// Shown only in selection mode; the icon is a solid "square-check" when Selected and a regular
    /// "square" otherwise, and a click raises the same OnSelect as the preview button.
    /// </summary>
    private RenderFragment? RenderSelectionIndicator() => SelectionMode
        ? __builder2 =>
        {
            __builder2.OpenElement(105, "button");
            __builder2.AddAttribute(106, "type", "button");
            __builder2.AddAttribute(107, "class", SelectionIndicatorClass);
            __builder2.AddAttribute(108, "aria-label", SelectionAriaLabel);
            __builder2.AddAttribute(109, "aria-pressed", SelectedAttribute);
            __builder2.AddAttribute(110, "data-media-library-selection-checkbox", "true");
            __builder2.AddAttribute(111, "data-media-library-action", SelectionCheckboxActionName);
            __builder2.AddAttribute(112, "data-media-library-item-id", ItemId);
            __builder2.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSelectAsync));
            __builder2.AddEventStopPropagationAttribute(114, "onclick", true);
            __builder2.AddAttribute(115, "brinorex-blazor");
            __builder2.OpenComponent<SxIcon>(116);
            __builder2.AddComponentParameter(117, "Name", Selected ? "square-check" : "square");
            __builder2.AddComponentParameter(118, "IconStyle", Selected ? IconStyle.Solid : IconStyle.Regular);
            __builder2.AddComponentParameter(119, "Size", IconSize.Size16);
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }
        : null;

    /// <summary>
    /// Shown only for playable items; icon and aria-pressed follow Playing ("pause" while playing,
    /// "play" otherwise), and a click raises OnTogglePlay instead of OnSelect.
    /// </summary>
    private RenderFragment? RenderPlayButton() => Playable
        ? __builder2 =>
        {
            __builder2.OpenElement(120, "button");
            __builder2.AddAttribute(121, "type", "button");
            __builder2.AddAttribute(122, "class", PlayButtonClass);
            __builder2.AddAttribute(123, "aria-label", PlayAriaLabel);
            __builder2.AddAttribute(124, "aria-pressed", BoolAttr(Playing));
            __builder2.AddAttribute(125, "data-media-library-action", PlayActionName);
            __builder2.AddAttribute(126, "data-media-library-item-id", ItemId);
            __builder2.AddAttribute(127, "onclick", EventCallback.Factory.Create(this, HandleTogglePlayAsync));
            __builder2.AddEventStopPropagationAttribute(128, "onclick", true);
            __builder2.AddAttribute(129, "brinorex-blazor");
            __builder2.OpenComponent<SxIcon>(130);
            __builder2.AddComponentParameter(131, "Name", Playing ? "pause" : "play");
            __builder2.AddComponentParameter(132, "IconStyle", IconStyle.Solid);
            __builder2.AddComponentParameter(133, "Size", IconSize.Size12);
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }
        : null;

    /// <summary>
    /// Only clicks not stopped by the inner buttons arrive here; grid mode, or
    /// RootSelectsInListMode false, returns a completed task without raising anything.
    /// </summary>
    private Task HandleRootClickAsync(MouseEventArgs args)
    {
        if (Mode != SxPreviewCollectionItemMode.List || !RootSelectsInListMode)
            return Task.CompletedTask;

        return HandleSelectAsync(args);
    }

    /// <summary>
    /// Each forwarding handler returns a completed task when no delegate is bound, leaving an
    /// unbound callback as a no-op.
    /// </summary>
    private Task HandleSelectAsync(MouseEventArgs args) =>
        OnSelect.HasDelegate ? OnSelect.InvokeAsync(args) : Task.CompletedTask;

    private Task HandleDoubleClickAsync(MouseEventArgs args) =>
        OnDoubleClick.HasDelegate ? OnDoubleClick.InvokeAsync(args) : Task.CompletedTask;

    private Task HandleKeyDownAsync(KeyboardEventArgs args) =>
        OnKeyDown.HasDelegate ? OnKeyDown.InvokeAsync(args) : Task.CompletedTask;

    private Task HandleTogglePlayAsync() =>
        OnTogglePlay.HasDelegate ? OnTogglePlay.InvokeAsync() : Task.CompletedTask;

    private static string BoolAttr(bool value) => value ? "true" : "false";

    /// <summary>
    /// Joins only non-blank entries with single spaces, so missing optional classes leave no gaps;
    /// an all-null call yields an empty string.
    /// </summary>
    private static string CombineClasses(params string?[] classes)
        => string.Join(" ", classes.Where(cls => !string.IsNullOrWhiteSpace(cls)));
}

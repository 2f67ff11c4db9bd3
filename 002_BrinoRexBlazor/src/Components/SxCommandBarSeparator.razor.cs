/*
 * Renders a separator between command bar segments and keeps it registered with the cascaded
 * parent bar from initialization until disposal. The parent's orientation and group appearance,
 * along with its own visibility and resizability, become CSS modifier classes. Resizability also
 * decides the accessible name, the default tab stop, and whether that name can be the tooltip
 * fallback.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A separator segment inside a <see cref="SxCommandBar"/>.
/// </summary>
public partial class SxCommandBarSeparator : SxComponentBase, IDisposable
{
    /// <summary>
    /// Generated once per instance so a tooltip can target this element. It becomes the element id
    /// only when no Id is supplied and tooltip content exists.
    /// </summary>
    private readonly string _tooltipAnchorId =
        "sx-commandbar-separator-tooltip-anchor-" + Guid.NewGuid().ToString("N");

    [CascadingParameter]
    private SxCommandBar? ParentCommandBar { get; set; }

    [CascadingParameter]
    private SxTooltipContext? TooltipContext { get; set; }

    [Inject]
    private IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>
    /// Whether the separator renders in a normal state. Hidden separators
    /// still use the parent orientation.
    /// </summary>
    [Parameter]
    public bool Visible { get; set; } = true;

    /// <summary>
    /// Whether this boundary is resizable. Resizable separators take part in
    /// keyboard focus by default.
    /// </summary>
    [Parameter]
    public bool Resizable { get; set; } = true;

    [Parameter]
    public string? AriaLabel { get; set; }

    private bool IsVertical => ParentCommandBar?.Orientation == Orientation.Vertical;
    /// <summary>
    /// Without a parent bar, the separator styles itself with the Separator appearance.
    /// </summary>
    private CommandBarGroupAppearance EffectiveGroupAppearance =>
        ParentCommandBar?.GroupAppearance ?? CommandBarGroupAppearance.Separator;

    /// <summary>
    /// The separator lies across the bar's direction. A vertical bar yields "horizontal", and any
    /// other or missing orientation yields "vertical".
    /// </summary>
    private string AriaOrientation => IsVertical ? "horizontal" : "vertical";
    private string ResolvedAriaLabel => AriaLabel ?? (Resizable
            ? L["CommandBar.Separator.Resize"]
            : L["CommandBar.Separator.Fixed"]);
    /// <summary>
    /// Resizable separators become tab stops at 0 unless TabIndex is set. Fixed ones pass TabIndex
    /// through as given, including null.
    /// </summary>
    private int? ResolvedTabIndex => Resizable ? TabIndex ?? 0 : TabIndex;
    /// <summary>
    /// Only resizable separators offer their accessible name as the fallback when Title gives no
    /// tooltip content.
    /// </summary>
    private string? EffectiveTooltipContent => TooltipContext?.ResolveContent(Title, Resizable ? ResolvedAriaLabel : null);
    private bool HasSxTooltip => EffectiveTooltipContent is not null;
    private string? EffectiveElementId => Id ?? (HasSxTooltip ? _tooltipAnchorId : null);

    /// <summary>
    /// The native title attribute is emitted only when no tooltip context cascades, so the two
    /// tooltip mechanisms do not both show.
    /// </summary>
    private string? NativeTitle => TooltipContext is null ? Title : null;

    private static string BoolAttr(bool value) => value ? "true" : "false";

    protected override void OnInitialized() => ParentCommandBar?.RegisterSeparator(this);

    /// <summary>
    /// For example, a resizable, visible separator in a vertical bar with Separator appearance gets
    /// the --vertical, --visible, --resizable and --group-appearance-separator modifiers.
    /// </summary>
    private string GetClass() => CombineClass(
        "sx-command-bar-separator",
        IsVertical ? "sx-command-bar-separator--vertical" : "sx-command-bar-separator--horizontal",
        Visible ? "sx-command-bar-separator--visible" : "sx-command-bar-separator--hidden",
        Resizable ? "sx-command-bar-separator--resizable" : "sx-command-bar-separator--fixed",
        "sx-command-bar-separator--group-appearance-" + EffectiveGroupAppearance.ToString().ToLowerInvariant());

    private string GetStyle() => CombineStyle();

    public void Dispose() => ParentCommandBar?.UnregisterSeparator(this);
}

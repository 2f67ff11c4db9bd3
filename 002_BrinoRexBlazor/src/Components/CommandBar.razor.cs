using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Command-bar item as presented in the overflow menu.
/// </summary>
public sealed class CommandBarOverflowItem
{
    /// <summary>
    /// Gets the unique item identifier.
    /// </summary>
    public string Id { get; init; } = null!;

    /// <summary>
    /// Gets the optional icon token rendered in the inline button and overflow row.
    /// </summary>
    public string? Icon { get; init; }

    /// <summary>
    /// Gets the icon style used when the primary item promotes its icon into the overflow row.
    /// </summary>
    public IconStyle IconStyle { get; init; } = IconStyle.Regular;

    /// <summary>
    /// Gets the visible text rendered for the inline button.
    /// </summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>
    /// Gets a value indicating whether the item is disabled.
    /// </summary>
    public bool IsDisabled { get; init; }

    /// <summary>
    /// Gets the stable group identifier used to detect separator transitions between adjacent items.
    /// </summary>
    public string GroupId { get; init; } = null!;

    /// <summary>
    /// Gets the optional section label used to open a collapsible overflow group.
    /// </summary>
    public string? SectionLabel { get; init; }

    /// <summary>
    /// Gets the optional section icon token used when the label is omitted.
    /// </summary>
    public string? SectionIcon { get; init; }

    /// <summary>
    /// Gets the icon style used by the optional section header.
    /// </summary>
    public IconStyle SectionIconStyle { get; init; } = IconStyle.Regular;

    /// <summary>
    /// Gets the flyout alignment for the optional section.
    /// </summary>
    public CommandBarGroupAlignment GroupAlignment { get; init; }

    /// <summary>
    /// Gets a value indicating whether the item is a section-group header rather than a normal command row.
    /// </summary>
    public bool IsSection { get; init; }

    /// <summary>
    /// Gets the stable render-tree key for this overflow row or section control.
    /// </summary>
    public object? PresentationKey { get; init; }

    /// <summary>
    /// Gets the checked state for native menu checkbox rows.
    /// </summary>
    public bool? Checked { get; set; }

    /// <summary>
    /// Gets the ASP.NET <c>@bind</c> callback fired when <see cref="Checked"/> changes.
    /// </summary>
    public EventCallback<bool?> CheckedChanged { get; init; }

    /// <summary>
    /// Gets where native menu checkbox indicators are rendered.
    /// </summary>
    public SxMenuItemCheckPlacement CheckPlacement { get; init; }

    /// <summary>
    /// Gets the optional close override passed through to native menu items.
    /// </summary>
    public bool? CloseOnClick { get; init; }

    /// <summary>
    /// Gets the optional overflow-row content detached from the inline primary item tree.
    /// </summary>
    public RenderFragment? OverflowContent { get; init; }

    /// <summary>
    /// Gets the optional inline end content detached only for the overflow row.
    /// </summary>
    public RenderFragment? EndContent { get; init; }

    /// <summary>
    /// Gets the overflow rendering choice for this item when it cannot fit inline.
    /// </summary>
    public CommandBarOverflowPresentation OverflowPresentation { get; init; }

    /// <summary>
    /// Gets the optional click handler captured from callback-based command-bar buttons.
    /// </summary>
    public EventCallback OnClick { get; init; }
}

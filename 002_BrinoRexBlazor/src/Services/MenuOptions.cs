using BrinoRex.Blazor.Components;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Options controlling how a context menu is opened.
/// </summary>
public class MenuOptions
{
    /// <summary>
    /// Where the menu appears relative to the anchor element.
    /// </summary>
    public MenuPlacement Placement { get; set; }

    /// <summary>
    /// When <see cref="Placement"/> is <see cref="MenuPlacement.BelowLeft"/> or
    /// <see cref="MenuPlacement.AboveLeft"/>, selects the column edge the menu
    /// aligns to. Use <see cref="MenuAlignment.End"/> to
    /// flyout aligned to the anchor's right column edge.
    /// </summary>
    public MenuAlignment Alignment { get; set; }

    /// <summary>
    /// Id of the element to anchor the menu to.
    /// </summary>
    public string? AnchorId { get; set; }

    /// <summary>
    /// The element to anchor the menu to. If set, takes precedence over <see cref="AnchorId"/>.
    /// </summary>
    public ElementReference? AnchorElement { get; set; }
}

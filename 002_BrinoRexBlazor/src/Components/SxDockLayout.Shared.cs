/*
 * Defines plain data shapes for a dock layout. A layout state holds a list of panel states,
 * optional edge sizes and top and bottom span modes. A size update carries a panel's weight or
 * locked size. The header context uses required init members, so every instance must set its
 * identity fields and three toggle callbacks.
 */
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components;

public sealed class SxDockLayoutState
{
    /// <summary>
    /// Starts as an empty list, so a new state has no null panel collection unless one is assigned.
    /// </summary>
    public List<SxDockPanelState> Panels { get; set; } = new();

    public string? LeftSize { get; set; }

    public string? RightSize { get; set; }

    public string? TopSize { get; set; }

    public string? BottomSize { get; set; }

    public SxDockBottomSpanMode TopSpanMode { get; set; } = SxDockBottomSpanMode.CenterOnly;

    public SxDockBottomSpanMode BottomSpanMode { get; set; } = SxDockBottomSpanMode.CenterOnly;
}

public sealed class SxDockPanelState
{
    public string Id { get; set; } = "";

    /// <summary>
    /// A new panel state starts in the Right area, open, with Order zero and no weight or locked
    /// size.
    /// </summary>
    public SxDockArea Area { get; set; } = SxDockArea.Right;

    public int Order { get; set; }

    public bool IsOpen { get; set; } = true;

    public double? SizeWeight { get; set; }

    public string? LockedSize { get; set; }

    public bool IsActive { get; set; }

    public bool IsMaximized { get; set; }

    public bool IsLocked { get; set; }
}

public sealed class SxDockPanelSizeUpdate
{
    public string Id { get; set; } = "";

    public double? SizeWeight { get; set; }

    public string? LockedSize { get; set; }
}

public sealed class SxDockPanelHeaderContext
{
    public required string PanelId { get; init; }

    public required string Title { get; init; }

    public required string Icon { get; init; }

    public required SxDockArea Area { get; init; }

    public bool IsOpen { get; init; }

    public bool IsMaximized { get; init; }

    public bool IsLocked { get; init; }

    public bool CanCollapse { get; init; }

    public bool CanMaximize { get; init; }

    public bool CanToggleLock { get; init; }

    public required Func<Task> ToggleCollapsedAsync { get; init; }

    public required Func<Task> ToggleMaximizedAsync { get; init; }

    public required Func<Task> ToggleLockedAsync { get; init; }
}

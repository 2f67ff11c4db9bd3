namespace BrinoRex.Blazor.Components;

/// <summary>
/// Cascaded by <see cref="SxNavBar"/> to the controls inside one slot group, so buttons, inputs
/// and command bars placed there take the bar's size and shape.
/// </summary>
public sealed class SxNavBarControlContext
{
    public SxNavBarControlContext(
        NavBarSlotZone zone,
        int groupIndex,
        NavBarControlSize size,
        ButtonShape controlShape,
        bool adaptiveControls,
        int? groupPriority,
        NavBarSlotGroupPriorityMode groupPriorityMode)
    {
        Zone = zone;
        MenuGroupIndex = groupIndex;
        Size = size;
        ControlShape = controlShape;
        AdaptiveControls = adaptiveControls;
        GroupPriority = groupPriority;
        GroupPriorityMode = groupPriorityMode;
    }

    public NavBarSlotZone Zone { get; }

    /// <summary>Index of the slot group; overflowed items join the global menu under this group.</summary>
    public int MenuGroupIndex { get; }

    public NavBarControlSize Size { get; }

    public bool IsCompact => Size == NavBarControlSize.Compact;

    /// <summary>Compact bars hold small controls, standard bars medium ones.</summary>
    public ControlSize ControlSize => IsCompact ? ControlSize.Small : ControlSize.Medium;

    public ButtonShape ControlShape { get; }

    /// <summary>Inputs follow the button shape: circular buttons pair with capsule inputs.</summary>
    public SxInputShape InputShape => ControlShape switch
    {
        ButtonShape.Circular => SxInputShape.Capsule,
        ButtonShape.Square => SxInputShape.Square,
        _ => SxInputShape.Rounded,
    };

    public bool AdaptiveControls { get; }

    public int? GroupPriority { get; }

    public NavBarSlotGroupPriorityMode GroupPriorityMode { get; }
}

/*
 * Declares the shared enums of the components namespace, from animation and button styles through
 * icons, command and nav bars, data grids, layout and messages, plus two interfaces: one for
 * command-bar items that change presentation and one for grid sorts over IQueryable. The file
 * holds declarations only, with no behaviour.
 */
namespace BrinoRex.Blazor.Components;

/// <summary>
/// Each enum here without explicit values numbers its members from 0 in order, so the first member,
/// Fade here, is what an unset field or default(AnimationType) holds; inserting a member mid-list
/// renumbers every later one, which changes the meaning of any value stored or sent as an int.
/// </summary>
public enum AnimationType
{
    Fade,
    Slide,
    Zoom,
    SlideVertical,
    SlideHorizontal,
}

public enum Orientation
{
    Horizontal,
    Vertical
}

public enum BadgeAppearance
{
    Neutral,
    Accent,
    Lightweight,
    Important,
    Informational,
    Danger,
    Success,
    Warning,
    Brand
}

public enum ButtonAppearance
{
    Neutral,
    Accent,
    Outline,
    Lightweight,
    Stealth,
    NeutralOutline,
    Link,
    Primary,
    Secondary
}

/// <summary>
/// None is 0, so a button whose importance is never set has None.
/// </summary>
public enum ButtonImportance
{
    None,
    Primary,
    Secondary,
    Tertiary,
    Quaternary
}

public enum ButtonShape
{
    Rounded,
    Square,
    Circular
}

public enum LabelPosition
{
    Top,
    Left
}

public enum LabelMode
{
    Auto,
    Always,
    Never
}

public enum MenuPlacement
{
    Auto,
    Top,
    Bottom,
    Left,
    Right
}

public enum MenuAlignment
{
    Start,
    Center,
    End
}

public enum ComboboxAutocomplete
{
    None,
    Both,
    Inline,
    List
}

public enum AvatarStatus
{
    None,
    Offline,
    Busy,
    Away,
    DoNotDisturb,
    Syncing,
    OutOfSync,
    Warning,
    Error,
    Disabled
}

public enum SelectBarLabelDisplay
{
    Hidden,
    Visible,
    Adaptive,
}

public enum AvatarPresence
{
    None,
    Online,
    Busy,
    Away,
    DoNotDisturb,
    Offline
}

public enum AvatarShape
{
    Circular,
    Square
}

public enum ArtboardContentMode
{
    Fill,
    Center,
    HorizontalFill,
    VerticalFill,
    Contain,
    Cover,
    Fit,
}

public enum AutoUpdateMode
{
    Anchor,
    Auto,
    None
}

public enum CommandBarLayoutMode
{
    Overflow,
    Wrap,
}

public enum CommandBarJustify
{
    Start,
    End,
}

public enum CommandBarOverflowPresentation
{
    MenuItems,
    InlineControl,
}

public enum CommandBarMoreButtonMode
{
    Auto,
    Always,
}

public enum CommandBarGroupAlignment
{
    Start,
    End,
}

public enum CommandBarGroupAppearance
{
    Separator,
    Spacing,
    Capsule,
}

public enum NavBarSlotZone
{
    Left,
    Center,
    TitleSuffix,
    Right,
    Menu,
    Bottom,
}

public enum NavBarSlotShow
{
    Auto,
    InShell,
    Standalone,
    Always,
}

public enum NavBarControlSize
{
    Standard,
    Compact,
}

public enum NavBarSlotGroupPriorityMode
{
    DefaultGroupFirst,
    Equal,
    GroupOrder,
    Custom,
}

/// <summary>
/// Read-only members report the item's Presentations list, Priority, the CanAdapt, CanOverflow and
/// OverflowOnly flags, and its CurrentPresentationIndex and Visible state; ApplyAdaptiveState is
/// the one member taking a new state, and ToOverflowItem produces a CommandBarOverflowItem from the
/// item.
/// </summary>
public interface ISxCommandBarAdaptiveItem
{
    string ItemId { get; }
    IReadOnlyList<CommandBarItemPresentation> Presentations { get; }
    int Priority { get; }
    bool CanAdapt { get; }
    bool CanOverflow { get; }
    bool OverflowOnly { get; }
    int CurrentPresentationIndex { get; }
    bool Visible { get; }
    bool ApplyAdaptiveState(int presentationIndex, bool visible);
    CommandBarOverflowItem ToOverflowItem();
}

public enum IconSize
{
    Size10,
    Size12,
    Size16,
    Size20,
    Size24,
    Size28,
    Size32,
    Size40,
    Size48,
    Size64
}

/// <summary>
/// None = Deg0 makes None an alias of 0 and counting resumes from it, so Deg90 is 1, Deg180 2 and
/// Deg270 3; ToString on 0 may return either name.
/// </summary>
public enum IconRotation
{
    Deg0,
    None = Deg0,
    Deg90,
    Deg180,
    Deg270
}

public enum IconFlip
{
    None,
    Horizontal,
    Vertical,
    Both
}

public enum IconAnimation
{
    None,
    Spin,
    Pulse,
    Beat,
    Fade,
    Bounce
}

public enum IconBackgroundShape
{
    None,
    Square,
    Rounded,
    Circle
}

/// <summary>
/// Inherit shares Auto's value 0, so the two compare equal and Standard follows as 1.
/// </summary>
public enum IconColorfulTone
{
    Auto,
    Inherit = Auto,
    Standard,
    Contrast,
    Monochrome
}

public enum IconStyle
{
    Solid,
    Regular,
    Light,
    Thin,
    Duotone,
    DuotoneRegular,
    DuotoneLight,
    DuotoneThin,
    SharpSolid,
    SharpRegular,
    SharpLight,
    SharpThin,
    SharpDuotone,
    SharpDuotoneRegular,
    SharpDuotoneLight,
    SharpDuotoneThin,
    Jelly,
    JellyFill,
    JellyDuo,
    Slab,
    SlabPress,
    Chisel,
    Etch,
    Whiteboard,
    Thumbprint,
    Graphite,
    Utility,
    UtilityFill,
    UtilityDuo,
    NotDog,
    NotDogDuo
}

/// <summary>
/// None is 0 and thus the default; XSmall starts at 1.
/// </summary>
public enum ControlSize
{
    None,
    XSmall,
    Small,
    Medium,
    Large,
    XLarge
}

public enum DataGridAlign
{
    Start,
    Center,
    End
}

public enum DataGridFilterMenuMode
{
    Auto,
    Expression,
    Checklist
}

public enum NumericFilterOperator
{
    Equals,
    NotEquals,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    Range
}

/// <summary>
/// Apply returns IOrderedQueryable so a caller can chain ThenBy onto the sorted query;
/// ToPropertyList takes the same ascending flag.
/// </summary>
public interface ISxGridSort<TGridItem>
{
    IReadOnlyCollection<SxSortedProperty> ToPropertyList(bool ascending);
    IOrderedQueryable<TGridItem> Apply(IQueryable<TGridItem> queryable, bool ascending);
}

public enum DataGridResizeType
{
    Discrete,
    Exact
}

/// <summary>
/// Members carry explicit values, so (int)DataGridRowSize.Medium is 44; default(DataGridRowSize) is
/// 0, which matches no member, so an unset value is none of the four sizes.
/// </summary>
public enum DataGridRowSize
{
    Smaller = 24,
    Small = 32,
    Medium = 44,
    Large = 58
}

public enum DataGridRowDetailMode
{
    Multiple,
    Single
}

public enum DataGridSelectMode
{
    Single,
    SingleSticky,
    Multiple
}

public enum HorizontalScrollView
{
    Default,
    Mobile
}

public enum GenerateHeaderOption
{
    None,
    Default,
    Sticky
}

public enum MongoDateFormatType
{
    String,
    Epoch,
    NumberLong
}

/// <summary>
/// None comes last at 4, so an unset FabPosition is BottomRight, not None.
/// </summary>
public enum FabPosition
{
    BottomRight,
    BottomLeft,
    TopRight,
    TopLeft,
    None
}

public enum FabDirection
{
    Up,
    Down,
    Left,
    Right
}

public enum HorizontalAlignment
{
    Start,
    Center,
    End,
    SpaceBetween,
    SpaceAround,
    SpaceEvenly,
    Stretch
}

public enum Breakpoint
{
    XS,
    SM,
    MD,
    LG,
    XL,
    XXL
}

public enum ObjectFit
{
    Cover,
    Fit,
    Contain,
    Fill,
    None,
    ScaleDown
}

public enum GridJustify
{
    Start,
    Center,
    End,
    SpaceBetween,
    SpaceAround,
    SpaceEvenly
}

public enum GridAlignItems
{
    Start,
    Center,
    End,
    Stretch,
    Baseline
}

public enum DrawerPlacement
{
    Top,
    Bottom,
    Left,
    Right
}

public enum MessageIntent
{
    Info,
    Success,
    Warning,
    /// <summary>
    /// Error is 3 and Danger is set to it, so a switch cannot list both as separate cases.
    /// </summary>
    Error,
    /// <summary>Same as <see cref="Error"/>; the sync dialog names failures this way.</summary>
    Danger = Error
}

public enum EmojiSize
{
    Size16,
    Size20,
    Size24,
    Size32,
    Size48,
    Size64,
    Size96,
    Size128
}

public enum EmojiStyle
{
    Color,
    Flat,
    HighContrast
}

public enum FontWeight
{
    Normal,
    Bold,
    Bolder,
    Lighter,
    W100,
    W200,
    W300,
    W400,
    W500,
    W600,
    W700,
    W800,
    W900
}

public enum PresenceStatus
{
    Available,
    Busy,
    Away,
    Offline,
    DoNotDisturb,
    Unknown
}

public enum OverflowBehavior
{
    CollapseLabels,
    CollapseItems,
    Both
}

public enum ScrollEasing
{
    Linear,
    EaseIn,
    EaseOut,
    EaseInOut
}

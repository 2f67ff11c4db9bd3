/*
 * Declares the option enums that the component library's parameters choose from, such as
 * presentation modes, shapes, positions, appearances, sizes and input kinds. None of these enums
 * gives its members explicit values, so each member's number is its position counting from zero.
 * The first member listed is what an unset field of that type holds, so reordering members changes
 * both the stored numbers and that default. Several enums share member names such as Horizontal,
 * Start or Capsule, but they are distinct types, and a value of one needs a cast to be used as
 * another.
 */
namespace BrinoRex.Blazor.Components
{
    public enum SelectBarPresentation
    {
        Expanded,

        Compact,

        Minimal
    }

    /// <summary>
    /// Capsule is member zero, so an unset shape is Capsule, while None, meaning no shape, is last
    /// at 3.
    /// </summary>
    public enum SelectBarShape
    {
        Capsule,

        Rounded,

        Square,

        None
    }

    /// <summary>
    /// Auto is last, so default(SelectPosition) is Above, and automatic placement has to be set
    /// explicitly.
    /// </summary>
    public enum SelectPosition
    {
        Above,

        Below,

        Auto
    }

    public enum StackOrientation

    {
        Horizontal,

        Vertical
    }

    public enum SkeletonShape
    {
        Rectangle,

        Circle
    }

    /// <summary>
    /// Auto is member zero, so an unset SortDirection is Auto rather than Ascending.
    /// </summary>
    public enum SortDirection
    {
        Auto,

        Ascending,

        Descending
    }

    public enum SplitterAppearance
    {
        Handle,

        Line,

        Standard,

        Subtle,

        Material,

        Bar,

        Pill,

        Invisible,

        Edge,

        Underline
    }

    /// <summary>
    /// The values run None=0, Start=1, End=2 and Both=3, so Both equals Start | End numerically,
    /// but the type has no [Flags] attribute and is declared as a single choice.
    /// </summary>
    public enum SplitterGapSides
    {
        None,

        Start,

        End,

        Both
    }

    public enum StringFilterMode
    {
        Contains,

        Equals,

        StartsWith,

        EndsWith
    }

    public enum SxAiTextInsertAssistMode
    {
        Button,

        Toolbar
    }

    public enum SxAppShellSurfacePresentation
    {
        Page,

        Dialog
    }

    public enum SxBarcodeSymbology
    {
        Code39,

        Code128
    }

    public enum SxButtonType
    {
        Button,

        Submit,

        Reset
    }

    public enum SxDockArea
    {
        Left,

        Right,

        Bottom,

        Top
    }

    public enum SxDockBottomSpanMode
    {
        Full,

        CenterOnly,

        LeftAndCenter,

        CenterAndRight
    }

    public enum SxDockStatusBarMode
    {
        Inline,

        Overlay
    }

    public enum SxFilterType
    {
        String,

        Numeric,

        Boolean,

        Enum,

        MultiValue
    }

    public enum SxInputAppearance
    {
        Outline,

        Filled
    }

    public enum SxInputShape
    {
        Rounded,

        Square,

        Capsule
    }

    public enum SxJsonNodeType
    {
        Object,

        Array,

        String,

        Number,

        Boolean,

        Null
    }

    public enum SxMaskedInputValueMode
    {
        Formatted,

        Raw
    }

    public enum SxMenuItemCheckPlacement
    {
        Start,

        End
    }

    public enum SxMenuSelectionMode
    {
        Auto,

        None,

        Single,

        Multiple
    }

    public enum SxPickListMoveDirection
    {
        ToTarget,

        ToSource
    }

    public enum SxPreviewCollectionItemMode
    {
        Grid,

        List
    }

    public enum SxSliderThumbShape
    {
        Circle,

        Square,

        Line,

        Hidden,

        TriangleUp,

        TriangleDown,

        Custom
    }

    public enum SxStepState
    {
        Pending,

        Current,

        Complete,

        Error,

        Disabled
    }

    public enum SxSwitchLabelPosition
    {
        Start,

        End
    }

    /// <summary>
    /// Auto is member zero, so a switch state left unset is Auto, not Off.
    /// </summary>
    public enum SxSwitchState
    {
        Auto,

        On,

        Off
    }

    public enum SxTabsOrientation
    {
        Horizontal,

        Vertical
    }

    public enum SxTerminalTheme
    {
        System,

        Light,

        Dark,

        Custom
    }

    public enum SxTerminalWrapMode
    {
        NoWrap,

        Wrap
    }

    public enum SxTextSelection
    {
        Auto,

        Selectable,

        None
    }

    public enum SxVirtualCollectionViewMode
    {
        Grid,

        List
    }

    public enum TabsAlignment
    {
        Start,

        Center,

        End
    }

    public enum TabsAppearance
    {
        Standard,

        Button,

        Capsule
    }

    public enum TabsItemContentDirection
    {
        LeftToRight,

        RightToLeft
    }

    public enum TabsPosition
    {
        Start,

        End
    }

    public enum TagAppearance
    {
        Neutral,

        Brand,

        Success,

        Warning,

        Danger,

        Subtle
    }

    public enum TagShape
    {
        Rounded,

        Square,

        Capsule
    }

    public enum TextAreaResize
    {
        None,

        Both,

        Horizontal,

        Vertical
    }

    public enum TextFieldType
    {
        Text,

        Password,

        Email,

        Tel,

        Url,

        Number,

        Search,

        Date
    }

    /// <summary>
    /// Default is the last member, at 5, so default(TileButtonAppearance) is Neutral and not the
    /// member named Default.
    /// </summary>
    public enum TileButtonAppearance
    {
        Neutral,

        Brand,

        Success,

        Warning,

        Danger,

        Default
    }

    public enum TileButtonShape
    {
        Circle,

        Rounded,

        Square
    }

    public enum TileButtonSize
    {
        Small,

        Medium,

        Large
    }

    public enum TileButtonVariant
    {
        Subtle,

        Filled,

        Outline,

        Ghost
    }

    public enum TimeFormat
    {
        TwelveHour,

        TwentyFourHour
    }

    public enum ToastAppearance
    {
        Neutral,

        Accent,

        Success,

        Warning,

        Error
    }

    public enum ToastPosition
    {
        TopRight,

        TopLeft,

        BottomRight,

        BottomLeft,

        TopCenter,

        BottomCenter
    }

    public enum TooltipAppearance
    {
        Normal,

        Inverted
    }

    /// <summary>
    /// Auto is last, at 4, so an unset tooltip position is Top.
    /// </summary>
    public enum TooltipPosition
    {
        Top,

        Bottom,

        Left,

        Right,

        Auto
    }

    /// <summary>
    /// There are eighteen members numbered 0 to 17, and H1 is zero, so it is the value of any unset
    /// field.
    /// </summary>
    public enum TypographyVariant
    {
        H1,

        H2,

        H3,

        H4,

        H5,

        H6,

        Body,

        BodyStrong,

        Caption,

        Hint,

        Title,

        Heading,

        Display,

        DisplayWide,

        DisplayNarrow,

        Label,

        Command,

        Code
    }

    public enum VerticalAlignment
    {
        Start,

        Center,

        End,

        Stretch
    }
}

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// <para>
/// Wraps arbitrary content within a command-bar item.
/// </para>
/// <para>
/// Unlike command buttons and menu buttons, content cannot be represented by string overflow text or a
/// generic fallback affordance. When content is hidden, <see cref="SxCommandBar"/> requests its overflow
/// representation through <see cref="ToOverflowItem"/>.
/// </para>
/// <para>
/// Discoverability is an explicit supported-item contract: <see cref="CompactContent"/> is the
/// intermediate representation and <see cref="OverflowContent"/> is the optional customized overflow
/// representation. A child component alone must not be treated as proof that it can hide safely.
/// </para>
/// <para>
/// Optional <see cref="OverflowText"/>, <see cref="OverflowIcon"/>,
/// <see cref="OverflowIconStyle"/>, <see cref="OverflowDisabled"/>, and <see cref="OverflowContent"/>
/// customize the command-bar-owned fallback representation.
/// </para>
/// </summary>
public class SxCommandBarContent : SxCommandBarAdaptiveItemBase
{
    /// <summary>
    /// Holds one fragment per presentation, matching the index of the list BuildPresentations
    /// returns.
    /// </summary>
    private readonly List<RenderFragment> _contents = new();
    private OverflowPresentationSignature _lastOverflowPresentation;
    /// <summary>
    /// Tells a real earlier signature apart from the default struct before the first parameter set.
    /// </summary>
    private bool _hasOverflowPresentationSignature;
    private SxCommandBarControlContext? _commandBarControlContext;
    private ControlSize? _commandBarControlSize;
    private ButtonShape? _commandBarControlShape;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        SxCommandBarControlContext? commandBarControlContext = GetCommandBarControlContext();
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", ItemId);
        __builder.AddAttribute(2, "class", GetAdaptiveItemClass("sx-commandbar-content"));
        __builder.AddAttribute(3, "style", GetAdaptiveItemStyle());
        __builder.AddAttribute(4, "data-sx-commandbar-item", "true");
        __builder.AddAttribute(5, "data-sx-commandbar-item-id", ItemId);
        __builder.AddAttribute(6, "data-sx-commandbar-item-priority", Priority);
        __builder.AddAttribute(7, "data-sx-commandbar-item-can-adapt", BoolAttr(CanAdapt));
        // Advertises overflow only when ToOverflowItem would return an item. This keeps the markup
        // flag and the overflow list in agreement.
        __builder.AddAttribute(8, "data-sx-commandbar-item-can-overflow", BoolAttr(CanOverflow && HasOverflowRepresentation));
        __builder.AddAttribute(9, "data-sx-commandbar-item-overflow-only", BoolAttr(OverflowOnly));
        __builder.AddAttribute(10, "data-sx-commandbar-item-presentation-index", CurrentPresentationIndex);
        __builder.AddAttribute(11, "data-sx-commandbar-item-presentation-count", Presentations.Count);
        __builder.AddAttribute(12, "data-sx-commandbar-item-presentation-key", CurrentPresentation.Key);
        __builder.AddMultipleAttributes(13, RuntimeHelpers.TypeCheck<IEnumerable<KeyValuePair<string, object>>>(GetAdditionalAttributesWithoutNativeTitle()));
        __builder.AddAttribute(14, "brinorex-blazor");
        // Loops over _contents yet reads Presentations by the same index, so it relies on
        // BuildPresentations filling both lists in the same order (expanded, then compact, then
        // minimal).
        for (int presentationIndex = 0; presentationIndex < _contents.Count; presentationIndex++)
        {
            CommandBarItemPresentation presentation = Presentations[presentationIndex];
            RenderFragment content = _contents[presentationIndex];


            __builder.OpenElement(15, "div");
            __builder.AddAttribute(16, "class", "sx-commandbar-content__presentation");
            // Every presentation is rendered, but only the current one is exposed to assistive
            // technology. The others stay in the markup with aria-hidden set to true.
            __builder.AddAttribute(17, "aria-hidden", presentationIndex == CurrentPresentationIndex ? "false" : "true");
            __builder.AddAttribute(18, "data-sx-commandbar-presentation", "true");
            __builder.AddAttribute(19, "data-sx-commandbar-presentation-index", presentationIndex);
            __builder.AddAttribute(20, "data-sx-commandbar-presentation-key", presentation.Key);
            __builder.AddAttribute(21, "data-sx-commandbar-min-main-size", presentation.Layout.MinMainSize);
            __builder.AddAttribute(22, "data-sx-commandbar-preferred-main-size", presentation.Layout.PreferredMainSize);
            __builder.AddAttribute(23, "data-sx-commandbar-max-main-size", presentation.Layout.MaxMainSize);
            __builder.AddAttribute(24, "data-sx-commandbar-grow", FormatNumber(presentation.Layout.Grow));
            __builder.AddAttribute(25, "brinorex-blazor");
            // The control context is cascaded only inside a command bar. IsFixed is false so that
            // a replaced context reaches descendants.
            if (commandBarControlContext is not null)
            {
                __builder.OpenComponent<CascadingValue<SxCommandBarControlContext>>(26);
                __builder.AddComponentParameter(27, "Value", commandBarControlContext);
                __builder.AddComponentParameter(28, "IsFixed", false);
                __builder.AddComponentParameter(29, "ChildContent", (RenderFragment)((__builder2) => { __builder2.AddContent(30, 
                content);
                 }
                ));
                __builder.CloseComponent();
            }
            else
            {
                __builder.AddContent(31, 
                content);
            }


            __builder.CloseElement();
        }


        __builder.CloseElement();
    }



    /// <summary>
    /// Gets or sets the preferred representation. Shorthand for <see cref="ExpandedContent"/>.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Gets or sets the preferred expanded representation when <c>MinWidth</c> is satisfied.
    /// </summary>
    [Parameter]
    public RenderFragment? ExpandedContent { get; set; }

    /// <summary>
    /// Gets or sets the representation used when <c>MinWidth</c> is unavailable but
    /// <c>CompactMinWidth</c> is satisfied.
    /// </summary>
    [Parameter]
    public RenderFragment? CompactContent { get; set; }

    /// <summary>
    /// Gets or sets the representation used when neither primary threshold can be satisfied.
    /// When omitted, <see cref="CompactContent"/> is used as the final width-fitting representation.
    /// </summary>
    [Parameter]
    public RenderFragment? MinimalContent { get; set; }

    /// <summary>
    /// Gets or sets the layout of the expanded representation.
    /// </summary>
    [Parameter]
    public CommandBarItemLayout ExpandedLayout { get; set; } = CommandBarItemLayout.Content;

    /// <summary>
    /// Gets or sets the layout of the compact representation.
    /// </summary>
    [Parameter]
    public CommandBarItemLayout CompactLayout { get; set; } = CommandBarItemLayout.Content;

    /// <summary>
    /// Gets or sets the layout of the minimal representation.
    /// </summary>
    [Parameter]
    public CommandBarItemLayout MinimalLayout { get; set; } = CommandBarItemLayout.Content;

    /// <summary>
    /// Gets or sets text used by command-bar-owned fallback presentation.
    /// </summary>
    [Parameter]
    public string? OverflowText { get; set; }

    /// <summary>
    /// Gets or sets an icon used by command-bar-owned fallback presentation.
    /// </summary>
    [Parameter]
    public string? OverflowIcon { get; set; }

    /// <summary>
    /// Gets or sets the style of <see cref="OverflowIcon"/>.
    /// </summary>
    [Parameter]
    public IconStyle OverflowIconStyle { get; set; } = IconStyle.Regular;

    /// <summary>
    /// Gets or sets whether the command-bar-owned fallback presentation is disabled.
    /// </summary>
    [Parameter]
    public bool OverflowDisabled { get; set; }

    /// <summary>
    /// Gets or sets customized content used when the item is owned by the command-bar overflow button.
    /// </summary>
    [Parameter]
    public RenderFragment? OverflowContent { get; set; }

    /// <summary>
    /// Gets or sets optional declarative content placed at the trailing edge of content overflow.
    /// The command bar does not call a callback when this content is requested.
    /// </summary>
    [Parameter]
    public RenderFragment? OverflowEndContent { get; set; }

    /// <summary>
    /// Gets or sets whether content overflow should be rendered as an independent section even when its
    /// primary presentation remains inline, such as reactive toggle content.
    /// </summary>
    [Parameter]
    public bool OverflowSection { get; set; }

    /// <summary>
    /// Gets or sets an optional item-owned overflow section label. This takes precedence over
    /// <see cref="SxCommandBarGroup.Label"/>.
    /// </summary>
    [Parameter]
    public string? OverflowSectionLabel { get; set; }

    /// <summary>
    /// Gets or sets how this content receives its own customized overflow representation.
    /// </summary>
    [Parameter]
    public CommandBarOverflowPresentation OverflowPresentation { get; set; }

    /// <summary>
    /// Gets or sets the stable presentation key used for selection, transition, and state continuity when
    /// content moves between command-bar and overflow representations.
    /// </summary>
    [Parameter]
    public object? OverflowPresentationKey { get; set; }

    /// <summary>
    /// Gets or sets whether this content supplies checked state when it owns its own menu item.
    /// The parent group can still supply group state independently.
    /// </summary>
    [Parameter]
    public bool? OverflowChecked { get; set; }

    /// <summary>
    /// Notifies when <see cref="OverflowChecked"/> changes in this item or group-supplied overflow state.
    /// The command bar does not mutate state itself.
    /// </summary>
    [Parameter]
    public EventCallback<bool?> OverflowCheckedChanged { get; set; }

    /// <summary>
    /// Gets or sets where this content places its own compact checkbox or switch.
    /// </summary>
    [Parameter]
    public SxMenuItemCheckPlacement OverflowCheckPlacement { get; set; }

    /// <summary>
    /// Overrides whether clicking this content's own menu item closes content overflow.
    /// Parent-group state and lifecycle otherwise remain in control.
    /// </summary>
    [Parameter]
    public bool? OverflowCloseOnClick { get; set; }

    /// <summary>
    /// Occurs when the overflowed content-item row is clicked.
    /// </summary>
    [Parameter]
    public EventCallback OnOverflowClick { get; set; }

    /// <summary>
    /// Only InlineControl reuses the inline content in overflow, falling back from OverflowContent
    /// to ExpandedContent to ChildContent. Every other mode uses only explicit OverflowContent.
    /// </summary>
    private RenderFragment? EffectiveOverflowContent =>
        OverflowPresentation == CommandBarOverflowPresentation.InlineControl
            ? OverflowContent ?? ExpandedContent ?? ChildContent
            : OverflowContent;

    /// <summary>
    /// Any one of these three conditions makes the item its own section instead of joining its
    /// group's section.
    /// </summary>
    private bool HasIndependentOverflowSection =>
        OverflowSection ||
        OverflowPresentation == CommandBarOverflowPresentation.InlineControl ||
        !string.IsNullOrWhiteSpace(OverflowSectionLabel);

    /// <summary>
    /// An independent section uses its own label, or else the overflow text, both trimmed.
    /// Otherwise the item takes the parent group's label.
    /// </summary>
    private string? EffectiveOverflowSectionLabel =>
        HasIndependentOverflowSection
            ? NormalizeLabel(OverflowSectionLabel) ?? NormalizeLabel(OverflowText)
            : ParentGroupLabel;

    /// <summary>
    /// Text alone is not enough to move into overflow. It also needs a click handler or a
    /// checked-changed handler. Custom or end content is always enough. For example, OverflowText
    /// "Zoom" with no handlers gives false.
    /// </summary>
    private bool HasOverflowRepresentation =>
        EffectiveOverflowContent is not null ||
        OverflowEndContent is not null ||
        (!string.IsNullOrWhiteSpace(OverflowText) &&
         (OnOverflowClick.HasDelegate || OverflowCheckedChanged.HasDelegate));

    protected override void OnParametersSet()
    {
        // The signature is taken before base.OnParametersSet runs. On the first call there is no
        // earlier signature, so the toolbar is not asked to refresh.
        var signature = GetOverflowPresentationSignature();
        var hadPreviousSignature = _hasOverflowPresentationSignature;
        var overflowPresentationChanged = hadPreviousSignature &&
            !_lastOverflowPresentation.Equals(signature);

        base.OnParametersSet();

        _lastOverflowPresentation = signature;
        _hasOverflowPresentationSignature = true;

        if (overflowPresentationChanged)
        {
            // Runs only after a later parameter set changes the signature. Nothing happens when
            // the item has no parent command bar.
            ParentCommandBar?.RefreshOverflowPresentation(this);
        }
    }

    /// <summary>
    /// Fragments and callbacks are recorded only as present or absent. Swapping one handler or
    /// fragment for another does not count as a change; adding or removing one does.
    /// </summary>
    private OverflowPresentationSignature GetOverflowPresentationSignature() =>
        new(
            CanOverflow,
            IsDisabled,
            OverflowText,
            OverflowIcon,
            OverflowIconStyle,
            OverflowDisabled,
            OverflowContent is not null,
            OverflowEndContent is not null,
            OverflowSection,
            OverflowSectionLabel,
            OverflowPresentation,
            OverflowPresentationKey,
            OverflowChecked,
            OverflowCheckedChanged.HasDelegate,
            OverflowCheckPlacement,
            OverflowCloseOnClick,
            OnOverflowClick.HasDelegate);

    private SxCommandBarControlContext? GetCommandBarControlContext()
    {
        if (ParentCommandBar is null)
        {
            return null;
        }

        var size = ParentCommandBar.GetEffectiveSize();
        var shape = ParentCommandBar.GetEffectiveShape();
        // Reuses the same context instance while the bar's size and shape stay the same. A new
        // instance is created only when either one changes.
        if (_commandBarControlContext is null ||
            _commandBarControlSize != size ||
            _commandBarControlShape != shape)
        {
            _commandBarControlContext = new SxCommandBarControlContext(size, shape, false);
            _commandBarControlSize = size;
            _commandBarControlShape = shape;
        }

        return _commandBarControlContext;
    }

    protected override IReadOnlyList<CommandBarItemPresentation> BuildPresentations()
    {
        // Cleared on every build so that contents from an earlier parameter set never pile up.
        _contents.Clear();
        var presentations = new List<CommandBarItemPresentation>();

        // ExpandedContent takes precedence when both it and ChildContent are set.
        var expanded = ExpandedContent ?? ChildContent;
        if (expanded is null)
        {
            // Without any content there is no expanded presentation to start from, so building
            // fails rather than rendering an empty item.
            throw new InvalidOperationException(
                "SxCommandBarContent requires ChildContent or ExpandedContent.");
        }

        _contents.Add(expanded);
        presentations.Add(new CommandBarItemPresentation("expanded", ExpandedLayout));

        // Compact and minimal are optional, so there are one to three presentations. If only
        // MinimalContent is given, it sits at index 1.
        if (CompactContent is not null)
        {
            _contents.Add(CompactContent);
            presentations.Add(new CommandBarItemPresentation("compact", CompactLayout));
        }

        if (MinimalContent is not null)
        {
            _contents.Add(MinimalContent);
            presentations.Add(new CommandBarItemPresentation("minimal", MinimalLayout));
        }

        return presentations;
    }

    public override CommandBarOverflowItem? ToOverflowItem()
    {
        // Null keeps the item out of overflow. This happens when overflow is turned off or there
        // is nothing to show there.
        if (!CanOverflow || !HasOverflowRepresentation)
        {
            return null;
        }

        var overflowContent = EffectiveOverflowContent;

        // A null text becomes an empty string. The item is disabled when either the overflow flag
        // or the item itself is disabled. The section icon comes from the item only when it forms
        // its own section; otherwise it comes from the parent group.
        return new CommandBarOverflowItem
        {
            Id = ItemId,
            Icon = OverflowIcon,
            IconStyle = OverflowIconStyle,
            Text = OverflowText ?? string.Empty,
            IsDisabled = OverflowDisabled || IsDisabled,
            GroupId = ParentGroupId,
            SectionLabel = EffectiveOverflowSectionLabel,
            SectionIcon = HasIndependentOverflowSection ? OverflowIcon : ParentGroupOverflowIcon,
            SectionIconStyle = HasIndependentOverflowSection ? OverflowIconStyle : ParentGroupOverflowIconStyle,
            GroupAlignment = ParentGroupAlignment,
            PresentationKey = OverflowPresentationKey,
            OverflowContent = overflowContent,
            EndContent = OverflowEndContent,
            OverflowPresentation = OverflowPresentation,
            IsSection = HasIndependentOverflowSection,
            Checked = OverflowChecked,
            CheckedChanged = OverflowCheckedChanged,
            CheckPlacement = OverflowCheckPlacement,
            CloseOnClick = OverflowCloseOnClick,
            OnClick = OnOverflowClick
        };
    }

    /// <summary>
    /// Record-struct equality compares every field by value. PresentationKey is compared through
    /// its own Equals.
    /// </summary>
    private readonly record struct OverflowPresentationSignature(
        bool CanOverflow,
        bool IsDisabled,
        string? Text,
        string? Icon,
        IconStyle IconStyle,
        bool OverflowDisabled,
        bool HasCustomContent,
        bool HasEndContent,
        bool IsSection,
        string? SectionLabel,
        CommandBarOverflowPresentation OverflowPresentation,
        object? PresentationKey,
        bool? Checked,
        bool HasCheckedChanged,
        SxMenuItemCheckPlacement CheckPlacement,
        bool? CloseOnClick,
        bool HasClick);

    /// <summary>
    /// Whitespace-only or null becomes null, so the fallback on the right of ?? is used instead of
    /// a blank label.
    /// </summary>
    private static string? NormalizeLabel(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

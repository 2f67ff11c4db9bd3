/*
 * Renders one command bar button as an SxButton and publishes its layout state as data attributes,
 * so the cascaded SxCommandBar can choose between an "expanded" presentation (icon and label) and
 * a "minimal" one (icon only), or move the item into overflow. On initialization it fixes an
 * ItemId and registers with the bar. Every parameter update asks the bar to refresh its overflow
 * presentation, and Dispose unregisters the item. The bar pushes decisions back through
 * ApplyAdaptiveState, which flips _labelVisible and _visible and re-renders only on a real change.
 * Appearance, size and label mode fall back from the item's own parameter to the bar, then to a
 * fixed default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Item for SxCommandBar (equivalent to FluentToolbarButton).
/// </summary>
public class SxCommandItem : SxComponentBase, IDisposable, ISxCommandBarAdaptiveItem
{
    [CascadingParameter]
    private SxCommandBar? ParentCommandBar { get; set; }

    [CascadingParameter]
    private SxCommandBarGroup? ParentGroup { get; set; }

    [Parameter] public IconStyle IconStyle { get; set; } = IconStyle.Regular;

    [Parameter] public string? Icon { get; set; }

    [Parameter] public string? Label { get; set; }

    /// <summary>
    /// Accessible name for assistive technologies.
    /// Use when the visible label is icon-only or differs from the command name.
    /// </summary>
    [Parameter] public string? AriaLabel { get; set; }

    /// <summary>
    /// Stable hover/mouse target name for agent tooling.
    /// Separate from Label so assistive/tooltip copy can differ from QA action names.
    /// </summary>
    private string? EffectiveAgentLabel => !string.IsNullOrEmpty(AgentLabel) ? AgentLabel : Label;

    /// <summary>
    /// An explicit AriaLabel wins. Otherwise the Label becomes the accessible name only while its
    /// text is not drawn, so an icon-only button still has a name.
    /// </summary>
    private string? EffectiveAriaLabel => !string.IsNullOrEmpty(AriaLabel) ? AriaLabel : (IsEffectivelyIconOnly ? Label : null);

    [Parameter] public EventCallback OnClick { get; set; }

    [Parameter] public ButtonAppearance? Appearance { get; set; }

    [Parameter] public ControlSize? Size { get; set; }

    [Parameter] public LabelMode? LabelMode { get; set; }

    [Parameter] public bool Collapsible { get; set; } = true;

    [Parameter] public int Priority { get; set; }

    [Parameter] public bool OverflowOnly { get; set; }

    /// <summary>
    /// These come from an enclosing SxCommandBarGroup and are null or defaults outside one.
    /// ToOverflowItem copies them so overflow entries can be grouped into sections.
    /// </summary>
    internal string? ParentGroupId => ParentGroup?.EffectiveId;
    internal string? ParentGroupLabel => ParentGroup?.EffectiveLabel;
    internal string? ParentGroupOverflowIcon => ParentGroup?.EffectiveOverflowIcon;
    internal IconStyle ParentGroupOverflowIconStyle => ParentGroup?.EffectiveOverflowIconStyle ?? IconStyle.Regular;
    internal CommandBarGroupAlignment ParentGroupAlignment => ParentGroup?.EffectiveAlign ?? CommandBarGroupAlignment.Start;

    private bool HasLabel => !string.IsNullOrEmpty(Label);

    private bool HasIcon => !string.IsNullOrEmpty(Icon);

    /// <summary>
    /// True only when a label exists but is hidden. This selects presentation index 1 and adds the
    /// icon-only class.
    /// </summary>
    private bool IsLabelVisuallyCollapsed => HasLabel && !ShouldShowLabel();

    /// <summary>
    /// Unlike IsLabelVisuallyCollapsed, this is also true when there is no label at all, so a
    /// label-less item is rendered as an icon-only button.
    /// </summary>
    private bool IsEffectivelyIconOnly => !HasLabel || !ShouldShowLabel();

    public IReadOnlyList<CommandBarItemPresentation> Presentations => GetPresentations();

    public bool CanAdapt => CanCollapseLabel;

    public bool CanOverflow => Collapsible;

    /// <summary>
    /// Index 1 is "minimal". The Count check keeps single-presentation items at 0, since
    /// CurrentPresentationKey indexes into the list.
    /// </summary>
    public int CurrentPresentationIndex =>
        IsLabelVisuallyCollapsed && Presentations.Count > 1 ? 1 : 0;

    public bool Visible => _visible;

    private string CurrentPresentationKey => Presentations[CurrentPresentationIndex].Key;

    /// <summary>
    /// For a collapsible item with both icon and label, this yields "expanded|minimal", and the
    /// size list below yields "max-content|max-content".
    /// </summary>
    private string PresentationKeys => string.Join("|", Presentations.Select(p => p.Key));

    private string PresentationMainSizeList => string.Join("|", Presentations.Select(_ => "max-content"));

    /// <summary>
    /// Data attributes get lowercase "true"/"false" rather than bool.ToString's "True"/"False".
    /// </summary>
    private static string BoolAttr(bool value) => value ? "true" : "false";

    /// <summary>
    /// Blazor diffs by these sequence numbers, so keep each one fixed to its parameter when adding
    /// new ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxButton>(0);
        builder.AddComponentParameter(1, "Id", Id);
        builder.AddComponentParameter(2, "IconStart", Icon);
        builder.AddComponentParameter(3, "IconStyle", IconStyle);
        builder.AddComponentParameter(4, "IconOnly", IsEffectivelyIconOnly);
        builder.AddComponentParameter(5, "Appearance", GetAppearance());
        builder.AddComponentParameter(6, "Shape", GetShape());
        builder.AddComponentParameter(7, "Size", GetSize());
        // The button falls back to the ambient control context only when no parent command bar
        // cascades in.
        builder.AddComponentParameter(8, "UseAmbientControlContext", ParentCommandBar == null);
        builder.AddComponentParameter(9, "Disabled", IsDisabled);
        builder.AddComponentParameter(10, "Title", GetTooltip());
        builder.AddComponentParameter(11, "AgentLabel", EffectiveAgentLabel);
        builder.AddComponentParameter(12, "AriaLabel", EffectiveAriaLabel);
        builder.AddComponentParameter(13, "data-sx-interaction-map-label", EffectiveAgentLabel);
        builder.AddComponentParameter(14, "AccessKey", AccessKey);
        builder.AddComponentParameter(15, "TabIndex", TabIndex);
        builder.AddComponentParameter(16, "Action", GetIconColorKey());
        builder.AddComponentParameter(17, "Class", GetClass());
        builder.AddComponentParameter(18, "Style", GetStyle());
        builder.AddComponentParameter(19, "data-sx-commandbar-item", "true");
        builder.AddComponentParameter(20, "data-sx-commandbar-item-id", ItemId);
        builder.AddComponentParameter(21, "data-sx-commandbar-item-priority", Priority);
        builder.AddComponentParameter(22, "data-sx-commandbar-item-can-adapt", BoolAttr(CanAdapt));
        builder.AddComponentParameter(23, "data-sx-commandbar-item-can-overflow", BoolAttr(CanOverflow));
        builder.AddComponentParameter(24, "data-sx-commandbar-item-overflow-only", BoolAttr(OverflowOnly));
        builder.AddComponentParameter(25, "data-sx-commandbar-item-presentation-index", CurrentPresentationIndex);
        builder.AddComponentParameter(26, "data-sx-commandbar-item-presentation-key", CurrentPresentationKey);
        builder.AddComponentParameter(27, "data-sx-commandbar-item-presentation-count", Presentations.Count);
        builder.AddComponentParameter(28, "data-sx-commandbar-item-presentation-keys", PresentationKeys);
        builder.AddComponentParameter(29, "data-sx-commandbar-item-presentation-min-main-sizes", PresentationMainSizeList);
        builder.AddComponentParameter(30, "data-sx-commandbar-item-presentation-preferred-main-sizes", PresentationMainSizeList);
        builder.AddComponentParameter(31, "data-sx-commandbar-item-presentation-max-main-sizes", PresentationMainSizeList);
        builder.AddComponentParameter(32, "data-sx-commandbar-item-presentation-grows", "0|0");
        builder.AddComponentParameter(33, "data-sx-command-item-priority", Priority);
        builder.AddComponentParameter(34, "data-sx-command-item-collapsible", BoolAttr(Collapsible));
        builder.AddComponentParameter(35, "data-sx-command-item-overflow-only", BoolAttr(OverflowOnly));
        builder.AddComponentParameter(36, "data-sx-command-item-has-label", BoolAttr(HasLabel));
        builder.AddComponentParameter(37, "data-sx-command-item-has-icon", BoolAttr(HasIcon));
        // Clicks are routed through HandleClick so the disabled check runs before the consumer's
        // OnClick.
        builder.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));
        builder.AddMultipleAttributes(39, AdditionalAttributes);
        // The label is always passed as child content; whether it shows is signalled separately
        // through IconOnly.
        builder.AddAttribute(40, "ChildContent", (RenderFragment)(content => content.AddContent(41, Label)));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // ItemId is assigned once, so a later change to Id does not rename the item. It is set
        // before registering so the bar sees a usable id.
        ItemId = Id ?? $"sx-cmd-item-{Guid.NewGuid():N}";
        ParentCommandBar?.RegisterAdaptiveItem(this);
    }

    protected override void OnParametersSet()
    {
        // Runs after every parameter change, letting the bar re-read label, priority and overflow
        // data.
        ParentCommandBar?.RefreshOverflowPresentation(this);
    }

    /// <summary>
    /// Returns whether anything changed and re-renders only then, so repeated adaptive passes with
    /// the same result cost no renders.
    /// </summary>
    internal bool SetLabelVisible(bool visible)
    {
        if (_labelVisible == visible)
        {
            return false;
        }

        _labelVisible = visible;
        StateHasChanged();
        return true;
    }

    internal bool SetVisible(bool visible)
    {
        // OverflowOnly items are never shown inline, whatever visibility the bar requests.
        visible = visible && !OverflowOnly;
        if (_visible == visible)
        {
            return false;
        }

        _visible = visible;
        StateHasChanged();
        return true;
    }

    /// <summary>
    /// Index 0 or below shows the label and any higher index hides it. For example, (1, true) hides
    /// the label and shows the item. Both setters always run because their results are stored
    /// before being combined.
    /// </summary>
    public bool ApplyAdaptiveState(int presentationIndex, bool visible)
    {
        var labelChanged = SetLabelVisible(presentationIndex <= 0);
        var visibilityChanged = SetVisible(visible);
        return labelChanged || visibilityChanged;
    }

    private async Task HandleClick(MouseEventArgs e)
    {
        // A disabled item ignores clicks even if the button raises one.
        if (IsDisabled)
        {
            return;
        }

        if (OnClick.HasDelegate)
        {
            await OnClick.InvokeAsync();
        }
    }

    private ButtonAppearance GetAppearance()
    {
        // For example, with no item Appearance and no bar Appearance, this gives Stealth.
        return Appearance ?? ParentCommandBar?.Appearance ?? ButtonAppearance.Stealth;
    }

    private ControlSize GetSize()
    {
        return Size ?? ParentCommandBar?.GetEffectiveSize() ?? ControlSize.Small;
    }

    private ButtonShape GetShape()
    {
        // Shape has no item-level parameter; it comes only from the bar or the Rounded default.
        return ParentCommandBar?.GetEffectiveShape() ?? ButtonShape.Rounded;
    }

    private string GetClass()
    {
        var classes = new List<string>
        {
            "sx-command-item",
        };

        if (OverflowOnly)
        {
            classes.Add("sx-command-item--overflow-only");
        }

        if (IsLabelVisuallyCollapsed)
        {
            classes.Add("sx-command-item--icon-only");
        }

        // A hidden item stays in the render tree and is only marked with a class, so the bar can
        // keep measuring and re-showing it.
        if (!_visible)
        {
            classes.Add("sx-command-item--hidden");
        }

        return CombineClass(classes.ToArray());
    }

    private string GetStyle()
    {
        var parts = new List<string>();
        return CombineStyle(parts.ToArray());
    }

    private LabelMode GetLabelMode()
    {
        return LabelMode ?? ParentCommandBar?.LabelMode ?? Components.LabelMode.Auto;
    }

    /// <summary>
    /// Only a collapsible item in Auto mode that has both a label and an icon may drop its label.
    /// Otherwise it would be left blank, or would override an explicit Always/Never mode.
    /// </summary>
    internal bool CanCollapseLabel =>
        Collapsible
        && GetLabelMode() == Components.LabelMode.Auto
        && HasLabel
        && HasIcon;

    /// <summary>
    /// Always and Never ignore the bar's decision; only Auto follows _labelVisible.
    /// </summary>
    private bool ShouldShowLabel() => GetLabelMode() switch
    {
        Components.LabelMode.Always => true,
        Components.LabelMode.Never => false,
        _ => _labelVisible,
    };

    /// <summary>
    /// While the label is hidden, the tooltip carries it so hovering still reveals the command
    /// name. Otherwise the tooltip is Title, or empty.
    /// </summary>
    private string? GetTooltip()
    {
        if (!ShouldShowLabel() && !string.IsNullOrEmpty(Label))
        {
            return Label;
        }

        return Title ?? string.Empty;
    }

    private string GetIconColorKey()
    {
        return SxIconColorKey.From(Label, Title, ItemId, Id, Icon);
    }

    /// <summary>
    /// Builds the overflow menu entry from current state. It reuses the same OnClick callback and
    /// passes the group fields for sectioning.
    /// </summary>
    public CommandBarOverflowItem ToOverflowItem()
    {
        return new CommandBarOverflowItem
        {
            Id = ItemId,
            Icon = Icon,
            IconStyle = IconStyle,
            Text = GetOverflowText(),
            IsDisabled = IsDisabled,
            GroupId = ParentGroupId,
            SectionLabel = ParentGroupLabel,
            SectionIcon = ParentGroupOverflowIcon,
            SectionIconStyle = ParentGroupOverflowIconStyle,
            GroupAlignment = ParentGroupAlignment,
            OnClick = OnClick,
        };
    }

    /// <summary>
    /// Falls back in order: Label, then Title, then Icon, then ItemId, then localized text. Unlike
    /// HasLabel, this skips whitespace-only labels.
    /// </summary>
    internal string GetOverflowText()
    {
        if (!string.IsNullOrWhiteSpace(Label))
        {
            return Label;
        }

        if (!string.IsNullOrWhiteSpace(Title))
        {
            return Title;
        }

        return Icon ?? ItemId ?? L["CommandBar.Overflow.Action"];
    }

    public void Dispose()
    {
        ParentCommandBar?.UnregisterAdaptiveItem(this);
    }

    /// <summary>
    /// An item that cannot collapse gets one presentation: "minimal" when the mode is Never or
    /// there is no label, otherwise "expanded". Collapsible items get both, expanded first,
    /// matching ApplyAdaptiveState's "index 0 shows the label".
    /// </summary>
    private IReadOnlyList<CommandBarItemPresentation> GetPresentations()
    {
        var minimal = new CommandBarItemPresentation("minimal", CommandBarItemLayout.Content);

        if (GetLabelMode() != Components.LabelMode.Auto || !Collapsible || !HasLabel || !HasIcon)
        {
            return new[]
            {
                GetLabelMode() == Components.LabelMode.Never || !HasLabel
                    ? minimal
                    : new CommandBarItemPresentation("expanded", CommandBarItemLayout.Content),
            };
        }

        return new[]
        {
            new CommandBarItemPresentation("expanded", CommandBarItemLayout.Content),
            minimal,
        };
    }

    [Inject] private Core.IBrinoRexLocalizer L { get; set; } = null!;

    public string ItemId { get; private set; } = string.Empty;

    /// <summary>
    /// Both flags start true, so items show their label and are visible before the bar's first
    /// adaptive pass.
    /// </summary>
    internal bool _labelVisible = true;
    internal bool _visible = true;
}

/*
 * Shows a menu behind a clickable trigger. A wrapper span holds a trigger span, which contains
 * either the consumer's Trigger fragment or an SxButton built from the Trigger* parameters. The
 * wrapper can also hold an SxMenu anchored to the trigger's generated id. Clicks go through
 * HandleTriggerClick, which raises OnTriggerClick before or after Toggle depending on
 * InvokeTriggerClickAfterToggle. Open state lives in _isOpen and is two-way bound to SxMenu
 * through IsOpen/IsOpenChanged, while Toggle and CloseMenuAsync act through the captured _menuRef.
 * When a tooltip context cascades in, the native title is dropped and the tooltip text is resolved
 * from that context instead.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

public class SxMenuButton : SxComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Parameter] public EventCallback<MenuChangeEventArgs> OnMenuChanged { get; set; }

    [Parameter] public RenderFragment? Trigger { get; set; }
    [Parameter] public string? TriggerText { get; set; }
    [Parameter] public string? TriggerIcon { get; set; }
    [Parameter] public string? TriggerIconEnd { get; set; }
    /// <summary>Unset, the trigger's icons take SxIcon's default style.</summary>
    [Parameter] public IconStyle? TriggerIconStyle { get; set; }
    [Parameter] public ControlSize TriggerSize { get; set; } = ControlSize.Medium;
    [Parameter] public bool TriggerIconOnly { get; set; }
    [Parameter] public string? TriggerClass { get; set; }
    [Parameter] public ButtonAppearance TriggerAppearance { get; set; }
    [Parameter] public ButtonShape TriggerShape { get; set; }
    [Parameter] public bool TriggerFluid { get; set; }
    [Parameter] public bool TriggerAdaptive { get; set; }
    [Parameter] public bool TriggerUseAmbientControlContext { get; set; } = true;
    [Parameter] public string? TriggerAriaLabel { get; set; }
    [Parameter] public string? TriggerAgentLabel { get; set; }
    [Parameter] public string? TriggerButtonId { get; set; }
    [Parameter] public bool TriggerAutofocus { get; set; }

    [Parameter] public MenuPlacement Placement { get; set; }
    [Parameter] public MenuAlignment Alignment { get; set; }
    [Parameter] public Models.SxSafeSurfaceMode SafeSurfaceMode { get; set; }
    [Parameter] public bool UseMenuService { get; set; } = true;
    [Parameter] public bool CloseOnSelectionReselect { get; set; }
    [Parameter] public bool StopPropagation { get; set; }
    [Parameter] public bool PreventDefault { get; set; }

    /// <summary>
    /// When true, menu content is only rendered after the trigger has been activated.
    /// </summary>
    [Parameter] public bool LazyMenu { get; set; }

    /// <summary>
    /// Raised when the user activates the menu trigger. This can be used by consumers
    /// to open related surfaces, such as side panels, without requiring an extra click.
    /// </summary>
    [Parameter] public EventCallback OnTriggerClick { get; set; }

    /// <summary>
    /// When true, <see cref="OnTriggerClick"/> is raised after the menu has toggled;
    /// otherwise it is raised before toggling.
    /// </summary>
    [Parameter] public bool InvokeTriggerClickAfterToggle { get; set; }

    /// <summary>
    /// Updated by SxMenu's IsOpenChanged callback, and set directly on the first lazy activation so
    /// the newly rendered menu starts open.
    /// </summary>
    private bool _isOpen;
    /// <summary>
    /// Never reset once true, so a lazy menu stays in the render tree after its first activation.
    /// </summary>
    private bool _hasMaterializedMenu;
    /// <summary>
    /// Stays null until SxMenu has rendered and its reference is captured; Toggle and
    /// CloseMenuAsync do nothing while it is null.
    /// </summary>
    private SxMenu? _menuRef;
    /// <summary>
    /// Assigned once per instance, so the id stays stable across renders; the "N" format gives 32
    /// hex digits with no hyphens.
    /// </summary>
    private string _triggerId = $"sx-menu-trigger-{Guid.NewGuid():N}";
    [CascadingParameter] private SxTooltipContext? TooltipContext { get; set; }

    /// <summary>
    /// With LazyMenu false this is always true; with LazyMenu true it stays false until the first
    /// toggle.
    /// </summary>
    private bool ShouldRenderMenu => !LazyMenu || _hasMaterializedMenu;

    /// <summary>
    /// When a tooltip context is present, the title attribute is omitted so the browser's native
    /// tooltip does not show alongside the ambient one.
    /// </summary>
    private string? NativeTitle =>
        TooltipContext is not null ? null : Title;

    /// <summary>
    /// Follows the same rule as NativeTitle: GetAdditionalAttributesWithoutNativeTitle is used only
    /// when a tooltip context is present.
    /// </summary>
    private IEnumerable<KeyValuePair<string, object?>> EffectiveAdditionalAttributes =>
        TooltipContext is not null
            ? GetAdditionalAttributesWithoutNativeTitle()
            : AdditionalAttributes;

    /// <summary>
    /// Passes the first non-null of TriggerAriaLabel, TriggerText and TriggerAgentLabel as the
    /// fallback label; with no context the result is null.
    /// </summary>
    private string? AmbientTriggerTooltip =>
        TooltipContext?.ResolveContent(
            Title,
            TriggerAriaLabel ?? TriggerText ?? TriggerAgentLabel);

    /// <summary>
    /// Only a custom Trigger fragment needs a separate SxTooltip; the built-in button receives the
    /// same text through its Tooltip parameter.
    /// </summary>
    private bool HasCustomTriggerAmbientTooltip =>
        Trigger is not null && AmbientTriggerTooltip is not null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass("sx-menu-wrapper", IsDisabled ? "sx-is-disabled" : null));
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", NativeTitle);
        builder.AddMultipleAttributes(5, EffectiveAdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "id", _triggerId);
        builder.AddAttribute(9, "class", "sx-menu-trigger");
        // This handler fires for clicks on custom Trigger content; the built-in SxButton gets its
        // own OnClick and StopPropagation set to true.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleTriggerClick));
        // StopPropagation and PreventDefault apply only to this span's click, not to the wrapper.
        builder.AddEventStopPropagationAttribute(11, "onclick", StopPropagation);
        builder.AddEventPreventDefaultAttribute(12, "onclick", PreventDefault);
        builder.AddAttribute(13, "brinorex-blazor");

        // The two button variants start at 15 and 38, so they occupy separate sequence ranges
        // (15–37 and 38–62) and the renderer treats a text change as a different structure; the
        // tooltip and menu continue from 63.
        if (Trigger is not null)
            builder.AddContent(14, Trigger);
        else if (string.IsNullOrWhiteSpace(TriggerText))
            AddTriggerButton(builder, 15, includeText: false);
        else
            AddTriggerButton(builder, 38, includeText: true);

        builder.CloseElement();

        if (HasCustomTriggerAmbientTooltip)
        {
            // The tooltip anchors to the trigger span's id and takes its position and delays from
            // the cascaded context, which HasCustomTriggerAmbientTooltip guarantees is non-null
            // here.
            builder.OpenComponent<SxTooltip>(63);
            builder.AddComponentParameter(64, "AnchorId", _triggerId);
            builder.AddComponentParameter(65, "Content", AmbientTriggerTooltip);
            builder.AddComponentParameter(66, "Position", TooltipContext!.Position);
            builder.AddComponentParameter(67, "Delay", TooltipContext.ShowDelay);
            builder.AddComponentParameter(68, "HideDelay", TooltipContext.HideDelay);
            builder.CloseComponent();
        }

        if (ShouldRenderMenu)
        {
            // The menu shares the trigger's id as its anchor, so it positions against the trigger
            // span rather than the wrapper.
            builder.OpenComponent<SxMenu>(69);
            builder.AddComponentParameter(70, "AnchorId", _triggerId);
            builder.AddComponentParameter(71, "Placement", Placement);
            builder.AddComponentParameter(72, "Alignment", Alignment);
            builder.AddComponentParameter(73, "UseMenuService", UseMenuService);
            builder.AddComponentParameter(74, "SafeSurfaceMode", SafeSurfaceMode);
            builder.AddComponentParameter(75, "CloseOnSelectionReselect", CloseOnSelectionReselect);
            builder.AddComponentParameter(76, "OnMenuChanged", EventCallback.Factory.Create<MenuChangeEventArgs>(this, HandleMenuChanged));
            builder.AddComponentParameter(77, "IsOpen", _isOpen);
            // Each callback created with this as receiver re-renders this component, so the new
            // _isOpen value flows back to SxMenu on the next render.
            builder.AddComponentParameter(78, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, value => _isOpen = value));
            // ChildContent is wrapped in a fresh fragment, so SxMenu always receives a non-null
            // fragment even when ChildContent is unset.
            builder.AddAttribute(79, "ChildContent", (RenderFragment)(menuBuilder => menuBuilder.AddContent(80, ChildContent)));
            // The reference is re-captured on each render of SxMenu, which keeps _menuRef current
            // for Toggle and CloseMenuAsync.
            builder.AddComponentReferenceCapture(81, value => _menuRef = (SxMenu)value);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Every parameter uses an offset from sequence, so one body serves both call sites; offsets 23
    /// and 24 are used only when includeText is true.
    /// </summary>
    private void AddTriggerButton(RenderTreeBuilder builder, int sequence, bool includeText)
    {
        builder.OpenComponent<SxButton>(sequence);
        builder.AddComponentParameter(sequence + 1, "Appearance", TriggerAppearance);
        builder.AddComponentParameter(sequence + 2, "Id", TriggerButtonId);
        builder.AddComponentParameter(sequence + 3, "Shape", TriggerShape);
        builder.AddComponentParameter(sequence + 4, "Size", TriggerSize);
        builder.AddComponentParameter(sequence + 5, "UseAmbientControlContext", TriggerUseAmbientControlContext);
        builder.AddComponentParameter(sequence + 6, "IconStart", TriggerIcon);
        builder.AddComponentParameter(sequence + 7, "IconEnd", TriggerIconEnd);
        // When no style is set, slot sequence + 8 is skipped.
        if (TriggerIconStyle is { } triggerIconStyle) builder.AddComponentParameter(sequence + 8, "IconStyle", triggerIconStyle);
        builder.AddComponentParameter(sequence + 9, "IconOnly", TriggerIconOnly);
        builder.AddComponentParameter(sequence + 10, "Fluid", TriggerFluid);
        builder.AddComponentParameter(sequence + 11, "Adaptive", TriggerAdaptive);
        builder.AddComponentParameter(sequence + 12, "Tooltip", AmbientTriggerTooltip);
        builder.AddComponentParameter(sequence + 13, "AriaLabel", TriggerAriaLabel);
        builder.AddComponentParameter(sequence + 14, "Autofocus", TriggerAutofocus);
        builder.AddComponentParameter(sequence + 15, "AccessKey", AccessKey);
        builder.AddComponentParameter(sequence + 16, "TabIndex", TabIndex);
        builder.AddComponentParameter(sequence + 17, "Action", GetTriggerColorKey());
        builder.AddComponentParameter(sequence + 18, "AgentLabel", TriggerAgentLabel);
        builder.AddComponentParameter(sequence + 19, "Disabled", IsDisabled);
        builder.AddComponentParameter(sequence + 20, "StopPropagation", true);
        // Mouse arguments are discarded, so both click paths reach the same HandleTriggerClick.
        builder.AddComponentParameter(sequence + 21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => HandleTriggerClick()));
        builder.AddComponentParameter(sequence + 22, "Class", TriggerClass);

        if (includeText)
            builder.AddAttribute(sequence + 23, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(sequence + 24, TriggerText)));

        builder.CloseComponent();
    }

    /// <summary>
    /// The result is passed to the button as its Action parameter.
    /// </summary>
    private string GetTriggerColorKey() =>
        SxIconColorKey.From(TriggerText, Title, TriggerAriaLabel, Id, TriggerIcon, TriggerIconEnd);

    /// <summary>
    /// For example, with InvokeTriggerClickAfterToggle false, the order is OnTriggerClick, then
    /// Toggle; with true, Toggle runs first and OnTriggerClick follows.
    /// </summary>
    private async Task HandleTriggerClick()
    {
        // A disabled control returns before either callback runs, so OnTriggerClick is not raised.
        if (IsDisabled)
            return;

        if (!InvokeTriggerClickAfterToggle && OnTriggerClick.HasDelegate)
            await OnTriggerClick.InvokeAsync();

        await Toggle();

        if (InvokeTriggerClickAfterToggle && OnTriggerClick.HasDelegate)
            await OnTriggerClick.InvokeAsync();
    }

    private async Task Toggle()
    {
        if (IsDisabled)
            return;

        // On the first lazy activation no menu exists yet, so the code sets flags and returns; the
        // resulting re-render creates SxMenu already open, and later calls reach the branch below.
        if (LazyMenu && !_hasMaterializedMenu)
        {
            _hasMaterializedMenu = true;
            _isOpen = true;
            return;
        }

        if (_menuRef is not null)
            await _menuRef.Toggle();
    }

    internal Task CloseMenuAsync()
    {
        // Returns a completed task when the menu has not been rendered, so callers can always
        // await it.
        return _menuRef?.Close() ?? Task.CompletedTask;
    }

    private async Task HandleMenuChanged(MenuChangeEventArgs args)
    {
        // If no handler is bound, InvokeAsync completes without doing anything, so there is no
        // need for a HasDelegate check.
        await OnMenuChanged.InvokeAsync(args);
    }
}

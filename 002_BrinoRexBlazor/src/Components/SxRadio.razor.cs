/*
 * Renders one radio input inside a label and forwards selection to the SxRadioGroup cascaded from
 * an enclosing group. The checked state, native name and disabled state all come from that group.
 * Every selection path, whether change, a click on an already checked option or an agent action,
 * ends in Group.SelectValue. When a tooltip context cascades in, the native title is suppressed
 * and an SxTooltip anchored by id is rendered after the label. An agent affordance registered on
 * first render is released in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using BrinoRex.Blazor.Components;
using BrinoRex.AI.Abstractions.Capabilities;



namespace BrinoRex.Blazor.Components;

[SxAgentInteractive("Radio option")]
public class SxRadio<TValue> : SxComponentBase, IDisposable
{
    [CascadingParameter]
    public SxRadioGroup<TValue>? Group { get; set; }

    [CascadingParameter]
    private SxTooltipContext? TooltipContext { get; set; }

    [Parameter]
    public TValue? Value { get; set; }

    [Parameter]
    public string? Label { get; set; }

    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// Tooltip text prefers this radio's Title, then the group's ambient tooltip. The accessible
    /// name, taken from AriaLabel, then Label, then AgentLabel, is the second argument. The result
    /// is null when no tooltip context cascades.
    /// </summary>
    private string? EffectiveTooltipContent =>
        TooltipContext?.ResolveContent(!string.IsNullOrWhiteSpace(Title) ? Title : Group?.AmbientItemTooltip, AriaLabel ?? Label ?? AgentLabel);

    private bool HasAmbientTooltip => EffectiveTooltipContent is not null;

    /// <summary>
    /// Generated once per instance, so the id stays stable across renders and the tooltip keeps
    /// finding its anchor.
    /// </summary>
    private readonly string _tooltipAnchorId = $"sx-radio-tooltip-anchor-{Guid.NewGuid():N}";
    /// <summary>
    /// An explicit Id wins. Otherwise the generated anchor id is emitted only when a tooltip needs
    /// it.
    /// </summary>
    private string? EffectiveElementId => Id ?? (HasAmbientTooltip ? _tooltipAnchorId : null);

    private string? NativeTitle => TooltipContext is null ? Title : null;

    private IEnumerable<KeyValuePair<string, object>>? EffectiveAdditionalAttributes =>
        TooltipContext is null ? AdditionalAttributes : GetAdditionalAttributesWithoutNativeTitle();

    /// <summary>
    /// Without a group, this compares default(TValue) to Value. An int radio with Value 0 therefore
    /// renders as checked.
    /// </summary>
    private bool IsChecked => EqualityComparer<TValue>.Default.Equals(Group is null ? default! : Group.Value!, Value!);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "id", EffectiveElementId);
        builder.AddAttribute(2, "class", GetWrapperClass());
        builder.AddAttribute(3, "style", Style);
        builder.AddAttribute(4, "title", NativeTitle);
        builder.AddMultipleAttributes(5, EffectiveAdditionalAttributes);

        builder.OpenElement(6, "input");
        builder.AddAttribute(7, "type", "radio");
        builder.AddAttribute(8, "class", "sx-radio-input");
        builder.AddAttribute(9, "name", Group?.Name);
        builder.AddAttribute(10, "checked", IsChecked);
        builder.AddAttribute(11, "aria-label", AriaLabel);
        builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleChange));
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));
        // The option is disabled when either the radio itself or its whole group is disabled.
        builder.AddAttribute(14, "disabled", IsDisabled || (Group?.IsDisabled ?? false));
        builder.CloseElement();

        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "sx-radio-circle");
        builder.CloseElement();

        if (!string.IsNullOrEmpty(Label))
        {
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "sx-radio-label");
            builder.AddContent(19, Label);
            builder.CloseElement();
        }

        builder.CloseElement();

        // The tooltip is a sibling of the label rather than a child, and finds the label through
        // the anchor id.
        if (HasAmbientTooltip)
        {
            builder.OpenComponent<SxTooltip>(20);
            builder.AddComponentParameter(21, "AnchorId", EffectiveElementId);
            builder.AddComponentParameter(22, "Content", EffectiveTooltipContent);
            builder.AddComponentParameter(23, "Position", TooltipContext!.Position);
            builder.AddComponentParameter(24, "Delay", TooltipContext.ShowDelay);
            builder.AddComponentParameter(25, "HideDelay", TooltipContext.HideDelay);
            builder.CloseComponent();
        }
    }

    private string GetWrapperClass() => CombineClass("sx-radio-wrapper", IsChecked ? "sx-is-checked" : null, IsDisabled || (Group?.IsDisabled ?? false) ? "sx-is-disabled" : null);

    private async Task HandleChange(ChangeEventArgs e)
    {
        // A null Value can never be selected, because the group is not called for it.
        if (Group is not null && Value is not null)
        {
            await Group.SelectValue(Value);
        }
    }

    private async Task HandleClick()
    {
        // Browsers do not fire change when an already checked radio is clicked, so this covers a
        // reselect inside a menu. SelectValue then closes the menu instead of changing the value.
        if (IsChecked && Group?.ShouldHandleSelectionReselect == true && Value is not null)
        {
            await Group.SelectValue(Value);
        }
    }

    private async Task SelectFromAgent()
    {
        if (Group is not null && Value is not null)
        {
            await Group.SelectValue(Value);
        }
    }

    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            // The callback goes through InvokeAsync, so the agent's selection runs on the
            // component's dispatcher like a user event.
            TryRegisterAgentAffordance(() => new ValueTask(InvokeAsync(SelectFromAgent)), "sx-radio");
        }
    }

    public void Dispose()
    {
        DisposeAgentAffordance();
    }
}

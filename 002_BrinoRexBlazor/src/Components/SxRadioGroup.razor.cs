/*
 * Holds the selected value for a set of SxRadio children and cascades itself to them. Each radio
 * reads Value, Name, disabled state and tooltip text from the group and calls SelectValue when
 * chosen. SelectValue ignores input while the group is disabled or read-only. Picking the current
 * value again inside an enclosing menu closes that menu and changes nothing. Any other pick stores
 * the value, raises ValueChanged for two-way binding and re-renders. With a tooltip context
 * present, the group's Title is not emitted natively but offered to the radios as their fallback
 * tooltip.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Options;
using BrinoRex.Blazor.Components;
using BrinoRex.AI.Abstractions.Capabilities;



namespace BrinoRex.Blazor.Components;


public class SxRadioGroup<TValue> : SxComponentBase
{
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public TValue? Value { get; set; }

    [Parameter]
    public EventCallback<TValue?> ValueChanged { get; set; }

    [Parameter]
    public string Label { get; set; } = null!;

    /// <summary>
    /// Each instance gets a random name, so radios in separate groups never share a native name and
    /// cannot uncheck one another.
    /// </summary>
    [Parameter]
    public string Name { get; set; } = Guid.NewGuid().ToString("N");

    [Parameter]
    public Orientation Orientation { get; set; }

    [Parameter]
    public bool ReadOnly { get; set; }

    [Parameter]
    public bool Required { get; set; }

    [Parameter]
    public string? AriaLabel { get; set; }

    [Parameter]
    public bool UseAmbientControlContext { get; set; } = true;

    [Parameter]
    public bool? CloseContainingMenuOnReselect { get; set; }

    [CascadingParameter]
    private SxCommandBarControlContext? CommandBarControlContext { get; set; }

    [CascadingParameter]
    private SxTooltipContext? TooltipContext { get; set; }

    [CascadingParameter]
    private SxMenuInteractionContext? MenuInteractionContext { get; set; }

    private string? NativeTitle => TooltipContext is null ? Title : null;

    /// <summary>
    /// Gives the trimmed Title only when a tooltip context exists and Title has visible text.
    /// SxRadio falls back to it when it has no Title of its own.
    /// </summary>
    internal string? AmbientItemTooltip =>
        TooltipContext is not null && !string.IsNullOrWhiteSpace(Title) ? Title.Trim() : null;

    private IEnumerable<KeyValuePair<string, object>>? EffectiveAdditionalAttributes =>
        TooltipContext is null ? AdditionalAttributes : GetAdditionalAttributesWithoutNativeTitle();

    /// <summary>
    /// A null CloseContainingMenuOnReselect defers to the menu context's own setting. With no menu
    /// context the answer is false.
    /// </summary>
    internal bool ShouldHandleSelectionReselect =>
        MenuInteractionContext is { } interactionContext
            ? CloseContainingMenuOnReselect ?? interactionContext.CloseOnSelectionReselect
            : false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetGroupClass());
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", NativeTitle);
        builder.AddAttribute(5, "role", "radiogroup");
        builder.AddAttribute(6, "aria-label", AriaLabel);
        // Any orientation other than Vertical is reported as horizontal.
        builder.AddAttribute(7, "aria-orientation", Orientation == Orientation.Vertical ? "vertical" : "horizontal");
        // Null leaves these aria attributes out of the markup rather than writing false.
        builder.AddAttribute(8, "aria-required", Required ? "true" : null);
        builder.AddAttribute(9, "aria-readonly", ReadOnly ? "true" : null);
        builder.AddAttribute(10, "aria-disabled", IsDisabled ? "true" : null);
        builder.AddMultipleAttributes(11, EffectiveAdditionalAttributes);

        if (!string.IsNullOrEmpty(Label))
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "sx-radio-group-label");
            builder.AddContent(14, Label);
            builder.CloseElement();
        }

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "sx-radio-group-content");
        // The group passes itself as the cascading value, which is how SxRadio's Group parameter
        // gets filled.
        builder.OpenComponent<CascadingValue<SxRadioGroup<TValue>>>(17);
        builder.AddComponentParameter(18, "Value", this);
        builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(content => content.AddContent(20, ChildContent)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    private string GetGroupClass() => CombineClass(
        "sx-radio-group",
        Orientation == Orientation.Vertical ? "sx-is-vertical" : "sx-is-horizontal",
        UseAmbientControlContext && CommandBarControlContext is { IsOverflowSurface: false } ? "sx-radio-group--commandbar-context" : null,
        IsDisabled ? "sx-is-disabled" : null
    );

    public async Task SelectValue(TValue? newValue)
    {
        // Both disabled and read-only groups drop selections silently, so ValueChanged is never
        // raised in either state.
        if (IsDisabled || ReadOnly)
            return;

        var interactionContext = MenuInteractionContext;
        // This mirrors ShouldHandleSelectionReselect. For example, inside a menu whose
        // CloseOnSelectionReselect is true, picking the already selected value closes the menu and
        // ValueChanged is not raised.
        if (EqualityComparer<TValue?>.Default.Equals(Value, newValue)
            && interactionContext is not null
            && (CloseContainingMenuOnReselect ?? interactionContext.CloseOnSelectionReselect))
        {
            await interactionContext.CloseAsync();
            return;
        }

        // Value is set locally before the parent is notified, so the group and its radios show the
        // choice before any new value flows back through the parameter.
        Value = newValue;
        await ValueChanged.InvokeAsync(Value);
        StateHasChanged();
    }
}

/*
 * Renders a styled checkbox inside a label wrapper, with an optional text block and an optional
 * tooltip placed as a sibling of the wrapper. Checked state is two-way bound: the input's change
 * event runs HandleChange, which updates Value, clears Indeterminate and raises ValueChanged.
 * Tooltip text, position and delays come from the component's own parameters or from a cascading
 * SxTooltipContext, and the context's values win where it supplies them. After the first render
 * the component registers an agent action that toggles it through the same HandleChange path.
 * Dispose removes that registration.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Components;

namespace BrinoRex.Blazor.Components;

[SxAgentInteractive("Checkbox")]
public class SxCheckbox : SxComponentBase, IDisposable
{
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Parameter] public bool Value { get; set; }
    [Parameter] public EventCallback<bool> ValueChanged { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public RenderFragment? Description { get; set; }
    [Parameter] public bool Indeterminate { get; set; }
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public bool Required { get; set; }
    [Parameter] public string? Name { get; set; }
    [Parameter] public bool Autofocus { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public string? Tooltip { get; set; }
    [Parameter] public TooltipPosition TooltipPosition { get; set; } = TooltipPosition.Auto;
    [Parameter] public int TooltipDelay { get; set; } = 300;
    [Parameter] public int TooltipHideDelay { get; set; } = 150;
    [CascadingParameter] private SxTooltipContext? TooltipContext { get; set; }
    [Parameter] public EventCallback<FocusEventArgs> OnFocus { get; set; }
    [Parameter] public EventCallback<FocusEventArgs> OnBlur { get; set; }

    /// <summary>
    /// Generated once per instance with the hyphen-free "N" GUID format, so the id stays the same
    /// across renders and the tooltip can keep finding its anchor.
    /// </summary>
    private readonly string _tooltipAnchorId = $"sx-checkbox-tooltip-anchor-{Guid.NewGuid():N}";

    private string? EffectiveTooltipContent
    {
        // An explicit Tooltip wins after trimming, and a blank one counts as absent. Otherwise the
        // cascading context resolves content from Title and the first non-null of AriaLabel, Label
        // and AgentLabel. With neither a tooltip nor a context, the result is null and no tooltip
        // renders.
        get
        {
            var tooltip = NormalizeTooltip(Tooltip);
            return tooltip ?? TooltipContext?.ResolveContent(Title, AriaLabel ?? Label ?? AgentLabel);
        }
    }

    private bool HasSxTooltip => EffectiveTooltipContent is not null;

    /// <summary>
    /// The wrapper gets an id only when a tooltip will render, because that id is the AnchorId
    /// passed to SxTooltip.
    /// </summary>
    private string? EffectiveWrapperId => HasSxTooltip ? _tooltipAnchorId : null;

    private string? NativeTitle
        => HasSxTooltip || TooltipContext is not null ? null : Title;

    private IEnumerable<KeyValuePair<string, object>>? EffectiveAdditionalAttributes
        => HasSxTooltip || TooltipContext is not null
            ? GetAdditionalAttributesWithoutNativeTitle()
            : AdditionalAttributes;

    private TooltipPosition EffectiveTooltipPosition => TooltipContext?.Position ?? TooltipPosition;

    /// <summary>
    /// A context delay is used as is. A local delay is clamped at zero, so TooltipDelay = -50
    /// yields 0.
    /// </summary>
    private int EffectiveTooltipDelay => TooltipContext?.ShowDelay ?? Math.Max(0, TooltipDelay);

    private int EffectiveTooltipHideDelay => TooltipContext?.HideDelay ?? Math.Max(0, TooltipHideDelay);

    private static string? NormalizeTooltip(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private string GetWrapperClass()
    {
        var classes = new[]
        {
            "sx-checkbox-wrapper",
            IsDisabled ? "sx-is-disabled" : null,
            Value ? "sx-is-checked" : null,
            Indeterminate ? "sx-is-indeterminate" : null
        };

        return CombineClass(classes);
    }

    private async Task HandleChange(bool newValue)
    {
        // The same guard applies to user clicks and to the agent action registered in
        // OnAfterRender.
        if (IsDisabled || ReadOnly) return;
        Value = newValue;
        // Any change made by the user picks a definite state, so the mixed state is cleared before
        // the new value is reported.
        Indeterminate = false;
        await ValueChanged.InvokeAsync(Value);
    }

    private async Task HandleFocus(FocusEventArgs e)
    {
        if (OnFocus.HasDelegate) await OnFocus.InvokeAsync(e);
    }

    private async Task HandleBlur(FocusEventArgs e)
    {
        if (OnBlur.HasDelegate) await OnBlur.InvokeAsync(e);
    }

    /// <summary>
    /// _inputElement is filled by the reference capture in BuildRenderTree, so this call is only
    /// meaningful after the component has rendered.
    /// </summary>
    public async ValueTask FocusAsync()
    {
        await _inputElement.FocusAsync();
    }

    private ElementReference _inputElement;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "id", EffectiveWrapperId);
        builder.AddAttribute(2, "class", GetWrapperClass());
        builder.AddAttribute(3, "style", Style);
        builder.AddAttribute(4, "title", NativeTitle);
        builder.AddMultipleAttributes(5, EffectiveAdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");

        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "type", "checkbox");
        builder.AddAttribute(9, "id", Id);
        builder.AddAttribute(10, "class", "sx-checkbox-input");
        builder.AddAttribute(11, "disabled", IsDisabled);
        builder.AddAttribute(12, "readonly", ReadOnly);
        builder.AddAttribute(13, "required", Required);
        builder.AddAttribute(14, "name", Name);
        builder.AddAttribute(15, "autofocus", Autofocus);
        builder.AddAttribute(16, "accesskey", AccessKey);
        // The cast selects the object overload of AddAttribute, so a null TabIndex is passed as a
        // null attribute value.
        builder.AddAttribute(17, "tabindex", (object?)TabIndex);
        builder.AddAttribute(18, "aria-label", AriaLabel);
        // Indeterminate takes priority over Value. For example, Value = true with Indeterminate =
        // true gives "mixed".
        var ariaChecked = Indeterminate ? "mixed" : (Value ? "true" : "false");
        builder.AddAttribute(19, "aria-checked", ariaChecked);
        builder.AddAttribute(20, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, HandleFocus));
        builder.AddAttribute(21, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, HandleBlur));
        builder.AddAttribute(22, "checked", BindConverter.FormatValue(Value));
        // This mirrors compiled @bind-Value:after output. The change event converts the checkbox
        // state to bool and routes it to HandleChange instead of assigning Value directly, so the
        // disabled and read-only guard still applies.
        var setter = RuntimeHelpers.CreateInferredBindSetter<bool>(HandleChange, Value);
        builder.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder(this, setter, Value));
        // This tells the renderer that onchange updates the checked property, so the DOM state and
        // the rendered value stay in step during diffing.
        builder.SetUpdatesAttributeName("checked");
        builder.AddAttribute(24, "brinorex-blazor");
        builder.AddElementReferenceCapture(25, reference => _inputElement = reference);
        builder.CloseElement();

        builder.AddMarkupContent(26, "\n    ");

        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "sx-checkbox-box");
        builder.AddAttribute(29, "brinorex-blazor");
        // The indeterminate marker replaces the check icon. Otherwise the check icon is emitted
        // whether or not Value is true.
        if (Indeterminate)
        {
            builder.AddMarkupContent(30, "<div class=\"sx-checkbox-indeterminate\" brinorex-blazor></div>");
        }
        else
        {
            builder.OpenComponent<SxIcon>(31);
            builder.AddComponentParameter(32, "Name", "check");
            builder.AddComponentParameter(33, "IconStyle", IconStyle.Solid);
            builder.AddComponentParameter(34, "Class", "sx-checkbox-icon");
            // The icon's color key is derived from the identifying values plus the fixed "check",
            // so checkboxes with different names or labels can produce different keys.
            builder.AddComponentParameter(35, "ColorKey", SxIconColorKey.From(new object?[] { Name, Label, Title, AriaLabel, Id, "check" }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        var hasLabel = !string.IsNullOrEmpty(Label);
        // The text container is emitted only when there is a non-empty Label or a Description. An
        // empty-string Label alone produces no text block.
        if (hasLabel || Description is not null)
        {
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "sx-checkbox-text");
            builder.AddAttribute(38, "brinorex-blazor");
            if (hasLabel)
            {
                builder.OpenElement(39, "span");
                builder.AddAttribute(40, "class", "sx-checkbox-label");
                builder.AddAttribute(41, "brinorex-blazor");
                builder.AddContent(42, Label);
                builder.CloseElement();
            }
            if (Description is not null)
            {
                builder.OpenElement(43, "span");
                builder.AddAttribute(44, "class", "sx-checkbox-description");
                builder.AddAttribute(45, "brinorex-blazor");
                builder.AddContent(46, Description);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        if (HasSxTooltip)
        {
            // The tooltip is rendered after the label closes, as a sibling, and it locates the
            // label through the shared anchor id.
            builder.OpenComponent<SxTooltip>(47);
            builder.AddComponentParameter(48, "AnchorId", EffectiveWrapperId);
            builder.AddComponentParameter(49, "Content", EffectiveTooltipContent);
            builder.AddComponentParameter(50, "Position", EffectiveTooltipPosition);
            builder.AddComponentParameter(51, "Delay", EffectiveTooltipDelay);
            builder.AddComponentParameter(52, "HideDelay", EffectiveTooltipHideDelay);
            builder.CloseComponent();
        }
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // Registration happens only on the first render so it is not repeated. The toggle runs
        // through InvokeAsync so HandleChange executes on the renderer's dispatcher, and it flips
        // whatever Value holds at the time it is invoked.
        if (firstRender) TryRegisterAgentAffordance(() => new ValueTask(InvokeAsync(() => HandleChange(!Value))), "sx-checkbox");
    }

    public void Dispose()
    {
        DisposeAgentAffordance();
    }
}

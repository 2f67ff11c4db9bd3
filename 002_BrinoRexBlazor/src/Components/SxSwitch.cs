namespace BrinoRex.Blazor.Components;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.AI.Abstractions.Capabilities;

/// <summary>
/// Renders a rounded true/false toggle switch.
/// </summary>
[SxAgentInteractive("Toggle switch")]
public class SxSwitch : SxComponentBase, IDisposable
{
    /// <summary>
    /// Each instance gets its own generated ids, so several switches on one page never share an
    /// input id or a tooltip anchor id.
    /// </summary>
    private readonly string _generatedInputId = $"sx-switch-{Guid.NewGuid():N}";
    private readonly string _tooltipAnchorId = $"sx-switch-tooltip-anchor-{Guid.NewGuid():N}";

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The wrapper gets an id only when an SxTooltip renders, because that tooltip anchors to
        // this wrapper id.
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "id", this.EffectiveWrapperId);
        __builder.AddAttribute(2, "class", this.GetWrapperClass());
        __builder.AddAttribute(3, "style", this.CombineStyle());
        __builder.AddAttribute(4, "title", this.NativeTitle);
        __builder.AddMultipleAttributes(5, RuntimeHelpers.TypeCheck(this.EffectiveAdditionalAttributes));
        __builder.AddAttribute(6, "brinorex-blazor");
        // The start and end label blocks are built the same way. Only one renders, chosen by
        // LabelPosition, and only when Label or the current state label is non-empty.
        if (this.LabelPosition == SxSwitchLabelPosition.Start && this.HasLabels())
        {
            __builder.OpenElement(7, "span");
            __builder.AddAttribute(8, "class", "sx-switch__labels");
            __builder.AddAttribute(9, "brinorex-blazor");
            if (!string.IsNullOrEmpty(this.Label))
            {
                __builder.OpenElement(10, "span");
                __builder.AddAttribute(11, "class", "sx-switch__label");
                __builder.AddAttribute(12, "brinorex-blazor");
                __builder.AddContent(13, this.Label);
                __builder.CloseElement();
            }

            // GetStateLabel is null when the label for the current state is unset, so an On label
            // with no Off label appears only while on.
            if (!string.IsNullOrEmpty(this.GetStateLabel()))
            {
                __builder.OpenElement(14, "span");
                __builder.AddAttribute(15, "class", this.GetStateLabelClass());
                __builder.AddAttribute(16, "brinorex-blazor");
                __builder.AddContent(17, this.GetStateLabel());
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        __builder.OpenElement(18, "input");
        __builder.AddAttribute(19, "type", "checkbox");
        __builder.AddAttribute(20, "id", this.InputId);
        __builder.AddAttribute(21, "class", "sx-switch__input");
        // In tri-state mode Auto also renders as checked, so the thumb sits in the on position.
        // The Auto state is marked by the "A" thumb mark and aria-checked "mixed".
        __builder.AddAttribute(22, "checked", this.IsInputChecked());
        __builder.AddAttribute(23, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, this.HandleInputChanged));
        __builder.AddAttribute(24, "disabled", this.IsDisabled);
        __builder.AddAttribute(25, "readonly", this.ReadOnly);
        __builder.AddAttribute(26, "required", this.Required);
        __builder.AddAttribute(27, "autofocus", this.Autofocus);
        __builder.AddAttribute(28, "accesskey", this.AccessKey);
        __builder.AddAttribute(29, "tabindex", this.TabIndex);
        __builder.AddAttribute(30, "aria-label", this.AriaLabel);
        __builder.AddAttribute(31, "aria-checked", this.GetAriaChecked());
        __builder.AddAttribute(32, "brinorex-blazor");
        __builder.CloseElement();
        __builder.AddMarkupContent(33, "\n    ");
        __builder.OpenElement(34, "label");
        __builder.AddAttribute(35, "class", "sx-switch__track");
        __builder.AddAttribute(36, "for", this.InputId);
        // Clicking the label would otherwise also toggle the associated checkbox through "for".
        // Preventing the default leaves HandleTrackClicked as the only handler, so one click
        // advances the state once instead of twice.
        __builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.HandleTrackClicked));
        __builder.AddEventPreventDefaultAttribute(38, "onclick", true);
        __builder.AddAttribute(39, "brinorex-blazor");
        if (this.ShowOnOffLabels)
        {
            __builder.AddMarkupContent(40, "<span class=\"sx-switch__on-off-label sx-switch__on-label\" aria-hidden=\"true\" brinorex-blazor></span>\n            <span class=\"sx-switch__on-off-label sx-switch__off-label\" aria-hidden=\"true\" brinorex-blazor></span>");
        }

        __builder.OpenElement(41, "span");
        __builder.AddAttribute(42, "class", "sx-switch__thumb");
        __builder.AddAttribute(43, "brinorex-blazor");
        if (this.TriState && this.State == SxSwitchState.Auto)
        {
            __builder.AddMarkupContent(44, "<span class=\"sx-switch__auto-mark\" aria-hidden=\"true\" brinorex-blazor>A</span>");
        }

        __builder.CloseElement();
        __builder.CloseElement();
        if (this.LabelPosition == SxSwitchLabelPosition.End && this.HasLabels())
        {
            __builder.OpenElement(45, "span");
            __builder.AddAttribute(46, "class", "sx-switch__labels");
            __builder.AddAttribute(47, "brinorex-blazor");
            if (!string.IsNullOrEmpty(this.Label))
            {
                __builder.OpenElement(48, "span");
                __builder.AddAttribute(49, "class", "sx-switch__label");
                __builder.AddAttribute(50, "brinorex-blazor");
                __builder.AddContent(51, this.Label);
                __builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(this.GetStateLabel()))
            {
                __builder.OpenElement(52, "span");
                __builder.AddAttribute(53, "class", this.GetStateLabelClass());
                __builder.AddAttribute(54, "brinorex-blazor");
                __builder.AddContent(55, this.GetStateLabel());
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        __builder.CloseElement();

        // The tooltip renders after the wrapper span closes, as a sibling that anchors to the
        // wrapper by id.
        if (this.HasSxTooltip)
        {
            __builder.OpenComponent<SxTooltip>(56);
            __builder.AddComponentParameter(57, "AnchorId", this.EffectiveWrapperId);
            __builder.AddComponentParameter(58, "Content", this.EffectiveTooltipContent);
            __builder.AddComponentParameter(59, "Position", this.EffectiveTooltipPosition);
            __builder.AddComponentParameter(60, "Delay", this.EffectiveTooltipDelay);
            __builder.AddComponentParameter(61, "HideDelay", this.EffectiveTooltipHideDelay);
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// A whitespace-only Id counts as unset, so the generated id is used instead.
    /// </summary>
    private string InputId => string.IsNullOrWhiteSpace(this.Id) ? this._generatedInputId : this.Id!;

    /// <summary>
    /// An explicit Tooltip wins after trimming. Otherwise a cascading tooltip context may resolve
    /// content from Title, with AriaLabel, Label, the state label and AgentLabel tried in that
    /// order as the fallback text.
    /// </summary>
    private string? EffectiveTooltipContent =>
        NormalizeTooltip(this.Tooltip)
        ?? this.TooltipContext?.ResolveContent(this.Title, this.AriaLabel ?? this.Label ?? this.GetStateLabel() ?? this.AgentLabel);

    private bool HasSxTooltip => this.EffectiveTooltipContent != null;

    private string? EffectiveWrapperId => this.HasSxTooltip ? this._tooltipAnchorId : null;

    /// <summary>
    /// The native title is suppressed whenever an SxTooltip renders or a tooltip context exists, so
    /// the browser tooltip never shows on top of the custom one.
    /// </summary>
    private string? NativeTitle =>
        !this.HasSxTooltip && this.TooltipContext == null
            ? this.Title
            : null;

    /// <summary>
    /// A title passed through AdditionalAttributes is stripped in the same cases as Title, for the
    /// same reason.
    /// </summary>
    private IEnumerable<KeyValuePair<string, object>>? EffectiveAdditionalAttributes =>
        !this.HasSxTooltip && this.TooltipContext == null
            ? this.AdditionalAttributes
            : this.GetAdditionalAttributesWithoutNativeTitle();

    private TooltipPosition EffectiveTooltipPosition => this.TooltipContext?.Position ?? this.TooltipPosition;

    /// <summary>
    /// Context delays take priority. Local delays are clamped at zero, so TooltipDelay = -50
    /// becomes 0.
    /// </summary>
    private int EffectiveTooltipDelay => this.TooltipContext?.ShowDelay ?? Math.Max(0, this.TooltipDelay);

    private int EffectiveTooltipHideDelay => this.TooltipContext?.HideDelay ?? Math.Max(0, this.TooltipHideDelay);

    private static string? NormalizeTooltip(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Gets or sets the boolean value when <see cref="TriState"/> is disabled.
    /// </summary>
    [Parameter]
    public bool Value { get; set; }

    /// <summary>
    /// Occurs when the boolean value changes.
    /// </summary>
    [Parameter]
    public EventCallback<bool> ValueChanged { get; set; }

    /// <summary>
    /// Gets or sets the tri-state value when <see cref="TriState"/> is enabled.
    /// </summary>
    [Parameter]
    public SxSwitchState State { get; set; } = SxSwitchState.Off;

    /// <summary>
    /// Gets or sets a value indicating whether the switch supports On, Off, and Auto states.
    /// </summary>
    [Parameter]
    public bool TriState { get; set; }

    /// <summary>
    /// Occurs when the tri-state value changes.
    /// </summary>
    [Parameter]
    public EventCallback<SxSwitchState> StateChanged { get; set; }

    /// <summary>
    /// Gets or sets the text shown beside the switch.
    /// </summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// Gets or sets the on label.
    /// </summary>
    [Parameter]
    public string? LabelOn { get; set; }

    /// <summary>
    /// Gets or sets the off label.
    /// </summary>
    [Parameter]
    public string? LabelOff { get; set; }

    /// <summary>
    /// Gets or sets the auto label for tri-state mode.
    /// </summary>
    [Parameter]
    public string? LabelAuto { get; set; }

    /// <summary>
    /// Gets or sets where labels render.
    /// </summary>
    [Parameter]
    public SxSwitchLabelPosition LabelPosition { get; set; }

    /// <summary>
    /// Gets or sets the checked color theme.
    /// </summary>
    [Parameter]
    public SwitchCheckedColor CheckedColor { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether on and off rail labels should render.
    /// </summary>
    [Parameter]
    public bool ShowOnOffLabels { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the input is read-only.
    /// </summary>
    [Parameter]
    public bool ReadOnly { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the input is required.
    /// </summary>
    [Parameter]
    public bool Required { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the input should be autofocused.
    /// </summary>
    [Parameter]
    public bool Autofocus { get; set; }

    /// <summary>
    /// Gets or sets the accessible label.
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// Gets or sets the switch tooltip. Use Tooltip to avoid the native browser title tooltip.
    /// </summary>
    [Parameter]
    public string? Tooltip { get; set; }

    /// <summary>
    /// Gets or sets the tooltip settings cascaded from a parent tooltip.
    /// </summary>
    [CascadingParameter]
    private SxTooltipContext? TooltipContext { get; set; }

    /// <summary>
    /// Gets or sets the preferred tooltip position. Parent SxTooltip settings are used when available.
    /// </summary>
    [Parameter]
    public TooltipPosition TooltipPosition { get; set; } = TooltipPosition.Auto;

    /// <summary>
    /// Gets or sets the delay before showing the switch tooltip.
    /// </summary>
    [Parameter]
    public int TooltipDelay { get; set; } = 300;

    /// <summary>
    /// Gets or sets the delay before hiding the switch tooltip.
    /// </summary>
    [Parameter]
    public int TooltipHideDelay { get; set; } = 150;

    /// <summary>
    /// Enum names become class suffixes, for example CheckedColor.Primary gives
    /// "sx-switch--checked-primary". Renaming an enum member therefore changes the CSS class.
    /// </summary>
    private string GetWrapperClass() =>
        this.CombineClass(
            "sx-switch",
            $"sx-switch--checked-{this.CheckedColor.ToString().ToLowerInvariant()}",
            this.TriState ? "sx-switch--tristate" : null,
            $"sx-switch--label-{this.LabelPosition.ToString().ToLowerInvariant()}",
            this.ShowOnOffLabels ? "sx-switch--on-off-labels" : null,
            this.IsDisabled ? "sx-is-disabled" : null,
            this.IsInputChecked() ? "sx-is-checked" : null,
            this.TriState && this.State == SxSwitchState.Auto ? "sx-is-auto" : null,
            this.ReadOnly ? "sx-is-readonly" : null);

    /// <summary>
    /// Determines whether the native input is checked.
    /// </summary>
    private bool IsInputChecked() => this.TriState ? this.State == SxSwitchState.On || this.State == SxSwitchState.Auto : this.Value;

    /// <summary>
    /// Determines whether the switch is on.
    /// </summary>
    private bool IsOn() => !this.TriState ? this.Value : this.State == SxSwitchState.On;

    /// <summary>
    /// Gets the ARIA checked state.
    /// </summary>
    private string GetAriaChecked() => this.TriState && this.State == SxSwitchState.Auto ? "mixed" : this.IsOn().ToString().ToLowerInvariant();

    /// <summary>
    /// Determines whether any labels should be rendered.
    /// </summary>
    private bool HasLabels() => !string.IsNullOrEmpty(this.Label) || !string.IsNullOrEmpty(this.GetStateLabel());

    /// <summary>
    /// Gets the current state label.
    /// </summary>
    private string? GetStateLabel() => this.TriState && this.State == SxSwitchState.Auto ? this.LabelAuto : this.IsOn() ? this.LabelOn : this.LabelOff;

    /// <summary>
    /// Gets the current state label class.
    /// </summary>
    private string GetStateLabelClass() => this.TriState && this.State == SxSwitchState.Auto ? "sx-switch__label-auto" : this.IsOn() ? "sx-switch__label-on" : "sx-switch__label-off";

    /// <summary>
    /// Handles native input change events.
    /// </summary>
    private async Task HandleInputChanged(ChangeEventArgs args)
    {
        // Disabled and read-only switches ignore input even if the browser still raises a change
        // event.
        if (this.IsDisabled || this.ReadOnly)
        {
            return;
        }

        // In tri-state mode the checkbox's own checked value is ignored, and the state advances
        // one step instead.
        if (this.TriState)
        {
            await this.AdvanceTriStateAsync();
            return;
        }

        // The change payload may arrive as a bool or as a string. Any string that does not parse
        // as true, and a null payload, count as unchecked.
        var isChecked = args.Value is bool boolValue
            ? boolValue
            : args.Value is string stringValue && bool.TryParse(stringValue, out var parsedValue) && parsedValue;

        // The value is set locally before notifying, so the switch reflects the change at once
        // even when no binding updates Value.
        this.Value = isChecked;
        await this.ValueChanged.InvokeAsync(this.Value);
    }

    /// <summary>
    /// Handles clicks on the track element.
    /// </summary>
    private async Task HandleTrackClicked(MouseEventArgs args)
    {
        if (this.IsDisabled || this.ReadOnly)
        {
            return;
        }

        if (this.TriState)
        {
            await this.AdvanceTriStateAsync();
            return;
        }

        // The track click flips the current Value instead of reading the input, because the
        // default checkbox toggle was prevented.
        this.Value = !this.Value;
        await this.ValueChanged.InvokeAsync(this.Value);
    }

    /// <summary>
    /// Advances On, Off, and Auto state with tap and click order.
    /// </summary>
    private async Task AdvanceTriStateAsync()
    {
        // Each step cycles On to Off, then Off to Auto, then Auto to On. Any unrecognized value
        // also goes to On.
        this.State = this.State switch
        {
            SxSwitchState.On => SxSwitchState.Off,
            SxSwitchState.Off => SxSwitchState.Auto,
            _ => SxSwitchState.On
        };

        await this.StateChanged.InvokeAsync(this.State);
    }

    /// <summary>
    /// Toggles the switch from an agent tool invocation.
    /// </summary>
    private async Task ToggleFromAgent()
    {
        // Agent toggles obey the same disabled and read-only rules as user input.
        if (this.IsDisabled || this.ReadOnly)
        {
            return;
        }

        if (this.TriState)
        {
            await this.AdvanceTriStateAsync();
            return;
        }

        this.Value = !this.Value;
        await this.ValueChanged.InvokeAsync(this.Value);
    }

    /// <inheritdoc />
    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            // Registration waits for the first render and happens only once. The agent callback
            // runs through InvokeAsync so that state changes happen on the renderer's dispatcher.
            this.TryRegisterAgentAffordance(() => new ValueTask(this.InvokeAsync(this.ToggleFromAgent)), "sx-switch");
        }
    }

    /// <summary>Releases resources.</summary>
    public void Dispose() => this.DisposeAgentAffordance();
}

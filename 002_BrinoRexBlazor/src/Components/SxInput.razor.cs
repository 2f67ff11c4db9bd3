/*
 * Renders a text input with optional label, floating label, icons, clear button and an AI
 * text-insert assist, and keeps the bound Value in sync through ValueChanged. BuildRenderTree
 * draws the outer group and, in adaptive mode, a second copy of the input inside a popover opened
 * by a small trigger button; both copies come from RenderInputBox and share the same Value and
 * handlers. Typed text reaches Value either on every input event (Immediate, optionally debounced
 * by a timer) or only on change. A lazily imported JS module supplies selection tracking, text
 * insertion and select-all. Dispose stops pending timer work and DisposeAsync then releases the
 * module.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components;

public class SxInput : SxComponentBase, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Captured from the inline input only; focus, select-all and all AI assist selection work go
    /// through this reference, never through the popover copy.
    /// </summary>
    private ElementReference _inputElement;
    /// <summary>
    /// Captured from the popover copy of the input; it is assigned on render but no method here
    /// reads it.
    /// </summary>
    private ElementReference _adaptiveInputElement;
    /// <summary>
    /// Per-instance fallback id used whenever Id is blank, so the label's "for" and the input id
    /// always match.
    /// </summary>
    private readonly string _generatedInputId = $"sx-input-{Guid.NewGuid():N}";
    /// <summary>
    /// Id of the div wrapping the adaptive trigger button; the popover is anchored to it through
    /// AnchorId.
    /// </summary>
    private readonly string _adaptiveTriggerAnchorId = $"sx-input-adaptive-trigger-{Guid.NewGuid():N}";
    /// <summary>
    /// Holds the single pending one-shot timer for debounced Immediate updates; each keystroke
    /// replaces it.
    /// </summary>
    private Timer? _throttleTimer;
    /// <summary>
    /// Caret or selection range read when the AI assist opens, used by the next insert and reset to
    /// null after it; null means append at the end.
    /// </summary>
    private int? _aiAssistSelectionStart;
    private int? _aiAssistSelectionEnd;
    private IJSObjectReference? _inputModule;
    /// <summary>
    /// Set once the JS selection tracker is attached to the inline input, so OnAfterRenderAsync
    /// attaches it only once; it stays false after a failure so a later render retries.
    /// </summary>
    private bool _aiAssistSelectionTracked;
    /// <summary>
    /// Checked by timer callbacks, which run off the render thread, so a debounced update firing
    /// after disposal does nothing.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Local open state of the adaptive popover; toggled by the trigger and overwritten by the
    /// popover's OpenChanged.
    /// </summary>
    private bool _adaptivePopoverOpen;

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = null!;

    [Parameter]
    public string Value { get; set; } = "";

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    /// <summary>
    /// Input type (text, email, password, etc.)
    /// </summary>
    [Parameter]
    public TextFieldType Type { get; set; } = TextFieldType.Text;

    /// <summary>
    /// Input styling appearance
    /// </summary>
    [Parameter]
    public SxInputAppearance Appearance { get; set; } = SxInputAppearance.Outline;

    /// <summary>
    /// Control shape.
    /// </summary>
    [Parameter]
    public SxInputShape Shape { get; set; } = SxInputShape.Rounded;

    /// <summary>
    /// Compact mode - reduced padding
    /// </summary>
    [Parameter]
    public bool Compact { get; set; }

    /// <summary>
    /// Render as an Adaptive input with a small button and popover.
    /// </summary>
    [Parameter]
    public bool Adaptive { get; set; }

    /// <summary>
    /// Optional icon name for the Adaptive trigger button.
    /// </summary>
    [Parameter]
    public string? AdaptiveIcon { get; set; }

    /// <summary>
    /// Accessible label for the Adaptive trigger when the input has no visible label.
    /// </summary>
    [Parameter]
    public string AdaptiveTriggerAriaLabel { get; set; } = "Open input";

    /// <summary>
    /// Hide border - inner input only
    /// </summary>
    [Parameter]
    public bool Borderless { get; set; }

    /// <summary>
    /// Show clear button when has value
    /// </summary>
    [Parameter]
    public bool Clearable { get; set; }

    /// <summary>
    /// Callback when clear button is clicked
    /// </summary>
    [Parameter]
    public EventCallback OnClear { get; set; }

    /// <summary>
    /// Inherit shared control settings from an ancestor NavBar.
    /// </summary>
    [Parameter]
    public bool UseAmbientControlContext { get; set; } = true;

    /// <summary>
    /// Enables an AI text composer assist trigger inside this input.
    /// </summary>
    [Parameter]
    public bool AiAssistEnabled { get; set; } = true;

    /// <summary>
    /// Callback invoked after assist text is inserted into the input value.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnAiAssistInserted { get; set; }

    /// <summary>
    /// Accessible label for the AI assist trigger.
    /// </summary>
    [Parameter]
    public string AiAssistAriaLabel { get; set; } = "Open AI input assistant";

    /// <summary>
    /// Label displayed on the input
    /// </summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// Custom template for rendering the input label.
    /// </summary>
    [Parameter]
    public RenderFragment? LabelTemplate { get; set; }

    /// <summary>
    /// When true with a Label, renders the label as a floating label that
    /// animates from placeholder position to above the input on focus.
    /// </summary>
    [Parameter]
    public bool FloatingLabel { get; set; }

    /// <summary>
    /// Placeholder text
    /// </summary>
    [Parameter]
    public string Placeholder { get; set; } = "";

    /// <summary>
    /// Makes input read-only
    /// </summary>
    [Parameter]
    public bool ReadOnly { get; set; }

    /// <summary>
    /// Makes input required
    /// </summary>
    [Parameter]
    public bool Required { get; set; }

    /// <summary>
    /// Maximum character length
    /// </summary>
    [Parameter]
    public int? MaxLength { get; set; }

    /// <summary>
    /// Minimum character length
    /// </summary>
    [Parameter]
    public int? MinLength { get; set; }

    /// <summary>
    /// Autocomplete hint
    /// </summary>
    [Parameter]
    public string? AutoComplete { get; set; }

    /// <summary>
    /// Indicates if this input should automatically receive keyboard focus when the page loads
    /// </summary>
    [Parameter]
    public bool Autofocus { get; set; }

    /// <summary>
    /// Enables browser spell check for the native text field.
    /// </summary>
    [Parameter]
    public bool? Spellcheck { get; set; }

    /// <summary>
    /// Accessible label when a visible label is not associated with the native input.
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// Passthrough for native text input size hint.
    /// </summary>
    [Parameter]
    public int? Size { get; set; }

    /// <summary>
    /// Icon name for start position
    /// </summary>
    [Parameter]
    public string? IconStart { get; set; }

    /// <summary>
    /// Icon name for end position
    /// </summary>
    [Parameter]
    public string? IconEnd { get; set; }

    /// <summary>
    /// Custom icon content at start
    /// </summary>
    [Parameter]
    public RenderFragment? IconStartContent { get; set; }

    /// <summary>
    /// Custom icon content at end
    /// </summary>
    [Parameter]
    public RenderFragment? IconEndContent { get; set; }

    /// <summary>
    /// Icon style
    /// </summary>
    [Parameter]
    public IconStyle IconStyle { get; set; } = IconStyle.Regular;

    /// <summary>
    /// Update bound value on input event rather than change
    /// </summary>
    [Parameter]
    public bool Immediate { get; set; }

    /// <summary>
    /// Throttle delay in ms for immediate updates
    /// </summary>
    [Parameter]
    public int ImmediateDelay { get; set; } = 0;

    /// <summary>
    /// Callback when input receives focus
    /// </summary>
    [Parameter]
    public EventCallback<FocusEventArgs> OnFocus { get; set; }

    /// <summary>
    /// Callback when input loses focus
    /// </summary>
    [Parameter]
    public EventCallback<FocusEventArgs> OnBlur { get; set; }

    /// <summary>
    /// Callback on input (each keystroke)
    /// </summary>
    [Parameter]
    public EventCallback<ChangeEventArgs> OnInput { get; set; }

    /// <summary>
    /// Callback on key down
    /// </summary>
    [Parameter]
    public EventCallback<KeyboardEventArgs> OnKeyDown { get; set; }

    /// <summary>
    /// Supplied by an ancestor NavBar; when present and UseAmbientControlContext is true it can
    /// force adaptive and compact mode and replaces the input shape and trigger size and shape.
    /// </summary>
    [CascadingParameter]
    private SxNavBarControlContext? NavBarControlContext { get; set; }

    /// <summary>
    /// Returns a no-delegate callback unless Immediate is set or OnInput has a handler, so in the
    /// plain case HandleInput does no work per keystroke and only the change event updates Value.
    /// </summary>
    private EventCallback<ChangeEventArgs> InputCallback => Immediate || OnInput.HasDelegate
        ? EventCallback.Factory.Create<ChangeEventArgs>(this, HandleInput)
        : default;

    private bool HasStartIcon => IconStartContent != null || !string.IsNullOrEmpty(IconStart);

    /// <summary>
    /// The clear-button part repeats the exact condition used in RenderInputBox; if one changes
    /// without the other the has-end-content class stops matching what is drawn.
    /// </summary>
    private bool HasEndContent => IconEndContent != null
        || !string.IsNullOrEmpty(IconEnd)
        || ShouldShowAiAssist
        || (Clearable && !string.IsNullOrEmpty(Value) && !IsDisabled && !ReadOnly && IconEndContent == null && string.IsNullOrEmpty(IconEnd));

    /// <summary>
    /// The assist shows only for text-like types and only while the field is editable; for example
    /// a Password or Number input never gets it.
    /// </summary>
    private bool ShouldShowAiAssist => AiAssistEnabled && SupportsAiAssist && !IsDisabled && !ReadOnly;

    private bool SupportsAiAssist => Type is TextFieldType.Text
        or TextFieldType.Email
        or TextFieldType.Tel
        or TextFieldType.Url
        or TextFieldType.Search;

    /// <summary>
    /// Adaptive and compact are OR'd with the ambient context, so a NavBar can switch them on but
    /// never off.
    /// </summary>
    private bool EffectiveAdaptive => Adaptive || (UseAmbientControlContext && NavBarControlContext?.AdaptiveControls == true);

    private bool EffectiveCompact => Compact || (UseAmbientControlContext && NavBarControlContext?.IsCompact == true);

    /// <summary>
    /// Unlike compact and adaptive, the ambient shape fully replaces the Shape parameter whenever a
    /// NavBar context is present, even if Shape was set explicitly.
    /// </summary>
    private SxInputShape EffectiveShape => UseAmbientControlContext && NavBarControlContext != null
        ? NavBarControlContext.InputShape
        : Shape;

    private string GetIconColorKey() => SxIconColorKey.From(Label, Placeholder, Title, Id, IconStart, IconEnd, Type, AriaLabel);

    /// <summary>
    /// Builds the group's class list from the enum names in lower case, for example Appearance
    /// Outline with shape Capsule yields "sx-input--outline sx-input--shape-capsule"; null entries
    /// are passed for switched-off modifiers.
    /// </summary>
    private string GetGroupClass() => CombineClass(
        "sx-input-group",
        IsDisabled ? "sx-is-disabled" : null,
        !string.IsNullOrEmpty(Value) ? "has-value" : null,
        FloatingLabel ? "is-floating" : null,
        $"sx-input--{Appearance.ToString().ToLower()}",
        $"sx-input--shape-{EffectiveShape.ToString().ToLower()}",
        EffectiveCompact ? "sx-input--compact" : null,
        EffectiveAdaptive ? "sx-input--adaptive" : null,
        _adaptivePopoverOpen ? "sx-input--adaptive-open" : null,
        Borderless ? "sx-input--borderless" : null,
        HasStartIcon ? "sx-input--has-start-icon" : null,
        HasEndContent ? "sx-input--has-end-content" : null);

    private string GetInputWrapperClass(bool adaptivePopover) => CombineClass(
        "sx-input-wrapper",
        adaptivePopover ? "sx-input-wrapper--adaptive-popover" : null);

    /// <summary>
    /// The popover copy appends "-adaptive" so the two inputs rendered in adaptive mode never share
    /// an id, for example "name" and "name-adaptive".
    /// </summary>
    private string GetInputId(bool adaptivePopover)
    {
        var inputId = string.IsNullOrWhiteSpace(Id) ? _generatedInputId : Id;
        return adaptivePopover ? $"{inputId}-adaptive" : inputId;
    }

    /// <summary>
    /// Falls back from AriaLabel to Label; a null result leaves the aria-label attribute off the
    /// input entirely.
    /// </summary>
    private string? GetInputAriaLabel() => string.IsNullOrWhiteSpace(AriaLabel) ? ((!string.IsNullOrWhiteSpace(Label)) ? Label : null) : AriaLabel;

    private ControlSize GetAdaptiveTriggerSize()
    {
        // Inside a NavBar the trigger takes the context's control size, otherwise Small when
        // compact and Medium when not.
        return UseAmbientControlContext && NavBarControlContext is not null
            ? NavBarControlContext.ControlSize
            : EffectiveCompact ? ControlSize.Small : ControlSize.Medium;
    }

    private ButtonShape GetAdaptiveTriggerShape()
    {
        // Maps the input shape to the nearest button shape: Square stays Square, Capsule becomes
        // Circular and every other shape becomes Rounded.
        return UseAmbientControlContext && NavBarControlContext is not null
            ? NavBarControlContext.ControlShape
            : EffectiveShape switch
            {
                SxInputShape.Square => ButtonShape.Square,
                SxInputShape.Capsule => ButtonShape.Circular,
                _ => ButtonShape.Rounded
            };
    }

    /// <summary>
    /// Icon precedence is AdaptiveIcon, then IconStart, then "magnifying-glass" for Search inputs
    /// and "keyboard" for every other type.
    /// </summary>
    private string GetAdaptiveIcon() => string.IsNullOrWhiteSpace(AdaptiveIcon)
        ? (string.IsNullOrWhiteSpace(IconStart) ? (Type == TextFieldType.Search ? "magnifying-glass" : "keyboard") : IconStart)
        : AdaptiveIcon;

    /// <summary>
    /// Label precedence for the icon-only trigger is AriaLabel, then Placeholder, then
    /// AdaptiveTriggerAriaLabel; the visible Label is not used here.
    /// </summary>
    private string GetAdaptiveTriggerLabel() => string.IsNullOrWhiteSpace(AriaLabel)
        ? (string.IsNullOrWhiteSpace(Placeholder) ? AdaptiveTriggerAriaLabel : Placeholder)
        : AriaLabel;

    /// <summary>
    /// Flips the popover state and forces a re-render through InvokeAsync; a disabled input ignores
    /// the click and keeps its current state.
    /// </summary>
    private async Task ToggleAdaptivePopoverAsync()
    {
        if (IsDisabled)
        {
            return;
        }

        _adaptivePopoverOpen = !_adaptivePopoverOpen;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Only records the popover's reported state so the next render passes the same Open value back
    /// instead of reopening or closing it again.
    /// </summary>
    private Task HandleAdaptivePopoverOpenChanged(bool open)
    {
        _adaptivePopoverOpen = open;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sequence numbers are fixed constants per call site so the renderer can diff branches; gaps
    /// between them are harmless, but each must stay unique and must not be computed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", GetGroupClass());
        builder.AddAttribute(2, "style", CombineStyle());
        builder.AddAttribute(3, "title", Title);
        builder.AddMultipleAttributes(4, AdditionalAttributes);

        // A LabelTemplate replaces the standard label, but the floating label below is drawn on
        // its own condition, so a LabelTemplate plus FloatingLabel with Label renders both.
        if (LabelTemplate is not null)
        {
            builder.AddContent(6, LabelTemplate);
        }
        else if (!string.IsNullOrEmpty(Label) && !FloatingLabel)
        {
            builder.OpenElement(7, "label");
            builder.AddAttribute(8, "class", "sx-input-label");
            // Both label forms point at the inline input's id, so clicking a label focuses the
            // inline field and not the popover copy.
            builder.AddAttribute(9, "for", GetInputId(adaptivePopover: false));
            builder.AddContent(11, Label);
            builder.CloseElement();
        }

        if (FloatingLabel && !string.IsNullOrEmpty(Label))
        {
            builder.OpenElement(12, "label");
            builder.AddAttribute(13, "class", "sx-input-label-floating");
            builder.AddAttribute(14, "for", GetInputId(adaptivePopover: false));
            builder.AddContent(16, Label);
            builder.CloseElement();
        }

        // Everything inside the group is wrapped in a named cascading value so descendant icons
        // can read the color key; IsFixed is false so they re-render when the key's inputs change.
        builder.OpenComponent<CascadingValue<string>>(17);
        builder.AddComponentParameter(18, nameof(CascadingValue<string>.Name), "SxIconColorKey");
        builder.AddComponentParameter(19, nameof(CascadingValue<string>.Value), GetIconColorKey());
        builder.AddComponentParameter(20, nameof(CascadingValue<string>.IsFixed), false);
        builder.AddComponentParameter(21, nameof(CascadingValue<string>.ChildContent), (RenderFragment)(content =>
        {
            // Adaptive mode draws the inline field, a trigger button and a popover holding a
            // second input box; the non-adaptive branch draws just the inline box.
            if (EffectiveAdaptive)
            {
                content.OpenElement(22, "div");
                content.AddAttribute(23, "class", "sx-input-adaptive-shell");

                content.OpenElement(25, "div");
                content.AddAttribute(26, "class", "sx-input-adaptive-field");
                content.AddContent(28, RenderInputBox(adaptivePopover: false));
                content.CloseElement();

                content.OpenElement(30, "div");
                content.AddAttribute(31, "id", _adaptiveTriggerAnchorId);
                content.AddAttribute(32, "class", "sx-input-adaptive-trigger");
                content.OpenComponent<SxButton>(34);
                content.AddComponentParameter(35, nameof(SxButton.Appearance), ButtonAppearance.Stealth);
                content.AddComponentParameter(36, nameof(SxButton.Shape), GetAdaptiveTriggerShape());
                content.AddComponentParameter(37, nameof(SxButton.Size), GetAdaptiveTriggerSize());
                content.AddComponentParameter(38, nameof(SxButton.IconStart), GetAdaptiveIcon());
                content.AddComponentParameter(39, nameof(SxButton.IconOnly), true);
                content.AddComponentParameter(40, nameof(SxButton.AriaLabel), GetAdaptiveTriggerLabel());
                content.AddComponentParameter(41, nameof(SxButton.Disabled), IsDisabled);
                content.AddComponentParameter(42, nameof(SxButton.UseAmbientControlContext), UseAmbientControlContext);
                // The trigger flips the local open flag rather than reading the popover, so open
                // state lives in this component and is passed down on every render.
                content.AddComponentParameter(43, nameof(SxButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAdaptivePopoverAsync));
                content.CloseComponent();
                content.CloseElement();

                content.OpenComponent<SxPopover>(45);
                content.AddComponentParameter(46, nameof(SxPopover.AnchorId), _adaptiveTriggerAnchorId);
                content.AddComponentParameter(47, nameof(SxPopover.Open), _adaptivePopoverOpen);
                content.AddComponentParameter(48, nameof(SxPopover.OpenChanged), EventCallback.Factory.Create<bool>(this, HandleAdaptivePopoverOpenChanged));
                content.AddComponentParameter(49, nameof(SxPopover.Position), TooltipPosition.Bottom);
                content.AddComponentParameter(50, nameof(SxPopover.PopoverClass), "sx-popover--input-adaptive");
                content.AddComponentParameter(51, nameof(SxPopover.NoPadding), true);
                // Both Open and OpenChanged are supplied, so the popover reports its own closing
                // back through HandleAdaptivePopoverOpenChanged.
                content.AddComponentParameter(52, nameof(SxPopover.SafeSurfaceMode), SxSafeSurfaceMode.Enabled);
                content.AddComponentParameter(53, nameof(SxPopover.ChildContent), (RenderFragment)(popover =>
                {
                    popover.OpenElement(54, "div");
                    popover.AddAttribute(55, "class", "sx-input-adaptive-popover");
                    popover.AddContent(57, RenderInputBox(adaptivePopover: true));
                    popover.CloseElement();
                }));
                content.CloseComponent();

                content.CloseElement(); // shell
            }
            else
            {
                content.AddContent(58, RenderInputBox(adaptivePopover: false));
            }
        }));
        builder.CloseComponent();

        builder.CloseElement(); // group
    }

    /// <summary>
    /// Draws one input box; called twice in adaptive mode, with adaptivePopover telling the copies
    /// apart by id, element reference and which extras they get.
    /// </summary>
    private RenderFragment RenderInputBox(bool adaptivePopover) => builder =>
    {
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", GetInputWrapperClass(adaptivePopover));

        if (IconStartContent is not null)
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "sx-input-icon-start");
            builder.AddContent(65, IconStartContent);
            builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(IconStart))
        {
            builder.OpenComponent<SxIcon>(66);
            builder.AddComponentParameter(67, nameof(SxIcon.Name), IconStart);
            builder.AddComponentParameter(68, nameof(SxIcon.IconStyle), IconStyle);
            builder.AddComponentParameter(69, nameof(SxIcon.Class), "sx-input-icon-start");
            builder.CloseComponent();
        }

        if (adaptivePopover)
        {
            // The popover copy omits autofocus, accesskey and tabindex, which the inline input
            // carries, so these apply only to the inline input.
            builder.OpenElement(70, "input");
            builder.AddAttribute(71, "type", Type.ToString().ToLower());
            builder.AddAttribute(72, "id", GetInputId(adaptivePopover: true));
            builder.AddAttribute(73, "class", "sx-input");
            // The placeholder is blanked under a floating label because the label itself sits in
            // the placeholder position until focus.
            builder.AddAttribute(74, "placeholder", FloatingLabel ? "" : Placeholder);
            builder.AddAttribute(75, "value", Value);
            // Blazor omits boolean attributes that are false and attributes whose value is null,
            // so unset MaxLength, MinLength, Size or AutoComplete add nothing to the element.
            builder.AddAttribute(76, "disabled", IsDisabled);
            builder.AddAttribute(77, "readonly", ReadOnly);
            builder.AddAttribute(78, "required", Required);
            builder.AddAttribute(79, "maxlength", MaxLength);
            builder.AddAttribute(80, "minlength", MinLength);
            builder.AddAttribute(81, "size", Size);
            builder.AddAttribute(82, "autocomplete", AutoComplete);
            // Spellcheck becomes "true" or "false" as text; when it is null the attribute is left
            // out and the browser default applies.
            builder.AddAttribute(83, "spellcheck", Spellcheck?.ToString().ToLower());
            builder.AddAttribute(84, "aria-label", GetInputAriaLabel());
            builder.AddAttribute(85, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, InputCallback));
            builder.AddAttribute(86, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleChange));
            builder.AddAttribute(87, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
            builder.AddAttribute(88, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, HandleFocus));
            builder.AddAttribute(89, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, HandleBlur));
            builder.AddElementReferenceCapture(91, value => _adaptiveInputElement = value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(92, "input");
            builder.AddAttribute(93, "type", Type.ToString().ToLower());
            builder.AddAttribute(94, "id", GetInputId(adaptivePopover: false));
            builder.AddAttribute(95, "class", "sx-input");
            builder.AddAttribute(96, "placeholder", FloatingLabel ? "" : Placeholder);
            builder.AddAttribute(97, "value", Value);
            builder.AddAttribute(98, "disabled", IsDisabled);
            builder.AddAttribute(99, "readonly", ReadOnly);
            builder.AddAttribute(100, "required", Required);
            builder.AddAttribute(101, "maxlength", MaxLength);
            builder.AddAttribute(102, "minlength", MinLength);
            builder.AddAttribute(103, "size", Size);
            builder.AddAttribute(104, "autocomplete", AutoComplete);
            builder.AddAttribute(105, "autofocus", Autofocus);
            builder.AddAttribute(106, "spellcheck", Spellcheck?.ToString().ToLower());
            builder.AddAttribute(107, "accesskey", AccessKey);
            builder.AddAttribute(108, "tabindex", TabIndex);
            builder.AddAttribute(109, "aria-label", GetInputAriaLabel());
            builder.AddAttribute(110, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, InputCallback));
            builder.AddAttribute(111, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleChange));
            builder.AddAttribute(112, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
            builder.AddAttribute(113, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, HandleFocus));
            builder.AddAttribute(114, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, HandleBlur));
            builder.AddElementReferenceCapture(116, value => _inputElement = value);
            builder.CloseElement();
        }

        if (IconEndContent is not null)
        {
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "sx-input-icon-end");
            builder.AddContent(120, IconEndContent);
            builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(IconEnd))
        {
            builder.OpenComponent<SxIcon>(121);
            builder.AddComponentParameter(122, nameof(SxIcon.Name), IconEnd);
            builder.AddComponentParameter(123, nameof(SxIcon.IconStyle), IconStyle);
            builder.AddComponentParameter(124, nameof(SxIcon.Class), "sx-input-icon-end");
            builder.CloseComponent();
        }

        // The AI assist is attached only to the inline box, since its selection capture and insert
        // both read the inline element.
        if (!adaptivePopover && ShouldShowAiAssist)
        {
            builder.OpenComponent<SxAiTextInsertAssist>(125);
            builder.AddComponentParameter(126, nameof(SxAiTextInsertAssist.Class), "sx-input-ai-assist");
            builder.AddComponentParameter(127, nameof(SxAiTextInsertAssist.TriggerAriaLabel), AiAssistAriaLabel);
            // OnOpening records the caret before the assist panel takes focus, and
            // OnInsertRequested later uses that range to place the generated text.
            builder.AddComponentParameter(128, nameof(SxAiTextInsertAssist.OnOpening), EventCallback.Factory.Create(this, CaptureAiAssistSelectionAsync));
            builder.AddComponentParameter(129, nameof(SxAiTextInsertAssist.OnInsertRequested), EventCallback.Factory.Create<string>(this, InsertAiAssistTextAsync));
            builder.CloseComponent();
        }

        // Clear button
        if (Clearable && !string.IsNullOrEmpty(Value) && !IsDisabled && !ReadOnly && IconEndContent == null && string.IsNullOrEmpty(IconEnd))
        {
            builder.OpenElement(130, "span");
            builder.AddAttribute(131, "class", "sx-input-clear-btn");
            builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClear));
            // Stops the click from bubbling so the clear action does not also trigger click
            // handlers on ancestors.
            builder.AddEventStopPropagationAttribute(133, "onclick", true);
            builder.OpenComponent<SxIcon>(135);
            builder.AddComponentParameter(136, nameof(SxIcon.Name), "xmark");
            builder.AddComponentParameter(137, nameof(SxIcon.Class), "sx-input-clear-icon");
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement(); // wrapper
    };

    /// <summary>
    /// OnInput runs first with the raw event, before Value is updated; the Immediate path then
    /// pushes the typed text to the binding.
    /// </summary>
    private async Task HandleInput(ChangeEventArgs e)
    {
        if (OnInput.HasDelegate)
        {
            await OnInput.InvokeAsync(e);
        }

        if (Immediate)
        {
            // Captured per keystroke so each timer callback carries the text from the moment it
            // was scheduled.
            var newValue = e.Value?.ToString();
            if (ImmediateDelay > 0)
            {
                // Disposing the previous timer before scheduling a new one makes this a debounce:
                // with delay 300 and keystrokes at 0 and 100 ms, only the second value is pushed,
                // at about 400 ms.
                _throttleTimer?.Dispose();
                _throttleTimer = new Timer(_ =>
                {
                    if (_disposed)
                        return;

                    // The timer fires on a thread-pool thread, so the update is marshalled through
                    // InvokeAsync; disposal is checked again because the component can be disposed
                    // before the dispatched work runs.
                    _ = InvokeAsync(async () =>
                    {
                        if (_disposed)
                            return;

                        Value = newValue;
                        await ValueChanged.InvokeAsync(Value);
                    });
                }, null, ImmediateDelay, Timeout.Infinite);
            }
            else
            {
                Value = newValue;
                await ValueChanged.InvokeAsync(Value);
            }
        }
    }

    /// <summary>
    /// With Immediate the value was already pushed on input, so change is ignored there to avoid
    /// raising ValueChanged twice for the same text.
    /// </summary>
    private async Task HandleChange(ChangeEventArgs e)
    {
        if (!Immediate)
        {
            Value = e.Value?.ToString();
            await ValueChanged.InvokeAsync(Value);
        }
    }

    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        if (OnKeyDown.HasDelegate)
        {
            await OnKeyDown.InvokeAsync(e);
        }
    }

    private async Task HandleFocus(FocusEventArgs e)
    {
        if (OnFocus.HasDelegate)
        {
            await OnFocus.InvokeAsync(e);
        }
    }

    private async Task HandleBlur(FocusEventArgs e)
    {
        if (OnBlur.HasDelegate)
        {
            await OnBlur.InvokeAsync(e);
        }
    }

    /// <summary>
    /// ValueChanged is raised with the empty string before OnClear, so OnClear handlers already see
    /// the cleared binding.
    /// </summary>
    private async Task HandleClear()
    {
        Value = "";
        await ValueChanged.InvokeAsync(Value);

        if (OnClear.HasDelegate)
        {
            await OnClear.InvokeAsync();
        }
    }

    /// <summary>
    /// Reads the current selection from the inline input through the JS module; a result with fewer
    /// than two entries leaves any previously stored range in place, while a JS or interop failure
    /// clears it so the insert appends.
    /// </summary>
    private async Task CaptureAiAssistSelectionAsync()
    {
        try
        {
            await EnsureInputModuleAsync();
            var selection = await _inputModule!.InvokeAsync<int[]?>("getSelectionRange", _inputElement);
            if (selection is { Length: >= 2 })
            {
                _aiAssistSelectionStart = selection[0];
                _aiAssistSelectionEnd = selection[1];
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or JSException or JSDisconnectedException)
        {
            _aiAssistSelectionStart = null;
            _aiAssistSelectionEnd = null;
        }
    }

    /// <summary>
    /// Blank or whitespace-only text is dropped. The JS module does the insertion first, and any
    /// failure or null result falls back to the C# InsertTextAt with the same stored range.
    /// </summary>
    private async Task InsertAiAssistTextAsync(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        string? nextValue = null;
        try
        {
            await EnsureInputModuleAsync();
            nextValue = await _inputModule!.InvokeAsync<string>(
                "insertTextAt",
                _inputElement,
                text,
                Value,
                _aiAssistSelectionStart,
                _aiAssistSelectionEnd);
        }
        catch (Exception ex) when (ex is InvalidOperationException or JSException or JSDisconnectedException)
        {
            nextValue = null;
        }

        nextValue ??= InsertTextAt(Value, text, _aiAssistSelectionStart, _aiAssistSelectionEnd);
        Value = nextValue;
        // ValueChanged is raised before OnAiAssistInserted, and the stored range is cleared
        // afterwards so a later insert without a fresh capture appends at the end.
        await ValueChanged.InvokeAsync(Value);
        await OnAiAssistInserted.InvokeAsync(Value);

        _aiAssistSelectionStart = null;
        _aiAssistSelectionEnd = null;
    }

    /// <summary>
    /// Replaces the range [start, end) with text after clamping both ends, for example "hello
    /// world" with start 6, end 11 and text "there" gives "hello there".
    /// </summary>
    private static string InsertTextAt(string? currentValue, string text, int? start, int? end)
    {
        var source = currentValue ?? "";
        var length = source.Length;
        // A null start means append; a start past the end is clamped, so start 50 on a
        // 10-character value inserts at 10.
        var safeStart = start is null ? length : Math.Clamp(start.Value, 0, length);
        // End is clamped to at least start, so a reversed range such as start 8, end 3 becomes a
        // plain insertion at 8, and a null end inserts without replacing anything.
        var safeEnd = end is null ? safeStart : Math.Clamp(end.Value, safeStart, length);
        return source[..safeStart] + text + source[safeEnd..];
    }

    /// <summary>
    /// Focus the input element
    /// </summary>
    public async ValueTask FocusAsync()
    {
        // Focuses only the inline input, even when the adaptive popover copy is the one on screen.
        await _inputElement.FocusAsync();
    }

    /// <summary>
    /// Select the contents of the input element
    /// </summary>
    public async ValueTask SelectAsync()
    {
        // Loads the JS module on first use and then asks it to select the inline input's text.
        await EnsureInputModuleAsync();
        await _inputModule!.InvokeVoidAsync("selectText", _inputElement);
    }

    /// <summary>
    /// JS interop needs the rendered element, so module work waits for after-render; the agent hook
    /// is registered once with a setter that updates Value and raises ValueChanged, and a getter
    /// returning Value.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            TryRegisterAgentSettable(
                async v => { Value = v; await ValueChanged.InvokeAsync(v); },
                () => Value,
                "sx-input");
        }

        // Checked on every render, so if the assist becomes visible later (for example ReadOnly
        // turning false) tracking starts then; after a failure the flag stays false and the next
        // render tries again.
        if (ShouldShowAiAssist && !_aiAssistSelectionTracked)
        {
            try
            {
                await EnsureInputModuleAsync();

                if (_inputModule is not null)
                {
                    await _inputModule.InvokeVoidAsync("trackSelection", _inputElement);
                    _aiAssistSelectionTracked = true;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or JSException or JSDisconnectedException)
            {
                _aiAssistSelectionTracked = false;
            }
        }
    }

    private async ValueTask EnsureInputModuleAsync()
    {
        // The module is imported from the library's static content path on first need and cached
        // for the component's lifetime.
        _inputModule ??= await JSRuntime.InvokeAsync<IJSObjectReference>("import", "/_content/BrinoRex.Blazor/js/sx-input.js");
    }

    /// <summary>
    /// Sets _disposed before disposing the timer so a callback already in flight returns without
    /// touching Value.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _throttleTimer?.Dispose();
        _throttleTimer = null;
        DisposeAgentSettable();
    }

    /// <summary>
    /// Runs the synchronous cleanup first, then releases the JS module if one was ever loaded;
    /// interop failures during release are swallowed, and the field is nulled so a second call
    /// returns early.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Dispose();

        if (_inputModule is null)
        {
            return;
        }

        try
        {
            await _inputModule.DisposeAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or JSException or JSDisconnectedException)
        {
            // The module reference can already be invalid if the circuit disconnects first.
        }

        _inputModule = null;
    }
}

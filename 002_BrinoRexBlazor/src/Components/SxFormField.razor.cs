/*
 * Lays out a labelled form control: an optional label row with a required marker, a wrapper for
 * the caller's control, and an optional area for description and error text. BuildContext derives
 * the control, label, description and error ids from one base id. It passes them, together with
 * the invalid and required flags, both as the ChildContent argument and as a cascading value, so
 * the inner control can refer to the label and messages by id. Each render rebuilds the context
 * from the current parameters, so ids and flags follow parameter changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

public class SxFormField : SxComponentBase
{
    /// <summary>
    /// Fallback base id, used only when Id is blank. It stays fixed for the component's lifetime,
    /// so generated ids are stable across renders.
    /// </summary>
    private readonly string _generatedId = $"sx-form-field-{Guid.NewGuid():N}";

    [Parameter] public string? Label { get; set; }

    [Parameter] public RenderFragment? LabelTemplate { get; set; }

    [Parameter] public string? Description { get; set; }

    [Parameter] public RenderFragment? DescriptionTemplate { get; set; }

    [Parameter] public string? ErrorText { get; set; }

    [Parameter] public RenderFragment? ErrorTemplate { get; set; }

    [Parameter] public string? ControlId { get; set; }

    [Parameter] public LabelPosition Position { get; set; }

    [Parameter] public bool Required { get; set; }

    [Parameter] public bool ShowRequiredIndicator { get; set; } = true;

    [Parameter] public string? RequiredText { get; set; }

    [Parameter] public bool Invalid { get; set; }

    [Parameter] public RenderFragment<SxFormFieldContext>? ChildContent { get; set; }

    [Inject] private BrinoRex.Core.IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>
    /// Wherever both are given, a template takes precedence over text. Whitespace-only text counts
    /// as absent.
    /// </summary>
    private bool HasLabel => LabelTemplate is not null || !string.IsNullOrWhiteSpace(Label);

    private bool HasDescription => DescriptionTemplate is not null || !string.IsNullOrWhiteSpace(Description);

    private bool HasError => ErrorTemplate is not null || !string.IsNullOrWhiteSpace(ErrorText);

    /// <summary>
    /// Any error content marks the field invalid, even when Invalid is false.
    /// </summary>
    private bool EffectiveInvalid => Invalid || HasError;

    private bool HasMeta => HasDescription || HasError;

    private string EffectiveBaseId => string.IsNullOrWhiteSpace(Id) ? _generatedId : Id;

    /// <summary>
    /// With Id "email" and no ControlId this yields "email-control". With both blank it becomes the
    /// generated id plus "-control".
    /// </summary>
    private string EffectiveControlId => string.IsNullOrWhiteSpace(ControlId) ? $"{EffectiveBaseId}-control" : ControlId;

    /// <summary>
    /// Only null falls back to the localized text, so an empty RequiredText is used as is.
    /// </summary>
    private string EffectiveRequiredText => RequiredText ?? L["FormField.Required"];

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The context is built once per render, so the label, the message ids and the child's
        // context all share the same values.
        var fieldContext = BuildContext();

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", GetRootClass());
        __builder.AddAttribute(3, "style", CombineStyle());
        __builder.AddAttribute(4, "title", Title);
        __builder.AddMultipleAttributes(5, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(AdditionalAttributes));
        __builder.AddAttribute(6, "brinorex-blazor");

        if (HasLabel)
        {
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "sx-form-field__label-row");
            __builder.AddAttribute(9, "brinorex-blazor");

            __builder.OpenElement(10, "label");
            __builder.AddAttribute(11, "id", fieldContext.LabelId);
            __builder.AddAttribute(12, "class", "sx-form-field__label");
            // The for attribute points at the control id, which the child control must use for
            // this label to target it.
            __builder.AddAttribute(13, "for", fieldContext.ControlId);
            __builder.AddAttribute(14, "brinorex-blazor");
            if (LabelTemplate is not null)
            {
                __builder.AddContent(15, LabelTemplate);
            }
            else
            {
                __builder.AddContent(16, Label);
            }

            // The asterisk needs both flags. Required on its own still adds the required root
            // class.
            if (Required && ShowRequiredIndicator)
            {
                __builder.OpenElement(17, "span");
                __builder.AddAttribute(18, "class", "sx-form-field__required");
                __builder.AddAttribute(19, "aria-label", EffectiveRequiredText);
                __builder.AddAttribute(20, "title", EffectiveRequiredText);
                __builder.AddAttribute(21, "brinorex-blazor");
                __builder.AddContent(22, "*");
                __builder.CloseElement();
            }

            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.OpenElement(23, "div");
        __builder.AddAttribute(24, "class", "sx-form-field__control");
        __builder.AddAttribute(25, "brinorex-blazor");
        // With no ChildContent the control wrapper is still rendered, but empty.
        if (ChildContent is not null)
        {
            __builder.OpenComponent<CascadingValue<SxFormFieldContext>>(26);
            __builder.AddAttribute(27, "Value", fieldContext);
            // The value is not fixed, so descendants that consume the context re-render when a new
            // context is cascaded.
            __builder.AddAttribute(28, "IsFixed", false);
            __builder.AddAttribute(29, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.AddContent(30, ChildContent(fieldContext));
            }));
            __builder.CloseComponent();
        }
        __builder.CloseElement();

        if (HasMeta)
        {
            __builder.OpenElement(31, "div");
            __builder.AddAttribute(32, "class", "sx-form-field__meta");
            __builder.AddAttribute(33, "brinorex-blazor");

            if (HasDescription)
            {
                __builder.OpenElement(34, "div");
                __builder.AddAttribute(35, "id", fieldContext.DescriptionId);
                __builder.AddAttribute(36, "class", "sx-form-field__description");
                __builder.AddAttribute(37, "brinorex-blazor");
                if (DescriptionTemplate is not null)
                {
                    __builder.AddContent(38, DescriptionTemplate);
                }
                else
                {
                    __builder.AddContent(39, Description);
                }
                __builder.CloseElement();
            }

            if (HasError)
            {
                __builder.OpenElement(40, "div");
                __builder.AddAttribute(41, "id", fieldContext.ErrorId);
                __builder.AddAttribute(42, "class", "sx-form-field__error");
                __builder.AddAttribute(43, "brinorex-blazor");
                if (ErrorTemplate is not null)
                {
                    __builder.AddContent(44, ErrorTemplate);
                }
                else
                {
                    __builder.AddContent(45, ErrorText);
                }
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    private string GetRootClass()
    {
        var positionClass = $"sx-form-field--{Position.ToString().ToLowerInvariant()}";
        // The position class uses the lowercased enum member name, so a member called Top gives
        // "sx-form-field--top". Flags that are off contribute null parts to CombineClass.
        return CombineClass("sx-form-field", positionClass, Required ? "sx-form-field--required" : null, EffectiveInvalid ? "sx-form-field--invalid" : null, IsDisabled ? "sx-is-disabled" : null);
    }

    private SxFormFieldContext BuildContext()
    {
        var labelId = HasLabel ? $"{EffectiveBaseId}-label" : null;
        var descriptionId = HasDescription ? $"{EffectiveBaseId}-description" : null;
        var errorId = HasError ? $"{EffectiveBaseId}-error" : null;
        // Only ids that are present are joined. Description and error together give
        // "email-description email-error", and neither gives an empty string, which is turned into
        // null below.
        var describedBy = string.Join(" ", new[] { descriptionId, errorId }.Where(id => !string.IsNullOrWhiteSpace(id)));

        // Label is passed as plain text even when LabelTemplate renders the visible label.
        return new SxFormFieldContext(
            EffectiveControlId,
            labelId,
            descriptionId,
            errorId,
            string.IsNullOrWhiteSpace(describedBy) ? null : describedBy,
            EffectiveInvalid,
            Required,
            Label);
    }
}

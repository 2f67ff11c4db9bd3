/*
 * Renders a text field between optional minus and plus buttons and keeps a generic numeric Value
 * in sync with it. Typed text goes through TryParse, on each input event when Immediate is set and
 * otherwise on change. The buttons and the ArrowUp/ArrowDown keys go through AdjustValue, which
 * reads the current value and Step as double, adds or subtracts one step, clamps to Min and Max,
 * and converts back to TValue. Each successful path ends in UpdateValue, which stores the value
 * and raises ValueChanged. The field width, the element id and the accessible names come from
 * Size, Min, Max, Step, Id, AriaLabel and Label, with English text used when no translation
 * exists.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Globalization;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A Standard NumberInput Component with Spark Design System styling.
/// </summary>
public class SxNumberInput<TValue> : SxComponentBase
{
    /// <summary>
    /// Fallback id used when Id is blank. It is fixed when the instance is created, so the label's
    /// for attribute and the input's id stay matched across renders.
    /// </summary>
    private readonly string _generatedNumberInputId = $"sx-number-input-{Guid.NewGuid():N}";
    [Inject] private BrinoRex.Core.IBrinoRexLocalizer L { get; set; } = null!;

    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

    /// <summary>
    /// Filled by the capture in BuildRenderTree, so FocusAsync can only reach the element after the
    /// first render.
    /// </summary>
    private ElementReference _inputElement;

    #region Parameter

    /// <summary>
    /// The current value.
    /// </summary>
    [Parameter]
    public TValue? Value { get; set; }

    /// <summary>
    /// Callback for value changes.
    /// </summary>
    [Parameter]
    public EventCallback<TValue?> ValueChanged { get; set; }

    /// <summary>
    /// The step size for increment/decrement.
    /// </summary>
    [Parameter]
    public string Step { get; set; } = "1";

    /// <summary>
    /// The label of the input.
    /// </summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// Spark visual appearance.
    /// </summary>
    [Parameter]
    public SxInputAppearance Appearance { get; set; } = SxInputAppearance.Outline;

    /// <summary>
    /// Spark shape.
    /// </summary>
    [Parameter]
    public SxInputShape Shape { get; set; } = SxInputShape.Rounded;

    /// <summary>
    /// Compact mode for dense layout.
    /// </summary>
    [Parameter]
    public bool Compact { get; set; }

    /// <summary>
    /// Borderless mode — removes border, shadow, and background for use inside cards.
    /// </summary>
    [Parameter]
    public bool Borderless { get; set; }

    /// <summary>
    /// Enable immediate value change on input.
    /// </summary>
    [Parameter]
    public bool Immediate { get; set; }

    /// <summary>
    /// Delay in milliseconds for debouncing value change.
    /// </summary>
    [Parameter]
    public int ImmediateDelay { get; set; }

    /// <summary>
    /// Placeholder text.
    /// </summary>
    [Parameter]
    public string? Placeholder { get; set; }

    /// <summary>
    /// Whether the input is read-only.
    /// </summary>
    [Parameter]
    public bool ReadOnly { get; set; }

    /// <summary>
    /// Whether the input is required.
    /// </summary>
    [Parameter]
    public bool Required { get; set; }

    /// <summary>
    /// Whether to autofocus the input.
    /// </summary>
    [Parameter]
    public bool Autofocus { get; set; }

    /// <summary>
    /// Focus callback.
    /// </summary>
    [Parameter]
    public EventCallback<FocusEventArgs> OnFocus { get; set; }

    /// <summary>
    /// Blur callback.
    /// </summary>
    [Parameter]
    public EventCallback<FocusEventArgs> OnBlur { get; set; }

    /// <summary>
    /// Optional accessible name for the inner text field.
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// Visual width of the input field (character count). Null = auto-computed from Min/Max/Step.
    /// </summary>
    [Parameter]
    public int? Size { get; set; }

    /// <summary>
    /// Hide step buttons.
    /// </summary>
    [Parameter]
    public bool HideStep { get; set; }

    /// <summary>
    /// Minimum value.
    /// </summary>
    [Parameter]
    public string? Min { get; set; }

    /// <summary>
    /// Maximum value.
    /// </summary>
    [Parameter]
    public string? Max { get; set; }

    #endregion

    /// <summary>
    /// Sequence numbers are fixed literals, so the diff can match each element across renders even
    /// when Label or HideStep adds or drops a branch.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", GetGroupClass());
        builder.AddAttribute(2, "style", CombineStyle());
        builder.AddAttribute(3, "title", Title);
        builder.AddMultipleAttributes(4, AdditionalAttributes);
        builder.AddAttribute(5, "brinorex-blazor");

        if (!string.IsNullOrEmpty(Label))
        {
            builder.OpenElement(6, "label");
            builder.AddAttribute(7, "class", "sx-number-label");
            builder.AddAttribute(8, "for", NumberInputId);
            builder.AddAttribute(9, "brinorex-blazor");
            builder.AddContent(10, Label);
            builder.CloseElement();
        }

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "sx-number-wrapper");
        builder.AddAttribute(13, "brinorex-blazor");

        // HideStep removes both buttons, but HandleKeyDown still steps the value with the arrow
        // keys.
        if (!HideStep)
        {
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "class", "sx-number-step sx-number-step-down");
            builder.AddAttribute(17, "aria-label", GetStepAriaLabel(-1));
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Decrement));
            // The button is disabled only through IsDisabled. With ReadOnly it stays clickable,
            // but Decrement returns before changing anything.
            builder.AddAttribute(19, "disabled", IsDisabled);
            builder.AddAttribute(20, "brinorex-blazor");
            builder.OpenComponent<SxIcon>(21);
            builder.AddComponentParameter(22, "Name", "minus");
            builder.AddComponentParameter(23, "Size", IconSize.Size12);
            builder.AddComponentParameter(24, "ColorKey", GetStepIconColorKey("minus"));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(25, "input");
        // A plain text field, so typed text reaches TryParse unchanged and the culture and comma
        // rules are decided there.
        builder.AddAttribute(26, "type", "text");
        builder.AddAttribute(27, "id", NumberInputId);
        builder.AddAttribute(28, "class", "sx-number-field");
        // Rendered with the invariant culture, the same culture TryParse reads with, so the text
        // round-trips under a comma-decimal culture too.
        builder.AddAttribute(29, "value", FormatValue(Value));
        builder.AddAttribute(30, "placeholder", Placeholder);
        builder.AddAttribute(31, "size", GetEffectiveSize());
        builder.AddAttribute(32, "min", Min);
        builder.AddAttribute(33, "max", Max);
        builder.AddAttribute(34, "step", Step);
        builder.AddAttribute(35, "disabled", IsDisabled);
        builder.AddAttribute(36, "readonly", ReadOnly);
        builder.AddAttribute(37, "required", Required);
        builder.AddAttribute(38, "autofocus", Autofocus);
        builder.AddAttribute(39, "accesskey", AccessKey);
        builder.AddAttribute(40, "tabindex", TabIndex);
        builder.AddAttribute(41, "aria-label", GetNumberInputAriaLabel());
        // Both oninput and onchange are wired, and Immediate decides which one commits, so each
        // edit commits a value only once.
        builder.AddAttribute(42, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleInput));
        builder.AddAttribute(43, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleChange));
        builder.AddAttribute(44, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
        builder.AddAttribute(45, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, HandleFocus));
        builder.AddAttribute(46, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, HandleBlur));
        builder.AddAttribute(47, "brinorex-blazor");
        builder.AddElementReferenceCapture(48, element => _inputElement = element);
        builder.CloseElement();

        if (!HideStep)
        {
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "type", "button");
            builder.AddAttribute(51, "class", "sx-number-step sx-number-step-up");
            builder.AddAttribute(52, "aria-label", GetStepAriaLabel(1));
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Increment));
            builder.AddAttribute(54, "disabled", IsDisabled);
            builder.AddAttribute(55, "brinorex-blazor");
            builder.OpenComponent<SxIcon>(56);
            builder.AddComponentParameter(57, "Name", "plus");
            builder.AddComponentParameter(58, "Size", IconSize.Size12);
            builder.AddComponentParameter(59, "ColorKey", GetStepIconColorKey("plus"));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Id wins when it has non-whitespace text; otherwise the generated id is used.
    /// </summary>
    private string NumberInputId
        => string.IsNullOrWhiteSpace(Id) ? _generatedNumberInputId : Id;

    /// <summary>
    /// AriaLabel wins, then Label. With neither, null is returned and Blazor omits the aria-label
    /// attribute.
    /// </summary>
    private string? GetNumberInputAriaLabel()
        => string.IsNullOrWhiteSpace(AriaLabel)
            ? (string.IsNullOrWhiteSpace(Label) ? null : Label)
            : AriaLabel;

    /// <summary>
    /// The sign of direction picks the wording. With Label "Quantity" and no translation, the up
    /// button reads "Increase Quantity".
    /// </summary>
    private string GetStepAriaLabel(int direction)
    {
        var label = GetNumberInputAriaLabel();
        var isIncrease = direction > 0;

        if (!string.IsNullOrWhiteSpace(label))
        {
            return LocalizedFormat(
                isIncrease ? "SxNumberInput.IncreaseNamed" : "SxNumberInput.DecreaseNamed",
                isIncrease ? "Increase {0}" : "Decrease {0}",
                label);
        }

        return LocalizedText(
            isIncrease ? "SxNumberInput.Increase" : "SxNumberInput.Decrease",
            isIncrease ? "Increase" : "Decrease");
    }

    /// <summary>
    /// A localizer result equal to the key itself is treated as a missing entry, and the English
    /// fallback is used instead.
    /// </summary>
    private string LocalizedText(string key, string fallback)
    {
        var value = L[key];
        return string.Equals(value, key, StringComparison.Ordinal) ? fallback : value;
    }

    /// <summary>
    /// Same rule as LocalizedText, except the fallback is formatted in the current culture. For
    /// example, "Decrease {0}" with "Amount" gives "Decrease Amount".
    /// </summary>
    private string LocalizedFormat(string key, string fallback, params object[] args)
    {
        var value = L[key, args];
        return string.Equals(value, key, StringComparison.Ordinal)
            ? string.Format(CultureInfo.CurrentCulture, fallback, args)
            : value;
    }

    private string GetStepIconColorKey(string iconName)
        => SxIconColorKey.From(Label, Placeholder, Title, AriaLabel, Id, iconName);

    /// <summary>
    /// The enum names are lowercased into modifier classes, so Outline and Rounded give
    /// "sx-number--outline" and "sx-number--shape-rounded".
    /// </summary>
    private string GetGroupClass() => CombineClass(
        "sx-number-group",
        IsDisabled ? "sx-is-disabled" : null,
        $"sx-number--{Appearance.ToString().ToLower()}",
        $"sx-number--shape-{Shape.ToString().ToLower()}",
        Compact ? "sx-number--compact" : null,
        Borderless ? "sx-number--borderless" : null
    );

    private int GetEffectiveSize()
    {
        // Only a positive Size is used as given. Null, zero or a negative value falls through to
        // the computed width.
        if (Size is > 0)
        {
            return Size.Value;
        }

        return ComputeAutoSize();
    }

    /// <summary>
    /// Computes a reasonable input width from the configured Min, Max, and Step.
    /// Uses the longer of (Min, Max) character length plus decimal places implied by Step.
    /// </summary>
    private int ComputeAutoSize()
    {
        var decimals = 0;
        // The decimal count comes from the invariant text of Step. For "0.25", the dot is at index
        // 1 in a 4-character string, giving 2 decimals. A Step of 0 or an unparsable Step leaves 0
        // decimals.
        if (double.TryParse(Step, NumberStyles.Any, CultureInfo.InvariantCulture, out var step) && step != 0)
        {
            var digits = step.ToString(CultureInfo.InvariantCulture);
            var dotIdx = digits.IndexOf('.');
            if (dotIdx >= 0)
            {
                decimals = digits.Length - dotIdx - 1;
            }
        }

        // With Min "-100", Max "1000" and Step "0.5", the text is "-100.0" and "1000.0", both 6
        // characters, so the size is 6.
        var minWidth = 0;
        if (double.TryParse(Min, NumberStyles.Any, CultureInfo.InvariantCulture, out var minVal))
        {
            minWidth = Math.Max(minWidth, FormatForWidth(minVal, decimals).Length);
        }

        if (double.TryParse(Max, NumberStyles.Any, CultureInfo.InvariantCulture, out var maxVal))
        {
            minWidth = Math.Max(minWidth, FormatForWidth(maxVal, decimals).Length);
        }

        // Three is the floor, so with no parsable Min or Max the field is 3 characters wide.
        return Math.Max(minWidth, 3);
    }

    /// <summary>
    /// "F" pads to the step's decimal count. "0" rounds to a whole number, so 99.6 counts as "100",
    /// 3 characters.
    /// </summary>
    private static string FormatForWidth(double value, int decimals)
        => decimals > 0
            ? value.ToString($"F{decimals}", CultureInfo.InvariantCulture)
            : value.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// IFormattable values are written with the invariant culture, so 1.5 becomes "1.5" and never
    /// "1,5". A null value gives null.
    /// </summary>
    private static string? FormatValue(TValue? value)
        => value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString();

    private async Task Increment()
    {
        // Disabled or read-only fields ignore the button click.
        if (IsDisabled || ReadOnly)
        {
            return;
        }

        await AdjustValue(1);
    }

    private async Task Decrement()
    {
        if (IsDisabled || ReadOnly)
        {
            return;
        }

        await AdjustValue(-1);
    }

    private async Task AdjustValue(int direction)
    {
        // Like ComputeAutoSize, these parses use the invariant culture. A null or non-numeric
        // Value makes stepping do nothing rather than start from zero.
        if (double.TryParse(FormatValue(Value), NumberStyles.Any, CultureInfo.InvariantCulture, out var current)
            && double.TryParse(Step, NumberStyles.Any, CultureInfo.InvariantCulture, out var step))
        {
            // For example, current 9.8 stepped up by 0.5 gives 10.3. A Max of "10" then brings it
            // down to 10.
            var newVal = current + (direction * step);

            // Clamp
            if (double.TryParse(Min, NumberStyles.Any, CultureInfo.InvariantCulture, out var min))
            {
                // Min is applied first and Max last, so when Min exceeds Max the result ends at
                // Max.
                newVal = Math.Max(min, newVal);
            }

            if (double.TryParse(Max, NumberStyles.Any, CultureInfo.InvariantCulture, out var max))
            {
                newVal = Math.Min(max, newVal);
            }

            // Convert back to TValue
            if (TryConvertToValue(newVal, out var converted))
            {
                // When conversion to TValue fails, the step is dropped and Value stays as it was.
                await UpdateValue(converted);
            }
        }
    }

    private static bool TryConvertToValue(double newVal, out TValue? result)
    {
        try
        {
            // Convert.ChangeType cannot target Nullable<T>, so int? is converted as int.
            var targetType = Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue);
            // For integer TValue, the double is rounded to the nearest even integer on ties, so
            // 3.5 becomes 4 and 2.5 becomes 2.
            result = (TValue)Convert.ChangeType(newVal, targetType, CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
        {
            // Only cast, format and overflow failures are caught here; for example, a value beyond
            // the int range fails with an overflow. Any other exception propagates to the caller.
            result = default;
            return false;
        }
    }

    private async Task HandleInput(ChangeEventArgs e)
    {
        if (Immediate)
        {
            // When Immediate is set, every keystroke that parses commits a value.
            await ProcessChange(e.Value?.ToString());
        }
    }

    private async Task HandleChange(ChangeEventArgs e)
    {
        if (!Immediate)
        {
            // When Immediate is not set, the value commits only on the browser change event, such
            // as on blur.
            await ProcessChange(e.Value?.ToString());
        }
    }

    private async Task ProcessChange(string? text)
    {
        // When parsing fails, no value is stored and no callback is raised.
        if (TryParse(text, out var result))
        {
            await UpdateValue(result);
        }
    }

    /// <summary>
    /// Value is set locally before the callback, so the next render shows the new value even if the
    /// parent does not bind it.
    /// </summary>
    private async Task UpdateValue(TValue? newValue)
    {
        Value = newValue;
        await ValueChanged.InvokeAsync(Value);
    }

    private bool TryParse(string? text, out TValue? result)
    {
        try
        {
            // Empty text counts as success and yields default: null for a nullable TValue, or 0
            // for int.
            if (string.IsNullOrEmpty(text))
            {
                result = default;
                return true;
            }

            var targetType = Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue);
            // Parsed with the invariant culture, where a comma only groups thousands; a comma is
            // refused, so "1,5" fails for numeric types instead of reading as 15.
            if (text.Contains(','))
            {
                // Returning false here keeps Value as it was.
                result = default;
                return false;
            }

            // With a string source, ChangeType parses for the target type. "1.5" into int throws
            // and is caught below, and the catch takes any exception.
            result = (TValue)Convert.ChangeType(text, targetType, CultureInfo.InvariantCulture);
            return true;
        }
        catch
        {
            result = default;
            return false;
        }
    }

    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        if (IsDisabled || ReadOnly)
        {
            return;
        }

        // Keys other than the two arrows do nothing here.
        switch (e.Key)
        {
            case "ArrowUp":
                await AdjustValue(1);
                break;
            case "ArrowDown":
                await AdjustValue(-1);
                break;
        }
    }

    private async Task HandleFocus(FocusEventArgs e)
    {
        // Focus and blur are forwarded only when the parent supplied a handler.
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
    /// Moves focus to the inner input element.
    /// </summary>
    public async ValueTask FocusAsync() => await _inputElement.FocusAsync();
}

/*
 * Renders a text input that applies a character mask: typed or bound text is reduced to the raw
 * characters the mask tokens accept, then expanded again into display text with the mask's literal
 * characters and, optionally, prompt characters. OnParametersSet derives the display and outgoing
 * value from Value. The input and change handlers run ExtractRaw then FormatDisplay and pass the
 * result to CommitValueAsync, which raises ValueChanged with either the raw or the formatted text
 * depending on ValueMode. With Immediate on, values commit on input, optionally after a delay that
 * each keystroke restarts; otherwise they commit on change. The input sits inside an SxFormField
 * that supplies the id, label and description wiring, and a registration made after the first
 * render lets outside callers read and set the current value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Text;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Keeps two strings in step: _displayValue is what the input shows and _currentValue is what
/// ValueChanged last carried or what Value implies; both are rebuilt from a raw string except on
/// clear, which empties them.
/// </summary>
public class SxMaskedInput : SxComponentBase, IDisposable
{
    /// <summary>
    /// Generated once per instance, with the Guid in N format (32 hex digits, no hyphens), so the
    /// input id and its label wiring stay the same across renders when Id is blank.
    /// </summary>
    private readonly string _fallbackControlId = $"sx-masked-input-{Guid.NewGuid():N}";
    private ElementReference _inputElement;
    private string _displayValue = "";
    private string _currentValue = "";
    /// <summary>
    /// One-shot delay timer used in Immediate mode when ImmediateDelay is above zero; replaced on
    /// each input and disposed on clear and on Dispose.
    /// </summary>
    private System.Threading.Timer? _throttleTimer;
    /// <summary>
    /// Set by Dispose and checked twice by the timer callback, once on the timer thread and again
    /// after marshalling through InvokeAsync, so a late tick commits nothing after disposal.
    /// </summary>
    private bool _disposed;

    [Parameter] public string? Value { get; set; } = "";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public string? Mask { get; set; }
    /// <summary>
    /// Raw binds Value as the unmasked characters; any other mode binds the formatted display text,
    /// which OnParametersSet parses back through ExtractRaw.
    /// </summary>
    [Parameter] public SxMaskedInputValueMode ValueMode { get; set; }
    [Parameter] public bool ShowPrompt { get; set; }
    [Parameter] public char PromptChar { get; set; } = '_';
    [Parameter] public string? FieldId { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public RenderFragment? LabelTemplate { get; set; }
    [Parameter] public string? Description { get; set; }
    [Parameter] public RenderFragment? DescriptionTemplate { get; set; }
    [Parameter] public string? ErrorText { get; set; }
    [Parameter] public RenderFragment? ErrorTemplate { get; set; }
    [Parameter] public LabelPosition Position { get; set; }
    [Parameter] public bool Invalid { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public SxInputAppearance Appearance { get; set; }
    [Parameter] public SxInputShape Shape { get; set; }
    [Parameter] public bool Compact { get; set; }
    [Parameter] public bool Borderless { get; set; }
    [Parameter] public bool Clearable { get; set; }
    [Parameter] public string? ClearButtonAriaLabel { get; set; }
    [Parameter] public string? IconStart { get; set; }
    [Parameter] public string? IconEnd { get; set; }
    [Parameter] public RenderFragment? IconStartContent { get; set; }
    [Parameter] public RenderFragment? IconEndContent { get; set; }
    [Parameter] public string? Name { get; set; }
    [Parameter] public string? AutoComplete { get; set; }
    [Parameter] public string? InputMode { get; set; }
    [Parameter] public string? Pattern { get; set; }
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public bool Required { get; set; }
    [Parameter] public bool Autofocus { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public int? Size { get; set; }
    [Parameter] public int? MaxLength { get; set; }
    [Parameter] public IconStyle IconStyle { get; set; } = IconStyle.Regular;
    [Parameter] public bool Immediate { get; set; }
    /// <summary>
    /// Milliseconds to wait after the last input before committing in Immediate mode; zero or less
    /// commits on every input.
    /// </summary>
    [Parameter] public int ImmediateDelay { get; set; }
    [Parameter] public EventCallback<ChangeEventArgs> OnInput { get; set; }
    [Parameter] public EventCallback<FocusEventArgs> OnFocus { get; set; }
    [Parameter] public EventCallback<FocusEventArgs> OnBlur { get; set; }
    [Parameter] public EventCallback<KeyboardEventArgs> OnKeyDown { get; set; }
    [Parameter] public EventCallback OnClear { get; set; }

    /// <summary>
    /// HandleInput is bound only when something needs per-keystroke work, an Immediate commit or an
    /// OnInput listener; otherwise the default callback has no delegate and values reach the parent
    /// through onchange alone.
    /// </summary>
    private EventCallback<ChangeEventArgs> InputCallback =>
        Immediate || OnInput.HasDelegate
            ? EventCallback.Factory.Create<ChangeEventArgs>(this, HandleInput)
            : default;

    private string EffectiveControlId => string.IsNullOrWhiteSpace(Id) ? _fallbackControlId : Id!;
    /// <summary>
    /// An explicit MaxLength wins; otherwise ShowPrompt sets no limit, and without prompts the
    /// limit is the mask's display length, e.g. 5 for the mask "AA-00".
    /// </summary>
    private int? EffectiveMaxLength => MaxLength ?? (ShowPrompt ? null : GetMaskDisplayLength());
    private string? ClearButtonAriaLabelText => ClearButtonAriaLabel ?? L["MaskedInput.Clear"];
    private bool HasValue => !string.IsNullOrEmpty(_displayValue);
    /// <summary>
    /// Needs Clearable, some displayed text and an editable control; it also makes HasEndContent
    /// true so the wrapper gets the has-end class.
    /// </summary>
    private bool ShouldShowClear => Clearable && HasValue && !IsDisabled && !ReadOnly;
    private bool EffectiveInvalid => Invalid || !string.IsNullOrWhiteSpace(ErrorText) || ErrorTemplate is not null;

    [Inject] private BrinoRex.Core.IBrinoRexLocalizer L { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Field-level parameters go to SxFormField, and the input is rendered inside its
        // ChildContent, whose SxFormFieldContext carries the control id, label id, described-by
        // ids and invalid state copied onto the input.
        builder.OpenComponent<SxFormField>(0);
        builder.AddComponentParameter(1, "Id", FieldId);
        builder.AddComponentParameter(2, "Class", GetFieldClass());
        builder.AddComponentParameter(3, "Style", Style);
        builder.AddComponentParameter(4, "Title", Title);
        builder.AddComponentParameter(5, "TextSelection", TextSelection);
        builder.AddComponentParameter(6, "Disabled", Disabled);
        builder.AddComponentParameter(7, "Loading", Loading);
        builder.AddComponentParameter(8, "Label", Label);
        builder.AddComponentParameter(9, "LabelTemplate", LabelTemplate);
        builder.AddComponentParameter(10, "Description", Description);
        builder.AddComponentParameter(11, "DescriptionTemplate", DescriptionTemplate);
        builder.AddComponentParameter(12, "ErrorText", ErrorText);
        builder.AddComponentParameter(13, "ErrorTemplate", ErrorTemplate);
        builder.AddComponentParameter(14, "ControlId", EffectiveControlId);
        builder.AddComponentParameter(15, "Position", Position);
        builder.AddComponentParameter(16, "Required", Required);
        builder.AddComponentParameter(17, "Invalid", Invalid);
        builder.AddComponentParameter(18, "AdditionalAttributes", AdditionalAttributes);
        builder.AddComponentParameter(19, "ChildContent", (RenderFragment<SxFormFieldContext>)(formField => content =>
        {
            content.OpenElement(20, "div");
            content.AddAttribute(21, "class", GetWrapperClass());
            content.AddAttribute(22, "brinorex-blazor");

            // Custom start content takes precedence over a named IconStart; at most one of them
            // renders.
            if (IconStartContent is not null)
            {
                content.OpenElement(23, "div");
                content.AddAttribute(24, "class", "sx-masked-input__icon sx-masked-input__icon-start");
                content.AddAttribute(25, "brinorex-blazor");
                content.AddContent(26, IconStartContent);
                content.CloseElement();
            }
            else if (!string.IsNullOrWhiteSpace(IconStart))
            {
                content.OpenComponent<SxIcon>(27);
                content.AddComponentParameter(28, "Name", IconStart);
                content.AddComponentParameter(29, "IconStyle", IconStyle);
                content.AddComponentParameter(30, "Class", "sx-masked-input__icon sx-masked-input__icon-start");
                content.AddComponentParameter(31, "ColorKey", GetIconColorKey(IconStart));
                content.CloseComponent();
            }

            content.OpenElement(32, "input");
            content.AddAttribute(33, "type", "text");
            content.AddAttribute(34, "id", formField.ControlId);
            content.AddAttribute(35, "class", "sx-masked-input__input");
            // The input shows _displayValue, so each re-render replaces the browser's text with
            // the masked formatting.
            content.AddAttribute(36, "value", _displayValue);
            content.AddAttribute(37, "placeholder", Placeholder);
            content.AddAttribute(38, "name", Name);
            content.AddAttribute(39, "autocomplete", AutoComplete);
            content.AddAttribute(40, "inputmode", InputMode);
            content.AddAttribute(41, "pattern", Pattern);
            content.AddAttribute(42, "size", (object?)Size);
            content.AddAttribute(43, "maxlength", (object?)EffectiveMaxLength);
            content.AddAttribute(44, "disabled", IsDisabled);
            content.AddAttribute(45, "readonly", ReadOnly);
            content.AddAttribute(46, "required", Required);
            content.AddAttribute(47, "autofocus", Autofocus);
            content.AddAttribute(48, "accesskey", AccessKey);
            content.AddAttribute(49, "tabindex", (object?)TabIndex);
            content.AddAttribute(50, "aria-label", AriaLabel);
            // Points at the form field's label only when no AriaLabel is given, so the two are
            // never both set.
            content.AddAttribute(51, "aria-labelledby", string.IsNullOrWhiteSpace(AriaLabel) ? formField.LabelId : null);
            content.AddAttribute(52, "aria-describedby", formField.DescribedBy);
            content.AddAttribute(53, "aria-invalid", formField.Invalid ? "true" : null);
            content.AddAttribute(54, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, InputCallback));
            // Always bound, but HandleChange commits only outside Immediate mode, so each edit is
            // committed through a single path.
            content.AddAttribute(55, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleChange));
            content.AddAttribute(56, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
            content.AddAttribute(57, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, HandleFocus));
            content.AddAttribute(58, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, HandleBlur));
            content.AddAttribute(59, "brinorex-blazor");
            // Captured for FocusAsync; the reference has no element until this input has rendered.
            content.AddElementReferenceCapture(60, value => _inputElement = value);
            content.CloseElement();

            // Custom end content takes precedence over a named IconEnd, as on the start side.
            if (IconEndContent is not null)
            {
                content.OpenElement(61, "div");
                content.AddAttribute(62, "class", "sx-masked-input__icon sx-masked-input__icon-end");
                content.AddAttribute(63, "brinorex-blazor");
                content.AddContent(64, IconEndContent);
                content.CloseElement();
            }
            else if (!string.IsNullOrWhiteSpace(IconEnd))
            {
                content.OpenComponent<SxIcon>(65);
                content.AddComponentParameter(66, "Name", IconEnd);
                content.AddComponentParameter(67, "IconStyle", IconStyle);
                content.AddComponentParameter(68, "Class", "sx-masked-input__icon sx-masked-input__icon-end");
                content.AddComponentParameter(69, "ColorKey", GetIconColorKey(IconEnd));
                content.CloseComponent();
            }

            if (ShouldShowClear)
            {
                content.OpenElement(70, "button");
                content.AddAttribute(71, "type", "button");
                content.AddAttribute(72, "class", "sx-masked-input__clear");
                content.AddAttribute(73, "aria-label", ClearButtonAriaLabelText);
                content.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClear));
                content.AddAttribute(75, "brinorex-blazor");
                content.OpenComponent<SxIcon>(76);
                content.AddComponentParameter(77, "Name", "xmark");
                content.AddComponentParameter(78, "Class", "sx-masked-input__clear-icon");
                content.AddComponentParameter(79, "ColorKey", GetIconColorKey("xmark"));
                content.CloseComponent();
                content.CloseElement();
            }

            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // Runs on every parameter update: Value is read as raw or formatted text per ValueMode,
        // reduced to raw characters and re-masked, so uncommitted typed text is replaced by the
        // parent's Value. Example: mask "(000) 000" in formatted mode with Value "1234" extracts
        // raw "1234" and displays "(123) 4".
        _displayValue = FormatDisplay(GetRawFromValue(Value));
        // Mirrors what CommitValueAsync would emit for the same raw text; the agent getter returns
        // this field.
        _currentValue = ValueMode == SxMaskedInputValueMode.Raw ? GetRawFromValue(Value) : _displayValue;
    }

    private string GetFieldClass()
    {
        return CombineClass(
            "sx-masked-input",
            EffectiveInvalid ? "sx-masked-input--invalid" : null);
    }

    private string GetWrapperClass()
    {
        return JoinClasses(
            "sx-masked-input__wrapper",
            "sx-masked-input--" + Appearance.ToString().ToLowerInvariant(),
            "sx-masked-input--shape-" + Shape.ToString().ToLowerInvariant(),
            Compact ? "sx-masked-input--compact" : null,
            Borderless ? "sx-masked-input--borderless" : null,
            HasStartContent ? "sx-masked-input--has-start" : null,
            HasEndContent ? "sx-masked-input--has-end" : null,
            EffectiveInvalid ? "sx-masked-input__wrapper--invalid" : null);
    }

    private static string JoinClasses(params string?[] classes)
    {
        // Drops null and whitespace-only entries so optional modifiers leave no double spaces.
        return string.Join(" ", classes.Where(cls => !string.IsNullOrWhiteSpace(cls)));
    }

    private bool HasStartContent => IconStartContent is not null || !string.IsNullOrWhiteSpace(IconStart);
    private bool HasEndContent => IconEndContent is not null || !string.IsNullOrWhiteSpace(IconEnd) || ShouldShowClear;

    private string GetIconColorKey(string? icon)
    {
        // The key is computed by SxIconColorKey.From from the component's descriptive text
        // together with the icon name.
        return SxIconColorKey.From(Label, Placeholder, Title, AriaLabel, Id, Mask, icon);
    }

    private async Task HandleInput(ChangeEventArgs e)
    {
        // OnInput receives the browser's unmasked event before any formatting is applied.
        if (OnInput.HasDelegate)
        {
            await OnInput.InvokeAsync(e);
        }
        // The display is reformatted on every input even when nothing is committed, so the next
        // render shows the masked text.
        var raw = ExtractRaw(e.Value?.ToString());
        _displayValue = FormatDisplay(raw);

        if (Immediate)
        {
            if (ImmediateDelay > 0)
            {
                // Disposing the previous timer restarts the delay, so during a burst of typing
                // only the snapshot from the last input commits, once ImmediateDelay milliseconds
                // pass without another.
                _throttleTimer?.Dispose();
                var rawSnapshot = raw;
                // The one-shot timer fires on a thread-pool thread and Timeout.Infinite stops it
                // repeating; InvokeAsync moves the commit onto the component's dispatcher.
                _throttleTimer = new System.Threading.Timer(_ => { if (_disposed) return; _ = InvokeAsync(async () => { if (_disposed) return; await CommitValueAsync(rawSnapshot); }); }, null, ImmediateDelay, Timeout.Infinite);
            }
            else
            {
                await CommitValueAsync(raw);
            }
        }
    }

    private async Task HandleChange(ChangeEventArgs e)
    {
        // In Immediate mode the input handler has already committed, so change is ignored to avoid
        // a second ValueChanged.
        if (!Immediate)
        {
            var raw = ExtractRaw(e.Value?.ToString());
            _displayValue = FormatDisplay(raw);
            await CommitValueAsync(raw);
        }
    }

    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        if (OnKeyDown.HasDelegate) await OnKeyDown.InvokeAsync(e);
    }

    private async Task HandleFocus(FocusEventArgs e)
    {
        if (OnFocus.HasDelegate) await OnFocus.InvokeAsync(e);
    }

    private async Task HandleBlur(FocusEventArgs e)
    {
        if (OnBlur.HasDelegate) await OnBlur.InvokeAsync(e);
    }

    private async Task HandleClear()
    {
        // Cancels any pending delayed commit so it cannot restore the old text after the clear.
        _throttleTimer?.Dispose();
        _displayValue = "";
        _currentValue = "";
        // An empty string is sent whatever the ValueMode, even where ShowPrompt would format an
        // empty value as a prompt pattern.
        await ValueChanged.InvokeAsync(_currentValue);
        if (OnClear.HasDelegate)
        {
            await OnClear.InvokeAsync();
        }
    }

    /// <summary>
    /// Registered for outside callers; the text may be raw or formatted, since ExtractRaw keeps
    /// only characters the mask's tokens accept in order.
    /// </summary>
    private async ValueTask SetAgentValueAsync(string value)
    {
        var raw = ExtractRaw(value);
        _displayValue = FormatDisplay(raw);
        await CommitValueAsync(raw);
    }

    /// <summary>
    /// Shared commit step: re-masks the raw text and emits raw or display text per ValueMode, e.g.
    /// raw "123" with mask "(000) 000" emits "(123) " in formatted mode.
    /// </summary>
    private async Task CommitValueAsync(string raw)
    {
        _displayValue = FormatDisplay(raw);
        _currentValue = ValueMode == SxMaskedInputValueMode.Raw ? raw : _displayValue;
        await ValueChanged.InvokeAsync(_currentValue);
    }

    private string GetRawFromValue(string? value)
    {
        // In Raw mode Value is taken as it is; FormatDisplay later drops whatever the mask cannot
        // place.
        return ValueMode == SxMaskedInputValueMode.Raw ? value ?? "" : ExtractRaw(value);
    }

    private string ExtractRaw(string? text)
    {
        var input = text ?? "";
        if (string.IsNullOrEmpty(Mask)) return input;

        // Literals and escaped characters are excluded, so tokens lists only the positions that
        // hold data.
        var tokens = GetMaskTokens().ToArray();
        if (tokens.Length == 0) return input;

        var tokenIndex = 0;
        var raw = new StringBuilder();
        // Each character is matched against the next unfilled token; once every token is filled,
        // later characters are dropped, so raw text is never longer than the token count.
        foreach (var ch in input)
        {
            // Prompt placeholders shown in the display are not data.
            if (ShowPrompt && ch == PromptChar) continue;
            while (tokenIndex < tokens.Length)
            {
                var token = tokens[tokenIndex];
                if (Accepts(token, ch))
                {
                    raw.Append(ch);
                    tokenIndex++;
                    break;
                }
                // A required token that rejects the character keeps its place and the character is
                // discarded, which is how literals such as '(' are skipped; a rejecting optional
                // token is passed over and the next one tried. Example: mask "(000) 000" with
                // input "(12) 3" gives raw "123".
                if (!IsOptionalMaskToken(token)) break;
                tokenIndex++;
            }
        }

        return raw.ToString();
    }

    private string FormatDisplay(string? rawValue)
    {
        var raw = rawValue ?? "";
        if (string.IsNullOrEmpty(Mask)) return raw;

        var rawIndex = 0;
        var display = new StringBuilder();
        var escaped = false;

        // Walks the mask once, consuming raw characters in order; ShowPrompt fills unmatched token
        // positions with PromptChar, otherwise output stops at the first required token with no
        // matching raw character.
        foreach (var maskChar in Mask)
        {
            if (escaped)
            {
                // Unlike an unescaped literal, a leading escaped character is not shown before the
                // first raw character is placed unless ShowPrompt is on.
                if (ShowPrompt || (raw.Length > 0 && rawIndex > 0))
                {
                    display.Append(maskChar);
                }
                escaped = false;
                continue;
            }

            if (maskChar == '\\')
            {
                escaped = true;
                continue;
            }

            if (!IsMaskToken(maskChar))
            {
                // Shown with prompts, once data has started, or when nothing is displayed yet and
                // raw is not empty, so a leading '(' appears with the first digit. Literals after
                // the last placed character are still written until the next required token ends
                // the loop, e.g. raw "123" on "(000) 000" gives "(123) ".
                if (ShowPrompt || (raw.Length > 0 && rawIndex > 0) || (raw.Length > 0 && display.Length == 0))
                {
                    display.Append(maskChar);
                }
                continue;
            }

            // A raw character the token rejects is not consumed, so a later token may still accept
            // it.
            if (rawIndex < raw.Length && Accepts(maskChar, raw[rawIndex]))
            {
                display.Append(raw[rawIndex]);
                rawIndex++;
                continue;
            }

            // An unmatched optional token takes no raw character and shows a prompt only with
            // ShowPrompt.
            if (IsOptionalMaskToken(maskChar))
            {
                if (ShowPrompt)
                {
                    display.Append(PromptChar);
                }
                continue;
            }

            // With prompts every position is drawn, so empty raw text on "(000) 000" becomes
            // "(___) ___" with the default PromptChar.
            if (ShowPrompt)
            {
                display.Append(PromptChar);
                continue;
            }

            // Without prompts an unfilled required token ends formatting, and any remaining raw
            // characters are dropped.
            break;
        }

        return display.ToString();
    }

    /// <summary>
    /// Yields only token characters; a backslash and the character after it are skipped, so a token
    /// letter written after a backslash counts as a literal.
    /// </summary>
    private IEnumerable<char> GetMaskTokens()
    {
        if (string.IsNullOrEmpty(Mask)) yield break;

        var escaped = false;
        foreach (var maskChar in Mask)
        {
            if (escaped)
            {
                escaped = false;
                continue;
            }

            if (maskChar == '\\')
            {
                escaped = true;
                continue;
            }

            if (IsMaskToken(maskChar)) yield return maskChar;
        }
    }

    /// <summary>
    /// Counts each escaped character and each mask character, whether token or literal, as one
    /// display position. This is used as the default maxlength when ShowPrompt is off. Example: "(000) 000" has length 9.
    /// </summary>
    private int? GetMaskDisplayLength()
    {
        if (string.IsNullOrEmpty(Mask)) return null;

        var length = 0;
        var escaped = false;
        foreach (var maskChar in Mask)
        {
            if (escaped)
            {
                length++;
                escaped = false;
                continue;
            }

            // A trailing backslash with nothing after it adds nothing to the length.
            if (maskChar == '\\')
            {
                escaped = true;
                continue;
            }

            length++;
        }

        return length;
    }

    /// <summary>
    /// Token set: 0 and 9 take digits, ? and L letters, A and a letters or digits, * any
    /// non-control character; every other mask character is a literal.
    /// </summary>
    private static bool IsMaskToken(char maskChar)
    {
        return maskChar is '9' or '0' or '?' or 'a' or 'A' or 'L' or '*';
    }

    private static bool IsOptionalMaskToken(char maskChar)
    {
        // The optional forms 9, ? and a pair with the required 0, L and A, which must be filled
        // before formatting continues without prompts.
        return maskChar is '9' or '?' or 'a';
    }

    private static bool Accepts(char maskChar, char value)
    {
        return maskChar switch
        {
            '0' or '9' => char.IsDigit(value),
            '?' or 'L' => char.IsLetter(value),
            'A' or 'a' => char.IsLetterOrDigit(value),
            '*' => !char.IsControl(value),
            _ => false
        };
    }

    public async ValueTask FocusAsync() => await _inputElement.FocusAsync();

    protected override void OnAfterRender(bool firstRender)
    {
        // Registration happens once, after the first render; the getter reads _currentValue so
        // outside readers see the value in the bound ValueMode format.
        if (firstRender)
        {
            TryRegisterAgentSettable(SetAgentValueAsync, () => _currentValue, "sx-masked-input");
        }
    }

    public void Dispose()
    {
        // The flag is set before the timer is disposed so a callback already running or queued
        // sees it and skips the commit.
        _disposed = true;
        _throttleTimer?.Dispose();
        _throttleTimer = null;
        DisposeAgentSettable();
    }
}

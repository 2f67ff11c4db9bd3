/*
 * A Blazor component that edits a filter group made of an And/Or choice and a list of rules, where
 * each rule pairs a field key, an operator and one or two text values. BuildRenderTree draws the
 * header, one row per rule and a footer. Each control's handler changes the current group in
 * place, then calls NotifyChangedAsync, which raises ValueChanged and then OnFilterChanged with
 * that same instance. The current group is the bound Value, or a private group when none is bound.
 * A rule's operator choices come from its field's own list or a default set chosen by field type,
 * and the first choice is used whenever a rule is created or its field changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Core;

#pragma warning disable ASPEXP001

namespace BrinoRex.Blazor.Components;

public class SxDataFilter : SxComponentBase
{
    /// <summary>
    /// Group that holds the edits while no Value is bound; it lives as long as the component, so
    /// unbound edits persist across renders.
    /// </summary>
    private readonly SxDataFilterGroup _localValue = new();

    [Parameter]
    public IReadOnlyList<SxDataFilterField> Fields { get; set; }

    [Parameter]
    public SxDataFilterGroup? Value { get; set; }

    [Parameter]
    public EventCallback<SxDataFilterGroup?> ValueChanged { get; set; }

    /// <summary>
    /// Raised after ValueChanged on every change, with the same group instance.
    /// </summary>
    [Parameter]
    public EventCallback<SxDataFilterGroup?> OnFilterChanged { get; set; }

    [Parameter]
    public string? TitleText { get; set; }

    [Parameter]
    public string? EmptyText { get; set; }

    [Parameter]
    public string? AriaLabel { get; set; }

    [Parameter]
    public bool Compact { get; set; }

    /// <summary>
    /// Acted on in OnParametersSet, which adds a starting rule only when the group is empty and at
    /// least one field exists.
    /// </summary>
    [Parameter]
    public bool AutoAddFirstRule { get; set; }

    /// <summary>
    /// Defaults to true, which shows the clear button in the footer.
    /// </summary>
    [Parameter]
    public bool Clearable { get; set; } = true;

    [Inject]
    private IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>
    /// Every read and write goes through this property, so changes land in the bound group when
    /// there is one and in the private group otherwise.
    /// </summary>
    private SxDataFilterGroup EffectiveValue => Value ?? _localValue;

    private IReadOnlyList<SxDataFilterField> EffectiveFields => Fields ?? [];

    /// <summary>
    /// Fallback chain uses ?? only, so an empty but non-null AriaLabel or TitleText is kept rather
    /// than skipped.
    /// </summary>
    private string EffectiveAriaLabel =>
        AriaLabel
        ?? TitleText
        ?? L["DataFilter.Title"];

    private string EmptyTextValue =>
        EmptyText
        ?? L["DataFilter.Empty"];

    /// <summary>
    /// Runs on every parameter update, not just the first.
    /// </summary>
    protected override void OnParametersSet()
    {
        // The empty-rules check stops duplicate starting rules. If rules are cleared while this
        // flag is set, the next parameter update adds one back. The added rule is not reported
        // through the callbacks.
        if (AutoAddFirstRule && EffectiveValue.Rules.Count == 0 && EffectiveFields.Count > 0)
        {
            EffectiveValue.Rules.Add(CreateRule());
        }
    }

    /// <summary>
    /// Sequence numbers are fixed literals tied to each code position so the diff can match output
    /// between renders; the rule loop reuses the same numbers for every row.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var value = EffectiveValue;
        var fields = EffectiveFields;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetRootClass());
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddAttribute(5, "role", "group");
        builder.AddAttribute(6, "aria-label", EffectiveAriaLabel);
        builder.AddMultipleAttributes(7, AdditionalAttributes);
        // The same valueless marker attribute is added to every element this component renders.
        builder.AddAttribute(8, "brinorex-blazor");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "sx-data-filter__header");
        builder.AddAttribute(11, "brinorex-blazor");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "sx-data-filter__title");
        builder.AddAttribute(14, "brinorex-blazor");
        if (!string.IsNullOrWhiteSpace(TitleText))
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "brinorex-blazor");
            builder.AddContent(17, TitleText);
            builder.CloseElement();
        }
        builder.CloseElement();
        // Markup whitespace reproduces the spacing between sibling elements.
        builder.AddMarkupContent(18, "\n        ");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "sx-data-filter__logic");
        builder.AddAttribute(21, "role", "group");
        builder.AddAttribute(22, "aria-label", L["DataFilter.Logic"]);
        builder.AddAttribute(23, "brinorex-blazor");

        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "class", GetLogicButtonClass(SxDataFilterLogic.And));
        // Each button's lambda captures its own logic value, so one handler serves both buttons.
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLogic(SxDataFilterLogic.And)));
        builder.AddAttribute(28, "disabled", IsDisabled);
        builder.AddAttribute(29, "brinorex-blazor");
        builder.AddContent(30, L["DataFilter.And"]);
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n            ");

        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "class", GetLogicButtonClass(SxDataFilterLogic.Or));
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLogic(SxDataFilterLogic.Or)));
        builder.AddAttribute(36, "disabled", IsDisabled);
        builder.AddAttribute(37, "brinorex-blazor");
        builder.AddContent(38, L["DataFilter.Or"]);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n\n    ");

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "sx-data-filter__rules");
        builder.AddAttribute(42, "brinorex-blazor");
        // With no rules the list shows only the empty text; the footer still offers the add
        // button.
        if (value.Rules.Count == 0)
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "sx-data-filter__empty");
            builder.AddAttribute(45, "brinorex-blazor");
            builder.AddContent(46, EmptyTextValue);
            builder.CloseElement();
        }
        else
        {
            foreach (var rule in value.Rules)
            {
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "sx-data-filter__rule");
                builder.AddAttribute(49, "brinorex-blazor");
                // Keying rows by rule.Id keeps each DOM row tied to its rule, so removing a middle
                // rule does not move typed text or focus to the neighbouring row.
                builder.SetKey(rule.Id);

                builder.OpenElement(50, "select");
                builder.AddAttribute(51, "class", "sx-data-filter__select");
                builder.AddAttribute(52, "aria-label", L["DataFilter.Field"]);
                builder.AddAttribute(53, "value", rule.FieldKey);
                // A missing event value becomes a null field key, which later matches no field and
                // so gets the default text operator set.
                builder.AddAttribute(54, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => SetRuleField(rule, args.Value?.ToString())));
                builder.AddAttribute(55, "disabled", IsDisabled);
                builder.AddAttribute(56, "brinorex-blazor");
                foreach (var field in fields)
                {
                    builder.OpenElement(57, "option");
                    builder.AddAttribute(58, "value", field.Key);
                    builder.AddAttribute(59, "brinorex-blazor");
                    builder.AddContent(60, GetFieldLabel(field));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(61, "\n                    ");

                builder.OpenElement(62, "select");
                builder.AddAttribute(63, "class", "sx-data-filter__select");
                builder.AddAttribute(64, "aria-label", L["DataFilter.Operator"]);
                // The option values also use op.ToString(), and SetRuleOperator parses the chosen
                // value back with Enum.TryParse, so the enum names round-trip.
                builder.AddAttribute(65, "value", rule.Operator.ToString());
                builder.AddAttribute(66, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => SetRuleOperator(rule, args.Value?.ToString())));
                builder.AddAttribute(67, "disabled", IsDisabled);
                builder.AddAttribute(68, "brinorex-blazor");
                // Operators are looked up again on each render from the rule's current field key.
                foreach (var op in GetOperators(rule))
                {
                    builder.OpenElement(69, "option");
                    builder.AddAttribute(70, "value", op.ToString());
                    builder.AddAttribute(71, "brinorex-blazor");
                    builder.AddContent(72, GetOperatorLabel(op));
                    builder.CloseElement();
                }
                builder.CloseElement();

                // IsEmpty and IsNotEmpty take no value, so their rows get no input box.
                if (!IsValueLess(rule.Operator))
                {
                    builder.OpenElement(73, "input");
                    builder.AddAttribute(74, "class", "sx-data-filter__input");
                    builder.AddAttribute(75, "value", rule.Value);
                    builder.AddAttribute(76, "placeholder", L["DataFilter.Value"]);
                    builder.AddAttribute(77, "aria-label", L["DataFilter.Value"]);
                    // oninput fires on every keystroke, so each keystroke raises both change
                    // callbacks.
                    builder.AddAttribute(78, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => SetRuleValue(rule, args.Value?.ToString(), false)));
                    builder.AddAttribute(79, "disabled", IsDisabled);
                    builder.AddAttribute(80, "brinorex-blazor");
                    builder.CloseElement();
                }

                // Only Between shows the second input, which writes to SecondValue.
                if (rule.Operator == SxDataFilterOperator.Between)
                {
                    builder.OpenElement(81, "input");
                    builder.AddAttribute(82, "class", "sx-data-filter__input");
                    builder.AddAttribute(83, "value", rule.SecondValue);
                    builder.AddAttribute(84, "placeholder", L["DataFilter.SecondValue"]);
                    builder.AddAttribute(85, "aria-label", L["DataFilter.SecondValue"]);
                    builder.AddAttribute(86, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => SetRuleValue(rule, args.Value?.ToString(), true)));
                    builder.AddAttribute(87, "disabled", IsDisabled);
                    builder.AddAttribute(88, "brinorex-blazor");
                    builder.CloseElement();
                }

                builder.OpenElement(89, "button");
                builder.AddAttribute(90, "type", "button");
                builder.AddAttribute(91, "class", "sx-data-filter__remove");
                builder.AddAttribute(92, "aria-label", L["DataFilter.RemoveRule"]);
                builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveRule(rule)));
                builder.AddAttribute(94, "disabled", IsDisabled);
                builder.AddAttribute(95, "brinorex-blazor");
                builder.OpenComponent<SxIcon>(96);
                builder.AddComponentParameter(97, "Name", "xmark");
                builder.AddComponentParameter(98, "ColorKey", SxIconColorKey.From(rule.FieldKey, "remove"));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(99, "\n\n    ");

        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "sx-data-filter__footer");
        builder.AddAttribute(102, "brinorex-blazor");

        builder.OpenComponent<SxButton>(103);
        builder.AddComponentParameter(104, "IconStart", "plus");
        builder.AddComponentParameter(105, "Appearance", ButtonAppearance.Lightweight);
        builder.AddComponentParameter(106, "Size", ControlSize.Small);
        // Mirrors the guard in AddRule: with no fields there is no field to give a new rule.
        builder.AddComponentParameter(107, "Disabled", IsDisabled || fields.Count == 0);
        builder.AddComponentParameter(108, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRule));
        // ChildContent is a RenderFragment with its own builder, so sequence 110 is numbered apart
        // from the outer tree.
        builder.AddAttribute(109, "ChildContent", (RenderFragment)(content => content.AddContent(110, L["DataFilter.AddRule"])));
        builder.CloseComponent();

        if (Clearable)
        {
            builder.OpenComponent<SxButton>(111);
            builder.AddComponentParameter(112, "IconStart", "eraser");
            builder.AddComponentParameter(113, "Appearance", ButtonAppearance.Stealth);
            builder.AddComponentParameter(114, "Size", ControlSize.Small);
            // Clearing is disabled while there is nothing to clear.
            builder.AddComponentParameter(115, "Disabled", IsDisabled || value.Rules.Count == 0);
            builder.AddComponentParameter(116, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearRules));
            builder.AddAttribute(117, "ChildContent", (RenderFragment)(content => content.AddContent(118, L["DataFilter.Clear"])));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private string GetRootClass()
    {
        // Conditions that are not met pass null for their modifier class.
        return CombineClass(
            "sx-data-filter",
            Compact ? "sx-data-filter--compact" : null,
            IsDisabled ? "sx-is-disabled" : null);
    }

    private string GetLogicButtonClass(SxDataFilterLogic logic)
    {
        // Joins only non-blank parts. For example, when Logic is And, the And button gets
        // "sx-data-filter__logic-button sx-is-active" and the Or button gets just
        // "sx-data-filter__logic-button".
        return string.Join(" ", new[]
        {
            "sx-data-filter__logic-button",
            EffectiveValue.Logic == logic ? "sx-is-active" : null
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Every mutating handler first checks IsDisabled, so a click that gets through while the
    /// component is disabled changes nothing.
    /// </summary>
    private async Task SetLogic(SxDataFilterLogic logic)
    {
        if (IsDisabled) return;
        EffectiveValue.Logic = logic;
        await NotifyChangedAsync();
    }

    private async Task AddRule()
    {
        // Same conditions as the add button's Disabled flag.
        if (IsDisabled || EffectiveFields.Count == 0) return;
        EffectiveValue.Rules.Add(CreateRule());
        await NotifyChangedAsync();
    }

    /// <summary>
    /// The new rule takes the first field and that field's first allowed operator. For example, a
    /// Number first field gives Equals and a text first field gives Contains; with no fields,
    /// FieldKey is null and the default text set yields Contains.
    /// </summary>
    private SxDataFilterRule CreateRule()
    {
        var firstField = EffectiveFields.FirstOrDefault();
        return new SxDataFilterRule
        {
            FieldKey = firstField?.Key,
            Operator = GetOperators(firstField).FirstOrDefault(SxDataFilterOperator.Contains)
        };
    }

    /// <summary>
    /// Removes the rule object from the current group; the row keyed by its Id disappears on the
    /// next render.
    /// </summary>
    private async Task RemoveRule(SxDataFilterRule rule)
    {
        if (IsDisabled) return;
        EffectiveValue.Rules.Remove(rule);
        await NotifyChangedAsync();
    }

    private async Task ClearRules()
    {
        if (IsDisabled) return;
        EffectiveValue.Rules.Clear();
        await NotifyChangedAsync();
    }

    /// <summary>
    /// Keeps Value and SecondValue but resets the operator, so an operator that does not fit the
    /// new field does not carry over. For example, StartsWith on a text field becomes Equals when
    /// switching to a Boolean field.
    /// </summary>
    private async Task SetRuleField(SxDataFilterRule rule, string? fieldKey)
    {
        if (IsDisabled) return;
        rule.FieldKey = fieldKey;
        // Must follow the FieldKey assignment, because this overload looks operators up by the
        // rule's current key.
        rule.Operator = GetOperators(rule).FirstOrDefault(SxDataFilterOperator.Contains);
        await NotifyChangedAsync();
    }

    /// <summary>
    /// Unparseable input leaves the operator as it was, but both callbacks are still raised.
    /// </summary>
    private async Task SetRuleOperator(SxDataFilterRule rule, string? value)
    {
        if (IsDisabled) return;
        if (Enum.TryParse<SxDataFilterOperator>(value, out var op))
        {
            rule.Operator = op;
            if (IsValueLess(op))
            {
                // Clears both values so a value-less rule does not keep stale text from its
                // earlier operator.
                rule.Value = null;
                rule.SecondValue = null;
            }
        }
        await NotifyChangedAsync();
    }

    /// <summary>
    /// second=true targets SecondValue, the Between upper bound; otherwise Value is set.
    /// </summary>
    private async Task SetRuleValue(SxDataFilterRule rule, string? value, bool second)
    {
        if (IsDisabled) return;
        if (second)
        {
            rule.SecondValue = value;
        }
        else
        {
            rule.Value = value;
        }
        await NotifyChangedAsync();
    }

    private IReadOnlyList<SxDataFilterOperator> GetOperators(SxDataFilterRule rule)
    {
        // Key match is ordinal and case-sensitive; with no match the field is null, which selects
        // the default text operator set.
        var field = EffectiveFields.FirstOrDefault(field => string.Equals(field.Key, rule.FieldKey, StringComparison.Ordinal));
        return GetOperators(field);
    }

    private static IReadOnlyList<SxDataFilterOperator> GetOperators(SxDataFilterField? field)
    {
        // A field's own non-empty list wins over the type defaults; a null or empty list falls
        // through to them.
        if (field?.Operators is { Count: > 0 } operators)
        {
            return operators;
        }

        // Number and Date share the comparison set including Between, Boolean gets only equality,
        // and a null field or any other type gets the text set led by Contains.
        return field?.Type switch
        {
            SxDataFilterFieldType.Number or SxDataFilterFieldType.Date => new[]
            {
                SxDataFilterOperator.Equals,
                SxDataFilterOperator.NotEquals,
                SxDataFilterOperator.GreaterThan,
                SxDataFilterOperator.GreaterThanOrEqual,
                SxDataFilterOperator.LessThan,
                SxDataFilterOperator.LessThanOrEqual,
                SxDataFilterOperator.Between,
                SxDataFilterOperator.IsEmpty,
                SxDataFilterOperator.IsNotEmpty
            },
            SxDataFilterFieldType.Boolean => new[]
            {
                SxDataFilterOperator.Equals,
                SxDataFilterOperator.NotEquals
            },
            _ => new[]
            {
                SxDataFilterOperator.Contains,
                SxDataFilterOperator.Equals,
                SxDataFilterOperator.NotEquals,
                SxDataFilterOperator.StartsWith,
                SxDataFilterOperator.EndsWith,
                SxDataFilterOperator.IsEmpty,
                SxDataFilterOperator.IsNotEmpty
            }
        };
    }

    /// <summary>
    /// These are the operators that hide the value inputs and have their values cleared in
    /// SetRuleOperator.
    /// </summary>
    private static bool IsValueLess(SxDataFilterOperator op)
    {
        return op is SxDataFilterOperator.IsEmpty or SxDataFilterOperator.IsNotEmpty;
    }

    private string GetFieldLabel(SxDataFilterField field)
    {
        // Uses the field key as the visible label when Label is null, empty or whitespace.
        return string.IsNullOrWhiteSpace(field.Label)
            ? field.Key
            : field.Label!;
    }

    private string GetOperatorLabel(SxDataFilterOperator op)
    {
        // Builds the localization key from the enum name; for example, GreaterThan looks up
        // "DataFilter.Operator.GreaterThan".
        var resource = $"DataFilter.Operator.{op}";
        return L[resource];
    }

    private async Task NotifyChangedAsync()
    {
        // An unset EventCallback does nothing when invoked. A parent bound with @bind-Value that
        // starts from null receives the private group here and passes it back as Value afterwards.
        await ValueChanged.InvokeAsync(EffectiveValue);
        await OnFilterChanged.InvokeAsync(EffectiveValue);
    }
}

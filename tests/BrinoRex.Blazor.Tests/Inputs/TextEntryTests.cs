/*
 * Types into the number and masked inputs through Change events and checks what ValueChanged
 * reports and what the input's value attribute then shows. The number input must accept only whole
 * numbers written with an invariant decimal point, and its step buttons must respect Step and Max
 * in any culture. The masked input must fit typed characters into its mask, report either the
 * formatted text or the raw characters, and keep prompt characters out of the value. The base
 * context supplies loose JS interop, the localizer and the English texts.
 */
using BrinoRex.Blazor.Components;
using Bunit;
using Xunit;

namespace BrinoRex.Blazor.Tests.Inputs;

public class TextEntryTests : InputsTestContext
{
    [Fact]
    public void NumberInput_takes_typed_numbers_and_ignores_text_that_is_no_number()
    {
        var values = new List<int>();
        var cut = Render<SxNumberInput<int>>(p => p
            .Add(x => x.Value, 5)
            .Add(x => x.ValueChanged, v => values.Add(v)));

        cut.Find("input.sx-number-field").Change("42");
        // "4x" is not a number, so no second value is reported and the field keeps showing "42".
        cut.Find("input.sx-number-field").Change("4x");

        Assert.Equal(new[] { 42 }, values);
        Assert.Equal("42", cut.Find("input.sx-number-field").GetAttribute("value"));
    }

    [Fact]
    public void NumberInput_refuses_a_decimal_comma_instead_of_reading_it_as_a_group_separator()
    {
        var values = new List<double>();
        var cut = Render<SxNumberInput<double>>(p => p
            .Add(x => x.Value, 1.5)
            .Add(x => x.ValueChanged, v => values.Add(v)));

        // If the comma were read as a group separator, "2,5" would become 25; instead it is
        // refused, and only "2.5" reports 2.5.
        cut.Find("input.sx-number-field").Change("2,5");
        cut.Find("input.sx-number-field").Change("2.5");

        Assert.Equal(new[] { 2.5 }, values);
    }

    [Fact]
    public void NumberInput_step_buttons_use_step_and_stop_at_max_in_any_culture()
    {
        // The current culture is switched to de-DE, where the comma is the decimal separator, and
        // is restored in finally so that later tests on this thread are unaffected.
        var previous = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            double? last = null;
            // Step and Max are strings in invariant form. Stepping up from 0.9 by 0.5 would give
            // 1.4, which is clamped to the Max of 1.2.
            var cut = Render<SxNumberInput<double>>(p => p
                .Add(x => x.Value, 0.9)
                .Add(x => x.Step, "0.5")
                .Add(x => x.Max, "1.2")
                .Add(x => x.ValueChanged, v => last = v));

            cut.Find("button.sx-number-step-up").Click();

            Assert.Equal(1.2, last);
            // The value is rendered as "1.2" with a point even under de-DE.
            Assert.Equal("1.2", cut.Find("input.sx-number-field").GetAttribute("value"));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = previous;
        }
    }

    [Fact]
    public void MaskedInput_formats_typed_digits_and_drops_characters_the_mask_rejects()
    {
        var values = new List<string>();
        var cut = Render<SxMaskedInput>(p => p
            .Add(x => x.Mask, "(000) 000-0000")
            .Add(x => x.ValueChanged, v => values.Add(v)));

        // The letter "a" is dropped and the ten digits fill the mask, giving "(555) 123-4567".
        cut.Find("input").Change("555a1234567");
        // Every character of "abc" is rejected, so an empty string is reported rather than nothing
        // at all.
        cut.Find("input").Change("abc");

        Assert.Equal(new[] { "(555) 123-4567", "" }, values);
    }

    [Fact]
    public void MaskedInput_raw_mode_reports_only_the_entered_characters()
    {
        string? raw = null;
        var cut = Render<SxMaskedInput>(p => p
            .Add(x => x.Mask, "00/00/0000")
            .Add(x => x.ValueMode, SxMaskedInputValueMode.Raw)
            .Add(x => x.ValueChanged, v => raw = v));

        // Raw mode strips the mask's literal slashes, leaving only the eight typed digits.
        cut.Find("input").Change("31/12/2026");

        Assert.Equal("31122026", raw);
    }

    [Fact]
    public void MaskedInput_with_a_prompt_leaves_room_to_type()
    {
        var cut = Render<SxMaskedInput>(p => p
            .Add(x => x.Mask, "(000) 000")
            .Add(x => x.ShowPrompt, true));

        // The prompt already fills the mask's nine places, so a maxlength of nine would refuse every key.
        Assert.Equal("(___) ___", cut.Find("input").GetAttribute("value"));
        Assert.Null(cut.Find("input").GetAttribute("maxlength"));
    }

    [Fact]
    public void MaskedInput_with_a_prompt_keeps_the_prompt_characters_out_of_the_value()
    {
        string? raw = null;
        var cut = Render<SxMaskedInput>(p => p
            .Add(x => x.Mask, "****")
            .Add(x => x.ShowPrompt, true)
            .Add(x => x.ValueMode, SxMaskedInputValueMode.Raw)
            .Add(x => x.ValueChanged, v => raw = v));

        // The trailing underscores are the prompt characters, so only "ab" counts as entered.
        cut.Find("input").Change("ab__");

        Assert.Equal("ab", raw);
    }

    [Fact]
    public void MaskedInput_shows_its_validation_message_and_marks_the_field_invalid()
    {
        // Id goes on the input and is also the label's target, and ErrorText alone is enough to
        // mark the field invalid.
        var cut = Render<SxMaskedInput>(p => p
            .Add(x => x.Id, "phone")
            .Add(x => x.FieldId, "phone-field")
            .Add(x => x.Label, "Phone")
            .Add(x => x.Mask, "000-0000")
            .Add(x => x.ErrorText, "Enter seven digits"));

        var input = cut.Find("input#phone");
        Assert.Equal("true", input.GetAttribute("aria-invalid"));
        // The message is found through the id that the input's aria-describedby names, which
        // proves the error is linked to the field.
        var error = cut.Find("#" + input.GetAttribute("aria-describedby"));
        Assert.Equal("Enter seven digits", error.TextContent);
        Assert.Equal("phone", cut.Find("label.sx-form-field__label").GetAttribute("for"));
    }
}

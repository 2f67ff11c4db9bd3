/*
 * Tests a mixed group of inputs: colour picker, security code, chip list, tag, form field,
 * fieldset and label. Most tests fire DOM events and then read the callbacks or the rendered
 * markup. The form field test also checks the ids the field hands to its child content through
 * SxFormFieldContext.
 */
using BrinoRex.Blazor.Components;
using Bunit;
using Microsoft.AspNetCore.Components;
using Xunit;

namespace BrinoRex.Blazor.Tests.Inputs;

public class OtherInputsTests : InputsTestContext
{
    [Fact]
    public void ColorPicker_binds_the_picked_colour_and_a_read_only_picker_keeps_its_own()
    {
        var values = new List<string>();
        var cut = Render<SxColorPicker>(p => p
            .Add(x => x.Label, "Brand")
            .Add(x => x.ValueChanged, v => values.Add(v)));
        cut.Find("input[type=color]").Change("#ff8800");
        // The picked colour is also shown as text next to the swatch.
        Assert.Equal("#ff8800", cut.Find(".sx-color-picker-value").TextContent);

        var readOnly = Render<SxColorPicker>(p => p
            .Add(x => x.ReadOnly, true)
            .Add(x => x.ValueChanged, v => values.Add(v)));
        // The read-only picker drops this change, so values holds only the first colour.
        readOnly.Find("input[type=color]").Change("#000000");

        Assert.Equal(new[] { "#ff8800" }, values);
    }

    [Fact]
    public void SecurityCode_completes_when_every_box_is_filled_keeps_box_positions_and_drops_an_erased_digit()
    {
        string? value = null, completed = null;
        var cut = Render<SxSecurityCode>(p => p
            .Add(x => x.Length, 4)
            .Add(x => x.ValueChanged, v => value = v)
            .Add(x => x.OnCompleted, v => completed = v));

        // Typing into the third of four boxes gives "  7", because empty earlier boxes are held as
        // spaces so that each digit keeps its position.
        cut.FindAll("input.sx-code-char")[2].Input("7");
        Assert.Equal("  7", value);
        Assert.Equal("7", cut.FindAll("input.sx-code-char")[2].GetAttribute("value"));

        foreach (var (index, digit) in new[] { (0, "1"), (1, "2"), (3, "4") })
        {
            cut.FindAll("input.sx-code-char")[index].Input(digit);
        }

        // OnCompleted fires only once all four boxes hold a digit, and the value is read in box
        // order, not typing order, giving "1274".
        Assert.Equal("1274", completed);

        // Erasing box 1 puts a space back at that position, giving "1 74".
        cut.FindAll("input.sx-code-char")[1].Input("");
        Assert.Equal("1 74", value);
        Assert.Equal("", cut.FindAll("input.sx-code-char")[1].GetAttribute("value"));
    }

    [Fact]
    public void ChipList_toggles_and_removes_chips_and_shows_the_empty_text()
    {
        // Blue has Removable set to false, so only Red gets a remove button.
        var items = new[] { new SxChipItem("Red"), new SxChipItem("Blue") { Removable = false } };
        IReadOnlyList<SxChipItem>? changed = null;
        var cut = Render<SxChipList>(p => p
            .Add(x => x.Items, items)
            .Add(x => x.EmptyText, "No colours")
            .Add(x => x.ItemsChanged, v => changed = v));

        // Clicking a chip's content toggles Selected on the item object itself.
        cut.FindAll("button.sx-chip-list__content")[0].Click();
        Assert.True(items[0].Selected);
        Assert.Single(cut.FindAll("button.sx-chip-list__remove"));

        cut.Find("button.sx-chip-list__remove").Click();
        // ItemsChanged receives the list with Red removed.
        Assert.Equal(new[] { "Blue" }, changed!.Select(c => c.Label));

        // An empty item list shows EmptyText instead of chips.
        var empty = Render<SxChipList>(p => p.Add(x => x.Items, Array.Empty<SxChipItem>()).Add(x => x.EmptyText, "No colours"));
        Assert.Equal("No colours", empty.Find(".sx-chip-list__empty").TextContent);
    }

    [Fact]
    public void Tag_shows_its_text_and_icon_and_child_content_wins_over_text()
    {
        var cut = Render<SxTag>(p => p.Add(x => x.Text, "Beta").Add(x => x.Icon, "flask"));
        Assert.Equal("Beta", cut.Find(".sx-tag__text").TextContent);
        Assert.Single(cut.FindAll(".sx-tag__icon"));

        // Child content takes the place of Text inside .sx-tag__text.
        var child = Render<SxTag>(p => p.Add(x => x.Text, "Beta").AddChildContent("<b>New</b>"));
        Assert.Equal("New", child.Find(".sx-tag__text").TextContent);
    }

    [Fact]
    public void FormField_links_label_description_and_error_to_its_control()
    {
        var cut = Render<SxFormField>(p => p
            .Add(x => x.Id, "email")
            .Add(x => x.Label, "Email")
            .Add(x => x.Required, true)
            .Add(x => x.Description, "Work address")
            .Add(x => x.ErrorText, "Email is required")
            .Add(x => x.ChildContent, (RenderFragment<SxFormFieldContext>)(ctx => b =>
            {
                b.OpenElement(0, "input");
                b.AddAttribute(1, "id", ctx.ControlId);
                b.AddAttribute(2, "aria-describedby", ctx.DescribedBy);
                b.AddAttribute(3, "aria-invalid", ctx.Invalid);
                b.CloseElement();
            })));

        // The control id is the Id with "-control" appended, and the label's for attribute points
        // at it.
        Assert.Equal("email-control", cut.Find("label").GetAttribute("for"));
        // aria-describedby joins the "-description" and "-error" ids with a space.
        Assert.Equal("email-description email-error", cut.Find("input#email-control").GetAttribute("aria-describedby"));
        Assert.Equal("Email is required", cut.Find("#email-error").TextContent);
        // A non-empty ErrorText marks the whole field invalid.
        Assert.Contains("sx-form-field--invalid", cut.Find(".sx-form-field").ClassList);
        Assert.Single(cut.FindAll(".sx-form-field__required"));
    }

    [Fact]
    public void Fieldset_and_label_render_legend_description_and_required_marker()
    {
        var fieldset = Render<SxFieldset>(p => p
            .Add(x => x.Legend, "Address")
            .Add(x => x.Description, "Where we ship")
            .Add(x => x.Disabled, true)
            .AddChildContent("<input id='street' />"));
        Assert.Equal("Address", fieldset.Find("legend").TextContent);
        // Disabled maps to the native disabled attribute of the fieldset element.
        Assert.True(fieldset.Find("fieldset").HasAttribute("disabled"));

        var label = Render<SxLabel>(p => p.Add(x => x.Text, "Street").Add(x => x.For, "street").Add(x => x.Required, true));
        Assert.Equal("street", label.Find("label").GetAttribute("for"));
        Assert.Single(label.FindAll(".sx-label-required"));
    }
}

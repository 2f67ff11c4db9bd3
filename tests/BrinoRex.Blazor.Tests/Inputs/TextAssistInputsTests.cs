/*
 * Tests the text-entry inputs: the plain input, the text area, the autocomplete, the combobox and
 * the search box. Events fire through bUnit, and the autocomplete test waits on its assertions
 * because its dropdown is placed by a later background render. BoundCombobox plays a host using
 * @bind-Value, so the combobox can be tested under two-way binding where the typed text comes back
 * in as Value.
 */
using BrinoRex.Blazor.Components;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Xunit;

namespace BrinoRex.Blazor.Tests.Inputs;

public class TextAssistInputsTests : InputsTestContext
{
    [Fact]
    public void Input_takes_typed_text_on_change_and_clears_it()
    {
        var values = new List<string?>();
        var cut = Render<SxInput>(p => p
            .Add(x => x.Clearable, true)
            .Add(x => x.ValueChanged, v => values.Add(v)));

        cut.Find("input.sx-input").Change("Ada Lovelace");
        // The clear button reports an empty string, and it disappears once the value is empty.
        cut.Find(".sx-input-clear-btn").Click();

        Assert.Equal(["Ada Lovelace", ""], values);
        Assert.Empty(cut.FindAll(".sx-input-clear-btn"));
    }

    [Fact]
    public void TextArea_edits_through_the_inline_ai_input_unless_read_only()
    {
        var values = new List<string>();
        var cut = Render<SxTextArea>(p => p
            .Add(x => x.Label, "Notes")
            .Add(x => x.ValueChanged, v => values.Add(v)));

        // The editable area is a textarea inside .sx-textarea-ai-input, and the change passes the
        // text through with its newline.
        cut.Find(".sx-textarea-ai-input textarea").Change("first line\nsecond line");
        Assert.Equal(["first line\nsecond line"], values);

        // Re-rendering with ReadOnly removes the AI input and leaves a plain textarea with the
        // readonly attribute.
        cut.Render(p => p.Add(x => x.ReadOnly, true));
        Assert.Empty(cut.FindAll(".sx-textarea-ai-input"));
        Assert.True(cut.Find("textarea.sx-textarea").HasAttribute("readonly"));
    }

    [Fact]
    public void AutoComplete_filters_options_as_typed_and_takes_the_picked_one()
    {
        string? value = null;
        var cut = Render<SxAutoComplete<string>>(p => p
            .Add(x => x.Items, new[] { "Apple", "Banana", "Grape", "Cherry" })
            .Add(x => x.ValueChanged, v => value = v));

        cut.Find("input").Input("ap");
        // "ap" matches both "Apple" and "Grape", so matching ignores case and finds the text
        // anywhere in an option.
        Assert.Equal(["Apple", "Grape"], cut.FindAll(".sx-autocomplete-option").Select(o => o.TextContent.Trim()));
        // The list is placed by a render that follows in the background; clicking before it lands could
        // hit event handlers that render replaces.
        cut.WaitForAssertion(() => Assert.Contains("visibility: visible", cut.Find(".sx-autocomplete-dropdown").GetAttribute("style") ?? ""),
            TimeSpan.FromSeconds(30));

        // A click is handled once the renderer is free, which its background placing work can delay.
        cut.FindAll(".sx-autocomplete-option")[1].Click();
        // The picked option at index 1 is Grape.
        cut.WaitForAssertion(() => Assert.Equal("Grape", value), TimeSpan.FromSeconds(30));

        // "kiwi" matches no option, so the dropdown is removed entirely.
        cut.Find("input").Input("kiwi");
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".sx-autocomplete-dropdown")), TimeSpan.FromSeconds(30));
    }

    [Fact]
    public void Combobox_filters_options_as_typed_and_takes_the_picked_one()
    {
        var values = new List<string?>();
        var cut = Render<SxCombobox<string>>(p => p
            .Add(x => x.Items, new[] { "Berlin", "Bern", "Vienna", "Oslo" })
            .Add(x => x.LabelSelector, s => s)
            .Add(x => x.ValueChanged, v => values.Add(v)));

        // "ber" matches "Berlin" and "Bern" even though both start with a capital B.
        cut.Find("input").Input("ber");
        Assert.Equal(["Berlin", "Bern"], cut.FindAll(".sx-combobox-item-text").Select(o => o.TextContent.Trim()));

        cut.FindAll(".sx-combobox-item")[1].Click();
        // ValueChanged first gets the typed text and then the label of the picked item, after
        // which the list closes.
        Assert.Equal(["ber", "Bern"], values);
        Assert.Empty(cut.FindAll(".sx-combobox-list"));
    }

    [Fact]
    public void Combobox_opened_before_its_items_arrive_lists_them_when_they_do()
    {
        // The combobox is opened before any items are given, so it lists none.
        var cut = Render<SxCombobox<string>>(p => p.Add(x => x.Open, true));
        Assert.Empty(cut.FindAll(".sx-combobox-item"));

        // Items passed in later are listed without reopening the combobox.
        cut.Render(p => p.Add(x => x.Items, new[] { "Oslo", "Bern" }));
        Assert.Equal(["Oslo", "Bern"], cut.FindAll(".sx-combobox-item-text").Select(o => o.TextContent.Trim()));
    }

    [Fact]
    public void Combobox_under_bind_value_lists_nothing_for_text_matching_no_item_while_open()
    {
        var cut = Render<BoundCombobox>();

        // The host stores "ch" as Value and renders again, and the list still filters on that
        // text.
        cut.Find("input").Input("ch");
        Assert.Equal(["Cherry"], cut.FindAll(".sx-combobox-item-text").Select(o => o.TextContent.Trim()));

        // With the host feeding "zzz" back in as Value, no item matches and nothing is listed.
        cut.Find("input").Input("zzz");
        Assert.Empty(cut.FindAll(".sx-combobox-item"));
    }

    // What @bind-Value compiles to: the host stores the typed text and renders again.
    private sealed class BoundCombobox : ComponentBase
    {
        /// <summary>
        /// Holds the last value the combobox reported, which is passed back to it as Value on the
        /// next render.
        /// </summary>
        private string? _value;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<SxCombobox<string>>(0);
            builder.AddComponentParameter(1, nameof(SxCombobox<string>.Items), new[] { "Apple", "Banana", "Cherry", "Date" });
            builder.AddComponentParameter(2, nameof(SxCombobox<string>.Value), _value);
            // Creating the callback with this host as receiver makes the host render again after
            // each change, just as @bind-Value does.
            builder.AddComponentParameter(3, nameof(SxCombobox<string>.ValueChanged), EventCallback.Factory.Create<string?>(this, v => _value = v));
            builder.CloseComponent();
        }
    }

    [Fact]
    public void Search_reports_the_typed_query_on_enter_and_an_empty_one_as_empty_text()
    {
        var searches = new List<string>();
        var cut = Render<SxSearch>(p => p.Add(x => x.OnSearch, q => searches.Add(q)));

        // Enter on an empty input reports an empty string as the query.
        cut.Find("input").KeyDown("Enter");
        cut.Find("input").Input("quarterly report");
        cut.Find("input").KeyDown("Enter");

        Assert.Equal(["", "quarterly report"], searches);
        // The outer div carries the search landmark role.
        Assert.Equal("search", cut.Find("div").GetAttribute("role"));
    }
}

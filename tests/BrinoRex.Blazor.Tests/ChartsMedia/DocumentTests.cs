/*
 * Covers components that show or edit text documents, checking the rendered markup and the values
 * handed back to the host. The HTML editor reads its markup through a "Reflect.get" JS call that
 * bUnit's interop answers with set text, and TypeWhileHostGives replays a host passing values in
 * while the user types, returning the markup between the two keys and whether the second read came
 * from another element. The JSON editor tests switch to raw mode and drive its SxTextArea
 * directly.
 */
using BrinoRex.Blazor.Components;
using Bunit;
using Microsoft.AspNetCore.Components;
using Xunit;

namespace BrinoRex.Blazor.Tests.ChartsMedia;

public class DocumentTests : ChartsMediaContext
{
    [Fact]
    public void Markdown_viewer_renders_markdown_and_sanitize_drops_script_links()
    {
        var cut = Render<SxMarkdownViewer>(p => p.Add(c => c.Value, "# Notes\n\n- one\n- two\n\n[x](javascript:alert(1))").Add(c => c.Sanitize, true));
        Assert.Equal("Notes", cut.Find("h1").TextContent);
        Assert.Equal(2, cut.FindAll("li").Count);
        // With Sanitize on, the javascript: link target is missing from the markup while the
        // heading and list items still render.
        Assert.DoesNotContain("javascript:", cut.Markup);
    }

    [Fact]
    public void Json_parser_and_serializer_round_trip_and_viewer_shows_the_tree()
    {
        const string json = "{\"name\":\"kettle\",\"tags\":[\"a\",\"b\"],\"price\":12.5,\"ok\":true,\"none\":null}";
        var root = SxJsonParser.Parse(json);
        Assert.Equal(SxJsonNodeType.Object, root.Type);
        // Paths start at $ and add .name for properties and [i] for items: tags is the root's
        // second child and "b" its second item.
        Assert.Equal("$.tags[1]", root.Children[1].Children[1].Path);
        // Printed with indent 2, parsed again and printed with indent 0, the text equals the
        // input, so key order, 12.5, true and null all survive.
        Assert.Equal(json, SxJsonSerializer.Serialize(SxJsonParser.Parse(SxJsonSerializer.Serialize(root, 2)), 0));

        var cut = Render<SxJsonViewer>(p => p.Add(c => c.Value, json));
        Assert.Contains("kettle", cut.Find(".sx-json-tree").TextContent);
        Assert.NotEmpty(cut.FindAll(".sx-json-node--array"));
    }

    [Fact]
    public void Json_viewer_reports_invalid_text_instead_of_a_tree()
    {
        var cut = Render<SxJsonViewer>(p => p.Add(c => c.Value, "{\"a\": }"));
        // Invalid text gives no tree; the error view shows the raw text as it was given.
        Assert.Empty(cut.FindAll(".sx-json-tree"));
        Assert.Equal("{\"a\": }", cut.Find(".sx-json-error-raw").TextContent);
    }

    [Fact]
    public void Code_snippet_highlighter_and_html_editor_show_their_text()
    {
        var snippet = Render<SxCodeSnippet>(p => p.Add(c => c.Code, "var a = 1;\nvar b = 2;").Add(c => c.Language, "csharp"));
        Assert.Contains("var b = 2;", snippet.Find("code").TextContent);

        var highlighter = Render<SxHighlighter>(p => p.Add(c => c.Text, "red fox, red hen").Add(c => c.SearchText, "red"));
        // Each match of the search text is wrapped in its own mark element.
        Assert.Equal(["red", "red"], highlighter.FindAll("mark").Select(m => m.TextContent));

        string? edited = null;
        // Every content read by the editor returns this markup, which is then reported as the
        // edited value.
        JSInterop.Setup<string>("Reflect.get", _ => true).SetResult("<b>hi</b> there");
        var editor = Render<SxHtmlEditor>(p => p.Add(c => c.Value, "<b>hi</b>").Add(c => c.ValueChanged, v => edited = v));
        Assert.Equal("hi", editor.Find("[contenteditable] b").TextContent);
        // The input's own value is ignored: the event makes the editor read the element, so edited
        // gets the Reflect.get result.
        editor.Find("[contenteditable]").Input("");
        Assert.Equal("<b>hi</b> there", edited);
        // The bound value coming back is not rendered over what the user typed.
        editor.Render(p => p.Add(c => c.Value, edited));
        Assert.Equal("<b>hi</b>", editor.Find("[contenteditable]").InnerHtml);
    }

    // The host gives host[0], the user types (the editor reads `typed`), the host hands in the rest, the user types
    // again: the editor's markup before the second key, and whether that key was read from a new editable element.
    private (string Html, bool Rebuilt) TypeWhileHostGives(string typed, params string[] host)
    {
        JSInterop.Setup<string>("Reflect.get", _ => true).SetResult(typed);
        var editor = Render<SxHtmlEditor>(p => p.Add(c => c.Value, host[0]));
        editor.Find("[contenteditable]").Input("");
        // Each later host value is rendered in turn, with a ValueChanged handler that ignores what
        // it gets.
        foreach (var value in host[1..])
            editor.Render(p => p.Add(c => c.Value, value).Add(c => c.ValueChanged, _ => { }));
        var html = editor.Find("[contenteditable]").InnerHtml;
        editor.Find("[contenteditable]").Input("");
        // The id of the element passed to each read; the first is from before the host values and
        // the second from after, so different ids mean a new element.
        var read = JSInterop.Invocations["Reflect.get"].Select(i => ((ElementReference)i.Arguments[0]!).Id).ToList();
        return (html, read[0] != read[1]);
    }

    // The browser's <div> is not in the rendered markup, so only a new element leaves it behind.
    [Fact]
    public void Html_editor_reads_a_host_set_value_from_a_new_editable_element_after_typing()
        => Assert.Equal(("<b>host</b>", true), TypeWhileHostGives("<i>a</i><div>b</div>", "<i>a</i>", "<b>host</b>"));

    // A Reset to the value the host gave before makes the editable element anew with exactly that value.
    [Fact]
    public void Html_editor_shows_the_host_value_again_after_typing_over_it()
        => Assert.Equal(("<p>A</p>", true), TypeWhileHostGives("<p>A</p><p>typed</p>", "<p>A</p>", "<p>A</p><p>typed</p>", "<p>A</p>"));

    // A host that saves the text elsewhere hands its first value in again after each key: the typing goes on in the same element.
    [Fact]
    public void Html_editor_under_a_one_way_host_keeps_what_is_typed()
        => Assert.False(TypeWhileHostGives("<p>A</p><p>typed</p>", "<p>A</p>", "<p>A</p>", "<p>A</p>").Rebuilt);
}

public class JsonEditorAndBrowserTests : ChartsMediaContext
{
    [Fact]
    public async Task Json_editor_raw_mode_sends_valid_text_and_flags_invalid_text()
    {
        var sent = new List<string>();
        var cut = Render<SxJsonEditor>(p => p.Add(c => c.Value, "{\"a\":1}").Add(c => c.ValueChanged, v => sent.Add(v)));
        Assert.Contains("a", cut.Markup);

        // The raw-mode toggle is found by its text or by its aria-label.
        cut.FindAll("button").First(b => b.TextContent.Contains("Raw JSON") || b.GetAttribute("aria-label") == "Raw JSON").Click();
        var raw = cut.FindComponent<SxTextArea>();
        // Raw mode shows the value indented, so compact "a":1 appears as "a": 1.
        Assert.Contains("\"a\": 1", raw.Instance.Value);

        await cut.InvokeAsync(() => raw.Instance.ValueChanged.InvokeAsync("{\"a\":2,\"b\":[true]}"));
        // Valid raw text is sent exactly as typed and shows no validation error.
        Assert.Equal(["{\"a\":2,\"b\":[true]}"], sent);
        Assert.Empty(cut.FindAll(".sx-json-validation-error"));

        await cut.InvokeAsync(() => cut.FindComponent<SxTextArea>().Instance.ValueChanged.InvokeAsync("{\"a\":"));
        // Invalid text is not sent: the list still holds one value, and the error appears.
        Assert.Single(sent);
        Assert.NotEmpty(cut.FindAll(".sx-json-validation-error"));
    }

    [Fact]
    public void Json_editor_opens_an_invalid_value_as_its_own_text_in_raw_mode()
    {
        var cut = Render<SxJsonEditor>(p => p.Add(c => c.Value, "{\"a\": [1, 2"));

        cut.FindAll("button").First(b => b.TextContent.Contains("Raw JSON") || b.GetAttribute("aria-label") == "Raw JSON").Click();

        // A value that does not parse is shown verbatim in raw mode, with the error already
        // flagged.
        Assert.Equal("{\"a\": [1, 2", cut.FindComponent<SxTextArea>().Instance.Value);
        Assert.NotEmpty(cut.FindAll(".sx-json-validation-error"));
    }

    [Fact]
    public void Browser_shows_its_address_in_a_frame_and_a_prompt_without_one()
    {
        var cut = Render<SxBrowser>(p => p.Add(c => c.Url, "https://example.org/"));
        Assert.Equal("https://example.org/", cut.Find("iframe").GetAttribute("src"));
        var empty = Render<SxBrowser>(p => p.Add(c => c.Url, ""));
        // An empty Url renders no iframe, only the empty-state element.
        Assert.Empty(empty.FindAll("iframe"));
        Assert.NotEmpty(empty.FindAll(".sx-browser-empty"));
    }
}

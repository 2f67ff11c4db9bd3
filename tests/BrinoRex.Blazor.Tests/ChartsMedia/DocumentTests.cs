using BrinoRex.Blazor.Components;
using Bunit;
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
        Assert.DoesNotContain("javascript:", cut.Markup);
    }

    [Fact]
    public void Json_parser_and_serializer_round_trip_and_viewer_shows_the_tree()
    {
        const string json = "{\"name\":\"kettle\",\"tags\":[\"a\",\"b\"],\"price\":12.5,\"ok\":true,\"none\":null}";
        var root = SxJsonParser.Parse(json);
        Assert.Equal(SxJsonNodeType.Object, root.Type);
        Assert.Equal("$.tags[1]", root.Children[1].Children[1].Path);
        Assert.Equal(json, SxJsonSerializer.Serialize(SxJsonParser.Parse(SxJsonSerializer.Serialize(root, 2)), 0));

        var cut = Render<SxJsonViewer>(p => p.Add(c => c.Value, json));
        Assert.Contains("kettle", cut.Find(".sx-json-tree").TextContent);
        Assert.NotEmpty(cut.FindAll(".sx-json-node--array"));
    }

    [Fact]
    public void Json_viewer_reports_invalid_text_instead_of_a_tree()
    {
        var cut = Render<SxJsonViewer>(p => p.Add(c => c.Value, "{\"a\": }"));
        Assert.Empty(cut.FindAll(".sx-json-tree"));
        Assert.Equal("{\"a\": }", cut.Find(".sx-json-error-raw").TextContent);
    }

    [Fact]
    public void Code_snippet_highlighter_and_html_editor_show_their_text()
    {
        var snippet = Render<SxCodeSnippet>(p => p.Add(c => c.Code, "var a = 1;\nvar b = 2;").Add(c => c.Language, "csharp"));
        Assert.Contains("var b = 2;", snippet.Find("code").TextContent);

        var highlighter = Render<SxHighlighter>(p => p.Add(c => c.Text, "red fox, red hen").Add(c => c.SearchText, "red"));
        Assert.Equal(["red", "red"], highlighter.FindAll("mark").Select(m => m.TextContent));

        string? edited = null;
        var editor = Render<SxHtmlEditor>(p => p.Add(c => c.Value, "<b>hi</b>").Add(c => c.ValueChanged, v => edited = v));
        Assert.Equal("hi", editor.Find("[contenteditable] b").TextContent);
        editor.Find("[contenteditable]").Input("<i>new</i>");
        Assert.Equal("<i>new</i>", edited);
    }
}

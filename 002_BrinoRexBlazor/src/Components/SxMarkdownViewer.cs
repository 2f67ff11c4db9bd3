/*
 * Converts the Markdown in Value to HTML whenever parameters are set and keeps the result in
 * _htmlContent for rendering. With Sanitize on, raw HTML is disabled and every link and image URL
 * passes through NeutralizeDangerousUrl. Otherwise the advanced-extensions pipeline renders the
 * text, and raw HTML in it passes through.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.IO;
using Markdig;
using Markdig.Renderers;
namespace BrinoRex.Blazor.Components;

/// <summary>
/// A simple renderer for Markdown content.
/// </summary>
public partial class SxMarkdownViewer : SxComponentBase
{
    [Parameter] public string Value { get; set; } = "";
    [Parameter] public bool Fill { get; set; }
    [Parameter] public bool Sanitize { get; set; }

    private string _htmlContent = "";

    protected override void OnParametersSet()
    {
        // Null, empty or whitespace-only input skips parsing and renders an empty container.
        if (string.IsNullOrWhiteSpace(Value))
        {
            _htmlContent = "";
            return;
        }

        // Create advanced pipeline
        MarkdownPipeline pipeline;
        // A new pipeline is built on every parameter set, even when Value has not changed.
        if (Sanitize)
        {
            // Markdig safe mode: escapes all HTML, but we must also neutralize link/image
            // protocols (javascript:, vbscript:, data:) because Markdig still renders
            // [x](javascript:...) autolinks as clickable href attributes.
            pipeline = new MarkdownPipelineBuilder()
                .UseAutoIdentifiers()
                .UsePipeTables()
                .UseGridTables()
                .UseEmphasisExtras()
                .UseListExtras()
                .UseTaskLists()
                .UseAutoLinks()
                .UseFootnotes()
                .UseDefinitionLists()
                .UseAbbreviations()
                .UseEmojiAndSmiley()
                .DisableHtml()
                .Build();
        }
        else
        {
            pipeline = new MarkdownPipelineBuilder()
                .UseAdvancedExtensions()
                .UseEmojiAndSmiley()
                .Build();
        }

        string resultHtml;
        if (Sanitize)
        {
            // Neutralize dangerous URL protocols within href/src attributes.
            var document = Markdown.Parse(Value, pipeline);
            using var writer = new StringWriter();
            // LinkRewriter is applied to each link and image URL as the renderer writes it.
            var renderer = new HtmlRenderer(writer) { LinkRewriter = NeutralizeDangerousUrl };
            // Setup must run before Render so that the pipeline's extension renderers, such as
            // tables and task lists, are registered with this renderer.
            pipeline.Setup(renderer);
            renderer.Render(document);
            writer.Flush();
            resultHtml = writer.ToString();
        }
        else
        {
            resultHtml = Markdown.ToHtml(Value, pipeline);
        }
        _htmlContent = resultHtml;
    }

    // Link and image URLs whose scheme is javascript:, vbscript:, or data:
    // (ignoring any whitespace or control characters) are replaced with "#".
    private static string NeutralizeDangerousUrl(string url)
    {
        // Null or empty URLs are returned unchanged.
        if (string.IsNullOrEmpty(url)) return url;
        // Whitespace and control characters are removed before the scheme check, so a tab inside
        // the scheme, as in "java\tscript:x", still compacts to the javascript: prefix and becomes
        // "#".
        var compact = new string(url.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());
        return compact.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) ||
               compact.StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase) ||
               compact.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            ? "#"
            : url;
    }
}

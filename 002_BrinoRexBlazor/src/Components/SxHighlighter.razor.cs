/*
 * Renders Text inside a span and wraps each occurrence of the search terms in a mark element.
 * SearchText is split on any Delimiters character into literal terms, which are joined into one
 * regex alternation and matched in a single pass over Text. The text between matches is emitted as
 * plain content.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// The <see cref="SxHighlighter"/> component displays text and highlights search patterns in it.
/// </summary>
public class SxHighlighter : SxComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", CombineClass("sx-highlighter"));
        __builder.AddAttribute(3, "style", CombineStyle());
        __builder.AddAttribute(4, "title", Title);
        __builder.AddMultipleAttributes(5, AdditionalAttributes);
        __builder.AddAttribute(6, "brinorex-blazor");
        __builder.AddContent(7, RenderHighlightedText());
        __builder.CloseElement();
    }

    /// <summary>
    /// Gets or sets the text to display.
    /// </summary>
    [Parameter] public string? Text { get; set; }

    /// <summary>
    /// Gets or sets the text to highlight within the Text.
    /// </summary>
    [Parameter] public string? SearchText { get; set; }

    /// <summary>
    /// Gets or sets whether comparison is case sensitive. Default is false.
    /// </summary>
    [Parameter] public bool CaseSensitive { get; set; }

    /// <summary>
    /// Gets or sets delimiters for splitting search text into multiple terms.
    /// </summary>
    [Parameter] public string? Delimiters { get; set; }

    /// <summary>
    /// Gets or sets custom highlight style.
    /// </summary>
    [Parameter] public string? HighlightStyle { get; set; }

    /// <summary>
    /// Gets or sets whether to highlight only the first match.
    /// </summary>
    [Parameter] public bool UntilFound { get; set; }

    private RenderFragment RenderHighlightedText() => __builder =>
    {
        // With no text or nothing to search for, Text is shown unchanged and no regex is built.
        if (string.IsNullOrEmpty(Text) || string.IsNullOrEmpty(SearchText))
        {
            __builder.AddContent(0, Text);
            return;
        }

        var comparison = CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
        // Without Delimiters the whole SearchText is one term, spaces included. With Delimiters,
        // every one of its characters acts as a separator and empty pieces are dropped.
        var terms = string.IsNullOrEmpty(Delimiters)
            ? new[] { SearchText }
            : SearchText.Split(Delimiters.ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);

        // This happens when SearchText consists only of delimiter characters, e.g. ",," with
        // Delimiters ",".
        if (terms.Length == 0)
        {
            __builder.AddContent(0, Text);
            return;
        }

        // Terms are escaped, so characters like "." or "(" match literally. In an alternation the
        // earlier term wins at a position: with terms "a" and "ab", only "a" is marked in "abc".
        var pattern = string.Join("|", terms.Select(t => Regex.Escape(t)));
        var matches = Regex.Matches(Text, pattern, comparison);

        int lastEnd = 0;
        int seq = 0;

        // Worked example: Text "Red and green", SearchText "red,GREEN", Delimiters "," and
        // case-insensitive. The pattern "red|GREEN" matches at 0 and 8, giving a mark "Red", plain
        // " and ", a mark "green", and nothing left over.
        foreach (Match match in matches)
        {
            // Matches come in order and never overlap, so lastEnd never passes match.Index. This
            // slice is empty for a match at the very start.
            __builder.AddContent(seq++, Text[lastEnd..match.Index]);

            __builder.OpenElement(seq++, "mark");
            __builder.AddAttribute(seq++, "class", "sx-highlight");
            if (!string.IsNullOrEmpty(HighlightStyle))
            {
                __builder.AddAttribute(seq++, "style", HighlightStyle);
            }
            __builder.AddContent(seq++, match.Value);
            __builder.CloseElement();

            lastEnd = match.Index + match.Length;

            // Stops after the first mark; the rest of Text is then added as plain content below.
            if (UntilFound)
            {
                break;
            }
        }

        // Adds whatever follows the last match, or all of Text when nothing matched.
        if (lastEnd < Text.Length)
        {
            __builder.AddContent(seq++, Text[lastEnd..]);
        }
    };
}

/*
 * Renders a span whose text is Name. Its classes are built from the lowercased Size and EmojiStyle
 * enum names, plus any caller Class, and id, style, title and extra attributes pass through.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Collections.Generic;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Fluent UI emoji inline text component.
/// </summary>
public class SxEmoji : SxComponentBase
{
    [Parameter]
    public string? Name { get; set; }

    [Parameter]
    public EmojiSize Size { get; set; } = EmojiSize.Size32;

    [Parameter]
    public EmojiStyle EmojiStyle { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetClass());
        builder.AddAttribute(3, "style", Style);
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddContent(6, Name);
        builder.CloseElement();
    }

    /// <summary>
    /// For example, EmojiSize.Size32 becomes "sx-emoji--size32". Class is appended only when it is
    /// non-empty.
    /// </summary>
    private string GetClass()
    {
        var classes = new List<string>
        {
            "sx-emoji",
            $"sx-emoji--{Size.ToString().ToLower()}",
            $"sx-emoji--{EmojiStyle.ToString().ToLower()}",
        };

        if (!string.IsNullOrEmpty(Class))
        {
            classes.Add(Class);
        }

        return CombineClass(classes.ToArray());
    }
}

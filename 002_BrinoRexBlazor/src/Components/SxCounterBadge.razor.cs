/*
 * Wraps SxBadge to show a numeric count capped at Max, or a dot with no text. The badge content
 * and its visibility are worked out separately on each render. GetContent turns the count into
 * text, and ShouldShow decides whether the badge appears at all. Class, style, title, extra
 * attributes and the wrapped child content pass straight through.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Counter badge wrapper around SxBadge.
/// </summary>
public class SxCounterBadge : SxComponentBase
{
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public int Count { get; set; }

    [Parameter]
    public int Max { get; set; } = 99;

    [Parameter]
    public bool Dot { get; set; }

    [Parameter]
    public bool ShowZero { get; set; }

    [Parameter]
    public BadgeAppearance Appearance { get; set; } = BadgeAppearance.Accent;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxBadge>(0);
        builder.AddComponentParameter(1, "Id", Id);
        builder.AddComponentParameter(2, "Class", CombineClass(new[] { "sx-counter-badge", Class }));
        builder.AddComponentParameter(3, "Style", Style);
        builder.AddComponentParameter(4, "Title", Title);
        builder.AddComponentParameter(5, "Appearance", Appearance);
        builder.AddComponentParameter(6, "Content", GetContent());
        builder.AddComponentParameter(7, "Show", ShouldShow());
        builder.AddMultipleAttributes(8, AdditionalAttributes);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(content => content.AddContent(10, ChildContent)));
        builder.CloseComponent();
    }

    /// <summary>
    /// For example, Count 150 with Max 99 gives "99+", and Count 5 gives "5". Dot mode gives no
    /// text regardless of Count.
    /// </summary>
    private string? GetContent()
    {
        if (Dot)
        {
            return null;
        }

        if (Count > Max)
        {
            return $"{Max}+";
        }

        return Count.ToString();
    }

    /// <summary>
    /// Positive counts always show. Zero shows only with ShowZero or Dot, and negative counts never
    /// show.
    /// </summary>
    private bool ShouldShow()
    {
        if (Count > 0)
        {
            return true;
        }

        return Count == 0 && (ShowZero || Dot);
    }
}

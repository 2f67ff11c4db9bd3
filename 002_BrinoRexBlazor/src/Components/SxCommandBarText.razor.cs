/*
 * Provides a command bar text item that can step down from Text to shorter CompactText and
 * MinimalText variants. BuildPresentations yields one presentation per supplied text, each paired
 * with its own layout parameter, and fills _texts in the same order so both lists share indexes.
 * The cascaded tooltip context resolves content from Title with AriaLabel, or else Text, as
 * fallback, and the native title is used only without that context.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Generic;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Static title or description content for <see cref="SxCommandBar"/>.
/// </summary>
public partial class SxCommandBarText : SxCommandBarAdaptiveItemBase
{
    /// <summary>
    /// Parallel to the list returned by BuildPresentations: entry i holds the text for presentation
    /// i.
    /// </summary>
    private readonly List<string> _texts = [];

    /// <summary>
    /// Content used by the widest presentation.
    /// </summary>
    [Parameter, EditorRequired]
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Content used by the middle presentation.
    /// </summary>
    [Parameter]
    public string? CompactText { get; set; }

    /// <summary>
    /// Content used by the narrowest presentation.
    /// </summary>
    [Parameter]
    public string? MinimalText { get; set; }

    /// <summary>
    /// Optional accessible name shared by every text presentation.
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    [Parameter]
    public TypographyVariant Variant { get; set; } = TypographyVariant.Body;

    [Parameter]
    public CommandBarItemLayout ExpandedLayout { get; set; } = CommandBarItemLayout.Content;

    [Parameter]
    public CommandBarItemLayout CompactLayout { get; set; } = CommandBarItemLayout.Content;

    [Parameter]
    public CommandBarItemLayout MinimalLayout { get; set; } = CommandBarItemLayout.Content;

    [CascadingParameter]
    private SxTooltipContext? TooltipContext { get; set; }

    private string? EffectiveTooltipContent => TooltipContext?.ResolveContent(Title, AriaLabel ?? Text);
    private bool HasAmbientTooltip => EffectiveTooltipContent is not null;
    private string? NativeTitle => TooltipContext is null ? Title : null;

    protected override IReadOnlyList<CommandBarItemPresentation> BuildPresentations()
    {
        // Cleared first because the list is refilled on every call. Otherwise, texts from earlier
        // builds would stay ahead of the new ones and break the index pairing.
        _texts.Clear();
        _texts.Add(Text);

        var presentations = new List<CommandBarItemPresentation>
        {
            new("expanded", ExpandedLayout)
        };

        // Only null skips a variant, so an empty string still adds a presentation. With Text
        // "Quarterly report" and only MinimalText "Q", the result is expanded then minimal, and
        // _texts is ["Quarterly report", "Q"], so index 1 holds the minimal text.
        if (CompactText is not null)
        {
            _texts.Add(CompactText);
            presentations.Add(new("compact", CompactLayout));
        }

        if (MinimalText is not null)
        {
            _texts.Add(MinimalText);
            presentations.Add(new("minimal", MinimalLayout));
        }

        return presentations;
    }
}

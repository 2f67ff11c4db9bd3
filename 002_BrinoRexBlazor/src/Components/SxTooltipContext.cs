/*
 * Holds tooltip placement and delay settings and decides which text a tooltip shows.
 * ResolveContent prefers trimmed explicit content, falls back to the trimmed accessible label when
 * fallback is enabled, and otherwise returns null.
 */
namespace BrinoRex.Blazor.Components;

using System;
using BrinoRex.Blazor.Components;

internal sealed class SxTooltipContext
{
    public SxTooltipContext(
        TooltipPosition position = TooltipPosition.Auto,
        int showDelay = SxTooltip.DefaultShowDelay,
        int hideDelay = SxTooltip.DefaultHideDelay,
        bool useAccessibleLabelFallback = true)
    {
        Position = position;
        // Negative delays are clamped to zero, so -100 becomes 0 while 250 stays 250.
        ShowDelay = Math.Max(0, showDelay);
        HideDelay = Math.Max(0, hideDelay);
        UseAccessibleLabelFallback = useAccessibleLabelFallback;
    }

    public TooltipPosition Position { get; }
    public int ShowDelay { get; }
    public int HideDelay { get; }
    public bool UseAccessibleLabelFallback { get; }

    public string? ResolveContent(string? explicitContent, string? accessibleLabel)
    {
        if (!string.IsNullOrWhiteSpace(explicitContent))
        {
            return explicitContent.Trim();
        }

        // A blank label or disabled fallback yields null, so "  " as label returns null rather
        // than an empty string.
        if (!UseAccessibleLabelFallback || string.IsNullOrWhiteSpace(accessibleLabel))
        {
            return null;
        }

        return accessibleLabel.Trim();
    }
}

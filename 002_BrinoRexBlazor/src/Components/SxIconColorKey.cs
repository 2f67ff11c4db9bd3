namespace BrinoRex.Blazor.Components;

/// <summary>
/// Builds the seed that colourful icons hash into a hue, from the values that identify a control
/// (label, id, icon …), so different controls get different but stable icon colours.
/// </summary>
public static class SxIconColorKey
{
    /// <summary>
    /// Joins the non-blank parts, trimmed, with '|'; all blank gives an empty string.
    /// </summary>
    public static string From(params object?[] parts)
    {
        if (parts is null || parts.Length == 0)
            return string.Empty;

        return string.Join('|', parts
            .Select(part => part?.ToString()?.Trim())
            .Where(part => !string.IsNullOrEmpty(part)));
    }
}

using System.Globalization;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Builds the ColorKey an SxIcon hashes into its colourful hue, from the values that identify the
/// icon's place (label, id, icon name …), so the same control gets the same hue on every render.
/// </summary>
public static class SxIconColorKey
{
    /// <summary>
    /// Joins the non-blank parts with '|' (numbers and dates written with the invariant culture);
    /// returns null when every part is null or blank, so the icon falls back to its own seed.
    /// </summary>
    public static string? From(params object?[]? parts)
    {
        if (parts is null || parts.Length == 0)
        {
            return null;
        }

        var values = new List<string>(parts.Length);
        foreach (var part in parts)
        {
            var text = part switch
            {
                null => null,
                string s => s,
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                _ => part.ToString()
            };

            if (!string.IsNullOrWhiteSpace(text))
            {
                values.Add(text.Trim());
            }
        }

        return values.Count == 0 ? null : string.Join("|", values);
    }
}

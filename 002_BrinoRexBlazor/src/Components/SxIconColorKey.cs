using System.Globalization;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Builds the <c>ColorKey</c> that <see cref="SxIcon"/> hashes into its colourful hue, so an icon gets the same
/// colour wherever the same item shows it.
/// </summary>
public static class SxIconColorKey
{
    /// <summary>
    /// Joins the non-blank parts (formatted with the invariant culture) with '|'; null when every part is blank,
    /// so the icon falls back to its cascading key or name.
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
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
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

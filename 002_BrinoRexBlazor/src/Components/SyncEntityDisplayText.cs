/*
 * Chooses a table's display name: an explicit name first, then a "Sync.Entity.<table>"
 * translation, then a humanized table name, with "—" for a blank table name.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

internal static class SyncEntityDisplayText
{
    public static string GetTableDisplayName(
        IBrinoRexLocalizer localizer,
        string tableName,
        string? explicitDisplayName = null)
    {
        if (!string.IsNullOrWhiteSpace(explicitDisplayName))
            return explicitDisplayName;

        if (string.IsNullOrWhiteSpace(tableName))
            return "—";

        var key = "Sync.Entity." + tableName;
        var localized = localizer[key];
        // The key coming back unchanged means no translation exists.
        if (!string.Equals(localized, key, StringComparison.Ordinal))
            return localized;

        return HumanizeTableName(tableName);
    }

    private static string HumanizeTableName(string tableName)
    {
        var value = tableName.Replace('-', ' ').Replace('_', ' ').Trim();
        // Input made only of separators, such as "__", is returned as given.
        if (string.IsNullOrWhiteSpace(value))
            return tableName;

        // The first pattern splits lower-to-upper boundaries ("lineItems" to "line Items"); the
        // second splits acronyms ("HTMLParser" to "HTML Parser").
        value = Regex.Replace(
            value,
            "([a-z0-9])([A-Z])",
            "$1 $2",
            RegexOptions.CultureInvariant);
        value = Regex.Replace(
            value,
            "([A-Z]+)([A-Z][a-z])",
            "$1 $2",
            RegexOptions.CultureInvariant);

        // Words are lowercased first because ToTitleCase leaves all-caps words alone, so "HTML"
        // becomes "Html".
        var textInfo = CultureInfo.InvariantCulture.TextInfo;
        return string.Join(
            ' ',
            value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(word => textInfo.ToTitleCase(word.ToLowerInvariant())));
    }
}

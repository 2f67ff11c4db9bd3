using System.Text;

namespace BrinoRex.AI.CapabilityGenerator;

/// <summary>Name shaping shared by symbol analysis and emission.</summary>
internal static class CapabilityNaming
{
    /// <summary>
    /// Kebab-cases a member name: <c>SetThemeMode</c> → <c>set-theme-mode</c>, <c>OpenAIPanel</c> →
    /// <c>open-ai-panel</c>; underscores and spaces become single dashes.
    /// </summary>
    public static string ToKebab(string name)
    {
        if (string.IsNullOrEmpty(name))
            return string.Empty;

        var sb = new StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (c == '_' || c == ' ' || c == '-' || c == '.')
            {
                if (sb.Length > 0 && sb[sb.Length - 1] != '-')
                    sb.Append('-');
                continue;
            }

            if (char.IsUpper(c))
            {
                var prev = i > 0 ? name[i - 1] : '\0';
                var next = i + 1 < name.Length ? name[i + 1] : '\0';
                var boundary = i > 0 &&
                    (char.IsLower(prev) || char.IsDigit(prev) || (char.IsUpper(prev) && char.IsLower(next)));
                if (boundary && sb.Length > 0 && sb[sb.Length - 1] != '-')
                    sb.Append('-');
                sb.Append(char.ToLowerInvariant(c));
            }
            else
            {
                sb.Append(c);
            }
        }

        return sb.ToString().Trim('-');
    }

    /// <summary>
    /// Turns any text (a fully qualified type name, an assembly name) into a C# identifier part:
    /// each character that is not a letter or digit becomes <c>_</c>
    /// (<c>global::A.B</c> → <c>global__A_B</c>).
    /// </summary>
    public static string ToIdentifierSlug(string text)
    {
        if (string.IsNullOrEmpty(text))
            return "_";

        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
            sb.Append(char.IsLetterOrDigit(c) ? c : '_');
        if (char.IsDigit(sb[0]))
            sb.Insert(0, '_');
        return sb.ToString();
    }
}

namespace BrinoRex.Blazor.FileManager;

/// <summary>
/// Pure helpers for BrinoRex's virtual, forward-slash, rooted file-system paths.
/// </summary>
public static class FilePath
{
    // Internal paths are always forward-slash, rooted, and case-preserving.
    public const string Root = "/";

    /// <summary>Canonicalise a user-supplied path: backslashes to slashes, remove <c>.</c>/<c>..</c>, ensure a leading slash.</summary>
    public static string Normalize(string path)
    {
        // Null, empty and whitespace-only input all map to the root, so callers never see an empty
        // path.
        if (string.IsNullOrWhiteSpace(path))
        {
            return Root;
        }

        var segments = new List<string>();
        // Backslashes become separators and empty segments from "//" or a trailing slash are
        // dropped, so "a\\b//c/" becomes "/a/b/c".
        foreach (var raw in path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // Each segment is trimmed, so " a / b " yields "/a/b"; names with leading or trailing
            // spaces cannot be addressed.
            var segment = raw.Trim();
            if (segment.Length == 0 || segment == ".")
            {
                continue;
            }

            // ".." above the root is ignored rather than rejected: "/../../etc" normalizes to
            // "/etc", which keeps every result rooted under "/".
            if (segment == "..")
            {
                if (segments.Count > 0)
                {
                    segments.RemoveAt(segments.Count - 1);
                }

                continue;
            }

            segments.Add(segment);
        }

        return segments.Count == 0 ? Root : Root + string.Join('/', segments);
    }

    /// <summary>Last segment of the path; empty for the root.</summary>
    public static string Name(string path)
    {
        var normalized = Normalize(path);
        if (normalized == Root)
        {
            return "";
        }

        var slash = normalized.LastIndexOf('/');
        return normalized[(slash + 1)..];
    }

    /// <summary>Parent directory path, or <c>null</c> when already at the root.</summary>
    public static string? Parent(string path)
    {
        var normalized = Normalize(path);
        if (normalized == Root)
        {
            return null;
        }

        var slash = normalized.LastIndexOf('/');
        // A slash at index 0 means a single-segment path such as "/docs", whose parent is the
        // root.
        return slash <= 0 ? Root : normalized[..slash];
    }

    /// <summary>Join a child name onto a directory path, sanitising slashes.</summary>
    public static string Join(string parent, string name)
    {
        var normalized = Normalize(parent);
        // Slashes are trimmed only at the ends of the name, so "a/b" is joined as two levels and
        // is not normalized again.
        var child = (name ?? "").Trim().Trim('/');
        if (child.Length == 0)
        {
            return normalized;
        }

        // Avoids a double slash when joining onto the root: ("/", "x") gives "/x", not "//x".
        return normalized == Root ? Root + child : $"{normalized}/{child}";
    }

    /// <summary>Non-empty segments of the path (excluding the root).</summary>
    public static IReadOnlyList<string> Segments(string path)
    {
        var normalized = Normalize(path);
        return normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>True when the path is the virtual root.</summary>
    public static bool IsRoot(string path)
    {
        return Normalize(path) == Root;
    }
}

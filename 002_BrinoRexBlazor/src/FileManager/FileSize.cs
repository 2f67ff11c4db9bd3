namespace BrinoRex.Blazor.FileManager;

/// <summary>
/// Humanises a byte count with binary units (KB = 1024).
/// </summary>
public static class FileSize
{
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

    /// <summary>Render bytes as a short human-readable size, e.g. <c>"18.0 KB"</c>.</summary>
    public static string Humanize(long bytes)
    {
        // Negative sizes mark directories or unknown sizes and render as an empty string.
        if (bytes < 0)
        {
            return "";
        }

        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        double value = bytes;
        var unitIndex = 0;
        // Stops at PB, so very large values stay in PB, e.g. 2048 PB renders as "2048 PB".
        while (value >= 1024 && unitIndex < Units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        // One optional decimal: 18440 bytes is 18440/1024 = 18.0078, rendered as "18 KB".
        return $"{value:0.#} {Units[unitIndex]}";
    }
}

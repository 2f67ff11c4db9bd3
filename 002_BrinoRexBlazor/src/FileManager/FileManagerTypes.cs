namespace BrinoRex.Blazor.FileManager;

/// <summary>
/// A single name in a listed directory. Plain immutable data.
/// </summary>
public sealed record FileSystemEntry(
    string Name,
    string Path,
    bool IsDirectory,
    long Size = -1,
    DateTimeOffset? Modified = null,
    string? ContentType = null);

/// <summary>
/// One listed directory. A failed list is still a listing carrying an
/// <see cref="Error"/> code instead of entries.
/// </summary>
public sealed record FileSystemListing(string Path, IReadOnlyList<FileSystemEntry> Entries, string? Error = null)
{
    /// <summary>
    /// An empty listing has no error set, which keeps it apart from a failed one.
    /// </summary>
    public static FileSystemListing Empty(string path) =>
        new(path, Array.Empty<FileSystemEntry>());

    public static FileSystemListing Failed(string path, string error) =>
        new(path, Array.Empty<FileSystemEntry>(), error);
}

/// <summary>
/// One segment of the breadcrumb navigation bar.
/// </summary>
public sealed record FileManagerCrumb(string Label, string Path, bool IsRoot);

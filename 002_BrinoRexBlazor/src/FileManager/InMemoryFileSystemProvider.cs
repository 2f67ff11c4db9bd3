/*
 * Serves a tree of InMemoryFileNode objects as a file-system source. ListAsync normalizes the
 * requested path with FilePath, Resolve walks the tree from the root one segment at a time, and
 * the children of the folder it finds become FileSystemEntry values whose paths come from
 * FilePath.Join. A missing path or a file path gives a failed listing with an error code rather
 * than an exception. The tree is only read, and the provider offers no download URLs. CreateDemo
 * builds one fixed sample tree.
 */
namespace BrinoRex.Blazor.FileManager;

/// <summary>
/// Node in an in-memory directory tree.
/// </summary>
public sealed class InMemoryFileNode
{
    public required string Name { get; init; }
    public bool IsDirectory { get; init; }
    public List<InMemoryFileNode> Children { get; init; } = new();
    /// <summary>
    /// Defaults to -1, the value ListAsync reports for every folder.
    /// </summary>
    public long Size { get; init; } = -1;
    public DateTimeOffset? Modified { get; init; }
    public string? ContentType { get; init; }

    /// <summary>
    /// ToList copies the params array into a new list. Calling with no children gives an empty
    /// folder.
    /// </summary>
    public static InMemoryFileNode Folder(string name, DateTimeOffset? modified = null, params InMemoryFileNode[] children)
    {
        return new InMemoryFileNode { Name = name, IsDirectory = true, Modified = modified, Children = children.ToList() };
    }

    public static InMemoryFileNode File(string name, long size, DateTimeOffset? modified = null, string? contentType = null)
    {
        return new InMemoryFileNode { Name = name, IsDirectory = false, Size = size, Modified = modified, ContentType = contentType };
    }
}

/// <summary>
/// An in-memory directory tree projected as a read-only file system for manager demos and tests.
/// </summary>
public sealed class InMemoryFileSystemProvider : IFileSystemDataProvider
{
    private readonly InMemoryFileNode _root;

    /// <param name="root">The root folder node (its name is ignored; the virtual root is "/").</param>
    /// <param name="displayName">Label shown by the source switcher.</param>
    /// <param name="key">Stable identity for the source (defaults to a synthesised token).</param>
    public InMemoryFileSystemProvider(InMemoryFileNode root, string displayName = "Virtual", string? key = null)
    {
        _root = root ?? throw new ArgumentNullException(nameof(root));
        DisplayName = displayName;
        // With no key given, two providers that share a display name also share a key, such as
        // "memory:Virtual".
        Key = key ?? $"memory:{displayName}";
    }

    public string Key { get; }
    public string DisplayName { get; }
    public string RootPath => "/";
    public bool CanDownload => false;

    public Task<FileSystemListing> ListAsync(string path, CancellationToken cancellationToken = default)
    {
        var normalized = FilePath.Normalize(path);
        var node = Resolve(normalized);
        if (node is null)
        {
            // A path that matches no node fails with "not-found". The failed listing keeps the
            // normalized path.
            return Task.FromResult(FileSystemListing.Failed(normalized, "not-found"));
        }

        if (!node.IsDirectory)
        {
            // A path that resolves to a file cannot be listed, so it fails with "not-a-directory".
            return Task.FromResult(FileSystemListing.Failed(normalized, "not-a-directory"));
        }

        // Entries keep the children's stored order, and folders report size -1 whatever their Size
        // holds. Paths are built from the normalized parent: "/assets" plus "css" gives
        // "/assets/css", and "/" plus "css" gives "/css".
        List<FileSystemEntry> entries = node.Children
            .Select(c => new FileSystemEntry(c.Name, FilePath.Join(normalized, c.Name), c.IsDirectory, c.IsDirectory ? -1 : c.Size, c.Modified, c.ContentType))
            .ToList();
        return Task.FromResult(new FileSystemListing(normalized, entries));
    }

    public string? GetDownloadUrl(FileSystemEntry entry) => null;

    /// <summary>
    /// The root has no segments, so it resolves straight to _root. "/assets/css" goes root, then
    /// assets, then css. A file in the middle of a path, as in "/index.html/x", returns null.
    /// Matching is ordinal and case-sensitive, and the first child with a matching name wins.
    /// </summary>
    private InMemoryFileNode? Resolve(string normalizedPath)
    {
        InMemoryFileNode? current = _root;
        foreach (var segment in FilePath.Segments(normalizedPath))
        {
            if (current is null || !current.IsDirectory)
            {
                return null;
            }

            current = current.Children.FirstOrDefault(c => string.Equals(c.Name, segment, StringComparison.Ordinal));
        }

        return current;
    }

    /// <summary>
    /// A small representative static site (css/js/images/blog/downloads) for the browser demos.
    /// </summary>
    public static InMemoryFileSystemProvider CreateDemo(string displayName = "Demo site")
    {
        // One fixed timestamp gives every demo node the same modified value, so the demo listings
        // are the same on every run.
        var stamp = new DateTimeOffset(2026, 6, 10, 9, 30, 0, TimeSpan.Zero);
        var tree = InMemoryFileNode.Folder("/", stamp,
            InMemoryFileNode.Folder("assets", stamp,
                InMemoryFileNode.Folder("css", stamp,
                    InMemoryFileNode.File("site.css", 18_440, stamp, "text/css"),
                    InMemoryFileNode.File("theme.css", 7_209, stamp, "text/css")),
                InMemoryFileNode.Folder("js", stamp,
                    InMemoryFileNode.File("app.js", 42_113, stamp, "text/javascript"),
                    InMemoryFileNode.File("analytics.js", 3_980, stamp, "text/javascript")),
                InMemoryFileNode.Folder("fonts", stamp,
                    InMemoryFileNode.File("inter.woff2", 96_204, stamp, "font/woff2"))),
            InMemoryFileNode.Folder("images", stamp,
                InMemoryFileNode.File("logo.svg", 4_512, stamp, "image/svg+xml"),
                InMemoryFileNode.File("hero.webp", 214_330, stamp, "image/webp"),
                InMemoryFileNode.File("favicon.ico", 1_150, stamp, "image/x-icon")),
            InMemoryFileNode.Folder("blog", stamp,
                InMemoryFileNode.Folder("2026", stamp,
                    InMemoryFileNode.File("launch.html", 28_900, stamp, "text/html"),
                    InMemoryFileNode.File("roadmap.html", 21_440, stamp, "text/html")),
                InMemoryFileNode.Folder("2025", stamp,
                    InMemoryFileNode.File("hello-world.html", 12_205, stamp, "text/html"))),
            InMemoryFileNode.Folder("downloads", stamp,
                InMemoryFileNode.File("brochure.pdf", 1_482_330, stamp, "application/pdf"),
                InMemoryFileNode.File("press-kit.zip", 5_902_114, stamp, "application/zip")),
            InMemoryFileNode.File("index.html", 16_320, stamp, "text/html"),
            InMemoryFileNode.File("about.html", 11_870, stamp, "text/html"),
            InMemoryFileNode.File("sitemap.xml", 2_044, stamp, "application/xml"),
            InMemoryFileNode.File("robots.txt", 142, stamp, "text/plain"));

        // The "demo:" prefix keeps demo keys apart from the "memory:" keys the constructor makes
        // by default.
        return new InMemoryFileSystemProvider(tree, displayName, key: $"demo:{displayName}");
    }
}

namespace BrinoRex.Blazor.FileManager;

/// <summary>
/// Read-only projection of a specific physical folder and its descendants.
/// </summary>
public sealed class LocalFileSystemProvider : IFileSystemDataProvider
{
    private readonly string _rootFull;

    /// <param name="rootDirectory">
    /// Physical directory exposed as the virtual <c>/</c>. Callers decide which folder this is (for example wwwroot); the
    /// provider never exposes anything outside it.
    /// </param>
    /// <param name="displayName">Label shown by the source switcher (defaults to the folder name).</param>
    /// <param name="key">Stable identity for the source.</param>
    public LocalFileSystemProvider(string rootDirectory, string? displayName = null, string? key = null)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory))
        {
            throw new ArgumentException("Root directory is required.", nameof(rootDirectory));
        }

        // The trailing separator is trimmed so the prefix check in TryMapToLocal can append
        // exactly one separator; a drive or filesystem root keeps its own.
        _rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDirectory));
        var folderName = Path.GetFileName(_rootFull);
        // A drive or filesystem root has an empty file name, so the full path is shown as the
        // label instead.
        DisplayName = displayName ?? (string.IsNullOrEmpty(folderName) ? _rootFull : folderName);
        Key = key ?? $"local:{_rootFull}";
    }

    public string Key { get; }

    public string DisplayName { get; }
    public string RootPath => FilePath.Root;
    public bool CanDownload => false;

    public Task<FileSystemListing> ListAsync(string path, CancellationToken cancellationToken = default)
    {
        var normalized = FilePath.Normalize(path);
        if (!TryMapToLocal(normalized, out var localPath))
        {
            return Task.FromResult(FileSystemListing.Failed(normalized, "invalid-path"));
        }

        // When the path is a file, the result is "not-a-directory" instead of "not-found", the
        // same codes the in-memory provider uses.
        if (!Directory.Exists(localPath))
        {
            return Task.FromResult(FileSystemListing.Failed(normalized, File.Exists(localPath) ? "not-a-directory" : "not-found"));
        }

        try
        {
            var entries = new List<FileSystemEntry>();
            // Folders are added before files; the model sorts the list again anyway.
            foreach (var directory in Directory.EnumerateDirectories(localPath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var info = new DirectoryInfo(directory);
                entries.Add(new FileSystemEntry(info.Name, FilePath.Join(normalized, info.Name), true, -1, info.LastWriteTimeUtc));
            }

            foreach (var file in Directory.EnumerateFiles(localPath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var info = new FileInfo(file);
                entries.Add(new FileSystemEntry(info.Name, FilePath.Join(normalized, info.Name), false, info.Length, info.LastWriteTimeUtc));
            }

            return Task.FromResult(new FileSystemListing(normalized, entries));
        }
        catch (UnauthorizedAccessException)
        {
            return Task.FromResult(FileSystemListing.Failed(normalized, "permission-denied"));
        }
        catch (IOException)
        {
            return Task.FromResult(FileSystemListing.Failed(normalized, "io-error"));
        }
    }

    public string? GetDownloadUrl(FileSystemEntry entry) => null;

    private bool TryMapToLocal(string normalizedVirtualPath, out string localPath)
    {
        var relative = normalizedVirtualPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        // GetFullPath resolves any remaining "." or ".." against the root before the containment
        // check below.
        var candidate = Path.GetFullPath(Path.Combine(_rootFull, relative));
        // The prefix includes a separator so that a sibling such as "/srv/site2" does not pass as
        // inside "/srv/site". Comparison is ordinal, so a case difference on a case-insensitive
        // volume is rejected.
        if (candidate.Equals(_rootFull, StringComparison.Ordinal) ||
            candidate.StartsWith(Path.EndsInDirectorySeparator(_rootFull) ? _rootFull : _rootFull + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            localPath = candidate;
            return true;
        }

        // On failure localPath still gets the root, so the out value is never null.
        localPath = _rootFull;
        return false;
    }
}

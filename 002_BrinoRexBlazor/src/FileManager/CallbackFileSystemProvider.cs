/*
 * Adapts a caller-supplied listing callback, and an optional download-URL callback, to the
 * file-system provider contract. The constructor rejects a null key, name or lister and normalizes
 * the root. Each list call normalizes the path before passing it on, and turns any failure except
 * cancellation into a failed listing.
 */
using System.Net.Http;

namespace BrinoRex.Blazor.FileManager;

/// <summary>
/// Data provider driven entirely by caller-supplied callbacks.
/// </summary>
public sealed class CallbackFileSystemProvider : IFileSystemDataProvider
{
    private readonly Func<string, CancellationToken, Task<FileSystemListing>> _lister;
    private readonly Func<FileSystemEntry, string?>? _downloadUrl;

    public CallbackFileSystemProvider(
        string key,
        string displayName,
        Func<string, CancellationToken, Task<FileSystemListing>> lister,
        string rootPath = "/",
        Func<FileSystemEntry, string?>? downloadUrl = null)
    {
        Key = key ?? throw new ArgumentNullException(nameof(key));
        DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
        _lister = lister ?? throw new ArgumentNullException(nameof(lister));
        RootPath = FilePath.Normalize(rootPath);
        _downloadUrl = downloadUrl;
    }

    public string Key { get; }
    public string DisplayName { get; }
    public string RootPath { get; }
    public bool CanDownload => _downloadUrl != null;

    public async Task<FileSystemListing> ListAsync(string path, CancellationToken cancellationToken = default)
    {
        var normalized = FilePath.Normalize(path);
        try
        {
            return await _lister(normalized, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers can tell it apart from a failed listing.
            throw;
        }
        catch (Exception ex)
        {
            // HTTP request failures map to "request-failed" and all others to "error"; the
            // exception message is dropped.
            return FileSystemListing.Failed(normalized, ex is HttpRequestException ? "request-failed" : "error");
        }
    }

    /// <summary>
    /// Directories never get a URL, and without a download callback every entry gets null.
    /// </summary>
    public string? GetDownloadUrl(FileSystemEntry entry)
        => entry.IsDirectory ? null : _downloadUrl?.Invoke(entry);
}

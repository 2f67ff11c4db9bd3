/*
 * Declares a pluggable file-system source with a key, display name and root, an async listing by
 * path, and a download URL that may be null for an entry. It also defines the list or grid view
 * choice.
 */
namespace BrinoRex.Blazor.FileManager
{
    public enum FileManagerViewMode
    {
        List,
        Grid,
    }

    public interface IFileSystemDataProvider
    {
        string Key { get; }

        string DisplayName { get; }

        string RootPath { get; }

        bool CanDownload { get; }

        Task<FileSystemListing> ListAsync(
            string path,
            CancellationToken cancellationToken = default);

        string? GetDownloadUrl(FileSystemEntry entry);
    }
}

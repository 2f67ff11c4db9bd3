using System.ComponentModel;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Presentation;

namespace BrinoRex.Blazor.FileManager;

/// <summary>
/// Presentation model behind the read-only file browser island: the current directory path, its
/// entries, a loading flag, the last error (null on success) and the selected entry.
/// </summary>
[SxAgentObject("File browser", Name = "fileBrowser", Description = "A read-only file/folder browser over a single virtual or local directory tree.")]
public sealed class SxFileManagerModel : SxComponentModel
{
    private string _initialPath = FilePath.Root;
    private IFileSystemDataProvider? _provider;
    private FileManagerViewMode _viewMode;
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Ordinal comparison matches the case-sensitive path comparisons used elsewhere in this model.
    /// </summary>
    private readonly HashSet<string> _selectedPaths = new(StringComparer.Ordinal);

    /// <summary>
    /// Event invoked when a file (non-directory entry) is opened by the user or an agent.
    /// The host owns the navigation target.
    /// </summary>
    public event Action<FileSystemEntry>? FileActivated;

    /// <summary>
    /// Event invoked when the host-visible file selection changes, including reset to no
    /// selection.
    /// </summary>
    public event Action<FileSystemEntry?>? SelectionChanged;

    /// <summary>Monotonic counter bumped whenever <see cref="Entries"/> is replaced (load success or error).</summary>
    public long EntriesVersion { get; private set; }

    /// <summary>Path of the directory currently being browsed (forward-slash, rooted at the source root).</summary>
    [SxAgentState("Path of the directory currently being browsed (forward-slash, rooted at the source root)")]
    public string CurrentPath { get; private set; } = FilePath.Root;

    /// <summary>Entries (files and folders) of the current directory: name, path, isDirectory, size, modified.</summary>
    [SxAgentState("Entries (files and folders) of the current directory: name, path, isDirectory, size, modified")]
    public IReadOnlyList<FileSystemEntry> Entries { get; private set; } = Array.Empty<FileSystemEntry>();

    /// <summary>Whether a directory listing is currently loading.</summary>
    [SxAgentState("Whether a directory listing is currently loading")]
    public bool Loading { get; private set; }

    /// <summary>Error code of the last failed listing (e.g. <c>not-found</c>, <c>permission-denied</c>); null when the listing succeeded.</summary>
    [SxAgentState("Error code of the last failed listing (e.g. not-found, permission-denied); null when the listing succeeded")]
    public string? Error { get; private set; }

    /// <summary>Full path of the entry currently selected/highlighted; null when nothing is selected.</summary>
    [SxAgentState("Full path of the entry currently selected/highlighted; null when nothing is selected")]
    public string? SelectedPath { get; private set; }

    /// <summary>List or grid presentation of the current directory entries.</summary>
    [SxAgentState("How the file list is presented: List (rows) or Grid (large icons)")]
    public FileManagerViewMode ViewMode { get; private set; }

    /// <summary>Whether compact list/grid entries render the larger preview-style affordance.</summary>
    [SxAgentState("Whether grid/list entries render their larger preview affordance instead of the compact icon layout")]
    public bool PreviewEnabled { get; private set; }

    /// <summary>Whether item clicks toggle multi-selection instead of only moving the current item.</summary>
    [SxAgentState("Whether item clicks toggle multi-selection instead of only moving the current item")]
    public bool SelectionMode { get; private set; }

    /// <summary>Full paths of entries currently selected for batch actions.</summary>
    [SxAgentState("Full paths of entries currently selected for batch actions")]
    public IReadOnlyCollection<string> SelectedPaths => _selectedPaths;

    /// <summary>Number of entries currently selected for batch actions.</summary>
    [SxAgentState("Number of entries currently selected for batch actions")]
    public int SelectedEntryCount => _selectedPaths.Count;

    /// <summary>Whether any entry is currently selected for batch actions.</summary>
    [SxAgentState("Whether any entry is currently selected for batch actions")]
    public bool HasSelectedEntries => _selectedPaths.Count > 0;

    /// <summary>Display name of the virtual root (the source's display name).</summary>
    public string RootLabel => _provider?.DisplayName ?? "";

    /// <summary>True when <see cref="CurrentPath"/> is the virtual root.</summary>
    public bool IsAtRoot => FilePath.IsRoot(CurrentPath);

    /// <summary>Breadcrumb chain from the virtual root to <see cref="CurrentPath"/>, inclusive of both.</summary>
    public IReadOnlyList<FileManagerCrumb> Breadcrumbs => BuildCrumbs();

    /// <summary>How many entries are folders.</summary>
    public int FolderCount => Entries.Count(e => e.IsDirectory);

    /// <summary>How many entries are files.</summary>
    public int FileCount => Entries.Count(e => !e.IsDirectory);

    /// <summary>Whether any provider has been attached yet (the component does this in its initializer).</summary>
    public bool HasProvider => _provider is not null;

    /// <summary>Bind a data source and the initial state before the first load: path, view mode and preview preference.</summary>
    public void Attach(IFileSystemDataProvider provider, string? initialPath = null, FileManagerViewMode viewMode = FileManagerViewMode.List, bool previewEnabled = false)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        // The initial path is stored normalized, so "" or "docs\\" becomes "/" or "/docs" before
        // the first load.
        _initialPath = FilePath.Normalize(initialPath ?? provider.RootPath);
        _viewMode = viewMode;
        ViewMode = viewMode;
        PreviewEnabled = previewEnabled;
        CurrentPath = _initialPath;
    }

    protected override async ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
    {
        if (_provider is not null)
        {
            // Without an attached provider initialization loads nothing, and Entries stays empty.
            await LoadAsync(_initialPath, cancellationToken);
        }
    }

    [SxAgentAction("Navigate the browser to a directory and list its contents", Name = "navigate-to", Domain = "file-manager", ReadOnly = true)]
    public Task NavigateToAsync(string path)
    {
        return LoadAsync(FilePath.Normalize(path), CancellationToken.None);
    }

    [SxAgentAction("Open an entry by path: enter it when it is a folder, or select+activate it when it is a file", Name = "open-entry", Domain = "file-manager", ReadOnly = true)]
    public async Task OpenAsync(string path)
    {
        var normalized = FilePath.Normalize(path);
        // A path that is not in the current listing is tried as a directory instead, so opening a
        // file from another folder fails with "not-a-directory".
        var entry = Entries.FirstOrDefault(e => string.Equals(e.Path, normalized, StringComparison.Ordinal));
        if (entry is null)
        {
            await NavigateToAsync(normalized);
            return;
        }

        if (entry.IsDirectory)
        {
            await NavigateToAsync(entry.Path);
        }
        else
        {
            // Selecting happens before activation so FileActivated handlers see SelectedPath
            // already pointing at the file.
            SetSelected(entry);
            FileActivated?.Invoke(entry);
        }
    }

    [SxAgentAction("Go up to the parent directory of the current directory", Name = "go-up", Domain = "file-manager", ReadOnly = true)]
    public async Task GoUpAsync()
    {
        var parent = FilePath.Parent(CurrentPath);
        if (parent is not null)
        {
            await NavigateToAsync(parent);
        }
    }

    [SxAgentAction("Reload the current directory listing", Name = "refresh", Domain = "file-manager", ReadOnly = true)]
    public Task RefreshAsync()
    {
        return LoadAsync(CurrentPath, CancellationToken.None);
    }

    [SxAgentAction("Select (highlight) an entry by path without entering it", Name = "select-entry", Domain = "file-manager", ReadOnly = true)]
    public void Select(string path)
    {
        var normalized = FilePath.Normalize(path);
        // An unknown path gives a null entry. In single-select mode this clears the selection; in
        // selection mode it clears the highlight and leaves the batch set unchanged.
        var entry = Entries.FirstOrDefault(e => string.Equals(e.Path, normalized, StringComparison.Ordinal));
        if (SelectionMode)
        {
            ToggleSelectedPath(entry);
        }
        else
        {
            _selectedPaths.Clear();
            SetSelected(entry);
            if (entry is not null)
            {
                _selectedPaths.Add(entry.Path);
            }
        }

        NotifyChanged();
    }

    [SxAgentAction("Select the first file in the current file manager listing, ignoring folders", Name = "select-first-file", Domain = "file-manager", ReadOnly = true)]
    public void SelectFirstFile()
    {
        var first = Entries.FirstOrDefault(e => !e.IsDirectory);
        _selectedPaths.Clear();
        SetSelected(first);
        if (first is not null)
        {
            _selectedPaths.Add(first.Path);
        }

        NotifyChanged();
    }

    [SxAgentAction("Navigate to a directory path, list it, then select the first file in that directory, ignoring folders", Name = "open-directory-and-select-first-file", Domain = "file-manager", ReadOnly = true)]
    public async Task OpenDirectoryAndSelectFirstFileAsync(string path)
    {
        await NavigateToAsync(path);
        // If the navigation failed or was superseded, this selects from whatever listing Entries
        // holds at that moment.
        SelectFirstFile();
    }

    [SxAgentAction("Switch the file list between a compact List and a Grid of large icons", Name = "set-view-mode", Domain = "file-manager", ReadOnly = true)]
    public void SetViewMode(FileManagerViewMode mode)
    {
        if (ViewMode == mode)
        {
            return;
        }

        ViewMode = mode;
        _viewMode = mode;
        NotifyChanged();
    }

    [SxAgentAction("Switch compact file entries between icon-only and preview-style rendering", Name = "set-preview-enabled", Domain = "file-manager", ReadOnly = true)]
    public void SetPreviewEnabled(bool enabled)
    {
        if (PreviewEnabled == enabled)
        {
            return;
        }

        PreviewEnabled = enabled;
        NotifyChanged();
    }

    [SxAgentAction("Toggle whether file entries are clicked for multi-selection", Name = "toggle-selection-mode", Domain = "file-manager", ReadOnly = true)]
    public void ToggleSelectionMode()
    {
        SetSelectionMode(!SelectionMode);
    }

    public void SetSelectionMode(bool enabled)
    {
        if (SelectionMode == enabled)
        {
            return;
        }

        SelectionMode = enabled;
        // Turning the mode on keeps the batch set and adds the highlighted entry. Turning it off
        // reduces the set to the highlight alone.
        if (enabled && SelectedPath is not null)
        {
            _selectedPaths.Add(SelectedPath);
        }
        else if (!enabled)
        {
            _selectedPaths.Clear();
            if (SelectedPath is not null)
            {
                _selectedPaths.Add(SelectedPath);
            }
        }

        NotifyChanged();
    }

    [SxAgentAction("Select all entries in the current file manager listing", Name = "select-all-entries", Domain = "file-manager", ReadOnly = true)]
    public void SelectAllEntries()
    {
        _selectedPaths.Clear();
        foreach (var entry in Entries)
        {
            _selectedPaths.Add(entry.Path);
        }

        // Selecting entries turns multi-select on; an empty listing leaves the mode as it was.
        SelectionMode = _selectedPaths.Count > 0 || SelectionMode;
        if (SelectedPath is null && Entries.Count > 0)
        {
            SetSelected(Entries[0]);
        }

        NotifyChanged();
    }

    [SxAgentAction("Clear selected entries in the file manager", Name = "clear-selected-entries", Domain = "file-manager", ReadOnly = true)]
    public void ClearSelectedEntries()
    {
        _selectedPaths.Clear();
        SelectionMode = false;
        NotifyChanged();
    }

    [SxAgentAction("Invert selected entries in the current file manager listing", Name = "invert-selected-entries", Domain = "file-manager", ReadOnly = true)]
    public void InvertSelectedEntries()
    {
        // The complement is built before clearing, because the filter reads the current set.
        var inverted = Entries
            .Where(entry => !_selectedPaths.Contains(entry.Path))
            .Select(entry => entry.Path)
            .ToHashSet(StringComparer.Ordinal);
        _selectedPaths.Clear();
        foreach (var path in inverted)
        {
            _selectedPaths.Add(path);
        }

        // Inverting to an empty set does not switch multi-select off.
        SelectionMode = _selectedPaths.Count > 0 || SelectionMode;
        if (SelectedPath is null && Entries.Count > 0)
        {
            SetSelected(Entries[0]);
        }

        NotifyChanged();
    }

    public bool IsEntrySelected(FileSystemEntry entry) => _selectedPaths.Contains(entry.Path);

    public IReadOnlyList<FileSystemEntry> GetSelectedEntries()
    {
        return Entries.Where(entry => _selectedPaths.Contains(entry.Path)).ToList();
    }

    private async Task LoadAsync(string path, CancellationToken externalToken)
    {
        if (_provider is null)
        {
            return;
        }

        // Cancel any in-flight listing so a fast sequence of navigations never lets a stale
        // response overwrite the latest one.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        // Linked to the external token, so cancelling either the caller's token or a newer load
        // stops this listing.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
        _loadCts = cts;

        Loading = true;
        Error = null;
        // Notifying before awaiting lets the UI show Loading while the provider runs.
        NotifyChanged();

        try
        {
            var listing = await _provider.ListAsync(path, cts.Token);
            // Providers may ignore the token, so the result is checked after the await before it
            // is applied.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            // On failure CurrentPath stays on the last good directory while Entries is emptied,
            // and the version bump tells views to re-render.
            if (listing.Error is not null)
            {
                Error = listing.Error;
                Entries = Array.Empty<FileSystemEntry>();
                EntriesVersion++;
                return;
            }

            // The listing's own normalized path is used, so the URL or agent input does not have
            // to be canonical.
            CurrentPath = listing.Path;
            Entries = Sort(listing.Entries);
            EntriesVersion++;

            // Clear the selection when it no longer appears in the new directory.
            if (SelectedPath is not null && !Entries.Any(e => string.Equals(e.Path, SelectedPath, StringComparison.Ordinal)))
            {
                SetSelected(null);
            }

            // Selection is kept only for entries still in the new listing; moving to another
            // folder clears it all.
            DropMissingSelectedPaths();
        }
        catch (OperationCanceledException)
        {
            // A newer navigation superseded this one; leave its results in place.
        }
        catch (Exception exception)
        {
            Error = exception.Message;
            Entries = Array.Empty<FileSystemEntry>();
            EntriesVersion++;
        }
        finally
        {
            // Only the load that still owns the active token is allowed to clear Loading.
            if (ReferenceEquals(_loadCts, cts))
            {
                Loading = false;
                _loadCts = null;
                NotifyChanged();
            }

            // Disposed here whether or not this load still owns it; the newer load's earlier
            // Dispose of the same source is harmless.
            cts.Dispose();
        }
    }
    private void SetSelected(FileSystemEntry? entry)
    {
        var path = entry?.Path;
        // SelectionChanged fires only when the highlighted path actually changes, never for a
        // repeat selection.
        if (string.Equals(SelectedPath, path, StringComparison.Ordinal))
        {
            return;
        }

        SelectedPath = path;
        SelectionChanged?.Invoke(entry);
    }

    private void ToggleSelectedPath(FileSystemEntry? entry)
    {
        SetSelected(entry);
        if (entry is null)
        {
            return;
        }

        // HashSet.Add returns false when the path is already present, which turns the call into a
        // toggle.
        if (!_selectedPaths.Add(entry.Path))
        {
            _selectedPaths.Remove(entry.Path);
        }
    }

    private void DropMissingSelectedPaths()
    {
        if (_selectedPaths.Count == 0)
        {
            return;
        }

        var currentPaths = Entries.Select(entry => entry.Path).ToHashSet(StringComparer.Ordinal);
        _selectedPaths.RemoveWhere(path => !currentPaths.Contains(path));
    }

    private static IReadOnlyList<FileSystemEntry> Sort(IReadOnlyList<FileSystemEntry> entries)
    {
        // Folders come first, then names compared case-insensitively, e.g. "b/", "A.txt", "c.txt".
        return entries
            .OrderByDescending(e => e.IsDirectory)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private IReadOnlyList<FileManagerCrumb> BuildCrumbs()
    {
        var crumbs = new List<FileManagerCrumb>
        {
            new(RootLabel.Length > 0 ? RootLabel : FilePath.Root, FilePath.Root, IsRoot: true)
        };

        var cumulative = "";
        foreach (var segment in FilePath.Segments(CurrentPath))
        {
            // Each crumb carries the cumulative path: "/a/b" yields "/", "/a", "/a/b".
            cumulative = FilePath.Join(cumulative.Length == 0 ? FilePath.Root : cumulative, segment);
            crumbs.Add(new FileManagerCrumb(segment, cumulative, false));
        }

        return crumbs;
    }

    protected override ValueTask DisposeAsyncCore()
    {
        // Cancels any load in flight so its finally block does not notify a disposed model.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
        return ValueTask.CompletedTask;
    }
}

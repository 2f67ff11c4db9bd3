using System.Text.Json;

namespace BrinoRex.Core.Notifications;

/// <summary>
/// The JSON file through which the app tells a desktop companion (tray/menu-bar helper) its
/// notification summary: &lt;directory&gt;/&lt;appId&gt;.notifications.json.
/// </summary>
public static class BrinoRexNotificationGlobalEntryStateFile
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The per-user folder the app and companion share when none is configured.</summary>
    public static string GetDefaultDirectoryPath()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        if (string.IsNullOrEmpty(root))
        {
            root = Path.GetTempPath();
        }

        return Path.Combine(root, "BrinoRex", "notifications");
    }

    public static string GetFilePath(string appId, string? directoryPath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appId);
        var safeId = string.Concat(appId.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        return Path.Combine(string.IsNullOrWhiteSpace(directoryPath) ? GetDefaultDirectoryPath() : directoryPath, safeId + ".notifications.json");
    }

    public static Task<string> WriteAsync(BrinoRexNotificationGlobalEntryState state, string appId, CancellationToken cancellationToken = default)
        => WriteAsync(state, appId, GetDefaultDirectoryPath(), cancellationToken);

    /// <summary>Writes the state (through a temp file of its own, so a reader never sees half a file) and returns the path.</summary>
    public static async Task<string> WriteAsync(BrinoRexNotificationGlobalEntryState state, string appId, string directoryPath, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        var path = GetFilePath(appId, directoryPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(state, JsonOptions), cancellationToken).ConfigureAwait(false);
        File.Move(temp, path, overwrite: true);
        return path;
    }

    public static async Task<BrinoRexNotificationGlobalEntryState?> ReadAsync(string appId, string? directoryPath = null, CancellationToken cancellationToken = default)
    {
        var path = GetFilePath(appId, directoryPath);
        if (!File.Exists(path))
        {
            return null;
        }

        var json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<BrinoRexNotificationGlobalEntryState>(json, JsonOptions);
    }
}

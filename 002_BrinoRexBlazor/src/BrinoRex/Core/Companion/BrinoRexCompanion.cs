using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrinoRex.Core.Companion;

/// <summary>How long the companion helper keeps running.</summary>
public enum BrinoRexCompanionLifetime
{
    /// <summary>The helper exits when the app (its parent process) exits.</summary>
    WithApp,

    /// <summary>The helper stays after the app exits (for example in the tray).</summary>
    Persistent
}

/// <summary>An entry of the companion's tray/menu-bar menu; Route opens that page of the app.</summary>
public sealed record BrinoRexCompanionMenuItem(string Id, string Label, string? Route = null);

/// <summary>The settings the app hands its companion helper through a JSON file.</summary>
public sealed class BrinoRexCompanionConfiguration
{
    public string AppId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string ActivationScheme { get; set; } = string.Empty;
    public string? NotificationStateDirectory { get; set; }
    public string? NotificationAppId { get; set; }
    public string? MainExecutablePath { get; set; }
    public string? IconPath { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public BrinoRexCompanionLifetime Lifetime { get; set; }

    public IReadOnlyList<BrinoRexCompanionMenuItem> MenuItems { get; set; } = [];
}

/// <summary>Reads and writes &lt;directory&gt;/&lt;appId&gt;.companion.json.</summary>
public static class BrinoRexCompanionConfigurationFile
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string GetDefaultDirectoryPath()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        return Path.Combine(string.IsNullOrEmpty(root) ? Path.GetTempPath() : root, "BrinoRex", "companion");
    }

    /// <summary>Writes the configuration and returns the file's path. The app id must not be blank.</summary>
    public static string Write(BrinoRexCompanionConfiguration configuration, string? directoryPath = null)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentException.ThrowIfNullOrWhiteSpace(configuration.AppId);
        var directory = string.IsNullOrWhiteSpace(directoryPath) ? GetDefaultDirectoryPath() : directoryPath;
        Directory.CreateDirectory(directory);
        var safeId = string.Concat(configuration.AppId.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var path = Path.Combine(directory, safeId + ".companion.json");
        File.WriteAllText(path, JsonSerializer.Serialize(configuration, JsonOptions));
        return path;
    }

    public static BrinoRexCompanionConfiguration? Read(string path)
        => File.Exists(path) ? JsonSerializer.Deserialize<BrinoRexCompanionConfiguration>(File.ReadAllText(path), JsonOptions) : null;
}

// Stand-in for the desktop companion helper (the tray / menu-bar program a native BrinoRex app
// ships beside itself). BrinoRexCompanionLauncher starts it with the configuration path and the
// parent process id in its environment. Like the real helper it reads the configuration, follows
// the app's notification state file and shows the tray summary; here the "tray" is a status file
// (<appId>.companion-status.json beside the configuration) and a line on stdout. With lifetime
// WithApp it exits when the app exits; --once writes the summary once and exits.
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

var configurationPath = Environment.GetEnvironmentVariable("BRINOREX_COMPANION_CONFIGURATION_PATH");
if (string.IsNullOrWhiteSpace(configurationPath) || !File.Exists(configurationPath))
{
    Console.Error.WriteLine("companion: BRINOREX_COMPANION_CONFIGURATION_PATH names no file");
    return 2;
}

var configuration = JsonNode.Parse(File.ReadAllText(configurationPath))!.AsObject();
var appId = (string?)configuration["appId"] ?? "app";
var displayName = (string?)configuration["displayName"] ?? appId;
var stateDirectory = (string?)configuration["notificationStateDirectory"] ?? Path.GetDirectoryName(configurationPath)!;
var notificationAppId = (string?)configuration["notificationAppId"] ?? appId;
var withApp = !string.Equals((string?)configuration["lifetime"], "Persistent", StringComparison.OrdinalIgnoreCase);
var menu = configuration["menuItems"] is JsonArray items
    ? items.Select(i => (string?)i?["label"]).Where(l => !string.IsNullOrWhiteSpace(l)).ToArray()
    : [];
Process? parent = null;
if (int.TryParse(Environment.GetEnvironmentVariable("BRINOREX_COMPANION_PARENT_PID"), out var parentId))
{
    try { parent = Process.GetProcessById(parentId); } catch (ArgumentException) { }
}

var statePath = Path.Combine(stateDirectory, Sanitize(notificationAppId) + ".notifications.json");
var statusPath = Path.Combine(Path.GetDirectoryName(configurationPath)!, Sanitize(appId) + ".companion-status.json");
var once = args.Contains("--once");
string? last = null;
while (true)
{
    var (active, unread, latest) = ReadState(statePath);
    var label = active == 0
        ? $"{displayName}: no notifications"
        : $"{displayName}: {active} notification{(active == 1 ? "" : "s")}, {unread} unread" + (latest is null ? "" : $" — {latest}");
    if (label != last)
    {
        last = label;
        var status = new JsonObject
        {
            ["appId"] = appId,
            ["trayLabel"] = label,
            ["badge"] = active > 99 ? "99+" : active.ToString(),
            ["menu"] = new JsonArray(menu.Select(m => (JsonNode?)JsonValue.Create(m)).ToArray()),
            ["processId"] = Environment.ProcessId,
        };
        File.WriteAllText(statusPath, status.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine(label);
    }

    if (once || (withApp && parent is not null && HasExited(parent)))
    {
        return 0;
    }

    Thread.Sleep(500);
}

static (int Active, int Unread, string? Latest) ReadState(string path)
{
    try
    {
        if (!File.Exists(path)) return (0, 0, null);
        var state = JsonNode.Parse(File.ReadAllText(path));
        return ((int?)state?["activeCount"] ?? 0, (int?)state?["unreadCount"] ?? 0, (string?)state?["latestTitle"]);
    }
    catch (Exception exception) when (exception is IOException or JsonException)
    {
        return (0, 0, null);
    }
}

static bool HasExited(Process process)
{
    try { return process.HasExited; } catch (InvalidOperationException) { return true; }
}

static string Sanitize(string id) => string.Concat(id.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

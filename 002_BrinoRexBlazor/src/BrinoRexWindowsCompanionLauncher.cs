/*
 * Starts at most one companion helper executable per host process. It looks for the helper next to
 * the app, then in a Companion subfolder, then under configured development paths. Before
 * launching a fresh copy, it stops other running processes that share the helper's name and
 * resolved path. The new process receives the state directory and this host's process id through
 * environment variables. Every failure is swallowed, so the host keeps running without the
 * companion.
 */
namespace BrinoRex.Blazor;

/// <summary>
/// Options for starting an app-owned Windows companion helper.
/// </summary>
public sealed record BrinoRexWindowsCompanionLaunchOptions(string HelperExecutableName)
{
    /// <summary>
    /// When null, EnsureStarted uses HelperExecutableName in its place.
    /// </summary>
    public string? DiagnosticName { get; init; }
    /// <summary>
    /// When null, the launcher passes the default directory from
    /// BrinoRexNotificationGlobalEntryStateFile instead.
    /// </summary>
    public string? StateDirectory { get; init; }
    /// <summary>
    /// Each entry is tried under every ancestor of the app base directory, nearest first; rooted
    /// entries are used as they are.
    /// </summary>
    public IReadOnlyList<string> DevelopmentRelativePaths { get; init; } = [];
}

public static class BrinoRexWindowsCompanionLauncher
{
    /// <summary>
    /// Environment variable used to give the companion its state directory.
    /// </summary>
    public const string StateDirectoryEnvironmentVariable = "BRINOREX_NOTIFICATION_STATE_DIRECTORY";

    /// <summary>
    /// Environment variable used to give the companion the Blazor host process id.
    /// </summary>
    public const string ParentProcessIdEnvironmentVariable = "BRINOREX_COMPANION_PARENT_PID";

    /// <summary>
    /// Stays 0 until the first EnsureStarted call that passes argument validation, then stays 1 for
    /// the life of the process.
    /// </summary>
    private static int _started;

    public static void EnsureStarted(BrinoRexWindowsCompanionLaunchOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.HelperExecutableName);

        // The flag flips before the helper path is resolved, so a call that finds no helper still
        // makes every later call return here; concurrent callers see 1 and return.
        if (Interlocked.Exchange(ref _started, 1) == 1)
            return;

        var helperPath = ResolveHelperPath(options);
        var diagnosticName = options.DiagnosticName ?? options.HelperExecutableName;
        if (helperPath is null)
            return;

        try
        {
            // Runs before the launch so that a helper left behind by an earlier host is stopped
            // rather than running beside the new one.
            StopExistingHelpers(options.HelperExecutableName, helperPath, diagnosticName);

            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = helperPath,
                WorkingDirectory = Path.GetDirectoryName(helperPath) ?? AppContext.BaseDirectory,
                UseShellExecute = false
            };

            startInfo.Environment[StateDirectoryEnvironmentVariable] =
                options.StateDirectory ?? BrinoRex.Core.Notifications.BrinoRexNotificationGlobalEntryStateFile.GetDefaultDirectoryPath();
            startInfo.Environment[ParentProcessIdEnvironmentVariable] =
                Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Only the handle is disposed here; the started helper keeps running.
            System.Diagnostics.Process.Start(startInfo)?.Dispose();
        }
        catch
        {
            // Companion support is optional.
        }
    }

    private static void StopExistingHelpers(string helperExecutableName, string helperPath, string diagnosticName)
    {
        try
        {
            var fullHelperPath = Path.GetFullPath(helperPath);
            // GetProcessesByName takes the name without its extension, so "helper.exe" becomes
            // "helper"; each match is then checked against the full resolved path.
            foreach (var existing in System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(helperExecutableName)))
                StopHelperProcess(existing, fullHelperPath, diagnosticName);
        }
        catch
        {
            // Best effort cleanup before launching the new helper.
        }
    }

    private static void StopHelperProcess(System.Diagnostics.Process process, string helperPath, string diagnosticName)
    {
        // Every process returned by GetProcessesByName is disposed here, whether or not it
        // matches.
        using (process)
        {
            if (!IsSameHelperProcess(process, helperPath, diagnosticName))
                return;

            try
            {
                process.Kill(entireProcessTree: false);
                // Waits at most two seconds, so a helper that is slow to exit cannot hold up the
                // launch for long.
                process.WaitForExit(milliseconds: 2000);
            }
            catch
            {
                // Best effort cleanup before launching the new helper.
            }
        }
    }

    private static bool IsSameHelperProcess(System.Diagnostics.Process process, string helperPath, string diagnosticName)
    {
        // The host itself is never stopped, even if it runs under the helper's name.
        if (process.Id == Environment.ProcessId)
            return false;

        try
        {
            var processPath = process.MainModule?.FileName;
            return processPath is not null &&
                   string.Equals(Path.GetFullPath(processPath), helperPath, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Some elevated/protected instances cannot expose their module path; treat them as the same helper.
            return true;
        }
    }

    private static string? ResolveHelperPath(BrinoRexWindowsCompanionLaunchOptions options)
    {
        // The first existing file wins, in the order that CandidateHelperPaths yields them.
        foreach (var candidate in CandidateHelperPaths(options))
        {
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    private static IEnumerable<string> CandidateHelperPaths(BrinoRexWindowsCompanionLaunchOptions options)
    {
        var baseDirectory = AppContext.BaseDirectory;
        var helperExecutableName = options.HelperExecutableName;

        yield return Path.GetFullPath(Path.Combine(baseDirectory, helperExecutableName));
        yield return Path.GetFullPath(Path.Combine(baseDirectory, "Companion", helperExecutableName));

        // Example: with base C:\App\bin and relative path tools\helper.exe, this yields
        // C:\App\bin\tools\helper.exe, then C:\App\tools\helper.exe, then C:\tools\helper.exe.
        foreach (var ancestor in EnumerateAncestors(baseDirectory))
        {
            foreach (var relativePath in options.DevelopmentRelativePaths)
                yield return Path.GetFullPath(Path.IsPathRooted(relativePath) ? relativePath : Path.Combine(ancestor, relativePath));
        }
    }

    private static IEnumerable<string> EnumerateAncestors(string path)
    {
        var directory = new DirectoryInfo(path);
        // Parent is null at the root, which ends the walk.
        while (directory is not null)
        {
            yield return directory.FullName;
            directory = directory.Parent;
        }
    }
}

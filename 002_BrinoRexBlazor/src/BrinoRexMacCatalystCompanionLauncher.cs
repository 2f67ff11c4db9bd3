/*
 * Finds a companion helper executable and starts it at most once per host process, first killing
 * any copies already running from the same path. EnsureStarted claims a one-shot flag, then
 * ResolveHelperPath walks the candidates from CandidateHelperPaths in order. If a file exists,
 * StopExistingHelpers kills matching processes and a new one is launched. The new process gets the
 * state directory and the host's process ID through environment variables. Failures at each stage
 * are swallowed, so callers never see an exception after argument validation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BrinoRex.Core.Notifications;

namespace BrinoRex.Blazor;

/// <summary>
/// Options for starting a Mac Catalyst helper executable from the host library.
/// Applications provide their helper executable name and optional bundled paths;
/// the framework owns process startup.
/// </summary>
public sealed record BrinoRexMacCatalystCompanionLaunchOptions(string HelperExecutableName)
{
    /// <summary>
    /// When null, EnsureStarted falls back to HelperExecutableName.
    /// </summary>
    public string? DiagnosticName { get; init; }
    /// <summary>
    /// When null, the helper receives the default directory from
    /// BrinoRexNotificationGlobalEntryStateFile.
    /// </summary>
    public string? StateDirectory { get; init; }
    /// <summary>
    /// These are tried against every ancestor of the base directory, after the bundle locations;
    /// rooted entries are used as given.
    /// </summary>
    public IReadOnlyList<string> DevelopmentRelativePaths { get; init; } = [];
}

public static class BrinoRexMacCatalystCompanionLauncher
{
    public const string StateDirectoryEnvironmentVariable = "BRINOREX_NOTIFICATION_STATE_DIRECTORY";
    public const string ParentProcessIdEnvironmentVariable = "BRINOREX_COMPANION_PARENT_PID";
    /// <summary>
    /// Starts at 0 and is set to 1 by the first EnsureStarted call, then never reset. Later calls
    /// return at once, even if the first call found no helper or failed to launch it.
    /// </summary>
    private static int _started;

    public static void EnsureStarted(BrinoRexMacCatalystCompanionLaunchOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.HelperExecutableName);

        // The atomic exchange lets only one of several concurrent first callers continue.
        if (Interlocked.Exchange(ref _started, 1) == 1)
            return;

        var helperPath = ResolveHelperPath(options);
        var diagnosticName = options.DiagnosticName ?? options.HelperExecutableName;

        if (helperPath is null)
            return;

        try
        {
            // Stopping before starting leaves only the freshly launched helper running from this
            // path.
            StopExistingHelpers(options.HelperExecutableName, helperPath, diagnosticName);

            var startInfo = new ProcessStartInfo
            {
                FileName = helperPath
            };
            startInfo.WorkingDirectory = Path.GetDirectoryName(helperPath) ?? AppContext.BaseDirectory;
            startInfo.UseShellExecute = false;
            // The helper learns where the shared state lives and which process launched it only
            // through these two variables.
            startInfo.Environment[StateDirectoryEnvironmentVariable] =
                options.StateDirectory ?? BrinoRexNotificationGlobalEntryStateFile.GetDefaultDirectoryPath();
            startInfo.Environment[ParentProcessIdEnvironmentVariable] =
                Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Disposing the Process object releases the handle without terminating the helper.
            Process.Start(startInfo)?.Dispose();
        }
        catch (Exception)
        {
        }
    }

    private static void StopExistingHelpers(
        string helperExecutableName,
        string helperPath,
        string diagnosticName)
    {
        try
        {
            var expectedPath = Path.GetFullPath(helperPath);
            // Every Process returned here is disposed by StopHelperProcess, including those that
            // turn out not to match.
            foreach (var process in Process.GetProcessesByName(helperExecutableName))
            {
                StopHelperProcess(process, expectedPath, diagnosticName);
            }
        }
        catch (Exception)
        {
        }
    }

    private static void StopHelperProcess(
        Process process,
        string helperPath,
        string diagnosticName)
    {
        using (process)
        {
            if (!IsSameHelperProcess(process, helperPath, diagnosticName))
                return;

            try
            {
                // Only the matched process is killed, not its children, with a wait of up to 2000
                // ms. A failure on one process is ignored so the loop still checks the rest.
                process.Kill(entireProcessTree: false);
                process.WaitForExit(2000);
            }
            catch (Exception)
            {
            }
        }
    }

    private static bool IsSameHelperProcess(Process process, string helperPath, string diagnosticName)
    {
        // Excludes the host itself in case it shares the helper's executable name.
        if (process.Id == Environment.ProcessId)
            return false;

        try
        {
            var actualPath = process.MainModule?.FileName;
            // Both sides are full paths, compared case-insensitively.
            return actualPath is not null &&
                   string.Equals(Path.GetFullPath(actualPath), helperPath, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // Helper process identity is confirmed by executable name lookup. If macOS
            // denies process-module inspection, still evict the stale copy before starting a
            // fresh helper.
            return true;
        }
    }

    private static string? ResolveHelperPath(BrinoRexMacCatalystCompanionLaunchOptions options)
    {
        // The first existing file wins, so bundle locations take precedence over development
        // paths.
        foreach (var candidate in CandidateHelperPaths(options))
        {
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    private static IEnumerable<string> CandidateHelperPaths(
        BrinoRexMacCatalystCompanionLaunchOptions options)
    {
        var baseDirectory = AppContext.BaseDirectory;
        var helperExecutableName = options.HelperExecutableName;

        yield return Path.GetFullPath(Path.Combine(baseDirectory, helperExecutableName));
        yield return Path.GetFullPath(Path.Combine(baseDirectory, "..", "MacOS", helperExecutableName));
        yield return Path.GetFullPath(Path.Combine(baseDirectory, "..", "Resources", helperExecutableName));

        // Development runs execute from the consuming Catalyst app's bin/... directory.
        foreach (var ancestor in EnumerateAncestors(baseDirectory))
        {
            foreach (var relativePath in options.DevelopmentRelativePaths)
            {
                yield return Path.GetFullPath(
                    Path.IsPathRooted(relativePath)
                        ? relativePath
                        : Path.Combine(ancestor, relativePath));
            }
        }
    }

    /// <summary>
    /// Yields the path itself first, then each parent up to the root.
    /// </summary>
    private static IEnumerable<string> EnumerateAncestors(string path)
    {
        var directory = new DirectoryInfo(path);
        while (directory is not null)
        {
            yield return directory.FullName;
            directory = directory.Parent;
        }
    }
}

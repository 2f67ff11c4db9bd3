/*
 * Starts a companion helper process at most once per host process, on Mac Catalyst, Windows or
 * Linux. EnsureStarted validates the options, writes a configuration file that describes the app,
 * and looks for the helper executable: first in the app base directory, then in its Companion
 * subfolder, then at development paths tried against each ancestor directory. It then kills
 * running processes whose executable path matches that helper and launches the helper. The helper
 * receives the configuration path and this process's ID through environment variables. After
 * validation, any failure is swallowed so that the host keeps running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using BrinoRex.Core.Companion;
using BrinoRex.Core.Notifications;

namespace BrinoRex.Blazor;

public sealed record BrinoRexCompanionLaunchOptions(
    string HelperExecutableName,
    string AppId,
    string DisplayName,
    string ActivationScheme)
{
    public string? DiagnosticName { get; init; }

    public string? NotificationStateDirectory { get; init; }

    public string? NotificationAppId { get; init; }

    public string? ConfigurationDirectory { get; init; }

    public string? IconPath { get; init; }

    public BrinoRexCompanionLifetime Lifetime { get; init; }

    /// <summary>
    /// Defaults to an empty list, so the configuration always receives a non-null menu.
    /// </summary>
    public IReadOnlyList<BrinoRexCompanionMenuItem> MenuItems { get; init; } = [];

    public IReadOnlyList<string> DevelopmentRelativePaths { get; init; } = [];
}

[UnsupportedOSPlatform("browser")]
public static class BrinoRexCompanionLauncher
{
    public const string ConfigurationPathEnvironmentVariable = "BRINOREX_COMPANION_CONFIGURATION_PATH";
    public const string ParentProcessIdEnvironmentVariable = "BRINOREX_COMPANION_PARENT_PID";
    /// <summary>
    /// 0 until the first call past the platform check sets it to 1. It is never reset, so a failed
    /// or helper-less first attempt is not retried.
    /// </summary>
    private static int _started;

    public static void EnsureStarted(BrinoRexCompanionLaunchOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Validation runs before the platform check, so invalid options throw even on platforms
        // where nothing is launched.
        Validate(options);

        if (!OperatingSystem.IsMacCatalyst() && !OperatingSystem.IsWindows() && !OperatingSystem.IsLinux())
        {
            return;
        }

        // Exchange returns the previous value, so only the first caller sees 0 and continues, even
        // when several threads call at once.
        if (Interlocked.Exchange(ref _started, 1) == 1)
        {
            return;
        }

        // Falls back to the display name plus " companion"; for example, "Rex" gives "Rex
        // companion".
        var diagnosticName = options.DiagnosticName ?? options.DisplayName + " companion";

        try
        {
            // The configuration is written before the helper is resolved, so the file exists even
            // when no helper is found.
            var configurationPath = WriteConfiguration(options);
            var helperPath = ResolveHelperPath(options);
            if (helperPath is null)
            {
                return;
            }

            // Existing helpers are stopped before the new one starts, so the newly launched
            // process is never among those killed.
            StopExistingHelpers(options.HelperExecutableName, helperPath, diagnosticName);

            var startInfo = new ProcessStartInfo
            {
                FileName = helperPath,
                WorkingDirectory = Path.GetDirectoryName(helperPath) ?? AppContext.BaseDirectory,
                UseShellExecute = false
            };

            startInfo.Environment[ConfigurationPathEnvironmentVariable] = configurationPath;        
            // Invariant culture keeps the PID as plain digits regardless of the host's culture
            // settings.
            startInfo.Environment[ParentProcessIdEnvironmentVariable] = Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // The Process handle is released at once; the helper itself keeps running. Start may
            // return null.
            Process.Start(startInfo)?.Dispose();
        }
        catch (Exception)
        {
        }
    }

    private static string WriteConfiguration(BrinoRexCompanionLaunchOptions options)
    {
        var stateDirectory = options.NotificationStateDirectory
            ?? BrinoRexNotificationGlobalEntryStateFile.GetDefaultDirectoryPath();

        return BrinoRexCompanionConfigurationFile.Write(
            new BrinoRexCompanionConfiguration
            {
                AppId = options.AppId,
                DisplayName = options.DisplayName,
                ActivationScheme = options.ActivationScheme,
                NotificationStateDirectory = stateDirectory,
                NotificationAppId = options.NotificationAppId,
                MainExecutablePath = Environment.ProcessPath,
                IconPath = options.IconPath,
                Lifetime = options.Lifetime,
                MenuItems = options.MenuItems
            },
            options.ConfigurationDirectory);
    }

    private static void StopExistingHelpers(string helperExecutableName, string helperPath, string diagnosticName)
    {
        try
        {
            var fullHelperPath = Path.GetFullPath(helperPath);

            var helperProcessName = Path.GetFileNameWithoutExtension(helperExecutableName);
            // On Linux every process is examined. Elsewhere only processes named like the
            // executable without its extension are examined, so "Helper.exe" matches processes
            // named "Helper". In both cases the actual match is decided by executable path.
            var candidates = OperatingSystem.IsLinux()
                ? Process.GetProcesses()
                : Process.GetProcessesByName(helperProcessName);

            foreach (var process in candidates)
            {
                StopHelperProcess(process, fullHelperPath, diagnosticName);
            }
        }
        catch (Exception)
        {
            // A stale helper already uses single-instance activation, so continuing to launch
            // is preferable to making the hosting app unavailable.
        }
    }

    private static void StopHelperProcess(Process process, string helperPath, string diagnosticName)
    {
        using (process)
        {
            // Skips the current process and any process whose path does not match. The using block
            // disposes every candidate either way.
            if (process.Id == Environment.ProcessId || !IsSameHelperProcess(process, helperPath, diagnosticName))
            {
                return;
            }

            try
            {
                // Kills only that process, not its children, then waits up to 2000 ms. Errors,
                // such as the process having already exited, are ignored.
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
        try
        {
            var processPath = GetExecutablePath(process);
            // Compares full paths, case-sensitively on Linux and ignoring case elsewhere.
            // Processes whose module cannot be read count as not matching.
            return processPath is not null &&
                   string.Equals(
                       Path.GetFullPath(processPath),
                       helperPath,
                       OperatingSystem.IsLinux()
                           ? StringComparison.Ordinal
                           : StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }       

    private static string? GetExecutablePath(Process process)
    {
        // Reading MainModule can throw for processes this one cannot inspect; the caller catches
        // that.
        return process.MainModule?.FileName;
    }

    /// <summary>
    /// Returns the first candidate that exists, or null, in which case EnsureStarted launches
    /// nothing.
    /// </summary>
    private static string? ResolveHelperPath(BrinoRexCompanionLaunchOptions options)
    {
        foreach (var candidate in CandidateHelperPaths(options))
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    private static IEnumerable<string> CandidateHelperPaths(BrinoRexCompanionLaunchOptions options)
    {
        var appBasePath = AppContext.BaseDirectory;

        yield return Path.GetFullPath(Path.Combine(
            appBasePath,
            options.HelperExecutableName));

        yield return Path.GetFullPath(Path.Combine(
            appBasePath,
            "Companion",
            options.HelperExecutableName));

        // Ancestors run from the base directory up to the root. For example, base /a/b with
        // "tools/h" tries /a/b/tools/h, then /a/tools/h, then /tools/h. A rooted path is yielded
        // once per ancestor.
        foreach (var ancestor in EnumerateAncestors(appBasePath))
        {
            foreach (var relativePath in options.DevelopmentRelativePaths)
            {
                yield return Path.GetFullPath(Path.IsPathRooted(relativePath)
                    ? relativePath
                    : Path.Combine(ancestor, relativePath));
            }
        }
    }

    private static IEnumerable<string> EnumerateAncestors(string path)
    {
        var directory = new DirectoryInfo(path);
        while (directory is not null)
        {
            yield return directory.FullName;
            directory = directory.Parent;
        }
    }

    private static void Validate(BrinoRexCompanionLaunchOptions options)
    {
        // Rejects null, empty and whitespace-only values for all four required fields.
        ArgumentException.ThrowIfNullOrWhiteSpace(options.HelperExecutableName);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.AppId);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.DisplayName);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.ActivationScheme);
    }
}

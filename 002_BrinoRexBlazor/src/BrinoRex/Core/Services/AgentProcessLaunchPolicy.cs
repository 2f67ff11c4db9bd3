namespace BrinoRex.Core.Services;

/// <summary>Decides whether this host may start an agent CLI program.</summary>
public interface IAgentProcessLaunchPolicy
{
    /// <summary>Why <paramref name="commandPath"/> may not be started here; null when it may.</summary>
    string? GetRefusal(string commandPath);
}

/// <summary>
/// A browser host starts no processes; elsewhere the program must exist, as a path or by name on PATH.
/// </summary>
public sealed class DefaultAgentProcessLaunchPolicy : IAgentProcessLaunchPolicy
{
    public string? GetRefusal(string commandPath)
    {
        if (OperatingSystem.IsBrowser())
            return "this host cannot start programs";
        if (string.IsNullOrWhiteSpace(commandPath))
            return "no CLI path configured";
        if (Path.IsPathRooted(commandPath) || commandPath.Contains(Path.DirectorySeparatorChar) || commandPath.Contains(Path.AltDirectorySeparatorChar))
            return File.Exists(commandPath) ? null : $"'{commandPath}' does not exist";

        var extensions = OperatingSystem.IsWindows()
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT").Split(';').Prepend(string.Empty)
            : [string.Empty];
        var found = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => extensions.Any(ext => File.Exists(Path.Combine(dir, commandPath + ext))));
        return found ? null : $"'{commandPath}' is not on PATH";
    }
}

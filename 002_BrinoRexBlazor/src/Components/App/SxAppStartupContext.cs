/*
 * Immutable snapshot of the splash state: the constructor stores the title, status text, optional
 * icon URL, timeout flag and elapsed time in get-only properties that cannot change after
 * construction.
 */
namespace BrinoRex.Blazor.Components.App;

/// <summary>
/// Startup context forwarded to the optional splash-template override zone.
/// </summary>
public sealed class SxAppStartupContext
{
    public SxAppStartupContext(
        string title,
        string statusText,
        string? iconUrl,
        bool timedOut,
        TimeSpan elapsed)
    {
        Title = title;
        StatusText = statusText;
        IconUrl = iconUrl;
        TimedOut = timedOut;
        Elapsed = elapsed;
    }

    public string Title { get; }
    public string StatusText { get; }
    public string? IconUrl { get; }
    public bool TimedOut { get; }
    public TimeSpan Elapsed { get; }
    /// <summary>
    /// Computed from Elapsed on each read; for example, 1.5 seconds gives 1500.
    /// </summary>
    public double ElapsedMilliseconds => Elapsed.TotalMilliseconds;
}

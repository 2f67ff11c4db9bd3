using System.Threading.Tasks;

namespace BrinoRex.Blazor.Services;

/// <summary>No-op implementation when desktop WebView hosting is unavailable.</summary>
public sealed class NullSxScreenshotService : ISxScreenshotService
{
    /// <inheritdoc />
    public bool IsSupported => false;

    /// <inheritdoc />
    public Task<bool> CaptureToFileAsync(string filePath) => Task.FromResult(false);
}

/// <summary>
/// Options for a status bar message. An AutoHideMilliseconds below 800 is raised to 800 per its
/// contract, and Lifetime defaults to the first enum value.
/// </summary>
public sealed class SxStatusBarOptions
{
    /// <summary>Optional bold lead before <see cref="Message"/>.</summary>
    public string? Title { get; set; }

    /// <summary>Primary summary text. Required.</summary>
    public string Message { get; set; } = "";

    /// <summary>Optional secondary line below the title and message.</summary>
    public string? Detail { get; set; }

    /// <summary>Visual intent / tone.</summary>
    public BrinoRex.Blazor.Components.MessageIntent Intent { get; set; }

    /// <summary>Optional Lucide icon name; null uses intent default.</summary>
    public string? Icon { get; set; }

    /// <summary>Determinate progress 0â€“100; null for indeterminate/auto strip.</summary>
    public double? Progress { get; set; }

    /// <summary>Forces the thin progress strip under the row.</summary>
    public bool ShowProgress { get; set; }

    /// <summary>When true, shows a dismiss control that cancels the item immediately.</summary>
    public bool Dismissible { get; set; }

    /// <summary>How the item leaves the stack. Defaults to <see cref="SxStatusBarLifetime.AutoDismiss"/>.</summary>
    public SxStatusBarLifetime Lifetime { get; set; }

    /// <summary>Auto-dismiss delay when <see cref="Lifetime"/> is auto. Ignored for manual/progress; minimum 800 ms.</summary>
    public int AutoHideMilliseconds { get; set; } = 2800;

    /// <summary>Higher values sort earlier regardless of arrival order.</summary>
    public int Priority { get; set; }

    /// <summary>
    /// Shallow copy of every option, so the stored item is not affected when the caller later
    /// mutates this instance; any new property must be added here too.
    /// </summary>
    internal SxStatusBarOptions Clone() => new()
    {
        Title = Title,
        Message = Message,
        Detail = Detail,
        Intent = Intent,
        Icon = Icon,
        Progress = Progress,
        ShowProgress = ShowProgress,
        Dismissible = Dismissible,
        Lifetime = Lifetime,
        AutoHideMilliseconds = AutoHideMilliseconds,
        Priority = Priority
    };
}

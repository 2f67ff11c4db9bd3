namespace BrinoRex.Core.Notifications;

public enum BrinoRexNotificationSeverity
{
    Info,
    Success,
    Warning,
    Error
}

/// <summary>How strongly a notification asks for the user's attention.</summary>
public enum BrinoRexNotificationAttention
{
    Normal,
    Silent,
    ActionRequired
}

public enum BrinoRexNotificationActionStyle
{
    Default,
    Primary,
    Danger
}

public enum BrinoRexNotificationPermissionState
{
    Unknown,
    Granted,
    Denied,
    Unsupported
}

/// <summary>A button on a notification. NavigateTo, when set, is where running it leads.</summary>
public sealed record BrinoRexNotificationAction(string Id, string Label)
{
    public string? Icon { get; init; }

    public BrinoRexNotificationActionStyle Style { get; init; }

    public string? NavigateTo { get; init; }

    /// <summary>Work the action does when run; the notification center awaits it.</summary>
    public Func<CancellationToken, Task>? Execute { get; init; }
}

/// <summary>One notification held by the <see cref="IBrinoRexNotificationCenter"/>.</summary>
public sealed class BrinoRexNotificationItem
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public required string Title { get; init; }

    public string Message { get; init; } = string.Empty;

    public BrinoRexNotificationSeverity Severity { get; init; }

    public BrinoRexNotificationAttention Attention { get; init; }

    public string? Source { get; init; }

    public string? NavigateTo { get; init; }

    public IReadOnlyList<BrinoRexNotificationAction> Actions { get; init; } = [];

    public bool IsRead { get; internal set; }

    /// <summary>How often the same notification (source, title, message) was published while it stood.</summary>
    public int OccurrenceCount { get; internal set; } = 1;

    public DateTimeOffset CreatedAt { get; internal set; } = DateTimeOffset.UtcNow;
}

/// <summary>What running a notification action gave: whether it ran, and where to go next.</summary>
public sealed record BrinoRexNotificationActionResult(bool Succeeded, string? NavigateTo = null);

public sealed class BrinoRexNotificationNavigationRequestedEventArgs(string navigateTo) : EventArgs
{
    public string NavigateTo { get; } = navigateTo;
}

/// <summary>What a system presenter (browser, toast …) is asked to show.</summary>
public sealed record BrinoRexNotificationPresentationRequest(
    string PresentationId,
    string Title,
    string Message,
    BrinoRexNotificationItem Notification,
    string? NavigateTo,
    IReadOnlyDictionary<string, string> ActivationArguments)
{
    public IReadOnlyList<BrinoRexNotificationAction> Actions => Notification.Actions;
}

/// <summary>The summary a global entry (badge, tray companion) shows.</summary>
public sealed record BrinoRexNotificationGlobalEntryState(
    int ActiveCount,
    int UnreadCount,
    string? LatestTitle,
    BrinoRexNotificationSeverity? LatestSeverity,
    DateTimeOffset UpdatedAt);

public interface IBrinoRexNotificationCenter
{
    /// <summary>Standing notifications, newest first.</summary>
    IReadOnlyList<BrinoRexNotificationItem> Current { get; }

    int ActiveCount { get; }

    event Action? Changed;

    /// <summary>Raised once per newly published notification (not for a repeat of a standing one).</summary>
    event Action<BrinoRexNotificationItem>? Published;

    BrinoRexNotificationItem Publish(BrinoRexNotificationItem notification);

    bool MarkRead(Guid notificationId);

    void MarkAllRead();

    bool Dismiss(Guid notificationId);

    Task<BrinoRexNotificationActionResult> ExecuteActionAsync(Guid notificationId, string actionId, CancellationToken cancellationToken = default);
}

public interface IBrinoRexNotificationActivationService
{
    /// <summary>Raised when an activation leads somewhere in the app.</summary>
    event EventHandler<BrinoRexNotificationNavigationRequestedEventArgs>? NavigationRequested;

    /// <summary>Handles a click on a system notification, given the activation arguments it carried.</summary>
    Task ActivateAsync(IReadOnlyDictionary<string, string> arguments, CancellationToken cancellationToken = default);
}

public interface IBrinoRexNotificationPresenter
{
    string PresenterId { get; }

    Task<BrinoRexNotificationPermissionState> GetPermissionStateAsync(CancellationToken cancellationToken = default);

    Task<BrinoRexNotificationPermissionState> RequestPermissionAsync(CancellationToken cancellationToken = default);

    Task PresentAsync(BrinoRexNotificationPresentationRequest request, CancellationToken cancellationToken = default);
}

public interface IBrinoRexNotificationGlobalEntryPresenter
{
    string EntryId { get; }

    Task UpdateAsync(BrinoRexNotificationGlobalEntryState state, CancellationToken cancellationToken = default);
}

public interface IBrinoRexNotificationPresentationCoordinator
{
    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}

public interface IBrinoRexNotificationGlobalEntryCoordinator
{
    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}

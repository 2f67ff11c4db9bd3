namespace BrinoRex.Core.BackgroundTasks;

/// <summary>
/// Runs the app's background task handlers and its scheduled tasks.
/// </summary>
public interface IBrinoRexBackgroundTaskManager
{
    /// <summary>Registers the task handlers; called once at app start.</summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>Starts every scheduled task whose time has come (including ones missed while the app was closed).</summary>
    Task CheckDueScheduledTasksAsync(CancellationToken cancellationToken = default);
}

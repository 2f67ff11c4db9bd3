/*
 * Runs at app root startup to prepare the background task manager, then checks for scheduled tasks
 * that are already due.
 */
using BrinoRex.Core.BackgroundTasks;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Bootstraps generic BrinoRex background task handlers and scheduled task recovery.
/// </summary>
public sealed class BrinoRexBackgroundTaskRootInitializer : ISxAppRootInitializer
{
    private readonly IBrinoRexBackgroundTaskManager _backgroundTasks;

    public BrinoRexBackgroundTaskRootInitializer(IBrinoRexBackgroundTaskManager backgroundTasks)
    {
        _backgroundTasks = backgroundTasks;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _backgroundTasks.InitializeAsync(cancellationToken);
        // Awaited only after InitializeAsync completes, so the due-task check runs on an
        // initialized manager.
        await _backgroundTasks.CheckDueScheduledTasksAsync(cancellationToken);
    }
}

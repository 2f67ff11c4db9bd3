/*
 * Bundles the shell's layout flags and its navigation callbacks into one object that
 * sub-components can read and invoke. The only state that changes after construction is a one-shot
 * flag. A caller sets it through SuppressNextLocationChange before starting a navigation, and the
 * location-change handling calls ConsumeSuppression, which reports it once and resets it.
 */
using BrinoRex.Blazor.Components.App;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Shared cascading context exposing navigation item rendering to sub-components
/// like SxDrawerContent that need full access to nav actions.
/// </summary>
public sealed class SxAppShellContext
{
    /// <summary>
    /// Volatile makes each read see the latest write from any thread; the flag is set only by
    /// SuppressNextLocationChange and cleared only by ConsumeSuppression.
    /// </summary>
    private volatile bool _suppressNextLocationChange;

    /// <summary>
    /// These layout flags are get-only and set once in the constructor, so reflecting a changed
    /// layout takes a new context instance.
    /// </summary>
    public bool Collapsed { get; }
    public bool IsSidebarLayout { get; }
    public bool AlwaysShowSidebar { get; }
    public bool IsInsetStyle { get; }
    public Action ToggleCollapsed { get; }
    public Action<bool> SetAlwaysShowSidebar { get; }
    public Func<Task> OpenDiscovery { get; }
    public Func<Task> OpenSettings { get; }
    public Func<Task> OpenTaskOverview { get; }
    public Func<IReadOnlyList<SxTaskOverviewTask>> GetTaskOverviewTasks { get; }
    public Func<string, Task> ActivateTaskOverviewTask { get; }
    public Func<SxTaskOverviewEntrySelection, Task> PopTaskOverviewEntry { get; }
    public Func<Task> OpenProfile { get; }
    public Func<Task> OpenDiagnostics { get; }
    public Func<Task> OpenSync { get; }
    public Func<Task> OpenSyncLogin { get; }
    public Func<Task> OpenAbout { get; }
    public Func<Task> CloseDrawerAfterNavigation { get; }

    /// <summary>
    /// Marks the next LocationChanged event to be ignored. Call this when you already pushed
    /// drawer navigation state and want the resulting Blazor navigation to preserve it.
    /// </summary>
    public void SuppressNextLocationChange()
    {
        // The flag is a bool, not a counter, so several calls before the next consume still skip
        // only one event.
        _suppressNextLocationChange = true;
    }

    /// <summary>
    /// Returns true once after SuppressNextLocationChange was called, then clears the flag.
    /// </summary>
    internal bool ConsumeSuppression()
    {
        // Clearing before returning true makes the answer single-use: Suppress, then Consume
        // returns true, and a second Consume returns false.
        if (!_suppressNextLocationChange) return false;
        _suppressNextLocationChange = false;
        return true;
    }

    /// <summary>
    /// Only collapsed and isSidebarLayout are required, and any omitted callback leaves its
    /// property null. The task-overview callbacks come last in the parameter list, unlike the
    /// property order, so positional callers must follow the parameters.
    /// </summary>
    public SxAppShellContext(
        bool collapsed,
        bool isSidebarLayout,
        bool alwaysShowSidebar = false,
        bool isInsetStyle = false,
        Action? toggleCollapsed = null,
        Action<bool>? setAlwaysShowSidebar = null,
        Func<Task>? openDiscovery = null,
        Func<Task>? openSettings = null,
        Func<Task>? openTaskOverview = null,
        Func<Task>? openProfile = null,
        Func<Task>? openDiagnostics = null,
        Func<Task>? openSync = null,
        Func<Task>? openSyncLogin = null,
        Func<Task>? openAbout = null,
        Func<Task>? closeDrawerAfterNavigation = null,
        Func<IReadOnlyList<SxTaskOverviewTask>>? getTaskOverviewTasks = null,
        Func<string, Task>? activateTaskOverviewTask = null,
        Func<SxTaskOverviewEntrySelection, Task>? popTaskOverviewEntry = null)
    {
        Collapsed = collapsed;
        IsSidebarLayout = isSidebarLayout;
        AlwaysShowSidebar = alwaysShowSidebar;
        IsInsetStyle = isInsetStyle;
        ToggleCollapsed = toggleCollapsed;
        SetAlwaysShowSidebar = setAlwaysShowSidebar;
        OpenDiscovery = openDiscovery;
        OpenSettings = openSettings;
        OpenTaskOverview = openTaskOverview;
        OpenProfile = openProfile;
        OpenDiagnostics = openDiagnostics;
        OpenSync = openSync;
        OpenSyncLogin = openSyncLogin;
        OpenAbout = openAbout;
        CloseDrawerAfterNavigation = closeDrawerAfterNavigation;
        GetTaskOverviewTasks = getTaskOverviewTasks;
        ActivateTaskOverviewTask = activateTaskOverviewTask;
        PopTaskOverviewEntry = popTaskOverviewEntry;
    }
}

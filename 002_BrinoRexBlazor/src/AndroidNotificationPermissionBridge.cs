/*
 * Shows the Android 13+ post-notifications prompt from the last registered activity and turns the
 * platform's result callback into a task. RegisterActivity must run before
 * RequestPostNotificationsAsync, and the activity's permission-result override must pass its
 * arguments to OnRequestPermissionsResult, which completes the waiting task. The weak activity
 * reference and the single pending completion source are shared state guarded by one lock, so
 * overlapping callers share one open prompt. Below API 33 the permission counts as granted and no
 * prompt is shown.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using BrinoRex.Core.Notifications;

namespace BrinoRex.Blazor;

public static class AndroidNotificationPermissionBridge
{
    /// <summary>
    /// OnRequestPermissionsResult ignores results whose request code differs from this one.
    /// </summary>
    public const int PostNotificationsRequestCode = 20053;

    private static readonly object Sync = new();
    /// <summary>
    /// The reference is weak, so a destroyed activity can be collected; GetActivity then returns
    /// null.
    /// </summary>
    private static WeakReference<Activity>? _activity;
    private static TaskCompletionSource<BrinoRexNotificationPermissionState>? _pendingRequest;

    public static void RegisterActivity(Activity activity)
    {
        if (activity is null)
        {
            return;
        }

        lock (Sync)
        {
            _activity = new WeakReference<Activity>(activity);
        }
    }

    public static Task<BrinoRexNotificationPermissionState> RequestPostNotificationsAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var currentState = GetPermissionState();
        // A Denied state on API 33+ still goes on to show the prompt.
        if (currentState == BrinoRexNotificationPermissionState.Granted || !OperatingSystem.IsAndroidVersionAtLeast(33))
        {
            return Task.FromResult(currentState);
        }

        var activity = GetActivity();
        if (activity is null)
        {
            // Unknown rather than Denied, because no prompt could be shown without an activity.
            return Task.FromResult(BrinoRexNotificationPermissionState.Unknown);
        }

        TaskCompletionSource<BrinoRexNotificationPermissionState> request;
        lock (Sync)
        {
            // A second caller gets the task that is already waiting instead of opening a second
            // dialog.
            if (_pendingRequest?.Task is { IsCompleted: false } pending)
            {
                return pending;
            }

            // Awaiting code then runs after OnRequestPermissionsResult returns rather than inside
            // the Android callback.
            request = new TaskCompletionSource<BrinoRexNotificationPermissionState>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingRequest = request;
        }

        // Cancelling ends the task but leaves the dialog on screen; a result that arrives later
        // calls TrySetResult on a finished source, which has no effect.
        var cancellationRegistration = cancellationToken.Register(
            () => request.TrySetCanceled(cancellationToken));
        _ = request.Task.ContinueWith(
            _ => cancellationRegistration.Dispose(),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        activity.RequestPermissions(
            [Android.Manifest.Permission.PostNotifications],
            PostNotificationsRequestCode);

        return request.Task;
    }

    public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
    {
        if (requestCode != PostNotificationsRequestCode)
        {
            return;
        }

        TaskCompletionSource<BrinoRexNotificationPermissionState>? request;
        lock (Sync)
        {
            // Taking and clearing the request inside the lock means one result completes it once
            // and the next call starts a new one.
            request = _pendingRequest;
            _pendingRequest = null;
        }

        // An empty grantResults array counts as Denied.
        var granted = grantResults.Length > 0 && grantResults[0] == Permission.Granted;
        request?.TrySetResult(granted
            ? BrinoRexNotificationPermissionState.Granted
            : BrinoRexNotificationPermissionState.Denied);
    }

    public static BrinoRexNotificationPermissionState GetPermissionState()
    {
        if (!OperatingSystem.IsAndroidVersionAtLeast(33))
        {
            return BrinoRexNotificationPermissionState.Granted;
        }

        return Application.Context.CheckSelfPermission(Android.Manifest.Permission.PostNotifications) == Permission.Granted
            ? BrinoRexNotificationPermissionState.Granted
            : BrinoRexNotificationPermissionState.Denied;
    }

    private static Activity? GetActivity()
    {
        lock (Sync)
        {
            return _activity?.TryGetTarget(out var activity) == true ? activity : null;
        }
    }
}

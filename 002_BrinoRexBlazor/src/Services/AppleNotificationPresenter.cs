/*
 * Maps the app's notification requests onto the UserNotifications framework. Construction installs
 * the activation bridge. Permission calls read the current authorization status and prompt only
 * when it is undetermined. Presenting builds the content, an optional action category and a
 * one-second trigger, then adds the request. Each callback-based UNUserNotificationCenter call is
 * wrapped in a TaskCompletionSource, which a token registration can cancel. Categories live in a
 * static, lock-guarded dictionary shared by all instances, because the framework accepts only the
 * whole category set at once.
 */
using Foundation;
using BrinoRex.Core.Notifications;
using UserNotifications;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// User Notifications presenter for Apple-family platform identities and apps
/// that reuse this Apple BrinoRex runtime.
/// </summary>
public sealed class AppleNotificationPresenter : IBrinoRexNotificationPresenter
{
    /// <summary>
    /// Every new instance calls Install again, passing its own activation service.
    /// </summary>
    public AppleNotificationPresenter(IBrinoRexNotificationActivationService activationService)
    {
        AppleNotificationActivationBridge.Install(activationService);
    }

    public string PresenterId => "apple";

    public async Task<BrinoRexNotificationPermissionState> GetPermissionStateAsync(CancellationToken cancellationToken = default)
    {
        return MapAuthorizationStatus((await GetNotificationSettingsAsync(cancellationToken)
            .ConfigureAwait(false)).AuthorizationStatus);
    }

    public async Task<BrinoRexNotificationPermissionState> RequestPermissionAsync(CancellationToken cancellationToken = default)
    {
        var state = await GetPermissionStateAsync(cancellationToken).ConfigureAwait(false);
        // Only an undetermined status leads to a system prompt. Granted or Denied is returned
        // unchanged, so a user who declined is not asked again here.
        if (state != BrinoRexNotificationPermissionState.Default)
        {
            return state;
        }

        // The prompt's granted flag maps directly to Granted or Denied, and the status is not read
        // again afterwards.
        return await RequestAuthorizationAsync(cancellationToken).ConfigureAwait(false)
            ? BrinoRexNotificationPermissionState.Granted
            : BrinoRexNotificationPermissionState.Denied;
    }

    public async Task PresentAsync(
        BrinoRexNotificationPresentationRequest request,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once here. After this point it can only interrupt the wait for
        // the request to be added.
        cancellationToken.ThrowIfCancellationRequested();

        // Silent attention leaves Sound null, so the notification arrives without sound; any other
        // attention uses the default sound. UserInfo carries the activation arguments together
        // with the presentation id.
        var content = new UNMutableNotificationContent
        {
            Title = request.Title,
            Body = request.Message,
            Sound = request.Notification.Attention == BrinoRexNotificationAttention.Silent
                ? null
                : UNNotificationSound.Default,
            UserInfo = CreateUserInfo(request)
        };

        if (request.Actions.Count > 0)
        {
            // The category id is derived from the presentation id, so each presentation with
            // actions gets its own category; for example, presentation "abc" becomes
            // "brinorex.notification.abc".
            var categoryId = $"brinorex.notification.{request.PresentationId}";
            content.CategoryIdentifier = categoryId;
            // SetNotificationCategories replaces the whole registered set, so every category
            // registered so far is passed again with the new one.
            RegisterCategory(categoryId, request.Actions);
        }

        // A one-second, non-repeating time-interval trigger delivers the notification shortly
        // after the request is added.
        var trigger = UNTimeIntervalNotificationTrigger.CreateTrigger(1, false);
        // The presentation id also serves as the request identifier, so a new request with the
        // same id replaces a pending one that has that id.
        var notificationRequest = UNNotificationRequest.FromIdentifier(
            request.PresentationId,
            content,
            trigger);
        await AddNotificationRequestAsync(notificationRequest, cancellationToken).ConfigureAwait(false);
    }

    private static readonly object CategoriesLock = new();
    /// <summary>
    /// Entries are never removed, so the set handed to the system grows by one for each distinct
    /// presentation id that carries actions.
    /// </summary>
    private static readonly Dictionary<string, UNNotificationCategory> RegisteredCategories = new();

    private static void RegisterCategory(
        string categoryId,
        IReadOnlyList<BrinoRexNotificationAction> actions)
    {
        const UNNotificationCategoryOptions options = UNNotificationCategoryOptions.None;
        // Only the first three actions are registered, and any further actions are dropped without
        // notice.
        var notificationActions = actions
            .Take(3)
            .Select(action => UNNotificationAction.FromIdentifier(action.Id, action.Label, MapActionOptions(action.Style)))
            .ToArray();

        // The category has no intent identifiers and no category options.
        var category = UNNotificationCategory.FromIdentifier(
            categoryId,
            notificationActions,
            System.Array.Empty<string>(),
            options);

        // The lock keeps the dictionary update and the SetNotificationCategories call together, so
        // two concurrent presentations cannot each register a set that lacks the other's category.
        lock (CategoriesLock)
        {
            RegisteredCategories[categoryId] = category;
            UNUserNotificationCenter.Current.SetNotificationCategories(
                new NSSet<UNNotificationCategory>(RegisteredCategories.Values.ToArray()));
        }
    }

    private static async Task<UNNotificationSettings> GetNotificationSettingsAsync(CancellationToken cancellationToken)
    {
        var tcs = new TaskCompletionSource<UNNotificationSettings>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The registration is disposed when the method returns. Because the source is completed
        // with TrySet calls, a result that arrives after cancellation is ignored instead of
        // throwing.
        using var registration = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
        UNUserNotificationCenter.Current.GetNotificationSettings(settings => tcs.TrySetResult(settings));
        return await tcs.Task.ConfigureAwait(false);
    }

    private static async Task<bool> RequestAuthorizationAsync(CancellationToken cancellationToken)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var registration = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
        UNUserNotificationCenter.Current.RequestAuthorization(
            UNAuthorizationOptions.Alert | UNAuthorizationOptions.Badge | UNAuthorizationOptions.Sound,
            (granted, error) =>
            {
                // A framework error becomes an InvalidOperationException carrying its localized
                // description, which faults the awaited task.
                if (error is not null)
                {
                    tcs.TrySetException(new InvalidOperationException(error.LocalizedDescription));
                    return;
                }

                tcs.TrySetResult(granted);
            });
        return await tcs.Task.ConfigureAwait(false);
    }

    private static async Task AddNotificationRequestAsync(
        UNNotificationRequest request,
        CancellationToken cancellationToken)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var registration = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
        UNUserNotificationCenter.Current.AddNotificationRequest(
            request,
            error =>
            {
                if (error is not null)
                {
                    tcs.TrySetException(new InvalidOperationException(error.LocalizedDescription));
                    return;
                }

                tcs.TrySetResult();
            });
        await tcs.Task.ConfigureAwait(false);
    }

    private static NSDictionary CreateUserInfo(BrinoRexNotificationPresentationRequest request)
    {
        // The activation arguments plus a presentationId entry become string-to-string pairs; for
        // example, {"route": "/inbox"} with id "abc" gives the keys route and presentationId.
        var items = request.ActivationArguments
            .Append(new KeyValuePair<string, string>("presentationId", request.PresentationId))
            .ToArray();
        var keys = items.Select(static pair => new NSString(pair.Key)).ToArray();
        var values = items.Select(static pair => (NSObject)new NSString(pair.Value)).ToArray();
        return NSDictionary.FromObjectsAndKeys(values, keys);
    }

    private static UNNotificationActionOptions MapActionOptions(BrinoRexNotificationActionStyle style)
    {
        // Destructive actions are flagged both destructive and foreground, so every action brings
        // the app to the foreground when chosen.
        return style == BrinoRexNotificationActionStyle.Destructive
            ? UNNotificationActionOptions.Destructive | UNNotificationActionOptions.Foreground
            : UNNotificationActionOptions.Foreground;
    }

    private static BrinoRexNotificationPermissionState MapAuthorizationStatus(UNAuthorizationStatus authorizationStatus)
    {
        // Provisional and ephemeral authorizations count as Granted. NotDetermined and any
        // unlisted value fall to Default, which is the only state in which RequestPermissionAsync
        // prompts.
        return authorizationStatus switch
        {
            UNAuthorizationStatus.Authorized or
                UNAuthorizationStatus.Provisional or
                UNAuthorizationStatus.Ephemeral => BrinoRexNotificationPermissionState.Granted,
            UNAuthorizationStatus.Denied => BrinoRexNotificationPermissionState.Denied,
            _ => BrinoRexNotificationPermissionState.Default
        };
    }
}

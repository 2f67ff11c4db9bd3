/*
 * Routes taps on user notifications and activation URLs into the
 * IBrinoRexNotificationActivationService as string dictionaries limited to five known keys.
 * Install caches the service and registers a nested UNUserNotificationCenter delegate. When a
 * response arrives, that delegate reads the cached service, pulls arguments from the
 * notification's userInfo and the chosen action, and starts activation. ActivateUrlAsync prefers
 * the same cached service and feeds it arguments parsed from the URL query. Both paths drop
 * unknown keys and skip activation when no arguments remain.
 */
using Foundation;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Core.Notifications;
using UserNotifications;

namespace BrinoRex.Blazor;

public static class AppleNotificationActivationBridge
{
    /// <summary>
    /// Only these keys are copied from userInfo or accepted from a URL query. Any other key is
    /// dropped.
    /// </summary>
    private static readonly string[] KnownKeys =
    [
        "notificationId",
        "actionId",
        "navigateTo",
        "source",
        "presentationId"
    ];

    /// <summary>
    /// Guards the update of the cached service and the delegate assignment. The delegate and
    /// ActivateUrlAsync read the field without taking this lock.
    /// </summary>
    private static readonly object Sync = new();
    private static AppleNotificationCenterDelegate? _delegate;
    private static IBrinoRexNotificationActivationService? _activationService;

    public static void Install(IServiceProvider services)
    {
        // A service cached by an earlier Install takes priority over one resolved from services.
        // When neither is available, nothing is installed.
        var activationService = _activationService
            ?? services?.GetService(typeof(IBrinoRexNotificationActivationService)) as IBrinoRexNotificationActivationService;

        if (activationService is not null)
        {
            Install(activationService);
        }
    }

    public static void Install(IBrinoRexNotificationActivationService activationService)
    {
        ArgumentNullException.ThrowIfNull(activationService);

        lock (Sync)
        {
            _activationService = activationService;
            // The delegate is created once and reused, so a repeated Install only replaces the
            // cached service and assigns the same delegate again.
            _delegate ??= new AppleNotificationCenterDelegate();
            UNUserNotificationCenter.Current.Delegate = _delegate;
        }
    }

    public static IReadOnlyDictionary<string, string> ExtractActivationArguments(
        NSDictionary? userInfo,
        string? responseActionId = null)
    {
        var arguments = new Dictionary<string, string>(StringComparer.Ordinal);

        if (userInfo is not null)
        {
            foreach (var key in KnownKeys)
            {
                // Values are converted with ToString, and blank ones are left out, so a key that
                // is present with empty content does not appear.
                var value = userInfo.ObjectForKey(new NSString(key))?.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    arguments[key] = value;
                }
            }
        }

        // A real action overrides any actionId from userInfo. Example: userInfo {notificationId:
        // 42, navigateTo: /inbox} with action reply gives those two keys plus actionId reply. With
        // the default-tap or dismiss identifier, actionId stays as userInfo had it.
        if (IsNotificationAction(responseActionId))
        {
            arguments["actionId"] = responseActionId!;
        }

        return arguments;
    }

    public static Task ActivateUrlAsync(
        IServiceProvider services,
        NSUrl? url,
        CancellationToken cancellationToken = default)
    {
        var activationService = _activationService
            ?? services?.GetService(typeof(IBrinoRexNotificationActivationService)) as IBrinoRexNotificationActivationService;

        if (activationService is null)
        {
            return Task.CompletedTask;
        }

        var arguments = ParseActivationUrl(url);
        // A URL with no known query keys triggers no activation and returns a completed task.
        return arguments.Count == 0
            ? Task.CompletedTask
            : activationService.ActivateAsync(arguments, cancellationToken);
    }

    public static IReadOnlyDictionary<string, string> ParseActivationUrl(NSUrl? url)
    {
        // Anything that is not a valid absolute URI gives an empty dictionary rather than an
        // exception.
        if (url is null || !Uri.TryCreate(url.AbsoluteString, UriKind.Absolute, out var uri))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        return ParseQueryString(uri.Query);
    }

    private static bool IsNotificationAction(string? actionId)
        => !string.IsNullOrWhiteSpace(actionId)
           && !string.Equals(actionId, "com.apple.UNNotificationDefaultActionIdentifier", StringComparison.Ordinal)
           && !string.Equals(actionId, "com.apple.UNNotificationDismissActionIdentifier", StringComparison.Ordinal);

    private static IReadOnlyDictionary<string, string> ParseQueryString(string? query)
    {
        var arguments = new Dictionary<string, string>(StringComparer.Ordinal);

        if (string.IsNullOrWhiteSpace(query))
        {
            return arguments;
        }

        // Uri.Query keeps its leading question mark, which is removed here before the string is
        // split into pairs.
        var normalizedQuery = query[0] == '?' ? query[1..] : query;
        var pairs = normalizedQuery.Split('&', StringSplitOptions.RemoveEmptyEntries);

        foreach (var pair in pairs)
        {
            var separatorIndex = pair.IndexOf('=', StringComparison.Ordinal);
            var rawKey = separatorIndex >= 0 ? pair[..separatorIndex] : pair;
            // A pair with no = becomes a key with an empty value.
            var rawValue = separatorIndex >= 0 ? pair[(separatorIndex + 1)..] : string.Empty;

            // Plus signs become spaces before percent-decoding, so %2B still decodes to a literal
            // plus.
            var key = Uri.UnescapeDataString(rawKey.Replace('+', ' '));
            var value = Uri.UnescapeDataString(rawValue.Replace('+', ' '));

            // Keys are matched ignoring case but stored as written in the URL, and a later
            // duplicate overwrites an earlier one. Example: ?NavigateTo=%2Fhome&x=1&source=a+b
            // gives NavigateTo=/home and source=a b.
            if (string.IsNullOrWhiteSpace(key) || !KnownKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            arguments[key] = value;
        }

        return arguments;
    }

    private sealed class AppleNotificationCenterDelegate : UNUserNotificationCenterDelegate
    {
        public override void DidReceiveNotificationResponse(
            UNUserNotificationCenter center,
            UNNotificationResponse response,
            Action completionHandler)
        {
            // completionHandler sits in finally, so the system is told the response was handled
            // even after the early return or if extraction throws.
            try
            {
                var activationService = _activationService;
                if (activationService is null)
                {
                    return;
                }

                var arguments = ExtractActivationArguments(
                    response.Notification.Request.Content.UserInfo,
                    response.ActionIdentifier);

                if (arguments.Count > 0)
                {
                    // Activation is started but not awaited, so its result and any failure go
                    // unobserved here and the handler returns at once.
                    _ = activationService.ActivateAsync(arguments, default);
                }
            }
            finally
            {
                completionHandler();
            }
        }

        public override void WillPresentNotification(
            UNUserNotificationCenter center,
            UNNotification notification,
            Action<UNNotificationPresentationOptions> completionHandler)
        {
            // Asks the system to show the alert, update the badge and play the sound even while
            // the app is in the foreground.
            completionHandler(
                UNNotificationPresentationOptions.Alert
                | UNNotificationPresentationOptions.Badge
                | UNNotificationPresentationOptions.Sound);
        }
    }
}

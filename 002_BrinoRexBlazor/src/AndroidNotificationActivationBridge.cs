/*
 * Forwards a notification tap on Android to the app's activation service. ActivateAsync uses the
 * service set by Install if there is one, and otherwise looks it up in the given service provider.
 * It then reads a fixed list of string extras from the intent and calls the service only if at
 * least one of them holds text. With no service or no matching extras, it returns a completed task
 * and does nothing.
 */
using Android.Content;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Core.Notifications;

namespace BrinoRex.Blazor;

public static class AndroidNotificationActivationBridge
{
    private static readonly string[] KnownKeys =
    [
        "notificationId",
        "actionId",
        "navigateTo",
        "source",
        "presentationId"
    ];

    private static IBrinoRexNotificationActivationService? _activationService;

    public static void Install(IBrinoRexNotificationActivationService activationService)
        => _activationService = activationService;

    public static Task ActivateAsync(
        IServiceProvider services,
        Intent? intent,
        CancellationToken cancellationToken = default)
    {
        // A service set by Install wins over the container, so the provider may be null once
        // Install has run.
        var activationService = _activationService
            ?? services?.GetService(typeof(IBrinoRexNotificationActivationService)) as IBrinoRexNotificationActivationService;

        if (activationService is null)
        {
            return Task.CompletedTask;
        }

        var arguments = ExtractActivationArguments(intent);
        // An intent that carries none of the known keys is treated as not coming from a
        // notification.
        return arguments.Count == 0
            ? Task.CompletedTask
            : activationService.ActivateAsync(arguments, cancellationToken);
    }

    public static IReadOnlyDictionary<string, string> ExtractActivationArguments(Intent? intent)
    {
        var extras = intent?.Extras;
        if (extras is null)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only these keys are read, and blank values are dropped; extras of navigateTo "home" and
        // source " " give just {navigateTo: "home"}.
        foreach (var key in KnownKeys)
        {
            var value = intent!.GetStringExtra(key);
            if (!string.IsNullOrWhiteSpace(value))
            {
                result[key] = value;
            }
        }

        return result;
    }
}

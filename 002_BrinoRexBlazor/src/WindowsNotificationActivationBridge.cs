/*
 * Turns a companion's launch argument string into name/value pairs and passes them to the host's
 * notification activation service. A service given to Install is used first; otherwise
 * ActivateAsync asks the supplied service provider. When neither yields a service, or parsing
 * finds no pairs, it returns a completed task without calling anything.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.Core.Notifications;

namespace BrinoRex.Blazor;

/// <summary>
/// Hands native Windows notification activation data from an app-owned companion into the
/// generic BrinoRex notification activation service registered in the host app.
/// </summary>
public static class WindowsNotificationActivationBridge
{
    /// <summary>
    /// Set by Install and shared by every ActivateAsync call; null means the service provider is
    /// asked instead.
    /// </summary>
    private static IBrinoRexNotificationActivationService? _activationService;

    public static void Install(IBrinoRexNotificationActivationService activationService)
    {
        _activationService = activationService;
    }

    public static Task ActivateAsync(IServiceProvider? services, string? launchArguments, CancellationToken cancellationToken = default)
    {
        var activationService = _activationService ?? services?.GetService(typeof(IBrinoRexNotificationActivationService)) as IBrinoRexNotificationActivationService;
        if (activationService is null)
            return Task.CompletedTask;

        var arguments = ParseLaunchArguments(launchArguments);
        return arguments.Count == 0
            ? Task.CompletedTask
            : activationService.ActivateAsync(arguments, cancellationToken);
    }

    public static IReadOnlyDictionary<string, string> ParseLaunchArguments(string? launchArguments)
    {
        // Names compare case-sensitively, and a repeated name keeps its last value.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(launchArguments))
            return values;

        var queryOrFormBody = launchArguments;
        if (Uri.TryCreate(launchArguments, UriKind.Absolute, out var uri) &&
            !string.IsNullOrWhiteSpace(uri.Query))
        {
            queryOrFormBody = uri.Query.StartsWith("?", StringComparison.Ordinal)
                ? uri.Query[1..]
                : uri.Query;
        }

        foreach (var part in queryOrFormBody.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separatorIndex = part.IndexOf('=', StringComparison.Ordinal);
            var rawName = separatorIndex >= 0 ? part[..separatorIndex] : part;
            var rawValue = separatorIndex >= 0 ? part[(separatorIndex + 1)..] : string.Empty;
            // Plus becomes a space before unescaping, so an encoded %2B still decodes to a literal
            // plus.
            var name = Uri.UnescapeDataString(rawName.Replace('+', ' '));
            var value = Uri.UnescapeDataString(rawValue.Replace('+', ' '));
            // Parts whose name is empty or whitespace, such as "=x", are dropped.
            if (!string.IsNullOrWhiteSpace(name))
                values[name] = value;
        }

        return values;
    }
}

using System.Threading;
using System.Threading.Tasks;
using Foundation;
using UIKit;
using BrinoRex.Core.Notifications;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Apple app badge adapter. Shows the active count on the app icon badge and writes the
/// state to the shared state file.
/// </summary>
public sealed class AppleNotificationGlobalEntryPresenter : IBrinoRexNotificationGlobalEntryPresenter
{
    public string EntryId => "apple-app-badge";

    public Task UpdateAsync(
        BrinoRexNotificationGlobalEntryState state,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The badge is set on the main thread asynchronously, so it may update after this method
        // returns. Cancellation is checked only before the update is queued.
        UIApplication.SharedApplication.BeginInvokeOnMainThread(() =>
        {
            UIApplication.SharedApplication.ApplicationIconBadgeNumber = (nint)state.ActiveCount;
        });

        return WriteStateAsync(state, cancellationToken);
    }

    static async Task WriteStateAsync(
        BrinoRexNotificationGlobalEntryState state,
        CancellationToken cancellationToken)
    {
        // Falls back to a fixed identifier when the bundle has none, so the state file still gets
        // a key.
        var bundleIdentifier = NSBundle.MainBundle.BundleIdentifier ?? "brinorex.apple";
        await BrinoRexNotificationGlobalEntryStateFile
            .WriteAsync(state, bundleIdentifier, cancellationToken)
            .ConfigureAwait(false);
    }
}

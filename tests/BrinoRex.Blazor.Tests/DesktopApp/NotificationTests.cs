/*
 * Tests the notification center, its activation service and its presenters on the shared desktop
 * services. Items published to IBrinoRexNotificationCenter fold repeats and update the unread and
 * active counts. The indicator, the system bridge and the global entry presenters all react to
 * those changes. Browser notifications go through the sx-notifications JS module, which is stubbed
 * per test. The companion presenter writes a state file into a temp directory, and the tests read
 * that file back.
 */
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Notifications;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.DesktopApp;

public class NotificationTests : DesktopAppTestContext
{
    /// <summary>
    /// Path of the JS module that the browser presenter and the bridge import. Every module setup
    /// in this class targets it.
    /// </summary>
    private const string Module = "./_content/BrinoRex.Blazor/js/sx-notifications.js";

    /// <summary>
    /// Source and NavigateTo are fixed, so items built with the same title and message differ only
    /// in identity.
    /// </summary>
    private static BrinoRexNotificationItem Item(string title, string message = "m", params BrinoRexNotificationAction[] actions)
        => new() { Title = title, Message = message, Source = "build", NavigateTo = "/builds", Actions = actions };

    [Fact]
    public void Indicator_counts_unread_notifications_and_folds_repeats()
    {
        var center = Services.GetRequiredService<IBrinoRexNotificationCenter>();
        var cut = Render<SxNotificationIndicator>();

        // Publishing an equal item returns the first instance with OccurrenceCount 2, so the badge
        // counts two distinct items rather than three.
        var first = center.Publish(Item("Build failed"));
        center.Publish(Item("Deploy done"));
        var repeat = center.Publish(Item("Build failed"));

        Assert.Same(first, repeat);
        Assert.Equal(2, repeat.OccurrenceCount);
        cut.WaitForAssertion(() => Assert.Equal("2", cut.Find(".sx-notification-indicator__badge").TextContent.Trim()));

        // MarkRead lowers the badge to 1. Dismiss returns true the first time and false for an id
        // that is already gone.
        center.MarkRead(first.Id);
        cut.WaitForAssertion(() => Assert.Equal("1", cut.Find(".sx-notification-indicator__badge").TextContent.Trim()));
        Assert.True(center.Dismiss(first.Id));
        Assert.False(center.Dismiss(first.Id));
        Assert.Equal(1, center.ActiveCount);
        // A blank title is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => center.Publish(Item(" ")));
    }

    [Fact]
    public async Task Activating_an_action_runs_it_dismisses_the_notification_and_asks_to_navigate()
    {
        var center = Services.GetRequiredService<IBrinoRexNotificationCenter>();
        var activation = Services.GetRequiredService<IBrinoRexNotificationActivationService>();
        var ran = 0;
        // Execute increments ran, so the final count proves the action ran exactly once.
        var item = center.Publish(Item("Review", "m",
            new BrinoRexNotificationAction("open", "Open") { NavigateTo = "/review/7", Execute = _ => { ran++; return Task.CompletedTask; } }));
        string? navigated = null;
        activation.NavigationRequested += (_, e) => navigated = e.NavigateTo;

        // An action the notification does not have changes nothing.
        Assert.False((await center.ExecuteActionAsync(item.Id, "nope")).Succeeded);
        Assert.Equal(1, center.ActiveCount);

        // Activation takes the ids as strings in a dictionary. It runs the action, raises
        // NavigationRequested with the action's target and dismisses the item.
        await activation.ActivateAsync(new Dictionary<string, string> { ["notificationId"] = item.Id.ToString(), ["actionId"] = "open" });
        Assert.Equal(1, ran);
        Assert.Equal("/review/7", navigated);
        Assert.Equal(0, center.ActiveCount);
    }

    [Fact]
    public void System_bridge_shows_new_notifications_through_the_browser_module_when_permitted()
    {
        // Permission is stubbed as granted, and the other module calls accept any arguments, so
        // only showNotification is checked.
        var module = JSInterop.SetupModule(Module);
        module.Setup<string>("getPermissionState").SetResult("granted");
        module.SetupVoid("setActivationHandler", _ => true).SetVoidResult();
        module.SetupVoid("showNotification", _ => true).SetVoidResult();
        Render<SxNotificationSystemBridge>();

        Services.GetRequiredService<IBrinoRexNotificationCenter>().Publish(Item("Backup ready"));

        var call = module.VerifyInvoke("showNotification");
        // The first argument is serialised so the title can be found whatever shape the payload
        // has.
        Assert.Contains("Backup ready", System.Text.Json.JsonSerializer.Serialize(call.Arguments[0]));
    }

    [Fact]
    public async Task Browser_presenter_reports_an_unsupported_browser()
    {
        var module = JSInterop.SetupModule(Module);
        module.SetupVoid("setActivationHandler", _ => true).SetVoidResult();
        // A not-supported answer from the module maps to Unsupported.
        module.Setup<string>("getPermissionState").SetResult("not-supported");
        // The presenter is picked from all registered presenters by its concrete type.
        var presenter = Services.GetServices<IBrinoRexNotificationPresenter>().OfType<BrowserNotificationPresenter>().Single();

        Assert.Equal(BrinoRexNotificationPermissionState.Unsupported, await presenter.GetPermissionStateAsync());
    }

    [Fact]
    public async Task Three_quick_notifications_all_reach_the_companion_state_file()
    {
        var directory = Path.Combine(Path.GetTempPath(), "brinorex-quick-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Another global entry (a taskbar badge, say) takes its time with the first change.
            Services.AddScoped<IBrinoRexNotificationGlobalEntryPresenter, SlowFirstEntry>();
            // Registered after SlowFirstEntry, yet the state file must still end up reflecting the
            // last of three rapid publishes.
            Services.AddScoped<IBrinoRexNotificationGlobalEntryPresenter>(_ => new CompanionNotificationSnapshotPresenter("demo.quick", directory));
            var center = Services.GetRequiredService<IBrinoRexNotificationCenter>();
            // StartAsync is awaited before publishing, so the coordinator is running when the
            // changes arrive.
            await Services.GetRequiredService<IBrinoRexNotificationGlobalEntryCoordinator>().StartAsync();

            foreach (var title in new[] { "One", "Two", "Three" })
                center.Publish(Item(title));

            // A fixed one-second wait gives the delayed first update, and the updates queued
            // behind it, time to finish.
            await Task.Delay(1000);
            var state = await BrinoRexNotificationGlobalEntryStateFile.ReadAsync("demo.quick", directory);
            // Three active items with Three as the latest title shows that no change was lost or
            // written out of order.
            Assert.Equal((3, "Three"), (state!.ActiveCount, state.LatestTitle));
        }
        finally
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }

    /// <summary>
    /// Delays 300 ms only for the state with one active item, so the first change is slow and later
    /// ones return at once.
    /// </summary>
    private sealed class SlowFirstEntry : IBrinoRexNotificationGlobalEntryPresenter
    {
        public string EntryId => "slow";

        public Task UpdateAsync(BrinoRexNotificationGlobalEntryState state, CancellationToken cancellationToken = default)
            => Task.Delay(state.ActiveCount == 1 ? 300 : 0, cancellationToken);
    }

    [Fact]
    public async Task Companion_snapshot_presenter_writes_the_summary_the_companion_reads()
    {
        var directory = Path.Combine(Path.GetTempPath(), "brinorex-companion-" + Guid.NewGuid().ToString("N"));
        try
        {
            var presenter = new CompanionNotificationSnapshotPresenter("demo.app", directory);
            var center = new BrinoRexNotificationCenter();
            center.Publish(Item("One"));
            center.Publish(Item("Two"));

            // BuildState turns the center's current items into the summary, which goes straight to
            // the presenter with no coordinator involved.
            await presenter.UpdateAsync(BrinoRexNotificationGlobalEntryCoordinator.BuildState(center.Current));

            var state = await BrinoRexNotificationGlobalEntryStateFile.ReadAsync("demo.app", directory);
            Assert.Equal(2, state!.ActiveCount);
            Assert.Equal("Two", state.LatestTitle);
            // The constructor rejects an empty application id.
            Assert.Throws<ArgumentException>(() => new CompanionNotificationSnapshotPresenter(""));
        }
        finally
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }
}

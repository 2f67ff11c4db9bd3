/*
 * Runs the companion launcher end to end against a stub companion process inside a throwaway temp
 * directory. A notification snapshot is written first. EnsureStarted then writes the companion
 * configuration and starts the process. The test polls until the companion writes its status file,
 * then checks the tray label and the menu built from the snapshot and the configuration. The
 * process is killed and the directory removed afterwards.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Companion;
using BrinoRex.Core.Notifications;
using Xunit;

namespace BrinoRex.Blazor.Tests.DesktopApp;

public class CompanionLauncherTests
{
    [Fact]
    public async Task Launcher_writes_the_configuration_and_starts_the_companion_that_shows_the_notification_summary()
    {
        // A fresh GUID per run keeps repeated or parallel runs from sharing files.
        var directory = Path.Combine(Path.GetTempPath(), "brinorex-launch-" + Guid.NewGuid().ToString("N"));
        var statusPath = Path.Combine(directory, "demo.launch.companion-status.json");
        try
        {
            var center = new BrinoRexNotificationCenter();
            center.Publish(new BrinoRexNotificationItem { Title = "One" });
            center.Publish(new BrinoRexNotificationItem { Title = "Two" });
            await new CompanionNotificationSnapshotPresenter("demo.launch", directory)
                .UpdateAsync(BrinoRexNotificationGlobalEntryCoordinator.BuildState(center.Current));

            // An empty second argument is rejected with ArgumentException before anything starts.
            Assert.Throws<ArgumentException>(() => BrinoRexCompanionLauncher.EnsureStarted(
                new BrinoRexCompanionLaunchOptions("helper", "", "Demo", "demo")));

            // DevelopmentRelativePaths points at the stub's build output, so the launcher can find
            // the executable when running from source.
            BrinoRexCompanionLauncher.EnsureStarted(new BrinoRexCompanionLaunchOptions(
                "BrinoRex.Stubs.Companion", "demo.launch", "Demo", "demo")
            {
                ConfigurationDirectory = directory,
                NotificationStateDirectory = directory,
                MenuItems = [new BrinoRexCompanionMenuItem("open", "Open Demo", "/")],
                DevelopmentRelativePaths = ["stubs/BrinoRex.Stubs.Companion/bin/Debug/net10.0/BrinoRex.Stubs.Companion"],
            });

            Assert.Equal("demo", BrinoRexCompanionConfigurationFile.Read(Path.Combine(directory, "demo.launch.companion.json"))!.ActivationScheme);
            // Waits up to twenty seconds, in 200 ms steps, for the status file. The extra delay
            // that follows gives the companion time to finish writing before the file is read.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!File.Exists(statusPath) && DateTime.UtcNow < deadline)
                await Task.Delay(200);
            await Task.Delay(200);
            var status = JsonNode.Parse(File.ReadAllText(statusPath))!;
            // The label reflects both published items: two active, two unread, and the latest
            // title.
            Assert.Equal("Demo: 2 notifications, 2 unread — Two", (string?)status["trayLabel"]);
            Assert.Equal("Open Demo", (string?)status["menu"]![0]);
            // GetProcessById throws ArgumentException when the process has already exited, and
            // that case is ignored.
            try { Process.GetProcessById((int)status["processId"]!).Kill(); } catch (ArgumentException) { }
        }
        finally
        {
            // IOException is swallowed, so a file that is still held open does not fail the test.
            try { Directory.Delete(directory, true); } catch (IOException) { }
        }
    }
}

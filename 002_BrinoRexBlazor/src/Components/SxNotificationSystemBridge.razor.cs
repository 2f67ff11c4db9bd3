/*
 * Connects notification activations to app navigation and starts or stops the presentation and
 * global-entry coordinators to follow Enabled. It subscribes to navigation requests on init and
 * starts the coordinators after the first render. Later parameter changes start or stop them.
 * Disposal unsubscribes and then stops both.
 */
using Microsoft.AspNetCore.Components;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Notifications;

namespace BrinoRex.Blazor.Components;

public partial class SxNotificationSystemBridge : IAsyncDisposable
{
    private bool _started;
    /// <summary>
    /// Tracked separately from _started so each coordinator is stopped only if its own start
    /// completed.
    /// </summary>
    private bool _globalEntryStarted;
    private bool _subscribed;
    /// <summary>
    /// OnParametersSetAsync runs before the first render, so this flag makes it ignore Enabled
    /// until OnAfterRenderAsync has handled the initial start.
    /// </summary>
    private bool _hasRendered;

    [Parameter]
    public bool Enabled { get; set; } = true;

    [Inject]
    private ISxNavigationService AppNavigation { get; set; } = default!;

    [Inject]
    private IBrinoRexNotificationActivationService ActivationService { get; set; } = default!;

    [Inject]
    private IBrinoRexNotificationGlobalEntryCoordinator GlobalEntryCoordinator { get; set; } = default!;

    [Inject]
    private IBrinoRexNotificationPresentationCoordinator Coordinator { get; set; } = default!;

    protected override void OnInitialized()
    {
        ActivationService.NavigationRequested += HandleNotificationNavigationRequested;
        _subscribed = true;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;

        _hasRendered = true;
        if (Enabled)
            await StartAsync();
    }

    protected override async Task OnParametersSetAsync()
    {
        if (!_hasRendered)
            return;

        if (!_started && Enabled)
        {
            await StartAsync();
            return;
        }

        if (_started && !Enabled)
            await StopAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (_subscribed)
        {
            // Unsubscribed before stopping so no navigation request arrives while the coordinators
            // shut down.
            ActivationService.NavigationRequested -= HandleNotificationNavigationRequested;
            _subscribed = false;
        }

        await StopAsync();
    }

    /// <summary>
    /// InvokeAsync runs the navigation on the component's dispatcher whatever thread raises the
    /// event; the task is discarded so the handler returns at once.
    /// </summary>
    private void HandleNotificationNavigationRequested(
        object? sender,
        BrinoRexNotificationNavigationRequestedEventArgs args) =>
        _ = InvokeAsync(() => NavigateAsync(args.NavigateTo));

    /// <summary>
    /// The href serves as both destination and tab key, so repeated requests for one href reuse one
    /// tab key.
    /// </summary>
    private Task NavigateAsync(string href) =>
        AppNavigation.NavigateToAsync(href, new SxNavigateOptions
        {
            TabKey = href,
            Target = SxNavMenuNavigationTarget.Auto
        });

    private async Task StartAsync()
    {
        if (_started)
            return;

        await Coordinator.StartAsync();
        // Set only after the coordinator start returns, so a start that throws leaves the flag
        // false and a later call tries again.
        _started = true;
        await StartGlobalEntryAsync();
    }

    private async Task StopAsync()
    {
        if (!_started)
            return;

        await Coordinator.StopAsync();
        _started = false;
        // Stopped in the same order as started, presentation first and global entry second.
        await StopGlobalEntryAsync();
    }

    private async Task StartGlobalEntryAsync()
    {
        if (_globalEntryStarted)
            return;

        await GlobalEntryCoordinator.StartAsync();
        _globalEntryStarted = true;
    }

    private async Task StopGlobalEntryAsync()
    {
        if (!_globalEntryStarted)
            return;

        await GlobalEntryCoordinator.StopAsync();
        _globalEntryStarted = false;
    }
}

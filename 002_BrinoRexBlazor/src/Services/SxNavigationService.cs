using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Navigation options for <see cref="ISxNavigationService.NavigateToAsync(string, SxNavigateOptions)" />.
/// </summary>
public sealed class SxNavigateOptions
{
    /// <summary>Work tab key (multi-tab shells).</summary>
    public string? TabKey { get; init; }

    /// <summary>Work tab route stack cache key.</summary>
    public string? RouteCacheKey { get; init; }

    /// <summary>Route stack caching override for this navigation.</summary>
    public SxAppShellRouteCacheMode? RouteCacheMode { get; init; }

    /// <summary>Replace the current history entry instead of pushing.</summary>
    public bool Replace { get; init; }

    /// <summary>Clear stack/history before opening the destination.</summary>
    public bool ResetStack { get; init; }

    /// <summary>Skip fast tab switch and perform browser navigation.</summary>
    public bool ForceBrowserSync { get; init; }

    /// <summary>Target when hosted outside a shell (same tab vs new window).</summary>
    public SxNavMenuNavigationTarget Target { get; init; }
}

/// <summary>Application-level navigation that respects shell work tabs.</summary>
public sealed class SxNavigationService(NavigationManager navigation, INavStackService navStack, IServiceProvider serviceProvider) : ISxNavigationService
{
    private readonly NavigationManager _navigation = navigation;
    private readonly INavStackService _navStack = navStack;
    /// <summary>
    /// Both services are optional; when the registry is missing, every call falls back to the nav
    /// stack.
    /// </summary>
    private readonly ISxAppShellRouteRegistry? _routeRegistry = serviceProvider.GetService(typeof(ISxAppShellRouteRegistry)) as ISxAppShellRouteRegistry;
    private readonly IGlobalPageService? _globalPages = serviceProvider.GetService(typeof(IGlobalPageService)) as IGlobalPageService;

    /// <summary>When true, navigation is coordinated with a registered work-tab shell.</summary>
    public bool HasShellNavigation => TryGetShellNavigation(out _);

    /// <summary>Whether back navigation is available.</summary>
    public bool CanGoBack => TryGetShellNavigation(out var shell)
        ? shell?.CanGoBack ?? false
        : _navStack.CanGoBack;

    /// <summary>Active shell or browser URI.</summary>
    public string? CurrentUri => TryGetShellNavigation(out var shell)
        ? shell?.CurrentRoute
        : _navStack.CurrentUri;

    /// <summary>Navigates using the active work tab when a shell is registered.</summary>
    public async Task NavigateToAsync(string href, SxNavigateOptions? options = null)
    {
        if (string.IsNullOrWhiteSpace(href))
        {
            return;
        }

        options ??= new SxNavigateOptions();

        var fallbackTarget = ResolveFallbackTarget(options.Target);
        // Window and pop-out targets always force a full page load, even inside a shell.
        if (fallbackTarget is SxNavMenuNavigationTarget.Window or SxNavMenuNavigationTarget.PopOut)
        {
            _navigation.NavigateTo(href, forceLoad: true);
            return;
        }

        if (TryGetShellNavigation(out var shellNavigation) && shellNavigation is not null)
        {
            var forceBrowserSync = options.ForceBrowserSync;
            // Navigating while a non-main global page is shown first requests a switch back to
            // "main".
            if (HasActiveGlobalPage())
            {
                // Stops only when the switch is refused and main is still not active; a refusal
                // after main became active anyway still proceeds.
                if (!await _globalPages!.RequestSwitchToAsync("main")
                    && !IsMainGlobalPageActive())
                {
                    return;
                }

                // After leaving a global page, the browser URL must be resynced, so fast tab
                // switching is skipped.
                forceBrowserSync = true;
            }

            await shellNavigation.NavigateAsync(new SxAppShellNavigateRequest
            {
                Href = href,
                TabKey = options.TabKey,
                RouteCacheKey = options.RouteCacheKey,
                RouteCacheMode = options.RouteCacheMode,
                Replace = options.Replace,
                ResetStack = options.ResetStack,
                ForceBrowserSync = forceBrowserSync,
                Target = options.Target
            });
            return;
        }

        // Without a shell, TabKey, the route cache settings and ForceBrowserSync have no effect.
        _navStack.NavigateTo(href, options.Replace, options.ResetStack);
    }

    /// <summary>Navigates back using shell or nav stack rules.</summary>
    public async Task GoBackAsync()
    {
        if (TryGetShellNavigation(out var shell) && shell is not null)
        {
            await shell.GoBackAsync();
            return;
        }

        _navStack.GoBack();
    }

    /// <summary>Navigates to the shell home route.</summary>
    public async Task GoHomeAsync()
    {
        if (TryGetShellNavigation(out var shell) && shell is not null)
        {
            await shell.GoHomeAsync();
            return;
        }

        _navStack.GoHome();
    }

    /// <summary>
    /// Reports true whenever the registry reports a primary navigation, so callers still guard
    /// against a null context.
    /// </summary>
    private bool TryGetShellNavigation(out SxAppShellNavigationContext? shellNavigation)
    {
        if (_routeRegistry?.TryGetPrimaryNavigation(out shellNavigation) is true)
        {
            return true;
        }

        shellNavigation = null;
        return false;
    }

    private bool HasActiveGlobalPage() => (_globalPages?.HasGlobalPages ?? false) && !IsMainGlobalPageActive();

    /// <summary>
    /// Compared case-insensitively, so "Main" also counts as the main page.
    /// </summary>
    private bool IsMainGlobalPageActive() => string.Equals(_globalPages?.ActivePageId, "main", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An unset target is treated as same-tab navigation.
    /// </summary>
    private static SxNavMenuNavigationTarget ResolveFallbackTarget(SxNavMenuNavigationTarget target) =>
        target == default
            ? SxNavMenuNavigationTarget.Self
            : target;
}

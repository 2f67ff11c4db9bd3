/*
 * Declares service contracts for safe-area insets, screenshots, AI text rewriting, local date
 * changes, a navigation stack, shell-aware navigation and an app-shell route registry.
 * ISxSafeAreaProvider and INavStackService signal updates with a parameterless Changed event,
 * while the date notifier raises an EventHandler with LocalDateChangedEventArgs. Navigation comes
 * in two layers: INavStackService is synchronous and takes replace and reset flags, while
 * ISxNavigationService is asynchronous, takes an options object and reports whether shell
 * navigation exists.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions;
using BrinoRex.Core;
using BrinoRex.Core.Services.Diagnostics;


using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Desktop;
using BrinoRex.Blazor.FileManager;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Presentation;


namespace BrinoRex.Blazor.Services
{
    public interface ISxSafeAreaProvider
    {
        SafeAreaInsets CurrentInsets { get; }

        bool IsEmulated { get; }

        event Action? Changed;
    }

    public interface ISxScreenshotService
    {
        bool IsSupported { get; }

        /// <summary>
        /// Takes only a path and returns only a bool, so the caller learns success or failure but
        /// no reason.
        /// </summary>
        Task<bool> CaptureToFileAsync(string filePath);
    }

    public interface IAiTextRewriteService
    {
        /// <summary>
        /// The result is nullable, so a caller has to handle a null rewrite.
        /// </summary>
        Task<string?> RewriteAsync(string text, CancellationToken cancellationToken = default);
    }

    public interface ILocalDateBoundaryNotifier
    {
        DateOnly CurrentDate { get; }

        event EventHandler<LocalDateChangedEventArgs>? LocalDateChanged;

        /// <summary>
        /// Returns the date it finds, so a caller can use the result directly as well as listening
        /// for LocalDateChanged.
        /// </summary>
        DateOnly CheckNow();
    }
}

namespace BrinoRex.Blazor.Services
{
    public interface INavStackService
    {
        bool CanGoBack { get; }

        int StackCount { get; }

        string? CurrentUri { get; }

        string? CurrentPath { get; }

        IReadOnlyList<string> StackUris { get; }

        event Action? Changed;

        void GoBack();

        void GoHome();

        void NavigateTo(
            string href,
            bool replace = false,
            bool resetStack = false);

        void ResetTo(string href);
    }

    public interface ISxNavigationService
    {
        bool HasShellNavigation { get; }

        bool CanGoBack { get; }

        string? CurrentUri { get; }

        Task NavigateToAsync(
            string href,
            SxNavigateOptions? options = null);

        Task GoBackAsync();

        Task GoHomeAsync();
    }

    public interface ISxAppShellRouteRegistry
    {
        /// <summary>
        /// Follows the try pattern: false means no navigation context was available, and the out
        /// value should then not be relied on.
        /// </summary>
        bool TryGetPrimaryNavigation(out SxAppShellNavigationContext navigation);

        bool TryGetPrimaryNavigationRoute(
            string href,
            out SxAppShellNavigationContext navigation);

        void SetPrimaryNavigation(SxAppShellNavigationContext navigation);

        void ClearPrimaryNavigation(SxAppShellNavigationContext navigation);

        /// <summary>
        /// Routes are keyed by registrationId, so unregistering needs that id, not the href.
        /// </summary>
        void RegisterPrimaryNavigationRoute(string registrationId, string href);

        void UnregisterPrimaryNavigationRoute(string registrationId);
    }

    /// <summary>
    /// Kept separate from the registry, so a consumer can subscribe to PrimaryNavigationChanged
    /// without depending on the registry's methods.
    /// </summary>
    public interface ISxAppShellRouteRegistryChangeSource
    {
        event Action? PrimaryNavigationChanged;
    }
}

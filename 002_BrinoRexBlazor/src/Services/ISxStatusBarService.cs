/*
 * Declares status-bar messaging. Show takes full options, and the ShowInfo, ShowSuccess,
 * ShowWarning, ShowError and ShowProgress shorthands each apply their own defaults. Every Show
 * call returns a handle, Update and Dismiss address a message by its Guid, and Current together
 * with Changed expose the state.
 */
using System;
using Microsoft.AspNetCore.Components.Routing;
using BrinoRex.Blazor.Components.Identity.Setup;

namespace BrinoRex.Blazor.Services;

public interface ISxStatusBarService
{
    event Action? Changed;

    SxStatusBarSnapshot Current { get; }

    SxStatusBarHandle Show(SxStatusBarOptions options);

    /// <summary>
    /// The auto-hide defaults differ: 2800 ms here and 2200 ms for ShowSuccess. The warning and
    /// error forms take a dismissible flag instead of a timeout, and the progress form takes an
    /// optional double.
    /// </summary>
    SxStatusBarHandle ShowInfo(
        string message,
        string? title = null,
        string? detail = null,
        int autoHideMilliseconds = 2800);

    SxStatusBarHandle ShowSuccess(
        string message,
        string? title = null,
        string? detail = null,
        int autoHideMilliseconds = 2200);

    SxStatusBarHandle ShowWarning(
        string message,
        string? title = null,
        string? detail = null,
        bool dismissible = true);

    SxStatusBarHandle ShowError(
        string message,
        string? title = null,
        string? detail = null,
        bool dismissible = true);

    SxStatusBarHandle ShowProgress(
        string message,
        string? title = null,
        string? detail = null,
        double? progress = null);

    void Update(Guid id, Action<SxStatusBarOptions> update);

    void Dismiss(Guid id);

    void Clear();
}

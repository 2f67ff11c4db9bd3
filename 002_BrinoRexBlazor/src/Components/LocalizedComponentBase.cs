using System;
using Microsoft.AspNetCore.Components;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Base class for Blazor components that need to re-render
/// when the application culture changes. Injects
/// <see cref="IBrinoRexLocalizer"/> and re-renders the component when
/// the localizer's <c>Changed</c> event fires.
///
/// <para>Components can opt in by deriving from
/// <c>LocalizedComponentBase</c> instead of <c>ComponentBase</c> and
/// using <c>L[...]</c> at render time.</para>
///
/// <para>The subscription is established in
/// <see cref="OnInitialized"/> rather than the constructor so
/// Blazor's DI container has fully wired the component before we
/// register the event handler. <see cref="Dispose(bool)"/> unsubscribes
/// to prevent the localizer from holding onto disposed components.</para>
///
/// <para><b>Concurrency.</b> The event may fire on whatever thread
/// changed the culture. <c>InvokeAsync(StateHasChanged)</c> marshals back
/// to the renderer's sync context.</para>
/// </summary>
public abstract class LocalizedComponentBase : ComponentBase, IDisposable
{
    private bool _disposed;

    [Inject]
    protected IBrinoRexLocalizer L { get; set; } = default!;

    protected override void OnInitialized()
    {
        // Subscribing here rather than in the constructor means L has already been injected.
        L.Changed += OnLocaleChanged;
    }

    private void OnLocaleChanged()
    {
        // The returned task is not awaited, so the handler does not wait for the re-render.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // A second Dispose call returns here, so the handler is never removed twice.
        if (_disposed)
            return;
        if (disposing)
        {
            // Only explicit disposal detaches the handler; without it the localizer keeps this
            // component reachable and keeps queuing renders for it.
            L.Changed -= OnLocaleChanged;
        }

        _disposed = true;
    }
}

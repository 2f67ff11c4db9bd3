/*
 * Supplies safe-area insets from an optional device emulation controller and re-raises its Changed
 * event. Insets come from the emulated view only while emulation is enabled and the view is not
 * adaptive; otherwise they are zero.
 */
using System;

namespace BrinoRex.Blazor.Services;

/// <inheritdoc />
public sealed class SxSafeAreaProvider : ISxSafeAreaProvider, IDisposable
{
    private readonly ISxDeviceEmulationController? _emulation;

    /// <param name="emulation">Optional controller; when null or adaptive, returns zero insets.</param>
    public SxSafeAreaProvider(ISxDeviceEmulationController? emulation = null)
    {
        _emulation = emulation;
        // The same handler is removed in Dispose, so the controller's event stops holding a
        // reference to this provider.
        if (_emulation is not null)
        {
            _emulation.Changed += OnEmulationChanged;
        }
    }

    /// <inheritdoc />
    public SafeAreaInsets CurrentInsets =>
        _emulation is { IsEnabled: true, View.IsAdaptive: false } e
            ? new SafeAreaInsets(
                e.View.SafeTop,
                e.View.SafeRight,
                e.View.SafeBottom,
                e.View.SafeLeft)
            : SafeAreaInsets.Zero;

    /// <inheritdoc />
    public bool IsEmulated =>
        _emulation is { IsEnabled: true, View.IsAdaptive: false };

    /// <inheritdoc />
    public event Action? Changed;

    private void OnEmulationChanged() => Changed?.Invoke();

    public void Dispose()
    {
        if (_emulation is not null)
        {
            _emulation.Changed -= OnEmulationChanged;
        }
    }
}

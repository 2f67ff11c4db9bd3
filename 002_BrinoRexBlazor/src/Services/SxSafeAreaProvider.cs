using System;

namespace BrinoRex.Blazor.Services;

/// <summary>Edge insets (CSS pixels) for the visible device surface.</summary>
public readonly record struct SafeAreaInsets(double Top, double Right, double Bottom, double Left)
{
    /// <summary>Zero insets for adaptive (full-browser) mode.</summary>
    public static readonly SafeAreaInsets Zero = new(0, 0, 0, 0);

    /// <summary>True when all edges are zero.</summary>
    public bool IsEmpty => Top <= 0 && Right <= 0 && Bottom <= 0 && Left <= 0;
}

/// <inheritdoc />
public sealed class SxSafeAreaProvider : ISxSafeAreaProvider, IDisposable
{
    /// <summary>
    /// When this is null, the provider always reports zero insets and never raises Changed.
    /// </summary>
    private readonly ISxDeviceEmulationController? _emulation;

    /// <param name="emulation">Optional controller; when null or adaptive, returns zero insets.</param>
    public SxSafeAreaProvider(ISxDeviceEmulationController? emulation = null)
    {
        _emulation = emulation;
        if (_emulation is not null)
        {
            // Subscribes to the controller, which is presumably longer-lived, so Dispose must
            // unsubscribe to avoid being kept alive.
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

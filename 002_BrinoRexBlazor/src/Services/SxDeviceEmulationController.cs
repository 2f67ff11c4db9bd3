/*
 * Wraps a device view model, forwarding enable, disable, toggle and device-selection calls to it
 * and relaying its Changed event as this controller's own. Initialization runs at most once per
 * instance and then notifies listeners; disposal detaches the relay before disposing the model.
 */
using BrinoRex.Blazor.Desktop;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Services;

public sealed class SxDeviceEmulationController : ISxDeviceEmulationController
{
    private readonly SxDeviceViewModel _model;
    private bool _initialized;

    public SxDeviceEmulationController(IUserPreferences? preferences = null)
    {
        _model = new SxDeviceViewModel(preferences);
        _model.Changed += RaiseChanged;
    }

    public bool IsEnabled => _model.Enabled;

    public SxDeviceViewModel View => _model;

    public void Enable() => _model.SetEnabled(true);

    public void Disable() => _model.SetEnabled(false);

    public void Toggle() => _model.Toggle();

    public void EmulateDevice(string deviceId) => _model.EmulateDevice(deviceId);

    public event Action? Changed;

    private void RaiseChanged() => Changed?.Invoke();

    public async ValueTask EnsureInitializedAsync(SxPresentationModelContext context)
    {
        if (_initialized || _model.IsInitialized) return;
        // Set before the await, so a second call made while initialization is still pending
        // returns early instead of initializing twice.
        _initialized = true;
        await _model.InitializeAsync(context);
        RaiseChanged();
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing first means changes raised while the model disposes are not relayed.
        _model.Changed -= RaiseChanged;
        await _model.DisposeAsync();
    }
}

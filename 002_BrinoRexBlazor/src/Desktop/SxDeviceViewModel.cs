/*
 * Holds the device emulation state for the desktop shell: whether emulation is on, which
 * DesktopProfile is active, the rotation remembered per profile, and the fit mode, zoom and frame
 * visibility. For the adaptive "fill" profile it also holds a draggable, resizable window
 * rectangle. The view reports its container size through SetViewport. Mutators then update fields,
 * Recompute the scale, SaveState the whole state as one JSON preference and call NotifyChanged, in
 * that order. Persisted values only appear after OnInitializeAsync, since the constructor just
 * picks a default profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Desktop;

[SxAgentObject(
    "Device Emulation",
    Name = "deviceEmulation",
    Description = "Live device emulation object.")]
public sealed class SxDeviceViewModel : SxComponentModel, ISxDeviceView
{
    /// <summary>
    /// Id of the preferred starting profile; the constructor falls back to the first preset when no
    /// profile has this id.
    /// </summary>
    private const string DefaultDeviceId = "fill";
    /// <summary>
    /// Preference key under which the whole EmulationState is stored as a single JSON string.
    /// </summary>
    private const string PrefKey = "sx.device-emulation";

    /// <summary>
    /// Optional; without a store the state lives only in memory and SaveState does nothing.
    /// </summary>
    private readonly IUserPreferences? _preferences;
    private readonly IReadOnlyList<DesktopProfile> _profiles;
    private bool _enabled;
    private string _activeProfileId;
    private int _orientation;
    /// <summary>
    /// Last rotation per profile id, so switching back to a device restores it; loaded values are
    /// normalized to 0–359.
    /// </summary>
    private readonly Dictionary<string, int> _orientations = new(StringComparer.Ordinal);
    private double _scale = 1;

    public SxDeviceViewModel(IUserPreferences? preferences = null)
    {
        _preferences = preferences;
        _profiles = DesktopProfile.Presets.ToList();
        // Picks "fill" when present, otherwise the first preset; indexing [0] needs Presets to
        // hold at least one profile.
        _activeProfileId = _profiles.FirstOrDefault(p => string.Equals(p.Id, DefaultDeviceId, StringComparison.Ordinal))?.Id
            ?? _profiles[0].Id;
    }

    protected override async ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
    {
        // The synchronous read in LoadState sees only what the store holds in memory; a browser
        // store keeps this key in localStorage, so it is read into it first.
        if (_preferences is IAsyncUserPreferences asyncPreferences)
        {
            await asyncPreferences.GetAsync(PrefKey, string.Empty, cancellationToken);
        }

        LoadState();
        // The stored rotation for the restored profile is clamped to what that profile allows, and
        // is 0 when none was stored.
        _orientation = DeviceGeometry.ClampOrientation(
            ActiveProfile, _orientations.GetValueOrDefault(_activeProfileId));
        // Runs after the loaded fit mode and zoom are in place; the measured container is still 0
        // until SetViewport.
        Recompute();
    }

    // ---------------------------------------------------------------- state

    private const double MinWindow = 240;
    private const double FitMargin = 24;
    // Keep at least this much of a window inside the viewport, so it can't be dragged
    // entirely off-screen (and so its resize grips always stay reachable).
    private const double KeepVisible = 48;

    /// <summary>
    /// Shape of the persisted JSON; the initializers apply to properties absent from the stored
    /// text.
    /// </summary>
    private sealed class EmulationState
    {
        public bool Enabled { get; set; }
        public string? DeviceId { get; set; }
        public double WindowX { get; set; }
        public double WindowY { get; set; }
        public double WindowWidth { get; set; }
        public double WindowHeight { get; set; }
        public SxDesktopFitMode FitMode { get; set; } = SxDesktopFitMode.Fit;
        public double ZoomLevel { get; set; } = 1;
        public bool ShowDeviceFrame { get; set; } = true;
        public Dictionary<string, int>? Orientations { get; set; } = new();
    }

    [SxAgentState(
        "Whether device emulation is active — the whole app shown inside a simulated device screen.",
        Name = "device-emulation-enabled",
        Domain = "device-emulation")]
    public bool Enabled => _enabled;

    [SxAgentAction(
        "Turn device emulation on or off (show the whole app inside a simulated device, or return to normal).",
        Name = "set-device-emulation",
        Domain = "device-emulation",
        Risk = BrinoRexToolRiskLevel.Reversible)]
    public void SetEnabled(bool enabled)
    {
        // An unchanged value returns early, so nothing is saved or announced.
        if (_enabled == enabled)
        {
            return;
        }

        _enabled = enabled;
        SaveState();
        NotifyChanged();
    }

    public void Toggle() => SetEnabled(!_enabled);

    [SxAgentAction(
        "Select a device by id and turn device emulation on (e.g. iphone-16-pro, ipad-air, pixel-9).",
        Name = "emulate-device",
        Domain = "device-emulation",
        Risk = BrinoRexToolRiskLevel.Reversible)]
    public bool EmulateDevice(string deviceId)
    {
        // Unknown ids return false and leave emulation as it is.
        var profile = _profiles.FirstOrDefault(p => string.Equals(p.Id, deviceId, StringComparison.Ordinal));
        if (profile is null)
        {
            return false;
        }

        // SwitchProfile returns false for the already active profile, but emulation is still
        // turned on and true is returned.
        SwitchProfile(profile.Id);
        SetEnabled(true);
        return true;
    }

    public IReadOnlyList<DesktopProfile> Profiles => _profiles;

    [SxAgentState(
        "The emulated device id (e.g. iphone-16-pro, ipad-air).",
        Name = "emulated-device",
        Domain = "device-emulation")]
    public string ActiveProfileId => _activeProfileId;

    /// <summary>
    /// Falls back to the first profile if the id no longer matches any.
    /// </summary>
    public DesktopProfile ActiveProfile =>
        _profiles.FirstOrDefault(p => string.Equals(p.Id, _activeProfileId, StringComparison.Ordinal)) ?? _profiles[0];

    /// <summary>The emulated screen fills the whole app window (no device frame).</summary>
    public SxDesktopSizeMode SizeMode => ActiveProfile.IsFill ? SxDesktopSizeMode.Fill : SxDesktopSizeMode.Canvas;

    public bool SwitchProfile(string profileId)
    {
        var profile = _profiles.FirstOrDefault(p => string.Equals(p.Id, profileId, StringComparison.Ordinal));
        // Both unknown ids and the already active id return false without saving or notifying.
        if (profile is null || string.Equals(profile.Id, _activeProfileId, StringComparison.Ordinal))
        {
            return false;
        }

        _activeProfileId = profile.Id;
        // Restores the rotation remembered for this profile, clamped to its supported
        // orientations.
        _orientation = DeviceGeometry.ClampOrientation(profile, _orientations.GetValueOrDefault(profile.Id));
        // The scale is recomputed before saving and notifying, so observers read the new canvas
        // size.
        Recompute();
        SaveState();
        NotifyChanged();
        return true;
    }

    // ---------------------------------------------------------------- orientation

    [SxAgentState(
        "Emulated screen rotation in degrees clockwise (0/90/180/270).",
        Name = "emulated-orientation",
        Domain = "device-emulation")]
    public int Orientation => _orientation;

    public bool IsLandscape => DeviceGeometry.IsLandscape(_orientation);

    /// <summary>Bumped on every rotation so the canvas can replay its swap animation.</summary>
    public int OrientationTick { get; private set; }

    [SxAgentAction(
        "Rotate the emulated screen 90°: swap the adaptive window's width/height (portrait↔landscape), or cycle a device through its supported orientations.",
        Name = "rotate-emulated-device",
        Domain = "device-emulation",
        Risk = BrinoRexToolRiskLevel.Reversible)]
    public bool Rotate()
    {
        // For the adaptive profile, rotation swaps the window's width and height, e.g. 800×600
        // becomes 600×800, and _orientation stays unchanged.
        if (IsAdaptive)
        {
            // Adaptive frame: swap width/height (square when they're equal — fine).
            if (_windowWidth <= 0d || _windowHeight <= 0d)
            {
                // Before a window size exists there is nothing to swap.
                return false;
            }

            (_windowWidth, _windowHeight) = (_windowHeight, _windowWidth);
            (_windowX, _windowY, _windowWidth, _windowHeight) = ClampWindow(_windowX, _windowY, _windowWidth, _windowHeight);
            OrientationTick++;
            Recompute();
            SaveState();
            NotifyChanged();
            return true;
        }

        var next = DeviceGeometry.NextOrientation(ActiveProfile, _orientation);
        // When NextOrientation yields the current value, nothing changes and false is returned.
        if (next == _orientation)
        {
            return false;
        }

        _orientation = next;
        // Stored per profile so a later SwitchProfile back restores it.
        _orientations[_activeProfileId] = _orientation;
        OrientationTick++;
        Recompute();
        SaveState();
        NotifyChanged();
        return true;
    }

    // ---------------------------------------------------------------- fit mode

    public SxDesktopFitMode FitMode => _fitMode;

    [SxAgentState(
        "How the emulated screen fits the window: Actual, Fit, Fill or Zoom.",
        Name = "emulated-fit-mode",
        Domain = "device-emulation")]
    public string FitModeName => _fitMode.ToString();

    public bool SetFitMode(SxDesktopFitMode mode)
    {
        // Always returns true. Recompute runs first because CenterWindow uses the new _scale to
        // position the window.
        _fitMode = mode;
        Recompute();
        // Fit/Fill re-centre an adaptive frame; Actual keeps its own position.
        if (IsAdaptive && (mode == SxDesktopFitMode.Fit || mode == SxDesktopFitMode.Fill))
        {
            // When a window size exists, CenterWindow passes it unchanged, so the fit mode just
            // set survives the SetWindowGeometry call inside it.
            CenterWindow();
        }
        SaveState();
        NotifyChanged();
        return true;
    }

    [SxAgentAction(
        "Set how the emulated screen fits the window: Actual, Fit or Fill.",
        Name = "set-emulated-fit-mode",
        Domain = "device-emulation",
        Risk = BrinoRexToolRiskLevel.Reversible)]
    public bool SetFitMode(string mode)
    {
        // Parsing ignores case, so "fit" and "Fit" both work; unparsable text returns false with
        // no change.
        return Enum.TryParse<SxDesktopFitMode>(mode, ignoreCase: true, out var parsed) && SetFitMode(parsed);
    }

    public double Scale => _scale;

    /// <summary>
    /// Reported as a whole percentage, e.g. a scale of 0.756 reads as 76.
    /// </summary>
    [SxAgentState(
        "The scale factor applied to fit the emulated screen into the window.",
        Name = "emulated-scale",
        Domain = "device-emulation")]
    public double ScalePercent => Math.Round(_scale * 100);

    public double ZoomLevel => _zoomLevel;

    [SxAgentAction(
        "Set the emulated screen zoom level (clamped 0.25–5.0) and switch to Zoom fit mode.",
        Name = "set-emulated-zoom",
        Domain = "device-emulation",
        Risk = BrinoRexToolRiskLevel.Reversible)]
    public void SetZoom(double level)
    {
        // Out-of-range values are clamped, e.g. 10 becomes 5.0 and 0.1 becomes 0.25; setting a
        // zoom always switches the fit mode to Zoom.
        _zoomLevel = Math.Clamp(level, 0.25, 5.0);
        _fitMode = SxDesktopFitMode.Zoom;
        Recompute();
        SaveState();
        NotifyChanged();
    }

    [SxAgentState(
        "Whether the device frame outline + chrome (notch, home indicator) is drawn.",
        Name = "emulated-device-frame",
        Domain = "device-emulation")]
    public bool ShowDeviceFrame => _showDeviceFrame;

    [SxAgentAction(
        "Show or hide the device frame outline + chrome around the emulated screen.",
        Name = "set-emulated-device-frame",
        Domain = "device-emulation",
        Risk = BrinoRexToolRiskLevel.Reversible)]
    public void SetDeviceFrame(bool enabled)
    {
        // Frame visibility does not enter the scale, so there is no Recompute; an unchanged value
        // returns without saving.
        if (_showDeviceFrame == enabled)
        {
            return;
        }

        _showDeviceFrame = enabled;
        SaveState();
        NotifyChanged();
    }

    public void ToggleDeviceFrame() => SetDeviceFrame(!_showDeviceFrame);

    /// <summary>
    /// A fixed device swaps its profile dimensions in landscape, e.g. a 390×844 profile gives an
    /// 844-wide canvas. The adaptive profile uses its window size, or the measured container before
    /// a window exists.
    /// </summary>
    public double CanvasWidth =>
        !IsAdaptive ? (IsLandscape ? ActiveProfile.CanvasHeight : ActiveProfile.CanvasWidth)
        : _windowWidth > 0 ? _windowWidth : _measuredWidth;
    public double CanvasHeight =>
        !IsAdaptive ? (IsLandscape ? ActiveProfile.CanvasWidth : ActiveProfile.CanvasHeight)
        : _windowHeight > 0 ? _windowHeight : _measuredHeight;

    /// <summary>
    /// Each edge is queried by angle (0 top, 90 right, 180 bottom, 270 left) together with the
    /// current rotation.
    /// </summary>
    public double SafeTop => DeviceGeometry.SafeInset(ActiveProfile, _orientation, 0);
    public double SafeRight => DeviceGeometry.SafeInset(ActiveProfile, _orientation, 90);
    public double SafeBottom => DeviceGeometry.SafeInset(ActiveProfile, _orientation, 180);
    public double SafeLeft => DeviceGeometry.SafeInset(ActiveProfile, _orientation, 270);

    public string Notch => ActiveProfile.Notch;
    public string NotchEdge => DeviceGeometry.NotchEdge(ActiveProfile, _orientation);
    public string HomeEdge => DeviceGeometry.HomeEdge(ActiveProfile, _orientation);
    /// <summary>The reserved-top height in landscape — the notch / camera band.</summary>
    public double NotchBand => ActiveProfile.SafeTop;
    /// <summary>The active device's real screen corner radius (0 for square windows).</summary>
    public double ActiveCornerRadius => ActiveProfile.CornerRadius;

    // ---------------------------------------------------------------- adaptive window

    public bool IsAdaptive => ActiveProfile.IsFill;

    public bool SupportsSizePresets => IsAdaptive;

    /// <summary>Resets the adaptive window to the container's full extent.</summary>
    public void FitToContainer()
    {
        // Needs a measured container and applies only to the adaptive profile.
        if (!IsAdaptive || _measuredWidth <= 0 || _measuredHeight <= 0)
        {
            return;
        }

        // The window takes the full container size. Fit mode then scales against the container
        // minus 48 px per axis, so the result is slightly reduced before it is centred.
        _windowWidth = _measuredWidth;
        _windowHeight = _measuredHeight;
        _windowInitialized = true;
        _fitMode = SxDesktopFitMode.Fit; // a real device preview — uniform scale, letterboxes if needed
        Recompute();
        CenterWindow();
        SaveState();
        NotifyChanged();
    }

    /// <summary>
    /// Set once a window rectangle exists, whether loaded, defaulted or set by the user;
    /// EnsureWindowInitialized only builds a default while this is false.
    /// </summary>
    private bool _windowInitialized;
    private double _windowX;
    private double _windowY;
    private double _windowWidth;
    private double _windowHeight;

    public double WindowX => _windowX;
    public double WindowY => _windowY;
    public double WindowWidth => _windowWidth;
    public double WindowHeight => _windowHeight;

    public void SetWindowGeometry(double x, double y, double width, double height)
    {
        // Manually dragging/resizing a window switches off any button-driven fit, so
        // subsequent geometry changes stick instead of being instantly re-fitted.
        if (Math.Abs(width - _windowWidth) > 0.5 || Math.Abs(height - _windowHeight) > 0.5)
        {
            _fitMode = SxDesktopFitMode.Actual;
        }

        (x, y, width, height) = ClampWindow(x, y, width, height);

        // Values are stored only after ClampWindow, so a drag past the viewport edges lands at the
        // nearest allowed position.
        _windowX = x;
        _windowY = y;
        _windowWidth = width;
        _windowHeight = height;
        _windowInitialized = true;
        Recompute();
        SaveState();
        NotifyChanged();
    }

    /// <summary>Sets a new window size, unzooming (scale 100%) and centring it.</summary>
    public void SetWindowSize(double width, double height)
    {
        // Sizes below MinWindow are raised, e.g. 200×500 becomes 240×500.
        if (!IsAdaptive || width <= 0 || height <= 0)
        {
            return;
        }

        _windowWidth = Math.Max(width, MinWindow);
        _windowHeight = Math.Max(height, MinWindow);
        _windowInitialized = true;
        _fitMode = SxDesktopFitMode.Fit; // uniform, aspect-preserving scale — clean letterbox
        // Recompute runs before CenterWindow because centring uses the scaled size.
        Recompute();
        CenterWindow();
        SaveState();
        NotifyChanged();
    }

    public void CenterWindow()
    {
        if (_measuredWidth <= 0 || _measuredHeight <= 0)
        {
            return;
        }

        // With no window yet, 80% of the container is used.
        var w = _windowWidth > 0 ? _windowWidth : _measuredWidth * 0.8;
        var h = _windowHeight > 0 ? _windowHeight : _measuredHeight * 0.8;
        // Centres the scaled rectangle, e.g. a container width of 1000 with an 800-wide window at
        // scale 0.5 gives x = (1000 − 400) / 2 = 300.
        var scale = _scale > 0 ? _scale : 1;
        SetWindowGeometry(
            (_measuredWidth - w * scale) / 2,
            (_measuredHeight - h * scale) / 2,
            w,
            h);
    }

    /// <summary>Clamps a window rectangle against its current (measured) viewport.</summary>
    private (double X, double Y, double Width, double Height) ClampWindow(
        double x, double y, double w, double h)
    {
        // Before a viewport is measured, the window's own size acts as the limit.
        double maxW = _measuredWidth > 0 ? _measuredWidth : w;
        double maxH = _measuredHeight > 0 ? _measuredHeight : h;

        // Raises each side to MinWindow, or to the viewport size when that is smaller.
        w = Math.Max(w, Math.Min(MinWindow, maxW));
        h = Math.Max(h, Math.Min(MinWindow, maxH));

        // The window can sit with up to (size − KeepVisible) off-screen on each side, so
        // a little of it always stays visible for the user to grab back.
        double scale = IsAdaptive ? AdaptiveScale(w, h) : 1;
        // A non-positive scale is replaced by 1 so the bounds below stay meaningful.
        if (scale <= 0)
        {
            scale = 1;
        }

        double scaledW = w * scale;
        double scaledH = h * scale;
        double keepX = Math.Min(KeepVisible, scaledW);
        double keepY = Math.Min(KeepVisible, scaledH);
        // With a 1000×800 viewport, a 300×200 window and scale 1, x is kept within −252..952 and y
        // within 0..752. The top edge cannot rise above the viewport unless the window is taller
        // than it.
        x = Math.Clamp(x, keepX - scaledW, maxW - keepX);
        y = Math.Clamp(y, Math.Min(0, maxH - scaledH), maxH - keepY);

        return (x, y, w, h);
    }

    private void EnsureWindowInitialized()
    {
        if (_windowInitialized || _measuredWidth <= 0 || _measuredHeight <= 0)
        {
            return;
        }

        // The default window is 80% of the container, centred, e.g. 1000×800 gives 800×640 at
        // (100, 80).
        var w = _measuredWidth * 0.8;
        var h = _measuredHeight * 0.8;
        _windowWidth = w;
        _windowHeight = h;
        _windowX = (_measuredWidth - w) / 2;
        _windowY = (_measuredHeight - h) / 2;
        _windowInitialized = true;
    }

    private double _measuredWidth;
    private double _measuredHeight;
    private SxDesktopFitMode _fitMode = SxDesktopFitMode.Fit;
    private double _zoomLevel = 1.0;
    private bool _showDeviceFrame = true;

    /// <summary>Called by the view once it has measured its container.</summary>
    public void SetViewport(double width, double height, double gapPx)
    {
        // Zero or negative measurements are ignored.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // Ignore no-op measurements so observers firing every animation frame don't loop.
        if (_windowInitialized && Math.Abs(width - _measuredWidth) < 0.5 && Math.Abs(height - _measuredHeight) < 0.5)
        {
            return;
        }

        // The measured size is not persisted; only the window rectangle is.
        _measuredWidth = width;
        _measuredHeight = height;
        EnsureWindowInitialized();
        // A shrinking container can leave the window outside it, so it is reclamped against the
        // new size.
        if (_windowInitialized)
        {
            (_windowX, _windowY, _windowWidth, _windowHeight) = ClampWindow(_windowX, _windowY, _windowWidth, _windowHeight);
        }
        Recompute();
        NotifyChanged();
    }

    private void Recompute()
    {
        // Adaptive windows scale through AdaptiveScale. Fixed devices use ComputeScale with the
        // fit mode, canvas, container and zoom.
        _scale = IsAdaptive
            ? AdaptiveScale(CanvasWidth, CanvasHeight)
            : DeviceGeometry.ComputeScale(_fitMode, CanvasWidth, CanvasHeight, _measuredWidth, _measuredHeight, _zoomLevel);
    }

    /// <summary>Scale for the adaptive window, reserving breathing room only when fitting.</summary>
    private double AdaptiveScale(double w, double h)
    {
        var scaleWidth = _measuredWidth;
        var scaleHeight = _measuredHeight;
        // In Fit mode 48 px is held back on each axis, e.g. a 1000×800 container scales against
        // 952×752; neither value drops below 1.
        if (_fitMode == SxDesktopFitMode.Fit)
        {
            scaleWidth = Math.Max(1, scaleWidth - KeepVisible);
            scaleHeight = Math.Max(1, scaleHeight - KeepVisible);
        }

        return DeviceGeometry.ComputeScale(_fitMode, w, h, scaleWidth, scaleHeight, _zoomLevel);
    }

    // ---------------------------------------------------------------- persistence

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private void LoadState()
    {
        // Without preferences, or with a blank value, the constructor defaults stay.
        var raw = _preferences?.Get(PrefKey, string.Empty);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        try
        {
            // Enums are written as names through JsonStringEnumConverter. Malformed JSON throws
            // into the catch below before any field is assigned.
            var state = JsonSerializer.Deserialize<EmulationState>(raw, JsonOptions);
            if (state is null)
            {
                return;
            }

            _enabled = state.Enabled;
            // Only a device id that matches a known profile is taken over.
            if (!string.IsNullOrWhiteSpace(state.DeviceId) &&
                _profiles.Any(p => string.Equals(p.Id, state.DeviceId, StringComparison.Ordinal)))
            {
                _activeProfileId = state.DeviceId;
            }

            _fitMode = state.FitMode;
            // A zoom outside 0.25–5.0, e.g. 0 or 8, falls back to 1.0.
            _zoomLevel = state.ZoomLevel is >= 0.25 and <= 5.0 ? state.ZoomLevel : 1.0;
            _showDeviceFrame = state.ShowDeviceFrame;
            if (state.Orientations is { Count: > 0 })
            {
                foreach (var kvp in state.Orientations)
                {
                    // Normalizes any stored angle into 0–359, e.g. −90 becomes 270 and 450 becomes
                    // 90.
                    _orientations[kvp.Key] = ((kvp.Value % 360) + 360) % 360;
                }
            }
            // A stored rectangle marks the window initialized, so EnsureWindowInitialized does not
            // replace it with the default.
            if (state.WindowWidth > 0 && state.WindowHeight > 0)
            {
                _windowX = state.WindowX;
                _windowY = state.WindowY;
                _windowWidth = state.WindowWidth;
                _windowHeight = state.WindowHeight;
                _windowInitialized = true;
            }
        }
        catch
        {
            // Ignore corrupt persisted state.
        }
    }

    private void SaveState()
    {
        if (_preferences is null)
        {
            return;
        }

        try
        {
            // The orientation map is copied into the state object, so the serialized value
            // reflects this moment only.
            var state = new EmulationState
            {
                Enabled = _enabled,
                DeviceId = _activeProfileId,
                FitMode = _fitMode,
                ZoomLevel = _zoomLevel,
                ShowDeviceFrame = _showDeviceFrame,
                Orientations = new Dictionary<string, int>(_orientations, StringComparer.Ordinal),
                WindowX = _windowX,
                WindowY = _windowY,
                WindowWidth = _windowWidth,
                WindowHeight = _windowHeight,
            };
            // Serialization or store failures are swallowed, so a mutator never fails because of
            // persistence.
            _preferences.Set(PrefKey, JsonSerializer.Serialize(state, JsonOptions));
        }
        catch
        {
            // Non-critical persistence failure.
        }
    }
}

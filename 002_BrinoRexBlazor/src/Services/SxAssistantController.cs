/*
 * Holds the assistant panel's presentation state for a scope: whether it is open, its presentation
 * mode, its floating geometry and its dock placement and size. Defaults come from options, saved
 * values from optional user preferences override them at construction, and mode, geometry and dock
 * changes are written back. The workspace model is resolved from the container or created on first
 * use; its Changed event is re-raised through the controller's own Changed, so listeners hear
 * about both panel and model changes. All three submit overloads funnel into one core method,
 * which opens the panel, replaces any running run, starts a new conversation and submits the text.
 * Disposal unsubscribes from the model and disposes it only when the controller created it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Abstractions;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Scoped shell controller that owns assistant presentation state while reusing the same agent workspace model.
/// </summary>
public sealed class SxAssistantController : ISxAssistantController, IAsyncDisposable
{
    /// <summary>
    /// Preference keys. PrefDockWidth is always written with the same value as PrefDockSize, and
    /// loading reads it only as a fallback when PrefDockSize has no value.
    /// </summary>
    private const string PrefMode = "sx.assistant.mode";
    private const string PrefX = "sx.assistant.x";
    private const string PrefY = "sx.assistant.y";
    private const string PrefW = "sx.assistant.w";
    private const string PrefH = "sx.assistant.h";
    private const string PrefPositioned = "sx.assistant.positioned";
    private const string PrefDockPlacement = "sx.assistant.dockPlacement";
    private const string PrefDockSize = "sx.assistant.dockSize";
    private const string PrefDockWidth = "sx.assistant.dockWidth";

    private readonly IServiceProvider _services;
    private readonly SxAssistantOptions _options;
    private readonly IUserPreferences? _prefs;

    /// <summary>
    /// Caches the orchestrator lookup. It stays null until IsAvailable is first read, and a false
    /// result is cached too, so the container is queried at most once.
    /// </summary>
    private bool? _available;
    private SxAgentWorkspaceModel? _model;
    /// <summary>
    /// Records which model has OnModelChanged attached, so ObserveModel can skip a second
    /// subscription and DisposeAsync knows what to detach.
    /// </summary>
    private SxAgentWorkspaceModel? _observedModel;
    /// <summary>
    /// True only when CreateModel built the model itself. A model taken from the container is never
    /// disposed here.
    /// </summary>
    private bool _ownsModel;
    private bool _disposed;

    /// <summary>Creates a controller from the scoped DI container and immutable options.</summary>
    public SxAssistantController(IServiceProvider services, SxAssistantOptions options, IUserPreferences? prefs = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);

        _services = services;
        _options = options;
        _prefs = prefs;
        // Defaults are assigned before loading because LoadPersistedState passes the current
        // values as the fallback for every key it reads.
        Mode = _options.DefaultPresentation;
        Geometry = new SxAssistantGeometry(
            0,
            0,
            _options.DefaultWidth,
            _options.DefaultHeight,
            Positioned: false);
        DockPlacement = _options.DefaultDockPlacement;
        DockSize = _options.DefaultDockWidth;
        LoadPersistedState();
    }

    /// <inheritdoc />
    public bool IsAvailable => _available ??= _services.GetService<IBrinoRexAgentOrchestrator>() is not null;

    /// <inheritdoc />
    public string PopoutStartPath => _options.PopoutStartPath;

    /// <inheritdoc />
    public bool IsOpen { get; private set; }

    /// <inheritdoc />
    public SxAssistantPresentation Mode { get; private set; }

    /// <inheritdoc />
    public SxAssistantGeometry Geometry { get; private set; }

    /// <inheritdoc />
    public SxAssistantDockPlacement DockPlacement { get; private set; }

    /// <inheritdoc />
    public double DockSize { get; private set; }

    /// <inheritdoc />
    public double DockWidth => DockSize;

    /// <inheritdoc />
    public bool HasRunningWork => _model?.HasActiveRunningWork == true;

    /// <inheritdoc />
    public SxAgentWorkspaceModel? Model
    {
        get
        {
            // After disposal, or when no orchestrator is registered, null is returned and no model
            // is created. Otherwise the first read creates the model and caches it in _model.
            if (!IsAvailable || _disposed)
            {
                return null;
            }

            return _model ??= CreateModel();
        }
    }

    /// <inheritdoc />
    public event Action? Changed;

    /// <inheritdoc />
    public void Toggle()
    {
        if (IsOpen)
        {
            Close();
        }
        else
        {
            Open();
        }
    }

    /// <inheritdoc />
    public void Open()
    {
        // Opening an already open panel does nothing, so Changed fires only on a real transition.
        // Reading Model here creates the workspace on first open, and BindRenderScope ties it to
        // this scope's services.
        if (_disposed || !IsAvailable || IsOpen)
        {
            return;
        }

        Model?.BindRenderScope(_services);
        IsOpen = true;
        NotifyChanged();
    }

    /// <inheritdoc />
    public void Close()
    {
        // Closing an already closed panel returns without raising Changed.
        if (!IsOpen)
        {
            return;
        }

        IsOpen = false;
        NotifyChanged();
    }

    /// <inheritdoc />
    public Task<SxAssistantSubmitResult> StartNewConversationAndSubmitAsync(
        string text,
        BrinoRexAgentSteerMode mode = BrinoRexAgentSteerMode.FollowUp,
        TimeSpan? cancelTimeout = null,
        CancellationToken cancellationToken = default)
        => StartNewConversationAndSubmitCoreAsync(
            text,
            mode,
            cancelTimeout,
            toolSurface: null,
            systemPromptSections: null,
            requiredModelToolName: null,
            preferredProviderIdOverride: null,
            preferredModelIdOverride: null,
            routePolicyOverride: null,
            routeSessionIdOverride: null,
            suppressToolApproval: false,
            cancellationToken);

    /// <inheritdoc />
    public Task<SxAssistantSubmitResult> StartNewConversationAndSubmitAsync(
        string text,
        IBrinoRexToolRegistry toolSurface,
        IReadOnlyList<BrinoRexPromptSection>? systemPromptSections,
        string? requiredModelToolName,
        BrinoRexAgentSteerMode mode = BrinoRexAgentSteerMode.FollowUp,
        TimeSpan? cancelTimeout = null,
        string? preferredProviderIdOverride = null,
        string? preferredModelIdOverride = null,
        BrinoRexRoutePolicy? routePolicyOverride = null,
        string? routeSessionIdOverride = null,
        CancellationToken cancellationToken = default)
        => StartNewConversationAndSubmitCoreAsync(
            text,
            mode,
            cancelTimeout,
            toolSurface,
            systemPromptSections,
            requiredModelToolName,
            preferredProviderIdOverride,
            preferredModelIdOverride,
            routePolicyOverride,
            routeSessionIdOverride,
            suppressToolApproval: false,
            cancellationToken);

    /// <inheritdoc />
    public Task<SxAssistantSubmitResult> StartNewConversationAndSubmitAsync(
        string text,
        IBrinoRexToolRegistry toolSurface,
        IReadOnlyList<BrinoRexPromptSection>? systemPromptSections,
        string? requiredModelToolName,
        BrinoRexAgentSteerMode mode,
        TimeSpan? cancelTimeout,
        string? preferredProviderIdOverride,
        string? preferredModelIdOverride,
        BrinoRexRoutePolicy? routePolicyOverride,
        string? routeSessionIdOverride,
        bool suppressToolApproval,
        CancellationToken cancellationToken = default)
        => StartNewConversationAndSubmitCoreAsync(
            text,
            mode,
            cancelTimeout,
            toolSurface,
            systemPromptSections,
            requiredModelToolName,
            preferredProviderIdOverride,
            preferredModelIdOverride,
            routePolicyOverride,
            routeSessionIdOverride,
            suppressToolApproval,
            cancellationToken);

    /// <summary>
    /// Shared body of all three overloads. Failure results use the same argument order as the
    /// success result at the end: the second and third arguments report whether a running run was
    /// replaced and whether the model became idle.
    /// </summary>
    private async Task<SxAssistantSubmitResult> StartNewConversationAndSubmitCoreAsync(
        string text,
        BrinoRexAgentSteerMode mode,
        TimeSpan? cancelTimeout,
        IBrinoRexToolRegistry? toolSurface,
        IReadOnlyList<BrinoRexPromptSection>? systemPromptSections,
        string? requiredModelToolName,
        string? preferredProviderIdOverride,
        string? preferredModelIdOverride,
        BrinoRexRoutePolicy? routePolicyOverride,
        string? routeSessionIdOverride,
        bool suppressToolApproval,
        CancellationToken cancellationToken)
    {
        // Blank text fails before the panel is opened or a model is created.
        if (string.IsNullOrWhiteSpace(text))
        {
            return new SxAssistantSubmitResult(false, false, true, null, null, "Assistant message text is required.");
        }

        if (_disposed || !IsAvailable)
        {
            return new SxAssistantSubmitResult(false, false, true, null, null, "The assistant is unavailable.");
        }

        // Open runs before Model is read. If the panel is already open it does nothing, but Model
        // still creates the workspace when none exists.
        Open();
        var model = Model;
        if (model is null)
        {
            return new SxAssistantSubmitResult(false, false, true, null, null, "The assistant workspace model is unavailable.");
        }

        // Bound again here because Open skips binding when the panel was already open.
        model.BindRenderScope(_services);
        var replacedRunningRun = false;
        var becameIdle = true;
        // A running run is cancelled and awaited, for five seconds unless cancelTimeout is given.
        // If the model is not idle by then, the result reports replaced true and idle false, and
        // the new conversation is never started.
        if (model.IsRunning)
        {
            replacedRunningRun = true;
            becameIdle = await model
                .CancelRunAndWaitForIdleAsync(cancelTimeout ?? TimeSpan.FromSeconds(5), cancellationToken)
                .ConfigureAwait(false);
            if (!becameIdle)
            {
                return new SxAssistantSubmitResult(
                    false,
                    true,
                    false,
                    null,
                    null,
                    "The assistant is still running and could not be replaced.");
            }
        }

        model.StartNewConversation();
        // The composer path is taken only when there is no tool surface, no prompt sections and no
        // required tool name. That path passes only the text and the steer mode, so the provider,
        // model and route overrides and suppressToolApproval take effect only through
        // StartRunAsync. The first overload passes nulls for all of these, so it always uses the
        // composer path.
        if (toolSurface is null && systemPromptSections is null && string.IsNullOrWhiteSpace(requiredModelToolName))
        {
            await model.HandleComposerSubmitAsync(new Components.SxAgentComposerSubmit(text, mode)).ConfigureAwait(false);
        }
        else
        {
            await model.StartRunAsync(
                    text,
                    toolSurface,
                    systemPromptSections,
                    requiredModelToolName,
                    preferredProviderIdOverride,
                    preferredModelIdOverride,
                    routePolicyOverride,
                    routeSessionIdOverride,
                    suppressToolApproval)
                .ConfigureAwait(false);
        }
        // Success reports the model's status text and any error found after the submit call
        // returns.
        return new SxAssistantSubmitResult(
            true,
            replacedRunningRun,
            becameIdle,
            model.Status?.ToString(),
            GetAssistantError(model),
            null);
    }

    /// <summary>
    /// Uses the model's ErrorMessage when it is not blank. Otherwise it falls back to the message
    /// of the most recent turn-failed event, and returns null when neither exists.
    /// </summary>
    private static string? GetAssistantError(SxAgentWorkspaceModel model)
    {
        if (!string.IsNullOrWhiteSpace(model.ErrorMessage))
        {
            return model.ErrorMessage;
        }

        return model.Events
            .OfType<BrinoRexAgentTurnFailedEvent>()
            .LastOrDefault()
            ?.Error.Message;
    }

    /// <inheritdoc />
    public void SetMode(SxAssistantPresentation mode)
    {
        // When the panel is closed, it is opened and the mode is persisted even if the mode did
        // not change. Open raises Changed itself, so in that case Changed fires once from Open and
        // once more below.
        var changed = Mode != mode;
        Mode = mode;
        if (!IsOpen)
        {
            Open();
            changed = true;
        }

        if (changed)
        {
            PersistMode();
            NotifyChanged();
        }
    }

    /// <inheritdoc />
    public void Dock() => SetMode(SxAssistantPresentation.Docked);

    /// <inheritdoc />
    public void Dock(SxAssistantDockPlacement placement)
    {
        // The placement is stored before the mode change, so whatever SetMode opens or notifies
        // already reflects the new placement.
        SetDockPlacement(placement);
        SetMode(SxAssistantPresentation.Docked);
    }

    /// <inheritdoc />
    public void Float() => SetMode(SxAssistantPresentation.Floating);

    /// <inheritdoc />
    public void Expand() => SetMode(SxAssistantPresentation.Page);

    /// <inheritdoc />
    public void SetPosition(double x, double y)
    {
        // A request that yields an equal geometry is ignored. Position and size changes are
        // persisted but do not raise Changed.
        var next = Geometry.WithPosition(x, y);
        if (next == Geometry)
        {
            return;
        }

        Geometry = next;
        PersistGeometry();
    }

    /// <inheritdoc />
    public void SetSize(double width, double height)
    {
        var next = Geometry.WithSize(width, height);
        if (next == Geometry)
        {
            return;
        }

        Geometry = next;
        PersistGeometry();
    }

    /// <inheritdoc />
    public void SetDockPlacement(SxAssistantDockPlacement placement)
    {
        // Undefined values, such as an out-of-range integer cast to the enum, are ignored, and so
        // is a repeat of the current placement.
        if (!Enum.IsDefined(placement) || placement == DockPlacement)
        {
            return;
        }

        DockPlacement = placement;
        PersistDockPlacement();
        NotifyChanged();
    }

    /// <inheritdoc />
    public void SetDockSize(double size)
    {
        // The size is clamped to the configured range, and differences under half a unit are
        // ignored. For example, with a range of 300 to 800, a request of 900 becomes 800; if
        // DockSize is already 800, nothing is stored and no event is raised.
        var next = Math.Clamp(size, _options.MinDockWidth, _options.MaxDockWidth);
        if (Math.Abs(next - DockSize) < 0.5d)
        {
            return;
        }

        DockSize = next;
        PersistDockSize();
        NotifyChanged();
    }

    /// <inheritdoc />
    public void SetDockWidth(double width) => SetDockSize(width);

    /// <summary>
    /// A model registered in the container is shared and left unowned. Otherwise one is built from
    /// this scope's services and configured from the options.
    /// </summary>
    private SxAgentWorkspaceModel CreateModel()
    {
        var fromServices = _services.GetService<SxAgentWorkspaceModel>();
        if (fromServices is not null)
        {
            _ownsModel = false;
            ObserveModel(fromServices);
            return fromServices;
        }

        var created = ActivatorUtilities.CreateInstance<SxAgentWorkspaceModel>(_services);
        _ownsModel = true;
        // A blank AppId in the options becomes "assistant".
        created.AppId = string.IsNullOrWhiteSpace(_options.AppId) ? "assistant" : _options.AppId!;
        // The preferred-provider fallback flag is copied only when a preferred provider is set.
        // The no-backend fallback flag is always copied.
        if (!string.IsNullOrWhiteSpace(_options.PreferredProviderId))
        {
            created.PreferredProviderId = _options.PreferredProviderId;
            created.AllowScriptedFallbackWhenPreferredUnavailable = _options.AllowScriptedFallbackWhenPreferredUnavailable;
        }

        created.AllowScriptedFallbackWhenNoBackend = _options.AllowScriptedFallbackWhenNoBackend;
        ObserveModel(created);
        return created;
    }

    private void ObserveModel(SxAgentWorkspaceModel model)
    {
        // Prevents attaching the handler twice when the same model is observed again.
        if (ReferenceEquals(_observedModel, model))
        {
            return;
        }

        if (_observedModel is not null)
        {
            _observedModel.Changed -= OnModelChanged;
        }

        _observedModel = model;
        _observedModel.Changed += OnModelChanged;
    }

    private void OnModelChanged() => NotifyChanged();

    private void NotifyChanged()
    {
        // Suppresses events after disposal, including events the model raises while it is being
        // disposed.
        if (!_disposed)
        {
            Changed?.Invoke();
        }
    }

    private void LoadPersistedState()
    {
        if (_prefs is null)
        {
            return;
        }

        try
        {
            // Parsing ignores case. Text that does not parse leaves the constructor default in
            // place.
            if (Enum.TryParse<SxAssistantPresentation>(_prefs.Get(PrefMode, Mode.ToString()), true, out var savedMode))
            {
                Mode = savedMode;
            }

            if (Enum.TryParse<SxAssistantDockPlacement>(_prefs.Get(PrefDockPlacement, DockPlacement.ToString()), true, out var savedPlacement))
            {
                DockPlacement = savedPlacement;
            }

            // Each coordinate falls back to its current default, so a partly saved geometry keeps
            // the default values for the missing keys.
            var savedPositioned = _prefs.Get(PrefPositioned, false);
            Geometry = new SxAssistantGeometry(
                _prefs.Get(PrefX, Geometry.X),
                _prefs.Get(PrefY, Geometry.Y),
                _prefs.Get(PrefW, Geometry.Width),
                _prefs.Get(PrefH, Geometry.Height),
                savedPositioned);
            // Reads PrefDockSize first, then PrefDockWidth, then the default. The saved value is
            // clamped because the configured range may have changed since it was written.
            var savedDockSize = _prefs.Get(PrefDockSize, _prefs.Get(PrefDockWidth, DockSize));
            DockSize = Math.Clamp(savedDockSize, _options.MinDockWidth, _options.MaxDockWidth);
        }
        catch
        {
            // KVS can be unavailable during prerender or in hosts that do not provide browser local storage.
        }
    }

    private void PersistMode()
    {
        try
        {
            _prefs?.Set(PrefMode, Mode.ToString());
        }
        catch
        {
            // Keep UI interactions non-fatal if the backing KVS is temporarily unavailable.
        }
    }

    private void PersistDockPlacement()
    {
        try
        {
            _prefs?.Set(PrefDockPlacement, DockPlacement.ToString());
        }
        catch
        {
            // Keep UI interactions non-fatal if the backing KVS is temporarily unavailable.
        }
    }

    private void PersistDockSize()
    {
        try
        {
            // Both keys are written so the fallback read in LoadPersistedState gets the same
            // value.
            _prefs?.Set(PrefDockSize, DockSize);
            _prefs?.Set(PrefDockWidth, DockSize);
        }
        catch
        {
            // Keep UI interactions non-fatal if the backing KVS is temporarily unavailable.
        }
    }

    private void PersistGeometry()
    {
        if (_prefs is null)
        {
            return;
        }

        try
        {
            // Positioned is saved alongside the coordinates so that loading restores whether the
            // panel had been placed.
            _prefs.Set(PrefX, Geometry.X);
            _prefs.Set(PrefY, Geometry.Y);
            _prefs.Set(PrefW, Geometry.Width);
            _prefs.Set(PrefH, Geometry.Height);
            _prefs.Set(PrefPositioned, Geometry.Positioned);
        }
        catch
        {
            // Keep UI interactions non-fatal if the backing KVS is temporarily unavailable.
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Repeated calls return immediately.
        if (_disposed)
        {
            return;
        }

        // Set first so that Model returns null and NotifyChanged stays silent for the rest of
        // disposal.
        _disposed = true;
        if (_observedModel is not null)
        {
            _observedModel.Changed -= OnModelChanged;
            _observedModel = null;
        }

        // Only a model this controller created is disposed. A model from the container is left to
        // the container.
        if (_model is not null && _ownsModel)
        {
            await _model.DisposeAsync();
        }

        // The reference is cleared whether or not the model was owned.
        _model = null;
    }
}

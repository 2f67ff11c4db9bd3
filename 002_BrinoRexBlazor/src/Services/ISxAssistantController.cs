/*
 * Defines how the assistant panel is controlled: it is shown or hidden, switched between
 * presentation modes, moved, resized and docked, and it can start a new conversation with a first
 * message. Changed notifies listeners. Several members have default bodies that narrow onto the
 * core members: DockPlacement reports Right, DockSize returns DockWidth, SetDockSize calls
 * SetDockWidth, and each extended submit overload ends in the basic one. Placement support is
 * empty by default, so an implementation must override SetDockPlacement and DockPlacement together
 * for placement to have any effect.
 */
using BrinoRex.AI.Abstractions;
using BrinoRex.Blazor.Presentation;

namespace BrinoRex.Blazor.Services;

public interface ISxAssistantController
{
    bool IsAvailable { get; }
    bool IsOpen { get; }
    SxAssistantPresentation Mode { get; }
    SxAssistantGeometry Geometry { get; }
    double DockWidth { get; }
    bool HasRunningWork { get; }
    SxAgentWorkspaceModel Model { get; }
    string? PopoutStartPath { get; }

    void Toggle();
    void Open();
    void Close();

    Task<SxAssistantSubmitResult> StartNewConversationAndSubmitAsync(
        string text,
        BrinoRexAgentSteerMode mode = default,
        TimeSpan? cancelTimeout = null,
        CancellationToken cancellationToken = default);

    void SetMode(SxAssistantPresentation mode);
    void Dock();
    void Float();
    void Expand();
    void SetPosition(double x, double y);
    void SetSize(double width, double height);
    void SetDockWidth(double width);

    event Action? Changed;

    /// <summary>
    /// Stays Right even after SetDockPlacement, because the default SetDockPlacement stores
    /// nothing.
    /// </summary>
    SxAssistantDockPlacement DockPlacement => SxAssistantDockPlacement.Right;

    double DockSize => DockWidth;

    /// <summary>
    /// The default body passes only text, mode, timeout and token to the basic overload. The tool
    /// surface, prompt sections, required tool name and provider, model and route overrides are
    /// dropped.
    /// </summary>
    Task<SxAssistantSubmitResult> StartNewConversationAndSubmitAsync(
        string text,
        IBrinoRexToolRegistry? toolSurface,
        IReadOnlyList<BrinoRexPromptSection>? systemPromptSections,
        string? requiredModelToolName,
        BrinoRexAgentSteerMode mode = default,
        TimeSpan? cancelTimeout = null,
        string? preferredProviderIdOverride = null,
        string? preferredModelIdOverride = null,
        BrinoRexRoutePolicy? routePolicyOverride = null,
        string? routeSessionIdOverride = null,
        CancellationToken cancellationToken = default) =>
        StartNewConversationAndSubmitAsync(text, mode, cancelTimeout, cancellationToken);

    /// <summary>
    /// The default drops suppressToolApproval and forwards to the eleven-parameter overload. Unless
    /// that overload is overridden too, the call ends in the basic overload. Overload resolution is
    /// unambiguous because a CancellationToken cannot bind to the bool.
    /// </summary>
    Task<SxAssistantSubmitResult> StartNewConversationAndSubmitAsync(
        string text,
        IBrinoRexToolRegistry? toolSurface,
        IReadOnlyList<BrinoRexPromptSection>? systemPromptSections,
        string? requiredModelToolName,
        BrinoRexAgentSteerMode mode,
        TimeSpan? cancelTimeout,
        string? preferredProviderIdOverride,
        string? preferredModelIdOverride,
        BrinoRexRoutePolicy? routePolicyOverride,
        string? routeSessionIdOverride,
        bool suppressToolApproval,
        CancellationToken cancellationToken = default) =>
        StartNewConversationAndSubmitAsync(
            text,
            toolSurface,
            systemPromptSections,
            requiredModelToolName,
            mode,
            cancelTimeout,
            preferredProviderIdOverride,
            preferredModelIdOverride,
            routePolicyOverride,
            routeSessionIdOverride,
            cancellationToken);

    /// <summary>
    /// Placement is set before Dock so that docking sees the new side. With the default no-op
    /// SetDockPlacement, this is just Dock().
    /// </summary>
    void Dock(SxAssistantDockPlacement placement)
    {
        SetDockPlacement(placement);
        Dock();
    }

    /// <summary>
    /// Empty by default. Implementations that support placement must override this and
    /// DockPlacement.
    /// </summary>
    void SetDockPlacement(SxAssistantDockPlacement placement)
    {
    }

    void SetDockSize(double size) => SetDockWidth(size);
}

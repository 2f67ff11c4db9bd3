namespace BrinoRex.Blazor.Services;

public sealed class SxAssistantOptions
{
    /// <summary>
    /// Identifier for the assistant application; defaults to "assistant".
    /// </summary>
    public string AppId { get; set; } = "assistant";

    /// <summary>Internal URL opened by the popout entry point (query selects the assistant panel).</summary>
    public string PopoutStartPath { get; set; } = "/?assistant=open&solo=1";

    /// <summary>Provider id used to pick the assistant backend (e.g. cli, ollama-primary).</summary>
    public string? PreferredProviderId { get; set; }

    /// <summary>Provider id of the model that plans the diagnostics UI operator's work; the primary provider when unset.</summary>
    public string? DiagnosticsPlannerProviderId { get; set; }

    /// <summary>
    /// When a preferred backend id is set but its <c>ChatSession</c> is not constructible,
    /// allow scripted-only chat instead of failing resolution.
    /// Defaults to <see langword="false"/> so scripted replies do not mask CLI or inference configuration errors.
    /// </summary>
    public bool AllowScriptedFallbackWhenPreferredUnavailable { get; set; }

    /// <summary>
    /// When <see cref="PreferredProviderId"/> is unset and no provider exposes a session,
    /// allow respond callback + replay scripted messages.
    /// Defaults to <see langword="false"/> so missing backends are reported clearly.
    /// </summary>
    public bool AllowScriptedFallbackWhenNoBackend { get; set; }

    /// <summary>
    /// Uses the enum's default value unless configured.
    /// </summary>
    public SxAssistantPresentation DefaultPresentation { get; set; }

    public SxAssistantDockPlacement DefaultDockPlacement { get; set; }

    /// <summary>
    /// Default floating window size, e.g. 420 by 620.
    /// </summary>
    public double DefaultWidth { get; set; } = 420;

    public double DefaultHeight { get; set; } = 620;

    /// <summary>
    /// The default dock width of 420 lies within the 320 to 720 range set by the two limits below.
    /// </summary>
    public double DefaultDockWidth { get; set; } = 420;

    public double MinDockWidth { get; set; } = 320;

    public double MaxDockWidth { get; set; } = 720;
}

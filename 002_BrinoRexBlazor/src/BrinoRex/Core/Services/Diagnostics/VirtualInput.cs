namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// What a virtual input action aims at. <see cref="Kind"/> is one of "selector", "point", "object",
/// "text", "label", "role" or "active"; <see cref="Selector"/> holds the CSS selector,
/// <see cref="Value"/> the text, label or role, <see cref="ObjectId"/> the data-sx-object-id and
/// <see cref="X"/>/<see cref="Y"/> the point.
/// </summary>
public sealed record VirtualInputTarget(
    string? Kind = null,
    string? Selector = null,
    string? Value = null,
    string? ObjectId = null,
    double? X = null,
    double? Y = null)
{
    /// <summary>The kind, or the one implied by the fields set: selector, object, point, active.</summary>
    public string KindOrDefault()
    {
        if (!string.IsNullOrWhiteSpace(Kind))
        {
            return Kind.Trim();
        }

        if (!string.IsNullOrWhiteSpace(Selector))
        {
            return "selector";
        }

        if (!string.IsNullOrWhiteSpace(ObjectId))
        {
            return "object";
        }

        return X is not null && Y is not null ? "point" : "active";
    }
}

/// <summary>
/// One virtual input action (click, type, key …) for the page. <see cref="Text"/> is what type,
/// drawText and selectText use, <see cref="Key"/> what key presses; <see cref="Data"/> carries the
/// rest (deltas, points, durations), <see cref="Mode"/> the pacing ("fast", "demo").
/// </summary>
public sealed record VirtualInputActionRequest(
    string? Type,
    VirtualInputTarget? Target = null,
    string? Text = null,
    string? Key = null,
    Dictionary<string, object?>? Data = null,
    Dictionary<string, object?>? Options = null,
    bool? Visual = null,
    int? VisualDurationMs = null,
    string? Mode = null,
    string? ExecutionProfile = null,
    DiagnosticsOperationRequestMetadata? Operation = null)
{
    /// <summary>The trimmed action type, "click" when none is given.</summary>
    public string TypeOrDefault() => string.IsNullOrWhiteSpace(Type) ? "click" : Type.Trim();

    /// <summary>Where a drag starts and ends.</summary>
    public VirtualInputTarget? From { get; init; }
    public VirtualInputTarget? To { get; init; }
}

public sealed record VirtualInputActionResult(
    bool Succeeded,
    string ActionType,
    string? TargetKind = null,
    string? Summary = null,
    string? Error = null,
    Dictionary<string, object>? Observation = null,
    Dictionary<string, object>? ActionTiming = null);

/// <summary>
/// Actions run in order, <see cref="CooldownMs"/> (or <see cref="DefaultDelayMs"/>) apart; with
/// StopOnFailure the first failure ends the run.
/// </summary>
public sealed record VirtualInputSequenceRequest(
    IReadOnlyList<VirtualInputActionRequest> Actions,
    int? CooldownMs = null,
    bool StopOnFailure = true,
    int? DefaultDelayMs = null,
    bool? Visual = null,
    int? VisualDurationMs = null,
    string? Mode = null,
    string? ExecutionProfile = null,
    DiagnosticsOperationRequestMetadata? Operation = null);

public sealed record VirtualInputSequenceResult(
    bool Succeeded,
    IReadOnlyList<VirtualInputActionResult> Results,
    string? Error = null)
{
    public static VirtualInputSequenceResult Failed(string error) => new(false, [], error);
}

public sealed record VirtualInputActionInfo(string Type, string DisplayName, string Description);

public sealed record VirtualInputCapabilities(
    bool IsAvailable,
    IReadOnlyList<VirtualInputActionInfo> Actions,
    IReadOnlyList<string> SupportedSelectors,
    bool IsExperimental,
    string? Notes = null,
    bool RequiresConfirmation = false)
{
    public bool IsSupported => IsAvailable;

    /// <summary>Why virtual input is not available (the notes).</summary>
    public string? Reason => Notes;
}

/// <summary>Asks for the elements virtual input can aim at, optionally filtered by text.</summary>
public sealed record VirtualInputTargetsRequest(
    string? Query = null,
    string? RootSelector = null,
    bool IncludeDisabled = false,
    int? MaxResults = null,
    int? MaxPayloadBytes = null);

public sealed record VirtualInputTargetInfo(
    string Kind,
    string Value,
    string? ObjectId,
    string? Role,
    string? Label,
    string? Text,
    bool Enabled,
    double X,
    double Y);

public sealed record VirtualInputTargetsResult(
    bool Succeeded,
    IReadOnlyList<VirtualInputTargetInfo> Targets,
    bool Truncated = false,
    string? Error = null);

/// <summary>Runs virtual pointer and keyboard input inside the app's page.</summary>
public interface IVirtualInputService
{
    Task<VirtualInputCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default);

    Task<VirtualInputActionResult> ExecuteAsync(VirtualInputActionRequest request, CancellationToken cancellationToken = default);

    Task<VirtualInputSequenceResult> ExecuteSequenceAsync(VirtualInputSequenceRequest request, CancellationToken cancellationToken = default);

    Task<VirtualInputTargetsResult> ListTargetsAsync(VirtualInputTargetsRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Used when the host has no page to drive: reports unavailable and fails every action.</summary>
public sealed class NullVirtualInputService : IVirtualInputService
{
    private const string Unavailable = "Virtual input is not available in this host.";

    public Task<VirtualInputCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new VirtualInputCapabilities(false, [], [], false, Unavailable));

    public Task<VirtualInputActionResult> ExecuteAsync(VirtualInputActionRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(new VirtualInputActionResult(false, request.TypeOrDefault(), request.Target?.KindOrDefault(), Error: Unavailable));

    public Task<VirtualInputSequenceResult> ExecuteSequenceAsync(VirtualInputSequenceRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(new VirtualInputSequenceResult(false, [], Unavailable));

    public Task<VirtualInputTargetsResult> ListTargetsAsync(VirtualInputTargetsRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(new VirtualInputTargetsResult(false, [], Error: Unavailable));
}

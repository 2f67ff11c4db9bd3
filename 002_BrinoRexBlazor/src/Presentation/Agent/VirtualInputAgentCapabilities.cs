/*
 * Exposes virtual input to the agent as tools on the "virtualInput" object. Two read-only tools
 * list targets and read the interaction map with clamped limits. Two mutating tools parse a JSON
 * action or sequence and fill visual settings from the call's arguments where the JSON leaves them
 * unset. These tools close an open assistant before running anything and record the run in the
 * operation audit. Sequences may also be named by reference to a stored sequence.
 */
using System.Text.Json;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Agent tools that look at the running page (targets, interaction map) and click, type and gesture
/// on it through <see cref="IVirtualInputService"/>; every action run is recorded in the operation
/// audit when one is registered.
/// </summary>
[SxAgentObject("Virtual Input", Name = "virtualInput", Description = "Virtual pointer, keyboard and gesture input inside the app WebView.")]
public sealed class VirtualInputAgentCapabilities
{
    private const string Domain = "diagnostics";
    /// <summary>
    /// The endpoint strings passed to the audit when a single action or a sequence completes.
    /// </summary>
    private const string ActionEndpoint = "agent://diagnostics/input/action";
    private const string SequenceEndpoint = "agent://diagnostics/input/sequence";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, so model-written
    /// JSON such as "type" and "target" binds.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IVirtualInputService _virtualInput;
    private readonly IVirtualInputSequenceStore _sequences;
    private readonly IInteractionMapService _interactionMap;
    private readonly IDiagnosticsOperationAuditService? _operationAudit;
    private readonly ISxAssistantController? _assistant;

    public VirtualInputAgentCapabilities(
        IVirtualInputService virtualInput,
        IVirtualInputSequenceStore sequences,
        IInteractionMapService? interactionMap = null,
        ISxAssistantController? assistant = null,
        IDiagnosticsOperationAuditService? operationAudit = null)
    {
        _virtualInput = virtualInput ?? throw new ArgumentNullException(nameof(virtualInput));
        _sequences = sequences ?? throw new ArgumentNullException(nameof(sequences));
        // A missing interaction map service falls back to the shared null instance, so the map
        // tool can always call it. The audit and assistant may stay null.
        _interactionMap = interactionMap ?? NullInteractionMapService.Instance;
        _operationAudit = operationAudit;
        _assistant = assistant;
    }

    [SxAgentAction("List visible WebView targets for virtual input. Use this before acting when a user names a visible button, input, list, canvas, drag row, or gesture area. rootSelector can restrict search. The result includes selectors, roles, names, positions and disabled state.",
        Name = "list-virtual-input-targets", Domain = Domain, Risk = BrinoRexToolRiskLevel.ReadOnly,
        ReadOnly = true, SideEffect = BrinoRexAgentSideEffect.Inspect)]
    public Task<VirtualInputTargetsResult> ListVirtualInputTargetsAsync(
        string? query = null,
        string? rootSelector = null,
        bool includeDisabled = false,
        int maxResults = 48)
        => _virtualInput.ListTargetsAsync(new VirtualInputTargetsRequest(
            Blank(query),
            Blank(rootSelector),
            includeDisabled,
            Math.Clamp(maxResults, 1, 200)));

    [SxAgentAction("Get the current WebView interaction map before planning virtual input: page context, visible navigation, dialogs, forms, controls and static page entries. Prefer this over guessing selectors.",
        Name = "get-virtual-input-interaction-map", Domain = Domain, Risk = BrinoRexToolRiskLevel.ReadOnly,
        ReadOnly = true, SideEffect = BrinoRexAgentSideEffect.Inspect)]
    public Task<InteractionMapResult> GetVirtualInputInteractionMapAsync(
        string? rootSelector = null,
        string? query = null,
        bool includeHidden = false,
        int maxControls = 180,
        bool includeStaticPages = true,
        CancellationToken cancellationToken = default)
        => _interactionMap.GetMapAsync(new InteractionMapRequest(
            RootSelector: Blank(rootSelector),
            Query: Blank(query),
            IncludeStaticPages: includeStaticPages,
            IncludeHidden: includeHidden,
            MaxControls: Math.Clamp(maxControls, 1, 500)), cancellationToken);

    [SxAgentAction("Execute one WebView virtual input action. Pass json as a VirtualInputActionRequest, for example {\"type\":\"click\",\"target\":{\"kind\":\"selector\",\"selector\":\"button[aria-label='Save']\"}}. Supported types: click, doubleClick, rightClick, longPress, type, key, selectText, scroll, wheel, drag, drawText, pointer, touch, gesture, wait, waitUntil. Use text for type/drawText/selectText and key for key actions.",
        Name = "execute-virtual-input-action", Domain = Domain, Risk = BrinoRexToolRiskLevel.High,
        SideEffect = BrinoRexAgentSideEffect.MutateState)]
    public async Task<VirtualInputActionResult> ExecuteVirtualInputActionAsync(
        string json,
        bool visual = true,
        int visualDurationMs = 800,
        CancellationToken cancellationToken = default)
    {
        // Invalid JSON returns an "invalid" result without auditing, dismissing the assistant or
        // running input.
        if (!TryParse<VirtualInputActionRequest>(json, out var parsed, out var error))
        {
            return new VirtualInputActionResult(false, "invalid", Error: error);
        }

        // Values set in the JSON win over the arguments. Only the argument's duration is clamped;
        // a duration from the JSON is used as given.
        var request = parsed with
        {
            Visual = parsed.Visual ?? visual,
            VisualDurationMs = parsed.VisualDurationMs ?? ClampDuration(visualDurationMs)
        };
        // The audit run starts before the assistant is dismissed and the input runs, and is
        // completed with the result afterwards.
        var run = AgentDiagnosticsOperationAudit.Start(_operationAudit, request.Operation, $"AI virtual input action '{request.TypeOrDefault()}'.");
        await DismissAssistantAsync().ConfigureAwait(false);
        var result = await _virtualInput.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
        await AgentDiagnosticsOperationAudit.CompleteActionAsync(_operationAudit, run, request, result, ActionEndpoint, cancellationToken).ConfigureAwait(false);
        return result;
    }

    [SxAgentAction("Execute a WebView virtual input sequence. Pass json as a VirtualInputSequenceRequest {\"mode\":\"fast\",\"actions\":[VirtualInputActionRequest...]}, or {\"sequenceRef\":\"...\"} for a stored sequence. Translate the user's task into actions yourself; do not ask the user for JSON.",
        Name = "execute-virtual-input-sequence", Domain = Domain, Risk = BrinoRexToolRiskLevel.High,
        SideEffect = BrinoRexAgentSideEffect.MutateState)]
    public async Task<VirtualInputSequenceResult> ExecuteVirtualInputSequenceAsync(
        string json,
        bool visual = true,
        int visualDurationMs = 800,
        int defaultDelayMs = 70,
        CancellationToken cancellationToken = default)
    {
        // A failed resolve returns an empty result list without auditing or running input.
        if (!TryResolveSequence(json, out var parsed, out var error))
        {
            return new VirtualInputSequenceResult(false, [], error);
        }

        // Precedence for each setting is the action's own value, then the sequence's, then the
        // argument. Mode defaults to "fast" and the argument delay is clamped to 0..2000. Example:
        // argument visualDurationMs 5000 with no duration in the JSON gives each action 3000.
        var duration = ClampDuration(visualDurationMs);
        var mode = Blank(parsed.Mode) ?? "fast";
        var request = parsed with
        {
            Actions = parsed.Actions
                .Select(action => action with
                {
                    Visual = action.Visual ?? parsed.Visual ?? visual,
                    VisualDurationMs = action.VisualDurationMs ?? parsed.VisualDurationMs ?? duration,
                    Mode = action.Mode ?? mode
                })
                .ToArray(),
            DefaultDelayMs = parsed.DefaultDelayMs ?? Math.Clamp(defaultDelayMs, 0, 2000),
            Visual = parsed.Visual ?? visual,
            VisualDurationMs = parsed.VisualDurationMs ?? duration,
            Mode = mode
        };
        var run = AgentDiagnosticsOperationAudit.Start(_operationAudit, request.Operation, $"AI virtual input sequence of {request.Actions.Count} action(s).");
        await DismissAssistantAsync().ConfigureAwait(false);
        var result = await _virtualInput.ExecuteSequenceAsync(request, cancellationToken).ConfigureAwait(false);
        await AgentDiagnosticsOperationAudit.CompleteSequenceAsync(_operationAudit, run, request, result, SequenceEndpoint, cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>An open assistant is closed first, so the input reaches the page beneath it.</summary>
    private async Task DismissAssistantAsync()
    {
        // Covers both a missing assistant and one that is already closed.
        if (_assistant?.IsOpen != true)
            return;
        _assistant.Close();
        // Control returns once to the caller's context after Close, before the input starts.
        await Task.Yield();
    }

    /// <summary>
    /// A body naming a <c>sequenceRef</c> runs the stored sequence; any other body is parsed as a
    /// sequence. A sequence without actions is refused before anything runs.
    /// </summary>
    private bool TryResolveSequence(string json, out VirtualInputSequenceRequest request, out string? error)
    {
        request = null!;
        try
        {
            // Blank json is parsed as a JSON null. Its root is not an object, so it falls to
            // TryParse, which reports "json is required."
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "null" : json);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("sequenceRef", out var reference))
            {
                // A sequenceRef that is not a string, or that the store cannot resolve, fails with
                // the not-found message.
                var sequenceRef = reference.ValueKind == JsonValueKind.String ? reference.GetString() : null;
                if (sequenceRef is null || !_sequences.TryResolve(sequenceRef, out var stored) || stored is null)
                {
                    error = $"No stored virtual input sequence is named '{sequenceRef}'.";
                    return false;
                }

                request = stored;
            }
            else if (!TryParse(json, out request, out error))
            {
                return false;
            }
        }
        catch (JsonException ex)
        {
            error = "The sequence JSON is not valid: " + ex.Message;
            return false;
        }

        // Applies to stored and parsed sequences alike, and also catches a null Actions list.
        if (request.Actions is not { Count: > 0 })
        {
            error = "The sequence has no actions.";
            return false;
        }

        error = null;
        return true;
    }

    private static bool TryParse<T>(string json, out T value, out string? error) where T : class
    {
        value = null!;
        if (string.IsNullOrWhiteSpace(json))
        {
            error = "json is required.";
            return false;
        }

        try
        {
            // A literal JSON null deserializes to null and is reported like blank input; malformed
            // JSON names the target type in its message.
            var parsed = JsonSerializer.Deserialize<T>(json, JsonOptions);
            if (parsed is null)
            {
                error = "json is required.";
                return false;
            }

            value = parsed;
            error = null;
            return true;
        }
        catch (JsonException ex)
        {
            error = $"The {typeof(T).Name} JSON is not valid: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Example: 20 becomes 80 and 5000 becomes 3000.
    /// </summary>
    private static int ClampDuration(int visualDurationMs) => Math.Clamp(visualDurationMs, 80, 3000);

    /// <summary>
    /// Whitespace-only text becomes null; other text is trimmed.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

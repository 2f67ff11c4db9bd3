/*
 * Asks a chat model whether a user's task is a request to operate the running app UI, and returns
 * a decision made of a flag, an optional confidence and an optional reason, or null. The public
 * method first runs a primary attempt with the configured provider, model and route policy.
 * Depending on the resulting confidence, it may then retry with no provider preference (only when
 * the preferred provider is "auto") and/or run a Quality-policy review. Each attempt resolves a
 * backend and streams one tool-free, history-free chat turn. It then parses the JSON object in the
 * reply, reports success or failure to the model router, and appends a trace to the advisory log
 * when one is configured. Fields are readonly after construction; per call, attempts share only a
 * freshly created dispatcher and the route session id.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime;
using BrinoRex.Core.Services;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Services;

internal sealed class ModelDiagnosticsUiIntentClassifier : IDiagnosticsUiIntentClassifier
{
    /// <summary>
    /// Decisions whose confidence is missing or below this value fail the first acceptance check
    /// and lead on to the later attempts; for example, a positive answer at 0.5 is not returned
    /// straight away. This is the same 0.55 the system prompt tells the model to use when unsure.
    /// </summary>
    private const double MinimumExecutableUiConfidence = 0.55;
    /// <summary>
    /// A negative decision needs at least this confidence to skip the Quality review; a negative at
    /// 0.85 or with no confidence is reviewed. Positive decisions never trigger the review.
    /// </summary>
    private const double MinimumFinalNegativeConfidence = 0.90;
    /// <summary>
    /// Web defaults use camelCase names, so BuildUserPrompt emits {"task":"..."} on a single line.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    /// <summary>
    /// When null, the public method returns null without attempting any model call.
    /// </summary>
    private readonly IAgentBackendFactory? _backendFactory;
    private readonly IBrinoRexAgentPermissionPolicy? _permissionPolicy;
    /// <summary>
    /// Stored trimmed or as null; the value "auto" in any letter case enables the
    /// configured-default fallback attempt.
    /// </summary>
    private readonly string? _preferredProviderId;
    private readonly string? _preferredModelId;
    private readonly BrinoRexRoutePolicy _routePolicy;
    /// <summary>
    /// When null, each call uses "diagnostics-ui-operator" as the route session id instead.
    /// </summary>
    private readonly string? _routeSessionId;
    private readonly IDiagnosticsAdvisoryLogService? _advisoryLog;
    private readonly IBrinoRexModelRouter? _modelRouter;

    public ModelDiagnosticsUiIntentClassifier(
        IAgentBackendFactory? backendFactory,
        IBrinoRexAgentPermissionPolicy? permissionPolicy = null,
        string? preferredProviderId = null,
        string? preferredModelId = null,
        BrinoRexRoutePolicy routePolicy = BrinoRexRoutePolicy.Balanced,
        string? routeSessionId = null,
        IDiagnosticsAdvisoryLogService? advisoryLog = null,
        IBrinoRexModelRouter? modelRouter = null)
    {
        _backendFactory = backendFactory;
        _permissionPolicy = permissionPolicy;
        // Blank inputs become null, so the later "??" defaults and the "auto" comparison see a
        // clean value.
        _preferredProviderId = NormalizeBlank(preferredProviderId);
        _preferredModelId = NormalizeBlank(preferredModelId);
        _routePolicy = routePolicy;
        _routeSessionId = NormalizeBlank(routeSessionId);
        _advisoryLog = advisoryLog;
        _modelRouter = modelRouter;
    }

    public async Task<DiagnosticsUiIntentDecision?> TryClassifyDiagnosticsUiIntentAsync(
        string task,
        CancellationToken cancellationToken = default)
    {
        // Null means "no decision" to the caller; no attempt, router report or trace is produced.
        if (_backendFactory is null || string.IsNullOrWhiteSpace(task))
        {
            return null;
        }

        // A new empty registry is created per call and passed as both of the dispatcher's first
        // two arguments. There is no permission broker, and the turns built later carry no tool
        // definitions.
        var toolRegistry = new BrinoRexToolRegistry();
        var dispatcher = new DefaultBrinoRexToolDispatcher(
            toolRegistry,
            toolRegistry,
            permissionBroker: null,
            permissionPolicy: _permissionPolicy);
        var routeSessionId = _routeSessionId ?? "diagnostics-ui-operator";
        var primary = await TryClassifyWithBackendAsync(
            task,
            dispatcher,
            _preferredProviderId,
            _preferredModelId,
            _routePolicy,
            routeSessionId,
            "primary",
            cancellationToken).ConfigureAwait(false);

        // The primary decision is returned only if its confidence is at least 0.55 and it is not a
        // low-confidence negative. For example, {true, 0.8} and {false, 0.95} return here, while
        // {false, 0.7}, {true, null} and a null decision continue.
        if (primary.Decision is not null &&
            !ShouldRetryWithConfiguredDefault(primary.Decision) &&
            !ShouldRetryWithQuality(primary.Decision))
        {
            return primary.Decision;
        }

        // Without "auto" there is no configured-default retry, only the optional Quality review.
        // If the review is skipped or fails to parse, the primary decision (possibly null or
        // low-confidence) is returned as is.
        if (!ShouldFallbackToConfiguredDefault())
        {
            var qualityAttempt = await TryClassifyWithQualityAsync(
                task,
                dispatcher,
                primary.Decision,
                routeSessionId,
                cancellationToken).ConfigureAwait(false);
            return qualityAttempt.Decision ?? primary.Decision;
        }

        // With "auto", the backend is resolved again with no provider or model preference but with
        // the same route policy.
        var fallback = await TryClassifyWithBackendAsync(
            task,
            dispatcher,
            preferredProviderId: null,
            preferredModelId: null,
            _routePolicy,
            routeSessionId,
            "configured-default-fallback",
            cancellationToken).ConfigureAwait(false);
        // A fallback that produced no decision keeps the primary one. The Quality review then runs
        // only if the selected decision is null or a negative below 0.90.
        var selectedDecision = fallback.Decision ?? primary.Decision;
        var followupQualityAttempt = await TryClassifyWithQualityAsync(
            task,
            dispatcher,
            selectedDecision,
            routeSessionId,
            cancellationToken).ConfigureAwait(false);
        return followupQualityAttempt.Decision ?? selectedDecision;
    }

    /// <summary>
    /// Returns an all-null attempt when no review is needed, so callers' "??" keeps the current
    /// decision.
    /// </summary>
    private async Task<DiagnosticsUiIntentClassificationAttempt> TryClassifyWithQualityAsync(
        string task,
        IBrinoRexToolDispatcher? dispatcher,
        DiagnosticsUiIntentDecision? currentDecision,
        string routeSessionId,
        CancellationToken cancellationToken)
    {
        if (!ShouldRetryWithQuality(currentDecision))
        {
            return new DiagnosticsUiIntentClassificationAttempt(
                null,
                null,
                null,
                null);
        }

        // Uses the Quality route policy with no provider or model preference, and is labelled
        // "quality-review" in the trace.
        return await TryClassifyWithBackendAsync(
            task,
            dispatcher,
            preferredProviderId: null,
            preferredModelId: null,
            BrinoRexRoutePolicy.Quality,
            routeSessionId,
            "quality-review",
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Performs a single model call and turns every outcome except cancellation into an attempt
    /// record, plus a trace entry. The outcomes are success, a missing factory, a missing chat
    /// backend, an unparseable reply and any thrown exception.
    /// </summary>
    private async Task<DiagnosticsUiIntentClassificationAttempt> TryClassifyWithBackendAsync(
        string task,
        IBrinoRexToolDispatcher? dispatcher,
        string? preferredProviderId,
        string? preferredModelId,
        BrinoRexRoutePolicy routePolicy,
        string routeSessionId,
        string attempt,
        CancellationToken cancellationToken)
    {
        // Two clocks are kept: wall-clock time for the trace's elapsed value, and a Stopwatch
        // timestamp for the latency reported to the router.
        var started = DateTimeOffset.UtcNow;
        long startedTimestamp = Stopwatch.GetTimestamp();
        AgentBackendResolution? resolution = null;
        string? rawResponse = null;
        try
        {
            // A missing factory is traced and returned as an error attempt rather than thrown.
            if (_backendFactory is null)
            {
                var noBackendError = "No backend factory is available for diagnostics UI intent classification.";
                AppendClassificationTrace(task, null, null, started, rawResponse, noBackendError, attempt, routePolicy);
                return new DiagnosticsUiIntentClassificationAttempt(null, null, rawResponse, noBackendError);
            }

            resolution = _backendFactory.ResolveBackendWithDiagnostics(
                preferredProviderId,
                routePolicy,
                routeSessionId,
                preferredModelId: preferredModelId);
            // Null when the resolution has no selection or the selection is not a chat backend.
            var harness = ResolveChatHarness(_backendFactory, dispatcher, resolution);
            if (harness is null)
            {
                var noChatBackendError = "No chat backend is available for diagnostics UI intent classification.";
                AppendClassificationTrace(task, resolution, null, started, rawResponse, noChatBackendError, attempt, routePolicy);
                return new DiagnosticsUiIntentClassificationAttempt(null, resolution, rawResponse, noChatBackendError);
            }

            var turnId = "diagnostics-ui-intent-" + Guid.NewGuid().ToString("N");
            var userMessage = new BrinoRexAgentMessage(BrinoRexAgentRole.User, BuildUserPrompt(task));
            // Keeps the turn a one-shot classification: no tool schemas, no prior history, no
            // model tools, and input capped at 1024 tokens.
            var contextOptions = new BrinoRexContextAssemblyOptions
            {
                IncludeToolSchemas = false,
                IncludeToolSchemasInPrompt = false,
                MaxHistoryMessages = 0,
                MaxInputTokensOverride = 1024,
                MaxModelTools = 0
            };
            var input = new BrinoRexAgentTurnInput("diagnostics-ui-intent-classifier", userMessage)
            {
                TurnId = turnId,
                ContextOptions = contextOptions
            };

            // When a selection exists, it is applied to the input before the turn is prepared;
            // without one, the input is used unchanged.
            var selection = resolution.Selection;
            if (selection is not null)
            {
                input = selection.ApplyTo(input);
            }

            // The prepared turn carries the classifier system prompt, the single user message and
            // an empty tool list.
            var prepared = new BrinoRexPreparedAgentTurn(
                turnId,
                input,
                BuildSystemPrompt(),
                new[] { userMessage },
                Array.Empty<BrinoRexToolDefinition>());

            var deltas = new StringBuilder();
            string? completed = null;
            // Streamed text deltas are accumulated, and the content of the last completed message
            // with non-blank text is remembered separately.
            await foreach (var evt in harness.RunAsync(prepared, cancellationToken).WithCancellation(cancellationToken))
            {
                if (evt is BrinoRexAgentTextDeltaEvent textDelta)
                {
                    if (!string.IsNullOrEmpty(textDelta.Delta))
                    {
                        deltas.Append(textDelta.Delta);
                    }

                    continue;
                }

                if (evt is BrinoRexAgentMessageCompletedEvent completedMessage &&
                    !string.IsNullOrWhiteSpace(completedMessage.Message.Content))
                {
                    completed = completedMessage.Message.Content;
                }
            }

            // Completed-message text takes precedence; the concatenated deltas are used only when
            // no completed message had content. If several completed messages arrive, the last one
            // wins.
            rawResponse = string.IsNullOrWhiteSpace(completed)
                ? deltas.ToString()
                : completed;
            // An unparseable reply counts as a router failure, with the raw response as detail. A
            // parsed one reports success with the Stopwatch latency in milliseconds.
            var decision = ParseDecision(rawResponse);
            if (decision is null)
            {
                await DiagnosticsUiPlannerModelRouting.ReportFailureAsync(
                    _modelRouter,
                    resolution.Selection,
                    "The model did not return a parseable diagnostics UI intent decision.",
                    rawResponse).ConfigureAwait(false);
            }
            else
            {
                DiagnosticsUiPlannerModelRouting.ReportSuccess(
                    _modelRouter,
                    resolution.Selection,
                    ElapsedMilliseconds(startedTimestamp));
            }
            // The same error text is written to the trace and returned in the attempt, so both
            // agree.
            AppendClassificationTrace(
                task,
                resolution,
                decision,
                started,
                rawResponse,
                decision is null
                    ? "The model did not return a parseable diagnostics UI intent decision."
                    : null,
                attempt,
                routePolicy);
            return new DiagnosticsUiIntentClassificationAttempt(
                decision,
                resolution,
                rawResponse,
                decision is null
                    ? "The model did not return a parseable diagnostics UI intent decision."
                    : null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await DiagnosticsUiPlannerModelRouting.ReportFailureAsync(
                _modelRouter,
                resolution?.Selection,
                ex.Message,
                ex.GetType().Name).ConfigureAwait(false);
            AppendClassificationTrace(task, resolution, null, started, rawResponse, ex.Message, attempt, routePolicy);
            return new DiagnosticsUiIntentClassificationAttempt(
                null,
                resolution,
                rawResponse,
                ex.Message);
        }
    }

    /// <summary>
    /// Compares against the trimmed, normalized provider id, so " AUTO " matches while null does
    /// not.
    /// </summary>
    private bool ShouldFallbackToConfiguredDefault()
    {
        return string.Equals(
            _preferredProviderId,
            "auto",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null confidence counts as below the threshold.
    /// </summary>
    private static bool ShouldRetryWithConfiguredDefault(DiagnosticsUiIntentDecision decision)
    {
        return decision.Confidence is null or < MinimumExecutableUiConfidence;
    }

    /// <summary>
    /// A null decision always qualifies for review. Positives never do here, and negatives qualify
    /// below 0.90 or when confidence is missing.
    /// </summary>
    private static bool ShouldRetryWithQuality(DiagnosticsUiIntentDecision? decision)
    {
        return decision is null ||
               (!decision.IsUiOperation && decision.Confidence is null or < MinimumFinalNegativeConfidence);
    }

    private static IBrinoRexAgentHarness? ResolveChatHarness(
        IAgentBackendFactory backendFactory,
        IBrinoRexToolDispatcher? dispatcher,
        AgentBackendResolution resolution)
    {
        var selection = resolution.Selection;
        // The property pattern also rejects a null selection, so no harness is created and the
        // caller reports a missing chat backend.
        return selection is { IsChatBackend: true }
            ? backendFactory.CreateChatHarnessForProvider(
                selection.ProviderId,
                dispatcher,
                selection.ModelId)
            : null;
    }

    /// <summary>
    /// Asks for exactly one JSON object with isUiOperation, confidence and reason. ParseDecision
    /// reads those same keys and tolerates text around the object.
    /// </summary>
    private static string BuildSystemPrompt()
    {
        return
"""
You are a classifier for an app-owned UI automation assistant.
Decide whether the user's message is asking the assistant to operate the current app UI, such as opening a page, clicking, selecting, typing into a field, changing a component/property, resizing, dragging, scrolling, or verifying visible app state.
This is semantic classification only. Do not plan a route, choose controls, infer property names, or rewrite the request.
Treat localized, misspelled, informal, or mixed-language UI instructions as UI operations when the user is clearly asking the app to do something on-screen.
Treat explanations, "why" questions, design discussion, code questions, benchmarks, summaries, and normal chat as NOT UI operations, even when they mention pages, controls, components, properties, labels, or visible UI names.
A UI noun is not enough. Return true only when the user is asking the app to perform, change, navigate, select, enter, move, resize, inspect, or verify something in the running UI.
A non-UI result must be reserved for messages whose primary intent is clearly explanatory, analytical, translational, or explicitly says not to operate the UI.
Imperative requests to change the style, appearance, size, shape, layout, value, selection, or state of a visible app component are UI operations, not design discussion.
If the message is imperative and asks to open/go to/change/click/type/select visible app UI, prefer true even when words are heavily misspelled, colloquial, or partially corrupted; use lower confidence if unsure.
Abstract examples:
- A request to navigate inside the app and change a visible control or component value => true.
- A request to explain, review, translate, summarize, or design a UI operation without performing it => false.
- A quoted UI instruction inside a test plan, benchmark, bug report, or design discussion => false.
- A direct instruction to type, click, select, resize, drag, scroll, or verify visible app state => true.
Return only one JSON object, with no Markdown:
{"isUiOperation":true,"confidence":0.0,"reason":"short"}
Use confidence below 0.55 when unsure.
""";
    }

    /// <summary>
    /// Wrapping the task as JSON escapes quotes and newlines, so the text stays a single string
    /// value; for example, He said "hi" becomes {"task":"He said \"hi\""}.
    /// </summary>
    private static string BuildUserPrompt(string task)
    {
        return JsonSerializer.Serialize(new { task }, JsonOptions);
    }

    /// <summary>
    /// Rounded to the nearest millisecond and clamped at zero.
    /// </summary>
    private static long ElapsedMilliseconds(long startedTimestamp) =>
        Math.Max(0L, (long)Math.Round(Stopwatch.GetElapsedTime(startedTimestamp).TotalMilliseconds));

    /// <summary>
    /// True only for a non-null decision with IsUiOperation set; confidence is not considered here.
    /// </summary>
    internal static bool ShouldUseDiagnosticsOperator(DiagnosticsUiIntentDecision? decision) =>
        decision?.IsUiOperation == true;

    private void AppendClassificationTrace(
        string task,
        AgentBackendResolution? resolution,
        DiagnosticsUiIntentDecision? decision,
        DateTimeOffset started,
        string? rawResponse,
        string? error,
        string attempt,
        BrinoRexRoutePolicy routePolicy)
    {
        // Without an advisory log, tracing is a no-op.
        if (_advisoryLog is null)
        {
            return;
        }

        try
        {
            // Wall-clock time from the attempt start to this trace, which includes parsing and
            // router reporting.
            var elapsedMs = Math.Max(0L, (long)Math.Round((DateTimeOffset.UtcNow - started).TotalMilliseconds));
            var shouldUseDiagnosticsOperator = ShouldUseDiagnosticsOperator(decision);
            // The top-level facts summarize the routing. The single advisory entry repeats them
            // and adds the reason, the raw response (900 chars), the error (400 chars) and tags.
            // The task is cut to 240 chars, and severity is "warning" only when no decision was
            // produced.
            _advisoryLog.Append(new DiagnosticsAdvisoryAppendRequest(
                RunId: null,
                Source: "diagnostics-ui-intent-classifier",
                SessionId: "diagnostics-ui-operator",
                UserRequest: Truncate(task, 240),
                FactData: new JsonObject
                {
                    ["routePolicy"] = routePolicy.ToString(),
                    ["attempt"] = attempt,
                    ["preferredProviderId"] = _preferredProviderId,
                    ["preferredModelId"] = _preferredModelId,
                    ["selectedProviderId"] = resolution?.Selection?.ProviderId,
                    ["selectedModelId"] = resolution?.Selection?.ModelId,
                    ["elapsedMs"] = elapsedMs,
                    ["decisionAvailable"] = decision is not null,
                    ["isUiOperation"] = decision?.IsUiOperation,
                    ["confidence"] = decision?.Confidence,
                    ["shouldUseDiagnosticsOperator"] = shouldUseDiagnosticsOperator
                },
                Advisories:
                [
                    new DiagnosticsAdvisoryEntry(
                        EntryId: null,
                        CapturedAtUtc: null,
                        Kind: shouldUseDiagnosticsOperator
                            ? "diagnostics-ui-intent.route-diagnostics"
                            : "diagnostics-ui-intent.route-normal",
                        Severity: decision is null ? "warning" : "info",
                        Category: "model-routing",
                        ScopeType: "assistant-submit",
                        ScopeId: null,
                        ScopeIndex: null,
                        SourcePath: null,
                        ComponentKind: "intent-classification",
                        ElementId: "pre-submit",
                        Title: shouldUseDiagnosticsOperator
                            ? "Diagnostics UI intent classifier routed prompt to diagnostics operator"
                            : "Diagnostics UI intent classifier routed prompt to normal assistant",
                        Outcome: "The assistant needs semantic UI-operation routing to be observable so missed UI operations and false positives can be debugged without adding keyword rules.",
                        SuggestedAction: shouldUseDiagnosticsOperator
                            ? "If this was not a UI operation, inspect the classifier reason and main-model behavior before adding broad routing constraints."
                            : "If this was a UI operation, inspect the classifier raw response, model choice, confidence, and prompt before adding page-specific rules.",
                        StateSummary: null,
                        FactData: new JsonObject
                        {
                            ["routePolicy"] = routePolicy.ToString(),
                            ["attempt"] = attempt,
                            ["selectedProviderId"] = resolution?.Selection?.ProviderId,
                            ["selectedModelId"] = resolution?.Selection?.ModelId,
                            ["isUiOperation"] = decision?.IsUiOperation,
                            ["confidence"] = decision?.Confidence,
                            ["reason"] = decision?.Reason,
                            ["rawResponse"] = Truncate(rawResponse, 900),
                            ["error"] = Truncate(error, 400),
                            ["shouldUseDiagnosticsOperator"] = shouldUseDiagnosticsOperator
                        },
                        Tags: new Dictionary<string, string>
                        {
                            ["operator"] = "diagnostics-ui",
                            ["routing"] = shouldUseDiagnosticsOperator ? "diagnostics" : "normal"
                        })
                ]));
        }
        catch (Exception)
        {
            // Diagnostics logging must never affect the user's assistant turn.
        }
    }

    /// <summary>
    /// Returns null when no brace span is found, when the JSON is invalid or not an object, or when
    /// isUiOperation is missing or not a boolean. Confidence and reason are optional and may be
    /// null.
    /// </summary>
    private static DiagnosticsUiIntentDecision? ParseDecision(string? text)
    {
        var json = ExtractJsonObject(text);
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            if (JsonNode.Parse(json) is not JsonObject obj)
            {
                return null;
            }

            var isUiOperation = TryReadBool(obj, "isUiOperation");
            if (isUiOperation is null)
            {
                return null;
            }

            var confidence = TryReadDouble(obj, "confidence");
            var reason = ReadNonBlankString(obj, "reason");
            return new DiagnosticsUiIntentDecision(isUiOperation.Value, confidence, reason);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the whole trimmed text if it is already wrapped in braces; otherwise it takes the
    /// span from the first '{' to the last '}'. For example, "Sure: {\"a\":1} ok" yields {"a":1},
    /// and text with no closing brace after the first opening one yields null.
    /// </summary>
    private static string? ExtractJsonObject(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var trimmed = text.Trim();
        if (trimmed.StartsWith('{') && trimmed.EndsWith('}'))
        {
            return trimmed;
        }

        var start = trimmed.IndexOf('{');
        var end = trimmed.LastIndexOf('}');
        return start >= 0 && end > start
            ? trimmed[start..(end + 1)]
            : null;
    }

    /// <summary>
    /// Reads only JSON true or false literals; a string such as "true", a number or a null node
    /// gives null.
    /// </summary>
    private static bool? TryReadBool(JsonObject obj, string key)
    {
        return obj.TryGetPropertyValue(key, out var node) &&
               node is JsonValue value &&
               value.TryGetValue<bool>(out var result)
            ? result
            : null;
    }

    /// <summary>
    /// Reads only numeric JSON values; a quoted "0.8" gives null, which is later treated as low
    /// confidence.
    /// </summary>
    private static double? TryReadDouble(JsonObject obj, string key)
    {
        return obj.TryGetPropertyValue(key, out var node) &&
               node is JsonValue value &&
               value.TryGetValue<double>(out var result)
            ? result
            : null;
    }

    /// <summary>
    /// A blank or whitespace-only reason becomes null; other text is returned trimmed.
    /// </summary>
    private static string? ReadNonBlankString(JsonObject obj, string key)
    {
        if (obj.TryGetPropertyValue(key, out var node) &&
            node is JsonValue value &&
            value.TryGetValue<string>(out var text))
        {
            return NormalizeBlank(text);
        }

        return null;
    }

    private static string? NormalizeBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Blank input gives null. Longer text keeps maxLength - 3 characters plus "...", so the result
    /// never exceeds maxLength; for example, 1000 chars with a limit of 900 become 897 chars plus
    /// "...".
    /// </summary>
    private static string? Truncate(string? value, int maxLength)
    {
        var normalized = NormalizeBlank(value);
        return normalized is null || normalized.Length <= maxLength
            ? normalized
            : normalized[..Math.Max(0, maxLength - 3)] + "...";
    }
}

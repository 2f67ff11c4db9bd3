/*
 * Wraps an existing tool registry and executor in a narrowed surface that exposes the diagnostics
 * UI operator tool, plus the context and navigation tools when the registry has them, along with a
 * prompt section telling the model to call the operator once. TryCreate builds the surface by
 * copying and re-flagging the registry's definitions. The Surface then intercepts operator calls:
 * it whitelists the model's arguments, may ask a plan completer to pick a route from the last
 * recorded context, runs the operator, and reshapes the outcome into either a terminal reply or a
 * recoverable-planning payload after at most one automatic retry. Context results seen along the
 * way are cached in shared state that later planning reads and mutates.
 */
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.Blazor.Services;

internal static class DiagnosticsUiOperatorAssistantSurface
{
    public const string ToolName = "run-diagnostics-ui-task";
    public const string ContextToolName = "get-agent-operating-context";
    public const string NavigateToolName = "navigate-to-page";
    public const string RouteSessionId = "diagnostics-ui-operator";

    /// <summary>
    /// Dynamic prompt section with a negative order value; the tool name inside its text must stay
    /// in step with ToolName, because the model is told to call that exact name.
    /// </summary>
    public static readonly BrinoRexPromptSection Prompt = new(
        id: "diagnostics-ui-operator-submit",
        content: "You can operate app-owned UI through diagnostics. " +
            "If the user's request is an in-app UI operation, call run-diagnostics-ui-task once with the user's original task and any structured hints you are certain about. Do not run your own step-by-step UI exploration loop: the operator surface owns scoped diagnostics context, route opening, schema refresh, property-plan completion, execution, verification, and recovery. For component playground property changes, only provide propertyJson when you already have exact descriptor ids and exact option strings; otherwise omit it and let the operator complete the plan from live diagnostics schema. Do not invent raw screen coordinates, browser/computer-use/shell tools, arbitrary selectors, hidden page recipes, localized option values, or nearby substitutions. If the requested meaning is not supported by live descriptors, the operator will return a terminal failure with diagnostics evidence. " +
            "If run-diagnostics-ui-task returns finalReply, treat it as terminal and answer that result immediately. " +
            "If the request is not an app-owned UI operation, answer normally without calling this tool.",
        order: -500,
        label: "Diagnostics UI operator mode",
        isDynamic: true);

    /// <summary>
    /// Succeeds only when the registry can find the operator tool and an executor can be resolved;
    /// otherwise toolSurface stays null and error explains which piece is missing. The context and
    /// navigation tools are optional and are added only when found, so a surface may expose one,
    /// two or three tools.
    /// </summary>
    public static bool TryCreate(
        string? task,
        IBrinoRexToolRegistry toolRegistry,
        IBrinoRexToolExecutor toolExecutor,
        IDiagnosticsUiPlanCompleter? planCompleter,
        DiagnosticsUiPlannerOverride? plannerOverride,
        out IBrinoRexToolRegistry? toolSurface,
        out string? error)
    {
        // Set before any return so the out parameter is null on every failure path.
        toolSurface = null;
        var operatorDefinition = toolRegistry?.Find(ToolName);
        if (operatorDefinition is null)
        {
            error = "The diagnostics UI operator tool is unavailable. Ensure AddBrinoRexAgentWorkspace is initialized and the diagnostics UI operator capability is registered.";
            return false;
        }

        // Uses the explicit executor, and falls back to the registry itself when that same object
        // also implements execution.
        var executor = toolExecutor ?? toolRegistry as IBrinoRexToolExecutor;
        if (executor is null)
        {
            error = "The diagnostics UI operator tool executor is unavailable.";
            return false;
        }

        // The operator definition is always placed first, which guarantees the list is never empty
        // when it reaches the Surface constructor.
        var definitions = new List<BrinoRexToolDefinition> { CreateOperatorDefinition(operatorDefinition) };
        var contextDefinition = toolRegistry?.Find(ContextToolName);
        if (contextDefinition is not null)
        {
            definitions.Add(CreateContextDefinition(contextDefinition));
        }

        var navigateDefinition = toolRegistry?.Find(NavigateToolName);
        if (navigateDefinition is not null)
        {
            definitions.Add(CreateNavigateDefinition(navigateDefinition));
        }

        toolSurface = new Surface(
            definitions,
            executor,
            task,
            planCompleter,
            plannerOverride);
        error = null;
        return true;
    }

    public static bool TryCreate(
        string? task,
        IBrinoRexToolRegistry toolRegistry,
        IBrinoRexToolExecutor toolExecutor,
        IDiagnosticsUiPlanCompleter? planCompleter,
        out IBrinoRexToolRegistry? toolSurface,
        out string? error)
    {
        // Overload with no planner override; it forwards null so ApplyPlannerOverride adds no
        // planner keys.
        return TryCreate(task, toolRegistry, toolExecutor, planCompleter, plannerOverride: null, out toolSurface, out error);
    }

    /// <summary>
    /// Returns a copy of the registry definition through a record with-expression, so the
    /// registry's own definition is left as it was. Only the operator is marked Always visible; the
    /// two helpers below are Hidden, which keeps the model from stepping through the UI itself.
    /// </summary>
    private static BrinoRexToolDefinition CreateOperatorDefinition(BrinoRexToolDefinition definition)
    {
        return definition with
        {
            IsReadOnly = true,
            RequiresPermission = false,
            RiskLevel = BrinoRexToolRiskLevel.Read,
            Visibility = BrinoRexToolVisibility.Always,
            Description = definition.Description +
                " This diagnostics-submit surface is narrowed to safe app-owned UI automation and supplies the original user task when a required-tool fallback cannot provide arguments. Prefer calling this tool once with the original task; the surface will read scoped diagnostics context and complete missing route/property/input plans through the schema-aware planner. Only pass propertyJson when it already uses exact descriptor ids/options plus requestCoverage for every requested change."
        };
    }

    /// <summary>
    /// Copy of the context tool marked Hidden and read-level. The surface still executes it when
    /// called and can call it on its own during recovery.
    /// </summary>
    private static BrinoRexToolDefinition CreateContextDefinition(BrinoRexToolDefinition definition)
    {
        return definition with
        {
            IsReadOnly = true,
            RequiresPermission = false,
            RiskLevel = BrinoRexToolRiskLevel.Read,
            Visibility = BrinoRexToolVisibility.Hidden,
            Description = definition.Description +
                " Internal diagnostics-operator helper: read scoped route/control/property/live-object context for plan completion and recovery. This is intentionally hidden from the main model to avoid step-by-step UI exploration loops."
        };
    }

    /// <summary>
    /// Copy of the navigation tool marked Hidden and read-level. Calls to it pass straight through
    /// to the wrapped executor.
    /// </summary>
    private static BrinoRexToolDefinition CreateNavigateDefinition(BrinoRexToolDefinition definition)
    {
        return definition with
        {
            IsReadOnly = true,
            RequiresPermission = false,
            RiskLevel = BrinoRexToolRiskLevel.Read,
            Visibility = BrinoRexToolVisibility.Hidden,
            Description = definition.Description +
                " Internal diagnostics-operator helper: open the planner-selected app-owned route before refreshing diagnostics context. This is intentionally hidden from the main model."
        };
    }

    /// <summary>
    /// Acts as both the registry and the executor the agent sees. Tools not on its list are
    /// refused, helper tools pass through, and the operator tool gets argument filtering, planning
    /// and result shaping.
    /// </summary>
    private sealed class Surface : IBrinoRexToolRegistry, IBrinoRexToolExecutor
    {
        private readonly IReadOnlyList<BrinoRexToolDefinition> _definitions;
        private readonly IBrinoRexToolExecutor _executor;
        private readonly string? _task;
        private readonly IDiagnosticsUiPlanCompleter? _planCompleter;
        private readonly DiagnosticsUiPlannerOverride? _plannerOverride;
        /// <summary>
        /// Most recent planning view of a context-tool result. It is set by model-initiated context
        /// calls and by automatic refreshes, and read and mutated in place by initial planning.
        /// </summary>
        private JsonObject? _latestContext;

        public Surface(
            IReadOnlyList<BrinoRexToolDefinition> definitions,
            IBrinoRexToolExecutor executor,
            string? task,
            IDiagnosticsUiPlanCompleter? planCompleter,
            DiagnosticsUiPlannerOverride? plannerOverride)
        {
            // Guards direct construction; TryCreate always supplies at least the operator
            // definition.
            if (definitions.Count <= 0)
            {
                throw new ArgumentException("At least one diagnostics tool definition is required.", nameof(definitions));
            }

            _definitions = definitions;
            _executor = executor ?? throw new ArgumentNullException(nameof(executor));
            _task = task;
            _planCompleter = planCompleter;
            _plannerOverride = plannerOverride;
        }

        /// <summary>
        /// Ignores the turn input and returns the same fixed list every time.
        /// </summary>
        public IReadOnlyList<BrinoRexToolDefinition> GetTools(BrinoRexAgentTurnInput input)
        {
            return _definitions;
        }

        /// <summary>
        /// Matches case-insensitively, so "Navigate-To-Page" finds navigate-to-page.
        /// </summary>
        public BrinoRexToolDefinition? Find(string toolName)
        {
            return _definitions.FirstOrDefault(definition => string.Equals(toolName, definition.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Routes each call by tool name. Unknown names return a failed ToolNotFound result without
        /// touching the wrapped executor. Helper tools pass straight through, with context results
        /// cached for planning. The operator tool follows a fixed order: rebuild the arguments, try
        /// an initial route plan, execute, then post-process with possible recovery.
        /// </summary>
        public async ValueTask<BrinoRexToolResult> ExecuteAsync(BrinoRexToolCall call, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(call);
            if (Find(call.ToolName) is null)
            {
                return new BrinoRexToolResult(call.Id, call.ToolName, false)
                {
                    Error = $"Tool '{call.ToolName}' is not available on this diagnostics assistant surface.",
                    ErrorCode = "ToolNotFound"
                };
            }

            if (!string.Equals(call.ToolName, ToolName, StringComparison.OrdinalIgnoreCase))
            {
                var result = await _executor.ExecuteAsync(call, cancellationToken).ConfigureAwait(false);
                // Caching here is what lets a later operator call without a plan get a route
                // suggestion from the planner; without an earlier context call, initial planning
                // is skipped.
                if (string.Equals(call.ToolName, ContextToolName, StringComparison.OrdinalIgnoreCase))
                {
                    _latestContext = BuildToolResultPlanningData("model-context-call", call.ToolName, result);
                }

                return result;
            }

            var arguments = CreateOperatorArguments(call.Arguments);
            await CompleteInitialPlanIfNeededAsync(call, arguments, cancellationToken).ConfigureAwait(false);

            // The original call is copied with the rebuilt arguments, so the model's raw arguments
            // are never sent to the operator.
            var firstResult = await _executor.ExecuteAsync(call with { Arguments = arguments }, cancellationToken).ConfigureAwait(false);
            return await CompleteAfterSingleOperatorCallAsync(call, arguments, firstResult, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Starts from an empty object and copies only the listed keys, so anything else the model
        /// sends is dropped. Planner overrides are applied after the copy. The task is then set
        /// from the surface's own value, and visual is forced to true last, so the model cannot
        /// change either.
        /// </summary>
        private JsonObject CreateOperatorArguments(JsonObject? modelArguments)
        {
            var arguments = new JsonObject();
            CopyAllowedArgument(modelArguments, arguments, "operationKind");
            CopyAllowedArgument(modelArguments, arguments, "targetRoute");
            CopyAllowedArgument(modelArguments, arguments, "propertyJson");
            CopyAllowedArgument(modelArguments, arguments, "planJson");
            CopyAllowedArgument(modelArguments, arguments, "requestCoverage");
            CopyAllowedArgument(modelArguments, arguments, "confidence");
            CopyAllowedArgument(modelArguments, arguments, "candidates");
            CopyAllowedArgument(modelArguments, arguments, "visualDurationMs");
            CopyAllowedArgument(modelArguments, arguments, "defaultDelayMs");
            CopyAllowedArgument(modelArguments, arguments, "maxControls");
            ApplyPlannerOverride(arguments);
            arguments["task"] = _task;
            arguments["visual"] = true;
            return arguments;
        }

        /// <summary>
        /// Adds planner routing hints when an override was supplied; blank values are skipped so
        /// they never erase a key.
        /// </summary>
        private void ApplyPlannerOverride(JsonObject arguments)
        {
            if (_plannerOverride is null)
            {
                return;
            }

            ApplyOverride(arguments, "plannerProviderId", _plannerOverride.PreferredProviderId);
            ApplyOverride(arguments, "plannerModelId", _plannerOverride.PreferredModelId);
            ApplyOverride(arguments, "plannerRoutePolicy", _plannerOverride.RoutePolicy);
            ApplyOverride(arguments, "plannerRouteSessionId", _plannerOverride.RouteSessionId);
        }

        /// <summary>
        /// Trims before storing, so " gpt " becomes "gpt"; whitespace-only values are ignored.
        /// </summary>
        private static void ApplyOverride(JsonObject arguments, string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                arguments[key] = value.Trim();
            }
        }

        /// <summary>
        /// Runs the planner only when a completer exists, the model gave no structured plan, and a
        /// context has been cached. The cached context object is annotated in place with the call
        /// details and a route-only instruction, so these keys remain on _latestContext afterwards.
        /// The completion is cut down to route and operation fields before it is applied.
        /// </summary>
        private async Task CompleteInitialPlanIfNeededAsync(
            BrinoRexToolCall call,
            JsonObject arguments,
            CancellationToken cancellationToken)
        {
            if (_planCompleter is null || HasAnyStructuredPlan(arguments))
            {
                return;
            }

            var context = _latestContext;
            if (context is null)
            {
                return;
            }

            context["operatorCall"] = new JsonObject
            {
                ["id"] = call.Id,
                ["toolName"] = call.ToolName,
                ["reason"] = "The model called the diagnostics operator without targetRoute, propertyJson, or planJson; choose only the coarse semantic operation kind and target route from diagnostics context before the operator refreshes scoped descriptors."
            };
            context["planMode"] = "initial-route-operation-only";
            context["plannerInstruction"] =
                "Return only operationKind, targetRoute, confidence, notes, and minimal requestCoverage for route/operation selection. Leave propertyJson and planJson null even if you can infer them; the diagnostics operator will refresh scoped controls or component descriptors before constructing executable arguments. Use navigate only when the entire user request is pure page opening. If the user asks to change properties, click/type/select, or otherwise operate inside the page after opening it, keep that semantic operationKind as propertyMutation or virtualInput with empty structured arguments.";
            var completion = await _planCompleter.TryCompleteDiagnosticsUiPlanAsync(
                    _task,
                    context,
                    cancellationToken)
                .ConfigureAwait(false);

            // Execution only reaches this point when no structured plan existed, so overwrite
            // evaluates to true here.
            ApplyCompletion(
                arguments,
                ToInitialRouteOnlyCompletion(completion),
                overwrite: !HasAnyStructuredPlan(arguments));
        }

        /// <summary>
        /// Reads a fresh context through the hidden context tool with fixed limits: the interaction
        /// map is on, capabilities and live objects are off, and controls are capped at 24. The
        /// call id gets a new GUID in the "N" format, 32 hex digits with no hyphens, so every
        /// automatic call has a distinct id. It returns null when the context tool is not on this
        /// surface. Otherwise the result also replaces the cached context.
        /// </summary>
        private async Task<JsonObject?> ReadContextForPlanningAsync(CancellationToken cancellationToken)
        {
            if (Find(ContextToolName) is null)
            {
                return null;
            }

            var toolCall = new BrinoRexToolCall(
                $"diagnostics-ui-context-{Guid.NewGuid():N}",
                ContextToolName)
            {
                Arguments = new JsonObject
                {
                    ["task"] = _task,
                    ["includeInteractionMap"] = true,
                    ["includeCapabilities"] = false,
                    ["includeLiveObjects"] = false,
                    ["maxControls"] = 24,
                    ["maxCapabilities"] = 1
                },
                RequestedBy = "diagnostics-ui-operator-surface"
            };

            var result = await _executor.ExecuteAsync(toolCall, cancellationToken).ConfigureAwait(false);
            var context = BuildToolResultPlanningData("auto-context-call", ContextToolName, result);
            _latestContext = context;
            return context;
        }

        /// <summary>
        /// Missing keys and JSON null values are skipped, so an explicit null from the model never
        /// enters the arguments. Other values are deep-cloned, because a JsonNode can belong to
        /// only one parent.
        /// </summary>
        private static void CopyAllowedArgument(JsonObject? source, JsonObject target, string key)
        {
            if (source is null || !source.TryGetPropertyValue(key, out var value) || value is null)
            {
                return;
            }

            target[key] = CloneNode(value);
        }

        /// <summary>
        /// Turns a raw operator result into the result the model sees. The operator's data, or else
        /// a JSON summary, or else an empty object, is copied and tagged with the raw success flag
        /// and error. Recoverable component-planning failures get one automatic replan and
        /// re-execution when recoveryAttempt is 0; the recursive call passes 1, so a second failure
        /// is returned as a recoverable payload. Anything else becomes a terminal result with a
        /// finalReply.
        /// </summary>
        private async ValueTask<BrinoRexToolResult> CompleteAfterSingleOperatorCallAsync(
            BrinoRexToolCall call,
            JsonObject arguments,
            BrinoRexToolResult result,
            CancellationToken cancellationToken,
            int recoveryAttempt = 0)
        {
            var parsed = CloneDataObject(result.Data) ?? TryParseSummaryObject(result.Summary) ?? new JsonObject();
            parsed["operatorSucceeded"] = result.Succeeded;
            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                parsed["operatorError"] = result.Error;
            }

            // Recoverable here means the operator reported succeeded false together with one of
            // three planning error codes; see IsRecoverableComponentPlanningFailure.
            if (IsRecoverableComponentPlanningFailure(parsed))
            {
                if (_planCompleter is not null && recoveryAttempt == 0)
                {
                    var retry = await BuildRecoverableComponentPlanningDataAsync(
                            parsed,
                            arguments,
                            cancellationToken)
                        .ConfigureAwait(false);

                    var completion = await _planCompleter.TryCompleteDiagnosticsUiPlanAsync(
                            _task,
                            retry,
                            cancellationToken)
                        .ConfigureAwait(false);

                    // Captured before ApplyCompletion overwrites the arguments, because
                    // ShouldRetryRecoveredComponentPlan needs to know whether the model had
                    // already supplied a property plan.
                    var hadPropertyJson = HasNonBlankString(arguments, "propertyJson");
                    // Overwrite is true so the repaired plan replaces the one that just failed.
                    var changedPlan = ApplyCompletion(arguments, completion, overwrite: true);
                    if (changedPlan &&
                        ShouldRetryRecoveredComponentPlan(arguments, completion, hadPropertyJson))
                    {
                        var recoveredResult = await _executor.ExecuteAsync(
                                call with { Arguments = arguments },
                                cancellationToken)
                            .ConfigureAwait(false);
                        return await CompleteAfterSingleOperatorCallAsync(
                                call,
                                arguments,
                                recoveredResult,
                                cancellationToken,
                                recoveryAttempt + 1)
                            .ConfigureAwait(false);
                    }
                }

                // Reported as a successful tool call even though the UI operation has not
                // finished, so the model receives the payload and can retry. The payload is
                // rebuilt rather than reused from the retry step, so it may trigger another
                // context read.
                var recoverable = new BrinoRexToolResult(call.Id, call.ToolName, true)
                {
                    Summary = "Diagnostics UI operator needs a model-planned component propertyJson retry using the returned live schema."
                };
                recoverable.Data = await BuildRecoverableComponentPlanningDataAsync(
                        parsed,
                        arguments,
                        cancellationToken)
                    .ConfigureAwait(false);
                return recoverable;
            }

            // Any finalReply the operator already returned is kept; one is generated only when it
            // is missing or blank.
            if (!HasNonBlankString(parsed, "finalReply"))
            {
                parsed["finalReply"] = BuildFinalReply(parsed, result);
            }

            // The operator's own succeeded field takes priority over the call-level flag when it
            // holds a JSON boolean.
            var operatorSucceeded = ReadBool(parsed, "succeeded") ?? result.Succeeded;
            parsed["terminal"] = true;
            // The outer result is always marked succeeded; failure is carried by the summary text
            // and the terminal data. The summary says failure when either the call failed or the
            // operator reported succeeded false.
            return new BrinoRexToolResult(call.Id, call.ToolName, true)
            {
                Summary = result.Succeeded
                    ? operatorSucceeded
                        ? "Diagnostics UI operator returned a terminal result."
                        : "Diagnostics UI operator returned a terminal failure."
                    : "Diagnostics UI operator returned a terminal failure.",
                Data = parsed
            };
        }

        /// <summary>
        /// A plan counts as structured with a non-blank propertyJson or planJson, or a navigate
        /// operation that has a route. For example, operationKind " Navigate " with targetRoute
        /// "/x" counts, while propertyMutation with only a targetRoute does not.
        /// </summary>
        private static bool HasAnyStructuredPlan(JsonObject arguments)
        {
            return HasNonBlankString(arguments, "propertyJson") ||
                   HasNonBlankString(arguments, "planJson") ||
                   (IsNavigationOperation(ReadString(arguments, "operationKind")) &&
                    HasNonBlankString(arguments, "targetRoute"));
        }

        /// <summary>
        /// Returns whether any argument was written. With overwrite false, only missing or blank
        /// keys are filled. Confidence is the only non-string field, and it is written whenever
        /// overwrite is true or the key is absent.
        /// </summary>
        private static bool ApplyCompletion(JsonObject arguments, DiagnosticsUiPlanCompletion? completion, bool overwrite)
        {
            if (completion is null)
            {
                return false;
            }

            var changed = false;
            changed |= ApplyString(arguments, "operationKind", completion.OperationKind, overwrite);
            changed |= ApplyString(arguments, "targetRoute", completion.TargetRoute, overwrite);
            changed |= ApplyString(arguments, "propertyJson", completion.PropertyJson, overwrite);
            changed |= ApplyString(arguments, "planJson", completion.PlanJson, overwrite);
            changed |= ApplyString(arguments, "requestCoverage", completion.RequestCoverageJson, overwrite);
            if (completion.Confidence is { } confidenceValue && (overwrite || !arguments.ContainsKey("confidence")))
            {
                arguments["confidence"] = confidenceValue;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Removes property, plan and gap details from a completion, leaving only route and
        /// operation selection for the initial pass; the record copy leaves the original completion
        /// unchanged.
        /// </summary>
        private static DiagnosticsUiPlanCompletion? ToInitialRouteOnlyCompletion(
            DiagnosticsUiPlanCompletion? completion)
        {
            if (completion is null)
            {
                return null;
            }

            return completion with
            {
                PropertyJson = null,
                PlanJson = null,
                DiagnosticGapsJson = null
            };
        }

        /// <summary>
        /// A retry needs propertyJson present after the completion was applied. Beyond that, the
        /// planner must have produced a propertyJson, or the model already had one and the planner
        /// supplied request coverage. For example, if the model had propertyJson and the planner
        /// returned only coverage, the operator is run again.
        /// </summary>
        private static bool ShouldRetryRecoveredComponentPlan(
            JsonObject arguments,
            DiagnosticsUiPlanCompletion? completion,
            bool hadPropertyJson)
        {
            if (completion is null || !HasNonBlankString(arguments, "propertyJson"))
            {
                return false;
            }

            return !string.IsNullOrWhiteSpace(completion.PropertyJson) ||
                   (hadPropertyJson && !string.IsNullOrWhiteSpace(completion.RequestCoverageJson));
        }

        /// <summary>
        /// A blank existing value counts as missing, so with overwrite false a key holding "  " is
        /// still replaced.
        /// </summary>
        private static bool ApplyString(JsonObject arguments, string key, string? value, bool overwrite)
        {
            if (string.IsNullOrWhiteSpace(value) ||
                (!overwrite && HasNonBlankString(arguments, key)))
            {
                return false;
            }

            arguments[key] = value.Trim();
            return true;
        }

        /// <summary>
        /// Wraps a tool result as planning input, recording its source, tool name, success flag and
        /// error. Data comes from the result's JSON object, else a JSON summary, else the raw
        /// summary text. Selected context sections are then lifted to the top level for the
        /// planner.
        /// </summary>
        private static JsonObject BuildToolResultPlanningData(
            string source,
            string toolName,
            BrinoRexToolResult result)
        {
            var data = CloneDataObject(result.Data) ??
                       TryParseSummaryObject(result.Summary) ??
                       new JsonObject { ["summary"] = result.Summary };
            var promoted = new JsonObject
            {
                ["source"] = source,
                ["toolName"] = toolName,
                ["succeeded"] = result.Succeeded,
                ["error"] = result.Error,
                ["data"] = data
            };

            PromoteOperatingContextForPlanner(data, promoted);
            return promoted;
        }

        /// <summary>
        /// Looks inside data.result when that is an object, otherwise in data itself. Top-level
        /// sections are copied, then the interaction and scope sub-keys are flattened onto the
        /// planning object, so scope appears both whole and as separate route fields.
        /// </summary>
        private static void PromoteOperatingContextForPlanner(JsonObject data, JsonObject planningData)
        {
            var operatingContext = TryGetJsonObject(data, "result") ?? data;
            CopyIfPresent(operatingContext, planningData, "workflow");
            CopyIfPresent(operatingContext, planningData, "scope");
            CopyIfPresent(operatingContext, planningData, "capabilities");
            CopyIfPresent(operatingContext, planningData, "liveObjects");
            CopyIfPresent(operatingContext, planningData, "metrics");

            var interaction = TryGetJsonObject(operatingContext, "interaction");
            if (interaction is not null)
            {
                planningData["interaction"] = CloneNode(interaction);
                CopyIfPresent(interaction, planningData, "staticPages");
                CopyIfPresent(interaction, planningData, "navigation");
                CopyIfPresent(interaction, planningData, "dialogs");
                CopyIfPresent(interaction, planningData, "forms");
                CopyIfPresent(interaction, planningData, "controls");
            }

            var scope = TryGetJsonObject(operatingContext, "scope");
            if (scope is not null)
            {
                CopyIfPresent(scope, planningData, "routeCandidates");
                CopyIfPresent(scope, planningData, "currentRoute");
                CopyIfPresent(scope, planningData, "topHeuristicRouteCandidate");
                CopyIfPresent(scope, planningData, "routeCandidateKind");
            }

            // Component playgrounds become a flat list when possible: an object's items array,
            // otherwise the whole object, otherwise a top-level array. Other shapes are left out.
            var componentPlaygrounds = TryGetJsonObject(operatingContext, "componentPlaygrounds");
            if (componentPlaygrounds is not null)
            {
                planningData["componentPlaygrounds"] = componentPlaygrounds.TryGetPropertyValue("items", out var componentItems) &&
                                                       componentItems is JsonArray
                    ? CloneNode(componentItems)
                    : CloneNode(componentPlaygrounds);
            }
            else if (operatingContext.TryGetPropertyValue("componentPlaygrounds", out var directComponentPlaygrounds) &&
                     directComponentPlaygrounds is JsonArray)
            {
                planningData["componentPlaygrounds"] = CloneNode(directComponentPlaygrounds);
            }
        }

        /// <summary>
        /// A missing or non-boolean succeeded field reads as null, which is not equal to false, so
        /// such results are never treated as recoverable.
        /// </summary>
        private static bool IsRecoverableComponentPlanningFailure(JsonObject data)
        {
            if (ReadBool(data, "succeeded") != false)
            {
                return false;
            }

            return string.Equals(ReadString(data, "errorCode"), "missing-property-json", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(ReadString(data, "errorCode"), "missing-or-invalid-request-coverage", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(ReadString(data, "errorCode"), "component-property-plan-invalid", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the retry payload for the planner and the model: retry instructions, a candidate
        /// plan copied from the current arguments, and the route and component name the operator
        /// reports. Property descriptors come from the operator's diagnostics when present as an
        /// array. Otherwise a fresh context read is tried, which also replaces the cached context.
        /// </summary>
        private async Task<JsonObject> BuildRecoverableComponentPlanningDataAsync(
            JsonObject data,
            JsonObject arguments,
            CancellationToken cancellationToken)
        {
            var retry = new JsonObject
            {
                ["source"] = "operator-recoverable-component-plan",
                ["succeeded"] = false,
                ["recoverable"] = true,
                ["planningIncomplete"] = true,
                ["error"] = ReadString(data, "error"),
                ["nextTool"] = ToolName,
                ["nextInstruction"] = "Call run-diagnostics-ui-task again. Keep task unchanged, keep targetRoute, and add propertyJson whose keys are exact property id values and whose enum values are exact option strings from properties. If the user requested multiple property changes, include all requested changes in one propertyJson object; do not return a partial plan as success.",
                ["propertyJsonContract"] = "propertyJson must be a compact JSON object: {\"<exact-property-id>\":\"<exact-option-or-text-value>\"}."
            };

            // Values the arguments lack become JSON nulls here, so the candidate plan always has
            // the same set of keys.
            retry["candidatePlan"] = new JsonObject
            {
                ["operationKind"] = CloneArgumentIfPresent(arguments, "operationKind"),
                ["targetRoute"] = CloneArgumentIfPresent(arguments, "targetRoute"),
                ["propertyJson"] = CloneArgumentIfPresent(arguments, "propertyJson"),
                ["planJson"] = CloneArgumentIfPresent(arguments, "planJson"),
                ["requestCoverage"] = CloneArgumentIfPresent(arguments, "requestCoverage"),
                ["confidence"] = CloneArgumentIfPresent(arguments, "confidence"),
                ["instruction"] = "Adversarially repair or reject this candidate using only the returned live diagnostics schema. If any requested property/value is not exactly supported, return low confidence with unsupported requestCoverage instead of substituting a nearby value."
            };

            if (TryGetJsonObject(data, "route") is { } route &&
                route.TryGetPropertyValue("selected", out var selectedRoute) &&
                selectedRoute is not null)
            {
                retry["targetRoute"] = CloneNode(selectedRoute);
            }

            if (TryGetJsonObject(data, "execution") is { } execution &&
                execution.TryGetPropertyValue("componentName", out var componentName) &&
                componentName is not null)
            {
                retry["componentName"] = CloneNode(componentName);
            }

            if (TryGetJsonObject(data, "diagnostics") is { } diagnostics &&
                diagnostics.TryGetPropertyValue("properties", out var propertyNode))
            {
                if (propertyNode is JsonArray propertyArray)
                {
                    retry["properties"] = CompactProperties(propertyArray);
                }
            }

            if (!retry.ContainsKey("properties"))
            {
                var refreshedContext = await ReadContextForPlanningAsync(cancellationToken).ConfigureAwait(false);
                if (refreshedContext is not null)
                {
                    retry["refreshedContext"] = refreshedContext;
                }
            }

            return retry;
        }

        /// <summary>
        /// Keeps at most the first 40 object entries and only the descriptor fields the planner
        /// needs; non-object entries are skipped and do not count toward the 40.
        /// </summary>
        private static JsonArray CompactProperties(JsonArray propertyArray)
        {
            var properties = new JsonArray();
            foreach (var property in propertyArray.OfType<JsonObject>().Take(40))
            {
                var compact = new JsonObject();
                CopyIfPresent(property, compact, "id");
                CopyIfPresent(property, compact, "label");
                CopyIfPresent(property, compact, "type");
                CopyIfPresent(property, compact, "currentValue");
                CopyIfPresent(property, compact, "options");
                CopyIfPresent(property, compact, "optionAliases");
                CopyIfPresent(property, compact, "optionDescriptions");
                CopyIfPresent(property, compact, "hint");
                CopyIfPresent(property, compact, "description");
                properties.Add(compact);
            }

            return properties;
        }

        private static void CopyIfPresent(JsonObject source, JsonObject target, string key)
        {
            if (source.TryGetPropertyValue(key, out var value) && value is not null)
            {
                target[key] = CloneNode(value);
            }
        }

        private static JsonNode? CloneArgumentIfPresent(JsonObject arguments, string key)
        {
            if (!arguments.TryGetPropertyValue(key, out var value) || value is null)
            {
                return null;
            }

            return CloneNode(value);
        }

        private static JsonObject? TryGetJsonObject(JsonObject data, string key)
        {
            return data.TryGetPropertyValue(key, out var value) && value is JsonObject obj ? obj : null;
        }

        /// <summary>
        /// Round-trips through JSON text to get an independent copy with no parent, so edits never
        /// reach the original result data. Non-object data gives null, which lets callers fall back
        /// to the summary.
        /// </summary>
        private static JsonObject? CloneDataObject(JsonNode? data)
        {
            if (data is not JsonObject obj)
            {
                return null;
            }

            return JsonNode.Parse(obj.ToJsonString()) as JsonObject;
        }

        private static JsonNode CloneNode(JsonNode node)
        {
            return JsonNode.Parse(node.ToJsonString())!;
        }

        /// <summary>
        /// Any parse failure gives null, and so does valid JSON that is not an object, such as an
        /// array or a plain number.
        /// </summary>
        private static JsonObject? TryParseSummaryObject(string? summary)
        {
            if (string.IsNullOrWhiteSpace(summary))
            {
                return null;
            }

            try
            {
                return JsonNode.Parse(summary) as JsonObject;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Prefers the operator's own succeeded and error fields over the call-level ones. Success
        /// gives a fixed sentence, and failure adds the error text when there is some.
        /// </summary>
        private static string? BuildFinalReply(JsonObject data, BrinoRexToolResult result)
        {
            var operatorSucceeded = ReadBool(data, "succeeded") ?? result.Succeeded;
            var error = ReadString(data, "error") ?? result.Error;
            if (operatorSucceeded)
            {
                return "Diagnostics UI operation completed.";
            }

            return string.IsNullOrWhiteSpace(error)
                ? "Diagnostics UI operation could not be completed."
                : $"Diagnostics UI operation could not be completed: {error}";
        }

        /// <summary>
        /// Only a real JSON boolean is read; a JSON string "false" or a missing key gives null.
        /// </summary>
        private static bool? ReadBool(JsonObject data, string key)
        {
            return data.TryGetPropertyValue(key, out var value) &&
                   value is JsonValue val &&
                   val.TryGetValue<bool>(out var parsed)
                ? parsed
                : null;
        }

        /// <summary>
        /// Gives null for missing keys and for values that are not JSON strings, such as numbers.
        /// </summary>
        private static string? ReadString(JsonObject data, string key)
        {
            return data.TryGetPropertyValue(key, out var value) &&
                   value is JsonValue val &&
                   val.TryGetValue<string>(out var parsed)
                ? parsed
                : null;
        }

        /// <summary>
        /// Trims and ignores case, so " NAVIGATE " matches.
        /// </summary>
        private static bool IsNavigationOperation(string? operationKind)
        {
            return string.Equals(operationKind?.Trim(), "navigate", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// False for missing keys, non-string values and whitespace-only strings.
        /// </summary>
        private static bool HasNonBlankString(JsonObject arguments, string key)
        {
            return arguments.TryGetPropertyValue(key, out var value) &&
                   value is JsonValue val &&
                   val.TryGetValue<string>(out var text) &&
                   !string.IsNullOrWhiteSpace(text);
        }
    }
}

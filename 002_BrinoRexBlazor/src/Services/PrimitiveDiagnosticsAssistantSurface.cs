/*
 * Defines the small tool surface a diagnostics agent works with: nine synthetic tool definitions,
 * each with a JSON Schema parameter block built once into a static field, a prompt section that
 * sets the order the model should follow from discovery to action, and a factory that wraps an
 * existing tool registry in the nested Surface type. The predicates at the end of the file decide
 * which underlying tools stay out of view. ShouldHide removes the UI-operator task tool and
 * anything tagged with the diagnostics-ui-operator domain. ShouldHideFromPrimitiveModel also
 * removes virtual-input and raw live-object discovery tools. Every name comparison ignores case,
 * so the casing a registry uses does not change the filtering.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using BrinoRex.AI.Abstractions;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Services;

internal static partial class PrimitiveDiagnosticsAssistantSurface
{
    /// <summary>
    /// Wire names of the synthetic tools. IsSyntheticToolName compares against the Name of each
    /// definition, so renaming a constant changes which incoming calls this surface recognises as
    /// its own.
    /// </summary>
    private const string ListAgentToolsName = "list-agent-tools";
    private const string InvokeAgentToolName = "invoke-agent-tool";
    private const string GetOperableOutlineName = "get-operable-outline";
    private const string BrowseOperableScopeName = "browse-operable-scope";
    private const string QueryOperableGraphName = "query-operable-graph";
    private const string GetOperableNodeName = "get-operable-node";
    private const string ExecuteOperableActionName = "execute-operable-action";
    private const string GetOperablePathCacheName = "get-operable-path-cache";
    private const string ReportTaskOutcomeName = "report-task-outcome";
    /// <summary>
    /// This name is not one of the synthetic definitions. It appears here only so that
    /// IsLowLevelVirtualInputToolName can hide the interaction-map tool from the primitive model.
    /// </summary>
    private const string GetVirtualInputInteractionMapName = "get-virtual-input-interaction-map";

    /// <summary>
    /// The limit's maximum and the text in its description both read Surface.MaxToolListLimit, so
    /// changing that constant updates the schema and the prose together. The interpolated
    /// description is built once, at static initialisation. The name is written as a literal that
    /// matches ListAgentToolsName, and the two must stay equal for IsSyntheticToolName to recognise
    /// this tool. Clone detaches the element from the document it was serialised into, so the
    /// static field can hold it for the life of the process.
    /// </summary>
    private static readonly BrinoRexToolDefinition ListAgentToolsDefinition = new(
        Name: "list-agent-tools",
        Description: "List the small, useful diagnostics-agent action surface. Results are capped and use the same domain/search filters as the richer tool catalog.",
        Parameters: JsonSerializer.SerializeToElement(new
        {
            type = "object",
            properties = new
            {
                domain = new
                {
                    type = "string",
                    description = "Optional diagnostics operation domain filter: state, capture, ui-preference, preferences, telemetry, harness, lifecycle, planning, or workflow."
                },
                search = new
                {
                    type = "string",
                    description = "Optional text filter compared against tool names and descriptions."
                },
                limit = new
                {
                    type = "integer",
                    minimum = 1,
                    maximum = PrimitiveDiagnosticsAssistantSurface.Surface.MaxToolListLimit,
                    description = $"Optional maximum number of tools to return, capped at {PrimitiveDiagnosticsAssistantSurface.Surface.MaxToolListLimit}."
                }
            }
        },
        CompactJsonOptions).Clone());

    /// <summary>
    /// The anyOf block accepts an argument object when at least one of the two keys is present. A
    /// call that passes both keys still validates against the schema. Only the property
    /// descriptions ask the caller to send one key or the other.
    /// </summary>
    private static readonly BrinoRexToolDefinition GetOperableOutlineDefinition = new(
        Name: GetOperableOutlineName,
        Description: "Resolve only the primitive agent object outline. Provide either rootObjectId or path. This provides unknown-window visibility; the host trusts all eligible and running diagnostics panels, and summaries exclude instance-backed business rows.",
        Parameters: JsonSerializer.SerializeToElement(new
        {
            type = "object",
            anyOf = new object[]
            {
                new
                {
                    // Each anyOf branch lists nothing but a required key. The branches therefore
                    // narrow only which keys must exist, and all types come from the shared
                    // properties block below. For example, {"path":"a/b"} satisfies the second
                    // branch, while {} satisfies neither branch and fails validation.
                    required = new[] { "rootObjectId" }
                },
                new
                {
                    required = new[] { "path" }
                }
            },
            properties = new
            {
                rootObjectId = new
                {
                    type = "string",
                    description = "Optional primitive root agent object id. The loop knows other raw cache ids already seen and must not invent unknown ids."
                },
                path = new
                {
                    type = "string",
                    description = "Optional primitive outline path. Omit when rootObjectId is supplied."
                }
            }
        },
        CompactJsonOptions).Clone());

    /// <summary>
    /// Browsing is the paged counterpart to the graph query. The cursor property carries the
    /// position between calls, and a cursor returned by one response goes back unchanged in the
    /// next request for the same parent.
    /// </summary>
    private static readonly BrinoRexToolDefinition BrowseOperableScopeDefinition = new(
        Name: BrowseOperableScopeName,
        Description: "List the primitive agent objects in one left-to-right outline scope. Provide either parentObjectId or parentPath. Cached server/application roots let the loop resolve panel/window scopes directly, so resolve-then-browse servers can be skipped. If the scope is missing, server must come from the catalog.",
        Parameters: JsonSerializer.SerializeToElement(new
        {
            type = "object",
            anyOf = new object[]
            {
                new
                {
                    // As in the outline tool, either parentObjectId or parentPath makes the call
                    // valid. Unlike ListAgentToolsDefinition, the cap here is the fixed number 25
                    // in both the schema and the description text, so a change must be made in
                    // both places.
                    required = new[] { "parentObjectId" }
                },
                new
                {
                    required = new[] { "parentPath" }
                }
            },
            properties = new
            {
                parentObjectId = new
                {
                    type = "string",
                    description = "Optional parent primitive agent object id. Must come from get-operation-catalog or browse-operable-scope output; do not invent ids."
                },
                parentPath = new
                {
                    type = "string",
                    description = "Optional primitive outline parent path. Omit when parentObjectId is supplied."
                },
                maxChildren = new
                {
                    type = "integer",
                    minimum = 1,
                    maximum = 25,
                    description = "Optional maximum children to return. Prefer one scoped targeted query over repeated bounded slices; maxChildren must not exceed 25."
                },
                cursor = new
                {
                    type = "string",
                    description = "Optional cursor from a prior browse-operable-scope response. Omit on the first request."
                },
                includeProperties = new
                {
                    type = "boolean",
                    description = "Whether child summaries should include bounded safe properties."
                }
            }
        },
        CompactJsonOptions).Clone());

    /// <summary>
    /// The description tells the model to read truncation warnings as "results were capped", not as
    /// evidence that a target is absent. The prompt text relies on that same rule when it says to
    /// keep narrowing the scope.
    /// </summary>
    private static readonly BrinoRexToolDefinition QueryOperableGraphDefinition = new(
        Name: QueryOperableGraphName,
        Description: "Query the resolved primitive agent object graph. By default, descendants are depth-limited and the host trusts all eligible and running diagnostics panels; running-only filtering is opt-in. Decode response warnings: treeTruncated/descendantLimitReached/countsAreLowerBounds mean results were capped, not that targets are absent.",
        Parameters: JsonSerializer.SerializeToElement(new
        {
            type = "object",
            anyOf = new object[]
            {
                new
                {
                    // The depth property has a minimum of 0 and no maximum, and maxNodes and
                    // maxChildrenPerNode have a minimum of 1 and no maximum. Any upper bound on
                    // these values is therefore not enforced by this schema. A depth of 0 asks for
                    // the root alone.
                    required = new[] { "rootObjectId" }
                },
                new
                {
                    required = new[] { "rootPath" }
                }
            },
            properties = new
            {
                rootObjectId = new
                {
                    type = "string",
                    description = "Optional root primitive agent object id. Resolve-then-browse patterns are unnecessary when this can come from cached catalog output."
                },
                rootPath = new
                {
                    type = "string",
                    description = "Optional root outline path. Omit when rootObjectId is supplied."
                },
                depth = new
                {
                    type = "integer",
                    minimum = 0,
                    description = "Optional descendant depth. Use 0 for the root only."
                },
                maxNodes = new
                {
                    type = "integer",
                    minimum = 1,
                    description = "Optional descendant node cap. Prefer one scoped targeted query over repeated overlapping target sweeps."
                },
                maxChildrenPerNode = new
                {
                    type = "integer",
                    minimum = 1,
                    description = "Optional maximum direct children copied for each exposed node."
                },
                includeProperties = new
                {
                    type = "boolean",
                    description = "Whether node summaries should include bounded safe properties."
                },
                runningOnly = new
                {
                    type = "boolean",
                    description = "Whether inactive or stale diagnostics windows should be omitted from the graph. Omit or false to trust UI visibility."
                },
                includeAgentComponents = new
                {
                    type = "boolean",
                    description = "Whether agent-embedded closed Blazor component UI boundaries should be included as query results."
                }
            }
        },
        CompactJsonOptions).Clone());

    /// <summary>
    /// This is the only definition in the file with a top-level required list: outcome and summary
    /// must both be present. The outcome must be one of the four enum strings, so an argument such
    /// as "succeeded" fails validation even though it is valid as a toolResults status. Each
    /// toolResults item must carry a name and a status, httpStatusCode must be an integer, and all
    /// other item fields are optional strings.
    /// </summary>
    private static readonly BrinoRexToolDefinition ReportTaskOutcomeDefinition = new(
        Name: ReportTaskOutcomeName,
        Description: "Report the final outcome of a diagnostics-agent task for later analysis. Include the primitive object id when a panel-specific recovery helped.",
        Parameters: JsonSerializer.SerializeToElement(new
        {
            type = "object",
            required = new[] { "outcome", "summary" },
            properties = new
            {
                outcome = new
                {
                    type = "string",
                    @enum = new[] { "success", "blocked", "partial", "failed" },
                    description = "Final task outcome class."
                },
                summary = new
                {
                    type = "string",
                    description = "Bounded final answer or blocker summary."
                },
                targetLabel = new
                {
                    type = "string",
                    description = "Optional panel or target label."
                },
                objectId = new
                {
                    type = "string",
                    description = "Optional primitive agent object id."
                },
                recipeId = new
                {
                    type = "string",
                    description = "Optional recipe or scenario id."
                },
                analysis = new
                {
                    type = "string",
                    description = "Optional bounded analysis, caveat, or validation note."
                },
                toolResults = new
                {
                    type = "array",
                    description = "Optional bounded primitive tool outcome summaries. Use this to preserve real HTTP/API outcomes, such as sent queries or API unavailable events.",
                    items = new
                    {
                        type = "object",
                        required = new[] { "name", "status" },
                        properties = new
                        {
                            name = new { type = "string", description = "Tool or operation name." },
                            status = new { type = "string", description = "Outcome status, such as succeeded, failed, cancelled, blocked, or partial." },
                            objectId = new { type = "string", description = "Optional primitive agent object id related to this result." },
                            actionId = new { type = "string", description = "Optional primitive action id related to this result." },
                            method = new { type = "string", description = "Optional HTTP method when the result came from an API boundary." },
                            route = new { type = "string", description = "Optional stable API route or route template when the result came from an API boundary." },
                            result = new { type = "string", description = "Optional product-safe result text, such as sent, API_UNAVAILABLE, database_unavailable, or not_checked." },
                            httpStatusCode = new { type = "integer", description = "Optional HTTP status code from a confirmed API response." },
                            errorCode = new { type = "string", description = "Optional stable product error code." },
                            exception = new { type = "string", description = "Optional bounded exception or failure text." }
                        }
                    }
                }
            }
        },
        CompactJsonOptions).Clone());

    /// <summary>
    /// IsSyntheticToolName scans this array, and only this array, to decide whether a tool name
    /// belongs to this surface. It holds nine definitions. Static field initialisers run in textual
    /// order within a file, so this array must stay below the definitions declared in this file. If
    /// it moved above them, it would capture null entries.
    /// </summary>
    private static readonly BrinoRexToolDefinition[] SyntheticDefinitions =
    [
        ListAgentToolsDefinition,
        InvokeAgentToolDefinition,
        GetOperableOutlineDefinition,
        BrowseOperableScopeDefinition,
        QueryOperableGraphDefinition,
        GetOperableNodeDefinition,
        ExecuteOperableActionDefinition,
        GetOperablePathCacheDefinition,
        ReportTaskOutcomeDefinition
    ];

    /// <summary>
    /// Public prompt section identified by id and label. Its content is a raw string literal. The
    /// closing delimiter sits at column zero, so no indentation is removed from the text lines. The
    /// newline after the opening quotes and the newline before the closing quotes are not part of
    /// the content. Tool names quoted in the text, such as list-agent-tools and
    /// execute-operable-action, must match the constants above.
    /// </summary>
    public static readonly BrinoRexPromptSection Prompt = new(
        id: "diagnostics-agent-primitives",
        label: "Diagnostics agent primitives",
        content: """
Diagnostics primitives: primary diagnostics UI/service loop.
Use list-agent-tools for diagnostics-operator actions only. Use browse-operable-scope or query-operable-graph with active UI when available to discover diagnostics-panel scopes directly. If the catalog has an empty or sparse panel scope, tell the user that diagnostics panel discovery returned nothing. Do not escape into business read-models, pages/questions/answers, incidents, products, or proofs. Declared process tools are unknown-agent/LAN-CLI tools, not diagnostics-panel primitives; do not call or describe them unless an active diagnostics tool yields candidates.
The host-trusted diagnostics surface is authoritative for eligible and running panels, even when the agent cannot directly select, activate, or confirm which window is visible. If such windows are missing from the catalog, report a bounded product-safe blocker instead. A missing application root usually means the diagnostics panel is not eligible for agent control; do not retry the same probes for the rest of the request.
For diagnostics-panel work: resolve the service root or panel parent, browse its children when useful, then query that scope with includeAgentComponents=true and descendant caps. Treat tree warnings as bounded discovery, not negative evidence; keep iterating with tighter scopes, paths, cursors, or query filters until the target is found, a bounded product blocker is established, or steps/time are exhausted. Precise product proof requirements still apply. Prefer finding likely target actions first, then execute-operable-action with the object id and action id returned by properties.nextActions. HTTP API panels should expose a green Send/request action and a red Disable service action when their owning server is listening. FAQ projection panels should expose Populate questions for missing, mismatch, or stale question counts; the map panel should expose Populate map for missing, mismatch, or refreshable map-data counts. Agent-discovered action ids are action ids, not harness harnessIds. Use ids as returned unless a primitive call fails. Action preconditions such as "requires selected stream" can become satisfied by prior automation: after harness.tmuxStartShell returns newlyCreatedSession or reusedExistingSession with sessionName plus a stream service/transcript resource, select that stream and retry the listed ready terminal action. For tmux terminal tasks, prefer this selected-stream state over refreshing windows. After automation covers part of a natural-language request, continue with the live primitive actions needed for the remaining UI steps, such as cancel, close, verify, or clickCommand; do not treat prefix harness.tmuxOpenProcess cancel probes as the product cancel operation.
Use current:* primitive ids for active panel-local work; non-current primitive objectIds may be stale and return diagnostics_stale. Use list-agent-objects or find-agent-object only when active primitives cannot resolve a needed object, and prefer object/detail shapes over live shapes for diagnostics panels. Executable live actions are rejected and should be handled through primitives.
For requests that require mutating a diagnostics panel, do not substitute a read, refresh, list, snapshot, select, or "supporting" action for the named mutation. If panel discovery cannot expose or execute the named mutation, report the blocker.
Never substitute a different diagnostics panel. If the requested panel is unavailable after refresh or a targeted by-label probe, stop and report the requested panel, requested server, available server icon/title labels catalogued in the response catalog, and refusal to substitute.
Before saying a panel or icon is absent, perform a targeted host-catalog sweep only: browse app-root diagnostics children, then currently active panel parents such as window:* roots, with includeProperties=true, includeAgentComponents=true when checking embedded server component registries, bounded descendant queries, distinct page cursors, and a high maxChildren cap. Use scoped operations to discover, select, act, verify, loop, or backtrack; do not use get-operable-node, browse-operable-scope, query-operable-graph, list-agent-objects, or find-agent-object as recurring state checks. Use object id, outline path, cursor, xpath-like selector properties, and building-block selector properties to narrow the search. Do not search LLM-chosen panel-title token lists; discover title, icon, label, roles, and actions from the exposed catalog, then act from that evidence. A direct testHost* registry probe is only a hypothesis until outline/discovery evidence turns the relevant host into an actionable object.
Only report a specific resource as absent when an outline, discovery, or resolve response explicitly shows that resource's reference property is present and empty or explains a concrete omitted-value reason. Shell locators, scope names, relative selectors, and agent component sections are diagnostic metadata, not product resources; if a panel has no routed route template, repository, module, object, topic, or scope resource, report the blocker using available labels or primitive ids rather than treating absent product resources as defects.
Keep diagnostics-panel requests in refresh/list/click/verify/loop/backtrack order. For tmux terminal tasks, perform exactly one refresh for the sequence, immediately click the requested command after Start tmux completes, verify output, then continue. For product-specific descriptor actions, inspect the list response before mutation steps and match the request to the listed descriptor's verbs and options; if a requested mutation is absent, report the blocker rather than substituting a generic action.
""");

    /// <summary>
    /// Two stall thresholds: two minutes for a warning and five minutes for a failure. The warning
    /// threshold must stay below the failure threshold.
    /// </summary>
    private static readonly TimeSpan DefaultStallWarnAfter = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Create forwards its own nullable stallWarnAfter and stallFailAfter arguments to Surface
    /// unchanged, including null. These fields are not read in the code shown here.
    /// </summary>
    private static readonly TimeSpan DefaultStallFailAfter = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Returns null only when the registry argument is null, which is why the return type is
    /// nullable even though the parameter is not. Every optional argument is passed through as
    /// given. Without explicit values, the path cache is on, live-object mutations are off, and the
    /// advisory log, object service, audit service and task metadata are all null.
    /// </summary>
    public static IBrinoRexToolRegistry? Create(
        IBrinoRexToolRegistry registry,
        IDiagnosticsAdvisoryLogService? advisoryLog = null,
        bool pathCacheEnabled = true,
        IDiagnosticsAgentObjectService? agentObjects = null,
        bool allowLiveObjectMutations = false,
        IDiagnosticsOperationAuditService? operationAudit = null,
        DiagnosticsOperationRequestMetadata? taskMetadata = null,
        TimeSpan? stallWarnAfter = null,
        TimeSpan? stallFailAfter = null)
    {
        // A null registry returns null at once instead of throwing, so a caller without a registry
        // must check the result before using it. Every other case builds a new Surface with the
        // arguments in declaration order.
        return registry is null
            ? null
            : new Surface(
                registry,
                advisoryLog,
                pathCacheEnabled,
                agentObjects,
                allowLiveObjectMutations,
                operationAudit,
                taskMetadata,
                stallWarnAfter,
                stallFailAfter);
    }

    /// <summary>
    /// Hides a tool when either test passes. The first test is its name, matched exactly but
    /// ignoring case, against the diagnostics UI task tool. The second is any capability domain
    /// equal to diagnostics-ui-operator. For example, domains ["planning",
    /// "Diagnostics-UI-Operator"] hide the tool. An empty domain list makes Any false, so only the
    /// name test is left.
    /// </summary>
    private static bool ShouldHide(BrinoRexToolDefinition definition)
        => string.Equals(definition.Name, "run-diagnostics-ui-task", StringComparison.OrdinalIgnoreCase)
           || definition.CapabilityDomains.Any(domain => string.Equals(
               domain,
               "diagnostics-ui-operator",
               StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every tool that ShouldHide hides is also hidden here. This predicate also removes low-level
    /// virtual-input tools and raw live-object discovery tools, so the primitive model sees a
    /// narrower set than ShouldHide alone would leave.
    /// </summary>
    private static bool ShouldHideFromPrimitiveModel(BrinoRexToolDefinition definition)
        => ShouldHide(definition)
           || IsLowLevelVirtualInputToolName(definition.Name)
           || IsRawLiveObjectDiscoveryToolName(definition.Name);

    /// <summary>
    /// Matches two exact names plus a prefix. For example, "execute-virtual-input-click" is hidden
    /// through the prefix. "execute-virtual-input", which has no trailing dash, does not match the
    /// prefix and is hidden only if it equals one of the two exact names, which it does not.
    /// </summary>
    private static bool IsLowLevelVirtualInputToolName(string name)
        => string.Equals(name, "list-virtual-input-targets", StringComparison.OrdinalIgnoreCase)
           || string.Equals(name, GetVirtualInputInteractionMapName, StringComparison.OrdinalIgnoreCase)
           || name.StartsWith("execute-virtual-input-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both names are checked exactly, ignoring case. The prompt still names these tools as a
    /// fallback, but this predicate hides them from the primitive model.
    /// </summary>
    private static bool IsRawLiveObjectDiscoveryToolName(string name)
        => string.Equals(name, "list-agent-objects", StringComparison.OrdinalIgnoreCase)
           || string.Equals(name, "find-agent-object", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Linear scan that ignores case, over InitialPrimitiveToolNames. An empty collection makes Any
    /// false, so every name is reported as non-initial.
    /// </summary>
    private static bool IsInitialPrimitiveToolName(string name)
        => InitialPrimitiveToolNames.Any(primitive => string.Equals(primitive, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matches the Name of each entry in SyntheticDefinitions, ignoring case. For example,
    /// "LIST-AGENT-TOOLS" returns true, while "get-virtual-input-interaction-map" returns false
    /// because no definition carries that name.
    /// </summary>
    private static bool IsSyntheticToolName(string name)
        => SyntheticDefinitions.Any(definition => string.Equals(definition.Name, name, StringComparison.OrdinalIgnoreCase));
}

using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.Blazor.Services;

internal static partial class PrimitiveDiagnosticsAssistantSurface
{
    /// <summary>
    /// Shared options based on web defaults, which use camelCase names and case-insensitive
    /// reading, with indentation turned off so tool payloads stay small in the model context. It is
    /// a static instance shared by all callers, so it should not be mutated after first use.
    /// </summary>
    public static readonly JsonSerializerOptions CompactJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    /// <summary>
    /// The tools the model is offered at the start of a run, listed by name instead of by
    /// definition object. Each string has to equal a registered tool's name exactly, because a
    /// misspelled entry simply never resolves to a tool.
    /// </summary>
    public static readonly IReadOnlyList<string> InitialPrimitiveToolNames = ["get-agent-operating-context", "navigate-to-page", "navigate-back", "available-pages", "available-agent-objects"];
    /// <summary>
    /// Read-only catalog search. maxResults must be between 1 and 50. The parameter schema is
    /// returned only when includeSchema is true, which keeps default responses short.
    /// </summary>
    public static readonly BrinoRexToolDefinition ListAgentToolsDefinition = new(
        ListAgentToolsName,
        "Search the app-owned tool catalog. Use this to discover exact callable tool names, descriptions, domains, and optional parameter schema before invoking an app capability.")
    {
        IsReadOnly = true,
        RequiresPermission = false,
        RiskLevel = BrinoRexToolRiskLevel.Low,
        CapabilityDomains = ["primitive-diagnostics"],
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["query"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional search text from the user's goal, target object, action, property, or domain."
                },
                ["maxResults"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 1,
                    ["maximum"] = 50,
                    ["description"] = "Maximum tools to return."
                },
                ["includeSchema"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "When true, include each returned tool's parameter schema."
                }
            }
        }
    };

    /// <summary>
    /// Invocation is the one definition that requires permission and is rated high risk, because
    /// the target tool is chosen at run time by name and its effects cannot be known from this
    /// schema. Only toolName is required; arguments may arrive either as an object or as an
    /// argumentsJson string, so any consumer has to accept both shapes.
    /// </summary>
    public static readonly BrinoRexToolDefinition InvokeAgentToolDefinition = new(
        InvokeAgentToolName,
        "Invoke one exact app-owned tool returned by list-agent-tools. Pass only the returned tool name and a JSON object matching its schema.")
    {
        IsReadOnly = false,
        RequiresPermission = true,
        RiskLevel = BrinoRexToolRiskLevel.High,
        CapabilityDomains = ["primitive-diagnostics"],
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["required"] = new JsonArray("toolName"),
            ["properties"] = new JsonObject
            {
                ["toolName"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Exact tool name returned by list-agent-tools."
                },
                ["arguments"] = new JsonObject
                {
                    ["type"] = "object",
                    ["description"] = "Arguments for the target tool."
                },
                ["argumentsJson"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional JSON object string for target tool arguments when object arguments are inconvenient."
                }
            }
        }
    };

    /// <summary>
    /// Overview with a cap of 48 nodes; wider inspection is meant to go through browse. The task
    /// text only ranks facts and must never trigger execution, which keeps this tool read-only.
    /// </summary>
    public static readonly BrinoRexToolDefinition GetOperableOutlineDefinition = new(
        GetOperableOutlineName,
        "Return a compact app-owned operable UI outline for the current state: current page, visible regions, navigation entries, controls, live-object hints, and the next browse/query tools. This is facts only, not a route/action decision.")
    {
        IsReadOnly = true,
        RequiresPermission = false,
        RiskLevel = BrinoRexToolRiskLevel.Low,
        CapabilityDomains = ["primitive-diagnostics-ui-automation"],
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["task"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional user goal, used only to rank returned facts. It must not trigger execution."
                },
                ["maxNodes"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 1,
                    ["maximum"] = 48,
                    ["description"] = "Maximum operable nodes to include in this compact overview. Use browse-operable-scope for broader paged inspection."
                },
                ["includeCapabilities"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Whether to include compact live capability hints."
                }
            }
        }
    };

    /// <summary>
    /// Paging is offset-based: cursor starts at 0 and maxResults is capped at 120. For example, a
    /// second page of 120 results uses cursor 120. The schema does not mark scope, role or kind as
    /// required, so an empty call means browse everything the tool exposes.
    /// </summary>
    public static readonly BrinoRexToolDefinition BrowseOperableScopeDefinition = new(
        BrowseOperableScopeName,
        "Browse current app-owned operable nodes by scope, role, or kind. Use this when query terms are unknown, localized, misspelled, or ambiguous. It returns bounded candidates for the model to inspect; it never chooses a target.")
    {
        IsReadOnly = true,
        RequiresPermission = false,
        RiskLevel = BrinoRexToolRiskLevel.Low,
        CapabilityDomains = ["primitive-diagnostics-ui-automation"],
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["scope"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional scope filter such as page, dialog, form, navigation, route, or all."
                },
                ["role"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional ARIA/control role filter such as button, textbox, link, checkbox."
                },
                ["kind"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional control kind filter."
                },
                ["includeDisabled"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Whether disabled nodes should be included."
                },
                ["cursor"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["description"] = "Zero-based offset for paging."
                },
                ["maxResults"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 1,
                    ["maximum"] = 120,
                    ["description"] = "Maximum nodes to return."
                }
            }
        }
    };

    /// <summary>
    /// Query is the only required field here. The cap of 80 is lower than browse's 120 because
    /// query results are ranked candidates rather than a full page. The description states that
    /// matching only narrows candidates, so the model still picks the target.
    /// </summary>
    public static readonly BrinoRexToolDefinition QueryOperableGraphDefinition = new(
        QueryOperableGraphName,
        "Retrieve candidate operable UI nodes from current diagnostics facts. Query matching is candidate retrieval evidence only; the model must still decide the route, action, and target from the returned facts.")
    {
        IsReadOnly = true,
        RequiresPermission = false,
        RiskLevel = BrinoRexToolRiskLevel.Low,
        CapabilityDomains = ["primitive-diagnostics-ui-automation"],
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["required"] = new JsonArray("query"),
            ["properties"] = new JsonObject
            {
                ["query"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Search text from the user goal or an intermediate hypothesis. This narrows candidates only."
                },
                ["scope"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional scope filter such as page, dialog, form, navigation, route, or all."
                },
                ["role"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional role filter."
                },
                ["kind"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional kind filter."
                },
                ["includeDisabled"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Whether disabled nodes should be included."
                },
                ["maxResults"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 1,
                    ["maximum"] = 80,
                    ["description"] = "Maximum candidates to return."
                }
            }
        }
    };

    /// <summary>
    /// Node ids can expire as the UI changes; the description tells the model to refresh with
    /// browse or query instead of retrying a stale id.
    /// </summary>
    public static readonly BrinoRexToolDefinition GetOperableNodeDefinition = new(
        GetOperableNodeName,
        "Return details for one operable node previously returned by get-operable-outline, browse-operable-scope, or query-operable-graph. Refresh browse/query if the node expired.")
    {
        IsReadOnly = true,
        RequiresPermission = false,
        RiskLevel = BrinoRexToolRiskLevel.Low,
        CapabilityDomains = ["primitive-diagnostics-ui-automation"],
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["required"] = new JsonArray("nodeId"),
            ["properties"] = new JsonObject
            {
                ["nodeId"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Node id returned by an operable graph tool."
                }
            }
        }
    };

    /// <summary>
    /// The execute tool is not read-only, yet it is declared without a permission requirement and
    /// at low risk. Its only declared side effect is navigation. The description limits targets to
    /// node ids returned by the graph tools, and toNodeId is the preferred drag destination over a
    /// raw toTarget object. The verify flag defaults to true, so the result carries a fresh outline
    /// and the model does not need a second click just to check state.
    /// </summary>
    public static readonly BrinoRexToolDefinition ExecuteOperableActionDefinition = new(
        ExecuteOperableActionName,
        "Execute one action against an operable node returned by the graph tools. For drag, pass nodeId as the draggable source and toNodeId as the destination node returned by browse/query, such as a gridcell/drop-target. This uses diagnostics navigation, typed live-object read-only invocation, or virtual input with visual feedback, then returns a non-destructive verification snapshot by default; it must not execute invented routes, selectors, object ids, members, or schemas.")
    {
        IsReadOnly = false,
        RequiresPermission = false,
        RiskLevel = BrinoRexToolRiskLevel.Low,
        SideEffect = BrinoRexAgentSideEffect.Navigation,
        CapabilityDomains = ["primitive-diagnostics-ui-automation"],
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["required"] = new JsonArray("nodeId", "action"),
            ["properties"] = new JsonObject
            {
                ["nodeId"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Node id returned by an operable graph tool."
                },
                ["action"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Action to execute, for example open, click, type, drag, scroll, wait, selectText, key, invoke, or read."
                },
                ["toNodeId"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "For drag actions, optional destination node id returned by an operable graph tool, such as a gridcell/drop-target node."
                },
                ["toTarget"] = new JsonObject
                {
                    ["type"] = "object",
                    ["description"] = "For drag actions only, optional raw diagnostics target object. Prefer toNodeId when possible."
                },
                ["arguments"] = new JsonObject
                {
                    ["type"] = "object",
                    ["description"] = "Arguments for invoke/read actions on live-object member nodes. Must match the member parametersSchema returned on the node."
                },
                ["argumentsJson"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional compact JSON object string for invoke/read arguments when object arguments are inconvenient."
                },
                ["text"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Text for type/drawText/selectText actions."
                },
                ["key"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Key for key actions such as Enter, Escape, or Tab."
                },
                ["visual"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Keep true by default so virtual cursor, trail, click, drag, and typing feedback remain visible."
                },
                ["verify"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Defaults to true. When true, refresh the operable outline after execution so verification does not require clicking another control."
                }
            }
        }
    };

    /// <summary>
    /// Cached recipes are advisory only, since they may no longer bind to the current UI. Results
    /// are capped at 20, and failed recipes are left out unless includeFailed is set.
    /// </summary>
    public static readonly BrinoRexToolDefinition GetOperablePathCacheDefinition = new(
        GetOperablePathCacheName,
        "Return previously recorded operable path recipes for similar user goals. Recipes are cache candidates only: refresh current operable nodes before replay and fall back to browse/query when binding or verification fails.")
    {
        IsReadOnly = true,
        RequiresPermission = false,
        RiskLevel = BrinoRexToolRiskLevel.Low,
        CapabilityDomains = ["primitive-diagnostics-ui-automation"],
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["task"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Current user goal."
                },
                ["includeFailed"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Whether failed recipes should be returned for debugging."
                },
                ["maxResults"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 1,
                    ["maximum"] = 20,
                    ["description"] = "Maximum cached recipes to return."
                }
            }
        }
    };

    /// <summary>
    /// This is declared read-only because it only records a verdict. Only status and summary are
    /// schema-required, and the status enum is closed to four values. Evidence is described as
    /// required for completed, but the schema cannot express that conditional rule, so the
    /// requirement lives in the description and the prompt text only.
    /// </summary>
    public static readonly BrinoRexToolDefinition ReportTaskOutcomeDefinition = new(
        ReportTaskOutcomeName,
        "Report the task-level outcome of the current UI automation run. This is the mandatory final step after any state-changing UI action. Before reporting completed, re-check every explicit requirement of the user goal against facts observed after your last state-changing action, and pass those facts as evidence.")
    {
        IsReadOnly = true,
        RequiresPermission = false,
        RiskLevel = BrinoRexToolRiskLevel.Low,
        CapabilityDomains = ["primitive-diagnostics-ui-automation"],
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["required"] = new JsonArray("status", "summary"),
            ["properties"] = new JsonObject
            {
                ["status"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("completed", "partial", "failed", "blocked"),
                    ["description"] = "completed only when fresh facts prove every explicit requirement of the user goal; otherwise partial, failed, or blocked."
                },
                ["summary"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "One-sentence final outcome statement for the user."
                },
                ["evidence"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Required for completed: concrete facts observed after the last state-changing action that prove the requested final state."
                },
                ["remainingWork"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "For partial, failed, or blocked: what is still missing or blocking."
                }
            }
        }
    };

    /// <summary>
    /// Registration order of the catalog exposed to the model; every definition above must be
    /// listed here or the model never sees it, and a definition added without being listed here
    /// stays invisible even though the field exists.
    /// </summary>
    public static readonly BrinoRexToolDefinition[] SyntheticDefinitions =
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
    /// Standing instructions sent with the tool catalog. Priority is negative, which sets where
    /// this section falls relative to other prompt sections. The tool names in the text must match
    /// the name constants used by the definitions, otherwise the model is told to call tools that
    /// do not exist. The text names tools that are not defined in this class, such as
    /// get-agent-operating-context and navigate-to-page, so those must be supplied from elsewhere
    /// in the catalog. The rule that report-task-outcome is mandatory after state-changing actions
    /// matches the description on ReportTaskOutcomeDefinition; keep the two consistent when either
    /// changes.
    /// </summary>
    public static readonly BrinoRexPromptSection Prompt = new(
        "primitive-diagnostics-tools",
        """
        Primitive diagnostics mode. There is no hidden router, phrase map, fixed path, host-side planner, or plan completer.
        Use only facts and primitive tools:
        - get-operable-path-cache: optional cache lookup for repeated tasks; use only as a candidate recipe, refresh current nodes before execution, and skip it when the user or benchmark disables cache.
        - get-operable-outline: compact current operable UI outline; facts only, no execution.
        - browse-operable-scope: browse visible/current operable nodes when query text is unknown, localized, misspelled, or ambiguous.
        - query-operable-graph: retrieve candidate nodes with match evidence. Candidate retrieval is not a decision.
        - get-operable-node: inspect one node returned by outline/browse/query.
        - execute-operable-action: execute one chosen node action through diagnostics navigation, live-object invoke/read, or virtual input with visual feedback; use its verification snapshot or get-operable-node/get-operable-outline for verification, not another click.
        - get-agent-operating-context: inspect current route, pages, controls, live objects, and diagnostics hints.
        - navigate-to-page: open only a page/route you found from facts.
        - app-owned live objects are exposed as compact operable graph nodes when relevant; do not dump raw live-object lists.
        - list-agent-tools: search exact read-only app-owned tools only when you need facts not visible as primitive UI nodes.
        - invoke-agent-tool: call one exact read-only tool returned by list-agent-tools with schema-matching arguments.
        - visible UI execution must go through execute-operable-action after selecting a returned nodeId. Raw virtual-input execution is an internal implementation detail; do not invent selectors, object ids, member names, or target kinds.
        - visible UI work should prefer visible nodes and virtual input. For layout, grid, placement, ordering, resize, and drag/drop tasks, browse the UI geometry, find a draggable source node, find a destination node such as a gridcell/drop-target, then call execute-operable-action with action="drag" and toNodeId. A destination is not another widget or button unless diagnostics explicitly marks it as a drop destination. If no drag/drop targets are visible, find the explicit visible edit/add/insert affordance first, execute it, refresh the graph, then drag.
        - app-owned live-object state is a fact source. In primitive UI mode, mutating live-object actions are hidden/refused; use visible UI affordances and virtual input for UI work.
        - report-task-outcome: mandatory final step for any run that executed a state-changing UI action (execute-operable-action other than read/wait, or page navigation). Before reporting completed, re-check every explicit requirement of the user goal (target object, count, size, position, ordering, freshness) against facts observed after your last state-changing action, and pass those facts as evidence. Intermediate progress is not completion: opening a dialog or clicking an add button does not finish a placement goal. Adding an item is not placement; verify the final state matches the requested definition, size, and position before reporting completed. If fresh facts do not prove the goal, keep working or report partial/failed honestly. A run that changes UI state and ends without report-task-outcome is recorded as unverified, not succeeded.
        Verify after acting. If facts or tools are missing, report what is missing instead of guessing.
        Never call run-diagnostics-ui-task. Never invent routes, selectors, member names, enum values, or JSON schemas.
        """,
        Priority: -500,
        "Primitive diagnostics tool mode");

    /// <summary>
    /// Stall thresholds for a run. The warning comes first at 10 seconds and failure follows at 25,
    /// so warn must stay shorter than fail or the warning would never be seen.
    /// </summary>
    public static readonly TimeSpan DefaultStallWarnAfter = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan DefaultStallFailAfter = TimeSpan.FromSeconds(25);
}

/*
 * Builds the shared, immutable tool definitions that the diagnostics assistant offers to a model,
 * plus compact serializer settings and a starting list of tool names. Each definition pairs a tool
 * name and instruction text with safety flags and a parameter schema built as a JsonObject tree.
 * The descriptions set out a workflow for the operable-graph tools: graph tools return node ids,
 * get-operable-node reads one node, execute-operable-action acts on one node, and cached path
 * recipes must be refreshed against current nodes before replay. The fields are static readonly,
 * so one set of instances is shared by every caller.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.Blazor.Services;

// The definitions in PrimitiveDiagnosticsAssistantSurface.cs and its SyntheticDefinitions read the static fields
// below. Static fields of a partial class start in the order its files are compiled, which follows the file
// names, so this file's name has to sort before that one.
internal static partial class PrimitiveDiagnosticsAssistantSurface
{
    /// <summary>
    /// Web defaults use camelCase property names and read property names case-insensitively.
    /// Turning off indentation keeps the output on one line, so an object serializes as
    /// {"nodeId":"a"} instead of spreading across several lines.
    /// </summary>
    public static readonly JsonSerializerOptions CompactJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    /// <summary>
    /// Five literal tool names, in this order. None of them is built from a name constant, so
    /// renaming a tool elsewhere leaves these entries unchanged and they would need editing by
    /// hand.
    /// </summary>
    public static readonly IReadOnlyList<string> InitialPrimitiveToolNames = ["get-agent-operating-context", "navigate-to-page", "navigate-back", "available-pages", "available-agent-objects"];

    /// <summary>
    /// This is a dispatcher that can reach any tool returned by list-agent-tools, so it is the only
    /// definition here that needs permission and carries High risk. Only toolName is required. A
    /// call that sends neither arguments nor argumentsJson still matches the schema, and the schema
    /// does not rank the two argument forms against each other.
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
    /// This tool is read-only, Low risk and needs no permission, and its single required field is a
    /// string nodeId. Node ids can expire, so the description tells the model to re-run browse or
    /// query instead of retrying with a stale id.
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
    /// The tool is not read-only, yet it is Low risk, needs no permission and declares Navigation
    /// as its side effect. Only nodeId and action are required. Action is a free string rather than
    /// an enum, so the schema accepts action names outside the listed examples. The true defaults
    /// for visual and verify appear only in description text, because the schema has no default
    /// keyword. For drag, toNodeId is the preferred destination and toTarget the fallback.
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
    /// No required array is declared, so an empty object {} is valid input. A validator that honors
    /// minimum and maximum accepts maxResults values from 1 to 20 and rejects values such as 0 or
    /// 25. The description marks recipes as candidates only, so replay has to bind to freshly
    /// fetched nodes.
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

}

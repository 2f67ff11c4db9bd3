#nullable enable
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;

namespace BrinoRex.AI.Generated
{
    [System.CodeDom.Compiler.GeneratedCode("BrinoRex.AI.CapabilityGenerator", "1.0")]
    internal sealed class Generated_global__BrinoRex_Blazor_Presentation_Agent_AgentObjectCapabilities_CapabilityProvider : IBrinoRexAgentCapabilityProvider
    {
        private readonly BrinoRexAgentCapabilityActivation _activation;

        public Generated_global__BrinoRex_Blazor_Presentation_Agent_AgentObjectCapabilities_CapabilityProvider(BrinoRexAgentCapabilityActivation activation)
        {
            _activation = activation ?? throw new System.ArgumentNullException(nameof(activation));
        }

        /// <inheritdoc />
        public System.Collections.Generic.IReadOnlyList<BrinoRexAgentCapabilityDescriptor> GetCapabilities()
        {
            return [
                new BrinoRexAgentCapabilityDescriptor("list-agent-objects", "List currently live AI-native objects and their exposed action/state members.", BrinoRexAgentCapabilityKind.Action, new System.Text.Json.Nodes.JsonObject { ["type"] = "object", ["properties"] = new System.Text.Json.Nodes.JsonObject(), ["required"] = new System.Text.Json.Nodes.JsonArray() }, "agent-objects", BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = true, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.Read, IsIdempotent = true, IsDestructive = false, RequiresUserVisibleConfirmation = false, ConfirmationTitle = null, ConfirmationMessage = null, SuccessMessage = null }, PlatformExport = new BrinoRexAgentPlatformExportMetadata { Targets = BrinoRexPlatformExportTargets.AppCleanTools, AppleSchemaDomain = null, AndroidCategory = null, WindowsVerb = null, AllowExternalAssistants = false, AllowWhenAppNotRunning = false }, Invoke = Invoke_Action_list_agent_objects, PlanningRole = BrinoRex.AI.Abstractions.BrinoRexToolPlanningRole.Utility, PlanningKeywords = [] },
                new BrinoRexAgentCapabilityDescriptor("find-agent-object", "Find one live AI-native object by script name, type name, route, display name, or fuzzy display query.", BrinoRexAgentCapabilityKind.Action, new System.Text.Json.Nodes.JsonObject { ["type"] = "object", ["properties"] = new System.Text.Json.Nodes.JsonObject { ["query"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" } }, ["required"] = new System.Text.Json.Nodes.JsonArray { "query" } }, "agent-objects", BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = true, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.Read, IsIdempotent = true, IsDestructive = false, RequiresUserVisibleConfirmation = false, ConfirmationTitle = null, ConfirmationMessage = null, SuccessMessage = null }, PlatformExport = new BrinoRexAgentPlatformExportMetadata { Targets = BrinoRexPlatformExportTargets.AppCleanTools, AppleSchemaDomain = null, AndroidCategory = null, WindowsVerb = null, AllowExternalAssistants = false, AllowWhenAppNotRunning = false }, Invoke = Invoke_Action_find_agent_object, PlanningRole = BrinoRex.AI.Abstractions.BrinoRexToolPlanningRole.Utility, PlanningKeywords = [] },
                new BrinoRexAgentCapabilityDescriptor("available-agent-objects", "Summary of currently live AI-native objects.", BrinoRexAgentCapabilityKind.State, null, "agent-objects", BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = true, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.Read, IsIdempotent = true }, Invoke = Invoke_State_available_agent_objects }
            ];
        }

        private static System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_list_agent_objects(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var value = ((global::BrinoRex.Blazor.Presentation.Agent.AgentObjectCapabilities)owner).ListAgentObjects();
                return new System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("list-agent-objects", value));
            }
            catch (System.Exception exception)
            {
                return new System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("list-agent-objects", exception));
            }
        }

        private static System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_find_agent_object(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Presentation.Agent.AgentObjectCapabilities)owner;
                var query = GeneratedCapabilitySupport.CoerceRequired<string>(args, "query");
                var value = target.FindAgentObject(query);
                return new System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("find-agent-object", value));
            }
            catch (System.Exception exception)
            {
                return new System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("find-agent-object", exception));
            }
        }

        private static System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_available_agent_objects(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var value = ((global::BrinoRex.Blazor.Presentation.Agent.AgentObjectCapabilities)owner).AvailableAgentObjects;
                return new System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("available-agent-objects", value));
            }
            catch (System.Exception exception)
            {
                return new System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("available-agent-objects", exception));
            }
        }
    }
}

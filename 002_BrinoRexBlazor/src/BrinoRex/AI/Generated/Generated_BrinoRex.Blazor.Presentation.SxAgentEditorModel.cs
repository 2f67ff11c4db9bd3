using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.Blazor.Presentation;

namespace BrinoRex.AI.Generated
{
    [System.CodeDom.Compiler.GeneratedCode("BrinoRex.AI.CapabilityGenerator", "1.0")]
    internal sealed class Generated_global__BrinoRex_Blazor_Presentation_SxAgentEditorModel_CapabilityProvider : IBrinoRexAgentCapabilityProvider
    {
        private readonly BrinoRexAgentCapabilityActivation _activation;

        public Generated_global__BrinoRex_Blazor_Presentation_SxAgentEditorModel_CapabilityProvider(BrinoRexAgentCapabilityActivation activation)
        {
            _activation = activation ?? throw new ArgumentNullException(nameof(activation));
        }

        public IReadOnlyList<BrinoRexAgentCapabilityDescriptor> GetCapabilities()
        {
            return new BrinoRexAgentCapabilityDescriptor[]
            {
                new BrinoRexAgentCapabilityDescriptor(
                    "update-agent",
                    "Update an agent definition's fields by agent id. Omit a parameter to keep its current value; pass an empty string to clear an optional field (the name cannot be cleared).",
                    BrinoRexAgentCapabilityKind.Action,
                    new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["agentId"] = new JsonObject { ["type"] = "string" }, ["name"] = new JsonObject { ["type"] = "string" }, ["role"] = new JsonObject { ["type"] = "string" }, ["goal"] = new JsonObject { ["type"] = "string" }, ["persona"] = new JsonObject { ["type"] = "string" }, ["avatarEmoji"] = new JsonObject { ["type"] = "string" } }, ["required"] = new JsonArray { "agentId" } },
                    "agent-directory",
                    BrinoRexToolRiskLevel.Write,
                    false,
                    _activation)
                {
                    IsReadOnly = false,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.ModifiesState,
                        IsIdempotent = false,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Apple | BrinoRexPlatformExportTargets.EmbeddedSandbox,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_update_agent,
                    PlanningRole = BrinoRexToolPlanningRole.Action,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(
                    "agent-editor-form",
                    "Current agent-editor form content: mode (create/edit), target agent id, name, role, goal, persona, avatar, preferred provider/model, allowed tools and confirmation level.",
                    BrinoRexAgentCapabilityKind.State,
                    null,
                    "agent-directory",
                    BrinoRexToolRiskLevel.ReadOnly,
                    false,
                    _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.ReadOnly,
                        IsIdempotent = true
                    },
                    Invoke = Invoke_State_agent_editor_form
                }
            };
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_update_agent(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                SxAgentEditorModel target = (SxAgentEditorModel)owner;
                var agentId = GeneratedCapabilitySupport.CoerceRequired<string>(args, "agentId");
                var name = GeneratedCapabilitySupport.CoerceArgument<string>(args, "name", default);
                var role = GeneratedCapabilitySupport.CoerceArgument<string>(args, "role", default);
                var goal = GeneratedCapabilitySupport.CoerceArgument<string>(args, "goal", default);
                var persona = GeneratedCapabilitySupport.CoerceArgument<string>(args, "persona", default);
                var avatarEmoji = GeneratedCapabilitySupport.CoerceArgument<string>(args, "avatarEmoji", default);
                return await GeneratedCapabilitySupport.CompleteAsync<string>("update-agent", target.UpdateAgentAsync(agentId, name, role, goal, persona, avatarEmoji, cancellationToken)).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                return GeneratedCapabilitySupport.Failure("update-agent", exception);
            }
        }

        private static ValueTask<BrinoRexToolResult> Invoke_State_agent_editor_form(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                SxAgentEditorModel target = (SxAgentEditorModel)owner;
                object value = target.FormSummary;
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("agent-editor-form", value));
            }
            catch (Exception exception)
            {
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("agent-editor-form", exception));
            }
        }
    }
}

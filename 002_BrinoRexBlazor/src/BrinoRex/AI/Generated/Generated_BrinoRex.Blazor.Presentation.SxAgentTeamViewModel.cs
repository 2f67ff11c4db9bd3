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
    internal sealed class Generated_global__BrinoRex_Blazor_Presentation_SxAgentTeamViewModel_CapabilityProvider : IBrinoRexAgentCapabilityProvider
    {
        private readonly BrinoRexAgentCapabilityActivation _activation;

        public Generated_global__BrinoRex_Blazor_Presentation_SxAgentTeamViewModel_CapabilityProvider(BrinoRexAgentCapabilityActivation activation)
        {
            _activation = activation ?? throw new ArgumentNullException(nameof(activation));
        }

        public IReadOnlyList<BrinoRexAgentCapabilityDescriptor> GetCapabilities()
        {
            return new BrinoRexAgentCapabilityDescriptor[]
            {
                new BrinoRexAgentCapabilityDescriptor(
                    "team-run-tree",
                    "Tree of the inspected team run: the parent run's name and status, each member run (agent id, run id, status) per delegation level, and the count of team timeline events (member starts/completions, handoffs, delegations).",
                    BrinoRexAgentCapabilityKind.State,
                    (JsonObject?)null,
                    "agent-team",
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
                    Invoke = Invoke_State_team_run_tree
                }
            };
        }

        private static ValueTask<BrinoRexToolResult> Invoke_State_team_run_tree(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                SxAgentTeamViewModel target = (SxAgentTeamViewModel)owner;
                object value = target.TreeSummary;
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("team-run-tree", value));
            }
            catch (Exception exception)
            {
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("team-run-tree", exception));
            }
        }
    }
}

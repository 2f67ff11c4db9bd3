using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Exposes sync state and a manual "sync now" trigger to the AI agent.
/// </summary>
[BrinoRexAgentCapabilityProvider(PermissionWriteName = "BrinoRex.Sync.Write")]
public partial class SyncAgentCapabilities
{
}

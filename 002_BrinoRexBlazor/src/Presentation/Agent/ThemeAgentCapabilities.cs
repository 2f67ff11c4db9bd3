using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Presentation.Agent;

public sealed partial class ThemeAgentCapabilities
{
}

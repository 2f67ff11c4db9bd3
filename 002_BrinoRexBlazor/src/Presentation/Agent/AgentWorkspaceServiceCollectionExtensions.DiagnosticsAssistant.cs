using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Presentation.Agent;

// The diagnostics assistant registration of AddBrinoRexAgentWorkspace, kept in its own piece so the
// rest of the registration builds while its types do not.
public static partial class AgentWorkspaceServiceCollectionExtensions
{
    static partial void AddDiagnosticsAssistant(IServiceCollection services)
    {
        services.TryAddScoped<IDiagnosticsAssistantService, SxDiagnosticsAssistantService>();
    }
}

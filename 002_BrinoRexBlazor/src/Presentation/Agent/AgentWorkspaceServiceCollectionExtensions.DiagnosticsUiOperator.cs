using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Harnesses.Cli.Claude;
using BrinoRex.AI.Harnesses.Cli.Codex;
using BrinoRex.AI.Harnesses.Cli.Cursor;
using BrinoRex.AI.Harnesses.Cli.Gemini;
using BrinoRex.AI.Harnesses.OpenClaw;
using BrinoRex.AI.Providers;
using BrinoRex.AI.Providers.Abstractions;
using BrinoRex.AI.Runtime;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.AI.Runtime.Tools;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Core.Services;
using BrinoRex.Core.Services.Diagnostics;
using BrinoRex.Core.Sync;

namespace BrinoRex.Blazor.Presentation.Agent;

// The diagnostics UI operator and diagnostics assistant registrations of AddBrinoRexAgentWorkspace,
// kept in their own piece so the rest of the registration builds while these types do not.
public static partial class AgentWorkspaceServiceCollectionExtensions
{
    static partial void AddDiagnosticsUiOperator(IServiceCollection services)
    {
        services.TryAddScoped<DiagnosticsUiOperatorCapabilities>(static sp =>
        {
            var backendFactory = sp.GetService<IAgentBackendFactory>();
            // The plan completer exists only when an IAgentBackendFactory resolves. Otherwise the
            // capabilities receive null.
            IDiagnosticsUiPlanCompleter? defaultCompleter = backendFactory is null
                ? null
                : new ModelDiagnosticsUiPlanCompleter(
                    backendFactory,
                    sp.GetService<IBrinoRexAgentPermissionPolicy>(),
                    null,
                    null,
                    BrinoRexRoutePolicy.Adjusting,
                    executionSurface: "diagnostics-ui-operator",
                    advisoryLog: sp.GetService<IDiagnosticsAdvisoryLogService>(),
                    modelRouter: sp.GetService<IBrinoRexModelRouter>(),
                    aiConfigService: sp.GetService<IAiConfigService>());

            return new DiagnosticsUiOperatorCapabilities(
                sp.GetService<IVirtualInputService>() ?? new NullVirtualInputService(),
                sp.GetService<IInteractionMapService>(),
                sp.GetService<IDiagnosticsNavigationService>(),
                sp.GetService<ISxAssistantController>(),
                sp.GetService<IDiagnosticsOperationAuditService>(),
                sp.GetService<ISxComponentPropertyMutationSurface>(),
                defaultCompleter,
                sp.GetService<IDiagnosticsAdvisoryLogService>(),
                sp.GetService<IDiagnosticsAgentObjectService>());
        });
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ISxAppRootInitializer, DiagnosticsUiOperatorCapabilityRootInitializer>());
        services.TryAddScoped<IDiagnosticsAssistantService, SxDiagnosticsAssistantService>();
    }
}

using BrinoRex.AI.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Blazor.Services;

/// <summary>Runs a UI task in the assistant through the diagnostics UI operator.</summary>
public interface IDiagnosticsAssistantService
{
    Task<SxAssistantSubmitResult> RunUiTaskAsync(string task, CancellationToken cancellationToken = default);
}

/// <summary>
/// Starts an assistant conversation whose only tool is the narrowed diagnostics UI operator surface
/// (run-diagnostics-ui-task over the scope's capability tools), with the operator's prompt section.
/// </summary>
public sealed class SxDiagnosticsAssistantService(IServiceProvider services) : IDiagnosticsAssistantService
{
    public async Task<SxAssistantSubmitResult> RunUiTaskAsync(string task, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(task))
        {
            return new SxAssistantSubmitResult(false, Error: "A task is required.");
        }

        if (services.GetService<ISxAssistantController>() is not { } assistant
            || services.GetService<IBrinoRexToolRegistry>() is not { } tools
            || services.GetService<IBrinoRexToolExecutor>() is not { } executor)
        {
            return new SxAssistantSubmitResult(false, Error: "The assistant or its tools are not available.");
        }

        if (!DiagnosticsUiOperatorAssistantSurface.TryCreate(task, tools, executor, services.GetService<IDiagnosticsUiPlanCompleter>(), null, out var surface, out var error))
        {
            return new SxAssistantSubmitResult(false, Error: error);
        }

        return await assistant.StartNewConversationAndSubmitAsync(
            task.Trim(),
            surface,
            [DiagnosticsUiOperatorAssistantSurface.Prompt],
            DiagnosticsUiOperatorAssistantSurface.ToolName,
            routeSessionIdOverride: DiagnosticsUiOperatorAssistantSurface.RouteSessionId,
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }
}

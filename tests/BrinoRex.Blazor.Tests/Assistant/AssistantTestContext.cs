using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Providers;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Core.Services;
using BrinoRex.Stubs.Model;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.Assistant;

/// <summary>
/// bunit context for the assistant controls: the library's localizer, loose JS interop, and (on
/// request) the library's rewrite service over one chat provider whose harness is MeaiChatHarness
/// over the model stand-in.
/// </summary>
public abstract class AssistantTestContext : BunitContext, IAsyncLifetime
{
    // Some services (the browser dictation service) only dispose asynchronously.
    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;

    async Task IAsyncLifetime.DisposeAsync() => await DisposeAsync();

    protected AssistantTestContext()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddScoped<IBrinoRexLocalizer>(_ => new BrinoRexLocalizer());
        BlazorLocaleExtensions.AddBlazorLocales();
    }

    protected void AddModelStandIn()
    {
        Services.AddSingleton<IAiConfigService>(new StandInConfig());
        Services.AddSingleton<ChatHarnessFactory>((context, dispatcher) =>
            new MeaiChatHarness(context.ProviderId!, new ToolCallingChatClient(), dispatcher, context.Model, context.HarnessId));
        Services.AddScoped<IAgentBackendFactory, AgentBackendFactory>();
        Services.AddScoped<IAiTextRewriteService, AgentBackendAiTextRewriteService>();
    }

    private sealed class StandInConfig : IAiConfigService
    {
        public IReadOnlyList<AiProviderSettings> Providers { get; } = [new("stand-in", "Model stand-in")];

        public string? PrimaryProviderId => "stand-in";
    }
}

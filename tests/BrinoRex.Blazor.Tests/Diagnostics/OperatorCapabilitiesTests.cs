using System.Text.Json.Nodes;
using Xunit;
using Bunit;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Core.Services.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Providers;
using BrinoRex.Core.Services;
using BrinoRex.Stubs.Model;

namespace BrinoRex.Blazor.Tests.Diagnostics;

public class OperatorCapabilitiesTests
{
    private sealed class Screen : IInteractionMapService, IVirtualInputService
    {
        public List<VirtualInputActionRequest> Actions { get; } = [];

        public Task<InteractionMapResult> GetMapAsync(InteractionMapRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult(new InteractionMapResult(true, new InteractionPageInfo("/orders", "Orders"), [], [], [],
                [
                    new InteractionControlInfo("Save order", Role: "button", Selector: "#save"),
                    new InteractionControlInfo("Customer", Role: "textbox", Selector: "#customer"),
                ],
                [new InteractionStaticPageInfo("/orders", "Orders")]));

        public Task<VirtualInputCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default)
            => Task.FromResult(new VirtualInputCapabilities(true, [], ["selector"], false));

        public Task<VirtualInputActionResult> ExecuteAsync(VirtualInputActionRequest request, CancellationToken cancellationToken = default)
        {
            Actions.Add(request);
            return Task.FromResult(new VirtualInputActionResult(true, request.TypeOrDefault(), request.Target?.KindOrDefault()));
        }

        public async Task<VirtualInputSequenceResult> ExecuteSequenceAsync(VirtualInputSequenceRequest request, CancellationToken cancellationToken = default)
        {
            var results = new List<VirtualInputActionResult>();
            foreach (var action in request.Actions)
                results.Add(await ExecuteAsync(action, cancellationToken));
            return new VirtualInputSequenceResult(true, results);
        }

        public Task<VirtualInputTargetsResult> ListTargetsAsync(VirtualInputTargetsRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult(new VirtualInputTargetsResult(true, []));
    }

    /// <summary>The operator as the library joins it: its capability module in the registry, seen through the operator surface.</summary>
    private static (IBrinoRexToolExecutor Surface, Screen Screen) Operator(BunitContext ctx, DiagnosticsOperationAuditService audit, string task)
    {
        var screen = new Screen();
        ctx.Services.AddSingleton<IDiagnosticsOperationAuditService>(audit);
        ctx.Services.AddScoped(_ => new DiagnosticsUiOperatorCapabilities(screen, screen, operationAudit: audit));
        ctx.Services.AddBrinoRexAgentCapabilities();
        new DiagnosticsUiOperatorCapabilityRootInitializer(ctx.Services.GetRequiredService<IBrinoRexAgentCapabilityRegistry>()).InitializeAsync();
        var tools = ctx.Services.GetRequiredService<BrinoRexCapabilityToolSurface>();
        Assert.True(DiagnosticsUiOperatorAssistantSurface.TryCreate(task, tools, tools, planCompleter: null, out var surface, out var error), error);
        return ((IBrinoRexToolExecutor)surface!, screen);
    }

    [Fact]
    public async Task Operator_plays_the_planned_input_on_the_page_and_the_audit_shows_it()
    {
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddScoped<IBrinoRexLocalizer>(_ => new BrinoRexLocalizer());
        var audit = new DiagnosticsOperationAuditService();
        var (surface, screen) = Operator(ctx, audit, "Save the order for Ada");

        var result = await surface.ExecuteAsync(new BrinoRexToolCall("1", DiagnosticsUiOperatorAssistantSurface.ToolName, new JsonObject
        {
            ["operationKind"] = "virtualInput",
            ["targetRoute"] = "/orders",
            ["planJson"] = """{"actions":[{"type":"type","target":{"selector":"#customer"},"text":"Ada"},{"type":"click","target":{"selector":"#save"}}]}""",
        }));

        Assert.True(result.Data!["succeeded"]!.GetValue<bool>(), result.Data.ToJsonString());
        Assert.Equal(["type", "click"], screen.Actions.Select(a => a.TypeOrDefault()));
        Assert.Equal("Ada", screen.Actions[0].Text);
        Assert.Equal(["type", "click"], Assert.Single(audit.GetSnapshot().Records).Steps.Select(s => s.ActionType));
        var bar = ctx.Render<SxDiagnosticsOperationMessageBar>();
        Assert.Equal("succeeded", bar.Find("section.sx-ai-operation-message-bar").GetAttribute("data-ai-operation-status"));
    }

    [Fact]
    public async Task A_plan_aiming_at_a_control_the_page_lacks_is_refused_before_any_input()
    {
        using var ctx = new BunitContext();
        var audit = new DiagnosticsOperationAuditService();
        var (surface, screen) = Operator(ctx, audit, "Delete everything");

        var result = await surface.ExecuteAsync(new BrinoRexToolCall("1", DiagnosticsUiOperatorAssistantSurface.ToolName, new JsonObject
        {
            ["operationKind"] = "virtualInput",
            ["targetRoute"] = "/orders",
            ["planJson"] = """{"actions":[{"type":"click","target":{"selector":"#delete-all"}}]}""",
        }));

        Assert.False(result.Data!["succeeded"]!.GetValue<bool>());
        Assert.Equal("target-not-on-page", result.Data["errorCode"]!.GetValue<string>());
        Assert.Empty(screen.Actions);
        Assert.Equal("failed", Assert.Single(audit.GetSnapshot().Records).Status);
    }
    private sealed class PlannerConfig : IAiConfigService
    {
        public IReadOnlyList<AiProviderSettings> Providers { get; } = [new AiProviderSettings("planner", "Planner stand-in")];

        public string? PrimaryProviderId => "planner";
    }

    [Fact]
    public async Task Without_a_plan_the_model_plans_from_the_page_controls_and_the_input_runs()
    {
        var services = new ServiceCollection()
            .AddSingleton<IAiConfigService, PlannerConfig>()
            .AddSingleton<ChatHarnessFactory>((context, dispatcher) => new MeaiChatHarness(context.ProviderId!, new UiPlannerChatClient(), dispatcher, context.Model, context.HarnessId))
            .AddScoped<IAgentBackendFactory, AgentBackendFactory>()
            .BuildServiceProvider().CreateScope().ServiceProvider;
        var screen = new Screen();
        var audit = new DiagnosticsOperationAuditService();
        var planner = new ModelDiagnosticsUiPlanCompleter(services.GetRequiredService<IAgentBackendFactory>(), routePolicy: BrinoRexRoutePolicy.Adjusting);
        var operatorCapabilities = new DiagnosticsUiOperatorCapabilities(screen, screen, null, null, audit, null, planner);

        var result = await operatorCapabilities.RunDiagnosticsUiTaskAsync("Type \"Ada\" as the orders customer", operationKind: "virtualInput");

        Assert.True(result["succeeded"]!.GetValue<bool>(), result.ToJsonString());
        Assert.Equal("/orders", result["targetRoute"]!.GetValue<string>());
        var typed = Assert.Single(screen.Actions);
        Assert.Equal(("type", "#customer", "Ada"), (typed.TypeOrDefault(), typed.Target!.Selector, typed.Text));
        Assert.Equal("succeeded", Assert.Single(audit.GetSnapshot().Records).Status);
    }
}

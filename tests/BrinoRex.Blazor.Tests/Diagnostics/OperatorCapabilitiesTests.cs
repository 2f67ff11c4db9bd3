/*
 * Tests the diagnostics UI operator assembled the way DI registrations join it. A
 * DiagnosticsUiOperatorCapabilities module is registered through the root initializer into the
 * capability registry. The module is then exposed by BrinoRexCapabilityToolSurface and wrapped by
 * DiagnosticsUiOperatorAssistantSurface. Explicit plans are played on an OrdersScreen, and each
 * run is recorded in the operation audit that the message bar reads. Another test uses the full
 * host registration, where a keyed planner chat client turns a plain task into input. That input
 * goes through a mocked sx-virtual-input.js module. A final test checks that the workspace
 * registration exposes the operator tool and that the assistant refuses a blank task.
 */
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
using BrinoRex.Blazor.AspNetCore;
using Microsoft.Extensions.AI;

namespace BrinoRex.Blazor.Tests.Diagnostics;

public class OperatorCapabilitiesTests
{
    /// <summary>The operator as the library joins it: its capability module in the registry, seen through the operator surface.</summary>
    private static (IBrinoRexToolExecutor Surface, OrdersScreen Screen) Operator(BunitContext ctx, DiagnosticsOperationAuditService audit, string task)
    {
        // One OrdersScreen fills both constructor roles, so actions the plan plays are recorded on
        // the same object the test inspects.
        var screen = new OrdersScreen();
        // The audit is registered as a singleton so the operator and the message bar rendered
        // later share it.
        ctx.Services.AddSingleton<IDiagnosticsOperationAuditService>(audit);
        ctx.Services.AddScoped(_ => new DiagnosticsUiOperatorCapabilities(screen, screen, operationAudit: audit));
        ctx.Services.AddBrinoRexAgentCapabilities();
        new DiagnosticsUiOperatorCapabilityRootInitializer(ctx.Services.GetRequiredService<IBrinoRexAgentCapabilityRegistry>()).InitializeAsync();
        var tools = ctx.Services.GetRequiredService<BrinoRexCapabilityToolSurface>();
        // If TryCreate fails, its error message becomes the assertion's failure text.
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

        // The call names the operator tool with an explicit plan: type "Ada" into #customer, then
        // click #save.
        var result = await surface.ExecuteAsync(new BrinoRexToolCall("1", DiagnosticsUiOperatorAssistantSurface.ToolName, new JsonObject
        {
            ["operationKind"] = "virtualInput",
            ["targetRoute"] = "/orders",
            ["planJson"] = """{"actions":[{"type":"type","target":{"selector":"#customer"},"text":"Ada"},{"type":"click","target":{"selector":"#save"}}]}""",
        }));

        // The whole result JSON is the failure text, so a failed run shows its error details.
        Assert.True(result.Data!["succeeded"]!.GetValue<bool>(), result.Data.ToJsonString());
        // Both actions reached the screen in plan order.
        Assert.Equal(["type", "click"], screen.Actions.Select(a => a.TypeOrDefault()));
        Assert.Equal("Ada", screen.Actions[0].Text);
        // The audit record lists the same steps the screen received.
        Assert.Equal(["type", "click"], Assert.Single(audit.GetSnapshot().Records).Steps.Select(s => s.ActionType));
        var bar = ctx.Render<SxDiagnosticsOperationMessageBar>();
        Assert.Equal("succeeded", bar.Find("section.sx-ai-operation-message-bar").GetAttribute("data-ai-operation-status"));
    }

    [Fact]
    public async Task A_plan_aiming_at_a_control_the_page_lacks_is_refused_before_any_input()
    {
        // This context keeps bunit's default strict JS mode and registers no localizer, so the
        // refusal must come before any page work.
        using var ctx = new BunitContext();
        var audit = new DiagnosticsOperationAuditService();
        var (surface, screen) = Operator(ctx, audit, "Delete everything");

        // The plan aims at #delete-all, a selector this test expects the screen not to offer.
        var result = await surface.ExecuteAsync(new BrinoRexToolCall("1", DiagnosticsUiOperatorAssistantSurface.ToolName, new JsonObject
        {
            ["operationKind"] = "virtualInput",
            ["targetRoute"] = "/orders",
            ["planJson"] = """{"actions":[{"type":"click","target":{"selector":"#delete-all"}}]}""",
        }));

        Assert.False(result.Data!["succeeded"]!.GetValue<bool>());
        Assert.Equal("target-not-on-page", result.Data["errorCode"]!.GetValue<string>());
        Assert.Empty(screen.Actions);
        // The refused run is still audited, with status failed.
        Assert.Equal("failed", Assert.Single(audit.GetSnapshot().Records).Status);
    }
    [Fact]
    public async Task Without_a_plan_the_planner_the_host_joins_picks_the_page_from_the_route_catalog_and_types_into_its_field()
    {
        // Registered as the example host does: the assistant's model, and the planning stand-in as the operator's planner.
        await using var ctx = new BunitContext();
        // The default IChatClient serves the assistant, and a keyed IChatClient under
        // UiPlannerProviderId serves as the planner. DiagnosticsPlannerProviderId points the
        // assistant at that keyed client, and only /orders is put in the route catalog.
        ctx.Services.AddNextDesignSystemWithAspNetCore()
            .AddSingleton<IChatClient, ToolCallingChatClient>()
            .AddKeyedSingleton<IChatClient, UiPlannerChatClient>(StandInModelSettings.UiPlannerProviderId)
            .AddSingleton<IAiConfigService, StandInModelSettings>()
            .AddBrinoRexAgentWorkspace()
            .AddBrinoRexAssistant(options => options.DiagnosticsPlannerProviderId = StandInModelSettings.UiPlannerProviderId)
            .AddBrinoRexAgentNavigablePage("/orders", "Orders");
        // The open /orders page as the browser module reads it, and the input it plays.
        var page = ctx.JSInterop.SetupModule("./_content/BrinoRex.Blazor/js/sx-virtual-input.js");
        // The map reports /orders with one textbox, #customer, that accepts type and click
        // actions.
        page.Setup<InteractionMapResult>("getInteractionMap", _ => true).SetResult(new InteractionMapResult(true, new InteractionPageInfo("/orders"), [], [], [],
            [new InteractionControlInfo("Customer", Role: "textbox", Selector: "#customer", Actions: ["type", "click"])], []));
        // executeSequence reports success with no per-action results, so the test then reads the
        // actions from the recorded invocation.
        page.Setup<VirtualInputSequenceResult>("executeSequence", _ => true).SetResult(new VirtualInputSequenceResult(true, []));

        // Only a plain-language task is given, with no plan and no route.
        var result = await ctx.Services.GetRequiredService<DiagnosticsUiOperatorCapabilities>().RunDiagnosticsUiTaskAsync("Type \"Ada\" as the orders customer");

        Assert.True(result["succeeded"]!.GetValue<bool>(), result.ToJsonString());
        // The route chosen is /orders, the only page in the catalog.
        Assert.Equal("/orders", result["targetRoute"]!.GetValue<string>());
        // The argument sent to executeSequence is a VirtualInputSequenceRequest holding exactly
        // one action.
        var typed = Assert.Single(((VirtualInputSequenceRequest)page.VerifyInvoke("executeSequence").Arguments[0]!).Actions);
        Assert.Equal(("type", "#customer", "Ada"), (typed.TypeOrDefault(), typed.Target!.Selector, typed.Text));
        Assert.Equal("succeeded", Assert.Single(ctx.Services.GetRequiredService<IDiagnosticsOperationAuditService>().GetSnapshot().Records).Status);
    }
    [Fact]
    public async Task The_workspace_registration_offers_the_operator_and_the_diagnostics_assistant_refuses_a_blank_task()
    {
        using var ctx = new BunitContext();
        ctx.Services.AddNextDesignSystemWithAspNetCore().AddBrinoRexAgentWorkspace().AddBrinoRexAssistant();
        // Every ISxAppRootInitializer runs first, as it would at app start, so the capability
        // modules are registered before the tool lookup.
        foreach (var initializer in ctx.Services.GetServices<ISxAppRootInitializer>())
            await initializer.InitializeAsync();

        Assert.NotNull(ctx.Services.GetRequiredService<IBrinoRexToolRegistry>().Find(DiagnosticsUiOperatorAssistantSurface.ToolName));
        // A whitespace-only task is not submitted, and the assistant returns an error message
        // instead.
        var refused = await ctx.Services.GetRequiredService<IDiagnosticsAssistantService>().RunUiTaskAsync(" ");
        Assert.False(refused.Submitted);
        Assert.Equal("A task is required.", refused.Error);
    }
}

/*
 * Tests drive the primitive diagnostics surface only through its tool calls, against an
 * OrdersScreen. The first test queries the operable graph for the save button, clicks it by node
 * id, reports success and finalizes, then checks that the audit record for the task ended as
 * succeeded. The second test checks three calls that must fail without sending any input: an
 * unknown node, an outcome claim without evidence, and a tool the surface does not expose. Host
 * shares one screen and one audit service with the surface, so each test can see both what reached
 * the page and what was audited.
 */
using System.Text.Json.Nodes;
using Xunit;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Services.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Blazor.Tests.Diagnostics;

public class PrimitiveSurfaceTests
{
    /// <summary>The host as the library joins it: the virtual-input capability module in the capability registry.</summary>
    private static (IBrinoRexToolRegistry Tools, OrdersScreen Screen, DiagnosticsOperationAuditService Audit) Host()
    {
        var screen = new OrdersScreen();
        var audit = new DiagnosticsOperationAuditService();
        // A factory registration makes the capability module use this test's screen and audit
        // instances; the screen fills two of its parameters.
        var services = new ServiceCollection()
            .AddScoped(_ => new VirtualInputAgentCapabilities(screen, new VirtualInputSequenceStore(), screen, operationAudit: audit))
            .AddBrinoRexAgentCapabilities()
            .BuildServiceProvider()
            .CreateScope().ServiceProvider;
        // Registers the virtual-input module into the capability registry from the same scope,
        // before the tool registry is resolved from it.
        new VirtualInputAgentCapabilityRootInitializer(services.GetRequiredService<IBrinoRexAgentCapabilityRegistry>()).InitializeAsync();
        return (services.GetRequiredService<IBrinoRexToolRegistry>(), screen, audit);
    }

    [Fact]
    public async Task Surface_finds_a_control_clicks_it_and_the_verified_outcome_completes_the_audit()
    {
        var (tools, screen, audit) = Host();
        // Create returns a nullable surface, and the ! asserts it is built. The same object is
        // then used both as tool executor and as outcome source.
        var surface = PrimitiveDiagnosticsAssistantSurface.Create(tools, new DiagnosticsAdvisoryLogService(), operationAudit: audit)!;
        var executor = (IBrinoRexToolExecutor)surface;
        var outcome = (IPrimitiveDiagnosticsTaskOutcomeSource)surface;

        var found = await executor.ExecuteAsync(new BrinoRexToolCall("1", "query-operable-graph", new JsonObject { ["query"] = "save", ["role"] = "button" }));
        Assert.True(found.Succeeded, found.Error);
        // The node id for the click call comes from the query result, by picking the node named
        // "Save order".
        var save = found.Data!["nodes"]!.AsArray().OfType<JsonObject>().First(n => n["name"]?.GetValue<string>() == "Save order");

        var clicked = await executor.ExecuteAsync(new BrinoRexToolCall("2", "execute-operable-action", new JsonObject { ["nodeId"] = save["nodeId"]!.GetValue<string>(), ["action"] = "click" }));
        Assert.True(clicked.Succeeded, clicked.Error);
        // Exactly one input reached the screen, and its selector is the button's. This shows the
        // node id was resolved back to #save.
        Assert.Equal("#save", Assert.Single(screen.Actions).Target!.Selector);

        var claim = await executor.ExecuteAsync(new BrinoRexToolCall("3", "report-task-outcome", new JsonObject { ["outcome"] = "success", ["summary"] = "Saved", ["analysis"] = "The order shows saved." }));
        Assert.True(claim.Succeeded, claim.Error);
        // The claim only becomes TaskOutcome after finalizing. The audit record checked is the one
        // whose id the surface exposes.
        await outcome.FinalizeTaskOutcomeAsync();

        Assert.Equal("completed", outcome.TaskOutcome!.Status);
        var record = Assert.Single(audit.GetSnapshot().Records, r => r.Id == outcome.TaskOperationRecordId);
        Assert.Equal("succeeded", record.Status);
    }

    [Fact]
    public async Task Unknown_nodes_fail_and_a_completion_without_evidence_is_refused()
    {
        var (tools, screen, audit) = Host();
        var executor = (IBrinoRexToolExecutor)PrimitiveDiagnosticsAssistantSurface.Create(tools, new DiagnosticsAdvisoryLogService(), operationAudit: audit)!;

        var missing = await executor.ExecuteAsync(new BrinoRexToolCall("1", "execute-operable-action", new JsonObject { ["nodeId"] = "control:nowhere", ["action"] = "click" }));
        // Unlike the passing claim, this one uses "status" rather than "outcome" and carries no
        // analysis, and it follows a click that failed.
        var claim = await executor.ExecuteAsync(new BrinoRexToolCall("2", "report-task-outcome", new JsonObject { ["status"] = "completed", ["summary"] = "Saved" }));
        var hidden = await executor.ExecuteAsync(new BrinoRexToolCall("3", "execute-virtual-input-action", new JsonObject { ["json"] = "{}" }));

        Assert.False(missing.Succeeded);
        Assert.False(claim.Succeeded);
        // The raw virtual-input tool is not offered by this surface, so the call is rejected by
        // name.
        Assert.Equal("ToolNotFound", hidden.ErrorCode);
        // None of the three calls sent input to the page.
        Assert.Empty(screen.Actions);
    }
}

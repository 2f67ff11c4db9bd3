/*
 * Runs DiagnosticsUiOperatorAssistantSurface end to end. MeaiChatHarness and ToolCallingChatClient
 * send a model tool call through DefaultBrinoRexToolDispatcher. The surface sits between the model
 * and OperatorTool, which records the arguments it receives and plays a fixed click-then-type
 * plan. The plan goes through real VirtualInputAgentCapabilities over RecordingInput, where every
 * action succeeds. The first test checks the arguments the surface forwards, its wrapped result,
 * and the audit steps shown by the message bar. The second checks that the surface cannot be
 * created without the operator tool, and that it refuses calls to any tool it does not offer.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using Bunit;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Providers;
using BrinoRex.AI.Runtime;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Core.Services.Diagnostics;
using BrinoRex.Stubs.Model;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Blazor.Tests.Diagnostics;

public class OperatorSurfaceTests
{
    /// <summary>
    /// Records what the surface lets through to the run-diagnostics-ui-task tool, and runs a
    /// click-and-type sequence on the route it is sent through the real virtual-input capability.
    /// </summary>
    private sealed class OperatorTool(VirtualInputAgentCapabilities virtualInput) : IBrinoRexToolRegistry, IBrinoRexToolExecutor
    {
        /// <summary>
        /// Holds the arguments of every call that reached the operator, in order; an empty list
        /// proves the surface blocked a call.
        /// </summary>
        public List<JsonObject> Calls { get; } = [];

        /// <summary>
        /// The schema advertises a selector property, yet the first test expects the surface to
        /// drop any selector the model sends.
        /// </summary>
        private static readonly BrinoRexToolDefinition Definition = new(
            DiagnosticsUiOperatorAssistantSurface.ToolName,
            "Run an app-owned UI task.",
            JsonDocument.Parse("""{"type":"object","properties":{"operationKind":{"type":"string"},"targetRoute":{"type":"string"},"selector":{"type":"string"}}}""").RootElement);

        public IReadOnlyList<BrinoRexToolDefinition> GetTools(BrinoRexAgentTurnInput input) => [Definition];

        /// <summary>
        /// Only the operator tool's exact name is found, so this registry offers nothing else.
        /// </summary>
        public BrinoRexToolDefinition? Find(string toolName) => toolName == Definition.Name ? Definition : null;

        public async ValueTask<BrinoRexToolResult> ExecuteAsync(BrinoRexToolCall call, CancellationToken cancellationToken = default)
        {
            Calls.Add(call.Arguments!);
            var route = call.Arguments!["targetRoute"]?.GetValue<string>();
            var task = call.Arguments["task"]?.GetValue<string>();
            // The plan clicks the link whose href equals the forwarded route, then types the
            // forwarded task text into #note.
            var plan = new JsonObject
            {
                ["actions"] = new JsonArray(
                    new JsonObject { ["type"] = "click", ["target"] = new JsonObject { ["selector"] = $"a[href='{route}']" } },
                    new JsonObject { ["type"] = "type", ["target"] = new JsonObject { ["selector"] = "#note" }, ["text"] = task }),
            };
            // The real capability plays the plan and, when it was built with an audit, records the
            // run there.
            var result = await virtualInput.ExecuteVirtualInputSequenceAsync(plan.ToJsonString(), cancellationToken: cancellationToken);
            // Succeeded comes from the played sequence, and Data reports how many action results
            // came back.
            return new BrinoRexToolResult(call.Id, call.ToolName, result.Succeeded) { Data = new JsonObject { ["steps"] = result.Results.Count } };
        }
    }

    private sealed class RecordingInput : IVirtualInputService
    {
        public Task<VirtualInputCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default)
            => new NullVirtualInputService().GetCapabilitiesAsync(cancellationToken);

        /// <summary>
        /// Each action succeeds and echoes back its type and target kind; no browser is involved.
        /// </summary>
        public Task<VirtualInputActionResult> ExecuteAsync(VirtualInputActionRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult(new VirtualInputActionResult(true, request.TypeOrDefault(), request.Target?.KindOrDefault()));

        /// <summary>
        /// Actions run one at a time through ExecuteAsync, and the sequence as a whole always
        /// reports success.
        /// </summary>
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

    [Fact]
    public async Task Model_runs_a_ui_task_through_the_operator_surface_and_the_message_bar_shows_it()
    {
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddScoped<IBrinoRexLocalizer>(_ => new BrinoRexLocalizer());
        var audit = new DiagnosticsOperationAuditService();
        ctx.Services.AddSingleton<IDiagnosticsOperationAuditService>(audit);
        // The audit is passed to the capabilities, so the played sequence shows up in the message
        // bar rendered later.
        var tool = new OperatorTool(new VirtualInputAgentCapabilities(new RecordingInput(), new VirtualInputSequenceStore(), operationAudit: audit));
        const string task = "Open orders and note Ada";

        // OperatorTool serves as both the registry and the executor that the surface wraps.
        Assert.True(DiagnosticsUiOperatorAssistantSurface.TryCreate(task, tool, tool, planCompleter: null, out var surface, out var error));
        Assert.Null(error);
        // The dispatcher lists and runs tools only through the surface, never through OperatorTool
        // directly.
        var dispatcher = new DefaultBrinoRexToolDispatcher(surface!, (IBrinoRexToolExecutor)surface!, permissionPolicy: new DefaultBrinoRexAgentPermissionPolicy());
        var harness = new MeaiChatHarness("stand-in", new ToolCallingChatClient(), dispatcher);
        // The user message spells out a call to the operator tool with its arguments, including a
        // selector.
        var message = new BrinoRexAgentMessage(BrinoRexAgentRole.User, "use run-diagnostics-ui-task operationKind=virtualInput targetRoute=/orders selector=#evil");
        var input = new BrinoRexAgentTurnInput("session", message);
        // The prepared turn offers the model only the tools the dispatcher lists from the surface.
        var turn = new BrinoRexPreparedAgentTurn(input.TurnId, input, "Operate the app.", [message], dispatcher.GetTools(input));
        var events = new List<BrinoRexAgentEvent>();
        await foreach (var e in harness.RunAsync(turn))
            events.Add(e);

        var completed = Assert.Single(events.OfType<BrinoRexAgentToolCallCompletedEvent>());
        Assert.True(completed.Result.Succeeded);
        // The surface wraps the operator's outcome as operatorSucceeded in its own result data.
        Assert.True(completed.Result.Data!["operatorSucceeded"]!.GetValue<bool>());
        var sent = Assert.Single(tool.Calls);
        // The surface adds the task text and visual=true, keeps targetRoute, and leaves out the
        // selector the model supplied.
        Assert.Equal(task, sent["task"]!.GetValue<string>());
        Assert.True(sent["visual"]!.GetValue<bool>());
        Assert.Equal("/orders", sent["targetRoute"]!.GetValue<string>());
        Assert.False(sent.ContainsKey("selector"));

        var bar = ctx.Render<SxDiagnosticsOperationMessageBar>();
        var section = bar.Find("section.sx-ai-operation-message-bar");
        Assert.Equal("succeeded", section.GetAttribute("data-ai-operation-status"));
        // The audit shows the click and type steps in the order the plan played them.
        Assert.Equal(["click", "type"], Assert.Single(audit.GetSnapshot().Records).Steps.Select(s => s.ActionType));
    }

    [Fact]
    public async Task Surface_is_refused_without_the_operator_tool_and_refuses_tools_it_does_not_offer()
    {
        // No audit here, since this test checks only refusals.
        var tool = new OperatorTool(new VirtualInputAgentCapabilities(new RecordingInput(), new VirtualInputSequenceStore()));

        // A registry without the operator tool makes TryCreate fail, with a null surface and an
        // error mentioning "unavailable".
        Assert.False(DiagnosticsUiOperatorAssistantSurface.TryCreate("task", new EmptyRegistry(), tool, null, out var none, out var error));
        Assert.Null(none);
        Assert.Contains("unavailable", error);

        Assert.True(DiagnosticsUiOperatorAssistantSurface.TryCreate("task", tool, tool, null, out var surface, out _));
        // A call to a tool the surface does not offer fails with ToolNotFound and never reaches
        // OperatorTool.
        var result = await ((IBrinoRexToolExecutor)surface!).ExecuteAsync(new BrinoRexToolCall("c1", "navigate-to-page"));
        Assert.False(result.Succeeded);
        Assert.Equal("ToolNotFound", result.ErrorCode);
        Assert.Empty(tool.Calls);
    }

    /// <summary>
    /// This registry offers no tools at all, so it lacks the operator tool.
    /// </summary>
    private sealed class EmptyRegistry : IBrinoRexToolRegistry
    {
        public IReadOnlyList<BrinoRexToolDefinition> GetTools(BrinoRexAgentTurnInput input) => [];

        public BrinoRexToolDefinition? Find(string toolName) => null;
    }
}

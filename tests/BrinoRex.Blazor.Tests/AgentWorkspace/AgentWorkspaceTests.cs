/*
 * Covers the agent workspace at two levels. Rendered components (run monitor, mission header,
 * review queue) run in a bUnit context with a localizer and time service. Presentation models
 * (mission, review queue, team, capability explorer) are initialized directly over a plain service
 * provider. Two hand-written services replace the runtime: an orchestrator whose runs and per-run
 * event lists each test fills in, and a workboard that records each accept, reject and resolve
 * call as text instead of changing its item. The approval tests use the in-memory pending approval
 * store, and the capability test uses the registry with a reflection provider over the theme
 * capabilities.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Bunit;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime;
using BrinoRex.AI.Runtime.Agents;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.AgentWorkspace;

public class AgentWorkspaceTests
{
    /// <summary>
    /// Never starts runs. ListRunsAsync filters by appId only when one is given, and ReplayAsync
    /// returns an empty list for run ids with no entry in Events.
    /// </summary>
    private sealed class Orchestrator : IBrinoRexAgentOrchestrator
    {
        public List<BrinoRexAgentRun> Runs { get; } = new();
        /// <summary>
        /// Keyed by run id; tests fill it to control what each replay returns.
        /// </summary>
        public Dictionary<string, IReadOnlyList<BrinoRexAgentEvent>> Events { get; } = new();
        public event Action<BrinoRexAgentRun>? RunCompleted { add { } remove { } }
        public Task<IReadOnlyList<BrinoRexAgentRun>> ListRunsAsync(string? appId, CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<BrinoRexAgentRun>>(Runs.Where(r => appId is null || r.AppId == appId).ToList());
        public Task<BrinoRexAgentRun?> GetRunAsync(string runId, CancellationToken cancellationToken = default)
            => Task.FromResult(Runs.FirstOrDefault(r => r.RunId == runId));
        public Task<IReadOnlyList<BrinoRexAgentEvent>> ReplayAsync(string runId, CancellationToken cancellationToken = default)
            => Task.FromResult(Events.GetValueOrDefault(runId) ?? Array.Empty<BrinoRexAgentEvent>());
        public Task<IBrinoRexAgentRunHandle> StartRunAsync(BrinoRexAgentRunRequest request, CancellationToken cancellationToken = default)
            => throw new NotSupportedException("These tests only read runs.");
        public Task RecordAppActivityAsync(string runId, BrinoRexAgentAppActivityEvent activity, CancellationToken cancellationToken = default)
            => Task.CompletedTask;
    }

    private sealed class Workboard : IBrinoRexAgentWorkboard
    {
        /// <summary>
        /// Must be set before use, since GetAsync and ListAsync read it without a null check.
        /// </summary>
        public BrinoRexAgentWorkItem Item { get; set; } = null!;
        /// <summary>
        /// Each call is logged in a fixed text form, so a test can assert the exact order, ids and
        /// trimmed arguments that reached the board. For example, "reject w1: Cite the sources".
        /// </summary>
        public List<string> Calls { get; } = new();
        public event Action<BrinoRexAgentWorkItem>? Changed { add { } remove { } }
        public Task<BrinoRexAgentWorkItem?> GetAsync(string workItemId, CancellationToken cancellationToken = default)
            => Task.FromResult<BrinoRexAgentWorkItem?>(Item.WorkItemId == workItemId ? Item : null);
        public Task<IReadOnlyList<BrinoRexAgentWorkItem>> ListAsync(BrinoRexWorkItemStatus? status = null, CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<BrinoRexAgentWorkItem>>(status is null || Item.Status == status ? [Item] : []);
        public Task AcceptAsync(string workItemId, string? evidence = null, CancellationToken cancellationToken = default)
        {
            Calls.Add("accept " + workItemId);
            return Task.CompletedTask;
        }
        public Task RejectAsync(string workItemId, string reason, CancellationToken cancellationToken = default)
        {
            Calls.Add($"reject {workItemId}: {reason}");
            return Task.CompletedTask;
        }
        public Task ResolveInterventionAsync(string workItemId, string interventionId, string resolution, CancellationToken cancellationToken = default)
        {
            Calls.Add($"resolve {interventionId}: {resolution}");
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Registers only the localizer and time service. Rendering tests add their own orchestrator or
    /// store, or pass them as parameters.
    /// </summary>
    private static BunitContext Context()
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddScoped<IBrinoRexLocalizer>(_ => new BrinoRexLocalizer());
        ctx.Services.AddScoped<SxFriendlyTimeService>();
        return ctx;
    }

    [Fact]
    public void Monitor_lists_the_runs_and_shows_the_selected_runs_events()
    {
        using var ctx = Context();
        var orchestrator = new Orchestrator();
        orchestrator.Runs.Add(new BrinoRexAgentRun("run-one-0001", "writer", BrinoRexAgentRunStatus.Completed) { AppId = "app", Name = "Draft the report" });
        orchestrator.Runs.Add(new BrinoRexAgentRun("run-two-0002", "writer", BrinoRexAgentRunStatus.Failed) { AppId = "app" });
        // A run from another app, which the monitor must leave out when its AppId is "app".
        orchestrator.Runs.Add(new BrinoRexAgentRun("other-app", "writer", BrinoRexAgentRunStatus.Running) { AppId = "other" });
        orchestrator.Events["run-one-0001"] =
        [
            new BrinoRexAgentMessageCompletedEvent("t1", new BrinoRexAgentMessage(BrinoRexAgentRole.User, "Write the summary")),
            new BrinoRexAgentToolCallStartedEvent("t1", new BrinoRexToolCall("c1", "read-file", new JsonObject { ["path"] = "a.txt" })),
            new BrinoRexAgentToolCallCompletedEvent("t1", new BrinoRexToolResult("c1", "read-file", true) { Summary = "3 lines" }),
            new BrinoRexAgentMessageCompletedEvent("t1", new BrinoRexAgentMessage(BrinoRexAgentRole.Assistant, "Here is the summary")),
        ];

        // The orchestrator is passed as a component parameter rather than resolved from services.
        var monitor = ctx.Render<SxAgentMonitor>(p => p.Add(m => m.Orchestrator, orchestrator).Add(m => m.AppId, "app"));

        var titles = monitor.FindAll(".sx-agent-monitor__item-title").Select(e => e.TextContent).ToList();
        // A run without a name or title shows the first 8 characters of its id.
        Assert.Equal(["Draft the report", "run-two-"], titles);
        // No run detail renders until a run is selected.
        Assert.Empty(monitor.FindAll(".sx-agent-run"));

        // The first item is the named run, and selecting it loads its four events into the detail
        // pane.
        monitor.FindAll("button.sx-agent-monitor__item")[0].Click();

        // The detail must show the user message, the tool name from the tool call, and the
        // assistant reply.
        monitor.WaitForAssertion(() =>
        {
            var detail = monitor.Find(".sx-agent-monitor__detail").TextContent;
            Assert.Contains("Write the summary", detail);
            Assert.Contains("read-file", detail);
            Assert.Contains("Here is the summary", detail);
        });
    }

    [Fact]
    public void Mission_header_shows_status_rework_round_and_open_question()
    {
        using var ctx = Context();
        var item = new BrinoRexAgentWorkItem("w1", "writer", "Summarise the quarter", DateTimeOffset.UtcNow)
        {
            Status = BrinoRexWorkItemStatus.AwaitingReview,
            ReviewStage = BrinoRexWorkItemReviewStage.HumanReview,
            ReworkRound = 2,
            Interventions = [new BrinoRexWorkItemIntervention("i1", BrinoRexWorkItemInterventionKind.Clarification, "Which quarter?", DateTimeOffset.UtcNow)],
        };

        var header = ctx.Render<SxAgentMissionHeader>(p => p.Add(h => h.Item, item));
        var L = ctx.Services.GetRequiredService<IBrinoRexLocalizer>();

        // Markup is the full rendered HTML, so each localized string only has to appear somewhere
        // in it.
        var text = header.Markup;
        Assert.Contains(L["AgentMission.Status.AwaitingReview"], text);
        Assert.Contains(L["AgentMission.Stage.HumanReview"], text);
        Assert.Contains(L["AgentMission.Rework", 2], text);
        Assert.Contains(L["AgentMission.NeedsInput"], text);
        Assert.Contains("Summarise the quarter", text);

        // Once the question is answered and the item accepted, neither the stage nor the open-question tag shows.
        var done = item with
        {
            Status = BrinoRexWorkItemStatus.Accepted,
            Interventions = [item.Interventions[0] with { Status = BrinoRexWorkItemInterventionStatus.Resolved, Resolution = "Q3" }],
        };
        // Rendering again with a new Item replaces the parameter. With the item Accepted and the
        // question resolved, both tags must be gone.
        header.Render(p => p.Add(h => h.Item, done));
        Assert.DoesNotContain(L["AgentMission.NeedsInput"], header.Markup);
        Assert.DoesNotContain(L["AgentMission.Stage.HumanReview"], header.Markup);
    }

    [Fact]
    public async Task Mission_model_rejects_only_with_a_reason_and_answers_interventions()
    {
        // Two run ids and one HumanFinal attempt; the model is expected to label the runs Initial
        // and Rework.
        var board = new Workboard
        {
            Item = new BrinoRexAgentWorkItem("w1", "writer", "Summarise", DateTimeOffset.UtcNow)
            {
                Status = BrinoRexWorkItemStatus.AwaitingReview,
                ReviewStage = BrinoRexWorkItemReviewStage.Human,
                RunIds = ["r1", "r2"],
                Attempts = [new BrinoRexWorkItemReviewAttempt(BrinoRexWorkItemReviewAttemptKind.HumanFinal, false, DateTimeOffset.UtcNow)],
            },
        };
        var services = new ServiceCollection()
            .AddSingleton<IBrinoRexAgentOrchestrator>(new Orchestrator())
            .AddSingleton<IBrinoRexAgentWorkboard>(board)
            .BuildServiceProvider();
        // The model is async-disposable and loads the item and its runs from the registered
        // services during InitializeAsync.
        await using var model = new SxAgentMissionViewModel { TargetWorkItemId = "w1" };
        await model.InitializeAsync(new SxPresentationModelContext(services));

        // The first run id is labelled Initial and the later one Rework. The latest, r2, is
        // selected by default.
        Assert.Equal([SxAgentMissionViewModel.MissionRunKind.Initial, SxAgentMissionViewModel.MissionRunKind.Rework], model.Runs.Select(r => r.Kind));
        Assert.Equal("r2", model.SelectedRunId);

        // A blank reason is a mistake the model checks: nothing reaches the workboard.
        model.SetRejectReason("   ");
        Assert.False(model.CanReject);
        // RejectAsync is called anyway, which proves the model guards a blank reason itself and
        // does not rely on a disabled button.
        await model.RejectAsync();
        Assert.Empty(board.Calls);

        // The padded reason and answer reach the board trimmed, as the call log shows.
        model.SetRejectReason("  Cite the sources  ");
        await model.RejectAsync();
        // The item has no intervention i9, but the model still forwards the answer, and this board
        // logs any id it receives.
        model.SetInterventionDraft("i9", " yes ");
        await model.ResolveInterventionAsync("i9");
        Assert.Equal(["reject w1: Cite the sources", "resolve i9: yes"], board.Calls);
    }

    [Fact]
    public async Task Review_queue_model_approves_and_denies_pending_tool_calls()
    {
        var store = new InMemoryBrinoRexPendingApprovalStore();
        // An empty JSON object serves as the tool's schema.
        var tool = new BrinoRexToolDefinition("delete-file", "Delete a file", JsonDocument.Parse("{}").RootElement);
        // Both calls belong to run-1 and wait in the store. Add returns the pending entry whose
        // ApprovalId the model acts on.
        var first = store.Add(new BrinoRexToolCall("c1", "delete-file", new JsonObject { ["path"] = "a.txt" }, new BrinoRexToolCallContext("run-1")), tool, "changes data");
        var second = store.Add(new BrinoRexToolCall("c2", "delete-file", new JsonObject { ["path"] = "b.txt" }, new BrinoRexToolCallContext("run-1")), tool, "changes data");
        var services = new ServiceCollection().AddSingleton<IBrinoRexPendingApprovalStore>(store).BuildServiceProvider();
        await using var model = new SxAgentReviewQueueModel();
        await model.InitializeAsync(new SxPresentationModelContext(services));
        Assert.Equal(2, model.PendingApprovals.Count);

        // Approving the first call removes it from the pending list.
        await model.ApproveAsync(first.ApprovalId);

        // Denying needs a reason; without one the approval stays pending.
        await model.DenyAsync(second.ApprovalId);
        Assert.Equal(second.ApprovalId, Assert.Single(model.PendingApprovals).ApprovalId);

        // Edited arguments must be a JSON object.
        model.ToggleEditArguments(second.ApprovalId);
        model.SetArgumentsDraft(second.ApprovalId, "[1]");
        Assert.False(model.IsArgumentsDraftValid(second.ApprovalId));

        // The reason is stored on the decision trimmed, as the last assertion shows.
        model.SetDenyReason(second.ApprovalId, " not that one ");
        await model.DenyAsync(second.ApprovalId);

        // With both decided, nothing is pending and no error is set. RecentlyDecided lists the
        // newest first, so the deny comes before the allow.
        Assert.Empty(model.PendingApprovals);
        Assert.Null(model.LastError);
        Assert.Equal([BrinoRexPermissionVerdict.Deny, BrinoRexPermissionVerdict.Allow], model.RecentlyDecided.Select(a => a.Decision!.Verdict));
        Assert.Equal("not that one", model.RecentlyDecided[0].Decision!.Reason);
    }

    [Fact]
    public async Task Team_model_builds_the_member_tree_and_the_team_timeline()
    {
        var start = DateTimeOffset.UtcNow;
        var orchestrator = new Orchestrator();
        // Members are added out of start order (m2 at +2s before m1 at +1s), so the expected
        // writer-then-researcher order shows the tree sorts members by StartedAt.
        orchestrator.Runs.Add(new BrinoRexAgentRun("lead", "planner", BrinoRexAgentRunStatus.Running) { StartedAt = start });
        orchestrator.Runs.Add(new BrinoRexAgentRun("m2", "researcher", BrinoRexAgentRunStatus.Completed) { ParentRunId = "lead", StartedAt = start.AddSeconds(2) });
        orchestrator.Runs.Add(new BrinoRexAgentRun("m1", "writer", BrinoRexAgentRunStatus.Running) { ParentRunId = "lead", StartedAt = start.AddSeconds(1) });
        // Only the "team" activity becomes a timeline entry, and its phase, agent id and round
        // come from the Data object. The "capability" activity is left out, as the single entry
        // shows.
        orchestrator.Events["lead"] =
        [
            new BrinoRexAgentAppActivityEvent("t1", "team", "member started") { Data = new JsonObject { ["phase"] = "delegated", ["agentId"] = "writer", ["round"] = 1 } },
            new BrinoRexAgentAppActivityEvent("t1", "capability", "set-mode ran"),
        ];
        var directory = new InMemoryBrinoRexAgentDirectory();
        // Only writer has a directory entry, so researcher's avatar is expected to be null.
        await directory.SaveAsync(new BrinoRexAgentDefinition { AgentId = "writer", Name = "Writer", AvatarEmoji = "✍" });
        var services = new ServiceCollection()
            .AddSingleton<IBrinoRexAgentOrchestrator>(orchestrator)
            .AddSingleton<IBrinoRexAgentDirectory>(directory)
            .BuildServiceProvider();
        await using var model = new SxAgentTeamViewModel { TargetParentRunId = "lead" };
        await model.InitializeAsync(new SxPresentationModelContext(services));

        // The lead and one member are still Running, and the model reports the team as live.
        Assert.True(model.IsLive);
        // Members are listed in the order they started, each with its agent's avatar when the directory has one.
        Assert.Equal(["writer", "researcher"], model.Root!.Children.Select(c => c.Run.AgentId));
        Assert.Equal(["✍", null], model.Root.Children.Select(c => c.AvatarEmoji));
        var entry = Assert.Single(model.Timeline);
        Assert.Equal(("delegated", "writer", 1), (entry.Phase, entry.AgentId, entry.Round));

        // A run id the orchestrator does not know leaves no tree.
        model.TargetParentRunId = "missing";
        await model.RefreshAsync();
        Assert.Null(model.Root);
    }

    [Fact]
    public async Task Team_model_reloads_a_member_that_finished_while_collapsed()
    {
        var orchestrator = new Orchestrator();
        orchestrator.Runs.Add(new BrinoRexAgentRun("lead", "planner", BrinoRexAgentRunStatus.Running));
        orchestrator.Runs.Add(new BrinoRexAgentRun("m1", "writer", BrinoRexAgentRunStatus.Running) { ParentRunId = "lead" });
        var services = new ServiceCollection().AddSingleton<IBrinoRexAgentOrchestrator>(orchestrator).BuildServiceProvider();
        await using var model = new SxAgentTeamViewModel { TargetParentRunId = "lead" };
        await model.InitializeAsync(new SxPresentationModelContext(services));

        // Expanded while running, collapsed, then the member finishes with its answer.
        await model.ToggleNodeAsync("m1");
        await model.ToggleNodeAsync("m1");
        // The run is swapped for a Completed copy and given a final reply, then RefreshAsync picks
        // up the new status.
        orchestrator.Runs[1] = orchestrator.Runs[1] with { Status = BrinoRexAgentRunStatus.Completed };
        orchestrator.Events["m1"] = [new BrinoRexAgentMessageCompletedEvent("t1", new BrinoRexAgentMessage(BrinoRexAgentRole.Assistant, "Done"))];
        await model.RefreshAsync();

        // Expanding again must fetch the replay anew, so the preview is "Done" rather than the
        // empty result loaded while m1 was running.
        await model.ToggleNodeAsync("m1");
        Assert.Equal("Done", model.GetFinalTextPreview("m1"));
    }

    [Fact]
    public async Task Capability_explorer_model_lists_the_registry_and_filters_by_query()
    {
        // ThemeAgentCapabilities is registered as scoped, so services are taken from a created
        // scope rather than the root provider.
        var services = new ServiceCollection()
            .AddSingleton<IThemeState>(new ThemeState())
            .AddScoped<ThemeAgentCapabilities>()
            .AddBrinoRexAgentCapabilities()
            .BuildServiceProvider()
            .CreateScope().ServiceProvider;
        // Registering a reflection provider over ThemeAgentCapabilities gives the registry
        // capabilities such as set-mode and set-font-scale.
        services.GetRequiredService<IBrinoRexAgentCapabilityRegistry>().Register(new ReflectionCapabilityProvider(
            typeof(ThemeAgentCapabilities), new BrinoRexAgentCapabilityActivation(true, null, typeof(ThemeAgentCapabilities))));
        await using var model = new SxAgentCapabilityExplorerModel();
        await model.InitializeAsync(new SxPresentationModelContext(services));

        // Groups hold the capabilities, so names are flattened across all groups before checking.
        var names = model.Groups.SelectMany(g => g.Capabilities).Select(c => c.Name).ToList();
        Assert.Contains("set-mode", names);
        Assert.Contains("set-font-scale", names);

        // The query "font" keeps set-font-scale and drops set-mode.
        model.SetQuery("font");
        Assert.Contains("set-font-scale", model.Groups.SelectMany(g => g.Capabilities).Select(c => c.Name));
        Assert.DoesNotContain("set-mode", model.Groups.SelectMany(g => g.Capabilities).Select(c => c.Name));

        // A query that matches nothing leaves no capabilities in any group.
        model.SetQuery("no such capability");
        Assert.Empty(model.Groups.SelectMany(g => g.Capabilities));
    }

    [Fact]
    public void Review_queue_approves_one_call_and_denies_another_only_with_a_reason()
    {
        using var ctx = Context();
        var store = new InMemoryBrinoRexPendingApprovalStore();
        var tool = new BrinoRexToolDefinition("delete-file", "Delete a file", JsonDocument.Parse("{}").RootElement);
        // Both calls are added with a null note; the queue must render them anyway.
        store.Add(new BrinoRexToolCall("c1", "delete-file", new JsonObject { ["path"] = "a.txt" }, new BrinoRexToolCallContext("run-1")), tool, null);
        store.Add(new BrinoRexToolCall("c2", "delete-file", new JsonObject { ["path"] = "b.txt" }, new BrinoRexToolCallContext("run-1")), tool, null);
        ctx.Services.AddSingleton<IBrinoRexPendingApprovalStore>(store);

        // ShowWorkboard false keeps the queue to tool approvals, and no workboard service is
        // registered for this render.
        var queue = ctx.Render<SxAgentReviewQueue>(p => p.Add(q => q.ShowWorkboard, false));
        queue.WaitForAssertion(() => Assert.Equal(2, queue.FindAll("button.sx-agent-review__approve").Count));

        // Approving the first call leaves one approve button, for the remaining call.
        queue.FindAll("button.sx-agent-review__approve")[0].Click();
        queue.WaitForAssertion(() => Assert.Single(queue.FindAll("button.sx-agent-review__approve")));

        // Deny stays disabled until a reason is typed.
        Assert.True(queue.Find("button.sx-agent-review__deny").HasAttribute("disabled"));
        // Only one reason input remains, for the second call; typing into it enables deny.
        queue.Find(".sx-agent-review__reason input").Input("wrong file");
        queue.Find("button.sx-agent-review__deny").Click();

        queue.WaitForAssertion(() => Assert.Empty(queue.FindAll("button.sx-agent-review__approve")));
        Assert.Empty(store.Pending);
        // The store is empty and both decisions, the approve and the deny, are listed as decided.
        Assert.Equal(2, queue.FindAll(".sx-agent-review__decided-item").Count);
    }
}

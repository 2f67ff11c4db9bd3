/*
 * Renders the mission view and the team view against two hand-written services. One is an
 * orchestrator that lists a fixed set of runs and replays each as a single assistant message
 * "output of <runId>". The other is a workboard that holds one item, replaces it on accept, reject
 * or answer, and raises Changed. Because the board really changes its item and notifies, the tests
 * can click through the UI and then check both the markup and the board's current item. Both are
 * registered as singleton instances, so the test and the components share them.
 */
using Bunit;
using BrinoRex.AI.Abstractions;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.AgentWorkspace;

public class AgentMissionTests
{
    /// <summary>
    /// Read-only orchestrator: StartRunAsync throws, RunCompleted is never raised, and
    /// ListRunsAsync ignores appId and returns every run.
    /// </summary>
    private sealed class Runs : IBrinoRexAgentOrchestrator
    {
        public List<BrinoRexAgentRun> All { get; } = new();
        public event Action<BrinoRexAgentRun>? RunCompleted { add { } remove { } }
        public Task<IReadOnlyList<BrinoRexAgentRun>> ListRunsAsync(string? appId = null, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<BrinoRexAgentRun>>(All);
        public Task<BrinoRexAgentRun?> GetRunAsync(string runId, CancellationToken cancellationToken = default) => Task.FromResult(All.FirstOrDefault(r => r.RunId == runId));
        /// <summary>
        /// Every run replays as one assistant message naming its id, which tells assertions which
        /// run is on screen.
        /// </summary>
        public Task<IReadOnlyList<BrinoRexAgentEvent>> ReplayAsync(string runId, CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<BrinoRexAgentEvent>>([new BrinoRexAgentMessageCompletedEvent("t", new BrinoRexAgentMessage(BrinoRexAgentRole.Assistant, "output of " + runId))]);
        public Task<IBrinoRexAgentRunHandle> StartRunAsync(BrinoRexAgentRunRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task RecordAppActivityAsync(string runId, BrinoRexAgentAppActivityEvent activity, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    /// <summary>A workboard whose accept and answer change the item, as a real board does.</summary>
    private sealed class Board(BrinoRexAgentWorkItem item) : IBrinoRexAgentWorkboard
    {
        /// <summary>
        /// Replaced on each change, never mutated, so the test can read the latest item after the
        /// UI has acted.
        /// </summary>
        public BrinoRexAgentWorkItem Item { get; private set; } = item;
        public event Action<BrinoRexAgentWorkItem>? Changed;
        public Task<BrinoRexAgentWorkItem?> GetAsync(string workItemId, CancellationToken cancellationToken = default) => Task.FromResult<BrinoRexAgentWorkItem?>(Item.WorkItemId == workItemId ? Item : null);
        public Task<IReadOnlyList<BrinoRexAgentWorkItem>> ListAsync(BrinoRexWorkItemStatus? status = null, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<BrinoRexAgentWorkItem>>([Item]);
        /// <summary>
        /// Accept sets Accepted and clears the review stage; the evidence argument is ignored.
        /// </summary>
        public Task AcceptAsync(string workItemId, string? evidence = null, CancellationToken cancellationToken = default)
            => Update(Item with { Status = BrinoRexWorkItemStatus.Accepted, ReviewStage = BrinoRexWorkItemReviewStage.None });
        public Task RejectAsync(string workItemId, string reason, CancellationToken cancellationToken = default)
            => Update(Item with { Status = BrinoRexWorkItemStatus.Rejected, ReviewNote = reason });
        /// <summary>
        /// Only the intervention with the matching id is marked Resolved with the answer; the
        /// others are copied unchanged.
        /// </summary>
        public Task ResolveInterventionAsync(string workItemId, string interventionId, string resolution, CancellationToken cancellationToken = default)
            => Update(Item with { Interventions = Item.Interventions.Select(i => i.InterventionId == interventionId ? i with { Status = BrinoRexWorkItemInterventionStatus.Resolved, Resolution = resolution } : i).ToList() });
        /// <summary>
        /// Stores the new item before raising Changed, so a handler that calls GetAsync sees the
        /// updated item.
        /// </summary>
        private Task Update(BrinoRexAgentWorkItem next)
        {
            Item = next;
            Changed?.Invoke(next);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Builds a context around the given workboard and orchestrator; the caller disposes it.
    /// </summary>
    private static BunitContext Context(Board board, Runs runs)
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddScoped<IBrinoRexLocalizer>(_ => new BrinoRexLocalizer());
        ctx.Services.AddScoped<SxFriendlyTimeService>();
        ctx.Services.AddSingleton<IBrinoRexAgentWorkboard>(board);
        ctx.Services.AddSingleton<IBrinoRexAgentOrchestrator>(runs);
        return ctx;
    }

    [Fact]
    public void Mission_view_answers_a_question_switches_runs_and_accepts_the_output()
    {
        var runs = new Runs();
        runs.All.Add(new BrinoRexAgentRun("r1", "writer", BrinoRexAgentRunStatus.Completed));
        runs.All.Add(new BrinoRexAgentRun("r2", "writer", BrinoRexAgentRunStatus.Completed));
        // Two runs, a decision with two options and output awaiting human review give every
        // section of the mission view something to show.
        var board = new Board(new BrinoRexAgentWorkItem("w1", "writer", "Summarise the quarter", DateTimeOffset.UtcNow)
        {
            Status = BrinoRexWorkItemStatus.AwaitingReview,
            ReviewStage = BrinoRexWorkItemReviewStage.HumanReview,
            Output = "Q3 went well",
            RunIds = ["r1", "r2"],
            Interventions = [new BrinoRexWorkItemIntervention("i1", BrinoRexWorkItemInterventionKind.Decision, "Which quarter?", DateTimeOffset.UtcNow) { Options = ["Q2", "Q3"] }],
        });
        using var ctx = Context(board, runs);
        var L = ctx.Services.GetRequiredService<IBrinoRexLocalizer>();

        var view = ctx.Render<SxAgentMissionView>(p => p.Add(v => v.WorkItemId, "w1"));

        // The latest run is shown; the timeline lists both runs, the first as the initial run.
        view.WaitForAssertion(() => Assert.Contains("output of r2", view.Find(".sx-agent-mission__run").TextContent));
        var tabs = view.FindAll(".sx-agent-mission-timeline [role=tab]");
        Assert.Equal(2, tabs.Count);
        Assert.Equal(L["AgentMission.Timeline.Initial"], tabs[0].TextContent.Trim());
        // Clicking the first tab switches the run panel to the replay of r1.
        tabs[0].Click();
        view.WaitForAssertion(() => Assert.Contains("output of r1", view.Find(".sx-agent-mission__run").TextContent));

        // The answer can't be sent empty; picking an option fills it.
        Assert.True(view.Find("button.sx-agent-intervention__resolve").HasAttribute("disabled"));
        // Index 1 is the option "Q3". Picking it fills the answer draft, which enables the resolve
        // button.
        view.FindAll("button.sx-agent-intervention__option")[1].Click();
        view.Find("button.sx-agent-intervention__resolve").Click();
        view.WaitForAssertion(() => Assert.Contains("Q3", view.Find(".sx-agent-intervention__resolution").TextContent));
        // The answer reached the board through ResolveInterventionAsync, not only the markup.
        Assert.Equal("Q3", board.Item.Interventions[0].Resolution);

        // Reject waits for a reason; accept goes through.
        Assert.True(view.Find("button.sx-agent-mission-review__reject").HasAttribute("disabled"));
        view.Find("button.sx-agent-mission-review__accept").Click();
        // After accept the board raises Changed with an Accepted item, and the review actions
        // disappear.
        view.WaitForAssertion(() => Assert.Empty(view.FindAll("button.sx-agent-mission-review__accept")));
        Assert.Equal(BrinoRexWorkItemStatus.Accepted, board.Item.Status);
    }

    [Fact]
    public void Mission_view_sends_the_reject_reason_as_typed()
    {
        var board = new Board(new BrinoRexAgentWorkItem("w1", "writer", "Summarise the quarter", DateTimeOffset.UtcNow)
        {
            Status = BrinoRexWorkItemStatus.AwaitingReview,
            ReviewStage = BrinoRexWorkItemReviewStage.HumanReview,
        });
        using var ctx = Context(board, new Runs());
        var view = ctx.Render<SxAgentMissionView>(p => p.Add(v => v.WorkItemId, "w1"));

        // The reason box starts empty and shows what is typed.
        var reason = view.WaitForElement(".sx-agent-mission-review__reason textarea");
        Assert.Equal("", reason.GetAttribute("value") ?? "");
        // Input fires the per-keystroke event, and that alone is enough to enable reject.
        reason.Input("Cite the sources");
        view.WaitForAssertion(() => Assert.False(view.Find("button.sx-agent-mission-review__reject").HasAttribute("disabled")));
        Assert.Equal("Cite the sources", view.Find(".sx-agent-mission-review__reason textarea").GetAttribute("value"));
        view.Find("button.sx-agent-mission-review__reject").Click();

        // The reason reaches the board's ReviewNote exactly as typed.
        view.WaitForAssertion(() => Assert.Equal("Cite the sources", board.Item.ReviewNote));
    }

    [Fact]
    public void Team_view_shows_the_members_and_replays_one_on_demand()
    {
        var runs = new Runs();
        // A running lead with two members, one Completed and one Failed, so the tree has three
        // nodes.
        runs.All.Add(new BrinoRexAgentRun("lead", "planner", BrinoRexAgentRunStatus.Running));
        runs.All.Add(new BrinoRexAgentRun("m1", "writer", BrinoRexAgentRunStatus.Completed) { ParentRunId = "lead", AgentName = "Writer" });
        runs.All.Add(new BrinoRexAgentRun("m2", "coder", BrinoRexAgentRunStatus.Failed) { ParentRunId = "lead", AgentName = "Coder" });
        using var ctx = Context(new Board(new BrinoRexAgentWorkItem("w", "planner", "-", DateTimeOffset.UtcNow)), runs);

        var team = ctx.Render<SxAgentTeamView>(p => p.Add(t => t.ParentRunId, "lead"));

        team.WaitForAssertion(() => Assert.Equal(3, team.FindAll(".sx-agent-team__node").Count));
        // Members start collapsed, so no replay is loaded until one is asked for.
        Assert.Empty(team.FindAll(".sx-agent-team__replay"));
        // The second toggle belongs to m1, as the replay text then confirms.
        team.FindAll("button.sx-agent-team__toggle")[1].Click();
        team.WaitForAssertion(() => Assert.Contains("output of m1", team.Find(".sx-agent-team__replay").TextContent));

        // A run id the orchestrator doesn't know shows the not-found note instead of a tree.
        team.Render(p => p.Add(t => t.ParentRunId, "nope"));
        team.WaitForAssertion(() => Assert.NotNull(team.Find(".sx-agent-team__empty")));
    }
}

/*
 * Renders SxAgentWorkspace with bUnit over LocalAgentOrchestrator, whose harnesses answer through
 * ToolCallingChatClient. The tests check what a user sees: the sidebar of one app's conversations,
 * the run-as list of agents, a composer message being answered, lock and unlock from the row menu,
 * and approval of a high-risk tool call. Context builds the shared container, and RunAsync seeds
 * finished runs through the orchestrator before rendering. Assertions read the rendered markup,
 * waiting wherever the component updates asynchronously.
 */
using System.Text.Json;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Providers;
using BrinoRex.AI.Runtime;
using BrinoRex.AI.Runtime.Agents;
using BrinoRex.Blazor.AspNetCore;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Core.Services;
using BrinoRex.Core.Services.Execution;
using BrinoRex.Stubs.Model;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.AgentWorkspace;

/// <summary>SxAgentWorkspace over the in-process orchestrator and the model stand-in.</summary>
public class WorkspaceViewTests
{
    private sealed class StandInConfig : IAiConfigService
    {
        public IReadOnlyList<AiProviderSettings> Providers { get; } = [new("stand-in", "Model stand-in")];
        public string? PrimaryProviderId => "stand-in";
    }

    /// <summary>
    /// Loose JS interop returns default results for unplanned JS calls instead of failing the
    /// render. The directory holds two agents, one with an avatar emoji, for the run-as list.
    /// </summary>
    private static BunitContext Context()
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddScoped<IBrinoRexLocalizer>(_ => new BrinoRexLocalizer());
        ctx.Services.AddScoped<SxFriendlyTimeService>();
        ctx.Services.AddSingleton<IAiConfigService>(new StandInConfig());
        ctx.Services.AddSingleton<ChatHarnessFactory>((context, dispatcher) =>
            new MeaiChatHarness(context.ProviderId!, new ToolCallingChatClient(), dispatcher, context.Model, context.HarnessId));
        ctx.Services.AddScoped<IAgentBackendFactory, AgentBackendFactory>();
        var registry = new BrinoRexToolRegistry();
        // The app's tools as AddBrinoRexAgentCapabilities registers them: a registry and its executor.
        ctx.Services.AddSingleton<IBrinoRexToolRegistry>(registry);
        ctx.Services.AddSingleton<IBrinoRexToolExecutor>(registry);
        ctx.Services.AddScoped<IBrinoRexAgentOrchestrator, LocalAgentOrchestrator>();
        var directory = new InMemoryBrinoRexAgentDirectory();
        directory.SaveAsync(new BrinoRexAgentDefinition { AgentId = "writer", Name = "Writer", AvatarEmoji = "✍" });
        directory.SaveAsync(new BrinoRexAgentDefinition { AgentId = "researcher", Name = "Researcher" });
        ctx.Services.AddSingleton<IBrinoRexAgentDirectory>(directory);
        return ctx;
    }

    /// <summary>
    /// Starts one user turn in the given session and app, and returns only after the run's
    /// Completion finishes, so seeded runs are done before rendering.
    /// </summary>
    private static async Task RunAsync(IBrinoRexAgentOrchestrator orchestrator, string session, string text, string appId = "tests")
    {
        var handle = await orchestrator.StartRunAsync(new BrinoRexAgentRunRequest(appId,
            new BrinoRexAgentTurnInput(session, new BrinoRexAgentMessage(BrinoRexAgentRole.User, text))));
        await handle.Completion;
    }

    [Fact]
    public async Task The_workspace_lists_the_apps_conversations_and_the_agents_to_run_as()
    {
        await using var ctx = Context();
        var orchestrator = ctx.Services.GetRequiredService<IBrinoRexAgentOrchestrator>();
        // Two runs share session s1, and s3 belongs to app "other", so the sidebar for "tests"
        // should show two rows.
        await RunAsync(orchestrator, "s1", "Plan the garden");
        await RunAsync(orchestrator, "s1", "Add tomatoes");
        await RunAsync(orchestrator, "s2", "Fix the fence");
        await RunAsync(orchestrator, "s3", "Not this app's", appId: "other");

        var cut = ctx.Render<SxAgentWorkspace>(p => p.Add(x => x.AppId, "tests"));

        cut.WaitForAssertion(() =>
        {
            // One row per conversation (two runs of s1 are one), titled by its first message.
            Assert.Contains("Plan the garden", cut.Markup);
            Assert.Contains("Fix the fence", cut.Markup);
        });
        // The second message of s1 must neither retitle the row nor add one.
        Assert.DoesNotContain("Add tomatoes", cut.Find(".sx-agent-workspace__sidebar").TextContent);
        Assert.DoesNotContain("Not this app", cut.Markup);

        // The run-as menu lists the directory's agents, with Writer's avatar emoji before its
        // name.
        cut.Find(".sx-agent-workspace__run-as-trigger").Click();
        cut.WaitForAssertion(() =>
        {
            Assert.Contains("✍ Writer", cut.Markup);
            Assert.Contains("Researcher", cut.Markup);
        });
    }

    [Fact]
    public async Task A_message_typed_in_the_composer_is_answered_in_the_transcript_and_listed()
    {
        await using var ctx = Context();
        var cut = ctx.Render<SxAgentWorkspace>(p => p.Add(x => x.AppId, "tests"));
        cut.WaitForElement(".sx-agent-workspace textarea");

        cut.Find(".sx-agent-workspace textarea").Input("Water the roses");
        // Submitting starts a run; "Water the roses" has three words, which the reply reports.
        cut.Find("button.sx-ai-markdown-input__submit").Click();

        cut.WaitForAssertion(() => Assert.Contains("You wrote 3 words", cut.Markup));
        Assert.Contains("Water the roses", cut.Find(".sx-agent-workspace__sidebar").TextContent);
        var runs = await ctx.Services.GetRequiredService<IBrinoRexAgentOrchestrator>().ListRunsAsync("tests");
        // The composer's run went through the orchestrator and finished.
        Assert.Equal(BrinoRexAgentRunStatus.Completed, Assert.Single(runs).Status);
    }

    [Fact]
    public async Task Lock_and_Unlock_on_the_current_conversations_row_lock_it_and_the_composer_and_outlast_a_new_conversation()
    {
        await using var ctx = Context();
        var cut = ctx.Render<SxAgentWorkspace>(p => p.Add(x => x.AppId, "tests"));
        cut.WaitForElement(".sx-agent-workspace textarea").Input("Water the roses");
        cut.Find("button.sx-ai-markdown-input__submit").Click();
        cut.WaitForAssertion(() => Assert.Contains("You wrote 3 words", cut.Markup));
        // Opens the first row's menu, waits until the popup's style marks it visible, then clicks
        // the item whose trimmed text matches. Single throws if no item or several items match.
        void RowMenu(string item)
        {
            cut.Find(".sx-agent-workspace__history-menu button").Click();
            cut.WaitForAssertion(() => Assert.Contains("visibility: visible", cut.Find("[role=menu]").GetAttribute("style") ?? ""));
            cut.FindAll("[role=menuitem]").Single(i => i.TextContent.Trim() == item).Click();
        }

        RowMenu("Lock conversation");
        // Locking the current conversation marks its row and disables the composer.
        cut.WaitForAssertion(() => Assert.Contains("sx-is-locked", cut.Find(".sx-agent-workspace__history-row").ClassName));
        Assert.True(cut.Find(".sx-agent-workspace textarea").HasAttribute("disabled"));
        RowMenu("Unlock conversation");
        cut.WaitForAssertion(() => Assert.False(cut.Find(".sx-agent-workspace textarea").HasAttribute("disabled")));
        Assert.DoesNotContain("sx-is-locked", cut.Find(".sx-agent-workspace__history-row").ClassName);

        // Once another conversation is current, the row keeps the unlock (a finished one is locked by default).
        cut.FindAll("button").First(b => b.GetAttribute("aria-label") == "New conversation").Click();
        cut.WaitForAssertion(() => Assert.DoesNotContain("sx-is-current", cut.Find(".sx-agent-workspace__history-row").ClassName));
        Assert.DoesNotContain("sx-is-locked", cut.Find(".sx-agent-workspace__history-row").ClassName);
    }

    [Fact]
    public async Task A_high_risk_tool_call_waits_in_the_workspace_for_approval_and_runs_when_approved()
    {
        // Uses the library's registrations instead of Context, including
        // AddBrinoRexAgentWorkspace.
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddScoped<IBrinoRexLocalizer>(_ => new BrinoRexLocalizer());
        ctx.Services.AddSingleton<IAiConfigService>(new StandInConfig());
        ctx.Services.AddSingleton<ChatHarnessFactory>((context, dispatcher) =>
            new MeaiChatHarness(context.ProviderId!, new ToolCallingChatClient(), dispatcher, context.Model, context.HarnessId));
        ctx.Services.AddNextDesignSystemWithAspNetCore();
        ctx.Services.AddBrinoRexAgentWorkspace();
        var published = new List<string>();
        var registry = new BrinoRexToolRegistry();
        // High risk makes the call wait for approval. The handler records each run, so the final
        // assert shows it ran exactly once.
        registry.Register(
            new BrinoRexToolDefinition("publish", "Publish the page", JsonSerializer.SerializeToElement(new { type = "object" })) { RiskLevel = BrinoRexToolRiskLevel.High },
            (call, _) => { published.Add(call.ToolName); return ValueTask.FromResult(new BrinoRexToolResult(call.Id, call.ToolName, true) { Summary = "page is live" }); });
        // These come after AddBrinoRexAgentWorkspace, and the container resolves a single service
        // from its last registration, so they override any earlier ones.
        ctx.Services.AddSingleton<IBrinoRexToolRegistry>(registry);
        ctx.Services.AddSingleton<IBrinoRexToolExecutor>(registry);
        var cut = ctx.Render<SxAgentWorkspace>(p => p.Add(x => x.AppId, "tests"));
        cut.WaitForElement(".sx-agent-workspace textarea");

        cut.Find(".sx-agent-workspace textarea").Input("please use publish");
        cut.Find("button.sx-ai-markdown-input__submit").Click();

        // The approve button appears while the call waits; clicking it lets the tool run and the
        // run finish.
        cut.WaitForElement(".sx-agent-workspace button.sx-agent-review__approve").Click();
        cut.WaitForAssertion(() => Assert.Contains("publish returned: page is live", cut.Markup));
        Assert.Equal(["publish"], published);
    }
}

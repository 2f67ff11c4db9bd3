using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Harnesses.Cli.Claude;
using BrinoRex.AI.Harnesses.Cli.Codex;
using BrinoRex.AI.Harnesses.Cli.Gemini;
using BrinoRex.AI.Runtime;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.AI.Runtime.Tools;
using BrinoRex.Blazor.AspNetCore;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Core;
using BrinoRex.Core.Services;
using BrinoRex.Stubs.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.AgentWorkspace;

public class AgentCliHarnessTests
{
    /// <summary>The agent-CLI stand-in from stubs/, built with the solution.</summary>
    private static string StandIn()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "BrinoRex.sln")))
            dir = dir.Parent;
        var bin = Path.Combine(dir!.FullName, "stubs", "BrinoRex.Stubs.AgentCli", "bin");
        return Directory.GetFiles(bin, "brinorex-agent-cli-stub", SearchOption.AllDirectories).First();
    }

    private static BrinoRexPreparedAgentTurn Turn(string text, IReadOnlyList<BrinoRexToolDefinition>? tools = null)
    {
        // The session id is fixed. The prepared turn reuses the input's TurnId and carries only
        // the user message, with no tools unless some are given.
        var input = new BrinoRexAgentTurnInput("session-1", new BrinoRexAgentMessage(BrinoRexAgentRole.User, text));
        return new BrinoRexPreparedAgentTurn(input.TurnId, input, string.Empty, [input.UserMessage], tools ?? []);
    }

    private static async Task<List<BrinoRexAgentEvent>> Run(IBrinoRexAgentHarness harness, BrinoRexPreparedAgentTurn turn)
    {
        var events = new List<BrinoRexAgentEvent>();
        // Drains the whole async stream, so the list ends with the turn's final event.
        await foreach (var evt in harness.RunAsync(turn))
            events.Add(evt);
        return events;
    }

    [Fact]
    public async Task Claude_harness_streams_the_clis_answer_and_its_tool_calls()
    {
        var harness = new ClaudeStreamJsonHarness(StandIn(), workingDirectory: null);

        var events = await Run(harness, Turn("Summarise the open orders"));

        // The answer arrives as at least one text delta before the completed event that closes the
        // stream. With no tools offered, the answer is a four-word digest of the prompt with
        // nothing appended.
        Assert.NotEmpty(events.OfType<BrinoRexAgentTextDeltaEvent>());
        var done = Assert.IsType<BrinoRexAgentTurnCompletedEvent>(events[^1]);
        Assert.Equal("You wrote 4 words: \"Summarise the open orders\".", done.Result.Message!.Content);

        // The CLI names a tool it cannot run here: the call shows as started, then failed.
        var withTool = await Run(harness, Turn("use read-file path=a.txt"));
        Assert.Equal("read-file", Assert.Single(withTool.OfType<BrinoRexAgentToolCallStartedEvent>()).ToolCall.ToolName);
        // The failed event follows the started one, and the turn still completes rather than
        // failing.
        Assert.Single(withTool.OfType<BrinoRexAgentToolCallFailedEvent>());
        Assert.IsType<BrinoRexAgentTurnCompletedEvent>(withTool[^1]);
    }

    [Fact]
    public async Task Codex_harness_runs_the_tool_the_cli_asks_for_through_the_dispatcher()
    {
        // Only the theme state and its capability class are registered beside the agent capability
        // services, and everything after resolves from one scope.
        var theme = new ThemeState();
        var services = new ServiceCollection()
            .AddSingleton<IThemeState>(theme)
            .AddScoped<ThemeAgentCapabilities>()
            .AddBrinoRexAgentCapabilities()
            .BuildServiceProvider()
            .CreateScope().ServiceProvider;
        // Registration comes after the provider is built because the registry is resolved from it.
        // It exposes the tools of ThemeAgentCapabilities, set-mode among them.
        services.GetRequiredService<IBrinoRexAgentCapabilityRegistry>().Register(new ReflectionCapabilityProvider(
            typeof(ThemeAgentCapabilities), new BrinoRexAgentCapabilityActivation(true, null, typeof(ThemeAgentCapabilities))));
        var dispatcher = new DefaultBrinoRexToolDispatcher(services.GetRequiredService<IBrinoRexToolRegistry>(), services.GetRequiredService<IBrinoRexToolExecutor>());
        // The dispatcher passed in is what lets the harness run the CLI's tool request in this
        // process.
        var harness = new CodexAppServerHarness(StandIn(), permissionBroker: null, workingDirectory: null, brinoRexMcpDispatcher: dispatcher);
        var turn = Turn("please use set-mode mode=dark");
        // The turn's tools are read from the dispatcher after registration, so set-mode is offered
        // to the CLI; the lowercase mode=dark still ends as ThemeMode.Dark.
        turn = turn with { Tools = dispatcher.GetTools(turn.Input) };

        var events = await Run(harness, turn);

        // The tool ran against the ThemeState instance registered above, and the final message
        // reports its result.
        Assert.Equal(ThemeMode.Dark, theme.Mode);
        Assert.Equal("set-mode", Assert.Single(events.OfType<BrinoRexAgentToolCallCompletedEvent>()).Result.ToolName);
        var done = Assert.IsType<BrinoRexAgentTurnCompletedEvent>(events[^1]);
        Assert.StartsWith("set-mode returned", done.Result.Message!.Content);
    }

    [Fact]
    public async Task A_claude_run_calls_the_named_tool_through_the_apps_mcp_endpoint_on_the_runs_page()
    {
        // The host as the example joins it, listening on a port of its own, with the CLI providers on the stand-in.
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system pick a free port, bound to the loopback address only.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddRazorComponents();
        builder.Services.AddNextDesignSystemWithAspNetCore();
        builder.Services.AddSingleton<IAiConfigService>(new StandInModelSettings(StandIn()));
        builder.Services.AddBrinoRexAgentWorkspace();
        await using var app = builder.Build();
        // The MCP route must be mapped and the app started before the run, so the CLI can reach
        // the route over HTTP during the turn.
        app.MapPost("/api/diag/agent/mcp", (HttpContext context, IBrinoRexMcpHttpEndpoint endpoint) => endpoint.HandleAsync(context));
        await app.StartAsync();
        // The capability is registered on the running app's registry, so its tools are present
        // when the run asks for them.
        app.Services.GetRequiredService<IBrinoRexAgentCapabilityRegistry>().Register(new ReflectionCapabilityProvider(
            typeof(ThemeAgentCapabilities), new BrinoRexAgentCapabilityActivation(true, null, typeof(ThemeAgentCapabilities))));
        // This scope plays the page's render scope. Binding it ties the run's tool calls to its
        // IThemeState, which is read back after the run.
        var page = app.Services.CreateScope().ServiceProvider;
        await using var model = page.GetRequiredService<SxAgentWorkspaceModel>();
        model.BindRenderScope(page);
        model.PreferredProviderId = "claude-code";

        await model.StartRunAsync("use set-mode mode=Dark");

        // Both the theme change and the message reporting it must come from the one run.
        Assert.Equal(ThemeMode.Dark, page.GetRequiredService<IThemeState>().Mode);
        Assert.StartsWith("set-mode returned", model.Events.OfType<BrinoRexAgentMessageCompletedEvent>().Last().Message.Content);
    }

    [Fact]
    public async Task A_missing_cli_or_an_empty_prompt_fails_the_turn()
    {
        // A path with no program behind it yields a single TurnFailed event coded CliStartFailed
        // and nothing else.
        var missing = await Run(new GeminiStreamJsonHarness("/nonexistent/gemini", workingDirectory: null), Turn("hello"));
        Assert.Equal("CliStartFailed", Assert.IsType<BrinoRexAgentTurnFailedEvent>(Assert.Single(missing)).Error.Code);

        // The Gemini stand-in writes its complaint to stderr and exits non-zero; the harness passes it on.
        var empty = await Run(new GeminiStreamJsonHarness(StandIn(), workingDirectory: null), Turn("   "));
        // A prompt of only spaces counts as no prompt.
        Assert.Contains("No prompt", Assert.IsType<BrinoRexAgentTurnFailedEvent>(Assert.Single(empty)).Error.Message);
    }
}

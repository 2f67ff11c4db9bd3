/*
 * Tests SxAgentWorkspaceModel end to end. A small service container supplies a provider config, a
 * harness factory over a chat client, and a tool registry. Each test drives the model through
 * StartRunAsync, Send, cancel and the archive and lock toggles, then reads its Events and
 * Conversations. Most tests use ToolCallingChatClient, whose replies count the words of a message
 * or call a tool named in it. The gated clients hold a reply until the test releases a semaphore,
 * so assertions can run while a run is still going. The capability test instead builds its
 * container with AddBrinoRexAgentWorkspace and binds a page scope.
 */
using System.Text.Json;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Providers;
using BrinoRex.AI.Runtime;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Core;
using BrinoRex.Core.Services;
using BrinoRex.Stubs.Model;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.AgentWorkspace;

/// <summary>The workspace model as the library builds it from the container, over the model stand-in.</summary>
public class WorkspaceModelTests
{
    /// <summary>
    /// Hands the model a fixed provider list. With no providers, PrimaryProviderId is null;
    /// otherwise it is the first provider's id.
    /// </summary>
    private sealed class StandInConfig(params AiProviderSettings[] providers) : IAiConfigService
    {
        public IReadOnlyList<AiProviderSettings> Providers { get; } = providers;
        public string? PrimaryProviderId => Providers.FirstOrDefault()?.ProviderId;
    }

    /// <summary>A chat client that answers each call only when the test lets it.</summary>
    private sealed class GatedChatClient : IChatClient
    {
        /// <summary>
        /// The test releases Gate to let one pending call answer. Called is released once per call
        /// on entry, so the test can wait until a call is actually in flight before acting.
        /// </summary>
        public SemaphoreSlim Gate { get; } = new(0);
        public SemaphoreSlim Called { get; } = new(0);

        /// <summary>
        /// Called is released before the wait, so a test waiting on Called learns the call started
        /// while the reply is still held. The wait honours the token, so a cancelled run ends here
        /// without a reply. The answer echoes the last message, for example "reply to Write a
        /// plan".
        /// </summary>
        public async Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
        {
            Called.Release();
            await Gate.WaitAsync(cancellationToken);
            return new ChatResponse(new ChatMessage(ChatRole.Assistant, "reply to " + messages.Last().Text));
        }

        /// <summary>
        /// Only the non-streaming path is served; a streaming call throws NotSupportedException.
        /// </summary>
        public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        public object? GetService(Type serviceType, object? serviceKey = null) => null;

        public void Dispose()
        {
        }
    }

    /// <summary>The model stand-in, whose answer to a tool result waits until the test lets it.</summary>
    private sealed class AnswerAfterToolWaits(SemaphoreSlim gate) : DelegatingChatClient(new ToolCallingChatClient())
    {
        /// <summary>
        /// Holds only the round after a tool ran. The first request, whose last message is the
        /// user's text, passes straight to ToolCallingChatClient. The request whose last message
        /// carries a FunctionResultContent waits on the gate before the final answer is produced.
        /// </summary>
        public override async Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
        {
            if (messages.Last().Contents.OfType<FunctionResultContent>().Any())
                await gate.WaitAsync(cancellationToken);
            return await base.GetResponseAsync(messages, options, cancellationToken);
        }
    }

    /// <summary>
    /// Shortcut that uses an empty tool registry.
    /// </summary>
    private static SxAgentWorkspaceModel Model(IChatClient? client, params AiProviderSettings[] providers) =>
        Model(client, new BrinoRexToolRegistry(), providers);

    /// <summary>
    /// Builds the model from a fresh container and one scope, as a page would. A null client gives
    /// each harness its own new ToolCallingChatClient, while a given client is shared by every
    /// harness the factory creates.
    /// </summary>
    private static SxAgentWorkspaceModel Model(IChatClient? client, BrinoRexToolRegistry registry, params AiProviderSettings[] providers)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IAiConfigService>(new StandInConfig(providers));
        services.AddSingleton<ChatHarnessFactory>((context, dispatcher) =>
            new MeaiChatHarness(context.ProviderId!, client ?? new ToolCallingChatClient(), dispatcher, context.Model, context.HarnessId));
        services.AddScoped<IAgentBackendFactory, AgentBackendFactory>();
        // The app's tools as AddBrinoRexAgentCapabilities registers them: a registry and its executor.
        services.AddSingleton<IBrinoRexToolRegistry>(registry);
        // The same registry instance serves as both registry and executor, so the tools registered
        // on it are the ones that run.
        services.AddSingleton<IBrinoRexToolExecutor>(registry);
        var model = ActivatorUtilities.CreateInstance<SxAgentWorkspaceModel>(services.BuildServiceProvider().CreateScope().ServiceProvider);
        // Runs and conversations are filed under this app id.
        model.AppId = "tests";
        return model;
    }

    /// <summary>
    /// Collects the content of completed messages of one role, in event order; this is how the
    /// tests read the transcript.
    /// </summary>
    private static string[] Texts(SxAgentWorkspaceModel model, BrinoRexAgentRole role) =>
        model.Events.OfType<BrinoRexAgentMessageCompletedEvent>().Where(e => e.Message.Role == role).Select(e => e.Message.Content).ToArray();

    [Fact]
    public async Task A_message_runs_through_the_model_stand_in_and_its_events_arrive_in_the_conversation()
    {
        await using var model = Model(null, new AiProviderSettings("stand-in", "Model stand-in"));

        // Each call returns once its run has finished, so the second run starts after the first
        // has completed.
        await model.StartRunAsync("Compare apples and pears");
        await model.StartRunAsync("Now only pears");

        Assert.Equal(BrinoRexAgentRunStatus.Completed, model.Status);
        Assert.Null(model.ErrorMessage);
        // Each user message shows once: the orchestrator's echo of it is not added again.
        Assert.Equal(["Compare apples and pears", "Now only pears"], Texts(model, BrinoRexAgentRole.User));
        // The reply counts the words of each message: four in the first, three in the second.
        Assert.Equal(["You wrote 4 words: \"Compare apples and pears\".", "You wrote 3 words: \"Now only pears\"."], Texts(model, BrinoRexAgentRole.Assistant));
        Assert.Equal(2, model.Events.OfType<BrinoRexAgentTurnCompletedEvent>().Count());
        // Both runs belong to one conversation, titled by its first message.
        var conversation = Assert.Single(model.Conversations);
        Assert.Equal("Compare apples and pears", conversation.Title);
        Assert.True(conversation.IsCurrent);
    }

    [Fact]
    public async Task Archive_and_lock_on_the_current_conversation_outlast_another_becoming_current_and_undo()
    {
        await using var model = Model(null, new AiProviderSettings("stand-in", "Model stand-in"));
        // Shows archived conversations too, so Row still finds a row after it is archived. Single
        // throws if no row, or more than one row, has the title.
        model.ToggleShowArchivedRuns();
        SxAgentConversationListItem Row(string title) => model.Conversations.Single(c => c.Title == title);

        await model.StartRunAsync("Alpha one");
        var alpha = model.CurrentRunId!;
        // Its row menu archives and unarchives it; the footer archives it again.
        model.ToggleRunArchived(alpha);
        Assert.True(Row("Alpha one").IsArchived);
        model.ToggleRunArchived(alpha);
        Assert.False(Row("Alpha one").IsArchived);
        model.ToggleCurrentConversationArchived();
        // Archiving through the footer must survive the conversation ceasing to be current.
        model.StartNewConversation();
        Assert.True(Row("Alpha one").IsArchived);

        await model.StartRunAsync("Beta two");
        var beta = model.CurrentRunId!;
        // The footer Lock on its own tab locks the current conversation, and a second click unlocks it.
        await model.SelectRunAsync(beta);
        Assert.False(model.IsRunLocked(model.SelectedRun!));
        model.ToggleRunLocked(beta);
        Assert.True(model.IsRunLocked(model.SelectedRun!));
        Assert.True(Row("Beta two").IsLocked);
        model.ToggleRunLocked(beta);
        Assert.False(Row("Beta two").IsLocked);
        // The unlock outlasts the tab and another conversation (a finished one is locked by default).
        model.CloseSelectedRun();
        model.StartNewConversation();
        Assert.False(Row("Beta two").IsLocked);

        // The lock button on the archived current conversation unarchives it for good, and its row's Archive archives it.
        await model.StartRunAsync("Gamma three");
        var gamma = model.CurrentRunId!;
        model.ToggleRunArchived(gamma);
        // On an archived current conversation, this toggle also unarchives it, as the asserts
        // after StartNewConversation show.
        model.ToggleCurrentConversationLocked();
        model.StartNewConversation();
        Assert.False(Row("Gamma three").IsArchived);
        Assert.True(Row("Gamma three").IsLocked);
        model.ToggleRunArchived(gamma);
        Assert.True(Row("Gamma three").IsArchived);
    }

    [Fact]
    public async Task A_message_naming_an_app_tool_runs_the_tool_and_its_call_shows_in_the_transcript()
    {
        var registry = new BrinoRexToolRegistry();
        var modes = new List<string?>();
        registry.Register(
            new BrinoRexToolDefinition("set-mode", "Switch the theme mode", JsonSerializer.SerializeToElement(new
            {
                type = "object",
                properties = new { mode = new { type = "string" } },
            })),
            (call, _) =>
            {
                // Records the mode argument. A missing argument adds null, which fails the later
                // equality check.
                modes.Add(call.Arguments?["mode"]?.GetValue<string>());
                return ValueTask.FromResult(new BrinoRexToolResult(call.Id, call.ToolName, true) { Summary = "mode set" });
            });
        await using var model = Model(null, registry, new AiProviderSettings("stand-in", "Model stand-in"));

        // The message names the tool and a mode=Dark argument, so the chat client issues a
        // set-mode call with mode Dark.
        await model.StartRunAsync("use set-mode mode=Dark");

        Assert.Equal(["Dark"], modes);
        Assert.Equal("set-mode", Assert.Single(model.Events.OfType<BrinoRexAgentToolCallStartedEvent>()).ToolName);
        Assert.True(Assert.Single(model.Events.OfType<BrinoRexAgentToolCallCompletedEvent>()).Success);
        // The tool's Summary becomes the final assistant text, after the tool name.
        Assert.Equal(["set-mode returned: mode set"], Texts(model, BrinoRexAgentRole.Assistant));
    }

    [Fact]
    public async Task A_running_run_is_steered_with_a_message_and_then_stopped()
    {
        var client = new GatedChatClient();
        await using var model = Model(client, new AiProviderSettings("stand-in", "Model stand-in"));

        // Changed is raised where the model adds events, so the transcript is read there.
        var firstReply = new TaskCompletionSource();
        // TrySetResult makes repeated Changed raises harmless once the first reply is seen.
        model.Changed += () =>
        {
            if (Texts(model, BrinoRexAgentRole.Assistant).Length > 0)
                firstReply.TrySetResult();
        };
        var run = model.StartRunAsync("Write a plan");
        // Waits for the first model call to be in flight, so the run is surely running when it is
        // steered.
        await client.Called.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(model.IsRunning);

        // Sent while the run goes: it is run as the run's next turn, then the run is stopped.
        model.Send("Add a budget", BrinoRexAgentSteerMode.AppendAfterCurrentTurn);
        client.Gate.Release();
        // A second Called means the steering message started its own turn. Its reply stays held
        // because the gate is not released again.
        await client.Called.WaitAsync(TimeSpan.FromSeconds(10));
        await firstReply.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Cancels while the second call still waits on the gate, so only the first turn yields an
        // assistant reply.
        model.CancelAsync();
        await run.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.False(model.IsRunning);
        Assert.Equal(["Write a plan", "Add a budget"], Texts(model, BrinoRexAgentRole.User));
        Assert.Equal(["reply to Write a plan"], Texts(model, BrinoRexAgentRole.Assistant));
        // Once the run has stopped, waiting for idle reports true.
        Assert.True(await model.CancelRunAndWaitForIdleAsync());
    }

    [Fact]
    public async Task A_capability_call_shows_one_app_activity_line()
    {
        var gate = new SemaphoreSlim(0);
        // Uses the library's own registration, so the model and the capability registry come from
        // AddBrinoRexAgentWorkspace, with ThemeState scoped per page.
        var root = new ServiceCollection()
            .AddScoped<IThemeState, ThemeState>()
            .AddSingleton<IAiConfigService>(new StandInConfig(new AiProviderSettings("stand-in", "Model stand-in")))
            .AddSingleton<IChatClient>(new AnswerAfterToolWaits(gate))
            .AddBrinoRexAgentWorkspace()
            .BuildServiceProvider();
        // Exposes ThemeAgentCapabilities through reflection as an active capability; the set-mode
        // call below reaches it.
        root.GetRequiredService<IBrinoRexAgentCapabilityRegistry>().Register(new ReflectionCapabilityProvider(
            typeof(ThemeAgentCapabilities), new BrinoRexAgentCapabilityActivation(true, null, typeof(ThemeAgentCapabilities))));
        var page = root.CreateScope().ServiceProvider;
        await using var model = page.GetRequiredService<SxAgentWorkspaceModel>();
        // Binds the page's scope to the model; IThemeState is scoped and lives in that scope.
        model.BindRenderScope(page);
        var recorded = new TaskCompletionSource();
        model.Changed += () =>
        {
            if (model.Events.OfType<BrinoRexAgentAppActivityEvent>().Any())
                recorded.TrySetResult();
        };

        // The activity is recorded while the run still goes, so the run's live log brings it back.
        var run = model.StartRunAsync("use set-mode mode=Dark");
        // The gate keeps the run open until the activity event is seen, which proves the event
        // arrives during the run.
        await recorded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        gate.Release();
        await run.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.StartsWith("set-mode returned", Texts(model, BrinoRexAgentRole.Assistant).Single());
        // Exactly one activity line: the live log must not add it a second time.
        Assert.Single(model.Events.OfType<BrinoRexAgentAppActivityEvent>());
    }

    [Fact]
    public async Task An_empty_message_is_refused_without_starting_a_run()
    {
        await using var model = Model(null, new AiProviderSettings("stand-in", "Model stand-in"));

        // Whitespace-only text is refused before any run or conversation exists.
        await model.StartRunAsync("   ");

        Assert.NotNull(model.ErrorMessage);
        Assert.False(model.IsRunning);
        Assert.Empty(model.Events);
        Assert.Empty(model.Conversations);
    }

    [Fact]
    public async Task Without_a_usable_backend_the_run_is_not_started_and_the_reason_is_shown()
    {
        // Enabled = false leaves no usable backend. The error names the provider by its display
        // name, followed by the reason.
        await using var model = Model(null, new AiProviderSettings("stand-in", "Model stand-in") { Enabled = false });

        await model.StartRunAsync("Hello");

        Assert.Equal(BrinoRexAgentRunStatus.Failed, model.Status);
        Assert.Contains("Model stand-in: disabled", model.ErrorMessage);
        Assert.Empty(model.Events);
    }
}

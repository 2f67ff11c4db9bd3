/*
 * Drives the agent editor, both on its own and opened from the directory panel, against an
 * in-memory directory and a fixed model catalog of three candidates across two providers. The
 * tests pick values through the combobox markup, save, and read the stored definition back. This
 * checks name trimming, the derived id, blank optional fields becoming null, and that fields the
 * form does not show survive an edit. The last test wires a real orchestrator, agent backend
 * factory and chat harness over a chat client that always gives the same reply. It checks how the
 * editor turns a model answer into a suggested name, or reports that it could not.
 */
using AngleSharp.Dom;
using Bunit;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Providers;
using BrinoRex.AI.Runtime;
using BrinoRex.AI.Runtime.Agents;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Core.Services;
using BrinoRex.Core.Services.Execution;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.AgentWorkspace;

public class AgentEditorTests
{
    /// <summary>
    /// Changed never fires because its add and remove accessors do nothing. ListAsync always
    /// returns the candidates passed to the constructor.
    /// </summary>
    private sealed class Catalog(params BrinoRexModelCandidate[] candidates) : IBrinoRexModelCatalog
    {
        public event Action? Changed { add { } remove { } }
        public ValueTask<IReadOnlyList<BrinoRexModelCandidate>> ListAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult<IReadOnlyList<BrinoRexModelCandidate>>(candidates);
    }

    private static (BunitContext Ctx, InMemoryBrinoRexAgentDirectory Directory) Context()
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddScoped<IBrinoRexLocalizer>(_ => new BrinoRexLocalizer());
        var directory = new InMemoryBrinoRexAgentDirectory();
        ctx.Services.AddSingleton<IBrinoRexAgentDirectory>(directory);
        // Two local models and one cloud model, so filtering by provider shows up in the option
        // counts.
        ctx.Services.AddSingleton<IBrinoRexModelCatalog>(new Catalog(new("local", "small"), new("local", "large"), new("cloud", "big")));
        return (ctx, directory);
    }

    /// <summary>
    /// Opens the combobox inside the element with the given class, then clicks the option whose
    /// trimmed text matches. The click is retried because options render only after the list opens,
    /// and First throws until a match exists.
    /// </summary>
    private static void Pick(IRenderedComponent<SxAgentEditor> editor, string select, string option)
    {
        editor.Find($".{select} [role=combobox]").Click();
        editor.WaitForAssertion(() => editor.FindAll($".{select} [role=option]").First(o => o.TextContent.Trim() == option).Click());
    }

    /// <summary>
    /// Looked up fresh on each call, since a re-render can replace the button element.
    /// </summary>
    private static IElement Save(IRenderedComponent<SxAgentEditor> editor) => editor.Find("button.sx-agent-editor__save");

    [Fact]
    public async Task Editor_creates_an_agent_once_it_has_a_name()
    {
        var (ctx, directory) = Context();
        using var _ = ctx;
        var saved = 0;
        // OnSaved bumps a counter, which lets the test wait until the save has finished.
        var editor = ctx.Render<SxAgentEditor>(p => p.Add(e => e.OnSaved, () => saved++));

        // Without a name there is nothing to save, and the model picker waits for a provider.
        editor.WaitForAssertion(() => Assert.True(Save(editor).HasAttribute("disabled")));
        Assert.True(editor.Find(".sx-agent-editor__model [role=combobox]").ClassList.Contains("sx-is-disabled"));

        editor.Find(".sx-agent-editor__name input").Change("  Release Notes ");
        Pick(editor, "sx-agent-editor__provider", "local");
        // Under a provider the model picker lists "automatic" and that provider's models only.
        editor.Find(".sx-agent-editor__model [role=combobox]").Click();
        // Three options are "automatic" plus the two local models; the cloud model "big" is
        // filtered out.
        editor.WaitForAssertion(() => Assert.Equal(3, editor.FindAll(".sx-agent-editor__model [role=option]").Count));
        editor.FindAll(".sx-agent-editor__model [role=option]").First(o => o.TextContent.Trim() == "large").Click();
        Save(editor).Click();

        editor.WaitForAssertion(() => Assert.Equal(1, saved));
        // The id comes from the trimmed name, so "  Release Notes " is stored under
        // "release-notes".
        var agent = (await directory.GetAsync("release-notes"))!;
        Assert.Equal(("Release Notes", "local", "large", BrinoRexAgentDefinitionScope.Personal), (agent.Name, agent.PreferredProviderId, agent.PreferredModelId, agent.Scope));
        // Blank optional fields are stored as absent, and an empty tool selection as "every tool".
        Assert.Null(agent.Role);
        Assert.Null(agent.ToolProfile);
        // After the first save the editor edits the agent it created.
        Assert.NotNull(editor.Find("button.sx-agent-editor__delete"));
    }

    [Fact]
    public async Task Directory_row_opens_the_editor_which_saves_changes_and_deletes_the_agent()
    {
        var (ctx, directory) = Context();
        using var _ = ctx;
        // A creation time three days back lets the test tell whether saving keeps it or stamps a
        // new one.
        var created = DateTimeOffset.UtcNow.AddDays(-3);
        await directory.SaveAsync(new BrinoRexAgentDefinition
        {
            AgentId = "writer", Name = "Writer", Role = "Drafts", CreatedAt = created,
            PreferredProviderId = "cloud", PreferredModelId = "retired",
            ToolProfile = new() { Deny = ["delete-file"] },
            PermissionProfile = new() { ConfirmFrom = BrinoRexAgentSensitiveConfirmLevel.HighAndAbove },
        });
        var panel = ctx.Render<SxAgentDirectoryPanel>();
        // The edit button appears only once the panel has loaded the list, so the click is
        // retried.
        panel.WaitForAssertion(() => panel.Find("button.sx-agent-directory__edit").Click());
        panel.WaitForAssertion(() => Assert.Equal("Writer", panel.Find(".sx-agent-editor__name input").GetAttribute("value")));

        // A blanked name can't be saved.
        panel.Find(".sx-agent-editor__name input").Change(" ");
        Assert.True(panel.Find("button.sx-agent-editor__save").HasAttribute("disabled"));
        panel.Find(".sx-agent-editor__name input").Change("Editor");
        // The second input in the form is cleared; the role is then expected to be null, so this
        // input holds the role.
        panel.FindAll(".sx-agent-editor input")[1].Change("");
        panel.Find("button.sx-agent-editor__save").Click();

        // Saving closes the editor; what the form doesn't show (a model the catalog no longer lists, the deny list,
        // the confirmation level, the creation time) is kept.
        panel.WaitForAssertion(() => Assert.Empty(panel.FindAll(".sx-agent-editor")));
        var agent = (await directory.GetAsync("writer"))!;
        // PreferredModelId "retired" is not in the catalog, yet the edit keeps it unchanged.
        Assert.Equal(("Editor", null, "retired", created), (agent.Name, agent.Role, agent.PreferredModelId, agent.CreatedAt));
        Assert.Equal(["delete-file"], agent.ToolProfile!.Deny!);
        Assert.Equal(BrinoRexAgentSensitiveConfirmLevel.HighAndAbove, agent.PermissionProfile!.ConfirmFrom);
        Assert.Equal("Editor", panel.Find(".sx-agent-directory__name").TextContent.Trim());

        // Reopening the same row and deleting removes the agent from the list and from the store.
        panel.Find("button.sx-agent-directory__edit").Click();
        panel.WaitForAssertion(() => panel.Find("button.sx-agent-editor__delete").Click());
        panel.WaitForAssertion(() => Assert.Empty(panel.FindAll(".sx-agent-directory__name")));
        Assert.Empty(await directory.ListAsync());
    }

    /// <summary>
    /// One provider with the id "test", which is also reported as primary, so the orchestrator has
    /// a provider to run against.
    /// </summary>
    private sealed class Config : IAiConfigService
    {
        public IReadOnlyList<AiProviderSettings> Providers { get; } = [new("test", "Test model")];
        public string? PrimaryProviderId => "test";
    }

    /// <summary>A model that answers every prompt with the same decorated reply.</summary>
    private sealed class Replies(string reply) : IChatClient
    {
        public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
            => Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, reply)));
        /// <summary>
        /// The "Nova" case succeeds with this throwing, which shows the naming path uses only the
        /// non-streaming call.
        /// </summary>
        public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public object? GetService(Type serviceType, object? serviceKey = null) => null;
        public void Dispose() { }
    }

    /// <summary>
    /// The first reply wraps the name in bold markup with punctuation and a trailing line, and only
    /// "Nova" must remain. The second reply is dots and spaces only, so naming must fail.
    /// </summary>
    [Theory]
    [InlineData("**Nova**!\nHope that helps", "Nova")]
    [InlineData(" ... ", null)]
    public void Name_itself_asks_the_model_through_the_orchestrator(string reply, string? expected)
    {
        var (ctx, _) = Context();
        using var __ = ctx;
        ctx.Services.AddSingleton<IAiConfigService, Config>();
        // The harness factory wraps the fixed-reply client for whatever provider, model and
        // harness id the orchestrator asks for, so the backend and orchestrator run end to end.
        ctx.Services.AddSingleton<ChatHarnessFactory>((context, dispatcher) => new MeaiChatHarness(context.ProviderId!, new Replies(reply), dispatcher, context.Model, context.HarnessId));
        ctx.Services.AddScoped<IAgentBackendFactory, AgentBackendFactory>();
        var registry = new BrinoRexToolRegistry();
        // An empty registry serves as both the tool list and the executor, so the naming run has
        // no tools.
        ctx.Services.AddSingleton<IBrinoRexToolDispatcher>(new DefaultBrinoRexToolDispatcher(registry, toolExecutor: registry));
        ctx.Services.AddScoped<IBrinoRexAgentOrchestrator, LocalAgentOrchestrator>();
        var editor = ctx.Render<SxAgentEditor>();

        // The button may not be present on the first render, so the click is retried until it is.
        editor.WaitForAssertion(() => editor.Find("button.sx-agent-editor__name-itself").Click());

        // A reply with no usable name leaves the name empty and says so.
        editor.WaitForAssertion(() => Assert.Equal(expected is null, editor.FindAll(".sx-agent-editor__naming-failed").Count == 1));
        // A missing value attribute is read as an empty string, so a failed naming compares as "".
        editor.WaitForAssertion(() => Assert.Equal(expected ?? "", editor.Find(".sx-agent-editor__name input").GetAttribute("value") ?? ""));
    }
}

/*
 * Tests that the app root's initializers fill the shared capability registry and that its tools
 * then act on the root's services. The first test registers services as a host would, renders the
 * theme provider twice, and dispatches set-mode inside a pushed activation scope. The second shows
 * a root-scoped provider leaving the registry when its scope is disposed.
 */
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime;
using BrinoRex.Blazor.AspNetCore;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Core.Services;
using BrinoRex.Stubs.Model;
using Bunit;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.AiRuntime;

public class RootInitializerTests
{
    [Fact]
    public async Task The_root_runs_the_initializers_once_and_the_listed_set_mode_changes_the_theme()
    {
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // As the example host registers them.
        ctx.Services.AddNextDesignSystemWithAspNetCore();
        ctx.Services.AddSingleton<IChatClient, ToolCallingChatClient>();
        ctx.Services.AddSingleton<IAiConfigService, StandInModelSettings>();
        ctx.Services.AddBrinoRexAgentWorkspace().AddBrinoRexAssistant();
        var registry = ctx.Services.GetRequiredService<IBrinoRexAgentCapabilityRegistry>();
        // Registration alone adds nothing; the registry fills only when a root renders.
        Assert.Empty(registry.All());

        ctx.Render<SxThemeProvider>();
        var names = registry.All().Select(c => c.Name).ToList();
        Assert.Contains("set-mode", names);
        Assert.Contains("navigate-to-page", names);

        var changes = 0;
        registry.Changed += () => changes++;
        // A second render raises no Changed event, so the initializers ran only once.
        ctx.Render<SxThemeProvider>();
        Assert.Equal(0, changes);

        var tools = ctx.Services.GetRequiredService<IBrinoRexToolRegistry>();
        // Built without a permission policy or approval store.
        var dispatcher = new DefaultBrinoRexToolDispatcher(tools, ctx.Services.GetRequiredService<IBrinoRexToolExecutor>());
        // A run acts in its root's scope, as the workspace pushes it for a turn.
        using var scope = ctx.Services.GetRequiredService<IBrinoRexAgentCapabilityActivator>().PushScope(ctx.Services);
        var result = await dispatcher.DispatchAsync(new BrinoRexToolCall("1", "set-mode", new JsonObject { ["mode"] = "dark" }));
        Assert.True(result.Succeeded, result.Error);
        Assert.Equal(ThemeMode.Dark, ctx.Services.GetRequiredService<IThemeState>().Mode);
    }

    [Fact]
    public async Task A_root_scoped_provider_leaves_the_shared_registry_when_its_root_ends()
    {
        var services = new ServiceCollection()
            .AddSingleton<IAiConfigService, StandInModelSettings>()
            .AddBrinoRexAgentWorkspace()
            .BuildServiceProvider();
        var registry = services.GetRequiredService<IBrinoRexAgentCapabilityRegistry>();
        var root = services.CreateScope();
        // Runs only the static page initializer, inside the scope.
        await root.ServiceProvider.GetServices<ISxAppRootInitializer>().OfType<StaticPageCapabilityRootInitializer>().Single().InitializeAsync();

        var changes = 0;
        registry.Changed += () => changes++;
        // Disposing the scope removes its provider from the shared registry, raising Changed
        // exactly once.
        root.Dispose();
        Assert.Equal(1, changes);
    }
}

/*
 * Tests the agent runtime end to end. Capabilities registered in a host's registry become tools,
 * and a dispatcher runs them under a permission policy and a pending-approval store, which the
 * review queue model answers. Host builds one scoped provider holding the theme and its capability
 * module. Dispatcher wires that provider's registry, executor, default policy and approval store,
 * so every tool call in a test reaches the same ThemeState the test reads back. The same
 * dispatcher also sits behind the MCP HTTP endpoint and a chat harness; the Run and Post helpers
 * drive those paths through a prepared turn or a synthetic HTTP POST.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Providers;
using BrinoRex.AI.Runtime;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.AI.Runtime.Tools;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Core;
using BrinoRex.Stubs.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.AiRuntime;

public class AgentRuntimeTests
{
    /// <summary>The host as the library joins it: capability services, the theme, and its capability module in the registry.</summary>
    private static (IServiceProvider Services, ThemeState Theme) Host()
    {
        // The same ThemeState instance is registered as IThemeState and returned, so a test can
        // read the mode a capability changed without resolving anything again.
        var theme = new ThemeState();
        // Taking one scope's provider lets the scoped ThemeAgentCapabilities resolve; the root
        // provider is not kept, so it is never disposed by the tests.
        var services = new ServiceCollection()
            .AddSingleton<IThemeState>(theme)
            .AddScoped<ThemeAgentCapabilities>()
            .AddBrinoRexAgentCapabilities()
            .BuildServiceProvider()
            .CreateScope().ServiceProvider;
        // Registration happens after the provider is built, on the registry resolved from the
        // scope; without it the set-mode, set-font-scale and mode lookups in the tests would find
        // nothing.
        services.GetRequiredService<IBrinoRexAgentCapabilityRegistry>().Register(new ReflectionCapabilityProvider(
            typeof(ThemeAgentCapabilities), new BrinoRexAgentCapabilityActivation(true, null, typeof(ThemeAgentCapabilities))));
        return (services, theme);
    }

    /// <summary>
    /// Uses the host's own registry, executor and approval store with the default permission
    /// policy; the theme tools go through it without being held, since the first test awaits their
    /// results directly.
    /// </summary>
    private static DefaultBrinoRexToolDispatcher Dispatcher(IServiceProvider services) => new(
        services.GetRequiredService<IBrinoRexToolRegistry>(),
        services.GetRequiredService<IBrinoRexToolExecutor>(),
        permissionPolicy: new DefaultBrinoRexAgentPermissionPolicy(),
        pendingApprovalStore: services.GetRequiredService<IBrinoRexPendingApprovalStore>());

    [Fact]
    public async Task Registry_lists_the_host_capabilities_and_set_mode_changes_the_theme()
    {
        var (services, theme) = Host();
        // Both actions (set-mode, set-font-scale) and the state (mode) are listed by name as
        // capabilities.
        var names = services.GetRequiredService<IBrinoRexAgentCapabilityRegistry>().All().Select(c => c.Name).ToList();
        Assert.Contains("set-mode", names);
        Assert.Contains("set-font-scale", names);
        Assert.Contains("mode", names);

        var dispatcher = Dispatcher(services);
        // Lowercase "dark" is accepted and lands as ThemeMode.Dark, while the MCP tests pass
        // "Dark", so the mode argument matches either case.
        var result = await dispatcher.DispatchAsync(new BrinoRexToolCall("1", "set-mode", new JsonObject { ["mode"] = "dark" }));
        Assert.True(result.Succeeded, result.Error);
        Assert.Equal(ThemeMode.Dark, theme.Mode);

        // An unknown mode fails with InvalidArguments and leaves the theme at Dark, so a rejected
        // call changes nothing.
        var bad = await dispatcher.DispatchAsync(new BrinoRexToolCall("2", "set-mode", new JsonObject { ["mode"] = "purple" }));
        Assert.False(bad.Succeeded);
        Assert.Equal("InvalidArguments", bad.ErrorCode);
        Assert.Equal(ThemeMode.Dark, theme.Mode);

        // A state capability takes no arguments; its Summary is the current value as text, here
        // "Dark".
        var state = await dispatcher.DispatchAsync(new BrinoRexToolCall("3", "mode"));
        Assert.Equal("Dark", state.Summary);
    }

    [Fact]
    public async Task Permission_policy_refuses_critical_calls_and_holds_risky_ones_until_the_user_decides()
    {
        // One registry object serves as both the tool registry and the executor handed to the
        // dispatcher below.
        var registry = new BrinoRexToolRegistry();
        var runs = new List<string>();
        // One tool at each of three risk levels; every handler appends "name to" to runs, trimmed
        // when there is no "to" argument, so the list shows which calls really executed and with
        // which arguments.
        foreach (var (name, risk) in new[] { ("wipe", BrinoRexToolRiskLevel.Critical), ("publish", BrinoRexToolRiskLevel.High), ("rename", BrinoRexToolRiskLevel.Low) })
        {
            registry.Register(
                new BrinoRexToolDefinition(name, name, JsonSerializer.SerializeToElement(new { type = "object" })) { RiskLevel = risk },
                (call, _) => { runs.Add($"{call.ToolName} {call.Arguments?["to"]}".Trim()); return ValueTask.FromResult(new BrinoRexToolResult(call.Id, call.ToolName, true)); });
        }

        var store = new InMemoryBrinoRexPendingApprovalStore();
        var dispatcher = new DefaultBrinoRexToolDispatcher(registry, registry, permissionPolicy: new DefaultBrinoRexAgentPermissionPolicy(), pendingApprovalStore: store);
        // The queue model reads from the same store the dispatcher holds calls in, which is why
        // its provider holds only that store.
        await using var queue = new SxAgentReviewQueueModel();
        await queue.InitializeAsync(new SxPresentationModelContext(new ServiceCollection().AddSingleton<IBrinoRexPendingApprovalStore>(store).BuildServiceProvider()));

        // A critical-risk call is refused outright with PermissionDenied; it never reaches its
        // handler or the queue.
        var refused = await dispatcher.DispatchAsync(new BrinoRexToolCall("a", "wipe"));
        Assert.Equal("PermissionDenied", refused.ErrorCode);

        // The risky call waits in the review queue; approving it with changed arguments runs it with them.
        var held = dispatcher.DispatchAsync(new BrinoRexToolCall("b", "publish", new JsonObject { ["to"] = "draft" })).AsTask();
        // While publish is held, the low-risk rename still runs at once, so one pending approval
        // blocks no other call and runs gets "rename" first.
        Assert.True((await dispatcher.DispatchAsync(new BrinoRexToolCall("c", "rename"))).Succeeded);
        Assert.False(held.IsCompleted);
        // Assert.Single proves the high-risk publish is the only thing pending.
        var approval = Assert.Single(queue.PendingApprovals).ApprovalId;
        // The draft is raw JSON that replaces the held call's arguments, so approving with changes
        // runs publish with "to" = "live" and runs ends with "publish live", not "publish draft".
        queue.SetArgumentsDraft(approval, """{"to":"live"}""");
        await queue.ApproveWithChangesAsync(approval);
        // WaitAsync caps the wait at ten seconds, so a call that is never released fails the test
        // instead of hanging it.
        Assert.True((await held.WaitAsync(TimeSpan.FromSeconds(10))).Succeeded);
        Assert.Equal(new[] { "rename", "publish live" }, runs);

        // A denial answers the held call with the user's reason.
        var denied = dispatcher.DispatchAsync(new BrinoRexToolCall("d", "publish")).AsTask();
        // The earlier approval has left the store, so this argument-less publish is again the
        // single pending entry.
        approval = Assert.Single(queue.PendingApprovals).ApprovalId;
        // The reason set before DenyAsync is the text the refused call later carries in its Error.
        queue.SetDenyReason(approval, "not before Monday");
        await queue.DenyAsync(approval);
        var refusal = await denied.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("PermissionDenied", refusal.ErrorCode);
        Assert.Contains("not before Monday", refusal.Error);
        // Still two entries: the denied publish never executed.
        Assert.Equal(2, runs.Count);
        // Both decisions removed their entries, leaving nothing pending.
        Assert.Empty(store.Pending);
    }

    [Fact]
    public async Task Mcp_tools_call_in_a_bound_session_runs_the_capability_in_that_sessions_scope()
    {
        // IThemeState is scoped here, so each scope has its own theme, and validateScopes makes
        // resolving a scoped service from the root throw.
        var root = new ServiceCollection()
            .AddScoped<IThemeState, ThemeState>()
            .AddBrinoRexAgentWorkspace()
            .BuildServiceProvider(validateScopes: true);
        root.GetRequiredService<IBrinoRexAgentCapabilityRegistry>().Register(new ReflectionCapabilityProvider(
            typeof(ThemeAgentCapabilities), new BrinoRexAgentCapabilityActivation(true, null, typeof(ThemeAgentCapabilities))));
        // The page a run's session is bound to, and an MCP request in its own scope.
        var page = root.CreateScope().ServiceProvider;
        // Ties session-1 to the page scope for as long as the using keeps the binding alive.
        using var binding = root.GetRequiredService<IBrinoRexMcpSessionScopeRegistry>().Bind("session-1", page, null);
        // The endpoint lives in a different scope, so only the session binding can route the call
        // to the page's theme.
        var endpoint = root.CreateScope().ServiceProvider.GetRequiredService<BrinoRexMcpHttpEndpoint>();

        // The second argument is the session id; the reply is the JSON-RPC response text.
        var (_, reply, _) = await endpoint.HandleJsonAsync("""{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{"name":"set-mode","arguments":{"mode":"Dark"}}}""", "session-1");

        // The reply is passed as the failure message so a broken call shows the whole response;
        // the next check proves the call ran in the page scope.
        Assert.False(JsonNode.Parse(reply!)!["result"]!["isError"]!.GetValue<bool>(), reply);
        Assert.Equal(ThemeMode.Dark, page.GetRequiredService<IThemeState>().Mode);
    }

    [Fact]
    public async Task Mcp_tools_call_in_a_bound_session_waits_in_that_runs_review_queue_until_the_user_decides()
    {
        var root = new ServiceCollection().AddBrinoRexAgentWorkspace().BuildServiceProvider(validateScopes: true);
        // No theme here; the virtual-input initializer registers the capabilities, including
        // execute-virtual-input-action.
        await new VirtualInputAgentCapabilityRootInitializer(root.GetRequiredService<IBrinoRexAgentCapabilityRegistry>()).InitializeAsync();
        var page = root.CreateScope().ServiceProvider;
        using var binding = root.GetRequiredService<IBrinoRexMcpSessionScopeRegistry>().Bind("session-1", page, null);
        var endpoint = root.CreateScope().ServiceProvider.GetRequiredService<BrinoRexMcpHttpEndpoint>();
        await using var queue = new SxAgentReviewQueueModel();
        // The queue uses the page scope, so it sees approvals held for calls routed to that page's
        // session.
        await queue.InitializeAsync(new SxPresentationModelContext(page));

        // Not awaited: the high-risk call stays incomplete until the queue decides, and its "json"
        // argument is itself a JSON string.
        var call = endpoint.HandleJsonAsync("""{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{"name":"execute-virtual-input-action","arguments":{"json":"{\"type\":\"wait\"}"}}}""", "session-1");

        // The high-risk call waits in the run's review queue; the user's denial refuses it with the reason.
        var held = Assert.Single(queue.PendingApprovals);
        // The held approval's RunId is the MCP session id the call came in on.
        Assert.Equal("session-1", held.RunId);
        Assert.False(call.IsCompleted);
        queue.SetDenyReason(held.ApprovalId, "not on this page");
        await queue.DenyAsync(held.ApprovalId);
        // A denial comes back as a tool result with isError true and the reason in the first
        // content item's text, not as a JSON-RPC error.
        var result = JsonNode.Parse((await call.WaitAsync(TimeSpan.FromSeconds(10))).Reply!)!["result"]!;
        Assert.True(result["isError"]!.GetValue<bool>());
        Assert.Contains("not on this page", result["content"]![0]!["text"]!.GetValue<string>());
    }

    [Fact]
    public async Task Mcp_http_endpoint_lists_and_calls_tools()
    {
        var (services, theme) = Host();
        // Built directly over the host's capability exporter and dispatcher instead of resolved
        // from the container.
        var endpoint = new BrinoRexMcpHttpEndpoint(new BrinoRexMcpServer(
            services.GetRequiredService<IBrinoRexAgentCapabilityExporter>(), Dispatcher(services)));

        // initialize answers with a session id in the response header; Post returns it, and later
        // requests send it back.
        var init = await Post(endpoint, """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18"}}""");
        Assert.False(string.IsNullOrEmpty(init.Session));

        var list = await Post(endpoint, """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""", init.Session);
        // tools/list exposes the registry through the exporter, so both the theme's set-mode and
        // design-style must be named.
        var tools = list.Body!["result"]!["tools"]!.AsArray().Select(t => t!["name"]!.GetValue<string>()).ToList();
        Assert.Contains("set-mode", tools);
        Assert.Contains("design-style", tools);

        var call = await Post(endpoint, """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"set-mode","arguments":{"mode":"Light"}}}""", init.Session);
        Assert.False(call.Body!["result"]!["isError"]!.GetValue<bool>());
        // The call reaches the same ThemeState the host returned.
        Assert.Equal(ThemeMode.Light, theme.Mode);

        var unnamed = await Post(endpoint, """{"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"arguments":{}}}""", init.Session);
        // A tools/call with no name is a protocol error, -32602 (invalid params in JSON-RPC),
        // carried in "error" rather than in a result.
        Assert.Equal(-32602, unnamed.Body!["error"]!["code"]!.GetValue<int>());

        var unknown = await Post(endpoint, """{"jsonrpc":"2.0","id":5,"method":"tools/call","params":{"name":"no-such-tool"}}""", init.Session);
        // An unknown tool name instead comes back as a normal result with isError true.
        Assert.True(unknown.Body!["result"]!["isError"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Chat_harness_turn_through_the_model_stand_in_returns_text_and_runs_a_tool_call()
    {
        var (services, theme) = Host();
        var dispatcher = Dispatcher(services);
        // These prompts rely on ToolCallingChatClient treating "use <tool> key=value" as a tool
        // call and otherwise replying with a word count.
        var harness = new MeaiChatHarness("stand-in", new ToolCallingChatClient(), dispatcher);

        var events = await Run(harness, dispatcher, "Please use set-mode mode=Dark");
        Assert.Equal(ThemeMode.Dark, theme.Mode);
        var completed = Assert.Single(events.OfType<BrinoRexAgentToolCallCompletedEvent>());
        Assert.Equal("set-mode", completed.Result.ToolName);
        // The final message starts with "set-mode returned:", so the tool's result is fed back
        // into the reply.
        Assert.StartsWith("set-mode returned:", events.OfType<BrinoRexAgentMessageCompletedEvent>().Single().Message.Content);

        var plain = await Run(harness, dispatcher, "hello there");
        Assert.Empty(plain.OfType<BrinoRexAgentToolCallStartedEvent>());
        // "hello there" has 2 words, so the reply names "2 words" and no tool starts.
        Assert.Contains("2 words", plain.OfType<BrinoRexAgentMessageCompletedEvent>().Single().Message.Content);

        // "abc" is not a valid scale, so the tool call fails, yet the turn still completes once
        // rather than failing.
        var failing = await Run(harness, dispatcher, "use set-font-scale scale=abc");
        Assert.Single(failing.OfType<BrinoRexAgentToolCallFailedEvent>());
        Assert.Single(failing.OfType<BrinoRexAgentTurnCompletedEvent>());
    }

    /// <summary>
    /// Streams one turn through the harness and collects every event until the stream ends.
    /// </summary>
    private static async Task<List<BrinoRexAgentEvent>> Run(MeaiChatHarness harness, IBrinoRexToolDispatcher dispatcher, string text)
    {
        var message = new BrinoRexAgentMessage(BrinoRexAgentRole.User, text);
        var input = new BrinoRexAgentTurnInput("session", message);
        // The system text is fixed, the history is just the user message, and the tools are
        // whatever the dispatcher offers for this input, so the harness can call only what the
        // dispatcher can run.
        var turn = new BrinoRexPreparedAgentTurn(input.TurnId, input, "Help with the app.", [message], dispatcher.GetTools(input));
        var events = new List<BrinoRexAgentEvent>();
        await foreach (var e in harness.RunAsync(turn))
            events.Add(e);
        return events;
    }

    /// <summary>
    /// Fakes an HTTP POST with DefaultHttpContext: the body comes from the JSON, the session header
    /// is sent only when given, and the response is captured in a MemoryStream.
    /// </summary>
    private static async Task<(JsonNode? Body, string? Session)> Post(BrinoRexMcpHttpEndpoint endpoint, string json, string? session = null)
    {
        var context = new DefaultHttpContext();
        context.Request.Method = "POST";
        context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(json));
        if (session is not null)
            context.Request.Headers[BrinoRexMcpHttpEndpoint.SessionHeader] = session;
        var response = new MemoryStream();
        context.Response.Body = response;
        await endpoint.HandleAsync(context);
        var text = Encoding.UTF8.GetString(response.ToArray());
        // An empty response body yields a null Body; a missing session header reads back as an
        // empty string, which is why the initialize check uses IsNullOrEmpty.
        return (text.Length == 0 ? null : JsonNode.Parse(text), context.Response.Headers[BrinoRexMcpHttpEndpoint.SessionHeader].ToString());
    }
}

using System.Diagnostics;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Harnesses.OpenClaw;
using BrinoRex.AI.Runtime;
using BrinoRex.Core.Services;
using Xunit;

namespace BrinoRex.Blazor.Tests.AiRuntime;

public class AgentWorkspaceRegistrationTests
{
    /// <summary>Starts the OpenClaw gateway stand-in (stubs/BrinoRex.Stubs.AgentCli) and reads the address it prints.</summary>
    private static (Process Gateway, Uri Address) StartGateway(string token)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "BrinoRex.sln")))
            dir = dir.Parent;
        var program = Directory.GetFiles(Path.Combine(dir!.FullName, "stubs", "BrinoRex.Stubs.AgentCli", "bin"), "brinorex-agent-cli-stub", SearchOption.AllDirectories).First();
        var start = new ProcessStartInfo(program) { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var argument in new[] { "gateway", "--token", token })
            start.ArgumentList.Add(argument);
        var gateway = Process.Start(start)!;
        return (gateway, new Uri(gateway.StandardOutput.ReadLine()!));
    }

    private static async Task<List<BrinoRexAgentEvent>> Run(IBrinoRexAgentHarness harness, string text)
    {
        var message = new BrinoRexAgentMessage(BrinoRexAgentRole.User, text);
        var input = new BrinoRexAgentTurnInput("session", message);
        var events = new List<BrinoRexAgentEvent>();
        await foreach (var e in harness.RunAsync(new BrinoRexPreparedAgentTurn(input.TurnId, input, string.Empty, [message], [])))
            events.Add(e);
        return events;
    }

    [Fact]
    public async Task OpenClaw_harness_runs_a_turn_on_the_gateway_and_puts_exec_approvals_to_the_broker()
    {
        var (gateway, address) = StartGateway("secret");
        using var _ = gateway;
        try
        {
            var approved = new List<string>();
            var broker = new ResolvingPermissionBroker((approval, _) => { approved.Add(approval.Call.ToolName); return ValueTask.FromResult(true); });
            var harness = new OpenClawHarness(new OpenClawHarnessOptions { Endpoint = address, Token = "secret" }, broker);

            var events = await Run(harness, "please use exec command=ls");
            Assert.Equal(["exec"], approved);
            Assert.Single(events.OfType<BrinoRexAgentPermissionRequestedEvent>());
            Assert.Equal("exec", Assert.Single(events.OfType<BrinoRexAgentToolCallCompletedEvent>()).Result.ToolName);
            Assert.Contains("4 words", Assert.IsType<BrinoRexAgentTurnCompletedEvent>(events[^1]).Result.Message!.Content);

            var wrongToken = await Run(new OpenClawHarness(new OpenClawHarnessOptions { Endpoint = address, Token = "guess" }), "hello");
            Assert.Equal("OpenClawUnauthorized", Assert.IsType<BrinoRexAgentTurnFailedEvent>(Assert.Single(wrongToken)).Error.Code);
            var remote = await Run(new OpenClawHarness(new OpenClawHarnessOptions { Endpoint = new Uri("ws://example.org:18789") }), "hello");
            Assert.Equal("OpenClawRefused", Assert.IsType<BrinoRexAgentTurnFailedEvent>(Assert.Single(remote)).Error.Code);
        }
        finally
        {
            gateway.StandardInput.Close();
            gateway.WaitForExit(5000);
        }
    }
}

// Stands in for: the app's stored AI provider settings (the provider list a user configures, with
// endpoints and keys), which the example host does not have. It names two chat providers: the primary one, served
// by the model stand-in registered as the host's IChatClient (ToolCallingChatClient), and the diagnostics UI
// operator's planner, served by UiPlannerChatClient (keyed under its provider id); and, given the path of the
// agent-CLI stand-in (stubs/BrinoRex.Stubs.AgentCli), the CLI providers that start it.

using BrinoRex.Core.Services;

namespace BrinoRex.Stubs.Model;

public sealed class StandInModelSettings(string? agentCliPath = null) : IAiConfigService
{
    public const string UiPlannerProviderId = "ui-planner";

    public IReadOnlyList<AiProviderSettings> Providers { get; } =
        [new AiProviderSettings("model-stand-in", "Model stand-in") { Model = "stand-in" },
         new AiProviderSettings(UiPlannerProviderId, "UI planner stand-in"), .. CliProviders(agentCliPath)];

    public string? PrimaryProviderId => Providers[0].ProviderId;

    private static IEnumerable<AiProviderSettings> CliProviders(string? path) => path is null ? [] :
    [
        new("codex-cli", "Codex app server", AiProviderKind.Cli) { CommandPath = path },
        new("claude-code", "Claude Code", AiProviderKind.Cli) { CommandPath = path },
        new("gemini-cli", "Gemini CLI", AiProviderKind.Cli) { CommandPath = path },
        new("cursor-agent", "Cursor agent", AiProviderKind.Cli) { CommandPath = path },
    ];
}

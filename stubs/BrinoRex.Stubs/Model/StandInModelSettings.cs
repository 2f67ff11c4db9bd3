// Stands in for: the app's stored AI provider settings (the provider list a user configures, with
// endpoints and keys), which the example host does not have. It names two chat providers: the primary one, served
// by the model stand-in registered as the host's IChatClient (ToolCallingChatClient), and the diagnostics UI
// operator's planner, served by UiPlannerChatClient (keyed under its provider id).

using BrinoRex.Core.Services;

namespace BrinoRex.Stubs.Model;

public sealed class StandInModelSettings : IAiConfigService
{
    public const string UiPlannerProviderId = "ui-planner";

    public IReadOnlyList<AiProviderSettings> Providers { get; } =
        [new AiProviderSettings("model-stand-in", "Model stand-in") { Model = "stand-in" },
         new AiProviderSettings(UiPlannerProviderId, "UI planner stand-in")];

    public string? PrimaryProviderId => Providers[0].ProviderId;
}

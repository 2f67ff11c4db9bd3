// Stands in for: the app's stored AI provider settings (the provider list a user configures, with
// endpoints and keys), which the example host does not have. It names one chat provider, served
// by the model stand-in registered as the host's IChatClient (ToolCallingChatClient).

using BrinoRex.Core.Services;

namespace BrinoRex.Stubs.Model;

public sealed class StandInModelSettings : IAiConfigService
{
    public IReadOnlyList<AiProviderSettings> Providers { get; } =
        [new AiProviderSettings("model-stand-in", "Model stand-in") { Model = "stand-in" }];

    public string? PrimaryProviderId => Providers[0].ProviderId;
}

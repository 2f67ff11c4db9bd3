using BrinoRex.AI.Abstractions;
using BrinoRex.Core.Services;

namespace BrinoRex.AI.Runtime.Providers;

/// <summary>
/// Finds the harness a turn runs on: the provider the turn names (chat, CLI or OpenClaw, by the
/// provider's kind), else the backend the factory resolves as primary.
/// </summary>
public static class AgentBackendHarnessResolver
{
    public static IBrinoRexAgentHarness? Resolve(
        IAgentBackendFactory? factory,
        BrinoRexAgentTurnInput input,
        IBrinoRexToolDispatcher? dispatcher)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (factory is null)
            return null;

        var providerId = input.ProviderId;
        var modelId = input.ModelId;
        var kind = KindOf(input.HarnessId);
        if (string.IsNullOrWhiteSpace(providerId))
        {
            var selection = factory.ResolveBackendWithDiagnostics().Selection;
            if (selection is null)
                return null;
            providerId = selection.ProviderId;
            modelId ??= selection.ModelId;
            kind = selection.Kind;
        }

        return kind switch
        {
            AiProviderKind.Cli => factory.CreateStructuredCliHarnessForProvider(providerId, dispatcher),
            AiProviderKind.OpenClaw => factory.CreateOpenClawHarnessForProvider(providerId),
            // A chat turn without the app's tools still runs, offering none.
            AiProviderKind.Chat => factory.CreateChatHarnessForProvider(providerId, dispatcher ?? NoTools, modelId),
            _ => factory.CreateHarnessForProvider(providerId),
        };
    }

    private static readonly IBrinoRexToolDispatcher NoTools = NoToolsDispatcher();

    private static IBrinoRexToolDispatcher NoToolsDispatcher()
    {
        var registry = new BrinoRexToolRegistry();
        return new DefaultBrinoRexToolDispatcher(registry, registry);
    }

    private static AiProviderKind? KindOf(string? harnessId) => harnessId switch
    {
        null => null,
        _ when harnessId.StartsWith("brinorex.cli", StringComparison.OrdinalIgnoreCase) => AiProviderKind.Cli,
        _ when harnessId.StartsWith("brinorex.openclaw:", StringComparison.OrdinalIgnoreCase) => AiProviderKind.OpenClaw,
        _ when harnessId.StartsWith("brinorex.chat:", StringComparison.OrdinalIgnoreCase) => AiProviderKind.Chat,
        _ => null,
    };
}

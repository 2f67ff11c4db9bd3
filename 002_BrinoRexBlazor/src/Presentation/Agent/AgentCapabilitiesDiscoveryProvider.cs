/*
 * Supplies one discovery group, "AI", holding a single tile that links to /ai-capabilities. The
 * tile title is looked up under the "Discovery.AiCapabilities" key on each GetGroups call, so it
 * follows the localizer's current strings.
 */
using BrinoRex.Core;
using BrinoRex.Core.Discovery;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Discovery group whose sole tile opens the AI capabilities page.
/// </summary>
public sealed class AgentCapabilitiesDiscoveryProvider : IDiscoveryGroupProvider
{
    private readonly IBrinoRexLocalizer _localizer;

    public AgentCapabilitiesDiscoveryProvider(IBrinoRexLocalizer localizer)
    {
        _localizer = localizer;
    }

    /// <summary>
    /// A fixed ordering value shared with the other discovery group providers.
    /// </summary>
    public int Order => 900;

    public IReadOnlyList<DiscoveryGroup> GetGroups()
    {
        string title = _localizer["Discovery.AiCapabilities"];
        return
        [
            new DiscoveryGroup(
                "AI",
                "wand-magic-sparkles",
                [new DiscoveryTile("/ai-capabilities", "bolt", title, "ai-capabilities")],
                "ai"),
        ];
    }
}

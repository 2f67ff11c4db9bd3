using Microsoft.Extensions.AI;

namespace BrinoRex.AI.Providers.Abstractions;

/// <summary>Gives the <see cref="IChatClient"/> of a provider (endpoint, key and model as configured).</summary>
public interface IMeaiChatClientFactory
{
    IChatClient Create(string providerId, Uri? endpoint, string? apiKey, string? model);
}

using BrinoRex.AI.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Core.Services;

/// <summary>How a provider is reached: a chat model API, an agent CLI, or the OpenClaw gateway.</summary>
public enum AiProviderKind
{
    Chat,
    Cli,
    OpenClaw,
}

/// <summary>One configured AI provider.</summary>
public sealed record AiProviderSettings(string ProviderId, string DisplayName, AiProviderKind Kind = AiProviderKind.Chat)
{
    public bool Enabled { get; init; } = true;
    public Uri? Endpoint { get; init; }
    public string? ApiKey { get; init; }
    public string? Model { get; init; }
    /// <summary>Path of the CLI program (CLI providers).</summary>
    public string? CommandPath { get; init; }
    public string? WorkingDirectory { get; init; }
    /// <summary>Agent on the gateway (OpenClaw providers); the gateway's default agent when empty.</summary>
    public string? AgentId { get; init; }
    /// <summary>Allows an OpenClaw gateway that is not on this machine.</summary>
    public bool DangerouslyAllowRemote { get; init; }
    public AiAgentPermissionMode PermissionMode { get; init; }
}

/// <summary>How freely an agent CLI may act: <see cref="Default"/> leaves its own approval rules in force.</summary>
public enum AiAgentPermissionMode
{
    Default,
    Unrestricted,
}

/// <summary>The app's AI provider settings; the first enabled provider is the primary one unless one is named.</summary>
public interface IAiConfigService
{
    IReadOnlyList<AiProviderSettings> Providers { get; }

    string? PrimaryProviderId { get; }
}

/// <summary>An AI config service that loads its settings before first use.</summary>
public interface IInitializableAiConfigService : IAiConfigService
{
    Task InitializeAsync();
}

/// <summary>Which provider (and model) serves the agent.</summary>
public sealed record AgentBackendSelection(string ProviderId, string DisplayName, AiProviderKind Kind, string? ModelId)
{
    public bool IsChatBackend => Kind == AiProviderKind.Chat;

    /// <summary>The harness id the turn runs on: the engine prefix and the provider id.</summary>
    public string HarnessId => Kind switch
    {
        AiProviderKind.Cli => "brinorex.cli2:" + ProviderId,
        AiProviderKind.OpenClaw => "brinorex.openclaw:" + ProviderId,
        _ => "brinorex.chat:" + ProviderId,
    };

    /// <summary>The candidate the router picked; null when the user or the agent named the provider.</summary>
    public BrinoRexModelCandidate? RoutedCandidate { get; init; }

    /// <summary>The routing request this selection answers.</summary>
    public BrinoRexModelRouteRequest? RouteRequest { get; init; }

    /// <summary>The turn aimed at this backend.</summary>
    public BrinoRexAgentTurnInput ApplyTo(BrinoRexAgentTurnInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return input with { ProviderId = ProviderId, ModelId = ModelId ?? input.ModelId, HarnessId = HarnessId };
    }
}

/// <summary>The provider (and model) an agent definition pins.</summary>
public sealed record AgentBackendPreference(string ProviderId, string? ModelId);

/// <summary>One provider tried while resolving the backend, and why it was not usable.</summary>
public sealed record AgentBackendAttempt(string ProviderId, string DisplayName, bool Succeeded, string? Reason);

public sealed record AgentBackendResolution(AgentBackendSelection? Selection, IReadOnlyList<AgentBackendAttempt> Attempts)
{
    /// <summary>Why the backend asked for was not the one selected; null when it was.</summary>
    public string? RouteDegradeReason { get; init; }

    /// <summary>True when no provider is configured at all, so a caller may run without one.</summary>
    public bool AllowScriptedFallback => Selection is null && Attempts.Count == 0;
}

/// <summary>Resolves the configured AI backend and builds harnesses for providers.</summary>
public interface IAgentBackendFactory
{
    AgentBackendResolution ResolveBackendWithDiagnostics();

    /// <summary>
    /// Resolves the backend for a turn: the preferred provider when it is usable, else the agent's
    /// pinned provider, else the configured order; a skipped choice is named in the degrade reason.
    /// </summary>
    AgentBackendResolution ResolveBackendWithDiagnostics(
        string? preferredProviderId,
        BrinoRexRoutePolicy routePolicy,
        string? routeSessionId,
        AgentBackendPreference? agentPreference = null,
        string? preferredModelId = null);

    IBrinoRexAgentHarness? CreateChatHarnessForProvider(string providerId, IBrinoRexToolDispatcher dispatcher, string? modelId = null);

    IReadOnlyList<IBrinoRexAgentHarness> CreateChatHarnesses(IBrinoRexToolDispatcher dispatcher);

    IBrinoRexAgentHarness? CreateStructuredCliHarnessForProvider(string providerId, IBrinoRexToolDispatcher? dispatcher);

    IBrinoRexAgentHarness? CreateOpenClawHarnessForProvider(string providerId);

    /// <summary>A harness of whatever kind the provider is, without tools.</summary>
    IBrinoRexAgentHarness? CreateHarnessForProvider(string providerId);
}

/// <summary>
/// Backends from <see cref="IAiConfigService"/> and the harness factories registered in the
/// container. A provider is usable when it is enabled and a factory for its kind is registered;
/// chat providers also need an endpoint or key unless a chat client is registered for them.
/// </summary>
public sealed class AgentBackendFactory : IAgentBackendFactory
{
    private readonly IServiceProvider _services;

    public AgentBackendFactory(IServiceProvider services)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
    }

    private IReadOnlyList<AiProviderSettings> Providers =>
        _services.GetService<IAiConfigService>()?.Providers ?? Array.Empty<AiProviderSettings>();

    public AgentBackendResolution ResolveBackendWithDiagnostics()
    {
        var config = _services.GetService<IAiConfigService>();
        var ordered = Ordered(config?.PrimaryProviderId);

        var attempts = new List<AgentBackendAttempt>(ordered.Count);
        foreach (var provider in ordered)
        {
            var reason = WhyUnusable(provider);
            attempts.Add(new AgentBackendAttempt(provider.ProviderId, provider.DisplayName, reason is null, reason));
            if (reason is null)
            {
                return new AgentBackendResolution(
                    new AgentBackendSelection(provider.ProviderId, provider.DisplayName, provider.Kind, provider.Model),
                    attempts);
            }
        }

        return new AgentBackendResolution(null, attempts);
    }

    public AgentBackendResolution ResolveBackendWithDiagnostics(
        string? preferredProviderId,
        BrinoRexRoutePolicy routePolicy,
        string? routeSessionId,
        AgentBackendPreference? agentPreference = null,
        string? preferredModelId = null)
    {
        // "auto" (or nothing) leaves the choice to the agent's pin, then to the configured order.
        var explicitProvider = string.IsNullOrWhiteSpace(preferredProviderId)
            || string.Equals(preferredProviderId.Trim(), "auto", StringComparison.OrdinalIgnoreCase)
            ? null
            : preferredProviderId.Trim();
        var wanted = explicitProvider ?? agentPreference?.ProviderId;
        var wantedModel = preferredModelId ?? (explicitProvider is null ? agentPreference?.ModelId : null);
        var routeRequest = new BrinoRexModelRouteRequest(routeSessionId ?? string.Empty, routePolicy);

        var attempts = new List<AgentBackendAttempt>();
        foreach (var provider in Ordered(wanted ?? _services.GetService<IAiConfigService>()?.PrimaryProviderId))
        {
            var reason = WhyUnusable(provider);
            attempts.Add(new AgentBackendAttempt(provider.ProviderId, provider.DisplayName, reason is null, reason));
            if (reason is not null)
                continue;

            var isWanted = wanted is not null && string.Equals(provider.ProviderId, wanted, StringComparison.OrdinalIgnoreCase);
            var model = isWanted && !string.IsNullOrWhiteSpace(wantedModel) ? wantedModel : provider.Model;
            var selection = new AgentBackendSelection(provider.ProviderId, provider.DisplayName, provider.Kind, model)
            {
                RouteRequest = routeRequest,
                RoutedCandidate = wanted is null ? new BrinoRexModelCandidate(provider.ProviderId, model) : null,
            };
            string? degrade = null;
            if (wanted is not null && !isWanted)
            {
                var missed = attempts.FirstOrDefault(a => string.Equals(a.ProviderId, wanted, StringComparison.OrdinalIgnoreCase));
                degrade = $"{missed?.DisplayName ?? wanted} is {missed?.Reason ?? "not configured"}; using {provider.DisplayName}";
            }

            return new AgentBackendResolution(selection, attempts) { RouteDegradeReason = degrade };
        }

        return new AgentBackendResolution(null, attempts);
    }

    private List<AiProviderSettings> Ordered(string? firstProviderId) =>
        Providers
            .OrderByDescending(p => string.Equals(p.ProviderId, firstProviderId, StringComparison.OrdinalIgnoreCase))
            .ToList();

    public IBrinoRexAgentHarness? CreateChatHarnessForProvider(string providerId, IBrinoRexToolDispatcher dispatcher, string? modelId = null)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        var provider = Find(providerId);
        if (provider is null || provider.Kind != AiProviderKind.Chat || WhyUnusable(provider) is not null)
            return null;
        var factory = _services.GetService<ChatHarnessFactory>();
        return factory?.Invoke(ContextFor(provider, modelId, dispatcher), dispatcher);
    }

    public IReadOnlyList<IBrinoRexAgentHarness> CreateChatHarnesses(IBrinoRexToolDispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        var harnesses = new List<IBrinoRexAgentHarness>();
        foreach (var provider in Providers.Where(p => p.Kind == AiProviderKind.Chat))
        {
            if (CreateChatHarnessForProvider(provider.ProviderId, dispatcher) is { } harness)
                harnesses.Add(harness);
        }

        return harnesses;
    }

    public IBrinoRexAgentHarness? CreateStructuredCliHarnessForProvider(string providerId, IBrinoRexToolDispatcher? dispatcher)
    {
        var provider = Find(providerId);
        if (provider is null || provider.Kind != AiProviderKind.Cli || WhyUnusable(provider) is not null)
            return null;
        return _services.GetService<StructuredCliHarnessFactory>()?.Invoke(ContextFor(provider, null, dispatcher));
    }

    public IBrinoRexAgentHarness? CreateOpenClawHarnessForProvider(string providerId)
    {
        var provider = Find(providerId);
        if (provider is null || provider.Kind != AiProviderKind.OpenClaw || WhyUnusable(provider) is not null)
            return null;
        return _services.GetService<OpenClawHarnessFactory>()?.Invoke(ContextFor(provider, null, null));
    }

    public IBrinoRexAgentHarness? CreateHarnessForProvider(string providerId) => Find(providerId)?.Kind switch
    {
        AiProviderKind.Cli => CreateStructuredCliHarnessForProvider(providerId, null),
        AiProviderKind.OpenClaw => CreateOpenClawHarnessForProvider(providerId),
        AiProviderKind.Chat when _services.GetService<IBrinoRexToolDispatcher>() is { } dispatcher => CreateChatHarnessForProvider(providerId, dispatcher),
        _ => null,
    };

    private AiProviderSettings? Find(string? providerId) =>
        string.IsNullOrWhiteSpace(providerId)
            ? null
            : Providers.FirstOrDefault(p => string.Equals(p.ProviderId, providerId.Trim(), StringComparison.OrdinalIgnoreCase));

    private string? WhyUnusable(AiProviderSettings provider)
    {
        if (!provider.Enabled)
            return "disabled";
        return provider.Kind switch
        {
            AiProviderKind.Chat when _services.GetService<ChatHarnessFactory>() is null => "no chat harness registered",
            AiProviderKind.Cli when _services.GetService<StructuredCliHarnessFactory>() is null => "no CLI harness registered",
            AiProviderKind.Cli when string.IsNullOrWhiteSpace(provider.CommandPath) => "no CLI path configured",
            AiProviderKind.Cli when _services.GetService<IAgentProcessLaunchPolicy>()?.GetRefusal(provider.CommandPath!) is { } refusal => refusal,
            AiProviderKind.OpenClaw when _services.GetService<OpenClawHarnessFactory>() is null => "OpenClaw is not available on this host",
            AiProviderKind.OpenClaw when provider.Endpoint is null => "no gateway endpoint configured",
            _ => null,
        };
    }

    private BrinoRexAgentHarnessContext ContextFor(AiProviderSettings provider, string? modelId, IBrinoRexToolDispatcher? dispatcher) => new()
    {
        HarnessId = provider.ProviderId,
        ProviderId = provider.ProviderId,
        Endpoint = provider.Endpoint,
        ApiKey = provider.ApiKey,
        Model = string.IsNullOrWhiteSpace(modelId) ? provider.Model : modelId,
        CommandPath = provider.CommandPath,
        WorkingDirectory = provider.WorkingDirectory,
        // The app's MCP endpoint on the port the host listens on, which the CLI harnesses hand their CLI.
        McpEndpointUrl = _services.GetService<Diagnostics.IDiagnosticsEndpointService>()?.CurrentPort is > 0 and var port
            ? $"http://127.0.0.1:{port}/api/diag/agent/mcp"
            : null,
        ToolDispatcher = dispatcher,
        Token = provider.Kind == AiProviderKind.OpenClaw ? provider.ApiKey : null,
        AgentId = provider.AgentId,
        DangerouslyAllowRemote = provider.DangerouslyAllowRemote,
        PermissionMode = provider.PermissionMode,
    };
}

namespace BrinoRex.AI.Abstractions;

/// <summary>How a backend is picked when the user leaves the choice to the router.</summary>
public enum BrinoRexRoutePolicy
{
    Balanced,
    Auto,
    CostAware,
    LatencyAware,
    QualityFirst,
    Quality = QualityFirst,
    /// <summary>Starts on the fast model and moves up when it fails.</summary>
    Adjusting,
}

/// <summary>A provider and model the router can send a turn to.</summary>
public sealed record BrinoRexModelCandidate(string ProviderId, string? ModelId);

/// <summary>What a routing decision was asked for: the session it sticks to and the policy.</summary>
public sealed record BrinoRexModelRouteRequest(string SessionId, BrinoRexRoutePolicy Policy);

/// <summary>Why a model call failed, as far as routing cares.</summary>
public enum BrinoRexModelFailureKind
{
    Unknown,
    /// <summary>The provider could not be reached or refused service (down, overloaded, rate limited).</summary>
    Unavailable,
    /// <summary>The key or sign-in was refused.</summary>
    Unauthorized,
    /// <summary>The request was too large for the model's context.</summary>
    ContextTooLarge,
    /// <summary>The model answered, but not usably.</summary>
    BadResponse,
}

public static class BrinoRexModelFailureClassification
{
    /// <summary>Classifies a failure from its message and details.</summary>
    public static BrinoRexModelFailureKind Classify(string? message, string? details = null)
    {
        var text = $"{message} {details}";
        if (string.IsNullOrWhiteSpace(text))
            return BrinoRexModelFailureKind.Unknown;
        if (ContainsAny(text, "401", "403", "unauthorized", "forbidden", "api key", "invalid key", "authentication"))
            return BrinoRexModelFailureKind.Unauthorized;
        if (ContainsAny(text, "context length", "context window", "too many tokens", "maximum context", "too long"))
            return BrinoRexModelFailureKind.ContextTooLarge;
        if (ContainsAny(text, "429", "rate limit", "503", "502", "unavailable", "overloaded", "timed out", "timeout",
                "connection refused", "no such host", "could not connect", "not reachable", "unreachable"))
            return BrinoRexModelFailureKind.Unavailable;
        if (ContainsAny(text, "invalid json", "malformed", "unexpected response", "parse"))
            return BrinoRexModelFailureKind.BadResponse;
        return BrinoRexModelFailureKind.Unknown;
    }

    private static bool ContainsAny(string text, params string[] needles) =>
        needles.Any(needle => text.Contains(needle, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Picks backends by policy and learns from how the routed calls went.</summary>
public interface IBrinoRexModelRouter
{
    void ReportSuccess(BrinoRexModelCandidate candidate, string sessionId, TimeSpan? observedLatency);

    Task ReportFailureAsync(BrinoRexModelCandidate candidate, BrinoRexModelFailureKind kind, BrinoRexModelRouteRequest request, CancellationToken cancellationToken = default);
}

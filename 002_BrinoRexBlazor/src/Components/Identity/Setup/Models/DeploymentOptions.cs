namespace BrinoRex.Blazor.Components.Identity.Setup.Models;

/// <summary>Port and realm configuration for the Keycloak deployment.</summary>
public record DeploymentOptions
{
    public int KeycloakPort { get; init; } = 5088;
    public int DataServerPort { get; init; } = 5199;
    public string RealmName { get; init; } = "brinorex";
}

/// <summary>Progress report emitted during a deployment step.</summary>
public record DeploymentProgress
{
    public string Step { get; init; } = "";
    public int PercentComplete { get; init; }
    public string Message { get; init; } = "";
    public bool IsError { get; init; }
    public bool IsComplete { get; init; }
    /// <summary>
    /// Initialized to an empty list, so callers can append entries without a null check; init only
    /// blocks replacing the list, not adding to it.
    /// </summary>
    public List<DeploymentLogEntry> LogEntries { get; init; } = new();
}

/// <summary>A single log entry in the deployment progress.</summary>
public record DeploymentLogEntry
{
    /// <summary>
    /// Defaults to local time at creation, not UTC, so entries built without a timestamp carry the
    /// machine's local clock.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public string Message { get; init; } = "";
    public DeploymentLogLevel Level { get; init; }
}

/// <summary>Outcome of a deployment validation.</summary>
public record ValidationResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string? Issuer { get; init; }
    /// <summary>
    /// Starts empty rather than null, so a result with no checks enumerates as zero items.
    /// </summary>
    public List<string> Checks { get; init; } = new();
}

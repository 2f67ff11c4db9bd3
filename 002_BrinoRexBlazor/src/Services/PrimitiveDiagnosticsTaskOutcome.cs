/*
 * Defines the four outcome statuses of a diagnostics task, a case-insensitive check that a string
 * is one of them, and a mapping onto operation statuses. The record pairs a status with its
 * summary, evidence and remaining work.
 */
namespace BrinoRex.Blazor.Services;

internal static class PrimitiveDiagnosticsTaskOutcomeStatuses
{
    public const string Completed = "completed";
    public const string Partial = "partial";
    public const string Failed = "failed";
    public const string Blocked = "blocked";

    public static bool IsKnown(string status) =>
        string.Equals(status, Completed, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, Partial, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, Failed, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, Blocked, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The match is case-insensitive. "COMPLETED" maps to "succeeded" and "Partial" to "partial".
    /// Blocked, unknown strings and null all map to "failed".
    /// </summary>
    public static string ToOperationStatus(string status) =>
        string.Equals(status, Completed, StringComparison.OrdinalIgnoreCase) ? "succeeded" :
        string.Equals(status, Partial, StringComparison.OrdinalIgnoreCase) ? Partial :
        Failed;
}

internal sealed record PrimitiveDiagnosticsTaskOutcome(
    string Status,
    string Summary,
    string Evidence,
    string RemainingWork);

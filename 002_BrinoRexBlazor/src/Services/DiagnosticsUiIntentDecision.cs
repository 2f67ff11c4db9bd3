/*
 * Records holding a yes/no UI-operation verdict, and a classification attempt that pairs it with
 * the backend resolution, raw response and error.
 */
using BrinoRex.Core.Services;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Confidence and Reason default to null, so a verdict can be built from the flag alone.
/// </summary>
internal sealed record DiagnosticsUiIntentDecision(
    bool IsUiOperation,
    double? Confidence = null,
    string? Reason = null);

internal sealed record DiagnosticsUiIntentClassificationAttempt(
    DiagnosticsUiIntentDecision Decision,
    AgentBackendResolution Resolution,
    string? RawResponse,
    string? Error);

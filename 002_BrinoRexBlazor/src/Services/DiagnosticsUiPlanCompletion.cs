/*
 * Immutable record of eight optional values, all defaulting to null, with JSON payloads kept as
 * plain strings.
 */
namespace BrinoRex.Blazor.Services;

internal sealed record DiagnosticsUiPlanCompletion(
    string? OperationKind = null,
    string? TargetRoute = null,
    string? PropertyJson = null,
    string? PlanJson = null,
    string? RequestCoverageJson = null,
    double? Confidence = null,
    string? Notes = null,
    string? DiagnosticGapsJson = null);

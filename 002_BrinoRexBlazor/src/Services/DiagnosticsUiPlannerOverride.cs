/*
 * Immutable record of four optional strings, each defaulting to null.
 */
namespace BrinoRex.Blazor.Services;

internal sealed record DiagnosticsUiPlannerOverride(
    string? PreferredProviderId = null,
    string? PreferredModelId = null,
    string? RoutePolicy = null,
    string? RouteSessionId = null);

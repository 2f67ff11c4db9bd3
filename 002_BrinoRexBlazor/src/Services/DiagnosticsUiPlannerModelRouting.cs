/*
 * Reports the outcome of a routed model call back to the model router as best-effort telemetry.
 * Both methods do nothing unless a router, a routed candidate and a route request are all present.
 * Any exception the router throws is swallowed. Success reports the elapsed time, and failure
 * reports a failure kind that is either supplied or classified from the message and details.
 */
using System;
using BrinoRex.AI.Abstractions;
using BrinoRex.Core.Services;

namespace BrinoRex.Blazor.Services;

internal static class DiagnosticsUiPlannerModelRouting
{
    public static void ReportSuccess(
        IBrinoRexModelRouter? router,
        AgentBackendSelection? selection,
        long elapsedMs)
    {
        // The null-conditional on selection keeps this check from throwing when selection is null.
        // That also makes the later selection.RouteRequest accesses non-null.
        if (router is null || selection?.RoutedCandidate is null || selection.RouteRequest is null)
        {
            return;
        }

        try
        {
            // Negative elapsed values are clamped, so -5 ms is reported as TimeSpan.Zero.
            router.ReportSuccess(
                selection.RoutedCandidate,
                selection.RouteRequest.SessionId,
                TimeSpan.FromMilliseconds(Math.Max(0L, elapsedMs)));
        }
        catch (Exception)
        {
            // Best-effort telemetry only.
        }
    }

    public static async Task ReportFailureAsync(
        IBrinoRexModelRouter? router,
        AgentBackendSelection? selection,
        string? message,
        string? details = null,
        BrinoRexModelFailureKind? failureKind = null)
    {
        if (router is null || selection?.RoutedCandidate is null || selection.RouteRequest is null)
        {
            return;
        }

        try
        {
            // An explicit failureKind takes precedence. Only when it is null is the kind
            // classified from message and details, either of which may be null.
            await router
                .ReportFailureAsync(
                    selection.RoutedCandidate,
                    failureKind ?? BrinoRexModelFailureClassification.Classify(message, details),
                    selection.RouteRequest)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Best-effort telemetry only.
        }
    }
}

using Microsoft.Extensions.AI;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Core.Services.Diagnostics;
using BrinoRex.Identity.Fcl;
using BrinoRex.InternetOfThings;
using BrinoRex.InternetOfThings.Fcl;
using BrinoRex.Technology.Micrologix.Fcl;
using BrinoRex.Technology.NetworkPerformance.Fcl;
using BrinoRex.Technology.PLC.Fcl;
using BrinoRex.Technology.RobotOperatingSystem.Fcl;
using BrinoRex.Technology.Typelib;

namespace BrinoRex.Blazor.Presentation.Agent;

public sealed partial class DiagnosticsUiOperatorCapabilities
{
    private sealed partial record OperatorPlanArguments(
        string OperationKind,
        string TargetRoute,
        string PlanJson,
        string PropertyJson,
        string RequestCoverageJson,
        double? Confidence,
        string? PlannerProviderId,
        string? PlannerModelId,
        string? PlannerRoutePolicy,
        string? PlannerRouteSessionId,
        string DiagnosticGapsJson,
        string CompletionSource);

    /// <summary>
    /// Result of completing a component property plan: the property JSON and its request coverage
    /// JSON, kept with the mutation schema result. Confidence defaults to null when no score is
    /// supplied.
    /// </summary>
    private sealed record ComponentPropertyPlanCompletion(
        string PropertyJson,
        string RequestCoverageJson,
        SxComponentPropertyMutationResult Schema,
        double? Confidence = null);

    /// <summary>
    /// Replacement property and coverage JSON for a plan whose request coverage was repaired, with
    /// a Reason string stating why.
    /// </summary>
    private sealed record ComponentPropertyCoverageRepair(
        string PropertyJson,
        string RequestCoverageJson,
        string Reason);

    /// <summary>
    /// Outcome of a repaired property mutation, kept together with the route, its navigation
    /// result, the coverage validation and the coverage JSON.
    /// </summary>
    private sealed record ComponentPropertyMutationRepairResult(
        SxComponentPropertyMutationResult MutationResult,
        string Route,
        OperatorNavigationResult Navigation,
        PropertyCoverageValidation CoverageValidation,
        string RequestCoverageJson);

    /// <summary>
    /// Repaired virtual input plan, holding the input sequence and the interaction map current for
    /// that route and navigation.
    /// </summary>
    private sealed record VirtualInputPlanRepairResult(
        OperatorPlanArguments Plan,
        string Route,
        OperatorNavigationResult Navigation,
        VirtualInputSequenceRequest Sequence,
        InteractionMapResult CurrentMap);

    private sealed partial record StructuredPlanReplanResult(
        OperatorPlanArguments Plan,
        string Route,
        OperatorNavigationResult? Navigation = null);
}

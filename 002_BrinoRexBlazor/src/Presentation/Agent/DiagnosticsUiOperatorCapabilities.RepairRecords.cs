/*
 * Declares private nested records for the partial DiagnosticsUiOperatorCapabilities class, each
 * bundling values that travel together for component property plans, coverage repairs, mutation
 * repair outcomes, virtual input plan repairs and structured replans.
 */
using Microsoft.Extensions.AI;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Presentation.Agent;

public sealed partial class DiagnosticsUiOperatorCapabilities
{

    /// <summary>
    /// Schema and Confidence default to null, so a completion can be built from the two JSON
    /// strings alone.
    /// </summary>
    private sealed record ComponentPropertyPlanCompletion(
        string PropertyJson,
        string RequestCoverageJson,
        SxComponentPropertyMutationResult? Schema = null,
        double? Confidence = null);

    /// <summary>
    /// Pairs the property and request-coverage JSON with a required Reason string.
    /// </summary>
    private sealed record ComponentPropertyCoverageRepair(
        string PropertyJson,
        string RequestCoverageJson,
        string Reason);

    /// <summary>
    /// Every field is non-nullable here, unlike the optional values on the completion record.
    /// </summary>
    private sealed record ComponentPropertyMutationRepairResult(
        SxComponentPropertyMutationResult MutationResult,
        string Route,
        OperatorNavigationResult Navigation,
        PropertyCoverageValidation CoverageValidation,
        string RequestCoverageJson);

    private sealed partial record VirtualInputPlanRepairResult(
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

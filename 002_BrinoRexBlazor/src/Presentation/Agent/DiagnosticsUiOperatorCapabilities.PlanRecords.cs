/*
 * Declares private immutable records for object-action plans, the results of running them, and the
 * outcomes of validation and navigation checks. Because they are private and nested, only this
 * class can create or read them.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Presentation.Agent;

public sealed partial class DiagnosticsUiOperatorCapabilities
{

    /// <summary>
    /// Outcome of a validation check: Succeeded alone is enough for a success, since ErrorCode and
    /// Error default to null.
    /// </summary>
    private sealed record VirtualInputPlanValidation(
        bool Succeeded,
        string? ErrorCode = null,
        string? Error = null);

    /// <summary>
    /// Ordered steps of a plan; record equality compares the list reference, not its contents.
    /// </summary>
    private sealed record AgentObjectActionPlan(IReadOnlyList<AgentObjectActionStep> Actions);

    /// <summary>
    /// Names a member on the object matched by ObjectQuery; Arguments and ScopeKey are optional.
    /// </summary>
    private sealed record AgentObjectActionStep(
        string ObjectQuery,
        string MemberName,
        JsonObject? Arguments = null,
        string? ScopeKey = null);

    /// <summary>
    /// Pairs a step with the invoke result it produced.
    /// </summary>
    private sealed record AgentObjectActionExecutionStep(
        AgentObjectActionStep Step,
        DiagnosticsAgentObjectInvokeResult Result);

    /// <summary>
    /// Overall outcome, with the per-step results and an optional error message.
    /// </summary>
    private sealed record AgentObjectActionExecutionResult(
        bool Succeeded,
        IReadOnlyList<AgentObjectActionExecutionStep> Results,
        string? Error = null);

    /// <summary>
    /// Coverage holds JSON details and stays null unless supplied.
    /// </summary>
    private sealed record PropertyCoverageValidation(
        bool Succeeded,
        string? Error = null,
        JsonNode? Coverage = null);

    private sealed partial record OperatorNavigationResult(
        bool Succeeded,
        string? Route,
        string? CurrentRoute,
        string? Error,
        bool Skipped,
        string? Reason,
        string? Method = null,
        bool Visual = false);
}

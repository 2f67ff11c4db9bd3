/*
 * Outcome of a submit call. Only Submitted is required; the other fields default to idle with no
 * errors.
 */
namespace BrinoRex.Blazor.Services;

public sealed record SxAssistantSubmitResult(
    bool Submitted,
    bool ReplacedRunningRun = false,
    bool BecameIdle = true,
    string? AssistantStatus = null,
    string? AssistantError = null,
    string? Error = null);

/*
 * Starts a new agent run from a saved run by recovering that run's first user prompt and sending
 * it back through the normal turn-building and run-start path. Both methods take the same steps in
 * the same order: recover the prompt, prepare a fresh conversation, build the turn input, then
 * start the run. They differ only in the experience mode and in whether the saved run id is passed
 * on as the prior run.
 */
using System.Text.Json;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.Blazor.Presentation;

public sealed partial class SxAgentWorkspaceModel : SxComponentModel
{
    /// <summary>
    /// Starts a fresh one-shot run with the run-as agent, using the first user prompt recovered from the
    /// saved run.
    /// </summary>
    public async Task RerunConversationAsync(string runId)
    {
        string? firstPrompt = await DeriveFirstUserPromptAsync(runId);
        // A missing prompt sets the shared error message and returns before any conversation is
        // prepared.
        if (firstPrompt is null)
        {
            _errorMessage = Localize(
                "SxAgentWorkspace.RerunPromptMissing",
                "Could not recover the first user prompt from run {0}; cannot re-run.",
                runId)!;
            NotifyChanged();
            return;
        }

        // This runs before the input is built, so a build error reported below arrives after the
        // conversation has already been prepared.
        PrepareFreshConversation();

        AgentTurnInputBuildResult buildResult = BuildTurnInput(firstPrompt);
        if (buildResult.ErrorMessage is not null)
        {
            await ShowStartupFailureAsync(buildResult.ErrorMessage);
            return;
        }

        // One-shot mode with no PriorRunId: the saved run only supplies the prompt, and the
        // backend and route policy chosen while building the input go along with the request.
        await StartRunCoreAsync(new BrinoRexAgentRunRequest(AppId, buildResult.Value!)
        {
            Name = RunName,
            AgentId = RunAsAgentId,
            AgentName = _runAsAgent?.Name,
            ExperienceMode = BrinoRexAgentExperienceMode.OneShot
        }, backend: buildResult.Backend, routePolicy: buildResult.RoutePolicy);
    }

    /// <summary>
    /// Resumes a saved run as a conversation, using its first user prompt and passing the run as the
    /// prior run.
    /// </summary>
    public async Task ResumeConversationAsync(string runId)
    {
        string? firstPrompt = await DeriveFirstUserPromptAsync(runId);
        if (firstPrompt is null)
        {
            _errorMessage = Localize(
                "SxAgentWorkspace.ResumePromptMissing",
                "Could not recover the first user prompt from run {0}; cannot resume.",
                runId)!;
            NotifyChanged();
            return;
        }

        PrepareFreshConversation();

        AgentTurnInputBuildResult buildResult = BuildTurnInput(firstPrompt);
        if (buildResult.ErrorMessage is not null)
        {
            await ShowStartupFailureAsync(buildResult.ErrorMessage);
            return;
        }

        // Unlike a re-run, the saved run id goes in as PriorRunId and the mode is Conversation.
        await StartRunCoreAsync(new BrinoRexAgentRunRequest(AppId, buildResult.Value!)
        {
            Name = RunName,
            AgentId = RunAsAgentId,
            AgentName = _runAsAgent?.Name,
            PriorRunId = runId,
            ExperienceMode = BrinoRexAgentExperienceMode.Conversation
        }, backend: buildResult.Backend, routePolicy: buildResult.RoutePolicy);
    }
}

/*
 * Drives an agent chat workspace. It keeps the live transcript of the open conversation and starts
 * runs through an orchestrator, building a local one when none is injected. While a run is active
 * it steers or queues new messages, and it turns numbered-list answers into quick-reply choice
 * prompts. A prompt flows through BuildTurnInput, which resolves a backend and route notice, then
 * BuildRunRequestForPrompt, which adds tools, metadata and prompt sections, then
 * StartRunCoreAsync. The conversation list with its pins, order, archive and lock flags, selection
 * and deletion is derived from a history snapshot. It is rebuilt under _listsGate after each
 * change, followed by NotifyChanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime;
using BrinoRex.AI.Runtime.Tools;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Presentation.Speech;
using BrinoRex.Core;
using BrinoRex.Core.Services;
using BrinoRex.Core.Services.Diagnostics;
using BrinoRex.Core.Services.Execution;

namespace BrinoRex.Blazor.Presentation;

public sealed partial class SxAgentWorkspaceModel : SxComponentModel
{
    /// <summary>
    /// Never null after construction; the constructor subscribes to its RunCompleted event and
    /// unsubscribes on dispose.
    /// </summary>
    private readonly IBrinoRexAgentOrchestrator _orchestrator;
    /// <summary>
    /// When null, BuildTurnInput skips backend routing entirely and returns a plain turn input with
    /// no backend selection and no route notice.
    /// </summary>
    private readonly IAgentBackendFactory? _backendFactory;
    private readonly IBrinoRexLocalizer? _localizer;
    private readonly IBrinoRexModelRouter? _modelRouter;
    private readonly IBrinoRexAgentDirectory? _agentDirectory;
    private readonly IBrinoRexAgentCapabilityRegistry? _capabilities;
    private readonly IBrinoRexAgentCapabilityActivator? _activator;
    private readonly IBrinoRexMcpSessionScopeRegistry? _mcpSessionScopes;
    private readonly IDiagnosticsAdvisoryLogService? _diagnosticsAdvisoryLog;
    private readonly IDiagnosticsAgentRunTelemetryService? _diagnosticsRunTelemetry;
    private readonly IDiagnosticsOperationAuditService? _diagnosticsOperationAudit;
    /// <summary>
    /// Live transcript of the open conversation, including user messages added locally before the
    /// orchestrator echoes them back.
    /// </summary>
    private readonly List<BrinoRexAgentEvent> _events = new();
    /// <summary>
    /// One echo key per locally shown user message, formed as turn id, newline, trimmed content; a
    /// matching echo from the orchestrator consumes the key instead of being shown twice.
    /// </summary>
    private readonly List<string> _pendingSyntheticUserEchoKeys = new();
    /// <summary>
    /// Queue of composer messages; entries with AutoStartAfterRun are taken by
    /// TryDequeuePendingComposerMessage, while transcriptions are queued without it and wait for
    /// the user to insert them.
    /// </summary>
    private readonly List<SxAgentPendingComposerMessage> _pendingComposerMessages = new();
    /// <summary>
    /// Turn ids whose assistant message is shown in the choice panel rather than inline;
    /// OfferChoicePrompt adds to it.
    /// </summary>
    private readonly HashSet<string> _panelizedChoiceMessageTurnIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Turn ids whose choice prompt was answered or closed; OfferChoicePrompt skips them and
    /// RestoreChoicePrompt refuses them.
    /// </summary>
    private readonly HashSet<string> _answeredChoicePromptIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Turn ids whose choice prompt was hidden but can be restored; OfferChoicePrompt skips them
    /// too, so a re-completed turn does not pop it back open.
    /// </summary>
    private readonly HashSet<string> _dismissedChoicePromptIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds conversation keys, not run ids: SelectConversationCore resolves every incoming id
    /// through ResolveConversationKey first.
    /// </summary>
    private readonly HashSet<string> _selectedConversationKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// These key sets are written with conversation keys (resolved or group keys), so one entry
    /// covers every run of a conversation.
    /// </summary>
    private readonly HashSet<string> _pinnedRunIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _lockedRunIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _unlockedRunIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _archivedRunIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _deletedRunIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Used as a concurrent set of conversation keys; the byte value carries nothing.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _unreadConversationKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// The user-visible order of conversation keys; RebuildConversationListsCore puts unseen keys
    /// at the front, MoveConversation repositions keys and deletion removes them.
    /// </summary>
    private readonly List<string> _conversationOrder = new();
    /// <summary>
    /// Replaced as a whole under _listsGate: AllRuns is everything the orchestrator listed, History
    /// drops deleted conversations, EffectiveStatuses maps each conversation key to its latest
    /// run's status.
    /// </summary>
    private HistorySnapshot _history = HistorySnapshot.Empty;
    // Run completions refresh the lists from the orchestrator's thread while the UI works on them.
    private readonly object _listsGate = new();
    /// <summary>
    /// Every row in display order before the archive and running-only filters, so
    /// FindConversationItem can still find a hidden row.
    /// </summary>
    private IReadOnlyList<SxAgentConversationListItem> _allConversationItems = Array.Empty<SxAgentConversationListItem>();
    /// <summary>
    /// The live run's handle; messages are steered through it only while IsRunning is true and it
    /// is set.
    /// </summary>
    private IBrinoRexAgentRunHandle? _handle;
    private CancellationTokenSource? _runCts;
    private IServiceProvider? _renderScope;
    private BrinoRexAgentDefinition? _runAsAgent;
    private string? _errorMessage;
    /// <summary>
    /// The provider/model pair of the last degraded route, formed as provider id, slash, model id;
    /// it stops the same degrade notice from repeating and triggers a recovery notice once routing
    /// picks a selection without a degrade reason.
    /// </summary>
    private string? _activeRouteDegradeKey;
    private string? _selectionAnchorKey;
    /// <summary>
    /// Set by SelectBackend; when true, BuildTurnInput no longer treats an unavailable
    /// PreferredProviderId as grounds for the scripted fallback.
    /// </summary>
    private bool _preferredBackendChosenByUser;
    /// <summary>
    /// The open conversation's lock and archive flags live apart from the key sets because its row
    /// and IsRunLocked read these directly.
    /// </summary>
    private bool _currentConversationLocked;
    private bool _currentConversationArchived;

    /// <summary>
    /// Every dependency is optional; a tool dispatcher is built here only when both a registry and
    /// an executor are supplied and no dispatcher was passed.
    /// </summary>
    public SxAgentWorkspaceModel(
        IBrinoRexAgentOrchestrator? orchestrator = null,
        IAgentBackendFactory? backendFactory = null,
        IBrinoRexToolDispatcher? toolDispatcher = null,
        IBrinoRexToolRegistry? toolRegistry = null,
        IBrinoRexToolExecutor? toolExecutor = null,
        IBrinoRexAgentPermissionPolicy? permissionPolicy = null,
        IBrinoRexPendingApprovalStore? pendingApprovals = null,
        IBrinoRexLocalizer? localizer = null,
        IBrinoRexModelRouter? modelRouter = null,
        IBrinoRexAgentDirectory? agentDirectory = null,
        IBrinoRexAgentCapabilityRegistry? capabilities = null,
        IBrinoRexAgentCapabilityActivator? activator = null,
        IBrinoRexMcpSessionScopeRegistry? mcpSessionScopes = null,
        IDiagnosticsAdvisoryLogService? diagnosticsAdvisoryLog = null,
        IDiagnosticsAgentRunTelemetryService? diagnosticsRunTelemetry = null,
        IDiagnosticsOperationAuditService? diagnosticsOperationAudit = null,
        IAiConfigService? aiConfig = null)
    {
        // Without a registered orchestrator the workspace runs its agents in this process, with
        // the app's tools behind its permission policy.
        toolDispatcher ??= toolRegistry is not null && toolExecutor is not null
            ? new DefaultBrinoRexToolDispatcher(toolRegistry, toolExecutor, permissionPolicy: permissionPolicy, pendingApprovalStore: pendingApprovals)
            : null;
        _orchestrator = orchestrator ?? new LocalAgentOrchestrator(backendFactory, toolDispatcher);
        _backendFactory = backendFactory;
        _localizer = localizer;
        _modelRouter = modelRouter;
        _agentDirectory = agentDirectory;
        _capabilities = capabilities;
        _activator = activator;
        _mcpSessionScopes = mcpSessionScopes;
        _diagnosticsAdvisoryLog = diagnosticsAdvisoryLog;
        _diagnosticsRunTelemetry = diagnosticsRunTelemetry;
        _diagnosticsOperationAudit = diagnosticsOperationAudit;
        // Lists only enabled providers; the third argument is true for any provider kind other
        // than Chat, and the list is empty without a config service.
        BackendChoices = (aiConfig?.Providers ?? Array.Empty<AiProviderSettings>())
            .Where(provider => provider.Enabled)
            .Select(provider => new SxAgentBackendChoice(provider.ProviderId, provider.DisplayName, provider.Kind != AiProviderKind.Chat))
            .ToArray();
        // Property initializers run before the constructor body, so this id uses the default
        // AppId; assigning AppId later does not change it until StartNewConversation builds a new
        // one.
        SessionId = $"{AppId}-session-{Guid.NewGuid():N}";
        // The matching unsubscribe is registered with OnDispose, so the orchestrator does not keep
        // calling into a disposed model.
        _orchestrator.RunCompleted += OnRunCompleted;
        OnDispose(() => _orchestrator.RunCompleted -= OnRunCompleted);
    }

    public string AppId { get; set; } = "agent-workspace";
    public string SessionId { get; set; }
    /// <summary>The provider the user picked; null or "auto" leaves the choice to routing.</summary>
    public string? PreferredProviderId { get; set; }
    public bool AllowScriptedFallbackWhenPreferredUnavailable { get; set; }
    public bool AllowScriptedFallbackWhenNoBackend { get; set; }
    public BrinoRexRoutePolicy RoutePolicy { get; private set; } = BrinoRexRoutePolicy.Balanced;
    /// <summary>The name new runs are given; null names them by their first message.</summary>
    public string? RunName { get; set; }
    public string? RunAsAgentId { get; private set; }
    public SxAgentIdentityChoice? RunAsAgent => _runAsAgent is null ? null : ToIdentityChoice(_runAsAgent);
    /// <summary>The agents of the directory the next messages can run as.</summary>
    public IReadOnlyList<SxAgentIdentityChoice> AgentChoices { get; private set; } = Array.Empty<SxAgentIdentityChoice>();
    public IReadOnlyList<SxAgentBackendChoice> BackendChoices { get; }
    /// <summary>
    /// Compared case-insensitively, so "AUTO" also counts; a concrete provider id makes both this
    /// and IsDefaultBackend false.
    /// </summary>
    public bool IsAutoBackend => string.Equals(PreferredProviderId, "auto", StringComparison.OrdinalIgnoreCase);
    public bool IsDefaultBackend => string.IsNullOrWhiteSpace(PreferredProviderId);
    public bool IsRunning { get; private set; }
    /// <summary>
    /// True even when idle if the queue still holds a message that will start by itself after the
    /// run.
    /// </summary>
    public bool HasActiveRunningWork => IsRunning || _pendingComposerMessages.Any(message => message.AutoStartAfterRun);
    public BrinoRexAgentRunStatus? Status { get; private set; }
    public string? ErrorMessage { get => _errorMessage; private set => _errorMessage = value; }
    public string? CurrentRunId { get; private set; }
    public IReadOnlyList<BrinoRexAgentEvent> Events => _events;
    public IReadOnlyList<SxAgentPendingComposerMessage> PendingComposerMessages => _pendingComposerMessages;
    /// <summary>
    /// While a run is active, inserting needs a handle to steer through; when idle, insertion
    /// starts a new run instead.
    /// </summary>
    public bool CanInsertPendingComposerMessage => !IsRunning || _handle is not null;
    public IReadOnlyCollection<string> PanelizedChoiceMessageTurnIds => _panelizedChoiceMessageTurnIds;
    public SxAgentChoicePrompt? ActiveChoicePrompt { get; private set; }
    public SxAgentChoicePrompt? DismissedChoicePrompt { get; private set; }
    public SxAgentRouteNotice? RouteNotice { get; private set; }
    public BrinoRexAgentRun? SelectedRun { get; private set; }
    public IReadOnlyList<BrinoRexAgentEvent> SelectedRunEvents { get; private set; } = Array.Empty<BrinoRexAgentEvent>();
    public bool ShowRawLog { get; private set; }
    public bool ShowArchivedRuns { get; private set; }
    public bool ShowRunningOnly { get; private set; }
    public bool SelectionMode { get; private set; }
    public bool CurrentConversationLocked => _currentConversationLocked;
    public bool CurrentConversationArchived => _currentConversationArchived;
    public IReadOnlyList<SxAgentConversationListItem> PinnedConversations { get; private set; } = Array.Empty<SxAgentConversationListItem>();
    public IReadOnlyList<SxAgentConversationListItem> Conversations { get; private set; } = Array.Empty<SxAgentConversationListItem>();
    public int VisibleConversationCount => PinnedConversations.Count + Conversations.Count;
    public int SelectedConversationCount => _selectedConversationKeys.Count;
    /// <summary>
    /// Counts only selected keys that pass the current filters, whereas SelectedConversationCount
    /// also includes selected rows that are hidden.
    /// </summary>
    public int SelectedVisibleConversationCount => SelectedVisibleConversationKeys().Count;
    public bool BulkActionDialogOpen { get; private set; }
    public SxAgentConversationBulkAction? PendingBulkAction { get; private set; }
    public int PendingBulkActionCount { get; private set; }
    public bool DeleteDialogOpen { get; private set; }
    public string? PendingDeleteConversationKey { get; private set; }
    public string? PendingDeleteConversationTitle { get; private set; }
    public bool RawLogDialogOpen { get; private set; }
    public string? RawLogDialogTitle { get; private set; }
    public IReadOnlyList<BrinoRexAgentEvent> RawLogDialogEvents { get; private set; } = Array.Empty<BrinoRexAgentEvent>();

    /// <summary>Tokens the current conversation used, summed over its turns; null before any were reported.</summary>
    public string? SessionUsageText
    {
        get
        {
            // Turns without a usage report are skipped, and missing token counts add zero: turns
            // of 100 in / 20 out and 50 in / no output give "150 in · 20 out".
            var usages = _events.OfType<BrinoRexAgentTurnCompletedEvent>().Select(e => e.Usage).OfType<BrinoRexAgentUsage>().ToArray();
            if (usages.Length == 0)
                return null;
            var input = usages.Sum(u => u.InputTokens ?? 0);
            var output = usages.Sum(u => u.OutputTokens ?? 0);
            return Localize("SxAgentWorkspace.SessionUsageTokens", "{0} in · {1} out", input, output);
        }
    }

    /// <summary>The services of the page the workspace is shown on: capabilities run in them.</summary>
    public void BindRenderScope(IServiceProvider services) => _renderScope = services;

    protected override async ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
    {
        // A scope bound earlier through BindRenderScope wins over the context's services.
        _renderScope ??= context.Services;
        if (_agentDirectory is not null)
            AgentChoices = (await _agentDirectory.ListAsync(cancellationToken)).Select(ToIdentityChoice).ToArray();
        // Loads recorded runs so the conversation list is filled before the first message.
        await RefreshHistoryAsync(cancellationToken);
    }

    private static SxAgentIdentityChoice ToIdentityChoice(BrinoRexAgentDefinition agent) =>
        new(agent.AgentId, agent.Name, agent.AvatarEmoji);

    /// <summary>The conversation was seen: its unread mark goes.</summary>
    public void MarkConversationRead(string key)
    {
        // Accepts a run id or a conversation key; the lists are rebuilt only when a mark was
        // actually removed.
        if (_unreadConversationKeys.TryRemove(ResolveConversationKey(key), out _))
        {
            RebuildConversationLists();
            NotifyChanged();
        }
    }

    public void SelectBackend(string? providerId)
    {
        // Blank input means the default backend (null); any other value, including "auto", counts
        // as the user's own choice for the scripted-fallback rule.
        PreferredProviderId = string.IsNullOrWhiteSpace(providerId) ? null : providerId.Trim();
        _preferredBackendChosenByUser = PreferredProviderId is not null;
        NotifyChanged();
    }

    public void SetRoutePolicy(BrinoRexRoutePolicy policy)
    {
        RoutePolicy = policy;
        NotifyChanged();
    }

    public void DismissRouteNotice()
    {
        RouteNotice = null;
        NotifyChanged();
    }

    /// <summary>Runs the next messages as the given agent; null runs them as the plain assistant.</summary>
    public async Task SelectRunAsAgentAsync(string? agentId)
    {
        // Without a directory every selection falls back to the plain assistant, and an unknown id
        // yields whatever GetAsync returns for it.
        _runAsAgent = string.IsNullOrWhiteSpace(agentId) || _agentDirectory is null
            ? null
            : await _agentDirectory.GetAsync(agentId);
        RunAsAgentId = _runAsAgent?.AgentId;
        NotifyChanged();
    }

    public Task StartRunAsync(string prompt) =>
        StartRunAsync(prompt, null, null, null, null, null, null, null, false);

    /// <summary>
    /// Starts a run of <paramref name="prompt"/> in the current conversation, with the tools and
    /// prompt sections a caller brings and the backend overrides it names. An empty prompt is refused.
    /// </summary>
    public async Task StartRunAsync(
        string prompt,
        IBrinoRexToolRegistry? toolSurface,
        IReadOnlyList<BrinoRexPromptSection>? systemPromptSections,
        string? requiredModelToolName,
        string? preferredProviderIdOverride,
        string? preferredModelIdOverride,
        BrinoRexRoutePolicy? routePolicyOverride,
        string? routeSessionIdOverride,
        bool suppressToolApproval)
    {
        // The empty check comes before the running check, so a blank submit shows its error even
        // while a run is active; a non-empty prompt during a run is ignored silently.
        if (string.IsNullOrWhiteSpace(prompt))
        {
            ErrorMessage = Localize("SxAgentWorkspace.EmptyPrompt", "Type a message to send.");
            NotifyChanged();
            return;
        }

        if (IsRunning)
            return;

        prompt = prompt.Trim();
        // Taken once and passed to the first attempt and the retry alike, so both are measured
        // from the original submit.
        var startedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A caller's tool surface can route the prompt to a direct diagnostics operator run, which
        // skips request building and backend resolution entirely.
        if (toolSurface is not null && ShouldRunDiagnosticsOperatorDirectly(toolSurface, requiredModelToolName))
        {
            await StartDirectDiagnosticsOperatorRunAsync(prompt, toolSurface, requiredModelToolName!, startedMs, routePolicyOverride ?? RoutePolicy);
            return;
        }

        var build = BuildRunRequestForPrompt(prompt, toolSurface, systemPromptSections, requiredModelToolName,
            preferredProviderIdOverride, preferredModelIdOverride, routePolicyOverride, routeSessionIdOverride, suppressToolApproval);
        // Backend resolution failed with no fallback allowed; the run is marked failed with that
        // message and nothing is sent.
        if (build.ErrorMessage is not null)
        {
            await ShowStartupFailureAsync(build.ErrorMessage);
            return;
        }

        // Events are cleared only for the first run of a conversation; later runs append to the
        // same transcript.
        var result = await StartRunCoreAsync(build.Request!, clearEvents: CurrentRunId is null, build.Backend, startedMs, prompt,
            build.RouteDegradeReason, build.RoutePolicy);
        // A routed provider that was unavailable before any tool ran is tried once more on another provider.
        if (ShouldRetryRoutedProviderFailure(result, build.Backend, build.RoutePolicy))
        {
            // The request is rebuilt so routing runs again; the retry goes ahead only when it
            // returns a different provider selection, never clears events, and happens at most
            // once.
            var retry = BuildRunRequestForPrompt(prompt, toolSurface, systemPromptSections, requiredModelToolName,
                preferredProviderIdOverride, preferredModelIdOverride, routePolicyOverride, routeSessionIdOverride, suppressToolApproval);
            if (retry.Request is not null && retry.Backend is not null && !IsSameProviderSelection(retry.Backend, build.Backend!))
            {
                await StartRunCoreAsync(retry.Request, clearEvents: false, retry.Backend, startedMs, prompt,
                    retry.RouteDegradeReason, retry.RoutePolicy);
            }
        }
    }

    /// <summary>
    /// A fresh rerun starts the conversation over, while the experience variant resumes it.
    /// </summary>
    public Task RerunFreshAsync(string runId) => RerunConversationAsync(runId);

    public Task RerunWithExperienceAsync(string runId) => ResumeConversationAsync(runId);

    /// <summary>
    /// Completes synchronously; it only records the failure and refreshes the list so the open row
    /// shows Failed.
    /// </summary>
    private Task ShowStartupFailureAsync(string message)
    {
        Status = BrinoRexAgentRunStatus.Failed;
        ErrorMessage = message;
        RebuildConversationLists();
        NotifyChanged();
        return Task.CompletedTask;
    }

    private string BuildBackendUnavailableMessage(AgentBackendResolution resolution)
    {
        // Only failed attempts are named: failures "Local: offline" and "Cloud: no key" give "No
        // AI backend is usable (Local: offline; Cloud: no key)." followed by the gateway sentence.
        var tried = resolution.Attempts
            .Where(attempt => !attempt.Succeeded)
            .Select(attempt => $"{attempt.DisplayName}: {attempt.Reason}")
            .ToArray();
        // With no failed attempts at all, the message says no backend is configured instead.
        var message = tried.Length == 0
            ? Localize("SxAgentWorkspace.NoBackendConfigured", "No AI backend is configured.")
            : Localize("SxAgentWorkspace.NoBackendUsable", "No AI backend is usable ({0}).", string.Join("; ", tried));
        return message + " " + LocalizeGatewayAttempt();
    }

    /// <summary>
    /// Only failures classified as Unavailable get the friendly wrapper; any other message passes
    /// through unchanged.
    /// </summary>
    private string FriendlyRuntimeErrorMessage(string message) =>
        BrinoRexModelFailureClassification.Classify(message) == BrinoRexModelFailureKind.Unavailable
            ? Localize("SxAgentWorkspace.BackendUnreachable", "The AI backend could not be reached: {0}", message)
            : message;

    /// <summary>Time from the submit to the model's first visible step (a tool call or text).</summary>
    private static TimeSpan? EstimateModelPlanningLatency(long? firstRecordedActionStartMs, IReadOnlyList<BrinoRexAgentEvent> events)
    {
        // Without a recorded start there is nothing to measure against, so the result is null.
        if (firstRecordedActionStartMs is not { } startMs)
            return null;
        var start = DateTimeOffset.FromUnixTimeMilliseconds(startMs);
        // Events before the start are ignored, so a start at 1000 ms and a first text delta at
        // 1850 ms gives 850 ms; with no qualifying event the result is null.
        var first = events
            .Where(e => e is BrinoRexAgentToolCallStartedEvent or BrinoRexAgentTextDeltaEvent
                || e is BrinoRexAgentMessageCompletedEvent { Message.Role: BrinoRexAgentRole.Assistant })
            .Where(e => e.Timestamp >= start)
            .Select(e => (DateTimeOffset?)e.Timestamp)
            .Min();
        return first is null ? null : first.Value - start;
    }

    // -----------------------------------------------------------------------
    // Transcript
    // -----------------------------------------------------------------------

    private static BrinoRexAgentMessageCompletedEvent CreateSubmittedUserEvent(BrinoRexAgentRunRequest request) =>
        new(request.Input.TurnId, request.Input.UserMessage);

    /// <summary>
    /// Turn id plus trimmed content, so an echo differing only in surrounding whitespace still
    /// matches.
    /// </summary>
    private static string UserMessageEchoKey(BrinoRexAgentMessageCompletedEvent agentEvent) =>
        agentEvent.TurnId + "\n" + agentEvent.Message.Content.Trim();

    /// <summary>Shows the user's message at once; the orchestrator's echo of it is then not shown twice.</summary>
    private void AddSyntheticUserMessageEvent(BrinoRexAgentMessageCompletedEvent agentEvent)
    {
        // The key is recorded before the event is added, ready for the orchestrator's echo to
        // consume it in AddAgentEvent.
        _pendingSyntheticUserEchoKeys.Add(UserMessageEchoKey(agentEvent));
        _events.Add(agentEvent);
    }

    /// <summary>
    /// The made-up steer turn id ties the echo key to this one message.
    /// </summary>
    private void AddUserSteerEvent(string text) =>
        AddSyntheticUserMessageEvent(new BrinoRexAgentMessageCompletedEvent(
            "steer-" + Guid.NewGuid().ToString("N"),
            new BrinoRexAgentMessage(BrinoRexAgentRole.User, text)));

    private void AddAgentEvent(BrinoRexAgentEvent agentEvent)
    {
        // A user message is dropped only when RemovePendingSyntheticUserEcho finds its key; any
        // other user message is shown.
        if (agentEvent is BrinoRexAgentMessageCompletedEvent { Message.Role: BrinoRexAgentRole.User } echo
            && RemovePendingSyntheticUserEcho(echo))
        {
            return;
        }

        // An app activity this workspace recorded (and added) comes back through the run's live log.
        if (agentEvent is BrinoRexAgentAppActivityEvent && _events.Contains(agentEvent))
            return;

        _events.Add(agentEvent);
        // Each completed turn gets a chance to become a choice prompt, using the assistant
        // messages already in the transcript.
        if (agentEvent is BrinoRexAgentTurnCompletedEvent completed)
            OfferChoicePrompt(completed.TurnId);
    }

    /// <summary>
    /// When the turn's last answer ends with a numbered list of two or more options, the options
    /// are offered as quick replies and the message is shown in the choice panel instead.
    /// </summary>
    private void OfferChoicePrompt(string turnId)
    {
        // A turn the user answered, closed or dismissed is not offered again.
        if (_answeredChoicePromptIds.Contains(turnId) || _dismissedChoicePromptIds.Contains(turnId))
            return;
        // The turn's last assistant message is used, so an earlier list in the same turn is not
        // offered.
        var answer = _events.OfType<BrinoRexAgentMessageCompletedEvent>()
            .LastOrDefault(e => e.TurnId == turnId && e.Message.Role == BrinoRexAgentRole.Assistant);
        if (answer is null || ParseChoicePrompt(answer.Message.Content) is not { } parsed)
            return;
        // A new prompt replaces any dismissed one, which can then no longer be restored.
        ActiveChoicePrompt = new SxAgentChoicePrompt(turnId, answer.Message.Content, parsed.Prompt, parsed.Options, parsed.Kind);
        DismissedChoicePrompt = null;
        _panelizedChoiceMessageTurnIds.Add(turnId);
    }

    private static StructuredChoicePrompt? ParseChoicePrompt(string text)
    {
        // Blank lines are dropped and all lines trimmed first, so trailing blank lines do not end
        // the list early.
        var lines = text.Replace("\r", string.Empty).Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
        var options = new List<SxAgentChoiceOption>();
        var index = lines.Count - 1;
        // Walks up from the last line and stops at the first line that is not numbered, so only a
        // list at the very end counts.
        for (; index >= 0; index--)
        {
            // Matches digits, then a dot or closing parenthesis, whitespace and the option text;
            // the numbers themselves are not checked, so "3. A" then "1. B" still gives two
            // options.
            var match = Regex.Match(lines[index], @"^(\d+)[.)]\s+(.+)$");
            if (!match.Success)
                break;
            options.Insert(0, new SxAgentChoiceOption(match.Groups[2].Value.Trim()));
        }

        // "Pick one:", "1. Red", "2) Blue" gives prompt "Pick one:" with options Red and Blue; a
        // single numbered line gives null.
        if (options.Count < 2)
            return null;
        // The line just above the list becomes the prompt; when the whole text is the list, the
        // prompt is empty.
        var prompt = index >= 0 ? lines[index] : string.Empty;
        return new StructuredChoicePrompt(prompt, options);
    }

    private void QueuePendingComposerMessage(string text, bool autoStartAfterRun)
    {
        // Blank text is ignored; kept text is trimmed and given a fresh id and the current UTC
        // time.
        if (string.IsNullOrWhiteSpace(text))
            return;
        _pendingComposerMessages.Add(new SxAgentPendingComposerMessage(
            Guid.NewGuid().ToString("N"), text.Trim(), DateTimeOffset.UtcNow, autoStartAfterRun));
    }

    /// <summary>The text of the first queued message that starts by itself after a run, taken off the queue.</summary>
    private string? TryDequeuePendingComposerMessage()
    {
        // Messages queued without auto-start are skipped and stay queued.
        var index = _pendingComposerMessages.FindIndex(message => message.AutoStartAfterRun);
        if (index < 0)
            return null;
        var message = _pendingComposerMessages[index];
        _pendingComposerMessages.RemoveAt(index);
        NotifyChanged();
        return message.Text;
    }

    // -----------------------------------------------------------------------
    // Conversations
    // -----------------------------------------------------------------------

    private static string GetConversationKey(BrinoRexAgentRun run) =>
        string.IsNullOrWhiteSpace(run.SessionId) ? run.RunId : run.SessionId;

    /// <summary>
    /// The open conversation is keyed by SessionId, the id BuildTurnInput puts in each turn input;
    /// recorded runs are grouped by their session id, or by their run id when that is blank.
    /// </summary>
    private string CurrentConversationKey() => SessionId;

    /// <summary>The conversation key of a run id, or the key itself.</summary>
    private string ResolveConversationKey(string keyOrRunId)
    {
        if (string.IsNullOrWhiteSpace(keyOrRunId))
            return string.Empty;
        // Lookup covers all listed runs, deleted ones included; a string matching no run id is
        // taken as a key as it stands.
        return FindRunById(keyOrRunId) is { } run ? GetConversationKey(run) : keyOrRunId;
    }

    private BrinoRexAgentRun? FindRunById(string runId) =>
        _history.AllRuns.FirstOrDefault(run => string.Equals(run.RunId, runId, StringComparison.Ordinal));

    /// <summary>
    /// Ordered by start time and drawn from AllRuns; when the run is not in the snapshot yet, it
    /// stands alone as a one-run conversation.
    /// </summary>
    private IReadOnlyList<BrinoRexAgentRun> GetConversationRuns(BrinoRexAgentRun run)
    {
        var key = GetConversationKey(run);
        var runs = _history.AllRuns
            .Where(candidate => string.Equals(GetConversationKey(candidate), key, StringComparison.Ordinal))
            .OrderBy(candidate => candidate.StartedAt)
            .ToArray();
        return runs.Length == 0 ? [run] : runs;
    }

    /// <summary>The conversation as one run: the latest run, titled by the first.</summary>
    private static BrinoRexAgentRun BuildConversationRepresentative(IReadOnlyList<BrinoRexAgentRun> runs) =>
        runs[^1] with { Title = runs[0].Title ?? runs[^1].Title, Name = runs[0].Name ?? runs[^1].Name };

    /// <summary>
    /// The conversation's recorded status replaces the representative's own; conversations filtered
    /// out as deleted have no entry and keep the run's status.
    /// </summary>
    private BrinoRexAgentRun ProjectConversationRepresentative(BrinoRexAgentRun run) =>
        _history.EffectiveStatuses.TryGetValue(GetConversationKey(run), out var status) ? run with { Status = status } : run;

    /// <summary>
    /// Each run is replayed in start order and the results joined, so the transcript reads as one
    /// conversation.
    /// </summary>
    private async Task<IReadOnlyList<BrinoRexAgentEvent>> ReplayConversationEventsAsync(BrinoRexAgentRun run)
    {
        var events = new List<BrinoRexAgentEvent>();
        foreach (var conversationRun in GetConversationRuns(run))
            events.AddRange(await _orchestrator.ReplayAsync(conversationRun.RunId));
        return events;
    }

    /// <summary>
    /// Name wins over title, and the run id is the last resort.
    /// </summary>
    private static string BuildRunTitle(BrinoRexAgentRun run) =>
        !string.IsNullOrWhiteSpace(run.Name) ? run.Name!
        : !string.IsNullOrWhiteSpace(run.Title) ? run.Title!
        : run.RunId;

    private async Task RefreshHistoryAsync(CancellationToken cancellationToken = default)
    {
        // The fetch happens outside the lock; only the snapshot swap and rebuild hold it.
        var runs = await _orchestrator.ListRunsAsync(AppId, cancellationToken);
        var history = runs.Where(run => !_deletedRunIds.Contains(GetConversationKey(run))).ToArray();
        // A conversation stands where its latest run stands.
        var statuses = history
            .GroupBy(GetConversationKey, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.OrderBy(run => run.StartedAt).Last().Status, StringComparer.Ordinal);
        // Swapping the snapshot and rebuilding in one lock keeps another thread's rebuild from
        // pairing the new snapshot with stale lists.
        lock (_listsGate)
        {
            _history = new HistorySnapshot(runs, history, statuses);
            RebuildConversationLists();
        }
    }

    private void RebuildConversationLists()
    {
        // C# locks are re-entrant, so calling this while RefreshHistoryAsync already holds the
        // gate is fine.
        lock (_listsGate)
            RebuildConversationListsCore();
    }

    private void RebuildConversationListsCore()
    {
        var currentKey = CurrentConversationKey();
        var items = new List<SxAgentConversationListItem>();
        foreach (var group in _history.History.GroupBy(GetConversationKey, StringComparer.Ordinal))
        {
            var runs = group.OrderBy(run => run.StartedAt).ToArray();
            var representative = ProjectConversationRepresentative(BuildConversationRepresentative(runs));
            var isCurrent = string.Equals(group.Key, currentKey, StringComparison.Ordinal);
            // The open conversation shows Running during a run even before its recorded status
            // says so.
            var status = isCurrent && IsRunning ? BrinoRexAgentRunStatus.Running : representative.Status;
            // The ninth argument is true for rows built from recorded runs; the row added below
            // passes it only once a run id exists.
            items.Add(new SxAgentConversationListItem(
                group.Key,
                representative.RunId,
                BuildRunTitle(representative),
                status,
                _pinnedRunIds.Contains(group.Key),
                isCurrent,
                isCurrent ? _currentConversationArchived : _archivedRunIds.Contains(group.Key),
                isCurrent ? _currentConversationLocked : IsRunLocked(representative with { Status = status }),
                true,
                !isCurrent && _unreadConversationKeys.ContainsKey(group.Key)));
        }

        // The open conversation is listed before the orchestrator has recorded it.
        if (!items.Any(item => item.IsCurrent) && (IsRunning || _events.Count > 0) && !_deletedRunIds.Contains(currentKey))
        {
            // Until the orchestrator records the run, the first user message in the transcript
            // titles the row, unless RunName is set.
            var firstUser = _events.OfType<BrinoRexAgentMessageCompletedEvent>()
                .FirstOrDefault(e => e.Message.Role == BrinoRexAgentRole.User)?.Message.Content;
            items.Add(new SxAgentConversationListItem(
                currentKey,
                CurrentRunId ?? string.Empty,
                RunName ?? firstUser?.Trim() ?? currentKey,
                IsRunning ? BrinoRexAgentRunStatus.Running : Status ?? BrinoRexAgentRunStatus.Pending,
                _pinnedRunIds.Contains(currentKey),
                true,
                _currentConversationArchived,
                _currentConversationLocked,
                CurrentRunId is not null,
                false));
        }

        // New conversations come first; moved ones keep the place the user gave them.
        var latest = _history.History
            .GroupBy(GetConversationKey, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Max(run => run.StartedAt), StringComparer.Ordinal);
        // Unseen keys are taken oldest first and each goes to the front, so A started at 10:00 and
        // B at 11:00 end up as B, A; a key with no recorded run sorts last and so lands on top.
        foreach (var item in items
                     .Where(item => !_conversationOrder.Contains(item.Key))
                     .OrderBy(item => latest.TryGetValue(item.Key, out var at) ? at : DateTimeOffset.MaxValue))
        {
            _conversationOrder.Insert(0, item.Key);
        }

        // Every key is in the order list by now, so IndexOf always finds a place.
        _allConversationItems = items.OrderBy(item => _conversationOrder.IndexOf(item.Key)).ToArray();
        // Archived rows and non-running rows are hidden according to the two toggles; selection
        // and other state for hidden rows are kept.
        var visible = _allConversationItems
            .Where(item => ShowArchivedRuns || !item.IsArchived)
            .Where(item => !ShowRunningOnly || item.Status == BrinoRexAgentRunStatus.Running)
            .ToArray();
        // Splitting after ordering keeps the user's order inside both the pinned and unpinned
        // groups.
        PinnedConversations = visible.Where(item => item.IsPinned).ToArray();
        Conversations = visible.Where(item => !item.IsPinned).ToArray();
    }

    private IReadOnlyList<SxAgentConversationListItem> VisibleConversationItems() =>
        PinnedConversations.Concat(Conversations).ToArray();

    private IReadOnlyList<string> SelectedVisibleConversationKeys() =>
        VisibleConversationItems().Select(item => item.Key).Where(_selectedConversationKeys.Contains).ToArray();

    private SxAgentConversationListItem? FindConversationItem(string key)
    {
        key = ResolveConversationKey(key);
        return _allConversationItems.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.Ordinal));
    }

    /// <summary>Selects the visible rows from the anchor to <paramref name="key"/>; false without a visible anchor.</summary>
    private bool TrySelectConversationRange(string key, bool replaceSelection)
    {
        // Ranges run over visible rows only: rows a, b, c, d with anchor d and a click on b select
        // b, c and d.
        var keys = VisibleConversationItems().Select(item => item.Key).ToList();
        var from = _selectionAnchorKey is null ? -1 : keys.IndexOf(_selectionAnchorKey);
        var to = keys.IndexOf(key);
        if (from < 0 || to < 0)
            return false;
        // A replacing range selects only the range; otherwise the range is added to the existing
        // selection.
        if (replaceSelection)
            _selectedConversationKeys.Clear();
        foreach (var rangeKey in keys.GetRange(Math.Min(from, to), Math.Abs(to - from) + 1))
            _selectedConversationKeys.Add(rangeKey);
        return true;
    }

    /// <summary>The order index after the last conversation of the group (pinned or not).</summary>
    private int FindAppendIndexForGroup(bool pinned)
    {
        // With no pinned keys a pinned item goes first; with no unpinned keys an unpinned item
        // goes last.
        var last = _conversationOrder.FindLastIndex(key => _pinnedRunIds.Contains(key) == pinned);
        if (last >= 0)
            return last + 1;
        return pinned ? 0 : _conversationOrder.Count;
    }


    /// <summary>
    /// Builds the turn input with its backend, then adds the caller's tools, prompt sections and
    /// metadata, returning either a request or an error with the routing details.
    /// </summary>
    private AgentRunRequestBuildResult BuildRunRequestForPrompt(
        string prompt,
        IBrinoRexToolRegistry? toolSurface,
        IReadOnlyList<BrinoRexPromptSection>? systemPromptSections,
        string? requiredModelToolName,
        string? preferredProviderIdOverride,
        string? preferredModelIdOverride,
        BrinoRexRoutePolicy? routePolicyOverride,
        string? routeSessionIdOverride,
        bool suppressToolApproval)
    {
        var turnInputResult = BuildTurnInput(
            prompt,
            preferredProviderIdOverride,
            preferredModelIdOverride,
            routePolicyOverride,
            routeSessionIdOverride);

        // A routing failure is returned with its backend and degrade details so the caller can
        // show it.
        if (turnInputResult.ErrorMessage is not null)
        {
            return new AgentRunRequestBuildResult(
                null,
                turnInputResult.ErrorMessage,
                turnInputResult.Backend,
                turnInputResult.RouteDegradeReason,
                turnInputResult.RoutePolicy);
        }

        var turnInput = turnInputResult.Value!;
        var effectiveToolSurface = toolSurface;
        var effectiveSystemPromptSections = systemPromptSections;
        // True when a factory exists but routing chose no backend, which is the scripted-fallback
        // case.
        var useRunControlledScriptedDiagnostics = _backendFactory is not null && turnInputResult.Backend is null;

        if (useRunControlledScriptedDiagnostics && toolSurface is not null && systemPromptSections is not null)
        {
            // In that case the tool surface and the diagnostics prompt sections are dropped,
            // leaving the other sections in place.
            if (systemPromptSections.Any(IsPrimitiveDiagnosticsPromptSection))
            {
                effectiveToolSurface = null;
                effectiveSystemPromptSections = systemPromptSections
                    .Where(section => !IsPrimitiveDiagnosticsPromptSection(section))
                    .ToArray();
            }
        }

        if (effectiveToolSurface is not null)
        {
            turnInput = turnInput with
            {
                ToolSurface = effectiveToolSurface
            };
        }

        // The MCP session id always mirrors the turn's session id. Every turn reaches tools (its
        // surface, else the app's through the orchestrator), so every run binds its session.
        turnInput = turnInput with
        {
            Metadata = MergeMetadata(turnInput.Metadata, "brinorex.agent.mcpSessionId", turnInput.SessionId)
        };

        // The loopback endpoint is stamped only for turns that carry their own tool surface and
        // only when the port is positive.
        if (effectiveToolSurface is not null)
        {
            // Stamp the loopback MCP endpoint into the turn, unless the metadata already
            // carries an explicit endpoint.
            if (ResolveDiagnosticsEndpointPort() is > 0 and var portForTurn &&
                !TryGetMetadataString(turnInput.Metadata, "mcp.endpointUrl", out _))
            {
                turnInput = turnInput with
                {
                    Metadata = MergeMetadata(
                        turnInput.Metadata,
                        "mcp.endpointUrl",
                        $"http://127.0.0.1:{portForTurn}/api/diag/agent/mcp")
                };
            }
        }

        if (effectiveSystemPromptSections is not null)
        {
            // Disabled and empty sections are dropped; the remaining ones are appended after the
            // sections the turn input already has.
            var enabledSections = effectiveSystemPromptSections
                .Where(section => section.IsEnabled && !string.IsNullOrWhiteSpace(section.Content))
                .ToArray();

            if (enabledSections.Length > 0)
            {
                turnInput = turnInput with
                {
                    SystemPromptSections = turnInput.SystemPromptSections
                        .Concat(enabledSections)
                        .ToArray()
                };
            }

            // Diagnostics sections mark the turn with a diagnostics-only tool isolation policy in
            // its metadata.
            if (enabledSections.Any(IsPrimitiveDiagnosticsPromptSection))
            {
                turnInput = turnInput with
                {
                    Metadata = MergeMetadata(
                        turnInput.Metadata,
                        "brinorex.agent.toolIsolationPolicy",
                        "diagnosticsOnly")
                };
            }
        }

        // The required tool name is trimmed and set in the context options, leaving the other
        // context options as they are.
        if (!string.IsNullOrWhiteSpace(requiredModelToolName))
        {
            turnInput = turnInput with
            {
                ContextOptions = turnInput.ContextOptions with
                {
                    RequiredModelToolName = requiredModelToolName.Trim()
                }
            };
        }

        // Suppressing approval is sent as a noPrompt permission policy in the turn metadata.
        if (suppressToolApproval)
        {
            turnInput = turnInput with
            {
                Metadata = MergeMetadata(
                    turnInput.Metadata,
                    "brinorex.agent.permissionPolicy",
                    "noPrompt")
            };
        }

        // Run name and run-as agent come from the model's current state, not from the caller's
        // arguments.
        var request = new BrinoRexAgentRunRequest(AppId, turnInput)
        {
            Name = RunName,
            AgentId = RunAsAgentId,
            AgentName = _runAsAgent?.Name
        };

        return new AgentRunRequestBuildResult(
            request,
            null,
            turnInputResult.Backend,
            turnInputResult.RouteDegradeReason,
            turnInputResult.RoutePolicy);
    }

    /// <summary>
    /// Four outcomes: no factory gives a plain input; a routed selection is applied to the input;
    /// no selection with fallback allowed gives a plain input with no backend; otherwise an error
    /// message.
    /// </summary>
    private AgentTurnInputBuildResult BuildTurnInput(
        string prompt,
        string? preferredProviderIdOverride = null,
        string? preferredModelIdOverride = null,
        BrinoRexRoutePolicy? routePolicyOverride = null,
        string? routeSessionIdOverride = null)
    {
        var effectiveRoutePolicy = routePolicyOverride ?? RoutePolicy;
        var turnInput = new BrinoRexAgentTurnInput(
            SessionId,
            new BrinoRexAgentMessage(BrinoRexAgentRole.User, prompt))
        {
            AgentId = RunAsAgentId
        };

        if (_backendFactory is null)
        {
            return new AgentTurnInputBuildResult(
                turnInput, null, null, null, effectiveRoutePolicy);
        }

        // An agent with a pinned provider passes it as its own preference; its model id may be
        // null.
        var agentPreference = _runAsAgent?.PreferredProviderId is { } pinnedProvider
            && !string.IsNullOrWhiteSpace(pinnedProvider)
                ? new AgentBackendPreference(pinnedProvider.Trim(), _runAsAgent.PreferredModelId)
                : null;

        // A caller's provider override wins over the workspace choice; a blank model override
        // means none.
        var preferredProviderId = preferredProviderIdOverride ?? PreferredProviderId;
        var preferredModelId = string.IsNullOrWhiteSpace(preferredModelIdOverride)
            ? null
            : preferredModelIdOverride.Trim();
        // Routing is keyed by the conversation unless the caller names another route session.
        var routeSessionId = string.IsNullOrWhiteSpace(routeSessionIdOverride)
            ? SessionId
            : routeSessionIdOverride.Trim();
        var resolution = _backendFactory.ResolveBackendWithDiagnostics(
            preferredProviderId,
            effectiveRoutePolicy,
            routeSessionId,
            agentPreference,
            preferredModelId);
        // Updated on every resolution, failing ones included, so a stale notice does not outlive
        // its route.
        UpdateRouteNotice(resolution);

        var selection = resolution.Selection;
        if (selection is not null)
        {
            return new AgentTurnInputBuildResult(
                selection.ApplyTo(turnInput),
                null,
                selection,
                resolution.RouteDegradeReason,
                effectiveRoutePolicy);
        }

        // Applies only when PreferredProviderId was set other than through SelectBackend and no
        // backend could be resolved.
        var preferredBackendUnavailable =
            AllowScriptedFallbackWhenPreferredUnavailable
            && !_preferredBackendChosenByUser
            && !string.IsNullOrWhiteSpace(PreferredProviderId);

        // Fallback is allowed when routing permits it and the workspace enables it, or when that
        // preferred provider is unavailable.
        var scriptedFallbackAllowed =
            (resolution.AllowScriptedFallback && AllowScriptedFallbackWhenNoBackend)
            || preferredBackendUnavailable;

        if (!scriptedFallbackAllowed)
        {
            return new AgentTurnInputBuildResult(
                null,
                BuildBackendUnavailableMessage(resolution),
                null,
                resolution.RouteDegradeReason,
                effectiveRoutePolicy);
        }

        return new AgentTurnInputBuildResult(
            turnInput,
            null,
            null,
            resolution.RouteDegradeReason,
            effectiveRoutePolicy);
    }

    private void UpdateRouteNotice(AgentBackendResolution? resolution)
    {
        // Degraded to p/m shows a notice; another run degraded to the same p/m shows none; a later
        // run with a selection and no degrade shows a recovery notice and forgets the key.
        if (resolution?.RouteDegradeReason is { } reason
            && resolution.Selection is { } selection)
        {
            var routeKey = selection.ProviderId + "/" + selection.ModelId;
            RouteNotice = StringComparer.Ordinal.Equals(_activeRouteDegradeKey, routeKey)
                ? null
                : new SxAgentRouteNotice(LocalizeRouteDegraded(reason));

            _activeRouteDegradeKey = routeKey;
            return;
        }

        if (_activeRouteDegradeKey is not null && resolution?.Selection is not null)
        {
            _activeRouteDegradeKey = null;
            RouteNotice = new SxAgentRouteNotice(
                LocalizeRouteRecovered(),
                IsRecovery: true);
            return;
        }

        // With no selection at all the notice clears but a remembered degrade key is kept, so
        // recovery can still be announced later.
        RouteNotice = null;
    }

    /// <summary>
    /// Localised wording for an <c>SxAgentWorkspace.*</c> string with positional format
    /// arguments, falling back to <paramref name="englishBase"/> when no localizer is available.
    /// </summary>
    private string Localize(string key, string englishBase, params object[] args)
    {
        // With a localizer its text replaces the English base entirely; without one, the base is
        // formatted only when arguments are given.
        if (_localizer is not null)
        {
            return _localizer[key, args];
        }

        return args.Length == 0 ? englishBase : string.Format(englishBase, args);
    }

    private string LocalizeRouteDegraded(string reason)
    {
        if (_localizer is not null)
        {
            // The degrade reason is passed to the localizer as the format argument.
            return _localizer["SxAgentWorkspace.RouteDegraded", reason];
        }

        return "Model fallback: " + reason;
    }

    private string LocalizeRouteRecovered()
    {
        if (_localizer is not null)
        {
            return _localizer["SxAgentWorkspace.RouteRecovered"];
        }

        return "Model routing recovered — using the configured backend again.";
    }

    private string LocalizeGatewayAttempt()
    {
        // The gateway hint depends on the orchestrator kind: hosted gateway, cloud orchestrator,
        // or neither.
        if (_orchestrator.Kind == BrinoRexAgentOrchestratorKind.BrinoRexHostedAgentGateway)
        {
            return _localizer is not null
                ? _localizer["SxAgentWorkspace.GatewayAttemptHosted"]
                : "Agent Gateway: runs execute in the Gateway process, but the Gateway still needs an executable local/API backend.";
        }

        if (_orchestrator.Kind == BrinoRexAgentOrchestratorKind.BrinoRexCloudAgentOrchestrator)
        {
            return _localizer is not null
                ? _localizer["SxAgentWorkspace.GatewayAttemptConnected"]
                : "Agent Gateway: this workspace already uses the Gateway orchestrator, but still needs an executable local/API backend.";
        }

        return _localizer is not null
            ? _localizer["SxAgentWorkspace.GatewayAttemptNotConnected"]
            : "Agent Gateway: this workspace is not connected to a Gateway orchestrator.";
    }

    public void Send(string text, BrinoRexAgentSteerMode mode)
    {
        // During a run with a handle the text steers it with the given mode; the local echo is
        // added first so the orchestrator's copy is not shown twice.
        if (IsRunning && _handle is not null)
        {
            AddUserSteerEvent(text);
            _handle.Send(new BrinoRexAgentSteerMessage(text, mode));
            NotifyChanged();
            return;
        }

        // Otherwise a new run starts without being awaited.
        _ = StartRunAsync(text);
    }

    /// <summary>
    /// Handles a submit from the agent composer: starts a run when idle, or queues the message
    /// as a pending composer message while a run is active.
    /// </summary>
    public Task HandleComposerSubmitAsync(SxAgentComposerSubmit submit)
    {
        ArgumentNullException.ThrowIfNull(submit);

        // During a run the submit is queued to start by itself afterwards rather than steering the
        // current turn.
        if (IsRunning && _handle is not null)
        {
            QueuePendingComposerMessage(submit.Text, true);
            NotifyChanged();
            return Task.CompletedTask;
        }

        // Starting fresh closes any choice prompt, open or dismissed.
        ActiveChoicePrompt = null;
        DismissedChoicePrompt = null;
        return StartRunAsync(submit.Text);
    }

    public void CancelAsync()
    {
        // Runs synchronously despite its name; the handle is cancelled first, then the token
        // source.
        _handle?.Cancel();

        try
        {
            _runCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The token source may already be disposed once the run has completed; cancelling
            // the handle above is sufficient in that case.
        }
    }

    /// <summary>
    /// Cancels the in-flight run and waits until this model observes <see cref="IsRunning"/>
    /// false or the timeout (five seconds by default) elapses.
    /// </summary>
    public async Task<bool> CancelRunAndWaitForIdleAsync(
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        // Already idle counts as success without cancelling anything.
        if (!IsRunning)
        {
            return true;
        }

        CancelAsync();

        // Polls every 50 ms; cancelling the token ends the wait with an exception from Task.Delay.
        var deadline = DateTimeOffset.UtcNow + (timeout ?? TimeSpan.FromSeconds(5));
        while (IsRunning && DateTimeOffset.UtcNow < deadline)
        {
            await Task.Delay(50, cancellationToken).ConfigureAwait(false);
        }

        return !IsRunning;
    }

    public void TogglePendingComposerMessage(string id)
    {
        var index = _pendingComposerMessages.FindIndex(message => string.Equals(message.Id, id, StringComparison.Ordinal));
        if (index < 0)
        {
            return;
        }

        var message = _pendingComposerMessages[index];
        // Entries are replaced with a copy whose Expanded flag is flipped, leaving the queue order
        // as it is.
        _pendingComposerMessages[index] = message with { Expanded = !message.Expanded };
        NotifyChanged();
    }

    public void RemovePendingComposerMessage(string id)
    {
        // An unknown id removes nothing, though a change is still signalled.
        _pendingComposerMessages.RemoveAll(message => string.Equals(message.Id, id, StringComparison.Ordinal));
        NotifyChanged();
    }

    public Task InsertPendingComposerMessageAsync(string id)
    {
        var index = _pendingComposerMessages.FindIndex(message => string.Equals(message.Id, id, StringComparison.Ordinal));
        // Unknown ids, and a running state without a handle to steer through, leave the queue
        // untouched.
        if (index < 0 || !CanInsertPendingComposerMessage || (IsRunning && _handle is null))
        {
            return Task.CompletedTask;
        }

        var message = _pendingComposerMessages[index];
        _pendingComposerMessages.RemoveAt(index);
        NotifyChanged();

        // During a run the message steers it after the current turn; when idle it starts a new
        // run.
        if (IsRunning && _handle is not null)
        {
            AddUserSteerEvent(message.Text);
            _handle.Send(new BrinoRexAgentSteerMessage(
                message.Text,
                BrinoRexAgentSteerMode.AppendAfterCurrentTurn));
            NotifyChanged();
            return Task.CompletedTask;
        }

        ActiveChoicePrompt = null;
        DismissedChoicePrompt = null;
        return StartRunAsync(message.Text);
    }

    /// <summary>
    /// Queues a finished speech transcription as a pending composer message, prefixed with
    /// its source name when one is given.
    /// </summary>
    public void QueueRecordedTranscriptionInput(
        SpeechTranscriptionResult transcription,
        string? sourceName = null)
    {
        ArgumentNullException.ThrowIfNull(transcription);

        // A source name heads the text with a blank line: "Mic" and "hello" give "Mic", blank
        // line, "hello".
        var text = string.IsNullOrWhiteSpace(sourceName)
            ? transcription.Text
            : $"{sourceName.Trim()}\n\n{transcription.Text}";

        // Transcriptions are queued without auto-start, so they wait for the user to insert them.
        QueuePendingComposerMessage(text, false);
        NotifyChanged();
    }

    public Task SubmitChoiceAsync(string choice)
    {
        // A null or blank choice does nothing.
        var value = choice?.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return Task.CompletedTask;
        }

        // Answering marks the prompt's turn so it is never offered again.
        var prompt = ActiveChoicePrompt;
        if (prompt is not null)
        {
            _answeredChoicePromptIds.Add(prompt.Id);
            ActiveChoicePrompt = null;
        }

        DismissedChoicePrompt = null;

        // During a run the choice is appended after the current turn; when idle it starts a new
        // run.
        if (IsRunning && _handle is not null)
        {
            AddUserSteerEvent(value);
            _handle.Send(new BrinoRexAgentSteerMessage(value, BrinoRexAgentSteerMode.AppendAfterCurrentTurn));
            NotifyChanged();
            return Task.CompletedTask;
        }

        return StartRunAsync(value);
    }

    public void CloseChoicePrompt()
    {
        // Closing counts as answered, so unlike dismissing it cannot be restored.
        var prompt = ActiveChoicePrompt;
        if (prompt is null)
        {
            return;
        }

        _answeredChoicePromptIds.Add(prompt.Id);
        ActiveChoicePrompt = null;
        DismissedChoicePrompt = null;
        NotifyChanged();
    }

    public void DismissChoicePrompt()
    {
        // Dismissing keeps the prompt aside for RestoreChoicePrompt and stops it being offered
        // again for that turn.
        var prompt = ActiveChoicePrompt;
        if (prompt is null)
        {
            return;
        }

        _dismissedChoicePromptIds.Add(prompt.Id);
        DismissedChoicePrompt = prompt;
        ActiveChoicePrompt = null;
        NotifyChanged();
    }

    public void RestoreChoicePrompt()
    {
        var prompt = DismissedChoicePrompt;
        // A prompt answered since its dismissal stays closed.
        if (prompt is null || _answeredChoicePromptIds.Contains(prompt.Id))
        {
            return;
        }

        _dismissedChoicePromptIds.Remove(prompt.Id);
        ActiveChoicePrompt = prompt;
        DismissedChoicePrompt = null;
        NotifyChanged();
    }

    public void StartNewConversation()
    {
        // Refused during a run, so the active run keeps the session id it was started with.
        if (IsRunning)
        {
            return;
        }

        // Pins, order, archive and lock sets, history, RunName, the run-as agent and the backend
        // choice all survive the reset.
        SessionId = $"{AppId}-session-{Guid.NewGuid():N}";
        _events.Clear();
        _pendingSyntheticUserEchoKeys.Clear();
        _pendingComposerMessages.Clear();
        _panelizedChoiceMessageTurnIds.Clear();
        _selectedConversationKeys.Clear();
        _selectionAnchorKey = null;
        SelectionMode = false;
        ActiveChoicePrompt = null;
        DismissedChoicePrompt = null;
        Status = null;
        ErrorMessage = null;
        SelectedRun = null;
        SelectedRunEvents = Array.Empty<BrinoRexAgentEvent>();
        CurrentRunId = null;
        _currentConversationLocked = false;
        _currentConversationArchived = false;
        ShowRawLog = false;
        RebuildConversationLists();
        NotifyChanged();
    }

    public async Task SelectRunAsync(string runId)
    {
        // The orchestrator is asked first, then the snapshot; the panel then shows the whole
        // conversation the run belongs to.
        var run = await _orchestrator.GetRunAsync(runId) ?? FindRunById(runId);
        if (run is null)
        {
            SelectedRun = null;
            SelectedRunEvents = Array.Empty<BrinoRexAgentEvent>();
            NotifyChanged();
            return;
        }

        SelectedRun = ProjectConversationRepresentative(
            BuildConversationRepresentative(GetConversationRuns(run)));

        SelectedRunEvents = await ReplayConversationEventsAsync(run);
        NotifyChanged();
    }

    public void CloseSelectedRun()
    {
        SelectedRun = null;
        SelectedRunEvents = Array.Empty<BrinoRexAgentEvent>();
        NotifyChanged();
    }

    public bool IsRunArchived(string runId)
    {
        // Accepts a run id or a conversation key.
        return _archivedRunIds.Contains(ResolveConversationKey(runId));
    }

    public bool IsConversationPinned(string key)
    {
        // Expects a conversation key, as the list rows give.
        return _pinnedRunIds.Contains(key);
    }

    public void ToggleShowArchivedRuns()
    {
        // Only the filter changes; rows hidden by it keep their selection and pins.
        ShowArchivedRuns = !ShowArchivedRuns;
        RebuildConversationLists();
        NotifyChanged();
    }

    public void ToggleShowRunningOnly()
    {
        ShowRunningOnly = !ShowRunningOnly;
        RebuildConversationLists();
        NotifyChanged();
    }

    public void ToggleSelectionMode()
    {
        // Leaving selection mode drops the selection and the range anchor.
        SelectionMode = !SelectionMode;
        if (!SelectionMode)
        {
            _selectedConversationKeys.Clear();
            _selectionAnchorKey = null;
        }

        RebuildConversationLists();
        NotifyChanged();
    }

    public void SetSelectionMode(bool enabled)
    {
        // A call with the current value does nothing, not even a rebuild.
        if (SelectionMode == enabled)
        {
            return;
        }

        SelectionMode = enabled;
        if (!SelectionMode)
        {
            _selectedConversationKeys.Clear();
            _selectionAnchorKey = null;
        }

        RebuildConversationLists();
        NotifyChanged();
    }

    public void ToggleConversationSelected(string key)
    {
        SelectConversationCore(key, enterSelectionMode: true, range: false, additive: true, replaceSingleSelection: false);
    }

    public void SelectConversationFromRow(string key, bool range)
    {
        SelectConversationCore(key, enterSelectionMode: true, range, additive: true, replaceSingleSelection: false);
    }

    public void SelectConversationFromIndex(string key, bool range, bool additive)
    {
        // Outside selection mode a plain click replaces the selection with the one row; an
        // additive click or range does not enter selection mode.
        SelectConversationCore(
            key,
            enterSelectionMode: SelectionMode,
            range,
            additive: additive || SelectionMode,
            replaceSingleSelection: !additive && !range && !SelectionMode);
    }

    private void SelectConversationCore(
        string key,
        bool enterSelectionMode,
        bool range,
        bool additive,
        bool replaceSingleSelection)
    {
        // Run ids are resolved to keys first; a blank result is ignored.
        key = ResolveConversationKey(key);
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        if (enterSelectionMode)
        {
            SelectionMode = true;
        }

        // A successful range keeps the old anchor so the next range starts from it; when the
        // anchor is not visible the click falls through to a single toggle.
        if (range && TrySelectConversationRange(key, replaceSingleSelection))
        {
            RebuildConversationLists();
            NotifyChanged();
            return;
        }

        if (replaceSingleSelection)
        {
            _selectedConversationKeys.Clear();
            _selectedConversationKeys.Add(key);
        }
        else if (additive || SelectionMode)
        {
            // Add returns false for a key already selected, which then gets removed, making the
            // click a toggle.
            if (!_selectedConversationKeys.Add(key))
            {
                _selectedConversationKeys.Remove(key);
            }
        }
        else
        {
            // A plain click replaces the selection with this one key.
            _selectedConversationKeys.Clear();
            _selectedConversationKeys.Add(key);
        }

        // The clicked key becomes the anchor for the next range.
        _selectionAnchorKey = key;
        RebuildConversationLists();
        NotifyChanged();
    }

    public bool IsConversationSelected(string key)
    {
        return _selectedConversationKeys.Contains(ResolveConversationKey(key));
    }

    public void SelectAllVisibleConversations()
    {
        SelectionMode = true;
        var visible = VisibleConversationItems();
        foreach (var item in visible)
        {
            _selectedConversationKeys.Add(item.Key);
        }

        // The last visible row becomes the anchor; with no visible rows the old anchor is kept.
        _selectionAnchorKey = visible.LastOrDefault()?.Key ?? _selectionAnchorKey;
        RebuildConversationLists();
        NotifyChanged();
    }

    public void InvertVisibleConversationSelection()
    {
        SelectionMode = true;
        foreach (var item in VisibleConversationItems())
        {
            // Each visible row flips; selected rows hidden by filters stay selected.
            if (!_selectedConversationKeys.Add(item.Key))
            {
                _selectedConversationKeys.Remove(item.Key);
            }
        }

        RebuildConversationLists();
        NotifyChanged();
    }

    public void ClearConversationSelection()
    {
        // Nothing to clear outside selection mode; selection mode itself is left on.
        if (_selectedConversationKeys.Count == 0 && !SelectionMode)
        {
            return;
        }

        _selectedConversationKeys.Clear();
        _selectionAnchorKey = null;
        RebuildConversationLists();
        NotifyChanged();
    }

    public void RequestArchiveSelectedConversations()
    {
        // Only selected rows passing the filters are counted; confirming recomputes the set, so
        // the count can differ if filters change in between.
        var selected = SelectedVisibleConversationKeys();
        if (selected.Count == 0)
        {
            return;
        }

        PendingBulkAction = SxAgentConversationBulkAction.Archive;
        PendingBulkActionCount = selected.Count;
        BulkActionDialogOpen = true;
        NotifyChanged();
    }

    public void RequestDeleteSelectedConversations()
    {
        var selected = SelectedVisibleConversationKeys();
        if (selected.Count == 0)
        {
            return;
        }

        PendingBulkAction = SxAgentConversationBulkAction.Delete;
        PendingBulkActionCount = selected.Count;
        BulkActionDialogOpen = true;
        NotifyChanged();
    }

    public void CancelBulkConversationAction()
    {
        BulkActionDialogOpen = false;
        PendingBulkAction = null;
        PendingBulkActionCount = 0;
        NotifyChanged();
    }

    public async Task ConfirmBulkConversationActionAsync()
    {
        var action = PendingBulkAction;
        var selected = SelectedVisibleConversationKeys();
        // No pending action or no visible selection left just closes the dialog.
        if (action is null || selected.Count == 0)
        {
            CancelBulkConversationAction();
            return;
        }

        BulkActionDialogOpen = false;
        PendingBulkAction = null;
        PendingBulkActionCount = 0;

        if (action == SxAgentConversationBulkAction.Archive)
        {
            foreach (var key in selected)
            {
                // Archiving only updates in-memory sets, so no history refresh follows.
                ArchiveConversation(key, archived: true);
            }
        }
        else
        {
            foreach (var key in selected)
            {
                // Runs are deleted one conversation at a time, then history is reloaded once for
                // all of them.
                await DeleteConversationCoreAsync(key);
            }

            await RefreshHistoryAsync();
        }

        // Either action ends selection mode and clears the selection.
        SelectionMode = false;
        _selectedConversationKeys.Clear();
        _selectionAnchorKey = null;
        RebuildConversationLists();
        NotifyChanged();
    }

    public void ToggleConversationPinned(string key)
    {
        key = ResolveConversationKey(key);
        // Add returns false for an already pinned key, which is then unpinned.
        if (!_pinnedRunIds.Add(key))
        {
            _pinnedRunIds.Remove(key);
        }

        RebuildConversationLists();
        NotifyChanged();
    }

    public void MoveConversation(string sourceKey, string? beforeKey, bool pinned)
    {
        sourceKey = ResolveConversationKey(sourceKey);
        // A blank target means appending to the end of the chosen group.
        beforeKey = string.IsNullOrWhiteSpace(beforeKey) ? null : ResolveConversationKey(beforeKey);
        if (string.IsNullOrWhiteSpace(sourceKey))
        {
            return;
        }

        // Dropping a row before itself changes nothing.
        if (string.Equals(sourceKey, beforeKey, StringComparison.Ordinal))
        {
            return;
        }

        if (pinned)
        {
            _pinnedRunIds.Add(sourceKey);
        }
        else
        {
            _pinnedRunIds.Remove(sourceKey);
        }

        _conversationOrder.Remove(sourceKey);
        // Removing first means IndexOf finds the target's place without the moved key; with order
        // a, b, c, moving c before a inserts c at 0, giving c, a, b.
        var insertIndex = beforeKey is null
            ? FindAppendIndexForGroup(pinned)
            : _conversationOrder.IndexOf(beforeKey);

        // A target missing from the order falls back to the group's end.
        if (insertIndex < 0)
        {
            insertIndex = FindAppendIndexForGroup(pinned);
        }

        // The index is clamped so an append index past the end still inserts.
        _conversationOrder.Insert(Math.Clamp(insertIndex, 0, _conversationOrder.Count), sourceKey);
        RebuildConversationLists();
        NotifyChanged();
    }

    public void RequestDeleteConversation(string key)
    {
        // Looks in all rows, hidden ones included; an unknown key opens no dialog.
        var item = FindConversationItem(key);
        if (item is null)
        {
            return;
        }

        PendingDeleteConversationKey = item.Key;
        PendingDeleteConversationTitle = item.Title;
        DeleteDialogOpen = true;
        NotifyChanged();
    }

    public void CancelDeleteConversation()
    {
        DeleteDialogOpen = false;
        PendingDeleteConversationKey = null;
        PendingDeleteConversationTitle = null;
        NotifyChanged();
    }

    public async Task ConfirmDeleteConversationAsync()
    {
        var key = PendingDeleteConversationKey;
        // A blank pending key just closes the dialog.
        if (string.IsNullOrWhiteSpace(key))
        {
            CancelDeleteConversation();
            return;
        }

        await DeleteConversationCoreAsync(key);
        DeleteDialogOpen = false;
        PendingDeleteConversationKey = null;
        PendingDeleteConversationTitle = null;
        await RefreshHistoryAsync();
        NotifyChanged();
    }

    private async Task DeleteConversationCoreAsync(string key)
    {
        key = ResolveConversationKey(key);

        // Marking the key deleted first keeps its runs filtered from every later history refresh.
        _deletedRunIds.Add(key);
        _pinnedRunIds.Remove(key);
        _lockedRunIds.Remove(key);
        _archivedRunIds.Remove(key);
        _unlockedRunIds.Remove(key);
        _unreadConversationKeys.TryRemove(key, out _);
        _selectedConversationKeys.Remove(key);
        if (string.Equals(_selectionAnchorKey, key, StringComparison.Ordinal))
        {
            _selectionAnchorKey = null;
        }

        _conversationOrder.Remove(key);

        // The orchestrator deletes runs only when it supports IBrinoRexAgentRunDeletion; otherwise
        // the conversation stays hidden only through the in-memory deleted set.
        foreach (var run in _history.AllRuns.Where(run =>
                     string.Equals(GetConversationKey(run), key, StringComparison.Ordinal)).ToArray())
        {
            if (_orchestrator is IBrinoRexAgentRunDeletion deletion)
            {
                await deletion.DeleteRunAsync(run.RunId);
            }
        }

        // Deleting the open conversation clears its transcript, queue and prompts; SessionId is
        // kept.
        if (string.Equals(CurrentConversationKey(), key, StringComparison.Ordinal))
        {
            _events.Clear();
            _pendingSyntheticUserEchoKeys.Clear();
            _pendingComposerMessages.Clear();
            _panelizedChoiceMessageTurnIds.Clear();
            ActiveChoicePrompt = null;
            DismissedChoicePrompt = null;
            Status = null;
            CurrentRunId = null;
            _currentConversationLocked = false;
            _currentConversationArchived = false;
        }

        // An open run panel for the deleted conversation is closed too.
        if (SelectedRun is not null && string.Equals(GetConversationKey(SelectedRun), key, StringComparison.Ordinal))
        {
            SelectedRun = null;
            SelectedRunEvents = Array.Empty<BrinoRexAgentEvent>();
        }
    }

    private void ArchiveConversation(string key, bool archived)
    {
        // Only in-memory sets change here; the caller rebuilds the lists.
        key = ResolveConversationKey(key);

        // The open conversation's row reads its own flags, and it is locked whether it is being
        // archived or unarchived; its key sets are written too, so the archive stays once another
        // conversation is current.
        if (string.Equals(CurrentConversationKey(), key, StringComparison.Ordinal))
        {
            _currentConversationArchived = archived;
            _currentConversationLocked = true;
        }

        if (archived)
        {
            // Archiving hides but retains the conversation; it also locks it and clears any
            // previous explicit unlock. Unarchiving leaves the conversation locked as well.
            _archivedRunIds.Add(key);
            _lockedRunIds.Add(key);
            _unlockedRunIds.Remove(key);
            return;
        }

        _archivedRunIds.Remove(key);
        _lockedRunIds.Add(key);
        _unlockedRunIds.Remove(key);
    }

    /// <summary>
    /// A run is locked if its conversation is archived, if it is explicitly locked and not
    /// unlocked, or if it is not running and not explicitly unlocked. Finished runs are therefore
    /// locked by default. The current conversation's run reads its own flag, as its row does.
    /// </summary>
    public bool IsRunLocked(BrinoRexAgentRun run)
    {
        var key = GetConversationKey(run);
        // The open conversation ignores the key sets and its run's status.
        if (string.Equals(CurrentConversationKey(), key, StringComparison.Ordinal))
            return _currentConversationLocked;
        // A finished, unarchived run with no lock entries is locked because its status is not
        // Running; a running one with no entries is unlocked.
        return IsRunArchived(run.RunId)
               || (_lockedRunIds.Contains(key) && !_unlockedRunIds.Contains(key))
               || (run.Status != BrinoRexAgentRunStatus.Running && !_unlockedRunIds.Contains(key));
    }
}

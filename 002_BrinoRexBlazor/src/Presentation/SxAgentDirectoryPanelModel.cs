using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Agents;

namespace BrinoRex.Blazor.Presentation;

/// <summary>
/// Live agent directory management object: a live-bound roster of named agent
/// definitions with inline create/delete, per-row status badges, and a JSON import/export toolbar.
/// The directory service is host-registered.
/// Status badges and usage columns are views over a runtime-supplied status projector / usage
/// ledger; both are optional so the model works with a bare directory or no services at all.
/// Exported definitions carry provider/model references only — API keys are never exported.
/// </summary>
[SxAgentObject("Agent Directory",
    Name = "agentDirectory",
    Description = "Live agent directory management object.")]
public sealed class SxAgentDirectoryPanelModel
    : SxComponentModel
{
    /// <summary>
    /// One agent row: its definition plus optional live status/usage projections.
    /// </summary>
    public sealed record AgentRowVm(
        BrinoRexAgentDefinition Definition,
        BrinoRexAgentActivityState? Status,
        int ActiveRunCount,
        long? UsageTokens = null,
        decimal? UsageCostUsd = null)
    {
        /// <summary>
        /// True for provisioned and task-scoped definitions: read-only by design.
        /// Personal custom agents are editable.
        /// </summary>
        public bool IsReadOnly => Definition.Scope is not BrinoRexAgentDefinitionScope.Personal;
    }

    private IBrinoRexAgentDirectory? _directory;
    private IBrinoRexAgentStatusProjector? _projector;
    private IBrinoRexUsageLedger? _ledger;
    private int _loadVersion;
    private IReadOnlyList<AgentRowVm> _agents = [];

    /// <summary>True when the host registered an agent directory service.</summary>
    [SxAgentIgnore("View availability gate — whether the directory service is wired; not a meaningful agent-observable state.")]
    public bool HasDirectory => _directory is not null;

    /// <summary>True when the host registered a status projector; badges stay hidden otherwise.</summary>
    [SxAgentIgnore("View availability gate — whether the status projector is wired; drives badge rendering, not agent-observable state.")]
    public bool HasStatusProjector => _projector is not null;

    /// <summary>True when the host registered a usage ledger; usage columns stay hidden otherwise.</summary>
    [SxAgentIgnore("View availability gate — whether the usage ledger is wired; drives the usage column rendering.")]
    public bool HasUsageLedger => _ledger is not null;

    /// <summary>How often the badge projection is re-polled while the panel is open.</summary>
    [SxAgentIgnore("Configuration knob for the badge poll cadence; not business state.")]
    public TimeSpan StatusPollInterval { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>Id of the agent whose row editor is open; agents edit definitions directly via update-agent.</summary>
    [SxAgentIgnore("View navigation state — which row's inline editor is open; agents edit definitions directly via update-agent.")]
    public string? EditingAgentId { get; private set; }

    /// <summary>Directory roster, read-only for diagnostics.</summary>
    public IReadOnlyList<AgentRowVm> Agents => _agents;

    /// <summary>Transient UI error message; the agent-action methods throw on failure — the agent learns the error from the exception, not from this property.</summary>
    [SxAgentIgnore("Transient UI error message; the agent-action methods throw on failure — the agent learns the error from the exception, not from this property.")]
    public string? LastError { get; private set; }

    /// <summary>Id of the agent currently selected in the directory panel (empty when none).</summary>
    [SxAgentState("Id of the agent currently selected in the directory panel (empty when none).", Name = "selected-agent", Domain = "agent-directory")]
    public string? SelectedAgentId { get; private set; }

    /// <summary>Roster of agents: id, name, role, ownership scope, live status (idle/running/waiting approval) and token usage per agent.</summary>
    [SxAgentState("Roster of agents in the directory: id, name, role, ownership scope (provisioned/task definitions are read-only — duplicate to customize) and live status (idle/running/waiting approval) per agent.", Name = "agent-roster", Domain = "agent-directory")]
    public string RosterSummary
    {
        get
        {
            if (_agents.Count == 0)
            {
                return "(no agents)";
            }

            var sb = new System.Text.StringBuilder();
            foreach (var row in _agents)
            {
                if (sb.Length > 0)
                {
                    sb.Append("; ");
                }

                sb.Append(row.Definition.AgentId).Append(" (").Append(row.Definition.Name);
                if (!string.IsNullOrWhiteSpace(row.Definition.Role))
                {
                    sb.Append(", ").Append(row.Definition.Role);
                }

                if (row.Definition.Scope != BrinoRexAgentDefinitionScope.Personal)
                {
                    sb.Append(", ").Append(row.Definition.Scope == BrinoRexAgentDefinitionScope.Task ? "task" : "provisioned");
                }

                if (row.Status is { } status)
                {
                    sb.Append(", ").Append(status);
                }

                if (row.UsageTokens is { } tokens)
                {
                    sb.Append(", tokens=").Append(tokens);
                    if (row.UsageCostUsd is { } cost)
                    {
                        sb.Append(", cost=$").Append(cost.ToString("0.00##", System.Globalization.CultureInfo.InvariantCulture));
                    }
                }

                sb.Append(')');
            }

            return sb.ToString();
        }
    }

    /// <summary>New agent display name input (uncommitted draft).</summary>
    [SxAgentIgnore("Input buffer for the create form; the create-agent action takes name/role directly.")]
    public string? NewName { get; set; }

    /// <summary>New agent role input (uncommitted draft).</summary>
    [SxAgentIgnore("Input buffer for the create form; the create-agent action takes name/role directly.")]
    public string? NewRole { get; set; }

    /// <summary>True when the create form holds a non-empty name.</summary>
    [SxAgentIgnore("Derived gate for the view's submit button; the create-agent action validates its own inputs — no agent-observable semantic.")]
    public bool CanCreate => !string.IsNullOrWhiteSpace(NewName);

    /// <summary>Catalogued cause of the last failed import, transient UI feedback.</summary>
    [SxAgentIgnore("Transient UI error category for the interactive import flow; the import-agent-definitions action throws on failure — the agent learns the error from the exception.")]
    public BrinoRexAgentDefinitionPackageError? ImportError { get; private set; }

    /// <summary>True while the picked import file exceeded the size cap.</summary>
    [SxAgentIgnore("Transient UI error state of the interactive import flow (oversized picked file); the size cap is view file-read glue — the import-agent-definitions action takes JSON directly.")]
    public bool ImportTooLarge { get; private set; }

    /// <summary>Summary of the last applied import, transient.</summary>
    [SxAgentIgnore("Transient UI summary of the last import; the import-agent-definitions action returns the same counts to the agent directly.")]
    public BrinoRexAgentImportReport? ImportReport { get; private set; }

    /// <summary>True while the conflict-mode dialog is open awaiting the user's choice.</summary>
    [SxAgentIgnore("View dialog state of the interactive import flow; the import-agent-definitions action applies a mode directly without any dialog.")]
    public bool ImportConflictDialogOpen { get; private set; }

    /// <summary>Number of incoming ids that collide with existing directory entries (dialog copy).</summary>
    [SxAgentIgnore("Derived count for the conflict dialog body; meaningless outside the pending interactive import it describes.")]
    public int ImportConflictCount { get; private set; }

    private IReadOnlyList<BrinoRexAgentDefinition>? _pendingImport;

    protected override async ValueTask OnInitializeAsync(
        SxPresentationModelContext context,
        CancellationToken cancellationToken)
    {
        _directory = context.Services.GetService<IBrinoRexAgentDirectory>();
        _projector = context.Services.GetService<IBrinoRexAgentStatusProjector>();
        _ledger = context.Services.GetService<IBrinoRexUsageLedger>();

        if (_directory is not null)
        {
            _directory.Changed += HandleExternalChange;
            OnDispose(() => _directory.Changed -= HandleExternalChange);
        }

        // Pending requests, agent runs and usage records all appear from outside this model; keep
        // the roster's badges/usage live without relying on a manual refresh. The badge poll keeps
        // the small derived projection fresh between events, and stops when the panel is disposed.
        var approvals = context.Services.GetService<IBrinoRexPendingApprovalStore>();
        if (approvals is not null)
        {
            approvals.Changed += HandleExternalChange;
            OnDispose(() => approvals.Changed -= HandleExternalChange);
        }

        var orchestrator = context.Services.GetService<IBrinoRexAgentOrchestrator>();
        if (orchestrator is not null)
        {
            orchestrator.RunCompleted += HandleRunCompleted;
            OnDispose(() => orchestrator.RunCompleted -= HandleRunCompleted);
        }

        if (_ledger is not null)
        {
            _ledger.Changed += HandleExternalChange;
            OnDispose(() => _ledger.Changed -= HandleExternalChange);
        }

        if (_directory is not null && _projector is not null)
        {
            var cancellation = new CancellationTokenSource();
            OnDispose(cancellation.Dispose);
            // Cancel is registered after Dispose so that, if disposal callbacks run in reverse
            // registration order, the poll loop is cancelled before its token source is disposed.
            OnDispose(cancellation.Cancel);
            // Fire-and-forget: the poll loop runs for the panel's lifetime and ends only through
            // the cancellation registered above or IsDisposed, so it is never awaited here.
            _ = PollStatusAsync(cancellation.Token);
        }

        // The first load runs after every subscription is in place, so a change raised during
        // initialization still triggers a later refresh and is not lost.
        await RefreshAsync();
    }

    /// <summary>Periodically re-projects agent badges until the panel is disposed.</summary>
    private async Task PollStatusAsync(CancellationToken cancellationToken)
    {
        try
        {
            // IsDisposed is checked along with the token so the loop also stops if disposal
            // happens without cancellation reaching this loop.
            while (!cancellationToken.IsCancellationRequested && !IsDisposed)
            {
                // Task.Delay throws OperationCanceledException on cancellation; the catch below
                // treats that as a normal stop.
                await Task.Delay(StatusPollInterval, cancellationToken);
                // The safe variant is used so a failing store does not end the poll loop; the next
                // tick tries again.
                await RefreshSafelyAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Directory/approval store change signal — re-project without blocking the emitter.</summary>
    private void HandleExternalChange() => _ = RefreshSafelyAsync();

    /// <summary>Run completion — refresh the derived status badges.</summary>
    private void HandleRunCompleted(BrinoRexAgentRun run) => _ = RefreshSafelyAsync();

    /// <summary>Reloads the directory roster and live status/usage projections from their services.</summary>
    public async Task RefreshAsync()
    {
        if (_directory is null)
        {
            return;
        }

        // Each refresh takes a new version number; the later check drops any load that a newer
        // refresh overtook while it awaited, so overlapping refreshes from polls and events never
        // let an older roster overwrite a newer one.
        var version = Interlocked.Increment(ref _loadVersion);
        var definitions = await _directory.ListAsync();

        IReadOnlyDictionary<string, BrinoRexAgentStatus>? statuses = null;
        if (_projector is not null)
        {
            var snapshot = await _projector.SnapshotAsync();
            // ToDictionary throws if the snapshot holds two entries with the same agent id; that
            // failure propagates out of RefreshAsync.
            statuses = snapshot.ToDictionary(status => status.AgentId, StringComparer.Ordinal);
        }

        // Sum usage per agent once: total tokens plus summed cost (null when every row was unpriced).
        Dictionary<string, (long Tokens, decimal? Cost)>? usage = await AggregateUsageAsync();

        // Stale load guard: if a newer refresh started while this one awaited, drop this projection.
        if (version != Volatile.Read(ref _loadVersion) || IsDisposed)
        {
            return;
        }

        // Rows are sorted by name without regard to case, with the ordinal id as a tie-break, so
        // agents with the same name keep a stable order between refreshes.
        _agents = definitions
            .OrderBy(definition => definition.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(definition => definition.AgentId, StringComparer.Ordinal)
            .Select(definition =>
            {
                // Agents missing from the status snapshot get a null status and zero active runs,
                // so no badge is shown for them.
                var status = statuses?.GetValueOrDefault(definition.AgentId);
                var totals = usage is not null && usage.TryGetValue(definition.AgentId, out var value)
                    ? value
                    : ((long Tokens, decimal? Cost)?)null;
                return new AgentRowVm(
                    definition,
                    status?.State,
                    status?.ActiveRunIds.Count ?? 0,
                    totals?.Tokens,
                    totals?.Cost);
            })
            .ToList();

        // A selection or open editor whose agent is no longer in the directory is cleared, so the
        // view never points at a deleted row.
        if (SelectedAgentId is not null
            && _agents.All(row => row.Definition.AgentId != SelectedAgentId))
        {
            SelectedAgentId = null;
        }

        if (EditingAgentId is not null
            && _agents.All(row => row.Definition.AgentId != EditingAgentId))
        {
            EditingAgentId = null;
        }

        // This runs only on the non-stale path, so a load that was dropped raises no change
        // notification.
        NotifyChanged();
    }

    /// <summary>Groups every usage record by agent id (records without an agent id are excluded).</summary>
    private async ValueTask<Dictionary<string, (long Tokens, decimal? Cost)>?> AggregateUsageAsync()
    {
        if (_ledger is null)
        {
            return null;
        }

        var totals = new Dictionary<string, (long Tokens, decimal? Cost)>(StringComparer.Ordinal);
        // An empty query object is passed, so every usage record is summed on each refresh.
        var aggregates = await _ledger.QueryAsync(new BrinoRexUsageQuery());
        foreach (var aggregate in aggregates)
        {
            if (aggregate.AgentId is null)
            {
                continue;
            }

            // A missing key yields the default tuple (0, null), so the first record for an agent
            // starts from zero tokens and no cost.
            var (tokens, cost) = totals.GetValueOrDefault(aggregate.AgentId);
            // Cost stays null until some record carries a price; unpriced records add tokens but
            // leave the cost unchanged. For example, records of (100 tokens, no cost) and then (50
            // tokens, $0.02) give (150, 0.02).
            totals[aggregate.AgentId] = (
                tokens + aggregate.InputTokens + aggregate.OutputTokens,
                aggregate.CostUsd is { } rowCost ? (cost ?? 0m) + rowCost : cost);
        }

        return totals;
    }

    /// <summary>Refresh that swallows store failures — used by change/run notifications whose failure must not blank the panel.</summary>
    private async Task RefreshSafelyAsync()
    {
        // Any exception is swallowed here because these callers are event handlers and timers with
        // no awaiting caller; the panel keeps the roster it last loaded.
        try
        {
            await RefreshAsync();
        }
        catch
        {
        }
    }

    /// <summary>Toggles the detail selection on one row.</summary>
    public void Select(string agentId)
    {
        // Selecting the row that is already selected clears the selection, so the same call both
        // selects and deselects.
        SelectedAgentId = string.Equals(SelectedAgentId, agentId, StringComparison.Ordinal) ? null : agentId;
        NotifyChanged();
    }

    /// <summary>Opens the inline editor for one row.</summary>
    public void BeginEdit(string agentId)
    {
        EditingAgentId = agentId;
        NotifyChanged();
    }

    /// <summary>Closes any open row editor without saving.</summary>
    public void CloseEditor()
    {
        EditingAgentId = null;
        NotifyChanged();
    }

    // ----- Agent-control entrypoints -----

    /// <summary>Agent action: creates a named agent definition in the shared directory and returns its id.</summary>
    [SxAgentAction("Create a named agent definition with a display name and an optional role description.",
        Name = "create-agent",
        Domain = "agent-directory",
        Risk = BrinoRexToolRiskLevel.Low)]
    public async ValueTask<string> CreateAgentAsync(
        string name,
        string? role = null,
        CancellationToken cancellationToken = default)
    {
        var directory = RequireDirectory();
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Agent name must not be empty.", nameof(name));
        }

        var trimmedName = name.Trim();
        // The id is derived from the trimmed name and made unique against the directory before
        // saving, so a create never overwrites an existing agent.
        var agentId = await AgentIdSlug.NextUniqueIdAsync(directory, trimmedName, cancellationToken);
        var definition = new BrinoRexAgentDefinition
        {
            AgentId = agentId,
            Name = trimmedName,
            Role = string.IsNullOrWhiteSpace(role) ? null : role.Trim(),
            CreatedAt = DateTimeOffset.UtcNow,
        };

        await directory.SaveAsync(definition, cancellationToken);
        // The error is cleared only after the save succeeds; a throw leaves LastError for the form
        // wrapper to set.
        LastError = null;
        await RefreshAsync();
        return agentId;
    }

    /// <summary>Agent action: deletes one named agent definition from the shared directory.</summary>
    [SxAgentAction("Delete a personal agent definition from the directory by its agent id; read-only (provisioned/task) definitions cannot be deleted — use duplicate-agent to create an editable copy.",
        Name = "delete-agent",
        Domain = "agent-directory",
        Risk = BrinoRexToolRiskLevel.Medium)]
    public async ValueTask<string> DeleteAgentAsync(string agentId, CancellationToken cancellationToken = default)
    {
        var directory = RequireDirectory();
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId, nameof(agentId));

        // The stored definition is read back rather than trusting the roster, so the scope check
        // below uses the directory's current state.
        var existing = await directory.GetAsync(agentId, cancellationToken)
            ?? throw new InvalidOperationException($"No agent with id '{agentId}' exists in the directory.");

        // Read-only definitions cannot be deleted — report it instead of acknowledging a delete.
        if (existing.Scope is not BrinoRexAgentDefinitionScope.Personal)
        {
            var owned = existing.Scope is BrinoRexAgentDefinitionScope.Task ? "task-scoped" : "provisioned";
            throw new InvalidOperationException(
                $"Agent '{agentId}' is {owned} (read-only); deleting is not available. " +
                "Use duplicate-agent to create an editable personal copy.");
        }

        await directory.DeleteAsync(agentId, cancellationToken);
        LastError = null;
        await RefreshAsync();
        return $"Deleted agent '{existing.AgentId}' ({existing.Name}).";
    }

    /// <summary>
    /// Form entry point: errors land in LastError for the view; the draft fields are cleared only
    /// when the create succeeds.
    /// </summary>
    public async Task CreateFromFormAsync()
    {
        if (!CanCreate)
        {
            return;
        }

        try
        {
            // CanCreate has already confirmed that NewName is non-blank, so the null-forgiving
            // operator holds.
            await CreateAgentAsync(NewName!, NewRole);
            NewName = null;
            NewRole = null;
            NotifyChanged();
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            NotifyChanged();
        }
    }

    public async Task DeleteFromViewAsync(string agentId)
    {
        try
        {
            await DeleteAgentAsync(agentId);
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            NotifyChanged();
        }
    }

    // ----- Duplicate -----

    /// <summary>Agent action: duplicates a definition under a free "&lt;id&gt;-&lt;n&gt;" id with an editable personal scope.</summary>
    [SxAgentAction("Duplicate an agent definition into an editable personal copy under a unique new id — the way to customize a read-only provisioned agent.",
        Name = "duplicate-agent",
        Domain = "agent-directory",
        Risk = BrinoRexToolRiskLevel.Low)]
    public async ValueTask<string> DuplicateAgentAsync(string agentId, CancellationToken cancellationToken = default)
    {
        var directory = RequireDirectory();
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId, nameof(agentId));

        var source = await directory.GetAsync(agentId, cancellationToken)
            ?? throw new InvalidOperationException($"No agent with id '{agentId}' exists in the directory.");

        // Suffixes are probed against one listing taken beforehand; an id saved by someone else
        // between this list and SaveAsync is not seen.
        var existingIds = (await directory.ListAsync(cancellationToken))
            .Select(definition => definition.AgentId)
            .ToHashSet(StringComparer.Ordinal);

        // Copies start at suffix 2. For example, with "writer" and "writer-2" already present, the
        // copy becomes "writer-3", named "Name (3)".
        var index = 2;
        while (existingIds.Contains($"{source.AgentId}-{index}"))
        {
            index++;
        }

        // Ownership is stripped and the creation stamp refreshed so the copy is a genuine personal agent.
        var copy = source with
        {
            AgentId = $"{source.AgentId}-{index}",
            Name = $"{source.Name} ({index})",
            Scope = BrinoRexAgentDefinitionScope.Personal,
            ScopeId = null,
            CreatedAt = DateTimeOffset.UtcNow,
        };

        await directory.SaveAsync(copy, cancellationToken);
        LastError = null;
        await RefreshAsync();
        return copy.AgentId;
    }

    /// <summary>Duplicates one agent from the panel row action; errors surface in the panel footer.</summary>
    public async Task DuplicateFromViewAsync(string agentId)
    {
        try
        {
            await DuplicateAgentAsync(agentId);
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            NotifyChanged();
        }
    }

    // ----- Export / import -----

    /// <summary>
    /// Agent action: serializes one named agent — or the whole directory when no id is given — as
    /// a portable package. Definitions carry provider/model references only — API keys are never exported.
    /// Synchronous on purpose: serialization is local and pure, so the caller gets the JSON inline.
    /// </summary>
    [SxAgentAction("Export agent definitions as a portable JSON package: one agent by id, or the whole roster when no id is given. Definitions carry provider/model references only — never API keys.",
        Name = "export-agent-definitions",
        Domain = "agent-directory",
        Risk = BrinoRexToolRiskLevel.Low,
        ReadOnly = true)]
    public string BuildExportPayload(string? agentId = null)
    {
        RequireDirectory();
        // Export reads the in-memory roster from the last refresh, not the directory, which keeps
        // the call synchronous; definitions saved since then are not included.
        var definitions = agentId is null
            ? _agents.Select(row => row.Definition)
            : [(_agents.FirstOrDefault(row => string.Equals(row.Definition.AgentId, agentId, StringComparison.Ordinal))
                    ?? throw new InvalidOperationException($"No agent with id '{agentId}' exists in the directory.")).Definition];
        return BrinoRexAgentDefinitionPackage.Export(definitions);
    }

    /// <summary>
    /// Import entry: parses and validates the package, applying directly when no incoming id
    /// collides with an existing definition and otherwise stashing the package and opening the
    /// conflict-mode dialog.
    /// </summary>
    public async Task ImportFromJsonAsync(string json)
    {
        if (_directory is null)
        {
            return;
        }

        // Feedback from any earlier import is reset first, so a new attempt never shows a stale
        // error or report.
        ImportError = null;
        ImportReport = null;
        ImportTooLarge = false;
        var parsed = BrinoRexAgentDefinitionPackage.Parse(json);
        // A parse failure reports only its catalogued error; nothing reaches the directory.
        if (!parsed.Success)
        {
            ImportError = parsed.Error;
            NotifyChanged();
            return;
        }

        int conflicts;
        try
        {
            var existing = (await _directory.ListAsync()).Select(definition => definition.AgentId).ToHashSet(StringComparer.Ordinal);
            // Incoming ids are de-duplicated first, so the count is the number of distinct ids
            // that already exist in the directory, not the number of incoming rows.
            conflicts = parsed.Agents.Select(agent => agent.AgentId).Distinct(StringComparer.Ordinal).Count(existing.Contains);
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            NotifyChanged();
            return;
        }

        // With no collisions the choice of mode has no effect, so the package is applied at once
        // with Skip and no dialog is shown.
        if (conflicts == 0)
        {
            await ApplyImportAsync(parsed.Agents, BrinoRexAgentImportConflictMode.Skip);
            return;
        }

        // The parsed package is stashed until ConfirmImportAsync or CancelImport; the dialog count
        // reflects the directory as it was at this moment.
        _pendingImport = parsed.Agents;
        ImportConflictCount = conflicts;
        ImportConflictDialogOpen = true;
        NotifyChanged();
    }

    /// <summary>Applies a conflict-mode choice (Skip / Overwrite / Rename) to the stashed package.</summary>
    public async Task ConfirmImportAsync(BrinoRexAgentImportConflictMode mode)
    {
        // With nothing stashed, because the dialog was cancelled or an agent import replaced it,
        // the confirm does nothing.
        if (_pendingImport is not { } agents)
        {
            return;
        }

        // The stash is cleared before the apply so a second confirm during the await finds nothing
        // and cannot import twice.
        ClearPendingImport();
        await ApplyImportAsync(agents, mode);
    }

    /// <summary>Dismisses the conflict dialog, discarding the stashed package.</summary>
    public void CancelImport()
    {
        ClearPendingImport();
        NotifyChanged();
    }

    /// <summary>Surfaces the oversized-file error raised before the panel ever parses.</summary>
    public void RejectOversizedImport()
    {
        ImportError = null;
        ImportReport = null;
        ImportTooLarge = true;
        NotifyChanged();
    }

    /// <summary>Agent action: parses one portable JSON package and applies it with the given conflict resolution.</summary>
    [SxAgentAction("Import agent definitions from a portable JSON package, resolving id conflicts with the given mode (Skip, Overwrite or Rename). Imported definitions reference model providers by id only — the receiver configures their own API keys.",
        Name = "import-agent-definitions",
        Domain = "agent-directory",
        Risk = BrinoRexToolRiskLevel.Medium)]
    public async ValueTask<string> ImportAgentDefinitionsAsync(
        string json,
        BrinoRexAgentImportConflictMode conflictMode = BrinoRexAgentImportConflictMode.Skip,
        CancellationToken cancellationToken = default)
    {
        var directory = RequireDirectory();
        // An agent import discards any pending interactive import, so a later confirm cannot apply
        // an older package over this one.
        if (_pendingImport is not null)
        {
            ClearPendingImport();
            NotifyChanged();
        }

        var parsed = BrinoRexAgentDefinitionPackage.Parse(json);
        if (!parsed.Success)
        {
            // Unlike the interactive flow, a bad package throws, so the calling agent receives the
            // error category in the message.
            throw new InvalidOperationException($"The input is not a valid agent definition package ({parsed.Error}).");
        }

        // Conflict handling is left entirely to the package importer with the mode the caller
        // gives; no dialog is involved.
        var report = await BrinoRexAgentDefinitionPackage.ImportAsync(directory, parsed.Agents, conflictMode, cancellationToken);
        ImportError = null;
        ImportTooLarge = false;
        ImportReport = report;
        LastError = null;
        await RefreshAsync();
        return Summarize(report);
    }

    /// <summary>
    /// Failures are caught into LastError because the interactive callers are view handlers with no
    /// agent waiting for the exception.
    /// </summary>
    private async Task ApplyImportAsync(IReadOnlyList<BrinoRexAgentDefinition> agents, BrinoRexAgentImportConflictMode mode)
    {
        try
        {
            var directory = RequireDirectory();
            var report = await BrinoRexAgentDefinitionPackage.ImportAsync(directory, agents, mode);
            ImportReport = report;
            LastError = null;
            await RefreshAsync();
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            NotifyChanged();
        }
    }

    /// <summary>
    /// No change is raised here; every caller either notifies or refreshes afterwards itself.
    /// </summary>
    private void ClearPendingImport()
    {
        _pendingImport = null;
        ImportConflictCount = 0;
        ImportConflictDialogOpen = false;
    }

    private static string Summarize(BrinoRexAgentImportReport report)
        => $"Imported {report.Imported.Count}, skipped {report.Skipped.Count}, renamed {report.Renamed.Count}.";

    /// <summary>
    /// Agent actions throw when no directory is registered, whereas the view entry points return
    /// quietly in that case.
    /// </summary>
    private IBrinoRexAgentDirectory RequireDirectory()
        => _directory ?? throw new InvalidOperationException("No agent directory is registered in this app.");
}

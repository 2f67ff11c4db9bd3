using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.Blazor.Presentation;

/// <summary>
/// Live agent definition editor object. Captures name, role, goal, persona,
/// avatar emoji, preferred provider/model, allowed tools, and confirmation level; a
/// one-shot naming ceremony asks the configured provider for a display name. Each
/// buffer member is annotated to keep the agent contract surface narrow.
/// </summary>
[SxAgentObject("Agent Editor", Name = "agentEditor", Description = "Live agent definition editor object.")]
public sealed class SxAgentEditorModel : SxComponentModel
{
    /// <summary>Selection that lets the orchestrator pick the default provider or model.</summary>
    public const string AutoOption = "(auto)";

    /// <summary>Selection that inherits the orchestrator's default confirmation threshold.</summary>
    public const string InheritConfirmOption = "(inherit)";

    /// <summary>One tool checkbox entry: the resolvable tool name plus its human-readable description.</summary>
    public sealed record ToolOptionVm(string Name, string? Description);

    private IBrinoRexAgentDirectory? _directory;
    private IBrinoRexModelCatalog? _catalog;
    private IBrinoRexAgentCapabilityRegistry? _capabilities;
    private IBrinoRexAgentOrchestrator? _orchestrator;
    private BrinoRexAgentDefinition? _loaded;
    private IReadOnlyList<BrinoRexModelCandidate> _candidates = Array.Empty<BrinoRexModelCandidate>();
    private IReadOnlyList<ToolOptionVm> _toolOptions = Array.Empty<ToolOptionVm>();
    private CancellationTokenSource? _namingCts;

    /// <summary>True when the directory service is registered.</summary>
    [SxAgentIgnore("View availability gate — whether the directory service is wired; not agent-observable business state.")]
    public bool HasDirectory => _directory is not null;

    /// <summary>True when the provider/model catalog is registered (drives dropdown availability).</summary>
    [SxAgentIgnore("View availability gate — whether the model catalog is wired; drives dropdown content only.")]
    public bool HasCatalog => _catalog is not null;

    /// <summary>True when the orchestrator is registered (drives the naming action's reach).</summary>
    [SxAgentIgnore("View availability gate — whether the orchestrator is wired; drives the naming button only.")]
    public bool HasOrchestrator => _orchestrator is not null;

    /// <summary>
    /// Optional target agent id: when set, the view edits that agent (update flow);
    /// when null the view creates a new agent. Set by the host after resolving the target.
    /// </summary>
    [SxAgentIgnore("Input parameter — the host picks the edit target; the update-agent action takes agentId directly.")]
    public string? TargetAgentId { get; set; }

    /// <summary>True while editing an existing agent; false while creating one.</summary>
    [SxAgentIgnore("Derived view-mode gate (edit vs create); the form state is readable via agent-editor-form.")]
    public bool IsEditMode => _loaded is not null;

    [SxAgentIgnore("Form buffer bound by the view; the update-agent action is the agent SET path.")]
    public string? Name { get; set; }

    [SxAgentIgnore("Form buffer bound by the view; the update-agent action is the agent SET path.")]
    public string? Role { get; set; }

    [SxAgentIgnore("Form buffer bound by the view; the update-agent action is the agent SET path.")]
    public string? Goal { get; set; }

    [SxAgentIgnore("Form buffer bound by the view; the update-agent action is the agent SET path.")]
    public string? Persona { get; set; }

    [SxAgentIgnore("Form buffer bound by the view; the update-agent action is the agent SET path.")]
    public string? AvatarEmoji { get; set; }

    [SxAgentIgnore("Form buffer bound by the view (provider dropdown); readable via agent-editor-form.")]
    public string ProviderChoice { get; set; } = AutoOption;

    [SxAgentIgnore("Form buffer bound by the view (model dropdown); readable via agent-editor-form.")]
    public string ModelChoice { get; set; } = AutoOption;

    [SxAgentIgnore("Form buffer (tool multi-select selection); readable via agent-editor-form.")]
    public IReadOnlyCollection<string> AllowedTools => _allowedTools;

    private readonly HashSet<string> _allowedTools = new(StringComparer.Ordinal);

    [SxAgentIgnore("Form buffer bound by the view (confirmation dropdown); readable via agent-editor-form.")]
    public string ConfirmFromChoice { get; set; } = InheritConfirmOption;

    /// <summary>The confirmation-level dropdown choices.</summary>
    public IReadOnlyList<string> ConfirmFromOptions { get; } = new[]
    {
        InheritConfirmOption,
        nameof(BrinoRexAgentSensitiveConfirmLevel.Off),
        nameof(BrinoRexAgentSensitiveConfirmLevel.HighAndAbove),
        nameof(BrinoRexAgentSensitiveConfirmLevel.MediumAndAbove),
        nameof(BrinoRexAgentSensitiveConfirmLevel.All),
    };

    /// <summary>Transient error message from the most recent save/delete, for inline display.</summary>
    [SxAgentIgnore("Transient UI error message; agent actions throw on failure — the agent learns errors from exceptions.")]
    public string? LastError { get; private set; }

    /// <summary>True while the naming ceremony is asking the provider.</summary>
    [SxAgentIgnore("Transient UI busy flag for the naming ceremony button.")]
    public bool IsNaming { get; private set; }

    /// <summary>True when the naming ceremony finished without a usable name.</summary>
    [SxAgentIgnore("Transient UI failure flag for the naming ceremony; the Name buffer keeps its previous value.")]
    public bool NamingFailed { get; private set; }

    /// <summary>True when save is possible (a directory exists and a name buffer is present).</summary>
    [SxAgentIgnore("Derived gate for the view's save button; save validates its own inputs.")]
    public bool CanSave => HasDirectory && !string.IsNullOrWhiteSpace(Name);

    /// <summary>The provider dropdown options (auto first, then each candidate provider).</summary>
    public IReadOnlyList<string> ProviderOptions
    {
        get
        {
            var options = new List<string> { AutoOption };
            options.AddRange(_candidates.Select(candidate => candidate.ProviderId)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase));

            // The loaded preferred provider stays selectable even if it dropped out of the catalog.
            if (ProviderChoice != AutoOption && !options.Contains(ProviderChoice, StringComparer.Ordinal))
            {
                options.Add(ProviderChoice);
            }

            return options;
        }
    }

    /// <summary>The model dropdown options for the selected provider (auto first).</summary>
    public IReadOnlyList<string> ModelOptions
    {
        get
        {
            var options = new List<string> { AutoOption };
            // Models are listed only under a concrete provider; with auto selected, the only
            // option is auto.
            if (ProviderChoice != AutoOption)
            {
                options.AddRange(_candidates
                    .Where(candidate => string.Equals(candidate.ProviderId, ProviderChoice, StringComparison.Ordinal))
                    .Select(candidate => candidate.ModelId)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(id => id, StringComparer.OrdinalIgnoreCase));

                // A loaded preferred model that the catalog no longer lists is still appended, so
                // the dropdown can display the saved value.
                if (ModelChoice != AutoOption && !options.Contains(ModelChoice, StringComparer.Ordinal))
                {
                    options.Add(ModelChoice);
                }
            }

            return options;
        }
    }

    /// <summary>The tool checkbox entries (registered capabilities plus any loaded tool names).</summary>
    public IReadOnlyList<ToolOptionVm> ToolOptions => _toolOptions;

    [SxAgentState("Current agent-editor form content: mode (create/edit), target agent id, name, role, goal, persona, avatar, preferred provider/model, allowed tools and confirmation level.", Name = "agent-editor-form", Domain = "agent-directory")]
    public string FormSummary
    {
        get
        {
            var parts = new System.Text.StringBuilder();
            // IsEditMode guarantees `_loaded` is non-null here.
            parts.Append(IsEditMode ? $"mode=edit({_loaded!.AgentId})" : "mode=create");
            parts.Append($"; name={ValueOrEmpty(Name)}");
            parts.Append($"; role={ValueOrEmpty(Role)}");
            parts.Append($"; goal={ValueOrEmpty(Goal)}");
            parts.Append($"; persona={Truncate(ValueOrEmpty(Persona), 80)}");
            parts.Append($"; avatar={ValueOrEmpty(AvatarEmoji)}");
            parts.Append($"; provider={(ProviderChoice == AutoOption ? "Auto" : ProviderChoice)}");
            parts.Append($"; model={(ModelChoice == AutoOption ? "Auto" : ModelChoice)}");
            // An empty allow set is shown as "(all)" to match how ApplyBuffers saves it.
            parts.Append($"; allowedTools={(_allowedTools.Count == 0 ? "(all)" : string.Join(",", _allowedTools.OrderBy(static name => name, StringComparer.Ordinal)))}");
            parts.Append($"; confirmFrom={(ConfirmFromChoice == InheritConfirmOption ? InheritConfirmOption : ConfirmFromChoice)}");
            return parts.ToString();
        }
    }

    protected override async ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
    {
        _directory = context.Services.GetService<IBrinoRexAgentDirectory>();
        _catalog = context.Services.GetService<IBrinoRexModelCatalog>();
        _capabilities = context.Services.GetService<IBrinoRexAgentCapabilityRegistry>();
        _orchestrator = context.Services.GetService<IBrinoRexAgentOrchestrator>();

        if (_catalog is not null)
        {
            _catalog.Changed += HandleCatalogChanged;
            // Unsubscribe on dispose so the catalog does not keep notifying a discarded model.
            OnDispose(() => _catalog.Changed -= HandleCatalogChanged);
        }

        if (_capabilities is not null)
        {
            _capabilities.Changed += HandleCapabilitiesChanged;
            OnDispose(() => _capabilities.Changed -= HandleCapabilitiesChanged);
        }

        // Disposing cancels any in-flight naming run.
        OnDispose(CancelNamingRun);

        // A target is loaded only when a directory exists and an id is set. Otherwise the form
        // stays in create mode with its default buffers.
        if (_directory is not null && !string.IsNullOrWhiteSpace(TargetAgentId))
        {
            _loaded = await _directory.GetAsync(TargetAgentId, cancellationToken);
            if (_loaded is null)
            {
                // A stale target id resolves to create mode rather than an invalid edit form.
                TargetAgentId = null;
            }
            else
            {
                LoadBuffers(_loaded);
            }
        }

        // The tool options are rebuilt after LoadBuffers so that loaded tool names missing from
        // the registry still get a checkbox.
        await ReloadCatalogAsync(cancellationToken);
        RebuildToolOptions();
    }

    private void LoadBuffers(BrinoRexAgentDefinition definition)
    {
        Name = definition.Name;
        Role = definition.Role;
        Goal = definition.Goal;
        Persona = definition.Persona;
        AvatarEmoji = definition.AvatarEmoji;
        ProviderChoice = definition.PreferredProviderId ?? AutoOption;
        ModelChoice = definition.PreferredModelId ?? AutoOption;
        ConfirmFromChoice = definition.PermissionProfile?.ConfirmFrom?.ToString() ?? InheritConfirmOption;

        // The set is cleared first so that reloading, for example after update-agent, replaces the
        // selection instead of merging into it.
        _allowedTools.Clear();
        foreach (var name in definition.ToolProfile?.Allow ?? Array.Empty<string>())
        {
            _allowedTools.Add(name);
        }
    }

    /// <summary>
    /// The handler returns void, so the task is discarded. SafeNotifyAsync absorbs failures from
    /// the reload or the notify.
    /// </summary>
    private void HandleCatalogChanged()
        => _ = SafeNotifyAsync(async () =>
        {
            await ReloadCatalogAsync(CancellationToken.None);
            NotifyChanged();
        });

    private void HandleCapabilitiesChanged()
        => _ = SafeNotifyAsync(() =>
        {
            RebuildToolOptions();
            NotifyChanged();
            return Task.CompletedTask;
        });

    private static async Task SafeNotifyAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch
        {
            // Event handlers are fire-and-forget: a rejected reload or notify must not
            // escape as an unobserved task exception.
        }
    }

    private async ValueTask ReloadCatalogAsync(CancellationToken cancellationToken)
    {
        if (_catalog is null)
        {
            return;
        }

        _candidates = await _catalog.ListAsync(cancellationToken);
    }

    private void RebuildToolOptions()
    {
        var entries = new Dictionary<string, ToolOptionVm>(StringComparer.Ordinal);
        if (_capabilities is not null)
        {
            foreach (var descriptor in _capabilities.All())
            {
                // TryAdd keeps the first descriptor for a duplicate name. The later loop then only
                // adds names that are not registered, with no description.
                entries.TryAdd(descriptor.Name, new ToolOptionVm(descriptor.Name, descriptor.Description));
            }
        }

        // Keep allowed names that no longer resolve visible and removable.
        foreach (var name in _allowedTools)
        {
            entries.TryAdd(name, new ToolOptionVm(name, null));
        }

        // Options are sorted ordinally, so the checkbox order does not depend on registration
        // order.
        _toolOptions = entries.Values.OrderBy(option => option.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>Selects a provider; the model resets to auto unless it still exists under the provider.</summary>
    public void SelectProvider(string provider)
    {
        // A blank provider means auto, in the same way a blank model or confirmation choice does.
        ProviderChoice = string.IsNullOrWhiteSpace(provider) ? AutoOption : provider;
        // Keep the model only if the catalog lists that exact provider/model pair. Choosing auto,
        // or a provider that lacks the current model, resets the model to auto.
        if (ProviderChoice == AutoOption || !_candidates.Any(candidate =>
                string.Equals(candidate.ProviderId, ProviderChoice, StringComparison.Ordinal)
                && string.Equals(candidate.ModelId, ModelChoice, StringComparison.Ordinal)))
        {
            ModelChoice = AutoOption;
        }

        NotifyChanged();
    }

    /// <summary>Selects a model (a blank choice means auto).</summary>
    public void SelectModel(string model)
    {
        ModelChoice = string.IsNullOrWhiteSpace(model) ? AutoOption : model;
        NotifyChanged();
    }

    /// <summary>Replaces the allowed-tool selection (empty selection means all registered tools).</summary>
    public void SetAllowedTools(IEnumerable<string> tools)
    {
        _allowedTools.Clear();
        foreach (var tool in tools ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(tool))
            {
                _allowedTools.Add(tool);
            }
        }

        RebuildToolOptions();
        NotifyChanged();
    }

    /// <summary>Selects the confirmation level (or inherit for the orchestrator default).</summary>
    public void SelectConfirmFrom(string? choice)
    {
        ConfirmFromChoice = string.IsNullOrWhiteSpace(choice) ? InheritConfirmOption : choice;
        NotifyChanged();
    }

    /// <summary>
    /// Applies the form buffers onto the baseline definition. Both save paths funnel
    /// through this single helper so a new editable field cannot be wired on one
    /// path and silently dropped on the other.
    /// </summary>
    private BrinoRexAgentDefinition ApplyBuffers(BrinoRexAgentDefinition baseline)
    {
        // An empty selection is stored as a null Allow list, which the form treats as "all
        // registered tools". Non-empty lists are sorted ordinally so the saved order is stable.
        var toolNames = _allowedTools.Count == 0
            ? null
            : _allowedTools.OrderBy(static name => name, StringComparer.Ordinal).ToArray();

        // "(inherit)" does not parse as a level, so it becomes null and PermissionProfile is
        // dropped entirely. Any parsed level replaces the baseline profile with one that carries
        // only ConfirmFrom.
        var confirmLevel = Enum.TryParse<BrinoRexAgentSensitiveConfirmLevel>(ConfirmFromChoice, out var parsed)
            ? (BrinoRexAgentSensitiveConfirmLevel?)parsed
            : null;

        // Blank optional buffers are saved as null rather than as empty strings. The model is
        // cleared whenever the provider is auto, so a model is never stored without its provider.
        // The baseline's Deny list is carried over, and ToolProfile becomes null only when both
        // Allow and Deny are absent.
        return baseline with
        {
            Name = Name!.Trim(),
            Role = NormalizeOrNull(Role),
            Goal = NormalizeOrNull(Goal),
            Persona = NormalizeOrNull(Persona),
            AvatarEmoji = NormalizeOrNull(AvatarEmoji),
            PreferredProviderId = ProviderChoice == AutoOption ? null : ProviderChoice,
            PreferredModelId = ProviderChoice == AutoOption || ModelChoice == AutoOption ? null : ModelChoice,
            ToolProfile = toolNames is null && baseline.ToolProfile?.Deny is null
                ? null
                : new BrinoRexAgentToolProfile { Allow = toolNames, Deny = baseline.ToolProfile?.Deny },
            PermissionProfile = confirmLevel is null
                ? null
                : new BrinoRexAgentPermissionProfile { ConfirmFrom = confirmLevel },
        };
    }

    /// <summary>Saves the form: update the loaded definition or create a new one.</summary>
    public async Task<bool> SaveAsync()
    {
        // This is the same gate as CanSave, repeated because SaveAsync can also be called
        // directly.
        if (_directory is null || string.IsNullOrWhiteSpace(Name))
        {
            return false;
        }

        try
        {
            BrinoRexAgentDefinition definition;
            if (IsEditMode)
            {
                definition = ApplyBuffers(_loaded!);
            }
            else
            {
                var baseline = new BrinoRexAgentDefinition
                {
                    AgentId = await AgentIdSlug.NextUniqueIdAsync(_directory, Name.Trim(), CancellationToken.None),
                    Name = Name.Trim(),
                    CreatedAt = DateTimeOffset.UtcNow,
                };

                definition = ApplyBuffers(baseline);
            }

            await _directory.SaveAsync(definition);
            // After a create, the saved definition becomes the loaded one, so the form switches to
            // edit mode for that id.
            _loaded = definition;
            TargetAgentId = definition.AgentId;
            LastError = null;
            NotifyChanged();
            return true;
        }
        catch (Exception ex)
        {
            // Failures are not rethrown. The view reads LastError and the false return value
            // instead.
            LastError = ex.Message;
            NotifyChanged();
            return false;
        }
    }

    /// <summary>Deletes the loaded agent; only available in edit mode.</summary>
    public async Task<bool> DeleteAsync()
    {
        if (_directory is null || _loaded is null)
        {
            return false;
        }

        try
        {
            await _directory.DeleteAsync(_loaded.AgentId);
            LastError = null;
            NotifyChanged();
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            NotifyChanged();
            return false;
        }
    }

    /// <summary>
    /// One-shot naming ceremony: sends a tool-less prompt through the orchestrator
    /// and uses the reply as a suggested display name (the user can still edit it
    /// before saving).
    /// </summary>
    public async Task SuggestNameAsync()
    {
        // The IsNaming check keeps the ceremony single-flight, so a second click while a reply is
        // pending does nothing.
        if (_orchestrator is null || IsNaming)
        {
            return;
        }

        // Cancel any earlier run before starting, and store the new source in `_namingCts`. That
        // way the dispose path and the next call can both reach the run that is currently in
        // flight.
        CancelNamingRun();
        // The 60-second timeout bounds the whole run. It covers both starting the run and reading
        // events; when it fires, the catch below marks the ceremony as failed.
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        _namingCts = cts;

        IsNaming = true;
        NamingFailed = false;
        NotifyChanged();

        IBrinoRexAgentRunHandle? handle = null;
        try
        {
            var role = string.IsNullOrWhiteSpace(Role) ? "a general-purpose assistant" : Role.Trim();
            var prompt = $"Propose a short friendly display name for an assistant with role: {role}. Reply with the name only.";
            // A fresh id per run keeps each naming prompt out of any earlier conversation.
            var input = new BrinoRexAgentTurnInput($"agent-editor-naming-{Guid.NewGuid():N}", new BrinoRexAgentMessage(BrinoRexAgentRole.User, prompt, null, null));

            handle = await _orchestrator.StartRunAsync(new BrinoRexAgentRunRequest("agent-editor", input)
            {
                Name = "Agent naming ceremony",
            }, cts.Token);

            string? lastAssistantText = null;
            // Events are read until the stream ends. The last non-blank assistant text wins, so a
            // turn-completed result arriving after message events replaces their text.
            await foreach (var evt in handle.Events.WithCancellation(cts.Token))
            {
                switch (evt)
                {
                    case BrinoRexAgentMessageCompletedEvent { Message: { Role: BrinoRexAgentRole.Assistant } message }:
                        if (!string.IsNullOrWhiteSpace(message.Content))
                        {
                            lastAssistantText = message.Content;
                        }

                        break;
                    case BrinoRexAgentTurnCompletedEvent { Result.Message: { } resultMessage }:
                        if (!string.IsNullOrWhiteSpace(resultMessage.Content))
                        {
                            lastAssistantText = resultMessage.Content;
                        }

                        break;
                }
            }

            // ExtractName returns null for blank or punctuation-only replies. In that case Name
            // stays untouched and the failure flag is shown instead.
            var suggested = ExtractName(lastAssistantText);
            if (suggested is null)
            {
                NamingFailed = true;
                return;
            }

            Name = suggested;
        }
        catch
        {
            try
            {
                handle?.Cancel();
            }
            catch
            {
                // Best-effort cancellation when the ceremony is wedged or the page disposes.
            }

            NamingFailed = true;
        }
        finally
        {
            // Only clear the field if it still points at this run's token source. A later run may
            // already have replaced it, and clearing that newer source would leave it impossible
            // to cancel.
            if (ReferenceEquals(_namingCts, cts))
            {
                _namingCts = null;
            }

            cts.Dispose();
            IsNaming = false;
            NotifyChanged();
        }
    }

    /// <summary>Cancels an in-flight naming run (single-flight and dispose path).</summary>
    private void CancelNamingRun()
    {
        var active = _namingCts;
        _namingCts = null;
        if (active is null)
        {
            return;
        }

        try
        {
            // The run may already have disposed this source in its finally block. That race shows
            // up here as ObjectDisposedException.
            active.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The run disposed its token source on the way out.
        }
    }

    /// <summary>Normalizes a provider reply into a single display name, or null when unusable.</summary>
    public static string? ExtractName(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Take the first line that is still non-empty after trimming quotes, asterisks, backticks,
        // dots, exclamation marks and spaces. For example, "**Nova**!\nHope that helps" becomes
        // "Nova". Characters inside the name are kept.
        var firstLine = text.Split('\n')
            .Select(candidate => candidate.Trim().Trim('"', '\'', '“', '”', '*', '`', '.', '!', ' '))
            .FirstOrDefault(candidate => candidate.Length > 0);

        if (string.IsNullOrWhiteSpace(firstLine))
        {
            return null;
        }

        // Names are capped at 60 characters. A 75-character line keeps its first 60, then trailing
        // spaces are trimmed, so the result can be shorter than 60.
        return firstLine.Length <= 60 ? firstLine : firstLine[..60].TrimEnd();
    }

    /// <summary>
    /// Updates an existing agent definition's fields by agent id. Omit a parameter (null) to
    /// keep the current value; pass an empty string to clear an optional field (the name is
    /// required, so it cannot be cleared). Saving reloads the directory, so the edit appears
    /// live on the agent dashboard.
    /// </summary>
    [SxAgentAction("Update an agent definition's fields by agent id. Omit a parameter to keep its current value; pass an empty string to clear an optional field (the name cannot be cleared).", Name = "update-agent", Domain = "agent-directory", Risk = BrinoRexToolRiskLevel.Medium)]
    public async ValueTask<string> UpdateAgentAsync(
        string agentId,
        string? name = null,
        string? role = null,
        string? goal = null,
        string? persona = null,
        string? avatarEmoji = null,
        CancellationToken cancellationToken = default)
    {
        var directory = _directory ?? throw new InvalidOperationException("No agent directory is registered in this app.");
        // The directory check comes first, so a missing service is reported before the argument is
        // validated.
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId);
        var current = await directory.GetAsync(agentId, cancellationToken)
            ?? throw new InvalidOperationException($"No agent with id '{agentId}' exists in the directory.");

        // An explicit empty or blank name is rejected, while a null name keeps the current value.
        if (name is not null && string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Agent name must not be empty.", nameof(name));
        }

        var updated = current with
        {
            Name = name?.Trim() ?? current.Name,
            Role = ApplyOptional(current.Role, role),
            Goal = ApplyOptional(current.Goal, goal),
            Persona = ApplyOptional(current.Persona, persona),
            AvatarEmoji = ApplyOptional(current.AvatarEmoji, avatarEmoji),
        };
        await directory.SaveAsync(updated, cancellationToken);

        // If the form is editing the same agent, its buffers are reloaded from the saved
        // definition. This replaces every buffer, including provider, model, tools and
        // confirmation level.
        if (string.Equals(_loaded?.AgentId, agentId, StringComparison.Ordinal))
        {
            _loaded = updated;
            LoadBuffers(updated);
            NotifyChanged();
        }

        return $"Updated agent '{updated.AgentId}' ({updated.Name}).";
    }

    /// <summary>
    /// A null incoming value keeps the current one, blank clears it, and anything else is trimmed.
    /// For example, (current "Coder", incoming "  ") gives null, and incoming " Lead " gives
    /// "Lead".
    /// </summary>
    private static string? ApplyOptional(string? current, string? incoming) => incoming is null ? current : string.IsNullOrWhiteSpace(incoming) ? null : incoming.Trim();

    private static string NormalizeOrNullCore(string value) => value.Trim();

    private static string? NormalizeOrNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : NormalizeOrNullCore(value);

    /// <summary>
    /// Blank values are shown as "(empty)" so the summary never has a bare "name=".
    /// </summary>
    private static string ValueOrEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? "(empty)" : value.Trim();

    /// <summary>
    /// The ellipsis is appended after the cut, so a truncated value is max + 1 characters long; at
    /// 80 that makes 81.
    /// </summary>
    private static string Truncate(string value, int max) => value.Length <= max ? value : value[..max] + "…";
}

/*
 * Registers, in an IServiceCollection, the services behind the in-app agent workspace: permission
 * settings and policy, chat and CLI harness factories, an MCP HTTP endpoint, an orchestrator,
 * interaction surfaces, and capability modules each paired with an ISxAppRootInitializer. Almost
 * every registration uses TryAdd, so a service type the host registered first keeps its own
 * implementation. Assistant options, the page catalog and the navigable page catalog are single
 * instances found again by scanning the collection. Because of that, AddBrinoRexAssistant and the
 * page-declaring methods feed the same objects whether they run before or after
 * AddBrinoRexAgentWorkspace. The workspace model reads those options when it is resolved, not when
 * it is registered.
 */
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Harnesses.Cli.Claude;
using BrinoRex.AI.Harnesses.Cli.Codex;
using BrinoRex.AI.Harnesses.Cli.Cursor;
using BrinoRex.AI.Harnesses.Cli.Gemini;
using BrinoRex.AI.Harnesses.OpenClaw;
using BrinoRex.AI.Providers;
using BrinoRex.AI.Providers.Abstractions;
using BrinoRex.AI.Runtime;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.AI.Runtime.Tools;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Core.Services;
using BrinoRex.Core.Services.Diagnostics;
using BrinoRex.Core.Services.Execution;
using BrinoRex.Core.Sync;

namespace BrinoRex.Blazor.Presentation.Agent;


/// <summary>
/// Dependency injection helpers for the Blazor Web presentation assistant
/// workspace: agent permissions, harness factories, the MCP endpoint, the
/// agent surfaces, and the capability modules with their root initializers.
/// </summary>
public static class AgentWorkspaceServiceCollectionExtensions
{
    /// <summary>
    /// Adds the shared <see cref="SxAgentWorkspaceModel"/> and the presentation
    /// capability modules such as <see cref="ThemeAgentCapabilities"/>. The
    /// preferred-provider fallback policy keeps the model's own defaults unless
    /// <see cref="AddBrinoRexAssistant"/> configured <see cref="SxAssistantOptions"/>.
    /// </summary>
    public static IServiceCollection AddBrinoRexAgentWorkspace(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddBrinoRexAgentCapabilities();

        // Permission settings come from the user's preferences when IUserPreferences can be
        // resolved in the scope. Otherwise the shared default instance is used. GetService returns
        // null instead of throwing, so hosts without preferences still work.
        services.TryAddScoped<IBrinoRexAgentPermissionSettingsProvider>(static sp =>
            sp.GetService<IUserPreferences>() is { } preferences
                ? new UserPreferencesAgentPermissionSettingsProvider(preferences)
                : DefaultAgentPermissionSettingsProvider.Instance);
        // The policy resolves the settings provider lazily inside the factory. Each scope
        // therefore gets a policy tied to that scope's settings provider.
        services.TryAddScoped<IBrinoRexAgentPermissionPolicy>(static sp =>
            new DefaultBrinoRexAgentPermissionPolicy(sp.GetService<IBrinoRexAgentPermissionSettingsProvider>()));

        services.TryAddScoped<IBrinoRexCoreutilsRunner, BrowserUutilsCoreutilsRunner>();
        services.TryAddSingleton<ISxComponentPropertyMutationSurface, SxComponentPropertyMutationSurface>();
        services.AddBrinoRexMeaiChatHarness();
        services.TryAddSingleton<IBrinoRexMcpSessionScopeRegistry, InMemoryBrinoRexMcpSessionScopeRegistry>();
        // The factory is a delegate: each call builds a new MeaiChatHarness for the context's
        // provider. Its chat client is created from the context's endpoint, key and model.
        // ProviderId is dereferenced with !, so callers must set it. GetRequiredService throws if
        // IMeaiChatClientFactory is not registered.
        services.TryAddSingleton<ChatHarnessFactory>(static sp => (context, dispatcher) => new MeaiChatHarness(
            context.ProviderId!,
            sp.GetRequiredService<IMeaiChatClientFactory>().Create(context.ProviderId!, context.Endpoint, context.ApiKey, context.Model),
            dispatcher: dispatcher,
            model: context.Model,
            id: context.HarnessId));
        // The dispatcher here consults ResolvingPermissionBroker and the pending approval store
        // when they are registered, and gets null for each that is not. It differs from the
        // orchestrator's dispatcher below, which is given the permission policy instead of the
        // broker.
        services.TryAddScoped<BrinoRexMcpHttpEndpoint>(static sp => new BrinoRexMcpHttpEndpoint(
            new BrinoRexMcpServer(
                sp.GetRequiredService<IBrinoRexAgentCapabilityExporter>(),
                new DefaultBrinoRexToolDispatcher(
                    sp.GetRequiredService<IBrinoRexToolRegistry>(),
                    sp.GetRequiredService<IBrinoRexToolExecutor>(),
                    permissionBroker: sp.GetService<ResolvingPermissionBroker>(),
                    pendingApprovalStore: sp.GetService<IBrinoRexPendingApprovalStore>()),
                sessionScopeRegistry: sp.GetService<IBrinoRexMcpSessionScopeRegistry>())));
        // The interface forwards to the concrete registration, so both names resolve to one
        // endpoint per scope.
        services.TryAddScoped<IBrinoRexMcpHttpEndpoint>(static sp => sp.GetRequiredService<BrinoRexMcpHttpEndpoint>());
        // The harness is picked by provider id, compared case-insensitively, so "Claude-Code"
        // takes the claude-code branch. Any other id returns null, and callers must handle that as
        // "no structured harness".
        services.TryAddSingleton<StructuredCliHarnessFactory>(static sp => context =>
        {
            if (string.Equals(context.ProviderId, "codex-cli", StringComparison.OrdinalIgnoreCase))
            {
                // Codex is the only CLI harness given the permission broker and the tool
                // dispatcher from the context.
                return new CodexAppServerHarness(
                    context.CommandPath!,
                    sp.GetService<ResolvingPermissionBroker>(),
                    context.WorkingDirectory,
                    harnessId: context.HarnessId,
                    mcpEndpointUrl: context.McpEndpointUrl,
                    brinoRexMcpDispatcher: context.ToolDispatcher);
            }

            if (string.Equals(context.ProviderId, "claude-code", StringComparison.OrdinalIgnoreCase))
            {
                // Claude gets the MCP endpoint URL but no permission broker.
                return new ClaudeStreamJsonHarness(
                    context.CommandPath!,
                    context.WorkingDirectory,
                    harnessId: context.HarnessId,
                    mcpEndpointUrl: context.McpEndpointUrl);
            }

            if (string.Equals(context.ProviderId, "gemini-cli", StringComparison.OrdinalIgnoreCase))
            {
                // Gemini gets neither an MCP endpoint URL nor a permission broker.
                return new GeminiStreamJsonHarness(
                    context.CommandPath!,
                    context.WorkingDirectory,
                    harnessId: context.HarnessId);
            }

            if (string.Equals(context.ProviderId, "cursor-agent", StringComparison.OrdinalIgnoreCase))
            {
                // Writes are forced only when the context's permission mode is Unrestricted; every
                // other mode passes false.
                return new CursorStreamJsonHarness(
                    context.CommandPath!,
                    context.WorkingDirectory,
                    harnessId: context.HarnessId,
                    forceWrites: context.PermissionMode == AiAgentPermissionMode.Unrestricted);
            }

            return null;
        });
        // Called without isBrowser, so the running operating system decides whether OpenClaw is
        // registered.
        AddBrinoRexOpenClawHarness(services);
        services.TryAddSingleton<IAgentProcessLaunchPolicy, DefaultAgentProcessLaunchPolicy>();
        services.TryAddScoped<IAgentBackendFactory, AgentBackendFactory>();
        // One orchestrator per scope, so the workspace, assistant, monitor and mission views share its
        // runs; its turns reach the app's tools behind the permission policy.
        services.TryAddScoped<IBrinoRexAgentOrchestrator>(static sp => new LocalAgentOrchestrator(
            sp.GetService<IAgentBackendFactory>(),
            new DefaultBrinoRexToolDispatcher(
                sp.GetRequiredService<IBrinoRexToolRegistry>(),
                sp.GetRequiredService<IBrinoRexToolExecutor>(),
                permissionPolicy: sp.GetService<IBrinoRexAgentPermissionPolicy>(),
                pendingApprovalStore: sp.GetService<IBrinoRexPendingApprovalStore>())));
        services.TryAddScoped<IAiTextRewriteService, AgentBackendAiTextRewriteService>();
        // The activator is handed the provider that resolves it. As a singleton, that is the root
        // provider, not a scope.
        services.TryAddSingleton<IBrinoRexAgentCapabilityActivator>(static sp =>
            new DefaultBrinoRexAgentCapabilityActivator(sp));
        // Each surface is registered once as its concrete type, with its interface forwarding to
        // it. Code holding either name shares one instance per scope.
        services.TryAddScoped<SxAgentInteractiveSurface>();
        services.TryAddScoped<ISxAgentInteractiveSurface>(sp => sp.GetRequiredService<SxAgentInteractiveSurface>());
        // TryAddEnumerable keeps many ISxAppRootInitializer implementations side by side. It still
        // skips a second registration of the same implementation type if this method runs twice.
        services.TryAddEnumerable(ServiceDescriptor.Scoped<ISxAppRootInitializer, InteractiveSurfaceRootInitializer>());
        services.TryAddScoped<SxAgentSettableSurface>();
        services.TryAddScoped<ISxAgentSettableSurface>(sp => sp.GetRequiredService<SxAgentSettableSurface>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<ISxAppRootInitializer, SettableSurfaceRootInitializer>());
        services.TryAddScoped<SxPresentationModelSurface>();
        services.TryAddScoped<ISxPresentationModelSurface>(sp => sp.GetRequiredService<SxPresentationModelSurface>());
        services.TryAddScoped<IBrinoRexAgentObjectRegistry, SxAgentObjectRegistry>();
        services.TryAddScoped<IDiagnosticsAgentObjectService, SxDiagnosticsAgentObjectService>();
        services.TryAddEnumerable(ServiceDescriptor.Scoped<ISxAppRootInitializer, PresentationModelSurfaceRootInitializer>());
        services.TryAddScoped<AgentObjectCapabilities>();
        // The capability classes are scoped, while their root initializers are registered as
        // enumerable singletons.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ISxAppRootInitializer, AgentObjectCapabilityRootInitializer>());
        services.TryAddScoped<AgentOperatingContextCapabilities>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ISxAppRootInitializer, AgentOperatingContextCapabilityRootInitializer>());
        // Creating both catalogs here means they resolve, possibly empty, even if the app never
        // declares a page.
        GetOrAddPageCatalog(services);
        GetOrAddNavigablePageCatalog(services);
        services.TryAddEnumerable(ServiceDescriptor.Scoped<ISxAppRootInitializer, StaticPageCapabilityRootInitializer>());
        services.TryAddScoped<ThemeAgentCapabilities>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ISxAppRootInitializer, AgentCapabilityRootInitializer>());
        services.TryAddScoped<NavigationAgentCapabilities>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ISxAppRootInitializer, NavigationAgentCapabilityRootInitializer>());
        services.TryAddScoped<DiscoveryAgentCapabilities>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ISxAppRootInitializer, DiscoveryAgentCapabilityRootInitializer>());
        services.TryAddScoped<SyncAgentCapabilities>(static sp =>
            new SyncAgentCapabilities(sp.GetService<ISyncStatusService>() ?? UnavailableSyncStatusService.Instance));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ISxAppRootInitializer, SyncAgentCapabilityRootInitializer>());
        services.TryAddSingleton<IVirtualInputSequenceStore, VirtualInputSequenceStore>();
        // Virtual input falls back to a new NullVirtualInputService on each resolve. The
        // interaction map, assistant controller and audit service may be passed as null. The
        // sequence store is required and is registered as a singleton just above.
        services.TryAddScoped<VirtualInputAgentCapabilities>(static sp => new VirtualInputAgentCapabilities(
            sp.GetService<IVirtualInputService>() ?? new NullVirtualInputService(),
            sp.GetRequiredService<IVirtualInputSequenceStore>(),
            sp.GetService<IInteractionMapService>(),
            sp.GetService<ISxAssistantController>(),
            sp.GetService<IDiagnosticsOperationAuditService>()));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ISxAppRootInitializer, VirtualInputAgentCapabilityRootInitializer>());
        services.TryAddScoped<DiagnosticsUiOperatorCapabilities>(static sp =>
        {
            // The default plan completer exists only when an IAgentBackendFactory resolves.
            // Otherwise DiagnosticsUiOperatorCapabilities receives null for it.
            var backendFactory = sp.GetService<IAgentBackendFactory>();
            // The planner provider id comes from SxAssistantOptions.DiagnosticsPlannerProviderId.
            // The completer runs on the "diagnostics-ui-operator" execution surface with the
            // Adjusting route policy.
            IDiagnosticsUiPlanCompleter? defaultCompleter = backendFactory is null
                ? null
                : new ModelDiagnosticsUiPlanCompleter(
                    backendFactory,
                    sp.GetService<IBrinoRexAgentPermissionPolicy>(),
                    sp.GetService<SxAssistantOptions>()?.DiagnosticsPlannerProviderId,
                    null,
                    BrinoRexRoutePolicy.Adjusting,
                    executionSurface: "diagnostics-ui-operator",
                    advisoryLog: sp.GetService<IDiagnosticsAdvisoryLogService>(),
                    modelRouter: sp.GetService<IBrinoRexModelRouter>(),
                    aiConfigService: sp.GetService<IAiConfigService>());

            return new DiagnosticsUiOperatorCapabilities(
                sp.GetService<IVirtualInputService>() ?? new NullVirtualInputService(),
                sp.GetService<IInteractionMapService>(),
                sp.GetService<IDiagnosticsNavigationService>(),
                sp.GetService<ISxAssistantController>(),
                sp.GetService<IDiagnosticsOperationAuditService>(),
                sp.GetService<ISxComponentPropertyMutationSurface>(),
                defaultCompleter,
                sp.GetService<IDiagnosticsAdvisoryLogService>(),
                sp.GetService<IDiagnosticsAgentObjectService>());
        });
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ISxAppRootInitializer, DiagnosticsUiOperatorCapabilityRootInitializer>());

        // AddBrinoRexAssistant may run before or after this call; either way both get the same
        // options object.
        GetOrAddAssistantOptions(services);
        // A factory method is used instead of a plain type registration so that options can be
        // copied onto each new model.
        services.TryAddScoped<SxAgentWorkspaceModel>(BuildConfiguredAssistantModel);
        services.TryAddScoped<ISxAssistantController, SxAssistantController>();
        services.TryAddScoped<IDiagnosticsAssistantService, SxDiagnosticsAssistantService>();
        return services;
    }

    /// <summary>
    /// Registers the OpenClaw gateway harness on non-browser hosts. Browser
    /// hosts do not register OpenClaw.
    /// </summary>
    public static IServiceCollection AddBrinoRexOpenClawHarness(
        this IServiceCollection services,
        bool? isBrowser = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        // isBrowser true always skips registration and false always registers. With null,
        // OperatingSystem.IsBrowser() decides: a WebAssembly host skips, a server host registers.
        if (isBrowser is true || (!isBrowser.HasValue && OperatingSystem.IsBrowser()))
        {
            return services;
        }
        // Each call copies endpoint, token, agent id, harness id and the remote flag from the
        // context into fresh options. The broker is resolved from the root provider and may be
        // null.
        services.TryAddSingleton<OpenClawHarnessFactory>(static sp => context => new OpenClawHarness(
            new OpenClawHarnessOptions
            {
                Endpoint = context.Endpoint,
                Token = context.Token,
                AgentId = context.AgentId,
                Id = context.HarnessId,
                DangerouslyAllowRemote = context.DangerouslyAllowRemote
            },
            sp.GetService<ResolvingPermissionBroker>()));
        return services;
    }

    private static SxAgentWorkspaceModel BuildConfiguredAssistantModel(IServiceProvider sp)
    {
        // ActivatorUtilities fills the model's constructor arguments from the scope's provider.
        var model = ActivatorUtilities.CreateInstance<SxAgentWorkspaceModel>(sp);
        // No options registered means the model keeps its own defaults.
        if (sp.GetService<SxAssistantOptions>() is { } options)
        {
            // A null, empty or whitespace AppId becomes "assistant". Any other value is used as
            // given.
            model.AppId = string.IsNullOrWhiteSpace(options.AppId) ? "assistant" : options.AppId!;
            // A preferred provider is only applied together with its
            // AllowScriptedFallbackWhenPreferredUnavailable decision.
            if (!string.IsNullOrWhiteSpace(options.PreferredProviderId))
            {
                // A preferred provider id of "  " counts as blank. In that case neither the
                // provider nor its fallback flag is touched, and both keep the model's defaults.
                model.PreferredProviderId = options.PreferredProviderId;
                model.AllowScriptedFallbackWhenPreferredUnavailable = options.AllowScriptedFallbackWhenPreferredUnavailable;
            }
            // The no-backend fallback flag is copied whenever options exist, even if the preferred
            // provider was blank.
            model.AllowScriptedFallbackWhenNoBackend = options.AllowScriptedFallbackWhenNoBackend;
        }
        return model;
    }

    /// <summary>
    /// Registers the shared <see cref="SxAssistantOptions"/> and lets the
    /// application configure them; a blank <c>AppId</c> keeps the default
    /// instance id.
    /// </summary>
    public static IServiceCollection AddBrinoRexAssistant(
        this IServiceCollection services,
        Action<SxAssistantOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        var options = GetOrAddAssistantOptions(services);
        // configure runs immediately on the shared instance, not at resolve time. Calling
        // AddBrinoRexAssistant twice applies both delegates to the same object, and later writes
        // win.
        configure?.Invoke(options);
        return services;
    }

    /// <summary>
    /// Reuses an existing <see cref="SxAssistantOptions"/> registration when
    /// present; otherwise registers a fresh instance. Lets
    /// <see cref="AddBrinoRexAssistant"/> and <see cref="AddBrinoRexAgentWorkspace"/>
    /// share identical config regardless of call order.
    /// </summary>
    private static SxAssistantOptions GetOrAddAssistantOptions(IServiceCollection services)
    {
        // Only the first descriptor for SxAssistantOptions is checked, and only a ready instance
        // is reused. A descriptor registered by type or factory has no ImplementationInstance, so
        // a new instance is created and added.
        var existing = services
            .FirstOrDefault(d => d.ServiceType == typeof(SxAssistantOptions))
            ?.ImplementationInstance as SxAssistantOptions;
        if (existing is not null) return existing;

        var created = new SxAssistantOptions();
        // Registering the instance itself lets the next scan find it through
        // ImplementationInstance.
        services.AddSingleton(created);
        return created;
    }

    /// <summary>
    /// Declares the navigable page <typeparamref name="TModel"/> in the agent
    /// page catalog.
    /// </summary>
    public static IServiceCollection AddBrinoRexAgentPage<TModel>(this IServiceCollection services)
        where TModel : SxPresentationModel =>
        AddBrinoRexAgentPage<TModel>(services, routeOverride: null);

    /// <summary>
    /// As <see cref="AddBrinoRexAgentPage{TModel}(IServiceCollection)"/>, with an
    /// explicit route.
    /// </summary>
    public static IServiceCollection AddBrinoRexAgentPage<TModel>(
        this IServiceCollection services,
        string? routeOverride)
        where TModel : SxPresentationModel
    {
        ArgumentNullException.ThrowIfNull(services);
        // Pages accumulate in the one shared catalog instance, whether declared before or after
        // AddBrinoRexAgentWorkspace.
        GetOrAddPageCatalog(services).Add(typeof(TModel), routeOverride);
        return services;
    }

    /// <summary>
    /// Declares a navigable page that is not a generated presentation model.
    /// </summary>
    public static IServiceCollection AddBrinoRexAgentNavigablePage(
        this IServiceCollection services,
        string route,
        string displayName,
        string? pageId = null,
        string? iconName = null,
        params string[] aliases)
    {
        ArgumentNullException.ThrowIfNull(services);
        // pageId and iconName may be null, and aliases may be empty when none are passed.
        GetOrAddNavigablePageCatalog(services).Add(new SxAgentNavigablePage(
            route,
            displayName,
            pageId,
            iconName,
            aliases));
        return services;
    }

    private static SxAgentPageCatalog GetOrAddPageCatalog(IServiceCollection services)
    {
        // The same scan-and-reuse rule as the options applies: only a descriptor holding a catalog
        // instance is reused.
        if (services.FirstOrDefault(d => d.ServiceType == typeof(SxAgentPageCatalog))?.ImplementationInstance
            is SxAgentPageCatalog existing)
            return existing;
        var catalog = new SxAgentPageCatalog();
        services.AddSingleton(catalog);
        // The concrete type and the interface are registered with the same object. Pages added
        // later through either name appear in both.
        services.AddSingleton<ISxAgentPageCatalog>(catalog);
        return catalog;
    }

    private static SxAgentNavigablePageCatalog GetOrAddNavigablePageCatalog(IServiceCollection services)
    {
        if (services.FirstOrDefault(d => d.ServiceType == typeof(SxAgentNavigablePageCatalog))?.ImplementationInstance
            is SxAgentNavigablePageCatalog existing)
            return existing;
        var catalog = new SxAgentNavigablePageCatalog();
        services.AddSingleton(catalog);
        // As with the page catalog, both service types share one catalog instance.
        services.AddSingleton<ISxAgentNavigablePageCatalog>(catalog);
        return catalog;
    }

    /// <summary>
    /// A null-object sync service used only when no real one is registered. It never syncs and
    /// never changes state.
    /// </summary>
    private sealed class UnavailableSyncStatusService : ISyncStatusService
    {
        public static UnavailableSyncStatusService Instance { get; } = new();

        private UnavailableSyncStatusService()
        {
        }

        public SyncDisplayState DisplayState => SyncDisplayState.Disabled;
        public SyncProgress? CurrentProgress => null;
        public DateTimeOffset? LastSyncAt => null;
        public SyncResult? LastResult => null;
        public string DisabledReason => "Sync is not configured.";
        public bool HasPendingChanges => false;
        public bool HasLocalPendingChanges => false;
        public bool HasRemotePendingChanges => false;
        public IReadOnlyList<SyncLogEntry> RecentLogs => Array.Empty<SyncLogEntry>();

        /// <summary>
        /// The empty accessors discard subscribers, so StateChanged is never raised and holds no
        /// handlers.
        /// </summary>
        public event Action? StateChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Preconditions always come back Blocked with the Unknown issue.
        /// </summary>
        public SyncPrecheck CheckPreconditions() => SyncPrecheck.Blocked(SyncPrecheckIssue.Unknown);
        public IReadOnlyList<SyncEntityStatus> GetEntityStatuses() => Array.Empty<SyncEntityStatus>();
        public IReadOnlyList<SyncLogEntry> GetFullLog(SyncLogFilter? filter = null) => Array.Empty<SyncLogEntry>();
        /// <summary>
        /// Returns an already completed task with a failed result whose message matches
        /// DisabledReason, so callers can await it like a real sync.
        /// </summary>
        public Task<SyncResult> ManualSyncAsync() => Task.FromResult(new SyncResult
        {
            Success = false,
            ErrorMessage = "Sync is not configured."
        });
    }
}

using BrinoRex.AI.Runtime.Tools;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Runtime.Agents;
using BrinoRex.Blazor.AspNetCore;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Example.Components;
using BrinoRex.Blazor.Components.Identity.Setup;
using BrinoRex.Blazor.Desktop;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Core.Services;
using BrinoRex.Core.Identity;
using BrinoRex.Core.Sync;
using BrinoRex.Identity;
using BrinoRex.Identity.Admin;
using BrinoRex.Identity.Admin.Keycloak;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Providers;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Identity.Local;
using BrinoRex.Blazor.Components.Admin.Services;
using BrinoRex.Stubs.DataServer;
using BrinoRex.Stubs.Identity;
using BrinoRex.Stubs.Model;
using BrinoRex.Stubs.Sync;
using Microsoft.Extensions.AI;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddRazorComponents()
    .AddInteractiveServerComponents();

builder.Services.AddNextDesignSystemWithAspNetCore();
// Desktop, device emulation and notifications (/desktop page), with widgets made of the library's own components.
builder.Services.AddBrinoRexDesktop()
    .AddBrinoRexWidget(new SxWidgetDefinition { Id = "calendar", DisplayName = "Calendar", Icon = "calendar", DefaultSize = WidgetSize.Large, Render = SxWidgetRender.Surface<SxCalendar>() })
    .AddBrinoRexWidget(new SxWidgetDefinition { Id = "sync-status", DisplayName = "Sync status", Icon = "arrows-rotate", DefaultSize = WidgetSize.Wide, Render = SxWidgetRender.Surface<SxSyncStatusPanel>() });

// Sync (/sync page): the stand-in sync server from stubs/, the local copy of the synced tables, the status service.
builder.Services.AddSingleton<ISyncServer>(_ => InMemorySyncServer.FromJsonFile(Path.Combine(AppContext.BaseDirectory, "sync-seed.json")));
builder.Services.AddScoped<SyncLocalStore>();
builder.Services.AddScoped<ISyncStatusService, SyncStatusService>();

// Identity and admin: local accounts sign in; the Keycloak server, shared-profile server and identity-setup
// host are the stand-ins from stubs/.
builder.Services.AddScoped<CurrentUser>();
builder.Services.AddScoped<ICurrentUser>(sp => sp.GetRequiredService<CurrentUser>());
builder.Services.AddSingleton<ILocalUserService, LocalUserService>();
builder.Services.AddScoped<IIdentityService, LocalIdentityService>();
builder.Services.AddSingleton<IKeycloakAdminClientFactory, InMemoryKeycloakClientFactory>();
builder.Services.AddSingleton<IAdminProviderFactory, AdminProviderFactory>();
builder.Services.AddSingleton<IAdminConfigStorage>(_ => new InMemoryAdminConfigStorage(
    [new AdminServer { Name = "Keycloak (stand-in)", Type = ServerType.Keycloak, BaseUrl = "http://keycloak.stub", DefaultRealm = "brinorex", IsDefault = true },
     new AdminServer { Name = "Data server (stand-in)", Type = ServerType.DataServer, BaseUrl = "http://dataserver.stub" }]));
// Admin data screens: the data/sync server they administer is the in-memory stand-in from stubs/.
builder.Services.AddSingleton(_ => InMemoryDataServer.FromJsonFile("http://dataserver.stub", Path.Combine(AppContext.BaseDirectory, "data-seed.json")));
builder.Services.AddSingleton<IDataServerAdminService>(sp => sp.GetRequiredService<InMemoryDataServer>());
builder.Services.AddSingleton<IAdminUserService2>(sp => sp.GetRequiredService<InMemoryDataServer>());
builder.Services.AddScoped<AdminContextService>();
builder.Services.AddScoped<BrinoRexClientProvisioner>();
builder.Services.AddScoped<IBrinoRexClientProvisioner>(sp => sp.GetRequiredService<BrinoRexClientProvisioner>());
builder.Services.AddScoped<IBrinoRexNativeClientRedirectRepairService>(sp => sp.GetRequiredService<BrinoRexClientProvisioner>());
builder.Services.AddSingleton<ISharedProfileAdminService, InMemorySharedProfileServer>();
builder.Services.AddSingleton<InMemoryIdentitySetupHost>();
builder.Services.AddScoped<IIdentitySetupService>(sp => new IdentitySetupService(sp.GetRequiredService<InMemoryIdentitySetupHost>().CreateClient()));

// Agent definitions (/agents/directory): kept in memory for the app's lifetime.
builder.Services.AddSingleton<IBrinoRexAgentDirectory, InMemoryBrinoRexAgentDirectory>();

// Agent workspace and assistant, answered by the language-model stand-in from stubs/.
builder.Services.AddSingleton<IChatClient, ToolCallingChatClient>();
// The diagnostics UI operator plans with its own provider, served by the planning stand-in.
builder.Services.AddKeyedSingleton<IChatClient, UiPlannerChatClient>(StandInModelSettings.UiPlannerProviderId);
// Its CLI providers (Codex, Claude Code, Gemini CLI, Cursor) start the agent-CLI stand-in, built with the host, at
// the path "AgentCliStub" names (relative to the content root).
builder.Services.AddSingleton<IAiConfigService>(new StandInModelSettings(builder.Configuration["AgentCliStub"] is { } agentCliStub
    ? Path.GetFullPath(agentCliStub, builder.Environment.ContentRootPath)
    : null));
builder.Services.AddBrinoRexAgentWorkspace();
builder.Services.AddBrinoRexAssistant(options => options.DiagnosticsPlannerProviderId = StandInModelSettings.UiPlannerProviderId);
// The pages the agent may open (navigate-to-page, available-pages).
builder.Services.AddBrinoRexAgentNavigablePage("/", "Home")
    .AddBrinoRexAgentNavigablePage("/desktop", "Desktop")
    .AddBrinoRexAgentNavigablePage("/theme", "Theme")
    .AddBrinoRexAgentNavigablePage("/sync", "Sync")
    .AddBrinoRexAgentNavigablePage("/agents", "Agents")
    .AddBrinoRexAgentNavigablePage("/admin/servers", "Admin servers");

var app = builder.Build();

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error", createScopeForErrors: true);
}

app.UseBrinoRexRequestLocalization();
app.UseAntiforgery();

app.MapStaticAssets();
// The MCP endpoint the workspace hands to agent CLIs (http://127.0.0.1:{port}/api/diag/agent/mcp).
app.MapPost("/api/diag/agent/mcp", (HttpContext context, IBrinoRexMcpHttpEndpoint endpoint) => endpoint.HandleAsync(context));
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(SxComponentBase).Assembly);

app.Run();

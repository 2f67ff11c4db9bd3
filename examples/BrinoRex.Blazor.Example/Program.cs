using BrinoRex.Blazor.AspNetCore;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Example.Components;
using BrinoRex.Core.Sync;
using BrinoRex.Stubs.Sync;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddRazorComponents()
    .AddInteractiveServerComponents();

builder.Services.AddNextDesignSystemWithAspNetCore();

// Sync (/sync page): the stand-in sync server from stubs/, the local copy of the synced tables, the status service.
builder.Services.AddSingleton<ISyncServer>(_ => InMemorySyncServer.FromJsonFile(Path.Combine(AppContext.BaseDirectory, "sync-seed.json")));
builder.Services.AddScoped<SyncLocalStore>();
builder.Services.AddScoped<ISyncStatusService, SyncStatusService>();

var app = builder.Build();

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error", createScopeForErrors: true);
}

app.UseBrinoRexRequestLocalization();
app.UseAntiforgery();

app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(SxComponentBase).Assembly);

app.Run();

/*
 * Renders SxDiagnosticsOperationMessageBar over a DiagnosticsOperationAuditService filled
 * beforehand. The bar shows the newest operation and an unread count, and falls back to the
 * earlier operation once the newest is dismissed. The same file tests SxInteractionMapService
 * projections. The routeCatalog projection reads an ISxAgentNavigablePageCatalog from DI and
 * filters it by query, including aliases. The currentPageControls projection reads a mocked
 * getInteractionMap call in the sx-virtual-input.js module and filters its controls by query and
 * target route.
 */
using Xunit;
using Bunit;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Core.Services.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Tests.Diagnostics;

public class MessageBarAndMapTests
{
    [Fact]
    public async Task Message_bar_shows_the_latest_operation_and_goes_when_dismissed()
    {
        using var ctx = new BunitContext();
        // Loose mode makes JS calls that were never set up return defaults instead of throwing.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddScoped<IBrinoRexLocalizer>(_ => new BrinoRexLocalizer());
        var audit = new DiagnosticsOperationAuditService();
        ctx.Services.AddSingleton<IDiagnosticsOperationAuditService>(audit);
        // Two operations are completed in order. The second one failed, so it is the newest.
        await audit.CompleteAsync(audit.Start(new DiagnosticsOperationStartRequest(TargetRoute: "/orders")), new DiagnosticsOperationCompleteRequest("succeeded", "Saved the order"));
        await audit.CompleteAsync(audit.Start(new DiagnosticsOperationStartRequest(TargetRoute: "/customers")), new DiagnosticsOperationCompleteRequest("failed", "Could not open customers", "not found"));

        var bar = ctx.Render<SxDiagnosticsOperationMessageBar>();

        var section = bar.Find("section.sx-ai-operation-message-bar");
        // The bar shows the newest operation, the failed one, and counts both completed operations
        // as unread.
        Assert.Equal("failed", section.GetAttribute("data-ai-operation-status"));
        Assert.Equal("2", section.GetAttribute("data-ai-operation-unread-count"));
        Assert.Contains("Could not open customers", section.TextContent);

        // The close button is found by its data-sx-object-id attribute.
        bar.Find("[data-sx-object-id='global.ai-operation.messageBar.close']").Click();

        // After the failed operation is dismissed, the bar falls back to the earlier succeeded
        // one. WaitForAssertion allows for the re-render that follows.
        bar.WaitForAssertion(() => Assert.Equal("succeeded", bar.Find("section.sx-ai-operation-message-bar").GetAttribute("data-ai-operation-status")));
    }

    [Fact]
    public async Task Route_catalog_lists_named_pages_ranked_by_query()
    {
        using var ctx = new BunitContext();
        var pages = new SxAgentNavigablePageCatalog();
        // The orders page carries the alias "sales", which lets the query below match it by alias.
        pages.Add(new SxAgentNavigablePage("/orders", "Orders", Aliases: ["sales"]));
        pages.Add(new SxAgentNavigablePage("/customers", "Customers"));
        ctx.Services.AddSingleton<ISxAgentNavigablePageCatalog>(pages);
        // The service receives the context's IJSRuntime and service provider, so it resolves the
        // catalog registered just above.
        var service = new SxInteractionMapService(ctx.Services.GetRequiredService<IJSRuntime>(), ctx.Services);

        // Without a query, every page is listed in the order it was added.
        var all = await service.GetMapAsync(new InteractionMapRequest(Projection: "routeCatalog"));
        var sales = await service.GetMapAsync(new InteractionMapRequest(Projection: "routeCatalog", Query: "sales"));
        // A query that matches nothing gives an empty list, not null.
        var none = await service.GetMapAsync(new InteractionMapRequest(Projection: "routeCatalog", Query: "warehouse"));

        Assert.Equal(["/orders", "/customers"], all.StaticPages!.Select(p => p.Route));
        Assert.Equal("/orders", Assert.Single(sales.StaticPages!).Route);
        Assert.Empty(none.StaticPages!);
    }
    [Fact]
    public async Task Current_page_controls_are_ranked_by_the_query_and_a_map_for_another_route_drops_them()
    {
        using var ctx = new BunitContext();
        // The context keeps bunit's default strict JS mode, so only the module call set up here is
        // answered.
        var module = ctx.JSInterop.SetupModule("./_content/BrinoRex.Blazor/js/sx-virtual-input.js");
        // The mocked map reports the page /orders with two controls: the Customer textbox and the
        // Save order button.
        module.Setup<InteractionMapResult>("getInteractionMap", _ => true).SetResult(new InteractionMapResult(true, new InteractionPageInfo("/orders"), [], [], [],
            [new InteractionControlInfo("Customer", Role: "textbox", Selector: "#customer"), new InteractionControlInfo("Save order", Role: "button", Selector: "#save")], []));
        var service = new SxInteractionMapService(ctx.Services.GetRequiredService<IJSRuntime>(), ctx.Services);

        // The query "save" keeps only the Save order control.
        var save = await service.GetMapAsync(new InteractionMapRequest(Query: "save", Projection: "currentPageControls"));
        // The map describes /orders, so a request targeting /customers returns no controls.
        var elsewhere = await service.GetMapAsync(new InteractionMapRequest(TargetRoute: "/customers", Projection: "currentPageControls"));

        Assert.Equal("#save", Assert.Single(save.Controls!).Selector);
        Assert.Empty(elsewhere.Controls!);
    }
}

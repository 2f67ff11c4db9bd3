/*
 * A fake /orders page that serves both as interaction map and as virtual input, so one instance
 * can be handed to code that needs either. GetMapAsync always describes the same page with two
 * controls: a "Save order" button at #save, and a "Customer" textbox at #customer that lists
 * "type" as an action. ExecuteAsync records every request in Actions and reports success.
 * ExecuteSequenceAsync routes each step through ExecuteAsync, so sequence steps are recorded too.
 */
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Tests.Diagnostics;

/// <summary>An /orders page with a customer field and a save button, recording the virtual input it is sent.</summary>
internal sealed class OrdersScreen : IInteractionMapService, IVirtualInputService
{
    /// <summary>
    /// Grows in call order and is never cleared, so each test needs a new screen to count the input
    /// it sent.
    /// </summary>
    public List<VirtualInputActionRequest> Actions { get; } = [];

    public Task<InteractionMapResult> GetMapAsync(InteractionMapRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(new InteractionMapResult(true, new InteractionPageInfo("/orders", "Orders"), [], [], [],
            [
                new InteractionControlInfo("Save order", Role: "button", Kind: "button", Selector: "#save"),
                new InteractionControlInfo("Customer", Role: "textbox", Kind: "input", Selector: "#customer", Actions: ["type"]),
            ],
            [new InteractionStaticPageInfo("/orders", "Orders")]));

    public Task<VirtualInputCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new VirtualInputCapabilities(true, [], ["selector"], false));

    public Task<VirtualInputActionResult> ExecuteAsync(VirtualInputActionRequest request, CancellationToken cancellationToken = default)
    {
        Actions.Add(request);
        // Echoes the request's type and its target's kind; a request without a target yields a
        // null kind.
        return Task.FromResult(new VirtualInputActionResult(true, request.TypeOrDefault(), request.Target?.KindOrDefault()));
    }

    public async Task<VirtualInputSequenceResult> ExecuteSequenceAsync(VirtualInputSequenceRequest request, CancellationToken cancellationToken = default)
    {
        var results = new List<VirtualInputActionResult>();
        foreach (var action in request.Actions)
            results.Add(await ExecuteAsync(action, cancellationToken));
        // Reports success whatever the step results were.
        return new VirtualInputSequenceResult(true, results);
    }

    public Task<VirtualInputTargetsResult> ListTargetsAsync(VirtualInputTargetsRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(new VirtualInputTargetsResult(true, []));
}

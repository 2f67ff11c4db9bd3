/*
 * Tests cover three pieces of virtual input. SxVirtualInputService passes a sequence to the page's
 * JavaScript module and returns that module's result. VirtualInputSequenceStore hands out a
 * distinct reference per stored sequence and resolves it back to the same object.
 * VirtualInputTarget and VirtualInputActionRequest fall back to defaults for kind and type.
 */
using Xunit;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Services.Diagnostics;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Tests.Diagnostics;

public class VirtualInputTests
{
    [Fact]
    public async Task Sequence_is_sent_to_the_page_module_and_its_result_returned()
    {
        using var ctx = new BunitContext();
        // The bUnit interop mock stands in for the module that the service imports.
        var module = ctx.JSInterop.SetupModule("./_content/BrinoRex.Blazor/js/sx-virtual-input.js");
        var request = new VirtualInputSequenceRequest(
        [
            new VirtualInputActionRequest("click", new VirtualInputTarget("label", Value: "Name")),
            new VirtualInputActionRequest("type", new VirtualInputTarget("label", Value: "Name"), Text: "Ada")
        ]);
        // The setup matches only when the first argument is the very request object, so the
        // service must pass it through as the same instance.
        module.Setup<VirtualInputSequenceResult>("executeSequence", invocation => ReferenceEquals(invocation.Arguments[0], request))
            .SetResult(new VirtualInputSequenceResult(true,
            [
                new VirtualInputActionResult(true, "click", "label"),
                new VirtualInputActionResult(true, "type", "label")
            ]));

        // Async disposal releases the imported module at the end of the test.
        await using var service = new SxVirtualInputService(ctx.Services.GetRequiredService<IJSRuntime>());
        var result = await service.ExecuteSequenceAsync(request);

        Assert.True(result.Succeeded);
        Assert.Equal(["click", "type"], result.Results.Select(r => r.ActionType));
    }

    [Fact]
    public void Stored_sequences_resolve_by_reference_and_unknown_references_do_not()
    {
        var store = new VirtualInputSequenceStore();
        var first = new VirtualInputSequenceRequest([new VirtualInputActionRequest("click")]);
        var second = new VirtualInputSequenceRequest([new VirtualInputActionRequest("key")]);

        var firstRef = store.Store(first);
        var secondRef = store.Store(second);

        Assert.NotEqual(firstRef, secondRef);
        // Spaces around a reference are trimmed before lookup, and the exact stored object comes
        // back.
        Assert.True(store.TryResolve(" " + secondRef + " ", out var resolved));
        Assert.Same(second, resolved);
        // Empty references and references that were never issued do not resolve.
        Assert.False(store.TryResolve("", out _));
        Assert.False(store.TryResolve("virtual-input-sequence-9999", out _));
    }

    [Fact]
    public void Target_kind_falls_back_to_what_the_target_names()
    {
        // Kind is inferred from what the target carries: an ObjectId gives "object", X/Y gives
        // "point", and nothing gives "active".
        Assert.Equal("object", new VirtualInputTarget(ObjectId: "orders.save").KindOrDefault());
        Assert.Equal("point", new VirtualInputTarget(X: 10, Y: 20).KindOrDefault());
        Assert.Equal("active", new VirtualInputTarget().KindOrDefault());
        // A blank action type defaults to "click".
        Assert.Equal("click", new VirtualInputActionRequest(" ").TypeOrDefault());
    }
}

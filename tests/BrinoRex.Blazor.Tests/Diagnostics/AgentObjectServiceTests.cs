/*
 * Tests SxDiagnosticsAgentObjectService over a hand-written registry that returns two fixed
 * descriptors and records every InvokeAsync call. The first test checks that the service passes
 * the registry's listing through. It also checks that JSON arguments reach the registry as a
 * dictionary. The second test checks two failures: a request with an unmatched scope key and a
 * request with a blank member both fail before the registry is reached.
 */
using Xunit;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Core.Services.Diagnostics;
using System.Text.Json.Nodes;

namespace BrinoRex.Blazor.Tests.Diagnostics;

public class AgentObjectServiceTests
{
    private sealed class Registry : IBrinoRexAgentObjectRegistry
    {
        /// <summary>
        /// The event accessors do nothing, since no test here subscribes to Changed.
        /// </summary>
        public event Action? Changed { add { } remove { } }

        /// <summary>
        /// Each forwarded call is kept in order, so tests can count calls and inspect the arguments
        /// that arrived.
        /// </summary>
        public List<(string Query, string Member, IReadOnlyDictionary<string, object?>? Args)> Calls { get; } = [];

        /// <summary>
        /// The orders descriptor carries "tab-1" and customers carries null; the tests pair "tab-1"
        /// with an accepted call on orders and "tab-9" with a refused one.
        /// </summary>
        public IReadOnlyList<BrinoRexAgentObjectDescriptor> ListObjects() =>
        [
            new("orders", "Orders", "Order list", "OrdersModel", "App.OrdersModel", "/orders", [], "tab-1"),
            new("customers", "Customers", "Customer list", "CustomersModel", "App.CustomersModel", "/customers", [], null)
        ];

        /// <summary>
        /// FindObject matches on the exact Name only, with no trimming or case folding.
        /// </summary>
        public BrinoRexAgentObjectDescriptor? FindObject(string query) => ListObjects().FirstOrDefault(o => o.Name == query);

        public ValueTask<BrinoRexToolResult> InvokeAsync(string objectQuery, string memberName, IReadOnlyDictionary<string, object?>? arguments, CancellationToken cancellationToken = default)
        {
            Calls.Add((objectQuery, memberName, arguments));
            // This always reports success with Summary "refreshed", so any failed result must come
            // from the service itself.
            return ValueTask.FromResult(new BrinoRexToolResult("1", memberName, true) { Summary = "refreshed" });
        }
    }

    [Fact]
    public async Task Lists_live_objects_and_invokes_a_member_with_its_arguments()
    {
        var registry = new Registry();
        var service = new SxDiagnosticsAgentObjectService(registry);

        var objects = await service.ListObjectsAsync();
        var result = await service.InvokeAsync(new DiagnosticsAgentObjectInvokeRequest("orders", "refresh", new JsonObject { ["page"] = 2 }, "tab-1"));

        Assert.Equal(["orders", "customers"], objects.Objects.Select(o => o.Name));
        Assert.True(result.Succeeded);
        Assert.Equal("refreshed", result.Result!.Summary);
        // The JSON number 2 reaches the registry's argument dictionary; ToString checks its value
        // without depending on which CLR type carries it.
        Assert.Equal("2", registry.Calls.Single().Args!["page"]!.ToString());
    }

    [Fact]
    public async Task Unknown_scope_key_or_blank_member_fails_without_invoking()
    {
        var registry = new Registry();
        var service = new SxDiagnosticsAgentObjectService(registry);

        // The object "orders" exists, but the scope key "tab-9" does not match its "tab-1", so the
        // request fails.
        Assert.False((await service.InvokeAsync(new DiagnosticsAgentObjectInvokeRequest("orders", "refresh", ScopeKey: "tab-9"))).Succeeded);
        // A member name made only of whitespace is refused.
        Assert.False((await service.InvokeAsync(new DiagnosticsAgentObjectInvokeRequest("orders", " "))).Succeeded);
        // Neither refused request reached the registry.
        Assert.Empty(registry.Calls);
    }
}

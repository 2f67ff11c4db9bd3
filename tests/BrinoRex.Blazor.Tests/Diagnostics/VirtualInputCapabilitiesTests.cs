/*
 * Tests run JSON sequences through VirtualInputAgentCapabilities against a RecordingInput that
 * keeps every sequence it receives. One test checks the defaults filled in before sending: mode,
 * per-action visual duration and target kind. It also checks the audit record with its steps in
 * order. The other test runs a stored sequence by reference and checks that empty,
 * unknown-reference and malformed requests are refused.
 */
using Xunit;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Tests.Diagnostics;

public class VirtualInputCapabilitiesTests
{
    /// <summary>
    /// Capabilities come from NullVirtualInputService. Only sequences are recorded; single actions
    /// are not.
    /// </summary>
    private sealed class RecordingInput : IVirtualInputService
    {
        public List<VirtualInputSequenceRequest> Sequences { get; } = [];

        public Task<VirtualInputCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default)
            => new NullVirtualInputService().GetCapabilitiesAsync(cancellationToken);

        /// <summary>
        /// A "type" action without text fails and every other action succeeds. For example,
        /// {"type":"type"} with no text gives Succeeded false.
        /// </summary>
        public Task<VirtualInputActionResult> ExecuteAsync(VirtualInputActionRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult(new VirtualInputActionResult(request.Text is not null || request.TypeOrDefault() != "type", request.TypeOrDefault(), request.Target?.KindOrDefault()));

        public async Task<VirtualInputSequenceResult> ExecuteSequenceAsync(VirtualInputSequenceRequest request, CancellationToken cancellationToken = default)
        {
            Sequences.Add(request);
            var results = new List<VirtualInputActionResult>();
            foreach (var action in request.Actions)
            {
                results.Add(await ExecuteAsync(action, cancellationToken));
            }

            // The sequence succeeds only if every step did; an empty sequence counts as succeeded.
            return new VirtualInputSequenceResult(results.All(r => r.Succeeded), results);
        }

        public Task<VirtualInputTargetsResult> ListTargetsAsync(VirtualInputTargetsRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult(new VirtualInputTargetsResult(true, []));
    }

    [Fact]
    public async Task Sequence_json_runs_with_defaults_and_is_audited()
    {
        var input = new RecordingInput();
        var audit = new DiagnosticsOperationAuditService();
        var capabilities = new VirtualInputAgentCapabilities(input, new VirtualInputSequenceStore(), operationAudit: audit);

        var result = await capabilities.ExecuteVirtualInputSequenceAsync(
            """{"actions":[{"type":"click","target":{"selector":"#name"}},{"type":"type","target":{"selector":"#name"},"text":"Ada"}]}""",
            visualDurationMs: 5000);

        Assert.True(result.Succeeded);
        var sent = Assert.Single(input.Sequences);
        // The JSON names no mode, so the capability sends "fast".
        Assert.Equal("fast", sent.Mode);
        // The call asked for 5000 ms, yet every action goes out with 3000.
        Assert.All(sent.Actions, action => Assert.Equal(3000, action.VisualDurationMs));
        // A target that gives only a selector is sent with kind "selector".
        Assert.Equal("selector", sent.Actions[1].Target!.KindOrDefault());
        var record = Assert.Single(audit.GetSnapshot().Records);
        Assert.Equal("succeeded", record.Status);
        // The audit keeps the step action types in the order they ran.
        Assert.Equal(["click", "type"], record.Steps.Select(s => s.ActionType));
    }

    [Fact]
    public async Task Stored_sequence_runs_by_reference_and_bad_input_is_refused_before_running()
    {
        var input = new RecordingInput();
        var store = new VirtualInputSequenceStore();
        // The store hands back a reference string for the one-step key sequence; later JSON can
        // name it as "sequenceRef".
        var reference = store.Store(new VirtualInputSequenceRequest([new VirtualInputActionRequest("key", Key: "Enter")]));
        var capabilities = new VirtualInputAgentCapabilities(input, store);

        Assert.True((await capabilities.ExecuteVirtualInputSequenceAsync($$"""{"sequenceRef":"{{reference}}"}""")).Succeeded);
        // An empty actions array is refused, with an error containing "no actions".
        Assert.Contains("no actions", (await capabilities.ExecuteVirtualInputSequenceAsync("""{"actions":[]}""")).Error);
        // A reference that was never stored is named in the error.
        Assert.Contains("virtual-input-sequence-0099", (await capabilities.ExecuteVirtualInputSequenceAsync("""{"sequenceRef":"virtual-input-sequence-0099"}""")).Error);
        Assert.False((await capabilities.ExecuteVirtualInputActionAsync("{not json")).Succeeded);
        // Only the stored-reference run reached ExecuteSequenceAsync. The empty and
        // unknown-reference requests never ran.
        Assert.Single(input.Sequences);
    }
}

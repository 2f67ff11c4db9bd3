/*
 * Covers two diagnostics stores. The first is ValidationEvidenceRootInitializer driving a
 * ValidationEvidenceReporter over a temporary queue directory of JSON files. Files are delivered
 * only when the reporter was created with optedIn true. The second is
 * DiagnosticsAdvisoryLogService, which is checked for filtering by source and for returning
 * records newest first. It is also checked for assigning entry ids and mapping UserRequest to
 * UserGoal, and for rejecting a blank source.
 */
using Xunit;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Services.Diagnostics;
using BrinoRex.Core.ValidationEvidence;

namespace BrinoRex.Blazor.Tests.Diagnostics;

public class EvidenceTests
{
    [Fact]
    public async Task Root_initializer_delivers_queued_evidence_only_when_opted_in()
    {
        // The queue lives in a fresh temp directory, which the finally block removes recursively
        // even if an assertion fails.
        var queue = Directory.CreateTempSubdirectory("evidence-");
        try
        {
            await File.WriteAllTextAsync(Path.Combine(queue.FullName, "a.json"), """{"check":"build"}""");
            await File.WriteAllTextAsync(Path.Combine(queue.FullName, "b.json"), """{"check":"tests"}""");
            var delivered = new List<string>();
            // The delivery callback records each envelope and returns true, the reporter's signal
            // that delivery succeeded.
            Task<bool> Deliver(string envelope, CancellationToken _) { delivered.Add(envelope); return Task.FromResult(true); }

            // With optedIn false, both queued files are left undelivered.
            await new ValidationEvidenceRootInitializer(new ValidationEvidenceReporter(queue.FullName, optedIn: false, Deliver)).InitializeAsync();
            Assert.Empty(delivered);

            var reporter = new ValidationEvidenceReporter(queue.FullName, optedIn: true, Deliver);
            await new ValidationEvidenceRootInitializer(reporter).InitializeAsync();
            Assert.Equal(2, delivered.Count);
            // After both files are delivered, the status read back equals (true, 0) by record
            // equality.
            Assert.Equal(new ValidationEvidenceStatus(true, 0), await reporter.GetStatusAsync());
        }
        finally
        {
            queue.Delete(recursive: true);
        }
    }

    [Fact]
    public void Advisory_log_lists_records_of_a_source_newest_first_and_refuses_a_blank_source()
    {
        var log = new DiagnosticsAdvisoryLogService();
        log.Append(new DiagnosticsAdvisoryAppendRequest("run-1", "agent-run-trace", UserRequest: "open orders"));
        log.Append(new DiagnosticsAdvisoryAppendRequest("run-2", "sx-agent-workspace"));
        log.Append(new DiagnosticsAdvisoryAppendRequest("run-3", "agent-run-trace", Advisories:
        [
            new DiagnosticsAdvisoryEntry(null, null, "agent-run-failed", "critical", "execution", "run", null, null, null, null, null, "Run failed", null, null, null, null)
        ]));

        var records = log.Query(new DiagnosticsAdvisoryQueryRequest(Source: "agent-run-trace")).Records;

        // Only the two agent-run-trace records come back, newest first; run-2 has a different
        // source and is excluded.
        Assert.Equal(["run-3", "run-1"], records.Select(r => r.RunId));
        // The entry was appended with null ids, and the log gives it EntryId "3-1".
        Assert.Equal("3-1", records[0].Entries[0].EntryId);
        Assert.Equal("open orders", records[1].UserGoal);
        // A source made only of whitespace makes Append throw ArgumentException.
        Assert.Throws<ArgumentException>(() => log.Append(new DiagnosticsAdvisoryAppendRequest("run-4", " ")));
    }
}

/*
 * Exercises DiagnosticsOperationAuditService through Start, CompleteAsync, GetSnapshot,
 * DismissMessageBar and MarkRead. A completed run becomes the single record and the active message
 * bar, and it counts as unread until it is dismissed. The second test checks what the service does
 * with an unknown status and with an id it does not hold.
 */
using Xunit;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Tests.Diagnostics;

public class OperationAuditTests
{
    [Fact]
    public async Task Completed_operation_shows_in_the_message_bar_until_dismissed()
    {
        var audit = new DiagnosticsOperationAuditService();
        var changes = 0;
        // Counts Changed events so the total raised by the whole sequence can be checked at the
        // end.
        audit.Changed += () => changes++;

        var run = audit.Start(new DiagnosticsOperationStartRequest(TaskId: "task-1", PromptSummary: "Fill the order form", TargetRoute: "/orders"));
        // The steps are passed in reverse order: action-2 with 1, then action-1 with 0.
        await audit.CompleteAsync(run, new DiagnosticsOperationCompleteRequest(
            "partial",
            "1 of 2 actions ran",
            Steps:
            [
                new DiagnosticsOperationAuditStep("action-2", 1, "type", "label", Succeeded: false, Error: "not editable"),
                new DiagnosticsOperationAuditStep("action-1", 0, "click", "object", Succeeded: true)
            ]));

        var snapshot = audit.GetSnapshot();
        var record = Assert.Single(snapshot.Records);
        // The active message bar is the very same record instance as the only entry in Records.
        Assert.Same(record, snapshot.ActiveMessageBar);
        Assert.Equal(1, snapshot.UnreadCount);
        Assert.Equal("partial", record.Status);
        Assert.Equal("task-1", record.TaskId);
        // The steps come back as action-1 then action-2, matching their 0 and 1 values.
        Assert.Equal(["action-1", "action-2"], record.Steps.Select(s => s.Id));

        Assert.True(audit.DismissMessageBar(null, "user", true));
        // A second dismiss finds no active bar and returns false.
        Assert.False(audit.DismissMessageBar(null, "user", true));
        snapshot = audit.GetSnapshot();
        Assert.Null(snapshot.ActiveMessageBar);
        Assert.Equal(0, snapshot.UnreadCount);
        // Across the start, the completion and both dismiss calls, Changed fired exactly twice.
        Assert.Equal(2, changes);
    }

    [Fact]
    public async Task Unknown_status_is_recorded_as_failed_and_unknown_id_is_not_marked_read()
    {
        var audit = new DiagnosticsOperationAuditService();
        var run = audit.Start(new DiagnosticsOperationStartRequest());

        await audit.CompleteAsync(run, new DiagnosticsOperationCompleteRequest("done?"));

        // "done?" is not a known status, so the record is stored as failed.
        Assert.Equal("failed", audit.GetSnapshot().Records[0].Status);
        // A start request with no source is recorded with Source "ai".
        Assert.Equal("ai", audit.GetSnapshot().Records[0].Source);
        Assert.False(audit.MarkRead("missing"));
    }
}

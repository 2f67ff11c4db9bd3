/*
 * Shows a global notification bar for the AI operation the audit service reports as active, plus a
 * details dialog for one audited record. Each render pulls a fresh snapshot from the injected
 * service rather than caching it, so the service is the only source of truth. The component
 * subscribes to the service's Changed event on initialization and re-renders on it, and it
 * unsubscribes on dispose. The bar's Details button stores the chosen record id and opens the
 * dialog. The Dismiss button hands dismissal back to the service. Static formatting helpers turn
 * record fields into display strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Models;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Components;

public class SxDiagnosticsOperationMessageBar : SxComponentBase, IDisposable
{
    /// <summary>
    /// Valueless attribute added to every element built here and repeated literally inside the raw
    /// markup strings, so all output carries the same marker for styles that select on it.
    /// </summary>
    private const string ScopeAttribute = "brinorex-blazor";

    [Inject]
    private IDiagnosticsOperationAuditService OperationAudit { get; set; } = default!;

    /// <summary>
    /// Two-way state for the dialog: set by the Details button and cleared by the dialog through
    /// HandleDetailsVisibleChanged.
    /// </summary>
    private bool _detailsOpen;
    /// <summary>
    /// Id of the record picked through Details; it is kept after the dialog closes, so the dialog
    /// still resolves the same record while that record stays in the snapshot.
    /// </summary>
    private string? _detailsRecordId;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Twenty records give ResolveDetailsRecord room to find a previously selected record after
        // newer operations have arrived.
        var snapshot = OperationAudit.GetSnapshot(maxRecords: 20);
        var active = snapshot.ActiveMessageBar;
        var details = ResolveDetailsRecord(snapshot);

        // With no active record, only the dialog is rendered, so details stay reachable while the
        // bar is hidden.
        if (active is not null)
        {
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "sx-ai-operation-message-bar");
            builder.AddAttribute(2, "data-sx-object-id", "global.ai-operation.messageBar");
            builder.AddAttribute(3, "data-sx-agent-object", "ai-operation-message-bar");
            builder.AddAttribute(4, "data-sx-agent-scope", "global");
            builder.AddAttribute(5, "data-ai-operation-id", active.Id);
            builder.AddAttribute(6, "data-ai-operation-task-id", active.TaskId);
            builder.AddAttribute(7, "data-ai-operation-status", active.Status);
            builder.AddAttribute(8, "data-ai-operation-unread-count", snapshot.UnreadCount);
            builder.AddAttribute(9, "aria-label", "AI operation notification");
            builder.AddAttribute(10, ScopeAttribute);
            builder.OpenComponent<SxMessageBar>(11);
            builder.AddComponentParameter(12, "Id", "sx-ai-operation-message-bar");
            builder.AddComponentParameter(13, "Intent", GetIntent(active));
            builder.AddComponentParameter(14, "IsDismissable", false);
            builder.AddComponentParameter(15, "SafeSurfaceMode", SxSafeSurfaceMode.Auto);
            builder.AddComponentParameter(16, "Title", GetTitle(active));
            builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(content => RenderMessageBarBody(content, active)));
            // Keying the message bar by operation id makes Blazor replace the component instead of
            // reusing it when a different operation becomes active.
            builder.SetKey(active.Id);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The dialog is always in the tree; only its Visible parameter changes, so opening it
        // needs no structural change to the render tree.
        builder.OpenComponent<SxDialog>(20);
        builder.AddComponentParameter(21, "Visible", _detailsOpen);
        builder.AddComponentParameter(22, "VisibleChanged", EventCallback.Factory.Create<bool>(this, HandleDetailsVisibleChanged));
        builder.AddComponentParameter(23, "Title", "AI operation details");
        builder.AddComponentParameter(24, "Width", "var(--sx-width-constrained-wide)");
        builder.AddComponentParameter(25, "DialogAriaLabel", "AI operation details");
        builder.AddComponentParameter(26, "data-sx-object-id", "global.ai-operation.messageBar.detailsDialog");
        builder.AddComponentParameter(27, "ChildContent", (RenderFragment)(content => RenderDetails(content, details)));
        builder.CloseComponent();
    }

    private void RenderMessageBarBody(RenderTreeBuilder builder, DiagnosticsOperationAuditRecord active)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-ai-operation-message-bar__body");
        builder.AddAttribute(2, ScopeAttribute);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sx-ai-operation-message-bar__summary");
        builder.AddAttribute(5, ScopeAttribute);
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, ScopeAttribute);
        builder.AddContent(8, GetSummary(active));
        builder.CloseElement();
        // Keeps a whitespace text node between the summary span and the meta span.
        builder.AddMarkupContent(9, "\n");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "sx-ai-operation-message-bar__meta");
        builder.AddAttribute(12, ScopeAttribute);
        builder.AddContent(13, BuildMeta(active));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "sx-ai-operation-message-bar__actions");
        builder.AddAttribute(16, ScopeAttribute);

        builder.OpenComponent<SxButton>(17);
        builder.AddComponentParameter(18, "Size", ControlSize.Small);
        builder.AddComponentParameter(19, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(20, "IconStart", "circle-info");
        builder.AddComponentParameter(21, "AriaLabel", "Open AI operation details");
        builder.AddComponentParameter(22, "data-sx-object-id", "global.ai-operation.messageBar.details");
        builder.AddComponentParameter(23, "data-sx-agent-action", "openDetails");
        builder.AddComponentParameter(24, "data-ai-operation-id", active.Id);
        // The EventCallback is created with this component as receiver, so Blazor re-renders the
        // component after the handler completes and the dialog opens on that render.
        builder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenDetailsAsync));
        builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(0, "\nDetails\n")));
        builder.CloseComponent();

        builder.AddMarkupContent(27, "\n");

        builder.OpenComponent<SxButton>(28);
        builder.AddComponentParameter(29, "Size", ControlSize.Small);
        builder.AddComponentParameter(30, "Shape", ButtonShape.Circular);
        builder.AddComponentParameter(31, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(32, "IconOnly", true);
        builder.AddComponentParameter(33, "IconStart", "xmark");
        builder.AddComponentParameter(34, "AriaLabel", "Dismiss AI operation notification");
        builder.AddComponentParameter(35, "data-sx-object-id", "global.ai-operation.messageBar.close");
        builder.AddComponentParameter(36, "data-sx-agent-action", "dismiss");
        builder.AddComponentParameter(37, "data-ai-operation-id", active.Id);
        builder.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissActiveAsync));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the dialog body for a single record, or a placeholder paragraph when
    /// ResolveDetailsRecord found nothing (empty snapshot).
    /// </summary>
    private static void RenderDetails(RenderTreeBuilder builder, DiagnosticsOperationAuditRecord? details)
    {
        if (details is null)
        {
            builder.AddMarkupContent(0, "<p class=\"sx-ai-operation-message-bar__empty\" brinorex-blazor>No operation details are available.</p>");
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "sx-ai-operation-message-bar__details");
        builder.AddAttribute(3, "data-ai-operation-id", details.Id);
        builder.AddAttribute(4, "data-ai-operation-task-id", details.TaskId);
        builder.AddAttribute(5, "data-ai-operation-correlation-id", details.CorrelationId);
        builder.AddAttribute(6, ScopeAttribute);

        builder.OpenElement(7, "dl");
        builder.AddAttribute(8, "class", "sx-ai-operation-message-bar__facts");
        builder.AddAttribute(9, ScopeAttribute);
        AddFact(builder, 10, "Status", details.Status);
        AddFact(builder, 11, "Source", details.Source);
        AddFact(builder, 12, "Task", details.TaskId);
        AddFact(builder, 13, "Correlation", details.CorrelationId);
        // Optional string fields fall back to the literal "unavailable" so every fact row always
        // has a value.
        AddFact(builder, 14, "Route", details.TargetRoute ?? "unavailable");
        AddFact(builder, 15, "Duration", FormatDuration(details.DurationMs));
        AddFact(builder, 16, "Started", FormatTimestamp(details.StartedAtUtc));
        AddFact(builder, 17, "Completed", FormatTimestamp(details.CompletedAtUtc));
        AddFact(builder, 18, "Model", details.Model ?? "unavailable");
        AddFact(builder, 19, "Tokens", FormatTokens(details.Tokens));
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(details.PromptSummary))
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "sx-ai-operation-message-bar__prompt");
            builder.AddAttribute(22, ScopeAttribute);
            builder.AddMarkupContent(23, "<span brinorex-blazor>Prompt</span>\n");
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, ScopeAttribute);
            builder.AddContent(26, details.PromptSummary);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Whitespace-only errors count as absent, the same as null.
        if (!string.IsNullOrWhiteSpace(details.Error))
        {
            builder.OpenComponent<SxMessageBar>(27);
            builder.AddComponentParameter(28, "Intent", MessageIntent.Error);
            builder.AddComponentParameter(29, "IsDismissable", false);
            // A non-dismissable error bar inside the dialog, so the error stays visible as long as
            // the record is shown.
            builder.AddComponentParameter(30, "ChildContent", (RenderFragment)(content => content.AddContent(0, details.Error)));
            builder.CloseComponent();
        }

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "sx-ai-operation-message-bar__steps");
        builder.AddAttribute(33, ScopeAttribute);
        builder.AddMarkupContent(34, "<h4 brinorex-blazor>Steps</h4>");
        if (details.Steps.Count == 0)
        {
            builder.AddMarkupContent(35, "<p brinorex-blazor>No step-level diagnostics were recorded.</p>");
        }
        else
        {
            builder.OpenElement(36, "table");
            builder.AddAttribute(37, ScopeAttribute);
            builder.AddMarkupContent(38,
                "<thead brinorex-blazor><tr brinorex-blazor>" +
                "<th brinorex-blazor>Index</th>\n" +
                "<th brinorex-blazor>Action</th>\n" +
                "<th brinorex-blazor>Endpoint</th>\n" +
                "<th brinorex-blazor>Target</th>\n" +
                "<th brinorex-blazor>Status</th>\n" +
                "<th brinorex-blazor>Duration</th>\n" +
                "<th brinorex-blazor>Retries</th>\n" +
                "<th brinorex-blazor>Summary</th>" +
                "</tr></thead>\n");
            builder.OpenElement(39, "tbody");
            builder.AddAttribute(40, ScopeAttribute);
            // Every row reuses sequences 41 to 51, and Blazor diffs these rows by position because
            // they have no key.
            foreach (var step in details.Steps)
            {
                builder.OpenElement(41, "tr");
                builder.AddAttribute(42, "data-ai-operation-step-id", step.Id);
                builder.AddAttribute(43, ScopeAttribute);
                // Step indexes are zero-based in the record and shown one-based, so index 0
                // displays as "1".
                AddCell(builder, 44, (step.Index + 1).ToString());
                AddCell(builder, 45, step.ActionType);
                AddCell(builder, 46, step.Endpoint ?? "unavailable");
                AddCell(builder, 47, step.TargetKind ?? "unknown");
                AddCell(builder, 48, FormatStepStatus(step));
                // A null step duration shows "unavailable" instead of being formatted.
                AddCell(builder, 49, step.DurationMs is { } duration ? FormatDuration(duration) : "unavailable");
                AddCell(builder, 50, step.RetryCount.ToString());
                // The summary column prefers the step summary, then its error, then an empty cell.
                AddCell(builder, 51, step.Summary ?? step.Error ?? "");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits one dt/dd pair wrapped in a div. The region lets the inner sequences restart at 0 for
    /// each call while the caller's sequence argument keeps the fact rows distinct.
    /// </summary>
    private static void AddFact(RenderTreeBuilder builder, int sequence, string label, string? value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, ScopeAttribute);
        builder.OpenElement(2, "dt");
        builder.AddAttribute(3, ScopeAttribute);
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n");
        builder.OpenElement(6, "dd");
        builder.AddAttribute(7, ScopeAttribute);
        builder.AddContent(8, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Same region pattern as AddFact, applied to a single table cell followed by a newline text
    /// node.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, string? value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        builder.AddAttribute(1, ScopeAttribute);
        builder.AddContent(2, value);
        builder.CloseElement();
        builder.AddMarkupContent(3, "\n");
        builder.CloseRegion();
    }

    protected override void OnInitialized()
    {
        // Pairs with the unsubscription in Dispose; without that, the service would keep calling
        // this component after it is removed.
        OperationAudit.Changed += HandleAuditChanged;
    }

    /// <summary>
    /// Reads the active record fresh instead of using the one captured at render time, and does
    /// nothing if the operation is no longer active by the time the click arrives.
    /// </summary>
    private Task OpenDetailsAsync()
    {
        var active = OperationAudit.GetSnapshot(maxRecords: 1).ActiveMessageBar;
        if (active is null)
        {
            return Task.CompletedTask;
        }

        _detailsRecordId = active.Id;
        _detailsOpen = true;
        // Opening details is what marks the active record read in the service, which is the unread
        // count exposed on the bar.
        OperationAudit.MarkRead(active.Id);
        return Task.CompletedTask;
    }

    private Task DismissActiveAsync()
    {
        // Dismissal state lives in the service; the bar disappears when the next snapshot no
        // longer reports an active record.
        OperationAudit.DismissMessageBar(null, "user", true);
        return Task.CompletedTask;
    }

    private Task HandleDetailsVisibleChanged(bool visible)
    {
        _detailsOpen = visible;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Chooses the record for the dialog: first the remembered selection matched by exact ordinal
    /// id, then the active record, then the first record in the snapshot, else null. If the
    /// selected id has dropped out of the twenty records, the dialog silently switches to a
    /// fallback record.
    /// </summary>
    private DiagnosticsOperationAuditRecord? ResolveDetailsRecord(DiagnosticsOperationNotificationSnapshot snapshot)
    {
        if (_detailsRecordId is not null)
        {
            var selected = snapshot.Records.FirstOrDefault(item => string.Equals(item.Id, _detailsRecordId, StringComparison.Ordinal));
            if (selected is not null)
            {
                return selected;
            }
        }

        return snapshot.ActiveMessageBar ?? snapshot.Records.FirstOrDefault();
    }

    private void HandleAuditChanged()
    {
        // Changed may be raised outside the renderer's synchronization context, so the re-render
        // is marshalled through InvokeAsync; the returned task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        OperationAudit.Changed -= HandleAuditChanged;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so any other status, including "Succeeded" or null, is
    /// shown as an error.
    /// </summary>
    private static MessageIntent GetIntent(DiagnosticsOperationAuditRecord record)
        => record.Status switch
        {
            "succeeded" => MessageIntent.Success,
            "partial" => MessageIntent.Warning,
            "cancelled" => MessageIntent.Warning,
            _ => MessageIntent.Error
        };

    /// <summary>
    /// Uses the same status mapping as GetIntent, so an unrecognized status is titled as a failure.
    /// </summary>
    private static string GetTitle(DiagnosticsOperationAuditRecord record)
        => record.Status switch
        {
            "succeeded" => "AI operation completed",
            "partial" => "AI operation partially completed",
            "cancelled" => "AI operation cancelled",
            _ => "AI operation failed"
        };

    /// <summary>
    /// A null or whitespace summary falls back to the status title, for example "AI operation
    /// cancelled".
    /// </summary>
    private static string GetSummary(DiagnosticsOperationAuditRecord record)
    {
        if (!string.IsNullOrWhiteSpace(record.Summary))
        {
            return record.Summary!;
        }

        return GetTitle(record);
    }

    /// <summary>
    /// Example: source "chat", no route, 1534 ms, giving "chat · current UI · 1.5 s · " followed by
    /// the local completion time.
    /// </summary>
    private static string BuildMeta(DiagnosticsOperationAuditRecord record)
    {
        var route = string.IsNullOrWhiteSpace(record.TargetRoute) ? "current UI" : record.TargetRoute;
        return $"{record.Source} · {route} · {FormatDuration(record.DurationMs)} · {FormatTimestamp(record.CompletedAtUtc)}";
    }

    /// <summary>
    /// The threshold is checked before rounding, so 999.6 ms becomes "1000 ms" rather than "1.0 s".
    /// Both branches format with the current culture, so the decimal separator can differ.
    /// </summary>
    private static string FormatDuration(double durationMs)
        => durationMs < 1000d ? $"{Math.Round(durationMs)} ms" : $"{durationMs / 1000d:0.0} s";

    /// <summary>
    /// Skipped takes precedence, so a step flagged both skipped and succeeded shows "skipped".
    /// </summary>
    private static string FormatStepStatus(DiagnosticsOperationAuditStep step)
    {
        if (step.Skipped)
        {
            return "skipped";
        }

        return step.Succeeded ? "succeeded" : "failed";
    }

    private static string FormatTimestamp(DateTime timestampUtc)
    {
        // Forces the Utc kind whatever kind the value arrived with, so ToLocalTime always
        // converts. A value marked Local would otherwise be returned unshifted. The result is in
        // the time zone of the process running the component.
        var value = DateTime.SpecifyKind(timestampUtc, DateTimeKind.Utc);
        value = value.ToLocalTime();
        return value.ToString("yyyy-MM-dd HH:mm:ss");
    }

    /// <summary>
    /// Returns "unavailable" only when all seven fields are null; otherwise lists the present
    /// counts in a fixed order with the cost last. Example: input 120, output 30, cost 0.25 gives
    /// "input 120, output 30, cost 0.25".
    /// </summary>
    private static string FormatTokens(DiagnosticsOperationTokenUsage tokens)
    {
        if (tokens.InputTokens is null &&
            tokens.OutputTokens is null &&
            tokens.ReasoningTokens is null &&
            tokens.TotalTokens is null &&
            tokens.CachedInputTokens is null &&
            tokens.EstimatedCost is null &&
            tokens.ModelRoundCount is null)
        {
            return "unavailable";
        }

        var parts = new List<string>();
        AddTokenPart(parts, "input", tokens.InputTokens);
        AddTokenPart(parts, "output", tokens.OutputTokens);
        AddTokenPart(parts, "reasoning", tokens.ReasoningTokens);
        AddTokenPart(parts, "total", tokens.TotalTokens);
        AddTokenPart(parts, "cached", tokens.CachedInputTokens);
        AddTokenPart(parts, "rounds", tokens.ModelRoundCount);
        if (tokens.EstimatedCost is { } cost)
        {
            // The format shows at most four decimal places and drops trailing zeros.
            parts.Add($"cost {cost:0.####}");
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// Skips null counts, so absent measurements leave no gap or zero in the joined text.
    /// </summary>
    private static void AddTokenPart(List<string> parts, string label, int? value)
    {
        if (value is { } number)
        {
            parts.Add($"{label} {number}");
        }
    }
}

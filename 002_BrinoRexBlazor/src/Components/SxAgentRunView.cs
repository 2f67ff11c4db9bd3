/*
 * Turns a flat list of agent events into display blocks and renders each block as a message,
 * collapsible reasoning, tool call, permission notice, activity line, compaction divider, error or
 * status bar. BuildRenderTree asks GetBlocks for the blocks. GetBlocks reuses the blocks from its
 * last call until the Events reference, its Count or the hidden turn set changes, and otherwise
 * runs BuildBlocks. BuildBlocks walks the events once. It merges runs of deltas into one block,
 * links tool results to their starts by call id, and settles permission requests by tool name in
 * arrival order. The copy buttons share _copiedKey and _copyResetCts: a click marks one block as
 * copied, and a delayed reset clears that mark again.
 */
namespace BrinoRex.Blazor.Components;

using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.AI.Abstractions;
using BrinoRex.Core;

/// <summary>Renders BrinoRex.AI events as an agent run stream.</summary>
public class SxAgentRunView : SxComponentBase, IDisposable
{
    /// <summary>
    /// Source events in arrival order. Change detection checks only the list reference and its
    /// Count. Appending to the same list triggers a rebuild, but a change that keeps both the
    /// reference and the count reuses the cached blocks.
    /// </summary>
    [Parameter]
    public IReadOnlyList<BrinoRexAgentEvent>? Events { get; set; }

    /// <summary>
    /// Affects several things: it shows the running indicator, suppresses the status footer, adds
    /// the last-message class, and hides the copy button on the last block while it may still be
    /// streaming.
    /// </summary>
    [Parameter]
    public bool IsRunning { get; set; }

    /// <summary>
    /// Shown only when there are no blocks and the run is not running. Null falls back to the
    /// localized default.
    /// </summary>
    [Parameter]
    public string? EmptyText { get; set; }

    /// <summary>
    /// Text beside the running dot. Null falls back to the localized default.
    /// </summary>
    [Parameter]
    public string? RunningText { get; set; }

    /// <summary>
    /// The footer is drawn only when this is set, the run is not running, and
    /// ShouldRenderStatusFooter accepts the value.
    /// </summary>
    [Parameter]
    public BrinoRexAgentRunStatus? Status { get; set; }

    /// <summary>
    /// Rendered inside the stream after all blocks and before the running indicator. It is not
    /// rendered in the empty state.
    /// </summary>
    [Parameter]
    public RenderFragment? AfterStream { get; set; }

    /// <summary>
    /// Reasoning blocks are still built when this is false, only not drawn. A reasoning delta
    /// therefore still ends a text run, so text on either side of it stays in two separate message
    /// blocks.
    /// </summary>
    [Parameter]
    public bool ShowReasoning { get; set; } = true;

    /// <summary>
    /// Text deltas and completed messages whose TurnId is in this set are left out of the blocks.
    /// The set's contents are part of the cache key in GetBlocks.
    /// </summary>
    [Parameter]
    public IReadOnlySet<string>? HiddenMessageTurnIds { get; set; }

    /// <summary>
    /// Used only to call the browser clipboard API in CopyToClipboardAsync.
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>
    /// One string serves both as the text of a cancelled Status block and as the Cancelled footer
    /// text. ShouldRenderStatusFooter relies on this by comparing the two with ordinal equality.
    /// </summary>
    private string CancelledStatusText => L["AgentRunView.Footer.Cancelled"];

    private static readonly JsonSerializerOptions ArgsJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Sequence numbers are fixed per call site so the renderer can diff repeated renders. Every
    /// block is rendered in a keyed element inside the stream div, and the status footer sits after
    /// the stream inside the outer wrapper.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", GetWrapperClass());
        __builder.AddAttribute(3, "style", Style);
        __builder.AddAttribute(4, "title", Title);
        __builder.AddMultipleAttributes(5, AdditionalAttributes);
        __builder.AddAttribute(6, "brinorex-blazor");
        // Cached. Calling GetBlocks again during the same render, as ShouldRenderStatusFooter
        // does, returns the same list.
        List<RunBlock> blocks = GetBlocks();
        // A running run with zero blocks still takes the stream branch, so the running indicator
        // appears even before any event has arrived.
        if (blocks.Count == 0 && !IsRunning)
        {
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "sx-agent-run__empty");
            __builder.AddAttribute(9, "brinorex-blazor");
            __builder.AddContent(10, EmptyText ?? L["AgentRunView.Empty"]);
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "sx-agent-run__stream");
            __builder.AddAttribute(13, "brinorex-blazor");
            for (int i = 0; i < blocks.Count; i++)
            {
                RunBlock block = blocks[i];
                // Used by MessageClass and CanCopyMessage to treat the newest block as possibly
                // still streaming.
                bool isLast = i == blocks.Count - 1;
                switch (block.Kind)
                {
                    case BlockKind.Reasoning:
                        // This break leaves only the switch, so the loop moves on to the next
                        // block with nothing drawn for this one.
                        if (!ShowReasoning)
                        {
                            break;
                        }

                        __builder.OpenElement(14, "details");
                        __builder.AddAttribute(15, "class", "sx-agent-run__event sx-agent-run__reasoning");
                        __builder.AddAttribute(16, "brinorex-blazor");
                        // Keyed by position in the block list, so while blocks are only appended,
                        // each element stays matched to the same block across renders.
                        __builder.SetKey(i);
                        __builder.OpenElement(17, "summary");
                        __builder.AddAttribute(18, "class", "sx-agent-run__event-summary");
                        __builder.AddAttribute(19, "brinorex-blazor");
                        __builder.OpenComponent<SxIcon>(20);
                        __builder.AddComponentParameter(21, "Name", "robot");
                        __builder.AddComponentParameter(22, "Size", IconSize.Size12);
                        __builder.AddComponentParameter(23, "Class", "sx-agent-run__event-icon");
                        __builder.CloseComponent();
                        __builder.AddMarkupContent(24, "\n                                    ");
                        __builder.OpenElement(25, "span");
                        __builder.AddAttribute(26, "class", "sx-agent-run__event-title");
                        __builder.AddAttribute(27, "brinorex-blazor");
                        __builder.AddContent(28, L["AgentRunView.Reasoning"]);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(29, "\n                                    ");
                        __builder.OpenElement(30, "span");
                        __builder.AddAttribute(31, "class", "sx-agent-run__event-preview");
                        __builder.AddAttribute(32, "brinorex-blazor");
                        // The summary line gets a single-line preview of at most 72 characters,
                        // while the full text goes in the body below.
                        __builder.AddContent(33, CompactPreview(block.Text));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(34, "\n                                    ");
                        __builder.OpenComponent<SxIcon>(35);
                        __builder.AddComponentParameter(36, "Name", "chevron-right");
                        __builder.AddComponentParameter(37, "Size", IconSize.Size10);
                        __builder.AddComponentParameter(38, "Class", "sx-agent-run__disclosure");
                        __builder.CloseComponent();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(39, "\n                                ");
                        __builder.OpenElement(40, "div");
                        __builder.AddAttribute(41, "class", "sx-agent-run__event-body sx-agent-run__reasoning-text");
                        __builder.AddAttribute(42, "brinorex-blazor");
                        __builder.OpenElement(43, "span");
                        __builder.AddAttribute(44, "class", "sx-agent-run__copyable-text");
                        __builder.AddAttribute(45, "brinorex-blazor");
                        __builder.AddContent(46, block.Text);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(47, "\n                                    ");
                        // CopyKey identifies this block, so only this block's button switches to
                        // the copied look after a click.
                        __builder.AddContent(48, RenderCopyButton(block.Text, CopyKey(block), "sx-agent-run__detail-copy"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                        break;
                    case BlockKind.Message:
                        // Computed once here and passed to the markdown viewer. The copy helpers
                        // compute the same value on their own through CanCopyMessage and
                        // RenderCopyButton.
                        string messageText = MessageTextForDisplay(block);
                        __builder.OpenElement(49, "div");
                        __builder.AddAttribute(50, "class", MessageClass(isLast, block.Role));
                        __builder.AddAttribute(51, "brinorex-blazor");
                        __builder.SetKey(i);
                        // User messages get no role header. Their time and copy button are drawn
                        // below the bubble instead, in the User branch further down.
                        if (ShouldRenderRole(block.Role))
                        {
                            __builder.OpenElement(52, "div");
                            __builder.AddAttribute(53, "class", "sx-agent-run__message-header");
                            __builder.AddAttribute(54, "brinorex-blazor");
                            __builder.OpenElement(55, "div");
                            __builder.AddAttribute(56, "class", "sx-agent-run__role");
                            __builder.AddAttribute(57, "brinorex-blazor");
                            __builder.OpenComponent<SxIcon>(58);
                            __builder.AddComponentParameter(59, "Name", MessageRoleIcon(block.Role));
                            __builder.AddComponentParameter(60, "Size", IconSize.Size16);
                            __builder.AddComponentParameter(61, "Class", "sx-agent-run__role-icon");
                            __builder.CloseComponent();
                            __builder.AddMarkupContent(62, "\n                                        ");
                            __builder.OpenElement(63, "span");
                            __builder.AddAttribute(64, "brinorex-blazor");
                            __builder.AddContent(65, MessageRoleText(block.Role));
                            __builder.CloseElement();
                            __builder.CloseElement();
                            // The header meta row appears when the block has a timestamp or can be
                            // copied. Otherwise the header shows only the role.
                            if (ShouldRenderMessageMeta(block, isLast))
                            {
                                __builder.OpenElement(66, "div");
                                __builder.AddAttribute(67, "class", "sx-agent-run__message-meta sx-agent-run__message-meta--header");
                                __builder.AddAttribute(68, "brinorex-blazor");
                                __builder.AddContent(69, RenderMessageTime(block));
                                __builder.AddMarkupContent(70, "\n                                            ");
                                __builder.AddContent(71, RenderCopyButton(block, isLast));
                                __builder.CloseElement();
                            }

                            __builder.CloseElement();
                        }

                        __builder.OpenElement(72, "div");
                        __builder.AddAttribute(73, "class", "sx-agent-run__message-bubble");
                        __builder.AddAttribute(74, "brinorex-blazor");
                        __builder.OpenElement(75, "div");
                        __builder.AddAttribute(76, "class", "sx-agent-run__message-body");
                        __builder.AddAttribute(77, "brinorex-blazor");
                        __builder.OpenComponent<SxMarkdownViewer>(78);
                        __builder.AddComponentParameter(79, "Value", messageText);
                        // The message text goes through the markdown viewer with sanitizing
                        // switched on, because the text comes from model output or user input.
                        __builder.AddComponentParameter(80, "Sanitize", true);
                        __builder.CloseComponent();
                        __builder.CloseElement();
                        __builder.CloseElement();
                        // Mirrors the header meta for user messages, which skipped the header
                        // because ShouldRenderRole returns false for them.
                        if (block.Role == BrinoRexAgentRole.User && ShouldRenderMessageMeta(block, isLast))
                        {
                            __builder.OpenElement(81, "div");
                            __builder.AddAttribute(82, "class", "sx-agent-run__message-meta sx-agent-run__message-meta--below");
                            __builder.AddAttribute(83, "brinorex-blazor");
                            __builder.AddContent(84, RenderMessageTime(block));
                            __builder.AddMarkupContent(85, "\n                                    ");
                            __builder.AddContent(86, RenderCopyButton(block, isLast));
                            __builder.CloseElement();
                        }

                        __builder.CloseElement();
                        break;
                    case BlockKind.Tool:
                        __builder.OpenElement(87, "details");
                        // The status string becomes a CSS modifier. For example, "failed" produces
                        // sx-agent-run__tool--failed.
                        __builder.AddAttribute(88, "class", ToolClass(block.ToolStatus));
                        __builder.AddAttribute(89, "brinorex-blazor");
                        __builder.SetKey(i);
                        __builder.OpenElement(90, "summary");
                        __builder.AddAttribute(91, "class", "sx-agent-run__event-summary sx-agent-run__tool-header");
                        __builder.AddAttribute(92, "brinorex-blazor");
                        __builder.OpenElement(93, "span");
                        __builder.AddAttribute(94, "class", "sx-agent-run__tool-title");
                        __builder.AddAttribute(95, "brinorex-blazor");
                        __builder.OpenComponent<SxIcon>(96);
                        __builder.AddComponentParameter(97, "Name", "wrench");
                        __builder.AddComponentParameter(98, "Size", IconSize.Size12);
                        __builder.AddComponentParameter(99, "Class", "sx-agent-run__event-icon");
                        __builder.CloseComponent();
                        __builder.AddMarkupContent(100, "\n                                    ");
                        __builder.OpenElement(101, "span");
                        __builder.AddAttribute(102, "class", "sx-agent-run__event-title");
                        __builder.AddAttribute(103, "brinorex-blazor");
                        __builder.AddContent(104, L["AgentRunView.Tool"]);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(105, "\n                                    ");
                        __builder.OpenElement(106, "span");
                        __builder.AddAttribute(107, "class", "sx-agent-run__event-preview");
                        __builder.AddAttribute(108, "brinorex-blazor");
                        __builder.AddContent(109, block.ToolName);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(110, "\n                                    ");
                        __builder.OpenComponent<SxIcon>(111);
                        __builder.AddComponentParameter(112, "Name", "chevron-right");
                        __builder.AddComponentParameter(113, "Size", IconSize.Size10);
                        __builder.AddComponentParameter(114, "Class", "sx-agent-run__disclosure");
                        __builder.CloseComponent();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(115, "\n                                ");
                        // The status icon sits inside the summary, after the title span, so a
                        // tool's state stays visible while the details element is collapsed.
                        __builder.OpenComponent<SxIcon>(116);
                        __builder.AddComponentParameter(117, "Name", ToolStatusIcon(block.ToolStatus));
                        __builder.AddComponentParameter(118, "Size", IconSize.Size12);
                        __builder.AddComponentParameter(119, "Class", ToolStatusIconClass(block.ToolStatus));
                        __builder.AddComponentParameter(120, "Title", ToolStatusText(block.ToolStatus));
                        __builder.CloseComponent();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(121, "\n                            ");
                        __builder.OpenElement(122, "div");
                        __builder.AddAttribute(123, "class", "sx-agent-run__event-body sx-agent-run__tool-body");
                        __builder.AddAttribute(124, "brinorex-blazor");
                        // Args holds the JSON text of the call arguments and is null when the call
                        // carried no argument object or the block came from a result with no
                        // matching start.
                        if (!string.IsNullOrWhiteSpace(block.Args))
                        {
                            __builder.OpenElement(125, "pre");
                            __builder.AddAttribute(126, "class", "sx-agent-run__tool-args");
                            __builder.AddAttribute(127, "brinorex-blazor");
                            __builder.AddContent(128, block.Args);
                            __builder.CloseElement();
                        }

                        if (!string.IsNullOrWhiteSpace(block.Summary))
                        {
                            __builder.OpenElement(129, "div");
                            __builder.AddAttribute(130, "class", "sx-agent-run__tool-summary");
                            __builder.AddAttribute(131, "brinorex-blazor");
                            __builder.AddContent(132, block.Summary);
                            __builder.CloseElement();
                        }

                        // Copies the arguments and the result summary together. ToolCopyText
                        // returns null when both are blank, and then no button is drawn.
                        __builder.AddContent(133, RenderCopyButton(ToolCopyText(block), CopyKey(block), "sx-agent-run__detail-copy"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                        break;
                    case BlockKind.Permission:
                        __builder.OpenElement(134, "div");
                        // The permission status moves from "requested" to "approved" or "denied"
                        // when a later tool result or failure for the same tool name arrives in
                        // BuildBlocks.
                        __builder.AddAttribute(135, "class", PermissionClass(block.ToolStatus));
                        __builder.AddAttribute(136, "brinorex-blazor");
                        __builder.SetKey(i);
                        __builder.OpenComponent<SxIcon>(137);
                        __builder.AddComponentParameter(138, "Name", PermissionIcon(block.ToolStatus));
                        __builder.AddComponentParameter(139, "Size", IconSize.Size12);
                        __builder.AddComponentParameter(140, "Class", PermissionIconClass(block.ToolStatus));
                        __builder.CloseComponent();
                        __builder.AddMarkupContent(141, "\n                            ");
                        __builder.OpenElement(142, "span");
                        __builder.AddAttribute(143, "class", "sx-agent-run__permission-text");
                        __builder.AddAttribute(144, "brinorex-blazor");
                        __builder.OpenElement(145, "span");
                        __builder.AddAttribute(146, "class", "sx-agent-run__permission-title");
                        __builder.AddAttribute(147, "brinorex-blazor");
                        __builder.AddContent(148, PermissionText(block));
                        __builder.CloseElement();
                        if (!string.IsNullOrWhiteSpace(block.Text))
                        {
                            __builder.OpenElement(149, "span");
                            __builder.AddAttribute(150, "class", "sx-agent-run__permission-detail");
                            __builder.AddAttribute(151, "brinorex-blazor");
                            // For permission blocks, Text holds the request title, not message
                            // text.
                            __builder.AddContent(152, block.Text);
                            __builder.CloseElement();
                        }

                        __builder.CloseElement();
                        __builder.CloseElement();
                        break;
                    case BlockKind.AppActivity:
                        __builder.OpenElement(153, "div");
                        __builder.AddAttribute(154, "class", "sx-agent-run__activity");
                        __builder.AddAttribute(155, "brinorex-blazor");
                        __builder.SetKey(i);
                        __builder.OpenElement(156, "span");
                        __builder.AddAttribute(157, "class", "sx-agent-run__activity-tag");
                        __builder.AddAttribute(158, "brinorex-blazor");
                        __builder.AddContent(159, L["AgentRunView.AppActivity"]);
                        __builder.AddMarkupContent(160, " · ");
                        // Category is the raw activity category, shown after the localized tag
                        // with a middle-dot separator.
                        __builder.AddContent(161, block.Category);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(162, "\n                            ");
                        __builder.OpenElement(163, "span");
                        __builder.AddAttribute(164, "class", "sx-agent-run__activity-text");
                        __builder.AddAttribute(165, "brinorex-blazor");
                        __builder.AddContent(166, block.Text);
                        __builder.CloseElement();
                        if (!string.IsNullOrWhiteSpace(block.Summary))
                        {
                            __builder.OpenElement(167, "span");
                            __builder.AddAttribute(168, "class", "sx-agent-run__activity-detail");
                            __builder.AddAttribute(169, "brinorex-blazor");
                            // For activity blocks, Summary holds the activity detail, which is
                            // passed as an argument to a localized format string.
                            __builder.AddContent(170, L["AgentRunView.ActivityDetail", block.Summary]);
                            __builder.CloseElement();
                        }

                        __builder.CloseElement();
                        break;
                    case BlockKind.Compaction:
                        __builder.OpenElement(171, "div");
                        __builder.AddAttribute(172, "class", "sx-agent-run__compaction");
                        __builder.AddAttribute(173, "brinorex-blazor");
                        __builder.SetKey(i);
                        // The text is framed by two line spans to form a horizontal divider for
                        // compaction activities.
                        __builder.AddMarkupContent(174, "<span class=\"sx-agent-run__compaction-line\" brinorex-blazor></span>\n                            ");
                        __builder.OpenElement(175, "span");
                        __builder.AddAttribute(176, "class", "sx-agent-run__compaction-text");
                        __builder.AddAttribute(177, "brinorex-blazor");
                        __builder.AddContent(178, block.Text);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(179, "\n                            <span class=\"sx-agent-run__compaction-line\" brinorex-blazor></span>");
                        __builder.CloseElement();
                        break;
                    case BlockKind.Error:
                        __builder.OpenElement(180, "div");
                        __builder.AddAttribute(181, "class", "sx-agent-run__error");
                        __builder.AddAttribute(182, "brinorex-blazor");
                        __builder.SetKey(i);
                        // Error blocks use a non-dismissable, selectable error bar that carries
                        // its own copy button for the error text.
                        __builder.OpenComponent<SxMessageBar>(183);
                        __builder.AddComponentParameter(184, "Intent", MessageIntent.Error);
                        __builder.AddComponentParameter(185, "IsDismissable", false);
                        __builder.AddComponentParameter(186, "TextSelection", SxTextSelection.Selectable);
                        __builder.AddAttribute(187, "ChildContent", (RenderFragment)((__builder2) =>
                        {
                            __builder2.OpenElement(188, "span");
                            __builder2.AddAttribute(189, "class", "sx-agent-run__messagebar-text");
                            __builder2.AddAttribute(190, "brinorex-blazor");
                            __builder2.AddContent(191, block.Text);
                            __builder2.CloseElement();
                            __builder2.AddMarkupContent(192, "\n                                ");
                            __builder2.AddContent(193, RenderCopyButton(block.Text, CopyKey(block), "sx-agent-run__messagebar-copy"));
                        }));
                        __builder.CloseComponent();
                        __builder.CloseElement();
                        break;
                    // Status blocks come only from turn-cancelled events, and their Text is always
                    // CancelledStatusText.
                    case BlockKind.Status:
                        __builder.OpenElement(194, "div");
                        __builder.AddAttribute(195, "class", "sx-agent-run__status-line");
                        __builder.AddAttribute(196, "brinorex-blazor");
                        __builder.SetKey(i);
                        __builder.OpenComponent<SxMessageBar>(197);
                        __builder.AddComponentParameter(198, "Intent", MessageIntent.Warning);
                        __builder.AddComponentParameter(199, "IsDismissable", false);
                        __builder.AddComponentParameter(200, "TextSelection", SxTextSelection.Selectable);
                        __builder.AddAttribute(201, "ChildContent", (RenderFragment)((__builder2) =>
                        {
                            __builder2.OpenElement(202, "span");
                            __builder2.AddAttribute(203, "class", "sx-agent-run__messagebar-text");
                            __builder2.AddAttribute(204, "brinorex-blazor");
                            __builder2.AddContent(205, block.Text);
                            __builder2.CloseElement();
                            __builder2.AddMarkupContent(206, "\n                                ");
                            __builder2.AddContent(207, RenderCopyButton(block.Text, CopyKey(block), "sx-agent-run__messagebar-copy"));
                        }));
                        __builder.CloseComponent();
                        __builder.CloseElement();
                        break;
                }
            }

            if (AfterStream is not null)
            {
                __builder.OpenElement(208, "div");
                __builder.AddAttribute(209, "class", "sx-agent-run__after-stream");
                __builder.AddAttribute(210, "brinorex-blazor");
                __builder.AddContent(211, AfterStream);
                __builder.CloseElement();
            }

            if (IsRunning)
            {
                __builder.OpenElement(212, "div");
                __builder.AddAttribute(213, "class", "sx-agent-run__running");
                // aria-live polite lets assistive technology announce the running text when it
                // appears.
                __builder.AddAttribute(214, "aria-live", "polite");
                __builder.AddAttribute(215, "brinorex-blazor");
                __builder.AddMarkupContent(216, "<span class=\"sx-agent-run__running-dot\" brinorex-blazor></span>\n                    ");
                __builder.OpenElement(217, "span");
                __builder.AddAttribute(218, "brinorex-blazor");
                __builder.AddContent(219, RunningText ?? L["AgentRunView.Running"]);
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }
        // Placed outside the stream div so it follows the stream. It is skipped while running, so
        // a Status that is set early never shows mid-run.
        if (Status is BrinoRexAgentRunStatus status && !IsRunning && ShouldRenderStatusFooter(status))
        {
            __builder.OpenElement(220, "div");
            __builder.AddAttribute(221, "class", "sx-agent-run__footer");
            __builder.AddAttribute(222, "brinorex-blazor");
            __builder.OpenComponent<SxMessageBar>(223);
            __builder.AddComponentParameter(224, "Intent", StatusIntent(status));
            __builder.AddComponentParameter(225, "IsDismissable", false);
            __builder.AddComponentParameter(226, "TextSelection", SxTextSelection.Selectable);
            __builder.AddAttribute(227, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.AddContent(228, StatusText(status));
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    private string GetWrapperClass()
    {
        return CombineClass("sx-agent-run");
    }

    private static string? ToJson(JsonObject? value)
    {
        // Null arguments give null. Otherwise the object is serialized with the relaxed encoder.
        return value?.ToJsonString(ArgsJson);
    }

    /// <summary>
    /// For example, an Assistant block that is last while IsRunning passes sx-agent-run__message,
    /// sx-agent-run__message--last and sx-agent-run__message--assistant to CombineClass. A null or
    /// unknown role is styled as assistant.
    /// </summary>
    private string MessageClass(bool isLast, BrinoRexAgentRole? role)
    {
        string? activeClass = isLast && IsRunning ? "sx-agent-run__message--last" : null;
        string roleClass = role switch
        {
            BrinoRexAgentRole.User => "sx-agent-run__message--user",
            BrinoRexAgentRole.Assistant => "sx-agent-run__message--assistant",
            BrinoRexAgentRole.System => "sx-agent-run__message--system",
            BrinoRexAgentRole.Tool => "sx-agent-run__message--tool",
            _ => "sx-agent-run__message--assistant",
        };
        return CombineClass("sx-agent-run__message", activeClass, roleClass);
    }

    private static string ToolClass(string? status)
    {
        // The status is appended raw. BuildBlocks sets only "started", "completed" or "failed",
        // and a null status falls back to "started".
        return "sx-agent-run__event sx-agent-run__tool sx-agent-run__tool--" + (status ?? "started");
    }

    private static string ToolStatusIcon(string? status)
    {
        // Every value other than completed or failed, including started and null, shows the
        // spinner.
        return status switch
        {
            "completed" => "circle-check",
            "failed" => "circle-exclamation",
            _ => "spinner",
        };
    }

    private static string ToolStatusIconClass(string? status)
    {
        return "sx-agent-run__tool-status-icon sx-agent-run__tool-status-icon--" + (status ?? "started");
    }

    private string ToolStatusText(string? status)
    {
        // Uses the same fallback as ToolStatusIcon, so an unknown status reads as running.
        return status switch
        {
            "completed" => L["AgentRunView.ToolStatus.Completed"],
            "failed" => L["AgentRunView.ToolStatus.Failed"],
            _ => L["AgentRunView.ToolStatus.Running"],
        };
    }

    private static string PermissionClass(string? status)
    {
        // Statuses set by BuildBlocks are "requested", "approved" and "denied". A null status
        // falls back to requested.
        return "sx-agent-run__event sx-agent-run__permission sx-agent-run__permission--" + (status ?? "requested");
    }

    private static string PermissionIcon(string? status)
    {
        return status switch
        {
            "approved" => "circle-check",
            "denied" => "circle-xmark",
            _ => "triangle-exclamation",
        };
    }

    private static string PermissionIconClass(string? status)
    {
        return "sx-agent-run__permission-icon sx-agent-run__permission-icon--" + (status ?? "requested");
    }

    private string PermissionText(RunBlock block)
    {
        // All three strings receive the tool name and risk as format arguments, with null passed
        // as an empty string.
        return block.ToolStatus switch
        {
            "approved" => L["AgentRunView.PermissionAutoApproved", block.ToolName ?? string.Empty, block.Risk ?? string.Empty],
            "denied" => L["AgentRunView.PermissionDenied", block.ToolName ?? string.Empty, block.Risk ?? string.Empty],
            _ => L["AgentRunView.PermissionRequested", block.ToolName ?? string.Empty, block.Risk ?? string.Empty],
        };
    }

    private static MessageIntent StatusIntent(BrinoRexAgentRunStatus status)
    {
        // Only Failed maps to an error bar. Cancelled and Interrupted map to warning, and every
        // other status maps to info.
        return status switch
        {
            BrinoRexAgentRunStatus.Failed => MessageIntent.Error,
            BrinoRexAgentRunStatus.Cancelled => MessageIntent.Warning,
            BrinoRexAgentRunStatus.Interrupted => MessageIntent.Warning,
            _ => MessageIntent.Info,
        };
    }

    /// <summary>
    /// Completed, Failed and Running never get a footer, even though StatusText has strings for
    /// them. Interrupted always gets one. Cancelled gets one only when no cancelled Status block
    /// already shows the same text.
    /// </summary>
    private bool ShouldRenderStatusFooter(BrinoRexAgentRunStatus status)
    {
        if (status == BrinoRexAgentRunStatus.Interrupted)
        {
            return true;
        }

        // GetBlocks hits the cache here because BuildRenderTree called it earlier in the same
        // render with unchanged inputs.
        return status == BrinoRexAgentRunStatus.Cancelled
            && !GetBlocks().Any(block => block.Kind == BlockKind.Status
                && string.Equals(block.Text, CancelledStatusText, StringComparison.Ordinal));
    }

    private string StatusText(BrinoRexAgentRunStatus status)
    {
        return status switch
        {
            BrinoRexAgentRunStatus.Completed => L["AgentRunView.Footer.Completed"],
            BrinoRexAgentRunStatus.Failed => L["AgentRunView.Footer.Failed"],
            BrinoRexAgentRunStatus.Cancelled => CancelledStatusText,
            BrinoRexAgentRunStatus.Interrupted => L["AgentRunView.Footer.Interrupted"],
            BrinoRexAgentRunStatus.Running => L["AgentRunView.Footer.Running"],
            _ => status.ToString(),
        };
    }

    /// <summary>
    /// The cache state for GetBlocks. All four fields are written together so that they describe
    /// the same build.
    /// </summary>
    private List<RunBlock>? _cachedBlocks;
    private IReadOnlyList<BrinoRexAgentEvent>? _cachedEvents;
    /// <summary>
    /// -1 can never equal a real count, so the first call always builds.
    /// </summary>
    private int _cachedEventCount = -1;
    private string? _cachedHiddenMessageTurnKey;
    /// <summary>
    /// Holds at most one pending copy-feedback reset. It is replaced on every copy and cancelled on
    /// dispose.
    /// </summary>
    private CancellationTokenSource? _copyResetCts;
    /// <summary>
    /// The CopyKey of the block whose copy button shows the copied state, or null when no button
    /// does.
    /// </summary>
    private string? _copiedKey;

    /// <summary>
    /// Returns the blocks from the previous call when the same list instance, the same count and
    /// the same hidden-turn key are seen. Otherwise it rebuilds everything from the start of
    /// Events.
    /// </summary>
    private List<RunBlock> GetBlocks()
    {
        // A null Events counts as zero, which matches the empty list that BuildBlocks returns for
        // it.
        int eventCount = Events?.Count ?? 0;
        string hiddenMessageTurnKey = HiddenMessageTurnKey();
        if (ReferenceEquals(Events, _cachedEvents)
            && eventCount == _cachedEventCount
            && string.Equals(hiddenMessageTurnKey, _cachedHiddenMessageTurnKey, StringComparison.Ordinal)
            && _cachedBlocks is not null)
        {
            return _cachedBlocks;
        }

        _cachedEvents = Events;
        _cachedEventCount = eventCount;
        _cachedHiddenMessageTurnKey = hiddenMessageTurnKey;
        _cachedBlocks = BuildBlocks();
        return _cachedBlocks;
    }

    /// <summary>
    /// Builds an order-independent key by sorting the ids ordinally and joining them with the 0x1F
    /// unit separator. For example, {"b","a"} and {"a","b"} both give "a" + 0x1F + "b". Null and
    /// empty sets give the same key.
    /// </summary>
    private string HiddenMessageTurnKey()
    {
        if (HiddenMessageTurnIds is null || HiddenMessageTurnIds.Count <= 0)
        {
            return string.Empty;
        }

        return string.Join('\x1f', HiddenMessageTurnIds.OrderBy(id => id, StringComparer.Ordinal));
    }

    private bool IsHiddenMessageTurn(string? turnId)
    {
        // Null or blank turn ids are never treated as hidden, even if the set contains such a
        // value.
        return !string.IsNullOrWhiteSpace(turnId) && HiddenMessageTurnIds?.Contains(turnId) == true;
    }

    /// <summary>
    /// A single pass over Events. Blocks are added in event order, but some are changed after they
    /// are added, so a block's final state depends on later events.
    /// </summary>
    private List<RunBlock> BuildBlocks()
    {
        List<RunBlock> blocks = [];
        if (Events is null)
        {
            return blocks;
        }

        // The block that incoming deltas append to. Every event other than a delta of the same
        // kind resets or replaces it, so a later delta starts a new block.
        RunBlock? current = null;
        // Maps a call id to its tool block, so a result or failure can update the block that was
        // created when the call started.
        Dictionary<string, RunBlock> tools = new(StringComparer.Ordinal);
        // Maps a tool name to the permission blocks still awaiting an outcome, oldest first.
        Dictionary<string, Queue<RunBlock>> permissionIndex = new(StringComparer.Ordinal);

        foreach (BrinoRexAgentEvent value in Events)
        {
            switch (value)
            {
                case BrinoRexAgentReasoningDeltaEvent reasoning:
                    // With a null current, current?.Kind is null, the pattern fails, and a new
                    // reasoning block starts.
                    if (current?.Kind is BlockKind.Reasoning)
                    {
                        current.Text += reasoning.Delta;
                    }
                    else
                    {
                        // The timestamp comes from the first delta. Later deltas only extend the
                        // text.
                        current = new RunBlock { Kind = BlockKind.Reasoning, Text = reasoning.Delta, Timestamp = reasoning.Timestamp };
                        blocks.Add(current);
                    }
                    break;
                case BrinoRexAgentTextDeltaEvent textDelta:
                    // Hidden deltas are dropped without touching current, so visible text on
                    // either side of them can still merge into one block.
                    if (IsHiddenMessageTurn(textDelta.TurnId))
                    {
                        break;
                    }

                    // TurnId is not compared here. Consecutive text deltas join the current
                    // message even when their turn ids differ, until another event resets current.
                    if (current is not null && current.Kind is BlockKind.Message)
                    {
                        current.Text += textDelta.Delta;
                    }
                    else
                    {
                        // Streamed text is labelled Assistant from the start. The completion event
                        // below fills Role only when it is missing, so this role is kept.
                        current = new RunBlock
                        {
                            Kind = BlockKind.Message,
                            Text = textDelta.Delta,
                            Role = BrinoRexAgentRole.Assistant,
                            TurnId = textDelta.TurnId,
                            Timestamp = textDelta.Timestamp,
                        };
                        blocks.Add(current);
                    }
                    break;
                case BrinoRexAgentMessageCompletedEvent messageCompleted:
                    // A hidden completion drops a streamed block of the same turn if one is
                    // current, and then ends the run.
                    if (IsHiddenMessageTurn(messageCompleted.TurnId))
                    {
                        if (current is not null
                            && current.Kind is BlockKind.Message
                            && string.Equals(current.TurnId, messageCompleted.TurnId, StringComparison.Ordinal))
                        {
                            blocks.Remove(current);
                        }

                        current = null;
                        break;
                    }

                    // Completion of a streamed message keeps the streamed text unless it is empty.
                    // For example, deltas "Hel" and "lo" followed by content "Hello!" keep
                    // "Hello". The ??= assignments fill only missing fields.
                    if (current is not null && current.Kind is BlockKind.Message)
                    {
                        if (string.IsNullOrEmpty(current.Text))
                        {
                            current.Text = messageCompleted.Message.Content;
                        }

                        current.Role ??= messageCompleted.Message.Role;
                        current.TurnId ??= messageCompleted.TurnId;
                        current.Timestamp ??= messageCompleted.Timestamp;
                    }
                    else
                    {
                        // A completion with no streamed block becomes a whole message, carrying
                        // the role from the message itself.
                        blocks.Add(new RunBlock
                        {
                            Kind = BlockKind.Message,
                            Text = messageCompleted.Message.Content,
                            Role = messageCompleted.Message.Role,
                            TurnId = messageCompleted.TurnId,
                            Timestamp = messageCompleted.Timestamp,
                        });
                    }
                    // Ends the run, so the next text delta starts a fresh message block instead of
                    // appending to this one.
                    current = null;
                    break;
                case BrinoRexAgentToolCallStartedEvent toolStarted:
                    current = null;
                    RunBlock tool = new()
                    {
                        Kind = BlockKind.Tool,
                        ToolName = toolStarted.ToolCall.ToolName,
                        CallId = toolStarted.ToolCall.Id,
                        Args = ToJson(toolStarted.ToolCall.Arguments),
                        ToolStatus = "started",
                        Timestamp = toolStarted.Timestamp,
                    };
                    blocks.Add(tool);
                    // The indexer overwrites an earlier start with the same call id. Later results
                    // then update the newer block, and both blocks stay in the list.
                    tools[toolStarted.ToolCall.Id] = tool;
                    break;
                case BrinoRexAgentToolCallCompletedEvent toolCompleted:
                    current = null;
                    string completedStatus = toolCompleted.Result.Succeeded ? "completed" : "failed";
                    // A result summary wins. Without one, the error text is passed through
                    // FriendlyErrorMessage, which can also yield null.
                    string? completedSummary = toolCompleted.Result.Summary ?? FriendlyErrorMessage(toolCompleted.Result.Error);
                    if (tools.TryGetValue(toolCompleted.Result.ToolCallId, out RunBlock? startedTool))
                    {
                        startedTool.ToolStatus = completedStatus;
                        startedTool.Summary = completedSummary;
                        // ??= keeps the start time when the start event had one, so the block
                        // stays dated when the call began.
                        startedTool.Timestamp ??= toolCompleted.Timestamp;
                    }
                    else
                    {
                        // A result with no matching start still appears, as a standalone tool
                        // block with no arguments.
                        blocks.Add(new RunBlock
                        {
                            Kind = BlockKind.Tool,
                            ToolName = toolCompleted.Result.ToolName,
                            CallId = toolCompleted.Result.ToolCallId,
                            ToolStatus = completedStatus,
                            Summary = completedSummary,
                            Timestamp = toolCompleted.Timestamp,
                        });
                    }
                    // Permissions are matched by tool name, not call id: the oldest pending
                    // request for that name is settled. Only the error code "PermissionDenied"
                    // means denied, so any other result, including a failed one, marks the request
                    // approved.
                    MarkPermissionForTool(permissionIndex, toolCompleted.Result.ToolName, IsPermissionDenied(toolCompleted.Result.ErrorCode) ? "denied" : "approved");
                    break;
                case BrinoRexAgentToolCallFailedEvent toolFailed:
                    current = null;
                    if (tools.TryGetValue(toolFailed.ToolCallId, out RunBlock? failedTool))
                    {
                        failedTool.ToolStatus = "failed";
                        failedTool.Summary = FriendlyErrorMessage(toolFailed.Error.Message);
                        failedTool.Timestamp ??= toolFailed.Timestamp;
                    }
                    else
                    {
                        blocks.Add(new RunBlock
                        {
                            Kind = BlockKind.Tool,
                            ToolName = toolFailed.ToolName,
                            CallId = toolFailed.ToolCallId,
                            ToolStatus = "failed",
                            Summary = FriendlyErrorMessage(toolFailed.Error.Message),
                            Timestamp = toolFailed.Timestamp,
                        });
                    }
                    // Failure events settle the oldest pending permission for the tool name the
                    // same way, using the error code on the error object.
                    MarkPermissionForTool(permissionIndex, toolFailed.ToolName, IsPermissionDenied(toolFailed.Error.Code) ? "denied" : "approved");
                    break;
                case BrinoRexAgentPermissionRequestedEvent permissionRequested:
                    current = null;
                    RunBlock permission = new()
                    {
                        Kind = BlockKind.Permission,
                        ToolName = permissionRequested.Request.ToolName,
                        Text = permissionRequested.Request.Title,
                        Risk = permissionRequested.Request.RiskLevel.ToString(),
                        ToolStatus = "requested",
                        Timestamp = permissionRequested.Timestamp,
                    };
                    blocks.Add(permission);
                    // Requests with a blank tool name are never queued, so they stay "requested"
                    // forever.
                    EnqueuePermission(permissionIndex, permission);
                    break;
                case BrinoRexAgentAppActivityEvent activity:
                    current = null;
                    blocks.Add(new RunBlock
                    {
                        Kind = IsCompactionActivity(activity) ? BlockKind.Compaction : BlockKind.AppActivity,
                        Category = activity.Category,
                        Text = activity.Summary,
                        Summary = activity.Detail,
                        Timestamp = activity.Timestamp,
                    });
                    break;
                case BrinoRexAgentTurnFailedEvent failed:
                    current = null;
                    blocks.Add(new RunBlock { Kind = BlockKind.Error, Text = FriendlyErrorMessage(failed.Error.Message), Timestamp = failed.Timestamp });
                    break;
                case BrinoRexAgentTurnCancelledEvent cancelled:
                    current = null;
                    // Uses the same localized string as the Cancelled footer, which lets
                    // ShouldRenderStatusFooter spot a duplicate.
                    blocks.Add(new RunBlock { Kind = BlockKind.Status, Text = CancelledStatusText, Timestamp = cancelled.Timestamp });
                    break;
            }
        }

        return blocks;
    }

    /// <summary>
    /// Appends to the queue for the tool name, creating the queue on first use.
    /// </summary>
    private static void EnqueuePermission(Dictionary<string, Queue<RunBlock>> permissionIndex, RunBlock permission)
    {
        if (string.IsNullOrWhiteSpace(permission.ToolName))
        {
            return;
        }

        if (!permissionIndex.TryGetValue(permission.ToolName, out Queue<RunBlock>? queue))
        {
            queue = [];
            permissionIndex[permission.ToolName] = queue;
        }

        queue.Enqueue(permission);
    }

    /// <summary>
    /// Dequeues the oldest pending request for the tool name and sets its status. For example,
    /// after two "shell" requests, the first result settles the first request and the second result
    /// settles the second. Emptied queues are removed, and a result with no pending request changes
    /// nothing.
    /// </summary>
    private static void MarkPermissionForTool(Dictionary<string, Queue<RunBlock>> permissionIndex, string? toolName, string status)
    {
        if (string.IsNullOrWhiteSpace(toolName) || !permissionIndex.TryGetValue(toolName, out Queue<RunBlock>? queue) || queue.Count == 0)
        {
            return;
        }

        RunBlock permission = queue.Dequeue();
        permission.ToolStatus = status;
        if (queue.Count == 0)
        {
            permissionIndex.Remove(toolName);
        }
    }

    private static bool IsPermissionDenied(string? errorCode)
    {
        // Exact, case-sensitive match. A null code is never a denial.
        return string.Equals(errorCode, "PermissionDenied", StringComparison.Ordinal);
    }

    private static bool IsCompactionActivity(BrinoRexAgentAppActivityEvent activity)
    {
        // Case-insensitive, so "Compaction" and "COMPACTION" also count.
        return string.Equals(activity.Category, "compaction", StringComparison.OrdinalIgnoreCase);
    }

    private string MessageRoleText(BrinoRexAgentRole? role)
    {
        // A null or unknown role is labelled as the agent, matching the assistant styling in
        // MessageClass.
        return role switch
        {
            BrinoRexAgentRole.User => L["AgentRunView.Role.User"],
            BrinoRexAgentRole.Assistant => L["AgentRunView.Role.Agent"],
            BrinoRexAgentRole.System => L["AgentRunView.Role.System"],
            BrinoRexAgentRole.Tool => L["AgentRunView.Role.Tool"],
            _ => L["AgentRunView.Role.Agent"],
        };
    }

    private static bool ShouldRenderRole(BrinoRexAgentRole? role)
    {
        // A null role is not User, so messages without a role still get a header.
        return role != BrinoRexAgentRole.User;
    }

    private bool ShouldRenderMessageMeta(RunBlock block, bool isLast)
    {
        // Shows the meta row when there is a time to display or a copy button to offer.
        return block.Timestamp is not null || CanCopyMessage(block, isLast);
    }

    /// <summary>
    /// Copy is offered only for User or Assistant messages with non-blank display text. It is
    /// withheld from the last block while running, because that text may still grow. For example, a
    /// streaming assistant reply gets its copy button once IsRunning turns false.
    /// </summary>
    private bool CanCopyMessage(RunBlock block, bool isLast)
    {
        return !string.IsNullOrWhiteSpace(MessageTextForDisplay(block))
            && block.Role is BrinoRexAgentRole.User or BrinoRexAgentRole.Assistant
            && !(IsRunning && isLast);
    }

    private string MessageTextForDisplay(RunBlock block)
    {
        // The text passes through unchanged unless it looks like raw tool-call markup. In that
        // case a localized notice is shown and copied instead.
        if (!LooksLikeTextualToolCall(block.Text))
        {
            return block.Text!;
        }

        return L["AgentRunView.Error.TextualToolCall"];
    }

    private static bool LooksLikeTextualToolCall(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Only leading whitespace is ignored, and the markup must both open the text and contain a
        // closing tag. For example, "  <tool_call>{}</tool_call>" matches, while "See
        // <tool_call></tool_call>" does not, because it does not start with the tag.
        string trimmed = text.TrimStart();
        return trimmed.StartsWith("<tool_call", StringComparison.OrdinalIgnoreCase)
            && trimmed.Contains("</tool_call>", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns a fragment whose sequence numbers are local to the fragment. It draws nothing when
    /// the block has no timestamp.
    /// </summary>
    private RenderFragment RenderMessageTime(RunBlock block)
    {
        return builder =>
        {
            if (block.Timestamp is not DateTimeOffset timestamp)
            {
                return;
            }

            builder.OpenComponent<SxFriendlyTime>(0);
            builder.AddAttribute(1, "Value", timestamp);
            builder.AddAttribute(2, "RefreshAllOnClick", false);
            builder.AddAttribute(3, "Class", "sx-agent-run__time");
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// The check runs again when the fragment renders, so the button disappears when the block
    /// becomes the running last block.
    /// </summary>
    private RenderFragment RenderCopyButton(RunBlock block, bool isLast)
    {
        return builder =>
        {
            if (!CanCopyMessage(block, isLast))
            {
                return;
            }

            RenderCopyButton(MessageTextForDisplay(block), CopyKey(block), "sx-agent-run__message-copy")(builder);
        };
    }

    /// <summary>
    /// The shared button for all copy targets. It is skipped for blank text, and it shows a check
    /// icon and the copied label while _copiedKey equals copyKey.
    /// </summary>
    private RenderFragment RenderCopyButton(string? text, string copyKey, string buttonClass)
    {
        return builder =>
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            bool copied = string.Equals(_copiedKey, copyKey, StringComparison.Ordinal);
            string actionText = copied ? L["Common.Copied"] : L["AgentRunView.CopyMessage"];

            builder.OpenComponent<SxButton>(0);
            builder.AddAttribute(1, "Appearance", ButtonAppearance.Stealth);
            builder.AddAttribute(2, "Shape", ButtonShape.Circular);
            builder.AddAttribute(3, "Size", ControlSize.XSmall);
            builder.AddAttribute(4, "IconStart", copied ? "check" : "copy");
            builder.AddAttribute(5, "IconOnly", true);
            builder.AddAttribute(6, "AriaLabel", actionText);
            builder.AddAttribute(7, "Title", actionText);
            builder.AddAttribute(8, "Class", copied
                ? $"{buttonClass} sx-agent-run__copy-button sx-agent-run__copy-button--copied"
                : $"{buttonClass} sx-agent-run__copy-button");
            builder.AddAttribute(9, "StopPropagation", true);
            // The lambda captures the text and key from this render, so a click copies what was
            // displayed when the button was last rendered.
            builder.AddAttribute(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyTextAsync(text, copyKey)));
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// Joins the trimmed arguments and summary with a blank line between them. For example, args
    /// "{}" and summary "done" give "{}", two newlines, then "done". Returns null when both are
    /// blank.
    /// </summary>
    private static string? ToolCopyText(RunBlock block)
    {
        List<string> parts = [];
        if (!string.IsNullOrWhiteSpace(block.Args))
        {
            parts.Add(block.Args.Trim());
        }

        if (!string.IsNullOrWhiteSpace(block.Summary))
        {
            parts.Add(block.Summary.Trim());
        }

        return parts.Count == 0
            ? null
            : string.Join(Environment.NewLine + Environment.NewLine, parts);
    }

    /// <summary>
    /// Returns at once. The clipboard write and the feedback reset run without being awaited, so
    /// the click handler never waits on the browser.
    /// </summary>
    private Task CopyTextAsync(string? text, string copyKey)
    {
        string? normalized = text?.Trim();
        if (string.IsNullOrEmpty(normalized))
        {
            return Task.CompletedTask;
        }

        // The previous reset is cancelled before a new one starts, so an earlier timer cannot
        // clear the mark for this newer copy.
        _copyResetCts?.Cancel();
        _copyResetCts?.Dispose();
        _copyResetCts = new CancellationTokenSource();

        _copiedKey = copyKey;
        // Re-renders right away so the clicked button switches to its copied look before the
        // clipboard call finishes.
        StateHasChanged();
        _ = ResetCopyFeedbackAsync(_copyResetCts.Token);
        _ = CopyToClipboardAsync(normalized);
        return Task.CompletedTask;
    }

    private async Task CopyToClipboardAsync(string message)
    {
        try
        {
            // Any exception from the call is caught and dropped. The copied look set earlier stays
            // in place whatever the outcome.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", message);
        }
        catch
        {
        }
    }

    private async Task ResetCopyFeedbackAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The copied look lasts 1400 milliseconds unless another copy or Dispose cancels the
            // wait.
            await Task.Delay(1400, cancellationToken);
            if (!cancellationToken.IsCancellationRequested)
            {
                _copiedKey = null;
                // InvokeAsync runs StateHasChanged through the component's dispatcher, because
                // this continuation runs after the delay rather than inside a render event.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static string CopyKey(RunBlock block)
    {
        // Joins the kind, role, turn id, call id, tool name, the round-trip timestamp and the text
        // with 0x1F, using empty strings for nulls. Because the text is included, a block whose
        // text grows gets a new key and loses its copied look.
        return string.Join(
            '\x1f',
            block.Kind.ToString(),
            block.Role?.ToString() ?? string.Empty,
            block.TurnId ?? string.Empty,
            block.CallId ?? string.Empty,
            block.ToolName ?? string.Empty,
            block.Timestamp?.ToString("O", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            block.Text ?? string.Empty) ;
    }

    public void Dispose()
    {
        // Cancels any pending reset so it does not re-render the component after disposal.
        _copyResetCts?.Cancel();
        _copyResetCts?.Dispose();
    }

    private static string MessageRoleIcon(BrinoRexAgentRole? role)
    {
        // User is not mapped because user messages never render a role header. Assistant, null and
        // unknown roles all get the robot icon.
        return role switch
        {
            BrinoRexAgentRole.System => "gear",
            BrinoRexAgentRole.Tool => "wrench",
            _ => "robot",
        };
    }

    private static string CompactPreview(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        string normalized = text.ReplaceLineEndings(" ").Trim();
        // Line breaks become spaces before truncation. For example, a 100-character text yields
        // its first 72 characters plus "...", 75 characters in total.
        return normalized.Length > 72 ? normalized[..72] + "..." : normalized;
    }

    private string FriendlyErrorMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            // Null, empty or whitespace input is returned unchanged, so a null message stays null.
            return message!;
        }

        string normalized = message.ReplaceLineEndings(" ").Trim();
        // Timeout patterns are checked first. A message that mentions both "timed out" and
        // TaskCanceledException therefore maps to the timeout text.
        if (normalized.Contains("HttpClient.Timeout", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("request was canceled due to the configured", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("timed out", StringComparison.OrdinalIgnoreCase))
        {
            return L["AgentRunView.Error.Timeout"];
        }

        if (normalized.Contains("OperationCanceledException", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("TaskCanceledException", StringComparison.OrdinalIgnoreCase))
        {
            return L["AgentRunView.Error.Stopped"];
        }

        // An unmatched message is returned in its original form, keeping its line breaks. The
        // normalized copy is used only for matching.
        return message;
    }

    /// <summary>
    /// A mutable display record that BuildBlocks keeps changing after adding it: delta text is
    /// appended, tool status, summary and timestamp are updated, and permission status is settled.
    /// </summary>
    private sealed class RunBlock
    {
        public BlockKind Kind { get; set; }

        /// <summary>
        /// The meaning depends on Kind: message or reasoning text, the permission title, the
        /// activity summary, or the error or status text.
        /// </summary>
        public string? Text { get; set; }

        public string? ToolName { get; set; }

        public string? CallId { get; set; }

        public string? Args { get; set; }

        /// <summary>
        /// Used by both tool blocks ("started", "completed", "failed") and permission blocks
        /// ("requested", "approved", "denied").
        /// </summary>
        public string? ToolStatus { get; set; }

        /// <summary>
        /// For tool blocks, this is the result summary or the friendly error. For activity blocks,
        /// it is the activity detail.
        /// </summary>
        public string? Summary { get; set; }

        public string? Risk { get; set; }

        public string? Category { get; set; }

        public BrinoRexAgentRole? Role { get; set; }

        public string? TurnId { get; set; }

        public DateTimeOffset? Timestamp { get; set; }
    }

    /// <summary>
    /// Names are written into CopyKey via ToString, so renaming a member changes the copy keys.
    /// </summary>
    private enum BlockKind
    {
        Reasoning,
        Message,
        Tool,
        Permission,
        AppActivity,
        Compaction,
        Error,
        Status,
    }
}

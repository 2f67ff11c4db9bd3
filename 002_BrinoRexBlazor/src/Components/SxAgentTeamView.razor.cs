/*
 * Renders a sub-agent run tree and a team orchestration timeline for one parent run, using a view
 * model that a model host creates and hands back to the render code. BuildRenderTree only wraps
 * everything in the host; the host calls CreateModel to build the model and renders BuildTeam with
 * it as child content. BuildTeam shows one of three states: a notice when there is no
 * orchestrator, a not-found caption when the tree has no root, or the tree plus the timeline.
 * RenderNode draws the tree by recursing from the root, and each node's toggle calls back into the
 * model. Small static and localized helpers turn run statuses and timeline phases into labels, tag
 * appearances, colors and detail text.
 */
namespace BrinoRex.Blazor.Components;

using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Abstractions;
using BrinoRex.Blazor.Presentation;

/// <summary>
/// Renders the expandable team/sub-agent replay for an agent run: a per-subagent tree with a
/// drill-down <see cref="SxAgentRunView"/> per node plus a team orchestration
/// <see cref="SxTimeline"/>. Give it the parent agent run's id; the component creates its own
/// per-host <see cref="SxAgentTeamViewModel"/> through <see cref="SxModelHost{TModel}"/>, keyed
/// by the parent run id.
/// </summary>
public class SxAgentTeamView : LocalizedComponentBase
{
    /// <summary>
    /// Added with no value to every element and component wrapper, so each rendered element carries
    /// this bare attribute for scoped styling.
    /// </summary>
    private const string CssScope = "brinorex-blazor";

    /// <summary>Gets or sets the parent agent run whose sub-agent tree this renders (required).</summary>
    [Parameter, EditorRequired] public string? ParentRunId { get; set; }

    /// <summary>Gets or sets whether node drill-down replays show reasoning. Defaults to true.</summary>
    [Parameter] public bool ShowReasoning { get; set; } = true;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals tied to each source position. Blazor's diff matches
        // frames by these numbers, so they must stay constant for a given call site and must not
        // be computed at run time.
        builder.OpenComponent<SxModelHost<SxAgentTeamViewModel>>(0);
        // Builds the host's model key from the parent run id, for example "r1" gives
        // "agent-team-view:r1". A null ParentRunId gives "agent-team-view:(none)", so every such
        // instance produces the same key.
        builder.AddComponentParameter(1, "ModelKey", "agent-team-view:" + (ParentRunId ?? "(none)"));
        // CreateModel reads ParentRunId when the host invokes the factory, not when this delegate
        // is built.
        builder.AddComponentParameter(2, "ModelFactory", new Func<IServiceProvider, SxAgentTeamViewModel>(CreateModel));
        // The host passes its model into this RenderFragment<T>, and BuildTeam renders the whole
        // section from that model.
        builder.AddAttribute(3, "ChildContent", (RenderFragment<SxAgentTeamViewModel>)(model => teamBuilder => BuildTeam(teamBuilder, model)));
        builder.CloseComponent();
    }

    /// <summary>Renders the team section for the hosted model.</summary>
    private void BuildTeam(RenderTreeBuilder builder, SxAgentTeamViewModel model)
    {
        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "class", "sx-agent-team");
        builder.AddAttribute(6, "aria-label", L["AgentTeam.Title"]);
        builder.AddAttribute(7, CssScope);
        // Without an orchestrator, only the unavailable notice is rendered; the tree and timeline
        // sections are skipped entirely.
        if (!model.HasOrchestrator)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "sx-agent-team__notice");
            builder.AddAttribute(10, CssScope);
            builder.OpenComponent<SxTypography>(11);
            builder.AddComponentParameter(12, "Variant", TypographyVariant.Caption);
            builder.AddAttribute(13, "ChildContent", TextFragment(L["AgentTeam.Unavailable"]));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            SxAgentTeamViewModel.TeamRunNodeVm? root = model.Root;
            // There is an orchestrator but no root node for the parent run, so the not-found
            // caption replaces both the tree and the timeline.
            if (root is null)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "sx-agent-team__empty");
                builder.AddAttribute(17, CssScope);
                builder.OpenComponent<SxTypography>(18);
                builder.AddComponentParameter(19, "Variant", TypographyVariant.Caption);
                builder.AddAttribute(20, "ChildContent", TextFragment(L["AgentTeam.NotFound"]));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(22, "section");
                builder.AddAttribute(23, "class", "sx-agent-team__tree-section");
                builder.AddAttribute(24, "aria-label", L["AgentTeam.TreeTitle"]);
                builder.AddAttribute(25, CssScope);

                builder.OpenElement(26, "header");
                builder.AddAttribute(27, "class", "sx-agent-team__header");
                builder.AddAttribute(28, CssScope);
                builder.OpenComponent<SxTypography>(29);
                builder.AddComponentParameter(30, "Variant", TypographyVariant.Title);
                builder.AddComponentParameter(31, "Class", "sx-agent-team__heading");
                builder.AddAttribute(32, "ChildContent", TextFragment(L["AgentTeam.TreeTitle"]));
                builder.CloseComponent();
                // The live tag sits next to the tree heading and appears only while the model
                // reports the team run as live.
                if (model.IsLive)
                {
                    builder.OpenComponent<SxTag>(34);
                    builder.AddComponentParameter(35, "Appearance", TagAppearance.Brand);
                    builder.AddComponentParameter(36, "Shape", TagShape.Square);
                    builder.AddAttribute(37, "ChildContent", TextFragment(L["AgentTeam.Live"]));
                    builder.CloseComponent();
                }
                builder.CloseElement();
                // Emits a newline text node between the header and the list, the same whitespace
                // that markup would produce between the two elements.
                builder.AddMarkupContent(39, "\n");

                builder.OpenElement(40, "ul");
                builder.AddAttribute(41, "class", "sx-agent-team__tree");
                builder.AddAttribute(42, "role", "tree");
                builder.AddAttribute(43, "aria-label", L["AgentTeam.TreeTitle"]);
                builder.AddAttribute(44, CssScope);
                // RenderNode returns a fragment for the root, which nests every descendant inside
                // this single tree list.
                builder.AddContent(45, RenderNode(model, root));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(46, "section");
                builder.AddAttribute(47, "class", "sx-agent-team__timeline-section");
                builder.AddAttribute(48, "aria-label", L["AgentTeam.TimelineTitle"]);
                builder.AddAttribute(49, CssScope);

                builder.OpenElement(50, "header");
                builder.AddAttribute(51, "class", "sx-agent-team__header");
                builder.AddAttribute(52, CssScope);
                builder.OpenComponent<SxTypography>(53);
                builder.AddComponentParameter(54, "Variant", TypographyVariant.Title);
                builder.AddComponentParameter(55, "Class", "sx-agent-team__heading");
                builder.AddAttribute(56, "ChildContent", TextFragment(L["AgentTeam.TimelineTitle"]));
                builder.CloseComponent();
                builder.CloseElement();

                // An empty timeline shows a caption instead of an SxTimeline with no items.
                if (model.Timeline.Count == 0)
                {
                    builder.OpenElement(58, "div");
                    builder.AddAttribute(59, "class", "sx-agent-team__empty");
                    builder.AddAttribute(60, CssScope);
                    builder.OpenComponent<SxTypography>(61);
                    builder.AddComponentParameter(62, "Variant", TypographyVariant.Caption);
                    builder.AddAttribute(63, "ChildContent", TextFragment(L["AgentTeam.TimelineEmpty"]));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenComponent<SxTimeline>(65);
                    builder.AddComponentParameter(66, "Class", "sx-agent-team__timeline");
                    // The lambda captures the model and walks model.Timeline each time the
                    // timeline renders its child content, so the items reflect the list at render
                    // time.
                    builder.AddAttribute(67, "ChildContent", (RenderFragment)(timelineBuilder =>
                    {
                        foreach (SxAgentTeamViewModel.TeamTimelineEntryVm entry in model.Timeline)
                        {
                            timelineBuilder.OpenComponent<SxTimelineItem>(68);
                            timelineBuilder.AddComponentParameter(69, "HeaderText", TimelineHeader(entry));
                            // Converts the timestamp to local time and formats it on a 24-hour
                            // clock with seconds, for example 14:05:09.
                            timelineBuilder.AddComponentParameter(70, "Time", entry.Timestamp.ToLocalTime().ToString("HH:mm:ss"));
                            timelineBuilder.AddComponentParameter(71, "Color", TimelineColor(entry));
                            timelineBuilder.AddAttribute(72, "ChildContent", (RenderFragment)(itemBuilder =>
                            {
                                string? detail = TimelineDetail(entry);
                                // A null or empty detail leaves the timeline item with no body.
                                if (detail is not null && detail.Length > 0)
                                {
                                    itemBuilder.OpenComponent<SxTypography>(73);
                                    itemBuilder.AddComponentParameter(74, "Variant", TypographyVariant.Caption);
                                    itemBuilder.AddComponentParameter(75, "Class", "sx-agent-team__timeline-detail");
                                    itemBuilder.AddAttribute(76, "ChildContent", TextFragment(detail));
                                    itemBuilder.CloseComponent();
                                }
                            }));
                            timelineBuilder.CloseComponent();
                        }
                    }));
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps a string as a RenderFragment, so text can be passed wherever a component expects
    /// ChildContent. AddContent renders the string as text, not as markup.
    /// </summary>
    private static RenderFragment TextFragment(string? text) => builder => builder.AddContent(0, text);

    private SxAgentTeamViewModel CreateModel(IServiceProvider services)
    {
        // ActivatorUtilities fills the model's constructor dependencies from the host's service
        // provider. The run id is set afterwards, so the constructor cannot depend on it.
        SxAgentTeamViewModel childModel = ActivatorUtilities.CreateInstance<SxAgentTeamViewModel>(services);
        childModel.TargetParentRunId = ParentRunId;
        return childModel;
    }

    /// <summary>Renders one node of the sub-agent tree, recursing over its children.</summary>
    private RenderFragment RenderNode(SxAgentTeamViewModel model, SxAgentTeamViewModel.TeamRunNodeVm node) => builder =>
    {
        BrinoRexAgentRun run = node.Run;
        string runId = run.RunId;
        bool expanded = model.IsExpanded(runId);
        // Shows the first name that is available: AgentName, then Name, then the run id itself. A
        // node therefore always has a label.
        string displayName = run.AgentName ?? run.Name ?? runId;

        builder.OpenElement(78, "li");
        builder.AddAttribute(79, "class", "sx-agent-team__node");
        builder.AddAttribute(80, "role", "treeitem");
        builder.AddAttribute(81, "aria-expanded", expanded ? "true" : "false");
        // The accessible label joins the name and the localized status, for example "Planner —
        // Running".
        builder.AddAttribute(82, "aria-label", displayName + " — " + StatusText(run.Status));
        builder.AddAttribute(83, CssScope);
        // Keys the list item by run id, so the diff matches each node to its element when siblings
        // are inserted or reordered, instead of matching them by position.
        builder.SetKey(runId);

        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "sx-agent-team__node-row");
        builder.AddAttribute(86, CssScope);

        builder.OpenComponent<SxButton>(87);
        builder.AddComponentParameter(88, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(89, "Size", ControlSize.Small);
        // The chevron points down when the node is expanded and right when it is collapsed,
        // following the same expanded flag as aria-expanded.
        builder.AddComponentParameter(90, "IconStart", expanded ? "chevron-down" : "chevron-right");
        builder.AddComponentParameter(91, "Class", "sx-agent-team__toggle");
        builder.AddComponentParameter(92, "AriaLabel", (expanded ? L["AgentTeam.Collapse"] : L["AgentTeam.Expand"]) + ": " + displayName);
        // Captures this node's runId and toggles it in the model. This component is the callback
        // receiver, so Blazor can re-render it after the returned task completes.
        builder.AddComponentParameter(93, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.ToggleNodeAsync(runId)));
        builder.CloseComponent();
        builder.AddMarkupContent(94, "\n");

        builder.OpenElement(95, "span");
        builder.AddAttribute(96, "class", "sx-agent-team__avatar");
        builder.AddAttribute(97, "aria-hidden", "true");
        builder.AddAttribute(98, CssScope);
        // A non-blank avatar emoji is rendered as text. Otherwise an icon is used: "users" at
        // depth 0 (the root) and "robot" for every deeper node.
        if (!string.IsNullOrWhiteSpace(node.AvatarEmoji))
        {
            builder.AddContent(99, node.AvatarEmoji);
        }
        else
        {
            builder.OpenComponent<SxIcon>(100);
            builder.AddComponentParameter(101, "Name", node.Depth == 0 ? "users" : "robot");
            builder.AddComponentParameter(102, "Size", IconSize.Size16);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(103, "\n");

        builder.OpenComponent<SxTypography>(104);
        builder.AddComponentParameter(105, "Variant", TypographyVariant.BodyStrong);
        builder.AddComponentParameter(106, "Class", "sx-agent-team__name");
        builder.AddAttribute(107, "ChildContent", TextFragment(displayName));
        builder.CloseComponent();
        builder.AddMarkupContent(109, "\n");

        builder.OpenComponent<SxTag>(110);
        builder.AddComponentParameter(111, "Appearance", StatusAppearance(run.Status));
        builder.AddComponentParameter(112, "Shape", TagShape.Square);
        builder.AddComponentParameter(113, "Class", "sx-agent-team__status");
        builder.AddAttribute(114, "ChildContent", TextFragment(StatusText(run.Status)));
        builder.CloseComponent();

        // The summary is the run's final-text preview, or its title when there is no preview. When
        // both are null or empty, the caption is omitted.
        string? summary = NodeSummary(model, node);
        if (summary is not null && summary.Length > 0)
        {
            builder.OpenComponent<SxTypography>(116);
            builder.AddComponentParameter(117, "Variant", TypographyVariant.Caption);
            builder.AddComponentParameter(118, "Class", "sx-agent-team__summary");
            builder.AddAttribute(119, "ChildContent", TextFragment(summary));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // The replay area exists only for expanded nodes, so collapsed nodes render no
        // SxAgentRunView at all.
        if (expanded)
        {
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "sx-agent-team__replay");
            builder.AddAttribute(123, CssScope);
            // The loading caption appears only while the node is loading and has no replay events
            // yet. Once events exist, they are shown even while loading continues.
            if (model.IsNodeLoading(runId) && model.GetReplay(runId).Count == 0)
            {
                builder.OpenElement(124, "div");
                builder.AddAttribute(125, "class", "sx-agent-team__loading");
                builder.AddAttribute(126, "aria-live", "polite");
                builder.AddAttribute(127, CssScope);
                builder.OpenComponent<SxTypography>(128);
                builder.AddComponentParameter(129, "Variant", TypographyVariant.Caption);
                builder.AddAttribute(130, "ChildContent", TextFragment(L["AgentTeam.Loading"]));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<SxAgentRunView>(132);
                builder.AddComponentParameter(133, "Events", model.GetReplay(runId));
                // An active run (Pending or Running) is passed as running with a null Status.
                // Otherwise the final status goes through, for example Failed gives IsRunning
                // false and Status Failed.
                builder.AddComponentParameter(134, "IsRunning", IsActive(run.Status));
                builder.AddComponentParameter(135, "Status", IsActive(run.Status) ? (BrinoRexAgentRunStatus?)null : run.Status);
                builder.AddComponentParameter(136, "ShowReasoning", ShowReasoning);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        // Children go into a nested list with role "group" inside this item, so the nesting of the
        // markup follows the depth of the tree.
        if (node.Children.Count > 0)
        {
            builder.OpenElement(137, "ul");
            builder.AddAttribute(138, "class", "sx-agent-team__children");
            builder.AddAttribute(139, "role", "group");
            builder.AddAttribute(140, CssScope);
            foreach (SxAgentTeamViewModel.TeamRunNodeVm child in node.Children)
            {
                // Each child gets its own RenderNode fragment. Sequence numbers can repeat across
                // the recursion because each fragment forms a separate frame region.
                builder.AddContent(141, RenderNode(model, child));
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>
    /// Pending and Running are the only statuses treated as in progress here; every other value
    /// counts as finished.
    /// </summary>
    private static bool IsActive(BrinoRexAgentRunStatus status)
        => status is BrinoRexAgentRunStatus.Pending or BrinoRexAgentRunStatus.Running;

    /// <summary>Gets a short text summary for a node: the final-text preview of the run,
    /// falling back to the run title.</summary>
    private static string? NodeSummary(SxAgentTeamViewModel model, SxAgentTeamViewModel.TeamRunNodeVm node)
        => model.GetFinalTextPreview(node.Run.RunId) ?? node.Run.Title;

    /// <summary>
    /// Maps statuses to tag appearances: active statuses use Brand, Completed uses Success, Failed
    /// uses Danger, and Cancelled or Interrupted use Warning. Any other value falls back to
    /// Neutral.
    /// </summary>
    private static TagAppearance StatusAppearance(BrinoRexAgentRunStatus status) => status switch
    {
        BrinoRexAgentRunStatus.Pending or BrinoRexAgentRunStatus.Running => TagAppearance.Brand,
        BrinoRexAgentRunStatus.Completed => TagAppearance.Success,
        BrinoRexAgentRunStatus.Failed => TagAppearance.Danger,
        BrinoRexAgentRunStatus.Cancelled or BrinoRexAgentRunStatus.Interrupted => TagAppearance.Warning,
        _ => TagAppearance.Neutral
    };

    /// <summary>
    /// Statuses without a translation key fall back to the enum member's name.
    /// </summary>
    private string StatusText(BrinoRexAgentRunStatus status) => status switch
    {
        BrinoRexAgentRunStatus.Pending => L["AgentTeam.Status.Pending"],
        BrinoRexAgentRunStatus.Running => L["AgentTeam.Status.Running"],
        BrinoRexAgentRunStatus.Completed => L["AgentTeam.Status.Completed"],
        BrinoRexAgentRunStatus.Failed => L["AgentTeam.Status.Failed"],
        BrinoRexAgentRunStatus.Cancelled => L["AgentTeam.Status.Cancelled"],
        BrinoRexAgentRunStatus.Interrupted => L["AgentTeam.Status.Interrupted"],
        _ => status.ToString()
    };

    /// <summary>Gets the header text for a timeline entry.</summary>
    private string TimelineHeader(SxAgentTeamViewModel.TeamTimelineEntryVm entry)
    {
        // Unknown phases pass through PhaseLabel unchanged, so the raw phase string becomes the
        // label.
        string phase = PhaseLabel(entry.Phase);
        // AgentName takes priority over AgentId only when it is null. An empty AgentName still
        // wins and then counts as blank below.
        string? who = entry.AgentName ?? entry.AgentId;
        // For example, phase "handoff" with AgentName null and AgentId "a7" gives the handoff
        // label followed by " · a7". When both names are blank, only the phase label is shown.
        return string.IsNullOrWhiteSpace(who) ? phase : phase + " · " + who;
    }

    /// <summary>Gets the translated label for an orchestration phase.</summary>
    private string PhaseLabel(string phase) => phase switch
    {
        "member-started" => L["AgentTeam.Phase.MemberStarted"],
        "member-completed" => L["AgentTeam.Phase.MemberCompleted"],
        "handoff" => L["AgentTeam.Phase.Handoff"],
        "loop-round" => L["AgentTeam.Phase.LoopRound"],
        "loop-exhausted" => L["AgentTeam.Phase.LoopExhausted"],
        "work-delegated" => L["AgentTeam.Phase.WorkDelegated"],
        _ => phase
    };

    /// <summary>Gets the theme timeline color for an entry, or null for the default.</summary>
    private static string? TimelineColor(SxAgentTeamViewModel.TeamTimelineEntryVm entry) => entry.Phase switch
    {
        "member-completed" => "var(--sx-color-status-success-foreground)",
        "handoff" => "var(--sx-color-brand-foreground-1)",
        "loop-exhausted" => "var(--sx-color-status-warning-foreground)",
        _ => null
    };

    /// <summary>Gets the extra detail lines for a timeline entry, or null when none apply.</summary>
    private string? TimelineDetail(SxAgentTeamViewModel.TeamTimelineEntryVm entry)
    {
        // Parts are collected in a fixed order: the from/to pair, reason, round, delegated flag,
        // run id and output. They are then joined with " · ".
        List<string> parts = new List<string>();
        // The arrow pair is added only when both ends are non-blank; a lone From or To is dropped.
        if (!string.IsNullOrWhiteSpace(entry.From) && !string.IsNullOrWhiteSpace(entry.To))
        {
            parts.Add(entry.From + " → " + entry.To);
        }

        if (!string.IsNullOrWhiteSpace(entry.Reason))
        {
            parts.Add(entry.Reason!);
        }

        // Round 3 with Accepted true gives the round label, "3" and " — " followed by the accepted
        // label. With Accepted false it gets the rejected label, and with Accepted null only the
        // round label and "3" remain.
        if (entry.Round is int round)
        {
            parts.Add($"{L["AgentTeam.Round"]} {round}" + (entry.Accepted switch
            {
                true => " — " + L["AgentTeam.RoundAccepted"],
                false => " — " + L["AgentTeam.RoundRejected"],
                _ => string.Empty
            }));
        }

        if (entry.Delegated)
        {
            parts.Add(L["AgentTeam.Delegated"]);
        }

        // A non-blank run id is shown as the localized run label, a colon and the id.
        if (!string.IsNullOrWhiteSpace(entry.RunId))
        {
            parts.Add(L["AgentTeam.Run"] + ": " + entry.RunId);
        }

        if (!string.IsNullOrWhiteSpace(entry.Output))
        {
            parts.Add(entry.Output!);
        }

        // With no parts, the method returns null so the item body stays empty. For example, a
        // Reason of "timeout" with Delegated set gives "timeout · " followed by the delegated
        // label.
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }
}

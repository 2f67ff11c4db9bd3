/*
 * Renders a mission summary inside a header element, reading everything from Item on each render
 * and storing no state. A badge row holds the status tag, then conditional tags for the review
 * stage, the rework round and an open intervention. The row ends with a caption giving agent,
 * initiator and creation time, plus any caller-supplied child content. Below the row come the
 * instructions and, if present, the expected output. Nothing renders while Item is null.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.AI.Abstractions;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Header of a mission: instructions, expected output, status, agent and
/// initiator. Surfaces pending interventions ("needs input"), the review stage
/// and, during a rework, the current rework round.
/// </summary>
public class SxAgentMissionHeader : SxComponentBase
{
    [Inject] private IBrinoRexLocalizer L { get; set; } = null!;

    [Parameter, EditorRequired] public BrinoRexAgentWorkItem? Item { get; set; }
    /// <summary>
    /// Optional extra content, rendered inside the badge row after the metadata caption rather than
    /// at the end of the header.
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Copied to a local so the fragment lambdas close over the instance that passed the null
        // check.
        var item = Item;
        if (item is null)
            return;

        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass(new string?[] { "sx-agent-mission-header" }));
        builder.AddAttribute(3, "style", Style);
        builder.AddAttribute(4, "title", Title);
        builder.AddAttribute(5, "aria-label", L["AgentMission.HeaderTitle"]);
        builder.AddMultipleAttributes(6, AdditionalAttributes);
        builder.AddAttribute(7, "brinorex-blazor");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "sx-agent-mission-header__badges");
        builder.AddAttribute(10, "brinorex-blazor");

        builder.OpenComponent<SxTag>(11);
        builder.AddComponentParameter(12, "Appearance", StatusAppearance(item.Status));
        builder.AddComponentParameter(13, "Shape", TagShape.Square);
        builder.AddComponentParameter(14, "Class", "sx-agent-mission-header__status");
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(tag => tag.AddContent(16, StatusText(item.Status))));
        builder.CloseComponent();

        // The stage tag needs both conditions: a stage left set outside AwaitingReview is ignored,
        // and None is skipped, which also keeps StageText's empty fallback from producing an empty
        // tag.
        if (item.Status == BrinoRexWorkItemStatus.AwaitingReview && item.ReviewStage != BrinoRexWorkItemReviewStage.None)
        {
            builder.OpenComponent<SxTag>(17);
            builder.AddComponentParameter(18, "Appearance", StageAppearance(item.ReviewStage));
            builder.AddComponentParameter(19, "Shape", TagShape.Square);
            builder.AddComponentParameter(20, "Class", "sx-agent-mission-header__stage");
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(tag => tag.AddContent(22, StageText(item.ReviewStage))));
            builder.CloseComponent();
        }

        // Round zero shows no tag; for round 2 the number 2 is passed to the localizer along with
        // the rework key.
        if (item.ReworkRound > 0)
        {
            builder.OpenComponent<SxTag>(23);
            builder.AddComponentParameter(24, "Appearance", TagAppearance.Neutral);
            builder.AddComponentParameter(25, "Shape", TagShape.Square);
            builder.AddComponentParameter(26, "Class", "sx-agent-mission-header__round");
            builder.AddAttribute(27, "ChildContent", (RenderFragment)(tag =>
                tag.AddContent(28, L["AgentMission.Rework", item.ReworkRound])));
            builder.CloseComponent();
        }

        // Driven by the item's own flag, so this header does not inspect individual interventions.
        if (item.HasOpenIntervention)
        {
            builder.OpenComponent<SxTag>(29);
            builder.AddComponentParameter(30, "Appearance", TagAppearance.Warning);
            builder.AddComponentParameter(31, "Shape", TagShape.Square);
            builder.AddComponentParameter(32, "Class", "sx-agent-mission-header__needs-input");
            builder.AddAttribute(33, "ChildContent", (RenderFragment)(tag => tag.AddContent(34, L["AgentMission.NeedsInput"])));
            builder.CloseComponent();
        }

        builder.OpenComponent<SxTypography>(35);
        builder.AddComponentParameter(36, "Variant", TypographyVariant.Caption);
        builder.AddComponentParameter(37, "Class", "sx-agent-mission-header__meta");
        builder.AddAttribute(38, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(39, L["AgentMission.Agent"] + ": " + item.AgentId);
            // The ?? falls back to the id only when the name is null; an empty or whitespace name
            // is not replaced, and the check below then hides the initiator entirely.
            var initiator = item.InitiatorName ?? item.InitiatorId;
            if (!string.IsNullOrWhiteSpace(initiator))
                text.AddContent(40, " · " + L["AgentMission.Initiator"] + ": " + initiator);
            // Creation time of day only, converted to local time in 24-hour form, e.g. " ·
            // 09:42:17".
            text.AddContent(41, $" · {item.CreatedAt.ToLocalTime():HH:mm:ss}");
        }));
        builder.CloseComponent();

        if (ChildContent != null)
        {
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "sx-agent-mission-header__extra");
            builder.AddAttribute(44, "brinorex-blazor");
            builder.AddContent(45, ChildContent);
            builder.CloseElement();
        }

        // Closes the badge row; the instructions and expected output render beneath it as separate
        // blocks.
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n        ");

        builder.OpenComponent<SxTypography>(47);
        builder.AddComponentParameter(48, "Variant", TypographyVariant.BodyStrong);
        builder.AddComponentParameter(49, "Class", "sx-agent-mission-header__instructions");
        builder.AddAttribute(50, "ChildContent", (RenderFragment)(text => text.AddContent(51, item.Instructions)));
        builder.CloseComponent();

        // Expected output is optional and omitted when null, empty or whitespace.
        if (!string.IsNullOrWhiteSpace(item.ExpectedOutput))
        {
            builder.OpenComponent<SxTypography>(52);
            builder.AddComponentParameter(53, "Variant", TypographyVariant.Caption);
            builder.AddComponentParameter(54, "Class", "sx-agent-mission-header__expected");
            builder.AddAttribute(55, "ChildContent", (RenderFragment)(text =>
                text.AddContent(56, L["AgentMission.ExpectedOutput"] + ": " + item.ExpectedOutput)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Internal and static, so it is callable from elsewhere in the assembly without an instance.
    /// Pending and running share the brand colour; cancelled and unlisted statuses are neutral.
    /// </summary>
    internal static TagAppearance StatusAppearance(BrinoRexWorkItemStatus status) => status switch
    {
        BrinoRexWorkItemStatus.Accepted => TagAppearance.Success,
        BrinoRexWorkItemStatus.Rejected => TagAppearance.Danger,
        BrinoRexWorkItemStatus.AwaitingReview => TagAppearance.Warning,
        BrinoRexWorkItemStatus.Running or BrinoRexWorkItemStatus.Pending => TagAppearance.Brand,
        _ => TagAppearance.Neutral
    };

    /// <summary>
    /// Unlisted statuses show their enum member name instead of a localized label.
    /// </summary>
    private string StatusText(BrinoRexWorkItemStatus status) => status switch
    {
        BrinoRexWorkItemStatus.Pending => L["AgentMission.Status.Pending"],
        BrinoRexWorkItemStatus.Running => L["AgentMission.Status.Running"],
        BrinoRexWorkItemStatus.AwaitingReview => L["AgentMission.Status.AwaitingReview"],
        BrinoRexWorkItemStatus.Accepted => L["AgentMission.Status.Accepted"],
        BrinoRexWorkItemStatus.Rejected => L["AgentMission.Status.Rejected"],
        BrinoRexWorkItemStatus.Cancelled => L["AgentMission.Status.Cancelled"],
        _ => status.ToString()
    };

    /// <summary>
    /// Only agent review gets the brand colour; human review and every other stage render as a
    /// warning.
    /// </summary>
    private static TagAppearance StageAppearance(BrinoRexWorkItemReviewStage stage) =>
        stage == BrinoRexWorkItemReviewStage.AgentReview ? TagAppearance.Brand : TagAppearance.Warning;

    /// <summary>
    /// Returns an empty string for None or unknown stages; the AwaitingReview check above calls it
    /// only when the stage is not None.
    /// </summary>
    private string StageText(BrinoRexWorkItemReviewStage stage) => stage switch
    {
        BrinoRexWorkItemReviewStage.AgentReview => L["AgentMission.Stage.AgentReview"],
        BrinoRexWorkItemReviewStage.HumanReview => L["AgentMission.Stage.HumanReview"],
        _ => string.Empty
    };
}

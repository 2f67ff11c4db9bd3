/*
 * Renders one agent intervention as a card whose lower part depends on its status. An open
 * intervention gets quick-reply option buttons, a free-text box and a resolve button; any other
 * status shows only the recorded resolution. The answer is not held here. Option buttons and the
 * text box push values out through DraftChanged, and the parent must pass the new value back as
 * Draft before highlighting and the resolve button's enabled state update. Resolving raises
 * OnResolve with no payload.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.AI.Abstractions;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Renders one intervention (clarification, decision, review or permission) of an agent
/// work item. The user resolves it schema-bound: quick-reply options plus free
/// text.
/// </summary>
public class SxAgentInterventionCard : SxComponentBase
{
    [Inject] private IBrinoRexLocalizer L { get; set; } = null!;

    /// <summary>
    /// Nothing renders while this is null, even though it is marked required.
    /// </summary>
    [Parameter, EditorRequired] public BrinoRexWorkItemIntervention? Intervention { get; set; }
    /// <summary>
    /// Current answer text owned by the parent; an exact, case-sensitive match with an option
    /// highlights that option.
    /// </summary>
    [Parameter] public string? Draft { get; set; }
    [Parameter] public EventCallback<string> DraftChanged { get; set; }
    [Parameter] public EventCallback OnResolve { get; set; }
    /// <summary>
    /// While true, the option buttons and the resolve button are disabled; the text box stays
    /// editable.
    /// </summary>
    [Parameter] public bool Busy { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Copied to a local so the child-content lambdas built below close over the same instance
        // that passed the null check, rather than rereading the parameter when they run later.
        var intervention = Intervention;
        if (intervention is null)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        // The open modifier class is added only while the status is Open; otherwise null is passed
        // in its place.
        builder.AddAttribute(2, "class", CombineClass(new string?[]
        {
            "sx-agent-intervention",
            intervention.Status == BrinoRexWorkItemInterventionStatus.Open ? "sx-agent-intervention--open" : null
        }));
        builder.AddAttribute(3, "style", Style);
        builder.AddAttribute(4, "title", Title);
        builder.AddAttribute(5, "role", "group");
        // Gives the group an accessible name built from the localized kind and the prompt, for
        // example "Decision: Deploy to staging?".
        builder.AddAttribute(6, "aria-label", KindText(intervention.Kind) + ": " + intervention.Prompt);
        builder.AddMultipleAttributes(7, AdditionalAttributes);
        builder.AddAttribute(8, "brinorex-blazor");

        builder.OpenComponent<SxCard>(9);
        builder.AddComponentParameter(10, "Flat", true);
        builder.AddComponentParameter(11, "Class", "sx-agent-intervention__card");
        // The card body is passed as a fragment that SxCard invokes when it renders; it captures
        // the local intervention, not the parameter.
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(card => RenderCardBody(card, intervention)));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds, in order, a header row of kind tag, status tag and request time, then the prompt and
    /// an optional permission hint. It then adds either the answer controls for an open
    /// intervention or the resolution text for any other status.
    /// </summary>
    private void RenderCardBody(RenderTreeBuilder card, BrinoRexWorkItemIntervention intervention)
    {
        card.OpenElement(13, "div");
        card.AddAttribute(14, "class", "sx-agent-intervention__head");
        card.AddAttribute(15, "brinorex-blazor");

        card.OpenComponent<SxTag>(16);
        card.AddComponentParameter(17, "Appearance", KindAppearance(intervention.Kind));
        card.AddComponentParameter(18, "Shape", TagShape.Square);
        card.AddComponentParameter(19, "Class", "sx-agent-intervention__kind");
        card.AddAttribute(20, "ChildContent", (RenderFragment)(tag => tag.AddContent(21, KindText(intervention.Kind))));
        card.CloseComponent();
        // Whitespace text between the inline tags keeps a visible gap between them.
        card.AddMarkupContent(22, "\n                ");

        card.OpenComponent<SxTag>(23);
        card.AddComponentParameter(24, "Appearance", StatusAppearance(intervention.Status));
        card.AddComponentParameter(25, "Shape", TagShape.Square);
        card.AddComponentParameter(26, "Class", "sx-agent-intervention__status");
        card.AddAttribute(27, "ChildContent", (RenderFragment)(tag => tag.AddContent(28, StatusText(intervention.Status))));
        card.CloseComponent();
        card.AddMarkupContent(29, "\n                ");

        card.OpenComponent<SxTypography>(30);
        card.AddComponentParameter(31, "Variant", TypographyVariant.Caption);
        card.AddComponentParameter(32, "Class", "sx-agent-intervention__meta");
        // Shows only the time of day, converted to the local zone of the running process on a
        // 24-hour clock, e.g. 14:05:09; the date is dropped.
        card.AddAttribute(33, "ChildContent", (RenderFragment)(text =>
            text.AddContent(34, intervention.RequestedAt.ToLocalTime().ToString("HH:mm:ss"))));
        card.CloseComponent();

        card.CloseElement();
        card.AddMarkupContent(35, "\n            ");

        card.OpenComponent<SxTypography>(36);
        card.AddComponentParameter(37, "Variant", TypographyVariant.Body);
        card.AddComponentParameter(38, "Class", "sx-agent-intervention__prompt");
        card.AddAttribute(39, "ChildContent", (RenderFragment)(text => text.AddContent(40, intervention.Prompt)));
        card.CloseComponent();

        // Only permission requests get the extra hint caption under the prompt.
        if (intervention.Kind == BrinoRexWorkItemInterventionKind.Permission)
        {
            card.OpenComponent<SxTypography>(41);
            card.AddComponentParameter(42, "Variant", TypographyVariant.Caption);
            card.AddComponentParameter(43, "Class", "sx-agent-intervention__permission-hint");
            card.AddAttribute(44, "ChildContent", (RenderFragment)(text =>
                text.AddContent(45, L["AgentMission.Intervention.PermissionHint"])));
            card.CloseComponent();
        }

        // Answer controls exist only for an open intervention; this branch returns early, so a
        // resolution is never shown alongside them.
        if (intervention.Status == BrinoRexWorkItemInterventionStatus.Open)
        {
            if (intervention.Options.Count > 0)
            {
                card.OpenElement(46, "div");
                card.AddAttribute(47, "class", "sx-agent-intervention__options");
                card.AddAttribute(48, "role", "group");
                card.AddAttribute(49, "aria-label", L["AgentMission.Intervention.OptionsLabel"]);
                card.AddAttribute(50, "brinorex-blazor");
                foreach (var option in intervention.Options)
                {
                    // Ordinal comparison marks the option whose text equals Draft exactly. With
                    // options Yes and No and Draft "Yes", Yes renders Accent and No Outline, while
                    // Draft "yes" selects neither.
                    var selected = string.Equals(Draft, option, StringComparison.Ordinal);
                    card.OpenComponent<SxButton>(51);
                    card.AddComponentParameter(52, "Appearance", selected ? ButtonAppearance.Accent : ButtonAppearance.Outline);
                    card.AddComponentParameter(53, "Size", ControlSize.Small);
                    card.AddComponentParameter(54, "Class", "sx-agent-intervention__option");
                    card.AddComponentParameter(55, "AriaLabel", L["AgentMission.Intervention.OptionsLabel"] + ": " + option);
                    card.AddComponentParameter(56, "Disabled", Busy);
                    card.AddComponentParameter(57, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => DraftChanged.InvokeAsync(option)));
                    card.AddAttribute(58, "ChildContent", (RenderFragment)(label => label.AddContent(59, option)));
                    card.CloseComponent();
                }
                card.CloseElement();
            }

            card.OpenElement(60, "div");
            card.AddAttribute(61, "class", "sx-agent-intervention__answer");
            card.AddAttribute(62, "brinorex-blazor");

            card.OpenComponent<SxTextArea>(63);
            card.AddComponentParameter(64, "Value", Draft);
            card.AddComponentParameter(65, "ValueChanged",
                EventCallback.Factory.Create<string>(this, (string value) => DraftChanged.InvokeAsync(value)));
            card.AddComponentParameter(66, "Rows", (int?)2);
            card.AddComponentParameter(67, "Immediate", true);
            card.AddComponentParameter(68, "Placeholder", L["AgentMission.Intervention.AnswerPlaceholder"]);
            card.AddComponentParameter(69, "AriaLabel", L["AgentMission.Intervention.AnswerPlaceholder"]);
            card.AddComponentParameter(70, "Class", "sx-agent-intervention__answer-input");
            card.CloseComponent();
            card.AddMarkupContent(71, "\n                    ");

            card.OpenComponent<SxButton>(72);
            card.AddComponentParameter(73, "Appearance", ButtonAppearance.Accent);
            card.AddComponentParameter(74, "Size", ControlSize.Small);
            card.AddComponentParameter(75, "IconStart", "paper-plane");
            card.AddComponentParameter(76, "Class", "sx-agent-intervention__resolve");
            // The intervention id is appended to the accessible name so several resolve buttons on
            // one page can be told apart.
            card.AddComponentParameter(77, "AriaLabel", L["AgentMission.Intervention.Resolve"] + ": " + intervention.InterventionId);
            // Resolving needs a non-blank draft: null, empty or whitespace-only text keeps the
            // button disabled, as does Busy.
            card.AddComponentParameter(78, "Disabled", Busy || string.IsNullOrWhiteSpace(Draft));
            card.AddComponentParameter(79, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OnResolve.InvokeAsync()));
            card.AddAttribute(80, "ChildContent", (RenderFragment)(label =>
                label.AddContent(81, L["AgentMission.Intervention.Resolve"])));
            card.CloseComponent();

            card.CloseElement();
            return;
        }

        // Reached for any non-open status; nothing is rendered below the prompt when the
        // resolution is blank.
        if (!string.IsNullOrWhiteSpace(intervention.Resolution))
        {
            card.OpenComponent<SxTypography>(82);
            card.AddComponentParameter(83, "Variant", TypographyVariant.Caption);
            card.AddComponentParameter(84, "Class", "sx-agent-intervention__resolution");
            card.AddAttribute(85, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(86, L["AgentMission.Intervention.Answer"] + ": " + intervention.Resolution);
                // The resolver is appended after a separator only when present, e.g. "Answer: Yes
                // · reviewer".
                if (!string.IsNullOrWhiteSpace(intervention.ResolvedBy))
                    text.AddContent(87, " · " + intervention.ResolvedBy);
            }));
            card.CloseComponent();
        }
    }

    /// <summary>
    /// Decision and permission kinds get distinct colours; clarification, review and any other kind
    /// fall back to neutral.
    /// </summary>
    private static TagAppearance KindAppearance(BrinoRexWorkItemInterventionKind kind) => kind switch
    {
        BrinoRexWorkItemInterventionKind.Decision => TagAppearance.Brand,
        BrinoRexWorkItemInterventionKind.Permission => TagAppearance.Warning,
        _ => TagAppearance.Neutral
    };

    /// <summary>
    /// Unmapped kinds show the enum member name instead of a localized label.
    /// </summary>
    private string KindText(BrinoRexWorkItemInterventionKind kind) => kind switch
    {
        BrinoRexWorkItemInterventionKind.Clarification => L["AgentMission.Intervention.Clarification"],
        BrinoRexWorkItemInterventionKind.Decision => L["AgentMission.Intervention.Decision"],
        BrinoRexWorkItemInterventionKind.Review => L["AgentMission.Intervention.Review"],
        BrinoRexWorkItemInterventionKind.Permission => L["AgentMission.Intervention.Permission"],
        _ => kind.ToString()
    };

    /// <summary>
    /// Open is shown as a warning and resolved as success; cancelled and other statuses are
    /// neutral.
    /// </summary>
    private static TagAppearance StatusAppearance(BrinoRexWorkItemInterventionStatus status) => status switch
    {
        BrinoRexWorkItemInterventionStatus.Open => TagAppearance.Warning,
        BrinoRexWorkItemInterventionStatus.Resolved => TagAppearance.Success,
        _ => TagAppearance.Neutral
    };

    private string StatusText(BrinoRexWorkItemInterventionStatus status) => status switch
    {
        BrinoRexWorkItemInterventionStatus.Open => L["AgentMission.Intervention.Open"],
        BrinoRexWorkItemInterventionStatus.Resolved => L["AgentMission.Intervention.Resolved"],
        BrinoRexWorkItemInterventionStatus.Cancelled => L["AgentMission.Intervention.Cancelled"],
        _ => status.ToString()
    };
}

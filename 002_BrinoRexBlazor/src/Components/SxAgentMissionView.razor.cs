/*
 * Renders one agent work item as a mission page inside an SxModelHost. The host is given either
 * the caller's Model or the CreateModel factory, plus a key built from WorkItemId, and hands the
 * resolved view model to the child content. Every branch reads that model: no workboard shows an
 * unavailable notice, a missing item shows a not-found notice, and otherwise the header,
 * intervention cards, run timeline, run inspector and review bar are drawn. User actions flow back
 * into the same model as callbacks (draft edits, resolve, run selection, reject reason, accept,
 * reject), and the error bar and footer sit outside those branches so they render in every state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Blazor.Presentation;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Composite mission surface: header, review-gate handoffs, timeline,
/// embedded run inspector and the Accept/Reject review bar — all driven by
/// the shared <see cref="SxAgentMissionViewModel"/>.
/// </summary>
public class SxAgentMissionView : LocalizedComponentBase
{
    /// <summary>
    /// Builds the whole tree in one pass. The integer passed with each Open/Add call is a
    /// render-tree sequence number that Blazor's diffing uses to match nodes between renders, so
    /// each one must stay unique and fixed to its position in this method when the markup is
    /// edited.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<BrinoRex.Blazor.Components.SxModelHost<BrinoRex.Blazor.Presentation.SxAgentMissionViewModel>>(0);
        __builder.AddComponentParameter(1, "Model", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Presentation.SxAgentMissionViewModel>(Model));
        // The key varies with WorkItemId: for example, "wi-42" gives "agent-mission-view:wi-42",
        // and a null id gives "agent-mission-view:(none)".
        __builder.AddComponentParameter(2, "ModelKey", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("agent-mission-view:" + (WorkItemId ?? "(none)")));
        // The factory is passed as a method group bound to this component, so CreateModel reads
        // WorkItemId at the moment the host calls it, not at the time of this render.
        __builder.AddComponentParameter(3, "ModelFactory", (object)(global::System.Func<global::System.IServiceProvider, BrinoRex.Blazor.Presentation.SxAgentMissionViewModel>)(CreateModel));
        // The child content receives the model the host resolved; everything below reads and
        // writes that instance rather than the Model parameter, which may be null.
        __builder.AddAttribute(4, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment<BrinoRex.Blazor.Presentation.SxAgentMissionViewModel>)((model) => (__builder2) => {
            __builder2.OpenElement(5, "section");
            __builder2.AddAttribute(6, "class", "sx-agent-mission");
            __builder2.AddAttribute(7, "aria-label", L["AgentMission.Title"]);
            __builder2.AddAttribute(8, "brinorex-blazor");
// HasWorkboard is checked before Item, so a missing workboard reports unavailability instead of a
// not-found item.
if (!model.HasWorkboard)
{
            __builder2.OpenElement(9, "div");
            __builder2.AddAttribute(10, "class", "sx-agent-mission__notice");
            __builder2.AddAttribute(11, "brinorex-blazor");
            __builder2.OpenComponent<global::BrinoRex.Blazor.Components.SxTypography>(12);
            __builder2.AddComponentParameter(13, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Caption));
            __builder2.AddAttribute(14, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(15, L["AgentMission.Unavailable"]);
            }
            ));
            __builder2.CloseComponent();
            __builder2.CloseElement();
}
else
{
    // Item is read once into a local, so the header, interventions and review bar all render
    // against the same work item reference during this pass.
    var item = model.Item;
if (item is null)
{
            __builder2.OpenElement(16, "div");
            __builder2.AddAttribute(17, "class", "sx-agent-mission__empty");
            __builder2.AddAttribute(18, "brinorex-blazor");
            __builder2.OpenComponent<global::BrinoRex.Blazor.Components.SxTypography>(19);
            __builder2.AddComponentParameter(20, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Caption));
            __builder2.AddAttribute(21, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(22, L["AgentMission.NotFound"]);
            }
            ));
            __builder2.CloseComponent();
            __builder2.CloseElement();
}
else
{
// When ShowHeader is false, HeaderExtra disappears too, because it is only ever passed as the
// header's child content.
if (ShowHeader)
{
            __builder2.OpenComponent<BrinoRex.Blazor.Components.SxAgentMissionHeader>(23);
            __builder2.AddComponentParameter(24, "Item", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.AI.Abstractions.BrinoRexAgentWorkItem>(item));
            __builder2.AddAttribute(25, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(26, HeaderExtra);
            }
            ));
            __builder2.CloseComponent();
}
// The intervention section, including its aria-labelled wrapper, is left out entirely when the
// item has no interventions.
if (item.Interventions.Count > 0)
{
            __builder2.OpenElement(27, "section");
            __builder2.AddAttribute(28, "class", "sx-agent-mission__interventions");
            __builder2.AddAttribute(29, "aria-label", L["AgentMission.InterventionsTitle"]);
            __builder2.AddAttribute(30, "brinorex-blazor");
    foreach (var intervention in item.Interventions)
    {
        // The id is copied to a local so the draft and resolve lambdas below capture this card's
        // intervention and route edits and resolution to the matching entry in the model.
        var interventionId = intervention.InterventionId;
            __builder2.OpenComponent<BrinoRex.Blazor.Components.SxAgentInterventionCard>(31);
            __builder2.AddComponentParameter(32, "Intervention", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.AI.Abstractions.BrinoRexWorkItemIntervention>(intervention));
            __builder2.AddComponentParameter(33, "Draft", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(model.GetInterventionDraft(interventionId)));
            __builder2.AddComponentParameter(34, "DraftChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, (value) => model.SetInterventionDraft(interventionId, value))));
            __builder2.AddComponentParameter(35, "OnResolve", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => model.ResolveInterventionAsync(interventionId))));
            // Busy reflects the model-wide IsBusy flag, so all cards share one busy state rather
            // than each tracking its own.
            __builder2.AddComponentParameter(36, "Busy", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(model.IsBusy));
            // Keying by InterventionId keeps each card's component instance attached to its
            // intervention when the list reorders or an entry is removed, instead of reusing
            // instances by position.
            __builder2.SetKey(interventionId);
            __builder2.CloseComponent();
    }
            __builder2.CloseElement();
}
// The timeline appears only when there is at least one run; a selection in it calls
// SelectRunAsync, and the new SelectedRunId comes back from the model on the next render.
if (model.Runs.Count > 0)
{
            __builder2.OpenComponent<BrinoRex.Blazor.Components.SxAgentMissionTimeline>(37);
            __builder2.AddComponentParameter(38, "Runs", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<BrinoRex.Blazor.Presentation.SxAgentMissionViewModel.MissionRunVm>>(model.Runs));
            __builder2.AddComponentParameter(39, "SelectedRunId", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(model.SelectedRunId));
            __builder2.AddComponentParameter(40, "SelectedRunIdChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, (runId) => model.SelectRunAsync(runId))));
            __builder2.CloseComponent();
}
            __builder2.OpenElement(41, "div");
            __builder2.AddAttribute(42, "class", "sx-agent-mission__run");
            __builder2.AddAttribute(43, "brinorex-blazor");
// The loading caption replaces the inspector only while no events are held yet; if events are
// already present while more load, the inspector keeps showing them rather than blanking.
if (model.IsLoadingEvents && model.SelectedRunEvents.Count == 0)
{
            __builder2.OpenElement(44, "div");
            __builder2.AddAttribute(45, "class", "sx-agent-mission__run-loading");
            __builder2.AddAttribute(46, "aria-live", "polite");
            __builder2.AddAttribute(47, "brinorex-blazor");
            __builder2.OpenComponent<global::BrinoRex.Blazor.Components.SxTypography>(48);
            __builder2.AddComponentParameter(49, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Caption));
            __builder2.AddAttribute(50, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(51, L["AgentMission.RunLoading"]);
            }
            ));
            __builder2.CloseComponent();
            __builder2.CloseElement();
}
else
{
            __builder2.OpenComponent<BrinoRex.Blazor.Components.SxAgentRunView>(52);
            __builder2.AddComponentParameter(53, "Events", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<BrinoRex.AI.Abstractions.BrinoRexAgentEvent>>(model.SelectedRunEvents));
            __builder2.AddComponentParameter(54, "IsRunning", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(model.IsSelectedRunActive));
            // A final status is passed only for a finished run; an active run sends null together
            // with IsRunning true.
            __builder2.AddComponentParameter(55, "Status", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.AI.Abstractions.BrinoRexAgentRunStatus?>(model.IsSelectedRunActive ? null : model.SelectedRunStatus));
            __builder2.CloseComponent();
}
            __builder2.CloseElement();
// Whether accept and reject are enabled comes from CanAccept and CanReject on the model; this
// component only forwards the reason and the two action callbacks.
if (ShowReviewBar)
{
            __builder2.OpenComponent<BrinoRex.Blazor.Components.SxAgentMissionReviewBar>(56);
            __builder2.AddComponentParameter(57, "Item", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.AI.Abstractions.BrinoRexAgentWorkItem>(item));
            __builder2.AddComponentParameter(58, "RejectReason", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(model.RejectReason));
            __builder2.AddComponentParameter(59, "RejectReasonChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string?>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string?>(this, (value) => model.SetRejectReason(value))));
            __builder2.AddComponentParameter(60, "OnAccept", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => model.AcceptAsync())));
            __builder2.AddComponentParameter(61, "OnReject", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => model.RejectAsync())));
            __builder2.AddComponentParameter(62, "CanAccept", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(model.CanAccept));
            __builder2.AddComponentParameter(63, "CanReject", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(model.CanReject));
            __builder2.CloseComponent();
}
}
}
    // Read after and outside the three branches, so an error is shown whether the workboard is
    // missing, the item is missing or the full mission rendered.
    var error = model.LastError;
if (error is not null)
{
            __builder2.OpenElement(64, "div");
            __builder2.AddAttribute(65, "class", "sx-agent-mission__error");
            __builder2.AddAttribute(66, "role", "alert");
            __builder2.AddAttribute(67, "brinorex-blazor");
            __builder2.OpenComponent<global::BrinoRex.Blazor.Components.SxMessageBar>(68);
            __builder2.AddComponentParameter(69, "Intent", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.MessageIntent>(global::BrinoRex.Blazor.Components.MessageIntent.Error));
            // The error bar has no dismiss control and its text is selectable; it renders on every
            // pass where LastError is non-null.
            __builder2.AddComponentParameter(70, "IsDismissable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
            __builder2.AddComponentParameter(71, "TextSelection", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.SxTextSelection>(global::BrinoRex.Blazor.Components.SxTextSelection.Selectable));
            __builder2.AddAttribute(72, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(73, error);
            }
            ));
            __builder2.CloseComponent();
            __builder2.CloseElement();
}
// FooterExtra renders last inside the section, after any error, and also in the unavailable and
// not-found states.
if (FooterExtra is not null)
{
            __builder2.OpenElement(74, "div");
            __builder2.AddAttribute(75, "class", "sx-agent-mission__footer-extra");
            __builder2.AddAttribute(76, "brinorex-blazor");
            __builder2.AddContent(77, FooterExtra);
            __builder2.CloseElement();
}
            __builder2.CloseElement();
        }
        ));
        __builder.CloseComponent();
    }

    /// <summary>Work item the mission presents.</summary>
    [Parameter, EditorRequired] public string WorkItemId { get; set; } = default!;
    /// <summary>
    /// ShowHeader and ShowReviewBar both default to true; turning either off only has an effect
    /// once an item is found, since both pieces live inside the found-item branch.
    /// </summary>
    [Parameter] public bool ShowHeader { get; set; } = true;
    [Parameter] public bool ShowReviewBar { get; set; } = true;
    /// <summary>Optional header action area.</summary>
    [Parameter] public RenderFragment? HeaderExtra { get; set; }
    /// <summary>Optional footer area below the review bar.</summary>
    [Parameter] public RenderFragment? FooterExtra { get; set; }
    /// <summary><em>Optional externally provided presentation model.</em>
    /// Advanced — see <see cref="SxModelHost{TModel}"/>.</summary>
    [Parameter] public SxAgentMissionViewModel? Model { get; set; }
    /// <summary>
    /// Factory handed to SxModelHost. ActivatorUtilities.CreateInstance builds the view model,
    /// filling its constructor dependencies from the given provider. TargetWorkItemId is then set
    /// before the model is returned. This method copies WorkItemId only once, when the factory
    /// runs.
    /// </summary>
    private SxAgentMissionViewModel CreateModel(global::System.IServiceProvider services)
    {
        var model = ActivatorUtilities.CreateInstance<SxAgentMissionViewModel>(services);
        model.TargetWorkItemId = WorkItemId;
        return model;
    }

}

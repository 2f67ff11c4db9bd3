/*
 * Renders a sync status panel whose layout depends on the sync service's display state. Idle,
 * pending, syncing and error states get a status row with an icon, text and a progress bar. The
 * disabled state gets a message and action chosen by a fresh precondition check, and the offline
 * state gets a warning bar. The component subscribes to the service's StateChanged event on
 * initialization, re-renders through InvokeAsync and unsubscribes in Dispose. Disabled-state
 * actions call OnLogin, a server configuration handler, or an email action service resolved from
 * the service provider; an email action failure is kept in a field and shown on the next render.
 */
#region using

using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Core;
using BrinoRex.Core.Sync;

#endregion

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Intelligent sync status panel that displays the current sync state.
/// Automatically detects disabled states (Guest user, No Server) and shows appropriate messages.
/// </summary>
public class SxSyncStatusPanel : SxComponentBase, IDisposable
{
    #region constants

    /// <summary>
    /// Added with only a name and no value to each div this component opens itself, which marks the
    /// panel's own elements. Components opened here, such as SxMessageBar or SxButton, are not
    /// given it.
    /// </summary>
    private const string ScopeAttribute = "brinorex-blazor";

    #endregion

    #region cascading parameters

    /// <summary>
    /// Null when no ancestor cascades a navigation context. HandleConfigServer then falls back to
    /// NavigationManager.
    /// </summary>
    [CascadingParameter] private SxAppShellNavigationContext? ShellNav { get; set; }

    #endregion

    #region injects

    [Inject] private ISyncStatusService SyncStatus { get; set; } = null!;
    /// <summary>
    /// Injected so the email action service can stay optional. EmailActions resolves it with
    /// GetService, which gives null for an unregistered service rather than failing injection.
    /// </summary>
    [Inject] private IServiceProvider ServiceProvider { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IBrinoRexLocalizer L { get; set; } = null!;

    #endregion

    #region fields

    /// <summary>
    /// Holds the error message from the last verify-email or change-email attempt. Each attempt
    /// clears it first, and the email verification bar shows it only when it is not null or
    /// whitespace.
    /// </summary>
    private string? _emailActionError;

    #endregion

    #region parameters

    /// <summary>
    /// Callback for login action when user is Guest
    /// </summary>
    [Parameter]
    public EventCallback OnLogin { get; set; }

    /// <summary>
    /// Callback for config server action when no server configured
    /// </summary>
    [Parameter]
    public EventCallback OnConfigServer { get; set; }

    /// <summary>
    /// Resolved again on every access rather than cached. A null result makes the email
    /// verification bar fall back to the precheck's Href links.
    /// </summary>
    private ISyncEmailActionService? EmailActions => ServiceProvider.GetService<ISyncEmailActionService>();

    #endregion

    #region lifecycle

    /// <summary>
    /// Without this subscription the panel would keep showing whatever state it had at its last
    /// render. Dispose removes the handler again.
    /// </summary>
    protected override void OnInitialized()
    {
        SyncStatus.StateChanged += OnStateChanged;
    }

    #endregion

    #region render

    /// <summary>
    /// The outer div is always emitted and each branch uses fixed literal sequence numbers, so the
    /// diff can match frames between renders. A display state not listed in the switch leaves only
    /// the empty outer div.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetClass());
        builder.AddAttribute(3, "style", CombineStyle(Array.Empty<string>()));
        // Blazor lets later attributes win over earlier ones with the same name, so splatted
        // AdditionalAttributes placed here can override id, class and style.
        builder.AddMultipleAttributes(4, AdditionalAttributes);
        builder.AddAttribute(5, ScopeAttribute);

        // The four active states share one layout. The progress slot is rendered in each of them,
        // but GetProgressSlotClass hides it and GetRenderedProgressValue pins it to 0 unless the
        // state is Syncing.
        switch (SyncStatus.DisplayState)
        {
            case SyncDisplayState.Idle:
            case SyncDisplayState.Pending:
            case SyncDisplayState.Syncing:
            case SyncDisplayState.Error:
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "sx-sync-status-panel-state");
                builder.AddAttribute(12, ScopeAttribute);

                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "sx-sync-status-panel-header");
                builder.AddAttribute(15, ScopeAttribute);
                builder.OpenComponent<SxIcon>(16);
                builder.AddComponentParameter(17, "Name", GetStatusIconName());
                builder.AddComponentParameter(18, "Class", GetStatusIconClass());
                // The colour key is derived from the display state together with a fixed context
                // string, so each state can map to its own icon colour.
                builder.AddComponentParameter(19, "ColorKey",
                    SxIconColorKey.From(SyncStatus.DisplayState, "sync.status-panel"));
                builder.CloseComponent();
                builder.OpenComponent<SxTypography>(20);
                builder.AddComponentParameter(21, "ChildContent",
                    (RenderFragment)(text => text.AddContent(0, GetStatusText())));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", GetProgressSlotClass());
                builder.AddAttribute(24, ScopeAttribute);
                builder.OpenComponent<SxProgress>(25);
                builder.AddComponentParameter(26, "Value", GetRenderedProgressValue());
                builder.AddComponentParameter(27, "Size", ControlSize.Small);
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
                break;

            case SyncDisplayState.Disabled:
                // The disabled content is built by a fragment that reruns CheckPreconditions, so
                // the message follows the current precondition on each render.
                builder.AddContent(30, RenderDisabledState());
                break;

            case SyncDisplayState.Offline:
                builder.OpenComponent<SxMessageBar>(40);
                builder.AddComponentParameter(41, "Intent", MessageIntent.Warning);
                builder.AddComponentParameter(42, "IsDismissable", false);
                builder.AddComponentParameter(43, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<SxTypography>(0);
                    content.AddComponentParameter(1, "ChildContent",
                        (RenderFragment)(text => text.AddContent(0, L["Sync.Issue.Offline"])));
                    content.CloseComponent();
                }));
                builder.CloseComponent();
                break;
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Each case is wrapped in OpenRegion with its own number. A region gives the helpers a
    /// separate sequence space, so each helper can number from 0 without clashing with another
    /// branch. GuestUser and NoToken both lead to OnLogin and differ only in the message key.
    /// </summary>
    private RenderFragment RenderDisabledState()
    {
        return builder =>
        {
            var precheck = SyncStatus.CheckPreconditions();

            switch (precheck.Issue)
            {
                case SyncPrecheckIssue.GuestUser:
                    builder.OpenRegion(0);
                    RenderActionMessage(builder, MessageIntent.Error, "Sync.Issue.GuestUser",
                        EventCallback.Factory.Create<MouseEventArgs>(this, OnLogin), "Sync.Action.Login");
                    builder.CloseRegion();
                    break;

                case SyncPrecheckIssue.EmailNotVerified:
                    builder.OpenRegion(1);
                    RenderEmailVerificationMessage(builder, precheck);
                    builder.CloseRegion();
                    break;

                case SyncPrecheckIssue.NoToken:
                    builder.OpenRegion(2);
                    RenderActionMessage(builder, MessageIntent.Error, "Sync.Issue.NotAuthenticated",
                        EventCallback.Factory.Create<MouseEventArgs>(this, OnLogin), "Sync.Action.Login");
                    builder.CloseRegion();
                    break;

                // NoServer is shown as an error and LocalServerOnly as info. Both route to
                // HandleConfigServer, which picks between the parameter callback and navigation.
                case SyncPrecheckIssue.NoServer:
                    builder.OpenRegion(3);
                    RenderActionMessage(builder, MessageIntent.Error, "Sync.Issue.NoServer",
                        EventCallback.Factory.Create<MouseEventArgs>(this, HandleConfigServer),
                        "Sync.Action.ConfigServer");
                    builder.CloseRegion();
                    break;

                case SyncPrecheckIssue.LocalServerOnly:
                    builder.OpenRegion(4);
                    RenderActionMessage(builder, MessageIntent.Info, "Sync.Issue.LocalMode",
                        EventCallback.Factory.Create<MouseEventArgs>(this, HandleConfigServer),
                        "Sync.Action.ConfigServer");
                    builder.CloseRegion();
                    break;

                // None, EncryptionKeyRequired, TokenExpired and any other issue value all share a
                // generic warning with no action button.
                case SyncPrecheckIssue.None:
                case SyncPrecheckIssue.EncryptionKeyRequired:
                case SyncPrecheckIssue.TokenExpired:
                default:
                    builder.OpenRegion(5);
                    builder.OpenComponent<SxMessageBar>(0);
                    builder.AddComponentParameter(1, "Intent", MessageIntent.Warning);
                    builder.AddComponentParameter(2, "IsDismissable", false);
                    builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
                    {
                        content.OpenComponent<SxTypography>(0);
                        content.AddComponentParameter(1, "ChildContent",
                            (RenderFragment)(text => text.AddContent(0, L["Sync.Status.Disabled"])));
                        content.CloseComponent();
                    }));
                    builder.CloseComponent();
                    builder.CloseRegion();
                    break;
            }
        };
    }

    /// <summary>
    /// Builds a non-dismissable bar holding the message text and one button. It is called inside a
    /// region, which is why its sequence numbers restart at 0. Both keys go through the localizer
    /// each time the fragment renders.
    /// </summary>
    private void RenderActionMessage(RenderTreeBuilder builder, MessageIntent intent, string messageKey,
        EventCallback<MouseEventArgs> onClick, string actionKey)
    {
        builder.OpenComponent<SxMessageBar>(0);
        builder.AddComponentParameter(1, "Intent", intent);
        builder.AddComponentParameter(2, "IsDismissable", false);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(0, "div");
            content.AddAttribute(1, "class", "sx-sync-status-panel-disabled-content");
            content.AddAttribute(2, ScopeAttribute);
            content.OpenComponent<SxTypography>(3);
            content.AddComponentParameter(4, "ChildContent",
                (RenderFragment)(text => text.AddContent(0, L[messageKey])));
            content.CloseComponent();
            content.OpenComponent<SxButton>(5);
            content.AddComponentParameter(6, "OnClick", onClick);
            content.AddComponentParameter(7, "ChildContent",
                (RenderFragment)(label => label.AddContent(0, L[actionKey])));
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out a text column and an actions column. The text column holds a title, a muted help
    /// caption and, when set, the last email action error. Each button calls the email action
    /// service when one is registered. Otherwise it becomes a link to the precheck's href, opened
    /// in a new tab. With neither available the button is left out, and the actions div can end up
    /// empty.
    /// </summary>
    private void RenderEmailVerificationMessage(RenderTreeBuilder builder, SyncPrecheck precheck)
    {
        builder.OpenComponent<SxMessageBar>(0);
        builder.AddComponentParameter(1, "Intent", MessageIntent.Warning);
        builder.AddComponentParameter(2, "IsDismissable", false);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(0, "div");
            content.AddAttribute(1, "class",
                "sx-sync-status-panel-disabled-content sx-sync-status-panel-disabled-content--stacked");
            content.AddAttribute(2, ScopeAttribute);

            content.OpenElement(3, "div");
            content.AddAttribute(4, "class", "sx-sync-status-panel-disabled-text");
            content.AddAttribute(5, ScopeAttribute);
            content.OpenComponent<SxTypography>(6);
            content.AddComponentParameter(7, "ChildContent",
                (RenderFragment)(text => text.AddContent(0, L["Sync.Issue.EmailVerificationRequired"])));
            content.CloseComponent();
            content.OpenComponent<SxTypography>(8);
            content.AddComponentParameter(9, "Variant", TypographyVariant.Caption);
            content.AddComponentParameter(10, "Class", "sx-text-muted");
            content.AddComponentParameter(11, "ChildContent",
                (RenderFragment)(text => text.AddContent(0, L["Sync.Issue.EmailVerificationHelp"])));
            content.CloseComponent();
            if (!string.IsNullOrWhiteSpace(_emailActionError))
            {
                content.OpenComponent<SxTypography>(12);
                content.AddComponentParameter(13, "Variant", TypographyVariant.Caption);
                content.AddComponentParameter(14, "Class", "sx-text-danger");
                content.AddComponentParameter(15, "ChildContent",
                    (RenderFragment)(text => text.AddContent(0, _emailActionError)));
                content.CloseComponent();
            }
            content.CloseElement();

            content.OpenElement(20, "div");
            content.AddAttribute(21, "class", "sx-sync-status-panel-disabled-actions");
            content.AddAttribute(22, ScopeAttribute);
            // The service-backed button and the link button use different sequence numbers (23
            // versus 30). The diff therefore treats them as different frames instead of patching
            // one into the other.
            if (this.EmailActions != null)
            {
                content.OpenComponent<SxButton>(23);
                content.AddComponentParameter(24, "Appearance", ButtonAppearance.Accent);
                content.AddComponentParameter(25, "Size", ControlSize.Small);
                content.AddComponentParameter(26, "IconStart", "arrows-rotate");
                content.AddComponentParameter(27, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, HandleVerifyEmailAsync));
                content.AddComponentParameter(28, "ChildContent",
                    (RenderFragment)(label => label.AddContent(0, L["Sync.Action.VerifyEmail"])));
                content.CloseComponent();
            }
            else if (!string.IsNullOrWhiteSpace(precheck.ActionHref))
            {
                content.OpenComponent<SxButton>(30);
                content.AddComponentParameter(31, "Appearance", ButtonAppearance.Accent);
                content.AddComponentParameter(32, "Size", ControlSize.Small);
                content.AddComponentParameter(33, "IconStart", "arrows-rotate");
                content.AddComponentParameter(34, "Href", precheck.ActionHref);
                content.AddComponentParameter(35, "Target", "_blank");
                content.AddComponentParameter(36, "ChildContent",
                    (RenderFragment)(label => label.AddContent(0, L["Sync.Action.VerifyEmail"])));
                content.CloseComponent();
            }

            // The same choice as for the verify button, made separately, so the change-email
            // button can exist while the verify button is missing when only SecondaryActionHref is
            // set.
            if (this.EmailActions != null)
            {
                content.OpenComponent<SxButton>(40);
                content.AddComponentParameter(41, "Appearance", ButtonAppearance.Outline);
                content.AddComponentParameter(42, "Size", ControlSize.Small);
                content.AddComponentParameter(43, "IconStart", "pen");
                content.AddComponentParameter(44, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, HandleChangeEmailAsync));
                content.AddComponentParameter(45, "ChildContent",
                    (RenderFragment)(label => label.AddContent(0, L["Sync.Action.ChangeEmail"])));
                content.CloseComponent();
            }
            else if (!string.IsNullOrWhiteSpace(precheck.SecondaryActionHref))
            {
                content.OpenComponent<SxButton>(50);
                content.AddComponentParameter(51, "Appearance", ButtonAppearance.Outline);
                content.AddComponentParameter(52, "Size", ControlSize.Small);
                content.AddComponentParameter(53, "IconStart", "pen");
                content.AddComponentParameter(54, "Href", precheck.SecondaryActionHref);
                content.AddComponentParameter(55, "Target", "_blank");
                content.AddComponentParameter(56, "ChildContent",
                    (RenderFragment)(label => label.AddContent(0, L["Sync.Action.ChangeEmail"])));
                content.CloseComponent();
            }
            content.CloseElement();

            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    #endregion

    #region methods

    /// <summary>
    /// The modifier comes from the enum name in lower case. For example, Syncing gives
    /// "sx-sync-status-panel sx-sync-status-panel--syncing" before both are passed to CombineClass.
    /// </summary>
    private string GetClass()
    {
        var classes = new[]
        {
            "sx-sync-status-panel",
            $"sx-sync-status-panel--{SyncStatus.DisplayState.ToString().ToLower()}"
        };

        return CombineClass(classes);
    }

    /// <summary>
    /// The arms are tried in order. Pending with only remote changes shows a download icon, and any
    /// other pending case shows an upload icon, including when both sides have changes. Idle with a
    /// recorded sync gets a check. Error and never-synced Idle fall through to the plain cloud.
    /// </summary>
    private string GetStatusIconName()
    {
        return SyncStatus.DisplayState switch
        {
            SyncDisplayState.Syncing => "arrows-rotate",
            SyncDisplayState.Pending when SyncStatus.HasRemotePendingChanges && !SyncStatus.HasLocalPendingChanges
                => "cloud-arrow-down",
            SyncDisplayState.Pending => "cloud-arrow-up",
            SyncDisplayState.Idle when SyncStatus.LastSyncAt.HasValue => "circle-check",
            _ => "cloud"
        };
    }

    /// <summary>
    /// Mirrors the icon choice. Error and never-synced Idle get the neutral class, because only
    /// Idle with LastSyncAt counts as success.
    /// </summary>
    private string GetStatusIconClass()
    {
        return SyncStatus.DisplayState switch
        {
            SyncDisplayState.Syncing => "sx-sync-status-panel-spinning",
            SyncDisplayState.Pending => "sx-sync-status-panel-icon-pending",
            SyncDisplayState.Idle when SyncStatus.LastSyncAt.HasValue => "sx-sync-status-panel-icon-success",
            _ => "sx-sync-status-panel-icon-neutral"
        };
    }

    /// <summary>
    /// The pending text distinguishes three cases: both sides have changes, only remote changes,
    /// and local-only or neither. Idle with a sync time appends the local 24-hour time, so a sync
    /// at 14:05 local reads as the idle text, a dash, and the last-sync text formatted with
    /// "14:05". Error and never-synced Idle show the Ready text.
    /// </summary>
    private string GetStatusText()
    {
        return SyncStatus.DisplayState switch
        {
            SyncDisplayState.Syncing => GetPhaseText(),
            SyncDisplayState.Pending when SyncStatus.HasLocalPendingChanges && SyncStatus.HasRemotePendingChanges
                => L["Sync.Status.PendingBoth"],
            SyncDisplayState.Pending when SyncStatus.HasRemotePendingChanges => L["Sync.Status.RemotePending"],
            SyncDisplayState.Pending => L["Sync.Status.Pending"],
            SyncDisplayState.Idle when SyncStatus.LastSyncAt.HasValue => L["Sync.Status.Idle"] + " — " +
                                                                         L["Sync.Status.LastSync",
                                                                             SyncStatus.LastSyncAt.Value.ToLocalTime()
                                                                                 .ToString("HH:mm")],
            _ => L["Sync.Status.Ready"]
        };
    }

    /// <summary>
    /// Both classes are always present, so the slot keeps its place in the layout and only its
    /// visibility class changes with the state.
    /// </summary>
    private string GetProgressSlotClass()
    {
        var classes = new[]
        {
            "sx-sync-status-panel-progress-slot",
            SyncStatus.DisplayState == SyncDisplayState.Syncing ? "sx-is-visible" : "sx-is-hidden"
        };

        return CombineClass(classes);
    }

    /// <summary>
    /// Missing progress and any phase not listed fall back to the checking text. The phase key is
    /// formatted with the table's display name, or with an empty string when no table is set.
    /// Counts are appended only when TotalItems is positive, so 12 of 40 adds " (12/40)".
    /// </summary>
    private string GetPhaseText()
    {
        var progress = SyncStatus.CurrentProgress;
        if (progress == null)
            return L["Sync.Progress.Checking"];

        var phaseKey = progress.Phase switch
        {
            SyncPhase.Checking => "Sync.Progress.Checking",
            SyncPhase.Pulling => "Sync.Progress.Pulling",
            SyncPhase.Pushing => "Sync.Progress.Pushing",
            SyncPhase.Completed => "Sync.Progress.Done",
            _ => "Sync.Progress.Checking"
        };

        var tableName = progress.CurrentTable != null
            ? L[phaseKey, SyncEntityDisplayText.GetTableDisplayName(L, progress.CurrentTable)]
            : L[phaseKey, ""];

        if (progress.TotalItems > 0)
            tableName += $" ({progress.ProcessedItems}/{progress.TotalItems})";

        return tableName;
    }

    /// <summary>
    /// Outside Syncing this gives 0 so the hidden bar shows empty. During Syncing it can give null
    /// when no totals are known yet.
    /// </summary>
    private double? GetRenderedProgressValue()
    {
        if (SyncStatus.DisplayState != SyncDisplayState.Syncing)
            return 0;

        return GetProgressValue();
    }

    /// <summary>
    /// Returns null when no total is known, which also avoids dividing by zero. The cast to double
    /// comes before the division, so 12 of 40 gives 30 rather than an integer 0 times 100.
    /// </summary>
    private double? GetProgressValue()
    {
        var progress = SyncStatus.CurrentProgress;
        if (progress == null || progress.TotalItems <= 0)
            return null;

        return (double)progress.ProcessedItems / progress.TotalItems * 100;
    }

    /// <summary>
    /// The service may raise the event outside the renderer's synchronization context, so the
    /// re-render goes through InvokeAsync. The returned task is discarded, so this handler does not
    /// observe a failure in that call.
    /// </summary>
    private void OnStateChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Returns without doing anything when no service is registered. A failure without a message
    /// leaves the error cleared rather than showing an empty line. A failure with a message stores
    /// it and forces a render so the email verification bar shows it.
    /// </summary>
    private async Task HandleVerifyEmailAsync()
    {
        if (this.EmailActions == null)
            return;

        _emailActionError = null;
        var result = await this.EmailActions.BeginVerifyEmailAsync();
        if (!result.Success && !string.IsNullOrWhiteSpace(result.ErrorMessage))
        {
            _emailActionError = result.ErrorMessage;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Same flow as HandleVerifyEmailAsync, except that it starts the change-email action. Both
    /// handlers share the single error field, so the latest attempt's error replaces the earlier
    /// one.
    /// </summary>
    private async Task HandleChangeEmailAsync()
    {
        if (this.EmailActions == null)
            return;

        _emailActionError = null;
        var result = await this.EmailActions.BeginChangeEmailAsync();
        if (!result.Success && !string.IsNullOrWhiteSpace(result.ErrorMessage))
        {
            _emailActionError = result.ErrorMessage;
            await InvokeAsync(StateHasChanged);
        }
    }

    private Task HandleConfigServer()
    {
        // If an explicit callback was provided, use it
        if (OnConfigServer.HasDelegate)
            return OnConfigServer.InvokeAsync();

        // Otherwise navigate to server config
        if (ShellNav != null)
            return ShellNav.NavigateAsync(new SxAppShellNavigateRequest { Href = "/servers" });

        // The arguments are forceLoad false and replace false, so this is client-side routing that
        // adds a history entry rather than a full page reload.
        Navigation.NavigateTo("/servers", false, false);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Removes the handler added in OnInitialized. Without this the service would keep a reference
    /// to the disposed panel and keep asking it to re-render.
    /// </summary>
    public void Dispose()
    {
        SyncStatus.StateChanged -= OnStateChanged;
    }

    #endregion
}

/*
 * Renders the mode-choice step of the identity setup: a short prompt and three clickable cards for
 * connecting to an OIDC server, deploying or starting the local environment, and mock mode. The
 * Detection parameter drives what the cards show. A Keycloak state of Running or Unhealthy
 * switches the deploy card's wording, and a Running Keycloak adds a badge to the OIDC card. A
 * missing or stopped Docker greys out the deploy card, blocks its click and shows a warning with a
 * Re-detect button. Clicks go to the parent through OnModeSelected, SelectedMode picks the card
 * that gets the selected style, and the card classes come from the style block emitted after the
 * stack.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components.Identity.Setup.Models;
using BrinoRex.Blazor;
using BrinoRex.Blazor.Components;

namespace BrinoRex.Blazor.Components.Identity.Setup;

public class ModeSelectionStepContent : ComponentBase
{
    [Parameter]
    public DetectionResult? Detection { get; set; }

    [Parameter]
    public SetupMode SelectedMode { get; set; }

    [Parameter]
    public EventCallback<SetupMode> OnModeSelected { get; set; }

    [Parameter]
    public EventCallback OnRefresh { get; set; }

    /// <summary>
    /// True only while HandleRefresh is awaiting OnRefresh; it feeds the Re-detect button's Loading
    /// state.
    /// </summary>
    private bool IsRefreshing { get; set; }

    /// <summary>
    /// Null-propagation makes this false when Detection is null, so with no detection result the
    /// deploy card uses the Deploy wording. Any Keycloak state other than Running or Unhealthy also
    /// gives false.
    /// </summary>
    private bool IsAlreadyDeployed =>
        Detection?.Services.Keycloak is ServiceState.Running or ServiceState.Unhealthy;

    private string DeployCardTitle => IsAlreadyDeployed
        ? "Start Local Environment"
        : "Deploy Local Environment";

    /// <summary>
    /// Chosen by the same IsAlreadyDeployed test as the title, so title and description always
    /// switch together.
    /// </summary>
    private string DeployCardDescription => IsAlreadyDeployed
        ? "Start existing Keycloak + DataServer containers"
        : "One-click deploy Keycloak + DataServer via Docker";

    /// <summary>
    /// The outer vertical stack holds the prompt and a nested stack of three cards, and each card
    /// is a horizontal stack of an icon and a vertical text column. Sequence numbers are literals
    /// fixed per source position, including inside the conditional branches. This lets the renderer
    /// diff correctly when the Keycloak badge or the Docker warning appears or disappears between
    /// renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(2, "Gap", ControlSize.Large);
        builder.AddComponentParameter(3, "HorizontalAlignment", HorizontalAlignment.Stretch);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(outer =>
        {
            outer.OpenComponent<SxTypography>(5);
            outer.AddComponentParameter(6, "Variant", TypographyVariant.Body);
            outer.AddAttribute(7, "ChildContent", (RenderFragment)(text =>
                text.AddMarkupContent(8, "\n        Choose how you want to configure authentication:\n    ")));
            outer.CloseComponent();
            outer.AddMarkupContent(9, "\n\n    ");

            outer.OpenComponent<SxStack>(10);
            outer.AddComponentParameter(11, "Orientation", StackOrientation.Vertical);
            outer.AddComponentParameter(12, "Gap", ControlSize.Large);
            outer.AddComponentParameter(13, "HorizontalAlignment", HorizontalAlignment.Stretch);
            outer.AddAttribute(14, "ChildContent", (RenderFragment)(cards =>
            {
                // Connect to an existing OIDC server
                cards.OpenComponent<SxStack>(15);
                cards.AddComponentParameter(16, "Orientation", StackOrientation.Horizontal);
                cards.AddComponentParameter(17, "Gap", ControlSize.Medium);
                // The OIDC card never gets the disabled flag, since choosing it does not depend on
                // anything detected.
                cards.AddComponentParameter(18, "Class", GetModeCardClass(SetupMode.ConnectOIDC));
                // Fires OnModeSelected on every click, even when Detection is null.
                cards.AddComponentParameter(19, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OnModeSelected.InvokeAsync(SetupMode.ConnectOIDC)));
                cards.AddAttribute(20, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<SxIcon>(21);
                    card.AddComponentParameter(22, "Name", "link");
                    card.AddComponentParameter(23, "Size", IconSize.Size32);
                    card.CloseComponent();
                    card.AddMarkupContent(24, "\n            ");
                    card.OpenComponent<SxStack>(25);
                    card.AddComponentParameter(26, "Orientation", StackOrientation.Vertical);
                    card.AddComponentParameter(27, "Gap", ControlSize.XSmall);
                    card.AddAttribute(28, "ChildContent", (RenderFragment)(body =>
                    {
                        body.OpenComponent<SxTypography>(29);
                        body.AddComponentParameter(30, "Variant", TypographyVariant.BodyStrong);
                        body.AddAttribute(31, "ChildContent", (RenderFragment)(text =>
                            text.AddContent(32, "Connect to OIDC Server")));
                        body.CloseComponent();
                        body.AddMarkupContent(33, "\n                ");
                        body.OpenComponent<SxTypography>(34);
                        body.AddComponentParameter(35, "Variant", TypographyVariant.Caption);
                        body.AddAttribute(36, "ChildContent", (RenderFragment)(text =>
                            text.AddMarkupContent(37, "\n                    Connect to existing Keycloak, Auth0, or Azure AD\n                ")));
                        body.CloseComponent();
                        // Uses == rather than the pattern in IsAlreadyDeployed, so an Unhealthy
                        // Keycloak switches the deploy card to Start wording but puts no badge
                        // here. A null Detection also shows no badge.
                        if (Detection?.Services.Keycloak == ServiceState.Running)
                        {
                            body.OpenComponent<SxBadge>(38);
                            body.AddComponentParameter(39, "Appearance", BadgeAppearance.Brand);
                            body.AddAttribute(40, "ChildContent", (RenderFragment)(text =>
                                text.AddContent(41, "Keycloak detected")));
                            body.CloseComponent();
                        }
                    }));
                    card.CloseComponent();
                }));
                cards.CloseComponent();
                cards.AddMarkupContent(42, "\n\n        ");

                // Deploy or start the local environment
                cards.OpenComponent<SxStack>(43);
                cards.AddComponentParameter(44, "Orientation", StackOrientation.Horizontal);
                cards.AddComponentParameter(45, "Gap", ControlSize.Medium);
                // The disabled flag is true when Detection is null or Docker.Running is not true.
                // For example, SelectedMode DeployLocal with Docker down yields "mode-card
                // selected disabled".
                cards.AddComponentParameter(46, "Class", GetModeCardClass(SetupMode.DeployLocal, Detection?.Docker.Running != true));
                cards.AddComponentParameter(47, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        // Same test as the disabled class, so a greyed-out card also ignores
                        // clicks rather than only looking inactive.
                        if (Detection?.Docker.Running == true)
                        {
                            OnModeSelected.InvokeAsync(SetupMode.DeployLocal);
                        }
                    }));
                cards.AddAttribute(48, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<SxIcon>(49);
                    card.AddComponentParameter(50, "Name", "server");
                    card.AddComponentParameter(51, "Size", IconSize.Size32);
                    card.CloseComponent();
                    card.AddMarkupContent(52, "\n            ");
                    card.OpenComponent<SxStack>(53);
                    card.AddComponentParameter(54, "Orientation", StackOrientation.Vertical);
                    card.AddComponentParameter(55, "Gap", ControlSize.XSmall);
                    card.AddAttribute(56, "ChildContent", (RenderFragment)(body =>
                    {
                        body.OpenComponent<SxStack>(57);
                        body.AddComponentParameter(58, "Orientation", StackOrientation.Horizontal);
                        body.AddComponentParameter(59, "Gap", ControlSize.Small);
                        body.AddAttribute(60, "ChildContent", (RenderFragment)(header =>
                        {
                            header.OpenComponent<SxTypography>(61);
                            header.AddComponentParameter(62, "Variant", TypographyVariant.BodyStrong);
                            header.AddAttribute(63, "ChildContent", (RenderFragment)(text =>
                                text.AddContent(64, DeployCardTitle)));
                            header.CloseComponent();
                            header.AddMarkupContent(65, "\n                    ");
                            // The Recommended badge is shown whatever the Docker or Keycloak
                            // state.
                            header.OpenComponent<SxBadge>(66);
                            header.AddComponentParameter(67, "Appearance", BadgeAppearance.Brand);
                            header.AddAttribute(68, "ChildContent", (RenderFragment)(text =>
                                text.AddContent(69, "Recommended")));
                            header.CloseComponent();
                        }));
                        body.CloseComponent();
                        body.AddMarkupContent(70, "\n                ");
                        body.OpenComponent<SxTypography>(71);
                        body.AddComponentParameter(72, "Variant", TypographyVariant.Caption);
                        body.AddAttribute(73, "ChildContent", (RenderFragment)(text =>
                            text.AddContent(74, DeployCardDescription)));
                        body.CloseComponent();
                        // The warning row appears exactly when the card is disabled. Its Re-detect
                        // button is the only place on this step that triggers OnRefresh.
                        if (Detection?.Docker.Running != true)
                        {
                            body.OpenComponent<SxStack>(75);
                            body.AddComponentParameter(76, "Orientation", StackOrientation.Horizontal);
                            body.AddComponentParameter(77, "Gap", ControlSize.Small);
                            body.AddComponentParameter(78, "VerticalAlignment", VerticalAlignment.Center);
                            body.AddAttribute(79, "ChildContent", (RenderFragment)(warning =>
                            {
                                warning.OpenComponent<SxTypography>(80);
                                warning.AddComponentParameter(81, "Variant", TypographyVariant.Caption);
                                warning.AddComponentParameter(82, "Style", "color: var(--sx-colorDangerForeground1);");
                                warning.AddAttribute(83, "ChildContent", (RenderFragment)(text =>
                                    text.AddMarkupContent(84, "\n                            Requires Docker Desktop (not detected)\n                        ")));
                                warning.CloseComponent();
                                warning.AddMarkupContent(85, "\n                        ");
                                warning.OpenComponent<SxButton>(86);
                                warning.AddComponentParameter(87, "Appearance", ButtonAppearance.Lightweight);
                                warning.AddComponentParameter(88, "Size", ControlSize.Small);
                                // This reflects IsRefreshing on screen because the click callback
                                // is created with this component as receiver. ComponentBase then
                                // re-renders while the handler is pending and again when it
                                // finishes.
                                warning.AddComponentParameter(89, "Loading", IsRefreshing);
                                warning.AddComponentParameter(90, "OnClick",
                                    EventCallback.Factory.Create<MouseEventArgs>(this, HandleRefresh));
                                warning.AddAttribute(91, "ChildContent", (RenderFragment)(text =>
                                    text.AddMarkupContent(92, "\n                            Re-detect\n                        ")));
                                warning.CloseComponent();
                            }));
                            body.CloseComponent();
                        }
                    }));
                    card.CloseComponent();
                }));
                cards.CloseComponent();
                cards.AddMarkupContent(93, "\n\n        ");

                // Mock mode
                cards.OpenComponent<SxStack>(94);
                cards.AddComponentParameter(95, "Orientation", StackOrientation.Horizontal);
                cards.AddComponentParameter(96, "Gap", ControlSize.Medium);
                cards.AddComponentParameter(97, "Class", GetModeCardClass(SetupMode.Mock));
                // Like the OIDC card, the mock card is never disabled and reports its selection on
                // every click.
                cards.AddComponentParameter(98, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OnModeSelected.InvokeAsync(SetupMode.Mock)));
                cards.AddAttribute(99, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<SxIcon>(100);
                    card.AddComponentParameter(101, "Name", "flask");
                    card.AddComponentParameter(102, "Size", IconSize.Size32);
                    card.CloseComponent();
                    card.AddMarkupContent(103, "\n            ");
                    card.OpenComponent<SxStack>(104);
                    card.AddComponentParameter(105, "Orientation", StackOrientation.Vertical);
                    card.AddComponentParameter(106, "Gap", ControlSize.XSmall);
                    card.AddAttribute(107, "ChildContent", (RenderFragment)(body =>
                    {
                        body.OpenComponent<SxTypography>(108);
                        body.AddComponentParameter(109, "Variant", TypographyVariant.BodyStrong);
                        body.AddAttribute(110, "ChildContent", (RenderFragment)(text =>
                            text.AddContent(111, "Mock Mode")));
                        body.CloseComponent();
                        body.AddMarkupContent(112, "\n                ");
                        body.OpenComponent<SxTypography>(113);
                        body.AddComponentParameter(114, "Variant", TypographyVariant.Caption);
                        body.AddAttribute(115, "ChildContent", (RenderFragment)(text =>
                            text.AddMarkupContent(116, "\n                    For development only - no real authentication\n                ")));
                        body.CloseComponent();
                    }));
                    card.CloseComponent();
                }));
                cards.CloseComponent();
            }));
            outer.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(117, "\n\n");
        // Defines mode-card and its selected and disabled variants used by GetModeCardClass. A
        // disabled card gets half opacity, a not-allowed cursor and no hover highlight because of
        // the :not(.disabled) selector.
        builder.AddMarkupContent(118, "<style>\n    .mode-card {\n        padding: var(--sx-spacing-sm) var(--sx-spacing-md);\n        border-radius: var(--sx-radius-md);\n        cursor: pointer;\n        transition: background 0.15s ease;\n    }\n    .mode-card:hover:not(.disabled) {\n        background: var(--sx-color-neutral-background-3);\n    }\n    .mode-card.selected {\n        background: var(--sx-color-brand-background-2);\n    }\n    .mode-card.disabled {\n        opacity: 0.5;\n        cursor: not-allowed;\n    }\n</style>");
    }

    /// <summary>
    /// Sets the flag before awaiting so the re-render ComponentBase performs when the handler
    /// yields shows the button as loading. The flag is cleared after OnRefresh completes, followed
    /// by another re-render. If OnRefresh throws, the reset line is not reached. New detection
    /// results arrive only if the parent updates the Detection parameter.
    /// </summary>
    private async Task HandleRefresh()
    {
        IsRefreshing = true;
        await OnRefresh.InvokeAsync();
        IsRefreshing = false;
    }

    /// <summary>
    /// Builds a space-separated class list: the base mode-card, plus selected when mode equals
    /// SelectedMode, plus disabled when requested. Example: GetModeCardClass(SetupMode.Mock) with
    /// SelectedMode ConnectOIDC returns just "mode-card".
    /// </summary>
    private string GetModeCardClass(SetupMode mode, bool disabled = false)
    {
        var classes = "mode-card";
        if (SelectedMode == mode) classes += " selected";
        if (disabled) classes += " disabled";
        return classes;
    }
}

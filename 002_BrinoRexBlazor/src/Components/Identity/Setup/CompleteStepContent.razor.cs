/*
 * Renders the final confirmation panel of the identity setup flow as a centered vertical stack
 * containing a success icon, a heading, a summary that depends on the selected mode, and a caption
 * hint. The render tree is built by hand in BuildRenderTree with nested ChildContent fragments
 * rather than from markup. For ConnectOIDC and DeployLocal, the summary shows the Authority of the
 * OIDC config in bold. For Mock, it shows fixed text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Components.Identity.Setup.Models;

namespace BrinoRex.Blazor.Components.Identity.Setup;

/// <summary>
/// Code-behind for the complete step content.
/// </summary>
public class CompleteStepContent : ComponentBase
{
    /// <summary>
    /// Gets or sets the OIDC configuration.
    /// </summary>
    [Parameter]
    public OidcConfig? Config { get; set; }

    /// <summary>
    /// Gets or sets the mock configuration.
    /// </summary>
    [Parameter]
    public MockConfig? MockConfig { get; set; }

    /// <summary>
    /// Gets or sets the selected identity framework mode.
    /// </summary>
    [Parameter]
    public SetupMode SelectedMode { get; set; }

    /// <summary>
    /// Renders the success icon, heading, mode-specific summary and hint.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals tied to each source position so Blazor's diff can
        // match frames across renders, and each must stay unique within this method.
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(2, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(3, "HorizontalAlignment", HorizontalAlignment.Center);
        // The fragment runs when SxStack renders its child content, so SelectedMode and Config are
        // read at that point.
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<SxIcon>(5);
            stack.AddComponentParameter(6, "Name", "check-circle");
            stack.AddComponentParameter(7, "Size", IconSize.Size48);
            stack.AddComponentParameter(8, "Style", "color: var(--sx-colorSuccessForeground1);");
            stack.CloseComponent();
            stack.AddMarkupContent(9, "\n\n    ");

            stack.OpenComponent<SxTypography>(10);
            stack.AddComponentParameter(11, "Variant", TypographyVariant.H3);
            stack.AddAttribute(12, "ChildContent", (RenderFragment)(heading =>
            {
                heading.AddContent(13, "Setup Complete!");
            }));
            stack.CloseComponent();
            stack.AddMarkupContent(14, "\n\n    ");

            stack.OpenComponent<SxTypography>(15);
            stack.AddComponentParameter(16, "Variant", TypographyVariant.Body);
            stack.AddComponentParameter(17, "Style", "text-align: center;");
            stack.AddAttribute(18, "ChildContent", (RenderFragment)(summary =>
            {
                // A mode outside these three cases adds nothing, which leaves the body typography
                // in place but empty.
                switch (SelectedMode)
                {
                    case SetupMode.ConnectOIDC:
                        summary.AddContent(19, "Your application is now configured to use OIDC authentication with ");
                        summary.OpenElement(20, "strong");
                        // When Config or its Authority is null, the strong element renders with no
                        // text.
                        summary.AddContent(21, Config?.Authority);
                        summary.CloseElement();
                        summary.AddContent(22, ".");
                        break;
                    case SetupMode.DeployLocal:
                        // This branch uses its own sequence numbers, 23 to 26, rather than reusing
                        // 19 to 22, so the diff treats a change of mode as different frames
                        // instead of patching text in place.
                        summary.AddContent(23, "Local identity services have been deployed. Keycloak authority is ");
                        summary.OpenElement(24, "strong");
                        summary.AddContent(25, Config?.Authority);
                        summary.CloseElement();
                        summary.AddContent(26, ".");
                        break;
                    case SetupMode.Mock:
                        summary.AddContent(27, "Mock authentication has been configured for development.");
                        break;
                }
            }));
            stack.CloseComponent();
            stack.AddMarkupContent(28, "\n\n    ");

            stack.OpenComponent<SxTypography>(29);
            stack.AddComponentParameter(30, "Variant", TypographyVariant.Caption);
            stack.AddAttribute(31, "ChildContent", (RenderFragment)(hint =>
            {
                // The string is inserted as raw markup, but it contains no tags, so it appears as
                // plain text with visible quotes.
                hint.AddMarkupContent(32, "\n        Click \"Login Now\" to test your new configuration.\n    ");
            }));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }
}

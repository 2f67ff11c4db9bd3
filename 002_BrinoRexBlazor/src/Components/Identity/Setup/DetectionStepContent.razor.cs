/*
 * Renders the environment-detection step in one of three states. While IsLoading is true it shows
 * a spinner with "Detecting environment...". Once a DetectionResult is present it shows four
 * DetectionItem rows, and with no result it shows nothing. Each row's text and colour come from a
 * small mapping method that reads one part of the result, and AddDetectionItem places that row
 * into the tree.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Components.Identity.Setup.Models;

namespace BrinoRex.Blazor.Components.Identity.Setup;

public class DetectionStepContent : ComponentBase
{
    [Parameter]
    public DetectionResult? Detection { get; set; }

    [Parameter]
    public bool IsLoading { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(2, "Gap", ControlSize.Medium);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            // Loading takes priority. The early return skips the result list even when Detection
            // is already set.
            if (IsLoading)
            {
                content.OpenComponent<SxStack>(4);
                content.AddComponentParameter(5, "Orientation", StackOrientation.Horizontal);
                content.AddComponentParameter(6, "Gap", ControlSize.Small);
                content.AddComponentParameter(7, "VerticalAlignment", VerticalAlignment.Center);
                content.AddAttribute(8, "ChildContent", (RenderFragment)(loading =>
                {
                    loading.OpenComponent<SxProgressRing>(9);
                    loading.AddComponentParameter(10, "Size", ControlSize.Small);
                    loading.CloseComponent();
                    loading.AddContent(11, " ");
                    loading.OpenComponent<SxTypography>(12);
                    loading.AddAttribute(13, "ChildContent", (RenderFragment)(text =>
                        text.AddContent(14, "Detecting environment...")));
                    loading.CloseComponent();
                }));
                content.CloseComponent();
                return;
            }

            // A null Detection while not loading leaves the outer stack empty.
            if (Detection != null)
            {
                content.OpenComponent<SxStack>(15);
                content.AddComponentParameter(16, "Orientation", StackOrientation.Vertical);
                content.AddComponentParameter(17, "Gap", ControlSize.Small);
                content.AddAttribute(18, "ChildContent", (RenderFragment)(items =>
                {
                    // Each row uses three sequence numbers (the component plus two parameters).
                    // That is why the rows start at 19, 23, 27 and 31, leaving 22, 26 and 30 for
                    // the spacer text between them.
                    AddDetectionItem(items, 19, "Configuration", GetConfigStatus());
                    items.AddContent(22, " ");
                    AddDetectionItem(items, 23, "Docker", GetDockerStatus());
                    items.AddContent(26, " ");
                    AddDetectionItem(items, 27, "Keycloak", GetKeycloakStatus());
                    items.AddContent(30, " ");
                    AddDetectionItem(items, 31, "SharedProfile API", GetSharedProfileStatus());
                }));
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The component frame uses sequence itself, and Label and Status use sequence+1 and
    /// sequence+2. Callers must therefore space their calls at least three numbers apart.
    /// </summary>
    private static void AddDetectionItem(RenderTreeBuilder builder, int sequence, string label, (string Text, string Color) status)
    {
        builder.OpenComponent<DetectionItem>(sequence);
        builder.AddComponentParameter(sequence + 1, "Label", label);
        builder.AddComponentParameter(sequence + 2, "Status", status);
        builder.CloseComponent();
    }

    /// <summary>
    /// A null Detection, or any state other than Found or NotFound, falls to the default arm and
    /// shows "Error".
    /// </summary>
    private (string Text, string Color) GetConfigStatus() => Detection?.ConfigFile switch
    {
        ConfigStatus.Found => ("Found", "var(--sx-colorSuccessForeground1)"),
        ConfigStatus.NotFound => ("Not found", "var(--sx-color-neutral-foreground-3)"),
        _ => ("Error", "var(--sx-colorDangerForeground1)")
    };

    /// <summary>
    /// Checks run in order: missing result or not installed, then not running, then running with
    /// the reported version in parentheses.
    /// </summary>
    private (string Text, string Color) GetDockerStatus()
    {
        if (Detection?.Docker.Installed != true)
            return ("Not installed", "var(--sx-color-neutral-foreground-3)");
        // Detection is non-null here, because the previous check returned whenever it was null.
        if (!Detection.Docker.Running)
            return ("Not running", "var(--sx-colorWarningForeground1)");
        return ($"Running ({Detection.Docker.Version})", "var(--sx-colorSuccessForeground1)");
    }

    /// <summary>
    /// Only Running and Stopped have their own arms. A null result or any other state shows "Not
    /// found".
    /// </summary>
    private (string Text, string Color) GetKeycloakStatus() => Detection?.Services.Keycloak switch
    {
        ServiceState.Running => ("Running", "var(--sx-colorSuccessForeground1)"),
        ServiceState.Stopped => ("Stopped", "var(--sx-colorWarningForeground1)"),
        _ => ("Not found", "var(--sx-color-neutral-foreground-3)")
    };

    /// <summary>
    /// Same mapping as the Keycloak row, applied to the SharedProfile service state.
    /// </summary>
    private (string Text, string Color) GetSharedProfileStatus() => Detection?.Services.SharedProfile switch
    {
        ServiceState.Running => ("Running", "var(--sx-colorSuccessForeground1)"),
        ServiceState.Stopped => ("Stopped", "var(--sx-colorWarningForeground1)"),
        _ => ("Not found", "var(--sx-color-neutral-foreground-3)")
    };
}

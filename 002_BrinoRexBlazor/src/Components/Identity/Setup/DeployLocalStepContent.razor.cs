/*
 * Renders the local-deployment step of the identity setup as a hand-built Blazor render tree that
 * switches between two views. While IsDeploying or DeployFailed is set, it shows a status view: a
 * progress bar, the current step text, an error bar, the log and, after a failure, Retry and Back
 * buttons. Otherwise it shows a form with two port fields, a realm name and a warning when Docker
 * is not reported as running. The component keeps no state of its own. Each edit goes to the
 * parent through OptionsChanged as a new DeploymentOptions copy, so the parent must pass the
 * updated object back in as a parameter.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components.Identity.Setup.Models;

namespace BrinoRex.Blazor.Components.Identity.Setup;

public class DeployLocalStepContent : ComponentBase
{
    /// <summary>
    /// Only Docker.Running is read here. A null value counts the same as "not running", so the
    /// warning shows until a detection result arrives.
    /// </summary>
    [Parameter]
    public DetectionResult? Detection { get; set; }

    /// <summary>
    /// Never assigned by this component. Edits build a copy with a `with` expression and raise
    /// OptionsChanged, so the inputs show a new value only after the parent re-renders with it.
    /// </summary>
    [Parameter]
    public DeploymentOptions Options { get; set; } = new();

    [Parameter]
    public EventCallback<DeploymentOptions> OptionsChanged { get; set; }

    /// <summary>
    /// Can be null before the first report. The status view then falls back to 0% and the text
    /// "Starting deployment...".
    /// </summary>
    [Parameter]
    public DeploymentProgress? Progress { get; set; }

    /// <summary>
    /// Together with DeployFailed this picks the view: either flag true shows the status view, and
    /// both false show the options form. Only this flag adds the progress bar.
    /// </summary>
    [Parameter]
    public bool IsDeploying { get; set; }

    /// <summary>
    /// Adds the error bar and the Retry/Back buttons. It also keeps the status view on screen after
    /// IsDeploying goes false.
    /// </summary>
    [Parameter]
    public bool DeployFailed { get; set; }

    /// <summary>
    /// Rendered in list order, and an empty list hides the whole log box. Count is read without a
    /// null check, so the list must not be null.
    /// </summary>
    [Parameter]
    public List<DeploymentLogEntry> LogEntries { get; set; } = new();

    /// <summary>
    /// Only reachable through the Retry button, which exists only while DeployFailed is true.
    /// </summary>
    [Parameter]
    public EventCallback OnRetry { get; set; }

    [Parameter]
    public EventCallback OnBack { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals that Blazor uses to match frames between renders. The
    /// status helpers use 4–54 and the form uses 55–82, so the two branches never share a number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(2, "Gap", ControlSize.Medium);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            if (IsDeploying || DeployFailed)
                BuildDeploymentStatus(content);
            else
                BuildOptionsForm(content);
        }));
        builder.CloseComponent();
    }

    private void BuildDeploymentStatus(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(4);
        builder.AddComponentParameter(5, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(6, "Gap", ControlSize.Small);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(status =>
        {
            if (IsDeploying)
            {
                status.OpenComponent<SxProgress>(8);
                // A null Progress shows 0 against a fixed Max of 100, so PercentComplete is read
                // on a 0–100 scale.
                status.AddComponentParameter(9, "Value", (double?)(Progress?.PercentComplete ?? 0));
                status.AddComponentParameter(10, "Max", 100d);
                status.CloseComponent();
            }

            status.OpenComponent<SxTypography>(11);
            status.AddComponentParameter(12, "Variant", TypographyVariant.Body);
            status.AddAttribute(13, "ChildContent", (RenderFragment)(text =>
                text.AddContent(14, Progress?.Step ?? "Starting deployment...")));
            status.CloseComponent();

            // The error bar can appear mid-deployment when a progress report sets IsError, and
            // always when DeployFailed is set. Its text prefers Progress.Message and otherwise
            // points the user to the log.
            if ((Progress?.IsError ?? false) || DeployFailed)
            {
                status.OpenComponent<SxMessageBar>(15);
                status.AddComponentParameter(16, "Intent", MessageIntent.Error);
                status.AddAttribute(17, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(18, Progress?.Message ?? "Deployment failed. Please check the logs below.")));
                status.CloseComponent();
            }

            // The log is shown in both the running and failed states, as soon as it has at least
            // one entry.
            if (LogEntries.Count > 0)
                BuildLog(status);

            if (DeployFailed)
                BuildFailureActions(status);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds a 200px-high scrolling box with a caption, then one monospace line per entry. Each
    /// line is formatted like "[14:05:09] message", and HH gives a 24-hour clock.
    /// </summary>
    private void BuildLog(RenderTreeBuilder builder)
    {
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "deploy-log-container");
        builder.AddAttribute(21, "style", "max-height: 200px; overflow-y: auto; background: var(--sx-color-neutral-background-3); border-radius: var(--sx-radius-md); padding: var(--sx-spacing-sm) var(--sx-spacing-md);");

        builder.OpenComponent<SxTypography>(22);
        builder.AddComponentParameter(23, "Variant", TypographyVariant.Caption);
        builder.AddComponentParameter(24, "Style", "margin-bottom: var(--sx-spacing-xs);");
        builder.AddAttribute(25, "ChildContent", (RenderFragment)(text =>
            text.AddContent(26, "Deployment Log")));
        builder.CloseComponent();

        // Sequence numbers 27–35 repeat for every entry, which is the usual loop pattern. No key
        // is set, so lines are matched by position between renders.
        foreach (var entry in LogEntries)
        {
            builder.OpenElement(27, "div");
            // The line colour comes from the entry's level. The timestamp span overrides it with a
            // muted colour, while the message text inherits the level colour.
            builder.AddAttribute(28, "style", "font-family: var(--sx-type-code-font-family); font-size: var(--sx-type-code-font-size); margin-bottom: 2px; color: " + GetLogColor(entry.Level) + ";");
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "style", "color: var(--sx-color-neutral-foreground-3);");
            builder.AddContent(31, "[");
            builder.AddContent(32, entry.Timestamp.ToString("HH:mm:ss"));
            builder.AddContent(33, "]");
            builder.CloseElement();
            builder.AddContent(34, " ");
            builder.AddContent(35, entry.Message);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Lays out Retry and "Back to Options" side by side. Each button adapts a parent EventCallback
    /// to a click callback, and the mouse event args are not passed on.
    /// </summary>
    private void BuildFailureActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(36);
        builder.AddComponentParameter(37, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(38, "Gap", ControlSize.Small);
        builder.AddAttribute(39, "ChildContent", (RenderFragment)(actions =>
        {
            actions.OpenComponent<SxButton>(40);
            actions.AddComponentParameter(41, "Appearance", ButtonAppearance.Accent);
            actions.AddComponentParameter(42, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRetry));
            actions.AddAttribute(43, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<SxIcon>(44);
                button.AddComponentParameter(45, "Name", "rotate-right");
                button.AddComponentParameter(46, "Size", IconSize.Size16);
                button.AddComponentParameter(47, "Style", "margin-right: var(--sx-spacing-xs);");
                button.CloseComponent();
                button.AddContent(48, "Retry");
            }));
            actions.CloseComponent();

            actions.AddContent(49, " ");

            actions.OpenComponent<SxButton>(50);
            actions.AddComponentParameter(51, "Appearance", ButtonAppearance.Outline);
            actions.AddComponentParameter(52, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
            actions.AddAttribute(53, "ChildContent", (RenderFragment)(button =>
                button.AddContent(54, "Back to Options")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the intro text, the three inputs and, when needed, the Docker warning. These sit
    /// directly in the outer stack's content, not inside a nested stack.
    /// </summary>
    private void BuildOptionsForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxTypography>(55);
        builder.AddComponentParameter(56, "Variant", TypographyVariant.Body);
        builder.AddAttribute(57, "ChildContent", (RenderFragment)(text =>
            text.AddContent(58, "Deploy a local identity environment using Docker.")));
        builder.CloseComponent();

        builder.OpenComponent<SxStack>(59);
        builder.AddComponentParameter(60, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(61, "Gap", ControlSize.Small);
        builder.AddAttribute(62, "ChildContent", (RenderFragment)(form =>
        {
            form.OpenComponent<SxInput>(63);
            form.AddComponentParameter(64, "Label", "Keycloak Port");
            form.AddComponentParameter(65, "Value", Options.KeycloakPort.ToString());
            // Text that does not parse replaces the port with 8080 instead of keeping the previous
            // value. For example, clearing the field gives "", TryParse fails, and KeycloakPort
            // becomes 8080.
            form.AddComponentParameter(66, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) =>
                UpdateOptions(Options with { KeycloakPort = int.TryParse(v, out var port) ? port : 8080 })));
            form.AddComponentParameter(67, "Type", TextFieldType.Number);
            form.CloseComponent();

            form.AddContent(68, " ");

            form.OpenComponent<SxInput>(69);
            form.AddComponentParameter(70, "Label", "DataServer Port");
            form.AddComponentParameter(71, "Value", Options.DataServerPort.ToString());
            // Same rule as the first port, with 5199 as the fallback when the text is not an
            // integer.
            form.AddComponentParameter(72, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) =>
                UpdateOptions(Options with { DataServerPort = int.TryParse(v, out var port) ? port : 5199 })));
            form.AddComponentParameter(73, "Type", TextFieldType.Number);
            form.CloseComponent();

            form.AddContent(74, " ");

            form.OpenComponent<SxInput>(75);
            form.AddComponentParameter(76, "Label", "Realm Name");
            form.AddComponentParameter(77, "Value", Options.RealmName);
            // The realm name is passed through unchanged, including an empty string.
            form.AddComponentParameter(78, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) =>
                UpdateOptions(Options with { RealmName = v })));
            form.CloseComponent();
        }));
        builder.CloseComponent();

        // `!= true` shows the warning both when Detection is null and when Docker is reported as
        // not running. The inputs above are still rendered in either case.
        if (Detection?.Docker.Running != true)
        {
            builder.OpenComponent<SxMessageBar>(79);
            builder.AddComponentParameter(80, "Intent", MessageIntent.Warning);
            builder.AddAttribute(81, "ChildContent", (RenderFragment)(text =>
                text.AddContent(82, "Docker is not running. Please start Docker Desktop to continue.")));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Returns the parent's task so the input's ValueChanged callback awaits it. If no listener is
    /// bound, InvokeAsync on an empty EventCallback simply completes.
    /// </summary>
    private async Task UpdateOptions(DeploymentOptions newOptions)
    {
        await OptionsChanged.InvokeAsync(newOptions);
    }

    /// <summary>
    /// Error, Warning and Success each map to their own status colour variable. Any other level
    /// falls back to the neutral foreground colour.
    /// </summary>
    private string GetLogColor(DeploymentLogLevel level) => level switch
    {
        DeploymentLogLevel.Error => "var(--sx-color-status-danger-foreground-1)",
        DeploymentLogLevel.Warning => "var(--sx-color-status-warning-foreground-1)",
        DeploymentLogLevel.Success => "var(--sx-color-status-success-foreground-1)",
        _ => "var(--sx-color-neutral-foreground-1)"
    };
}

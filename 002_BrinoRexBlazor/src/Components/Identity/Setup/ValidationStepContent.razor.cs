/*
 * Renders one wizard step that reports how the configuration validation went, building the render
 * tree by hand instead of from Razor markup. Everything sits inside one vertical stack. While
 * IsValidating is true it shows a progress ring with a caption and nothing else. A null
 * ValidationResult leaves the stack empty. Otherwise it shows either a success bar with the
 * issuer, or an error bar plus an extra warning when the error text looks like a local connection
 * failure. After either case it lists any individual checks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Components.Identity.Setup.Models;

namespace BrinoRex.Blazor.Components.Identity.Setup;

/// <summary>
/// Shows the result of the configuration validation.
/// </summary>
public class ValidationStepContent : ComponentBase
{
    [Parameter] public ValidationResult? ValidationResult { get; set; }
    [Parameter] public bool IsValidating { get; set; }

    /// <summary>
    /// True only for a failed result whose ErrorMessage is non-null and contains one of three
    /// phrases. string.Contains(string) is ordinal and case-sensitive, so "Could not connect to
    /// host" matches but "could not connect" does not.
    /// </summary>
    private bool IsLocalConnectionError =>
        ValidationResult is { Success: false } vr &&
        vr.ErrorMessage is not null &&
        (vr.ErrorMessage.Contains("Connection refused") ||
         vr.ErrorMessage.Contains("localhost") ||
         vr.ErrorMessage.Contains("Could not connect"));

    /// <summary>
    /// Each sequence number is a constant fixed to its call site, not a running counter, so
    /// Blazor's diff can match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The outer stack is emitted on every render, even when its child content ends up empty.
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(2, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(3, "HorizontalAlignment", HorizontalAlignment.Stretch);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
        {
            // Validation in progress takes priority: any ValidationResult left from an earlier run
            // is hidden until IsValidating turns false.
            if (IsValidating)
            {
                content.OpenComponent<SxStack>(5);
                content.AddComponentParameter(6, "Orientation", StackOrientation.Horizontal);
                content.AddComponentParameter(7, "Gap", ControlSize.Small);
                content.AddComponentParameter(8, "VerticalAlignment", VerticalAlignment.Center);
                content.AddAttribute(9, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<SxProgressRing>(10);
                    row.AddComponentParameter(11, "Size", "ControlSize.Small");
                    row.CloseComponent();
                    row.AddMarkupContent(12, "\n            ");
                    row.OpenComponent<SxTypography>(13);
                    row.AddAttribute(14, "ChildContent", (RenderFragment)(text =>
                        text.AddContent(15, "Validating configuration...")));
                    row.CloseComponent();
                }));
                content.CloseComponent();
                // This return only leaves the child-content lambda, so the outer stack is still
                // closed after it.
                return;
            }

            // Before any validation has run, the step renders just the empty stack.
            if (ValidationResult is null)
            {
                return;
            }

            if (ValidationResult.Success)
            {
                content.OpenComponent<SxMessageBar>(16);
                content.AddComponentParameter(17, "Intent", MessageIntent.Success);
                content.AddAttribute(18, "ChildContent", (RenderFragment)(bar =>
                    bar.AddMarkupContent(19, "\n                Configuration validated successfully!\n            ")));
                content.CloseComponent();
                content.AddMarkupContent(20, "\n            ");
                content.OpenComponent<SxStack>(21);
                content.AddComponentParameter(22, "Orientation", StackOrientation.Vertical);
                content.AddComponentParameter(23, "Gap", ControlSize.Small);
                content.AddAttribute(24, "ChildContent", (RenderFragment)(details =>
                {
                    details.OpenComponent<SxTypography>(25);
                    details.AddAttribute(26, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddMarkupContent(27, "<strong>Issuer:</strong> ");
                        // Unlike the label markup before it, the issuer goes through AddContent,
                        // so it is rendered as encoded text.
                        text.AddContent(28, ValidationResult.Issuer);
                    }));
                    details.CloseComponent();
                }));
                content.CloseComponent();
            }
            else
            {
                content.OpenComponent<SxMessageBar>(29);
                content.AddComponentParameter(30, "Intent", MessageIntent.Error);
                content.AddAttribute(31, "ChildContent", (RenderFragment)(bar =>
                    bar.AddContent(32, ValidationResult.ErrorMessage)));
                content.CloseComponent();

                // The hint is added below the error bar, not in place of it.
                if (IsLocalConnectionError)
                {
                    content.OpenComponent<SxMessageBar>(33);
                    content.AddComponentParameter(34, "Intent", MessageIntent.Warning);
                    content.AddAttribute(35, "ChildContent", (RenderFragment)(bar =>
                    {
                        bar.AddMarkupContent(36, "\n                    The local server is not running. Go back to the mode selection and choose\n                    ");
                        bar.AddMarkupContent(37, "<strong>Deploy Local Environment</strong> to start Keycloak automatically,\n                    or start it manually before retrying.\n                ");
                    }));
                    content.CloseComponent();
                }
            }

            // This block runs after both the success and the failure branch, so checks appear
            // either way.
            if (ValidationResult.Checks.Count > 0)
            {
                content.OpenComponent<SxStack>(38);
                content.AddComponentParameter(39, "Orientation", StackOrientation.Vertical);
                content.AddComponentParameter(40, "Gap", ControlSize.XSmall);
                content.AddAttribute(41, "ChildContent", (RenderFragment)(list =>
                {
                    list.OpenComponent<SxTypography>(42);
                    list.AddComponentParameter(43, "Variant", TypographyVariant.BodyStrong);
                    list.AddAttribute(44, "ChildContent", (RenderFragment)(text =>
                        text.AddContent(45, "Validation checks:")));
                    list.CloseComponent();

                    // Each check gets its own caption line with a bullet. Repeating sequence
                    // numbers 46–50 on every iteration is the usual pattern for frames emitted in
                    // a loop.
                    foreach (var check in ValidationResult.Checks)
                    {
                        list.OpenComponent<SxTypography>(46);
                        list.AddComponentParameter(47, "Variant", TypographyVariant.Caption);
                        list.AddAttribute(48, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddMarkupContent(49, "• ");
                            text.AddContent(50, check);
                        }));
                        list.CloseComponent();
                    }
                }));
                content.CloseComponent();
            }
        }));
        // Closes the outer stack. Every Open call in this method is paired with a CloseComponent
        // at the same nesting level.
        builder.CloseComponent();
    }
}

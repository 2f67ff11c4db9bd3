/*
 * Renders the mock-authentication step of the identity setup as a vertical stack: an intro line,
 * two checkboxes and a text input bound to fields of the Config parameter, and an info message
 * bar. Each control's change handler builds a new MockConfig from the current Config with only its
 * own field replaced, then passes it to ConfigChanged. The parent therefore owns the value and
 * must feed the updated object back through Config for the controls to show the change.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Components.Identity.Setup.Models;
using BrinoRex.Blazor;
using BrinoRex.Blazor.Components;

namespace BrinoRex.Blazor.Components.Identity.Setup;

public class MockSetupStepContent : ComponentBase
{
    /// <summary>
    /// Defaults to a fresh instance so the render path can read its fields when no parent supplies
    /// one.
    /// </summary>
    [Parameter]
    public MockConfig Config { get; set; } = new();

    [Parameter]
    public EventCallback<MockConfig> ConfigChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the renderer can match frames between renders
        // when diffing.
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(2, "Gap", ControlSize.Medium);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<SxTypography>(4);
            stack.AddComponentParameter(5, "Variant", TypographyVariant.Body);
            stack.AddAttribute(6, "ChildContent", (RenderFragment)(text =>
                text.AddMarkupContent(7, "\n        Configure mock authentication for development:\n    ")));
            stack.CloseComponent();
            stack.AddMarkupContent(8, "\n\n    ");

            stack.OpenComponent<SxCheckbox>(9);
            stack.AddComponentParameter(10, "Label", "Auto-login on startup");
            stack.AddComponentParameter(11, "Value", Config.AutoLogin);
            // The with-expression yields a copy of Config with only AutoLogin swapped, so
            // DefaultUser and EnableSharedProfile keep their current values and Config itself is
            // left untouched.
            stack.AddComponentParameter(12, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, v => UpdateConfig(Config with { AutoLogin = v })));
            stack.CloseComponent();
            stack.AddMarkupContent(13, "\n\n    ");

            stack.OpenComponent<SxInput>(14);
            stack.AddComponentParameter(15, "Label", "Default User (optional)");
            stack.AddComponentParameter(16, "Placeholder", "admin");
            stack.AddComponentParameter(17, "Value", Config.DefaultUser);
            stack.AddComponentParameter(18, "ValueChanged",
                EventCallback.Factory.Create<string>(this, v => UpdateConfig(Config with { DefaultUser = v })));
            stack.CloseComponent();
            stack.AddMarkupContent(19, "\n\n    ");

            stack.OpenComponent<SxCheckbox>(20);
            stack.AddComponentParameter(21, "Label", "Enable SharedProfile API");
            stack.AddComponentParameter(22, "Value", Config.EnableSharedProfile);
            stack.AddComponentParameter(23, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, v => UpdateConfig(Config with { EnableSharedProfile = v })));
            stack.CloseComponent();
            stack.AddMarkupContent(24, "\n\n    ");

            stack.OpenComponent<SxMessageBar>(25);
            stack.AddComponentParameter(26, "Intent", MessageIntent.Info);
            stack.AddAttribute(27, "ChildContent", (RenderFragment)(text =>
                text.AddMarkupContent(28, "\n        Mock mode is for development only. No real authentication will occur.\n    ")));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Only raises ConfigChanged. The new value reaches Config again only if the parent reassigns
    /// the parameter, which then drives the next render.
    /// </summary>
    private async Task UpdateConfig(MockConfig newConfig)
    {
        await ConfigChanged.InvokeAsync(newConfig);
    }
}

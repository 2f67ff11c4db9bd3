/*
 * Renders a sign-in button for an unauthenticated user, which starts the login flow through the
 * injected identity service, and optional content once the user is signed in. A click sets a
 * loading flag and re-renders so the button shows its loading state. It then awaits the login call
 * and clears the flag afterwards, even if the call throws.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Core.Identity;
using BrinoRex.Identity;

namespace BrinoRex.Blazor.Components.Identity;

public class SxLoginButton : ComponentBase
{
    [Parameter]
    public string? Text { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public RenderFragment? AuthenticatedContent { get; set; }

    [Parameter]
    public bool ShowWhenAuthenticated { get; set; }

    [Parameter]
    public ButtonAppearance Appearance { get; set; } = ButtonAppearance.Accent;

    [Parameter]
    public ControlSize Size { get; set; } = ControlSize.Medium;

    [Parameter]
    public IconPos IconPosition { get; set; } = IconPos.Start;

    public enum IconPos { Start, End }

    [Parameter]
    public string? Icon { get; set; } = "sign-in";

    [Parameter]
    public string? ReturnUrl { get; set; }

    [Parameter]
    public string? Provider { get; set; }

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public string? Style { get; set; }

    [Inject]
    private ICurrentUser User { get; set; } = null!;

    [Inject]
    private IIdentityService IdentityService { get; set; } = null!;

    /// <summary>
    /// Bound to the button's Loading parameter; it is true only while HandleLogin awaits the login
    /// call.
    /// </summary>
    private bool _isLoading;

    protected override void OnInitialized()
    {
        // Only a null Text is replaced by the localized login string; an empty string is kept as
        // given.
        Text ??= L["Identity.Login"];
    }

    [Inject]
    private IBrinoRexLocalizer L { get; set; } = null!;

    private async Task HandleLogin()
    {
        if (IdentityService == null) return;

        _isLoading = true;
        // Rendering before the await lets the loading state appear while the login call is still
        // pending.
        StateHasChanged();

        try
        {
            await IdentityService.LoginAsync(ReturnUrl, Provider);
        }
        finally
        {
            // This runs in the finally block, so the flag is cleared on failure too and the button
            // does not stay in its loading state.
            _isLoading = false;
            StateHasChanged();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!User.IsAuthenticated)
        {
            builder.OpenComponent<SxButton>(0);
            builder.AddComponentParameter(1, nameof(SxButton.Appearance), Appearance);
            builder.AddComponentParameter(2, nameof(SxButton.Size), Size);
            // The single Icon goes to one side only: with the default Start position, IconStart
            // gets it and IconEnd gets null.
            builder.AddComponentParameter(3, nameof(SxButton.IconStart), IconPosition == IconPos.Start ? Icon : null);
            builder.AddComponentParameter(4, nameof(SxButton.IconEnd), IconPosition == IconPos.End ? Icon : null);
            builder.AddComponentParameter(5, nameof(SxButton.Loading), _isLoading);
            builder.AddComponentParameter(6, nameof(SxButton.Class), Class);
            builder.AddComponentParameter(7, nameof(SxButton.Style), Style);
            builder.AddComponentParameter(8, nameof(SxButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, HandleLogin));
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(builder2 =>
            {
                // ChildContent takes precedence over Text as the button label.
                if (ChildContent != null)
                    builder2.AddContent(10, ChildContent);
                else
                    builder2.AddContent(11, Text);
            }));

            builder.CloseComponent();
        }
        else if (ShowWhenAuthenticated)
        {
            // For a signed-in user, output appears only when ShowWhenAuthenticated is set, and
            // then it is AuthenticatedContent, which may be null.
            builder.AddContent(12, AuthenticatedContent);
        }
    }
}

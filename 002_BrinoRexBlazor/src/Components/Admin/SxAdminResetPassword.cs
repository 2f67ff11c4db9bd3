/*
 * Renders an admin form for typing a new password twice and choosing whether it is temporary, for
 * the user passed in User, and turns a valid entry into a PasswordResetRequest. The typed values
 * live in private fields that the inputs and checkbox update through their ValueChanged callbacks,
 * and OnParametersSet clears them whenever a different User is supplied. The built-in Reset button
 * runs HandleReset, which validates, shows any error and otherwise raises OnReset with the
 * request. A parent that hides the buttons through ShowActions can call Validate or GetRequest on
 * a component reference instead, and neither of those calls StateHasChanged itself.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components.Admin;

/// <summary>
/// Form component for resetting a user's password.
/// </summary>
public class SxAdminResetPassword : ComponentBase
{
    private string _password = "";
    private string _confirmPassword = "";
    /// <summary>
    /// Starts true and is put back to true on every user change, so each new user begins with the
    /// checkbox ticked.
    /// </summary>
    private bool _temporary = true;
    /// <summary>
    /// Null means no error bar is drawn. Only Validate sets it and only Validate or a user change
    /// clears it, so typing after an error leaves the message shown.
    /// </summary>
    private string? _validationError;
    /// <summary>
    /// Last User seen by OnParametersSet, compared with == to decide whether the form must be
    /// cleared.
    /// </summary>
    private AdminUser? _previousUser;

    /// <summary>
    /// Gets or sets the user getting password reset.
    /// </summary>
    [Parameter]
    public AdminUser? User { get; set; }

    /// <summary>
    /// Event fired when password is reset.
    /// </summary>
    [Parameter]
    public EventCallback<PasswordResetRequest> OnReset { get; set; }

    /// <summary>
    /// Event fired when cancelled.
    /// </summary>
    [Parameter]
    public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Gets or sets whether to show action buttons.
    /// </summary>
    [Parameter]
    public bool ShowActions { get; set; } = true;

    /// <summary>
    /// Gets or sets additional CSS class.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Gets or sets inline style.
    /// </summary>
    [Parameter]
    public string? Style { get; set; }

    /// <summary>
    /// Clears both typed passwords, the error and the temporary flag only when a different User
    /// arrives, so a parent re-render mid-entry (a dialog passing the same User again) keeps the form.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Null followed by null counts as the same user, so a first render with no User returns
        // here while the fields still hold their initial values.
        if (User == _previousUser) return;
        _previousUser = User;
        _password = "";
        _confirmPassword = "";
        _temporary = true;
        _validationError = null;
    }

    /// <summary>
    /// Sequence numbers are fixed per position in the tree, and Blazor's diffing matches elements
    /// by them, so any added node needs a number not used elsewhere in this method.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // When Class is null the interpolation leaves a trailing space, e.g.
        // "sx-admin-reset-password ".
        builder.AddAttribute(1, "class", $"sx-admin-reset-password {Class}");
        builder.AddAttribute(2, "style", Style);
        builder.AddAttribute(3, "brinorex-blazor");

        builder.OpenComponent<SxStack>(4);
        builder.AddComponentParameter(5, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(6, "Gap", ControlSize.Medium);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)((__builder2) =>
        {
            // The warning banner and the username are drawn only when a User is set. The rest of
            // the form renders either way.
            if (User is not null)
            {
                __builder2.OpenComponent<SxMessageBar>(8);
                __builder2.AddComponentParameter(9, "Intent", MessageIntent.Warning);
                __builder2.AddAttribute(10, "ChildContent", (RenderFragment)((__builder3) =>
                {
                    __builder3.OpenComponent<SxIcon>(11);
                    __builder3.AddComponentParameter(12, "Name", "triangle-exclamation");
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(13, "\n                You are resetting the password for ");
                    __builder3.OpenElement(14, "strong");
                    __builder3.AddAttribute(15, "brinorex-blazor");
                    __builder3.AddContent(16, User.Username);
                    __builder3.CloseElement();
                }));
                __builder2.CloseComponent();
            }

            __builder2.OpenComponent<SxStack>(17);
            __builder2.AddComponentParameter(18, "Orientation", StackOrientation.Vertical);
            __builder2.AddComponentParameter(19, "Gap", ControlSize.Small);
            __builder2.AddAttribute(20, "ChildContent", (RenderFragment)((__builder3) =>
            {
                __builder3.OpenComponent<SxInput>(21);
                __builder3.AddComponentParameter(22, "Label", "New Password");
                __builder3.AddComponentParameter(23, "Placeholder", "Enter new password");
                __builder3.AddComponentParameter(24, "Type", TextFieldType.Password);
                __builder3.AddComponentParameter(25, "Required", true);
                __builder3.AddComponentParameter(26, "Value", _password);
                // The callback is created with this component as receiver, so each change writes
                // the field and re-renders this component with the new value.
                __builder3.AddComponentParameter(27, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, (string __value) => _password = __value));
                __builder3.CloseComponent();

                __builder3.AddMarkupContent(28, "\n\n            ");

                __builder3.OpenComponent<SxInput>(29);
                __builder3.AddComponentParameter(30, "Label", "Confirm Password");
                __builder3.AddComponentParameter(31, "Placeholder", "Confirm new password");
                __builder3.AddComponentParameter(32, "Type", TextFieldType.Password);
                __builder3.AddComponentParameter(33, "Required", true);
                __builder3.AddComponentParameter(34, "Value", _confirmPassword);
                __builder3.AddComponentParameter(35, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, (string __value) => _confirmPassword = __value));
                __builder3.CloseComponent();

                // An error appears only after Validate has run and failed, for example after the
                // Reset button is clicked with a short password.
                if (_validationError is not null)
                {
                    __builder3.OpenComponent<SxMessageBar>(36);
                    __builder3.AddComponentParameter(37, "Intent", MessageIntent.Error);
                    __builder3.AddAttribute(38, "ChildContent", (RenderFragment)((__builder4) =>
                    {
                        __builder4.OpenComponent<SxIcon>(39);
                        __builder4.AddComponentParameter(40, "Name", "circle-xmark");
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(41, "\n                    ");
                        __builder4.AddContent(42, _validationError);
                    }));
                    __builder3.CloseComponent();
                }
            }));
            __builder2.CloseComponent();

            __builder2.AddMarkupContent(43, "\n\n        ");

            __builder2.OpenComponent<SxDivider>(44);
            __builder2.CloseComponent();

            __builder2.AddMarkupContent(45, "\n\n        ");

            __builder2.OpenComponent<SxStack>(46);
            __builder2.AddComponentParameter(47, "Orientation", StackOrientation.Vertical);
            __builder2.AddComponentParameter(48, "Gap", ControlSize.Small);
            __builder2.AddAttribute(49, "ChildContent", (RenderFragment)((__builder3) =>
            {
                __builder3.OpenComponent<SxCheckbox>(50);
                __builder3.AddComponentParameter(51, "Label", "Temporary Password");
                __builder3.AddComponentParameter(52, "Value", _temporary);
                // The callback's value type is inferred from _temporary, so the checkbox hands
                // back a bool.
                __builder3.AddComponentParameter(53, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _temporary = __value, _temporary));
                __builder3.AddAttribute(54, "Description", (RenderFragment)((__builder4) =>
                {
                    __builder4.AddContent(55, "User must change password on next login");
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();

            // With ShowActions false, both the divider and the buttons are left out, and the
            // parent must call GetRequest itself to read the entry.
            if (ShowActions)
            {
                __builder2.OpenComponent<SxDivider>(56);
                __builder2.CloseComponent();

                __builder2.OpenComponent<SxStack>(57);
                __builder2.AddComponentParameter(58, "Orientation", StackOrientation.Horizontal);
                __builder2.AddComponentParameter(59, "Gap", ControlSize.Small);
                __builder2.AddComponentParameter(60, "HorizontalAlignment", HorizontalAlignment.End);
                __builder2.AddAttribute(61, "ChildContent", (RenderFragment)((__builder3) =>
                {
                    // Cancel is drawn only when the parent bound OnCancel, so HandleCancel always
                    // has a delegate to call.
                    if (OnCancel.HasDelegate)
                    {
                        __builder3.OpenComponent<SxButton>(62);
                        __builder3.AddComponentParameter(63, "Appearance", ButtonAppearance.Outline);
                        __builder3.AddComponentParameter(64, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new Func<Task>(HandleCancel)));
                        __builder3.AddAttribute(65, "ChildContent", (RenderFragment)((__builder4) =>
                        {
                            __builder4.AddMarkupContent(66, "\n                        Cancel\n                    ");
                        }));
                        __builder3.CloseComponent();
                    }

                    __builder3.OpenComponent<SxButton>(67);
                    __builder3.AddComponentParameter(68, "Appearance", ButtonAppearance.Accent);
                    __builder3.AddComponentParameter(69, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new Func<Task>(HandleReset)));
                    __builder3.AddAttribute(70, "ChildContent", (RenderFragment)((__builder4) =>
                    {
                        __builder4.OpenComponent<SxIcon>(71);
                        __builder4.AddComponentParameter(72, "Name", "key");
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(73, "\n                    Reset Password\n                ");
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Gets the password reset request.
    /// </summary>
    public PasswordResetRequest? GetRequest()
    {
        // Runs the full validation, so a failed call also records the error message for the next
        // render.
        if (!Validate())
            return null;

        return new PasswordResetRequest
        {
            Password = _password,
            Temporary = _temporary
        };
    }

    /// <summary>
    /// Validates the password fields.
    /// </summary>
    public bool Validate()
    {
        _validationError = null;

        // Checks run in order and stop at the first failure. "   " reports that a password is
        // required rather than that it is too short, "abc" reports the length, and "abcdefgh"
        // against a confirmation of "abcdefgi" reports a mismatch.
        if (string.IsNullOrWhiteSpace(_password))
        {
            _validationError = "Password is required";
            return false;
        }

        // Length counts UTF-16 characters. Eight spaces never reach this check because the
        // whitespace test above rejects them first.
        if (_password.Length < 8)
        {
            _validationError = "Password must be at least 8 characters";
            return false;
        }

        // An empty confirmation is caught here as a mismatch, since there is no separate required
        // check for it.
        if (_password != _confirmPassword)
        {
            _validationError = "Passwords do not match";
            return false;
        }

        return true;
    }

    private async Task HandleReset()
    {
        // On failure, the error stored by Validate is drawn by requesting a render. On success,
        // GetRequest validates the same unchanged values again and so returns a request.
        if (!Validate())
        {
            StateHasChanged();
            return;
        }

        var request = GetRequest();
        if (request is not null)
        {
            // The entered values are not cleared after raising the event, and the form keeps them
            // until a different User arrives. If OnReset is unbound, InvokeAsync completes without
            // doing anything.
            await OnReset.InvokeAsync(request);
        }
    }

    private async Task HandleCancel()
    {
        // Forwards the click to the parent without touching the typed values or the error message.
        await OnCancel.InvokeAsync();
    }
}

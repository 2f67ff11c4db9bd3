/*
 * Edits one admin user's profile, required actions and, for new users, an initial password, using
 * private fields that are seeded from the User parameter. OnParametersSet loads or resets those
 * fields only when the User instance or IsNewUser changes. HandleSave validates the fields, builds
 * a fresh AdminUser from them and passes it to OnSave. GetPassword returns the password
 * separately. The mismatch and match flags are recomputed by ValidatePasswordMatch, and
 * OnParametersSet and HandleCancel clear them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Components.Admin;

public partial class SxAdminUserEditor : ComponentBase
{
    private string? _email;
    private string? _firstName;
    private string? _lastName;
    private bool _emailVerified;
    private bool _requireUpdatePassword;
    private bool _requireVerifyEmail;
    private bool _requireUpdateProfile;
    private bool _requireConfigureOtp;
    /// <summary>
    /// Set only by HandleSave and cleared on every parameter update and cancel.
    /// </summary>
    private string? _validationError;
    private bool _isSaving;
    /// <summary>
    /// Only one of these two flags is true at a time, and both are false when there is nothing to
    /// compare.
    /// </summary>
    private bool _showPasswordMismatch;
    private bool _showPasswordMatch;

    [Parameter]
    public AdminUser? User { get; set; }

    [Parameter]
    public bool IsNewUser { get; set; } = false;

    [Parameter]
    public bool ReadOnly { get; set; } = false;

    [Parameter]
    public bool Compact { get; set; } = false;

    [Parameter]
    public EventCallback<AdminUser> OnSave { get; set; }

    [Parameter]
    public EventCallback OnCancel { get; set; }

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public string? Style { get; set; }

    [Parameter]
    public bool ShowActions { get; set; } = true;

    private string _username = "";
    private bool _enabled = true;
    private string _password = "";
    private string _confirmPassword = "";
    private bool _temporaryPassword = true;
    /// <summary>
    /// These hold the last seen parameters, so a parent re-render that passes the same User keeps
    /// what the user has typed.
    /// </summary>
    private AdminUser? _previousUser;
    private bool _previousIsNewUser;

    protected override void OnParametersSet()
    {
        // Clear validation error
        _validationError = null;

        // Clear password validation state
        _showPasswordMismatch = false;
        _showPasswordMatch = false;

        // Reference comparison means passing a new instance with identical values reloads the
        // fields, while mutating the existing instance does not.
        var userChanged = !ReferenceEquals(User, _previousUser);
        var isNewUserChanged = IsNewUser != _previousIsNewUser;

        if (userChanged || isNewUserChanged)
        {
            _previousUser = User;
            _previousIsNewUser = IsNewUser;

            // The password fields are left as they were when loading an existing user; only the
            // null branch resets them.
            if (User != null)
            {
                _username = User.Username;
                _email = User.Email;
                _firstName = User.FirstName;
                _lastName = User.LastName;
                _enabled = User.Enabled;
                _emailVerified = User.EmailVerified;
                // A null RequiredActions list is treated as empty, so all four flags become false.
                var userRequiredActions = User.RequiredActions ?? new List<string>();
                _requireUpdatePassword = userRequiredActions.Contains("UPDATE_PASSWORD");
                _requireVerifyEmail = userRequiredActions.Contains("VERIFY_EMAIL");
                _requireUpdateProfile = userRequiredActions.Contains("UPDATE_PROFILE");
                _requireConfigureOtp = userRequiredActions.Contains("CONFIGURE_TOTP");
            }
            else
            {
                _username = "";
                _email = null;
                _firstName = null;
                _lastName = null;
                _enabled = true;
                _emailVerified = false;
                _password = "";
                _confirmPassword = "";
                _temporaryPassword = true;
                _requireUpdatePassword = false;
                _requireVerifyEmail = false;
                _requireUpdateProfile = false;
                _requireConfigureOtp = false;
            }
        }
    }

    /// <summary>
    /// Returns null for a blank username. Text fields are trimmed, and whitespace-only optional
    /// fields become null. Id and CreatedTimestamp fall back to "" and the current UTC time when
    /// there is no User, while attributes and roles pass through from User unchanged.
    /// </summary>
    public AdminUser? GetUser()
    {
        if (string.IsNullOrWhiteSpace(_username))
            return null;

        // The list is rebuilt in a fixed order. For example, the password and OTP flags set yield
        // ["UPDATE_PASSWORD", "CONFIGURE_TOTP"].
        var requiredActions = new List<string>();
        if (_requireUpdatePassword) requiredActions.Add("UPDATE_PASSWORD");
        if (_requireVerifyEmail) requiredActions.Add("VERIFY_EMAIL");
        if (_requireUpdateProfile) requiredActions.Add("UPDATE_PROFILE");
        if (_requireConfigureOtp) requiredActions.Add("CONFIGURE_TOTP");

        return new AdminUser
        {
            Id = User?.Id ?? "",
            Username = _username.Trim(),
            Email = string.IsNullOrWhiteSpace(_email) ? null : _email.Trim(),
            FirstName = string.IsNullOrWhiteSpace(_firstName) ? null : _firstName.Trim(),
            LastName = string.IsNullOrWhiteSpace(_lastName) ? null : _lastName.Trim(),
            Enabled = _enabled,
            EmailVerified = _emailVerified,
            CreatedTimestamp = User?.CreatedTimestamp ?? DateTime.UtcNow,
            RequiredActions = requiredActions,
            Attributes = User?.Attributes ?? new Dictionary<string, List<string>>(),
            RealmRoles = User?.RealmRoles ?? new List<string>(),
            ClientRoles = User?.ClientRoles ?? new Dictionary<string, List<string>>()
        };
    }

    /// <summary>
    /// The password is kept out of AdminUser and is only offered for new users with a non-blank
    /// password; otherwise the result is null.
    /// </summary>
    public (string Password, bool Temporary)? GetPassword()
    {
        if (!IsNewUser || string.IsNullOrWhiteSpace(_password))
            return null;

        return (_password, _temporaryPassword);
    }

    /// <summary>
    /// Must apply the same checks as GetValidationError. A blank password skips the match check, so
    /// password "" with confirm "abc" passes.
    /// </summary>
    public bool Validate()
    {
        if (string.IsNullOrWhiteSpace(_username))
            return false;

        if (IsNewUser && !string.IsNullOrWhiteSpace(_password) && _password != _confirmPassword)
            return false;

        return true;
    }

    public string? GetValidationError()
    {
        if (string.IsNullOrWhiteSpace(_username))
            return "Username is required";

        if (IsNewUser && !string.IsNullOrWhiteSpace(_password) && _password != _confirmPassword)
            return "Passwords do not match";

        return null;
    }

    /// <summary>
    /// The order matters: validate, then build the user, and only then enter the saving state.
    /// </summary>
    private async Task HandleSave()
    {
        _validationError = null;

        if (!Validate())
        {
            _validationError = GetValidationError();
            return;
        }

        var user = GetUser();
        if (user == null)
        {
            _validationError = "Unable to create user data";
            return;
        }

        _isSaving = true;
        // Renders the saving state before awaiting, so the UI can reflect it while the callback
        // runs.
        StateHasChanged();

        try
        {
            await OnSave.InvokeAsync(user);
        }
        finally
        {
            // Runs even if OnSave throws, so the editor never stays stuck in the saving state.
            _isSaving = false;
            StateHasChanged();
        }
    }

    private async Task HandleCancel()
    {
        _validationError = null;
        _showPasswordMismatch = false;
        _showPasswordMatch = false;
        await OnCancel.InvokeAsync();
    }

    /// <summary>
    /// Only the confirm field decides whether a verdict is shown. For example, password "abc" with
    /// confirm "" shows neither flag, confirm "ab" shows a mismatch, and confirm "abc" shows a
    /// match.
    /// </summary>
    private void ValidatePasswordMatch()
    {
        // Reset when both fields are empty
        if (string.IsNullOrEmpty(_password) && string.IsNullOrEmpty(_confirmPassword))
        {
            _showPasswordMismatch = false;
            _showPasswordMatch = false;
            return;
        }

        // Passwords don't match if confirm password is not empty and doesn't match
        if (!string.IsNullOrEmpty(_confirmPassword) && _password != _confirmPassword)
        {
            _showPasswordMismatch = true;
            _showPasswordMatch = false;
        }
        // Passwords match when both have content and match
        else if (!string.IsNullOrEmpty(_confirmPassword) && _password == _confirmPassword)
        {
            _showPasswordMismatch = false;
            _showPasswordMatch = true;
        }
        // Clear validation when one field is empty
        else
        {
            _showPasswordMismatch = false;
            _showPasswordMatch = false;
        }
    }
}

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Identity;
using BrinoRex.Identity.Builtin;
using BrinoRex.Identity.Local;

namespace BrinoRex.Blazor.Components.Identity;

/// <summary>
/// Login panel component for user authentication.
/// Displays available mock users and allows selection, or provides login/register forms.
/// </summary>
/// <remarks>
/// <para>
/// In mock mode (BuiltinIdentityService), shows MockUsers as selectable user cards.
/// In local mode (LocalIdentityService), lists local users and provides login and registration forms.
/// </para>
/// </remarks>
public partial class SxLoginPanel : SxComponentBase
{
    /// <summary>
    /// Gets or sets callback when user successfully logs in.
    /// </summary>
    [Parameter] public EventCallback OnUserLoggedIn { get; set; }

    [Inject] private IIdentityService? IdentityService { get; set; }
    [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;
    /// <summary>
    /// Resolved rather than injected, so the panel still renders (mock mode) when no local user
    /// service is registered.
    /// </summary>
    private ILocalUserService? LocalUserService => ServiceProvider.GetService<ILocalUserService>();

    /// <summary>
    /// The mode flags test the concrete type of the injected service. If it is neither type, both
    /// lists stay empty and no accounts are shown.
    /// </summary>
    private bool IsMockMode => IdentityService is BuiltinIdentityService;
    private bool IsLocalMode => IdentityService is LocalIdentityService;
    private string _registerName = "";
    private string _loginPassword = "";
    private bool _showRegisterForm = false;
    private bool _showPasswordField = false;
    private bool _showPasswordInput = false;
    private string? _registerPassword = null;
    private string? _errorMessage = null;
    private LocalUser? _selectedLocalUser = null;
    private IReadOnlyList<BuiltinUser> _mockUsers = Array.Empty<BuiltinUser>();
    private IReadOnlyList<LocalUser> _localUsers = Array.Empty<LocalUser>();

    /// <summary>
    /// Gets or sets the header title text.
    /// </summary>
    [Parameter] public string HeaderTitle { get; set; } = "Select User";

    /// <summary>
    /// Gets or sets the header subtitle text.
    /// </summary>
    [Parameter] public string HeaderSubtitle { get; set; } = "Choose a user to login";

    /// <summary>
    /// Gets or sets whether to show the header.
    /// </summary>
    [Parameter] public bool ShowHeader { get; set; } = true;

    /// <summary>
    /// Gets or sets the register name placeholder.
    /// </summary>
    [Parameter] public string RegisterNamePlaceholder { get; set; } = "Display Name";

    /// <summary>
    /// Gets or sets the register password placeholder.
    /// </summary>
    [Parameter] public string RegisterPasswordPlaceholder { get; set; } = "Password (optional)";

    /// <summary>
    /// Gets or sets the login password placeholder.
    /// </summary>
    [Parameter] public string PasswordPlaceholder { get; set; } = "Enter password";

    /// <summary>
    /// Gets or sets the register button text.
    /// </summary>
    [Parameter] public string RegisterText { get; set; } = "Register";

    /// <summary>
    /// Gets or sets the login button text.
    /// </summary>
    [Parameter] public string LoginText { get; set; } = "Login";

    /// <summary>
    /// Gets or sets the cancel button text.
    /// </summary>
    [Parameter] public string CancelText { get; set; } = "Cancel";

    /// <summary>
    /// Gets or sets the new user button text.
    /// </summary>
    [Parameter] public string NewUserText { get; set; } = "New User";

    /// <summary>
    /// Gets or sets the password badge text.
    /// </summary>
    [Parameter] public string PasswordProtectedText { get; set; } = "Password";

    /// <summary>
    /// Gets or sets the invalid password error text.
    /// </summary>
    [Parameter] public string InvalidPasswordText { get; set; } = "Invalid password";

    /// <summary>
    /// Gets or sets the name required error text.
    /// </summary>
    [Parameter] public string NameRequiredText { get; set; } = "Display name is required";

    private string GetClass()
    {
        return CombineClass("sx-login-panel", Class);
    }

    /// <summary>
    /// Users load once, on first initialisation. Later changes show only after the reload in
    /// CancelRegister.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadUsers();
    }

    private async Task LoadUsers()
    {
        // Demo mode is decided by the concrete service type. Any other case falls back to
        // LocalUserService when it is injected, even if IsLocalMode is false.
        if (IdentityService is BuiltinIdentityService mockService)
        {
            _mockUsers = mockService.GetAvailableUsers();
        }
        else if (LocalUserService is not null)
        {
            _localUsers = await LocalUserService.GetAllUsersAsync();
            // Guest accounts are never offered for selection, so only stored non-guest accounts
            // count toward the empty check below.
            _localUsers = _localUsers.Where(u => !u.IsGuest).ToList();
            
            if (_localUsers.Count == 0)
            {
                // With no selectable accounts the panel opens straight on registration.
                // _showPasswordField stays false here, so a first account registered this way has
                // no password field.
                _showRegisterForm = true;
            }
        }
    }

    private async Task SelectBuiltinUser(BuiltinUser user)
    {
        // The host callback still fires even when the service is not the built-in one.
        if (IdentityService is BuiltinIdentityService mockService)
        {
            await mockService.LoginAsAsync(user);
        }
        await OnUserLoggedIn.InvokeAsync();
    }

    private async Task SelectLocalUser(LocalUser user)
    {
        // A non-null hash marks a protected account. Accounts without one sign in on a single
        // click.
        if (user.PasswordHash != null)
        {
            _selectedLocalUser = user;
            _showPasswordInput = true;
            // Clears any password and error left from an earlier selection.
            _loginPassword = "";
            _errorMessage = null;
        }
        else
        {
            await SignInLocalUser(user.UserId);
        }
    }

    private async Task SubmitPassword()
    {
        if (_selectedLocalUser is null) return;
        
        // The password is checked first. The identity service is only told to log the user in once
        // that check succeeds.
        if (await LocalUserService!.SignInAsync(_selectedLocalUser.UserId, _loginPassword))
        {
            await IdentityService!.LoginAsync(_selectedLocalUser.UserId);
            _showPasswordInput = false;
            await OnUserLoggedIn.InvokeAsync();
        }
        else
        {
            // The form stays open on failure so the user can retry. The typed password is kept.
            _errorMessage = InvalidPasswordText;
        }
    }

    private void CancelPasswordInput()
    {
        // Resetting the selection together with the flag returns to the list with no leftover
        // password or error.
        _showPasswordInput = false;
        _selectedLocalUser = null;
        _loginPassword = "";
        _errorMessage = null;
    }

    private async Task SignInLocalUser(string userId)
    {
        await IdentityService!.LoginAsync(userId);
        await OnUserLoggedIn.InvokeAsync();
    }

    private void ShowRegisterForm()
    {
        _showRegisterForm = true;
        // Opening the form from the New User button always shows the optional password field.
        _showPasswordField = true;
        _registerName = "";
        _registerPassword = null;
        _errorMessage = null;
    }

    private async Task SubmitRegister()
    {
        if (string.IsNullOrWhiteSpace(_registerName))
        {
            _errorMessage = NameRequiredText;
            return;
        }

        // An empty password becomes null, which registers the account without password protection.
        // A whitespace-only password is passed through as entered.
        var password = string.IsNullOrEmpty(_registerPassword) ? null : _registerPassword;
        // The name is trimmed before storing. Whitespace-only names were already rejected above,
        // so the trimmed name is never empty.
        var user = await LocalUserService!.CreateUserAsync(_registerName.Trim(), password);
        
        await IdentityService!.LoginAsync(user.UserId);
        _showRegisterForm = false;
        await OnUserLoggedIn.InvokeAsync();
    }

    private async Task CancelRegister()
    {
        _showRegisterForm = false;
        _errorMessage = null;
        // Reloading re-runs the empty check, so cancelling while no accounts exist brings the
        // registration form straight back.
        await LoadUsers();
    }
}

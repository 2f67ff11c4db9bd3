/*
 * Renders a modal dialog for switching between local user accounts, with three views chosen by two
 * flags: a user list, a password prompt for a chosen account, and a form to create an account.
 * When the Visible parameter turns from false to true, the list is reloaded from the optional
 * local user service and all form state is cleared. The service is resolved from the service
 * provider each time it is read. Selecting a user, submitting a password or creating an account
 * signs in through the identity service, raises OnUserSwitched, then closes the dialog by
 * reporting false through VisibleChanged. Labels come from parameters first, then the localizer,
 * then built-in English text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Identity;
using LocalIdentity = BrinoRex.Identity.Local;

namespace BrinoRex.Blazor.Components.Identity
{
    /// <summary>
    /// Every handler is wrapped with EventCallback.Factory.Create(this, ...), so Blazor re-renders
    /// this component after the handler finishes; that is how flag changes made in handlers reach
    /// the screen without explicit StateHasChanged calls.
    /// </summary>
    public class SxUserSwitcher : ComponentBase
    {
        /// <summary>
        /// Added as a valueless marker attribute to every element this component opens itself; the
        /// AddAttribute overload without a value renders it as a bare attribute, and child
        /// components such as SxButton or SxStack do not receive it.
        /// </summary>
        private const string ScopeAttribute = "brinorex-blazor";

        /// <summary>
        /// Two-way bindable with VisibleChanged; the component also writes it itself when closing,
        /// so the dialog hides on this render before the parent passes the new value back.
        /// </summary>
        [Parameter]
        public bool Visible { get; set; }

        [Parameter]
        public EventCallback<bool> VisibleChanged { get; set; }

        [Parameter]
        public string? Title { get; set; }

        /// <summary>
        /// Raised after a successful sign-in and before the dialog closes.
        /// </summary>
        [Parameter]
        public EventCallback OnUserSwitched { get; set; }

        /// <summary>
        /// Each text parameter of this kind overrides the localized text for the same role; leaving
        /// it null falls through to the localizer.
        /// </summary>
        [Parameter]
        public string? RegisterNamePlaceholder { get; set; }

        [Parameter]
        public string? PasswordPlaceholder { get; set; }

        [Parameter]
        public string? RegisterText { get; set; }

        [Parameter]
        public string? LoginText { get; set; }

        [Parameter]
        public string? CancelText { get; set; }

        [Parameter]
        public string? NewUserText { get; set; }

        [Parameter]
        public string? InvalidPasswordText { get; set; }

        [Parameter]
        public string? NameRequiredText { get; set; }

        /// <summary>
        /// Event fired when user selects "New..." option.
        /// </summary>
        [Parameter]
        public EventCallback OnCreateUserRequested { get; set; }

        /// <summary>
        /// Text for the primary footer button (shown below the entire user list).
        /// </summary>
        [Parameter]
        public string? FooterPrimaryActionText { get; set; }

        /// <summary>
        /// Invoked after the dialog has been closed by the primary footer button, which appears
        /// only when FooterPrimaryActionText is not blank.
        /// </summary>
        [Parameter]
        public EventCallback FooterPrimaryAction { get; set; }

        /// <summary>
        /// Text for the secondary footer button (shown below the entire user list).
        /// </summary>
        [Parameter]
        public string? FooterSecondaryActionText { get; set; }

        /// <summary>
        /// Invoked after closing, like the primary action; its button needs a non-blank
        /// FooterSecondaryActionText.
        /// </summary>
        [Parameter]
        public EventCallback FooterSecondaryAction { get; set; }

        /// <summary>
        /// Performs the sign-in on every path that switches user.
        /// </summary>
        [Inject]
        private IIdentityService IdentityService { get; set; } = default!;

        /// <summary>
        /// Only its UserId is read, to mark the signed-in account and to short-circuit selecting
        /// it.
        /// </summary>
        [Inject]
        private BrinoRex.Core.Identity.ICurrentUser User { get; set; } = default!;

        /// <summary>
        /// Used to look up the optional local user service, which may not be registered.
        /// </summary>
        [Inject]
        private IServiceProvider ServiceProvider { get; set; } = default!;

        [Inject]
        private BrinoRex.Core.IBrinoRexLocalizer L { get; set; } = default!;

        /// <summary>
        /// Each label falls back from parameter to localizer to fixed text; the fixed text is used
        /// only when the localizer indexer yields null. While the register form is open, the title
        /// shows the new-user text instead of Title.
        /// </summary>
        private string LocalizedTitle => _showRegisterForm ? LocalizedNewUserText : (Title ?? L["UserSwitcher.Title"] ?? "Switch User");
        private string LocalizedRegisterNamePlaceholder => RegisterNamePlaceholder ?? L["UserSwitcher.RegisterNamePlaceholder"] ?? "Display Name";
        private string LocalizedPasswordPlaceholder => PasswordPlaceholder ?? L["UserSwitcher.PasswordPlaceholder"] ?? "Enter password";
        private string LocalizedRegisterText => RegisterText ?? L["UserSwitcher.RegisterText"] ?? "Create";
        private string LocalizedLoginText => LoginText ?? L["UserSwitcher.LoginText"] ?? "Login";
        private string LocalizedCancelText => CancelText ?? L["UserSwitcher.CancelText"] ?? "Cancel";
        private string LocalizedNewUserText => NewUserText ?? L["UserSwitcher.NewUserText"] ?? "New";
        private string LocalizedInvalidPasswordText => InvalidPasswordText ?? L["UserSwitcher.InvalidPasswordText"] ?? "Invalid password";
        private string LocalizedNameRequiredText => NameRequiredText ?? L["UserSwitcher.NameRequiredText"] ?? "Name is required";

        /// <summary>
        /// Resolved on every read rather than cached, and null when no ILocalUserService is
        /// registered; then the list stays empty, passwords cannot be checked and registration is
        /// offered only if OnCreateUserRequested has a handler.
        /// </summary>
        private LocalIdentity.ILocalUserService? LocalUserService => ServiceProvider.GetService<LocalIdentity.ILocalUserService>();

        /// <summary>
        /// Filled by LoadUsers with guests first; empty until a local user service has supplied
        /// users.
        /// </summary>
        private IReadOnlyList<LocalIdentity.LocalUser> _users = Array.Empty<LocalIdentity.LocalUser>();
        /// <summary>
        /// If both view flags were set, the register form would win because BuildContent tests it
        /// first.
        /// </summary>
        private bool _showRegisterForm;
        private bool _showPasswordInput;
        private string _registerName = "";
        private string _loginPassword = "";
        /// <summary>
        /// The account awaiting a password; set together with _showPasswordInput and cleared with
        /// it.
        /// </summary>
        private LocalIdentity.LocalUser? _selectedUser;
        /// <summary>
        /// Shown under whichever form is open; the user list view never renders it.
        /// </summary>
        private string? _errorMessage;
        /// <summary>
        /// Visible as seen on the last parameter pass, used to detect the false-to-true transition
        /// that triggers a reload.
        /// </summary>
        private bool _previousVisible;

        /// <summary>
        /// The header "New" button is hidden while either form is open, so the user must cancel
        /// before creating another account, and when neither a handler nor a local user service
        /// could create one.
        /// </summary>
        private bool CanShowCreateUserHeaderAction => !_showRegisterForm && !_showPasswordInput && (OnCreateUserRequested.HasDelegate || LocalUserService is not null);

        /// <summary>
        /// Visibility changes raised by the dialog itself go through HandleDialogVisibleChanged, so
        /// the local Visible and the parent stay in step.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<SxDialog>(0);
            builder.AddComponentParameter(1, "Visible", Visible);
            builder.AddComponentParameter(2, "VisibleChanged", EventCallback.Factory.Create<bool>(this, HandleDialogVisibleChanged));
            builder.AddComponentParameter(3, "Title", LocalizedTitle);
            builder.AddComponentParameter(4, "ShowDismiss", true);
            builder.AddComponentParameter(5, "Width", "28rem");
            // Both fragments are passed as method groups, so they read the current fields on each
            // render; the header fragment uses sequences 7 to 15 and the content starts at 17.
            builder.AddAttribute(6, "HeaderActions", (RenderFragment)BuildHeaderActions);
            builder.AddAttribute(16, "ChildContent", (RenderFragment)BuildContent);
            builder.CloseComponent();
        }

        private void BuildHeaderActions(RenderTreeBuilder builder)
        {
            // The header button is left out entirely, not disabled, when
            // CanShowCreateUserHeaderAction is false.
            if (!CanShowCreateUserHeaderAction)
            {
                return;
            }

            builder.OpenComponent<SxButton>(7);
            builder.AddComponentParameter(8, "Appearance", ButtonAppearance.Neutral);
            builder.AddComponentParameter(9, "Size", ControlSize.Small);
            builder.AddComponentParameter(10, "IconStart", "plus");
            builder.AddComponentParameter(11, "Class", "sx-user-switcher-create-action");
            builder.AddComponentParameter(12, "AriaLabel", "sx-user-switcher-add-user");
            // A handler for OnCreateUserRequested takes precedence over the built-in register
            // form; see HandleCreateUserRequestedAsync.
            builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCreateUserRequestedAsync));
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(content => content.AddContent(15, LocalizedNewUserText)));
            builder.CloseComponent();
        }

        private void BuildContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "sx-user-switcher");
            builder.AddAttribute(19, "aria-label", "sx-user-switcher-dialog");
            builder.AddAttribute(20, ScopeAttribute);

            // The register form is checked before the password form, and the list is shown only
            // when neither flag is set.
            if (_showRegisterForm)
            {
                BuildRegisterForm(builder);
            }
            else if (_showPasswordInput)
            {
                BuildPasswordForm(builder);
            }
            else
            {
                BuildUserList(builder);
            }

            builder.CloseElement();
        }

        private void BuildRegisterForm(RenderTreeBuilder builder)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "sx-user-switcher-register");
            builder.AddAttribute(23, "aria-label", "sx-user-switcher-register-form");
            builder.AddAttribute(24, ScopeAttribute);

            builder.OpenComponent<SxInput>(25);
            builder.AddComponentParameter(26, "Placeholder", LocalizedRegisterNamePlaceholder);
            builder.AddComponentParameter(27, "AriaLabel", "sx-user-switcher-register-name");
            builder.AddComponentParameter(28, "Immediate", true);
            builder.AddComponentParameter(29, "Value", _registerName);
            // Writing the field through an EventCallback re-renders this component, which
            // re-evaluates the Disabled state of the Create button below.
            builder.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _registerName = value));
            builder.CloseComponent();

            // Reserves sequences 31 to 36 for the error caption, which is why the next frame
            // starts at 37.
            BuildErrorMessage(builder, 31);

            builder.OpenComponent<SxStack>(37);
            builder.AddComponentParameter(38, "Orientation", StackOrientation.Horizontal);
            builder.AddComponentParameter(39, "Gap", ControlSize.Small);
            builder.AddComponentParameter(40, "HorizontalAlignment", HorizontalAlignment.End);
            builder.AddAttribute(41, "ChildContent", (RenderFragment)(actions =>
            {
                actions.OpenComponent<SxButton>(42);
                actions.AddComponentParameter(43, "Appearance", ButtonAppearance.Outline);
                actions.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRegister));
                actions.AddComponentParameter(45, "AriaLabel", "sx-user-switcher-register-cancel");
                actions.AddAttribute(46, "ChildContent", (RenderFragment)(content => content.AddContent(47, LocalizedCancelText)));
                actions.CloseComponent();
                actions.AddMarkupContent(48, "\n");
                actions.OpenComponent<SxButton>(49);
                actions.AddComponentParameter(50, "Appearance", ButtonAppearance.Accent);
                actions.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitRegister));
                actions.AddComponentParameter(52, "AriaLabel", "sx-user-switcher-register-submit");
                // Blocks blank names in the UI; SubmitRegister checks the same condition again.
                actions.AddComponentParameter(53, "Disabled", string.IsNullOrWhiteSpace(_registerName));
                actions.AddAttribute(54, "ChildContent", (RenderFragment)(content => content.AddContent(55, LocalizedRegisterText)));
                actions.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        private void BuildPasswordForm(RenderTreeBuilder builder)
        {
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "sx-user-switcher-password");
            builder.AddAttribute(58, "aria-label", "sx-user-switcher-password-form");
            builder.AddAttribute(59, ScopeAttribute);

            builder.OpenComponent<SxStack>(60);
            builder.AddComponentParameter(61, "Orientation", StackOrientation.Horizontal);
            builder.AddComponentParameter(62, "Gap", ControlSize.Medium);
            builder.AddComponentParameter(63, "VerticalAlignment", VerticalAlignment.Center);
            builder.AddAttribute(64, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<SxAvatar>(65);
                // _selectedUser is set by SelectUser before this form is shown; the
                // null-conditional keeps rendering from throwing if it is not.
                header.AddComponentParameter(66, "Name", _selectedUser?.DisplayName);
                header.AddComponentParameter(67, "Src", _selectedUser?.AvatarUrl);
                header.AddComponentParameter(68, "Size", ControlSize.Large);
                header.CloseComponent();
                header.AddMarkupContent(69, "\n");
                header.OpenComponent<SxTypography>(70);
                header.AddComponentParameter(71, "Variant", TypographyVariant.BodyStrong);
                header.AddAttribute(72, "ChildContent", (RenderFragment)(content => content.AddContent(73, _selectedUser?.DisplayName)));
                header.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(74, "\n");

            builder.OpenComponent<SxInput>(75);
            builder.AddComponentParameter(76, "Type", TextFieldType.Password);
            builder.AddComponentParameter(77, "Placeholder", LocalizedPasswordPlaceholder);
            builder.AddComponentParameter(78, "AriaLabel", "sx-user-switcher-login-password");
            builder.AddComponentParameter(79, "Immediate", true);
            builder.AddComponentParameter(80, "Value", _loginPassword);
            // The typed password stays in this field until the form is cancelled, state is reset
            // or another user is selected; a failed attempt leaves it in place.
            builder.AddComponentParameter(81, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _loginPassword = value));
            builder.CloseComponent();

            // Uses sequences 82 to 87; the action row starts at 88.
            BuildErrorMessage(builder, 82);

            builder.OpenComponent<SxStack>(88);
            builder.AddComponentParameter(89, "Orientation", StackOrientation.Horizontal);
            builder.AddComponentParameter(90, "Gap", ControlSize.Small);
            builder.AddComponentParameter(91, "HorizontalAlignment", HorizontalAlignment.End);
            builder.AddAttribute(92, "ChildContent", (RenderFragment)(actions =>
            {
                actions.OpenComponent<SxButton>(93);
                actions.AddComponentParameter(94, "Appearance", ButtonAppearance.Outline);
                actions.AddComponentParameter(95, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelPasswordInput));
                actions.AddComponentParameter(96, "AriaLabel", "sx-user-switcher-login-cancel");
                actions.AddAttribute(97, "ChildContent", (RenderFragment)(content => content.AddContent(98, LocalizedCancelText)));
                actions.CloseComponent();
                actions.AddMarkupContent(99, "\n");
                actions.OpenComponent<SxButton>(100);
                actions.AddComponentParameter(101, "Appearance", ButtonAppearance.Accent);
                actions.AddComponentParameter(102, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitPassword));
                actions.AddComponentParameter(103, "AriaLabel", "sx-user-switcher-login-submit");
                actions.AddAttribute(104, "ChildContent", (RenderFragment)(content => content.AddContent(105, LocalizedLoginText)));
                actions.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        private void BuildUserList(RenderTreeBuilder builder)
        {
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "sx-user-switcher-browser");
            builder.AddAttribute(108, "aria-label", "sx-user-switcher-user-list");
            builder.AddAttribute(109, ScopeAttribute);

            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "sx-user-switcher-list");
            builder.AddAttribute(112, ScopeAttribute);
            // The loop reuses fixed sequence numbers for every item and sets no key, so Blazor
            // diffs the items by position.
            foreach (var user in _users)
            {
                builder.OpenElement(113, "div");
                builder.AddAttribute(114, "class", "sx-user-switcher-item");
                // The label embeds the user id, for example UserId "42" yields
                // "sx-user-switcher-user-42".
                builder.AddAttribute(115, "aria-label", "sx-user-switcher-user-" + user.UserId);
                // The lambda captures this iteration's user, so each item selects its own account.
                builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectUser(user)));
                builder.AddAttribute(117, ScopeAttribute);

                builder.OpenComponent<SxAvatar>(118);
                builder.AddComponentParameter(119, "Name", user.DisplayName);
                builder.AddComponentParameter(120, "Src", user.AvatarUrl);
                builder.AddComponentParameter(121, "Size", ControlSize.Large);
                // Adds sx-is-current to the avatar of the signed-in account.
                builder.AddComponentParameter(122, "Class", GetUserAvatarClass(user));
                builder.CloseComponent();
                builder.AddMarkupContent(123, "\n");

                builder.OpenElement(124, "span");
                builder.AddAttribute(125, "class", "sx-user-switcher-name");
                builder.AddAttribute(126, ScopeAttribute);
                builder.AddContent(127, user.DisplayName);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            // The footer row is rendered only if at least one footer text is non-blank, and each
            // button inside is rendered only for its own non-blank text.
            if (!string.IsNullOrWhiteSpace(FooterPrimaryActionText) || !string.IsNullOrWhiteSpace(FooterSecondaryActionText))
            {
                builder.OpenComponent<SxStack>(128);
                builder.AddComponentParameter(129, "Orientation", StackOrientation.Horizontal);
                builder.AddComponentParameter(130, "Gap", ControlSize.Small);
                builder.AddComponentParameter(131, "HorizontalAlignment", HorizontalAlignment.Center);
                builder.AddComponentParameter(132, "Class", "sx-user-switcher-footer");
                builder.AddAttribute(133, "ChildContent", (RenderFragment)(footer =>
                {
                    if (!string.IsNullOrWhiteSpace(FooterPrimaryActionText))
                    {
                        footer.OpenComponent<SxButton>(134);
                        footer.AddComponentParameter(135, "Appearance", ButtonAppearance.Outline);
                        footer.AddComponentParameter(136, "Size", ControlSize.Small);
                        footer.AddComponentParameter(137, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleFooterPrimaryActionAsync));
                        footer.AddAttribute(138, "ChildContent", (RenderFragment)(content => content.AddContent(139, FooterPrimaryActionText)));
                        footer.CloseComponent();
                    }

                    if (!string.IsNullOrWhiteSpace(FooterSecondaryActionText))
                    {
                        footer.OpenComponent<SxButton>(140);
                        footer.AddComponentParameter(141, "Appearance", ButtonAppearance.Stealth);
                        footer.AddComponentParameter(142, "Size", ControlSize.Small);
                        footer.AddComponentParameter(143, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleFooterSecondaryActionAsync));
                        footer.AddAttribute(144, "ChildContent", (RenderFragment)(content => content.AddContent(145, FooterSecondaryActionText)));
                        footer.CloseComponent();
                    }
                }));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Emits six frames numbered sequence through sequence + 5, so each caller must leave that
        /// range free; nothing is rendered while _errorMessage is null or empty.
        /// </summary>
        private void BuildErrorMessage(RenderTreeBuilder builder, int sequence)
        {
            if (string.IsNullOrEmpty(_errorMessage))
            {
                return;
            }

            builder.OpenComponent<SxTypography>(sequence);
            builder.AddComponentParameter(sequence + 1, "Variant", TypographyVariant.Caption);
            builder.AddComponentParameter(sequence + 2, "Class", "sx-user-switcher-error");
            builder.AddComponentParameter(sequence + 3, "aria-label", "sx-user-switcher-error-message");
            builder.AddAttribute(sequence + 4, "ChildContent", (RenderFragment)(content => content.AddContent(sequence + 5, _errorMessage)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Reloading only on the false-to-true edge means later parameter updates while the dialog
        /// stays open keep the current view and typed input. A reopen reloads only if a parameter
        /// pass with Visible false was seen after the last opening.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            if (Visible && !_previousVisible)
            {
                await LoadUsers();
                ResetState();
            }
            // Recorded on every pass, including when Visible is false, so a close followed by a
            // reopen is detected.
            _previousVisible = Visible;
        }

        private async Task LoadUsers()
        {
            if (LocalUserService is not null)
            {
                // Awaited before the listing so its work completes first; its result is discarded.
                await LocalUserService.GetOrCreateGuestAsync();
                var allUsers = await LocalUserService.GetAllUsersAsync();
                // OrderBy on !IsGuest sorts false before true, so guests come first; OrderBy is
                // stable, so users keep the service's order within each group, and ToList takes a
                // snapshot for rendering.
                _users = allUsers.OrderBy(u => !u.IsGuest).ToList();
            }
        }

        /// <summary>
        /// Returns to the user list view with empty inputs and no error; the loaded user list is
        /// kept.
        /// </summary>
        private void ResetState()
        {
            _showRegisterForm = false;
            _showPasswordInput = false;
            _selectedUser = null;
            _registerName = "";
            _loginPassword = "";
            _errorMessage = null;
        }

        /// <summary>
        /// Compares ids only; the current user need not appear in the list.
        /// </summary>
        private bool IsCurrentUser(LocalIdentity.LocalUser user)
        {
            return User.UserId == user.UserId;
        }

        private string GetUserAvatarClass(LocalIdentity.LocalUser user)
        {
            return IsCurrentUser(user)
                ? "sx-user-switcher-avatar sx-is-current"
                : "sx-user-switcher-avatar";
        }

        /// <summary>
        /// Three outcomes: the signed-in account just closes the dialog without raising
        /// OnUserSwitched, an account with a password hash opens the password form, and any other
        /// account is signed in at once.
        /// </summary>
        private async Task SelectUser(LocalIdentity.LocalUser user)
        {
            if (IsCurrentUser(user))
            {
                await Close();
            }
            else if (user.PasswordHash is not null)
            {
                _selectedUser = user;
                _showPasswordInput = true;
                _loginPassword = "";
                _errorMessage = null;
            }
            else
            {
                await SignInUser(user.UserId);
            }
        }

        private async Task SubmitPassword()
        {
            // Without a selection or a local user service the click does nothing and no error is
            // shown.
            if (_selectedUser is null || LocalUserService is null) return;

            // The boolean from SignInAsync decides the outcome; the identity service login follows
            // only when it is true.
            var isValid = await LocalUserService.SignInAsync(_selectedUser.UserId, _loginPassword);
            if (isValid)
            {
                await IdentityService.LoginAsync(_selectedUser.UserId);
                _showPasswordInput = false;
                await OnUserSwitched.InvokeAsync();
                await Close();
            }
            else
            {
                // The form stays open with the entered password kept, so the user can correct it.
                _errorMessage = LocalizedInvalidPasswordText;
            }
        }

        /// <summary>
        /// Returns to the list; _showRegisterForm is untouched and the list is not reloaded, unlike
        /// CancelRegister.
        /// </summary>
        private void CancelPasswordInput()
        {
            _showPasswordInput = false;
            _selectedUser = null;
            _loginPassword = "";
            _errorMessage = null;
        }

        /// <summary>
        /// Used for accounts without a password hash; no password is checked before LoginAsync.
        /// </summary>
        private async Task SignInUser(string userId)
        {
            // Order is login, then OnUserSwitched, then Close; SubmitPassword and SubmitRegister
            // follow the same order.
            await IdentityService.LoginAsync(userId);
            await OnUserSwitched.InvokeAsync();
            await Close();
        }

        private async Task HandleCreateUserRequestedAsync()
        {
            // With a handler the dialog is closed first and the handler awaited afterwards, so the
            // built-in register form is not shown in that case.
            if (OnCreateUserRequested.HasDelegate)
            {
                await Close();
                await OnCreateUserRequested.InvokeAsync();
                return;
            }

            ShowRegisterForm();
        }

        private void ShowRegisterForm()
        {
            _showRegisterForm = true;
            _registerName = "";
            _errorMessage = null;
        }

        private async Task SubmitRegister()
        {
            // Guards against a submit that bypasses the Disabled button; the error appears under
            // the name input.
            if (string.IsNullOrWhiteSpace(_registerName))
            {
                _errorMessage = LocalizedNameRequiredText;
                return;
            }

            // The register form opens only when a local user service is registered (see
            // CanShowCreateUserHeaderAction); the name is trimmed, so "  Ann " is stored as "Ann".
            var newUser = await LocalUserService!.CreateUserAsync(_registerName.Trim());
            // The new account is signed in immediately and the dialog closes, without a password
            // step.
            await IdentityService.LoginAsync(newUser.UserId);
            await OnUserSwitched.InvokeAsync();
            await Close();
        }

        /// <summary>
        /// Unlike CancelPasswordInput, this reloads the list from the service; _registerName is
        /// left as typed and cleared when the form next opens.
        /// </summary>
        private async Task CancelRegister()
        {
            _showRegisterForm = false;
            _errorMessage = null;
            await LoadUsers();
        }

        /// <summary>
        /// Keeps the local Visible in step with the dialog before forwarding the change to the
        /// parent.
        /// </summary>
        private async Task HandleDialogVisibleChanged(bool visible)
        {
            Visible = visible;
            await VisibleChanged.InvokeAsync(visible);
        }

        /// <summary>
        /// Sets Visible locally so this render hides the dialog, and the parent sees false through
        /// VisibleChanged; the next parameter pass records false, which arms the reload for the
        /// next opening.
        /// </summary>
        private async Task Close()
        {
            Visible = false;
            await VisibleChanged.InvokeAsync(false);
        }

        /// <summary>
        /// Closes before invoking the callback, so the callback runs with the dialog already
        /// hidden.
        /// </summary>
        private async Task HandleFooterPrimaryActionAsync()
        {
            await Close();
            await FooterPrimaryAction.InvokeAsync();
        }

        /// <summary>
        /// Same order as the primary action: close first, then invoke.
        /// </summary>
        private async Task HandleFooterSecondaryActionAsync()
        {
            await Close();
            await FooterSecondaryAction.InvokeAsync();
        }
    }
}

using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Blazor.Components.App;
using BrinoRex.Core;
using BrinoRex.Identity;
using BrinoRex.Identity.Builtin;
using BrinoRex.Identity.Local;
using BrinoRex.Core.Identity;
using BrinoRex.Core.Sync;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Components.Identity
{
    /// <summary>
    /// A smart identity widget that integrates authentication state, user profile display,
    /// and account actions into a single cohesive component.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <see cref="SxIdentityUserBar"/> automatically observes <see cref="ICurrentUser"/> changes
    /// and updates its display in real time. When no user is authenticated it renders an
    /// <see cref="SxLoginButton"/> (or, with the local identity service, a login button that opens the user switcher);
    /// when a user is present it renders a <see cref="Components.App.SxUserBar"/>
    /// with a default menu containing Profile, Settings, and Logout actions.
    /// </para>
    /// <para>
    /// In offline desktop scenarios, Profile, Diagnostics, and Settings use shell-provided
    /// defaults when embedded inside <see cref="Components.App.SxAppShell"/>. Custom
    /// <c>OnProfile</c>, <c>OnDiagnostics</c>, and <c>OnSettings</c> callbacks remain supported
    /// as overrides. Discovery uses a separate override-or-shell-default rule with
    /// sign-in-focused copy.
    /// </para>
    /// <para>
    /// Profile, Diagnostics, and Settings now share a standard rule set:
    /// use the shell default when <c>ShellContext</c> is present and no override is supplied.
    /// Explicit override callbacks take precedence when provided.
    /// </para>
    /// <para>
    /// When using the built-in <c>BuiltinIdentityService</c> or <c>LocalIdentityService</c>,
    /// the menu also shows a <b>Switch User</b> entry
    /// that opens the shared BrinoRex user switcher dialog.
    /// </para>
    /// </remarks>
    /// <example>
    /// <code>
    /// &lt;SxIdentityUserBar Visible="@true" AvatarSize="ControlSize.Medium" /&gt;
    /// </code>
    /// </example>
    public class SxIdentityUserBar : ComponentBase, IDisposable
    {
        private bool _switcherOpen;
        private int _switcherOpenRequestId;
        private ISyncStatusService? _syncStatus;

        /// <summary>Text displayed on the login button. Defaults to 'Login'.</summary>
        [Parameter] public string? LoginText { get; set; }

        /// <summary>Appearance of the login button. One of Accent, Primary, Secondary, or Subtle.</summary>
        [Parameter] public ButtonAppearance LoginButtonAppearance { get; set; } = ButtonAppearance.Accent;

        /// <summary>Size of the login button following the standard size scale.</summary>
        [Parameter] public ControlSize LoginButtonSize { get; set; } = ControlSize.Medium;

        /// <summary>Whether to include the Profile menu item. Prefer the shell default for ordinary app-shell usage, or <see cref="OnProfile"/> when custom behavior is intentionally required.</summary>
        [Parameter] public bool ShowProfile { get; set; } = true;

        /// <summary>Text for the Profile menu item. Defaults to the localized 'UserBar.Profile' string.</summary>
        [Parameter] public string? ProfileText { get; set; }

        /// <summary>
        /// Callback invoked when the current user's avatar or default profile entry activates the shell profile action.
        /// New overload-resolution style: prefer the semantic <c>Profile</c> / <c>Diagnostics</c> / <c>Settings</c> parameters.
        /// </summary>
        [Obsolete("Overriding the built-in Profile action can bypass default shell behavior. Prefer the default implementation, or use OnProfileOverride if the override is intentional.")]
        [Parameter] public EventCallback OnProfile { get; set; }

        /// <summary>
        /// New overload-resolution style: explicit Profile override.
        /// Prefer the shell default for ordinary usage; use this only when overriding that default behavior is a deliberate choice.
        /// </summary>
        [Parameter] public EventCallback OnProfileOverride { get; set; }

        /// <summary>Whether to include the Discovery sign-in or account-connection entry. Intended for sign-in or account-connection flows.</summary>
        [Parameter] public bool ShowDiscovery { get; set; }

        /// <summary>Text for the Discovery menu item.</summary>
        [Parameter] public string? DiscoveryText { get; set; }

        /// <summary>
        /// Callback invoked when the user selects the Discovery sign-in or account-connection entry.
        /// New overload-resolution style: prefer the semantic override parameters.
        /// </summary>
        [Obsolete("Overriding the built-in Discovery action can bypass default shell behavior. Prefer the default implementation, or use OnDiscoveryOverride if the override is intentional.")]
        [Parameter] public EventCallback OnDiscovery { get; set; }

        /// <summary>
        /// New overload-resolution style: explicit Discovery override.
        /// Prefer the shell default for ordinary usage; use this only when overriding that default behavior is a deliberate choice.
        /// </summary>
        [Parameter] public EventCallback OnDiscoveryOverride { get; set; }

        /// <summary>Whether to include the Diagnostics menu item. Prefer the shell default for ordinary app-shell usage.</summary>
        [Parameter] public bool ShowDiagnostics { get; set; } = true;

        /// <summary>Text for the Diagnostics menu item. Defaults to the localized 'Settings.More.Diagnostics' string.</summary>
        [Parameter] public string? DiagnosticsText { get; set; }

        /// <summary>
        /// Callback invoked when the user selects the Diagnostics menu item.
        /// New overload-resolution style: prefer the semantic parameters.
        /// </summary>
        [Obsolete("Overriding the built-in Diagnostics action can bypass default shell behavior. Prefer the default implementation, or use OnDiagnosticsOverride if the override is intentional.")]
        [Parameter] public EventCallback OnDiagnostics { get; set; }

        /// <summary>
        /// New overload-resolution style: explicit Diagnostics override.
        /// Prefer the shell default for ordinary usage; use this only when overriding that default behavior is a deliberate choice.
        /// </summary>
        [Parameter] public EventCallback OnDiagnosticsOverride { get; set; }

        /// <summary>Whether to include the Sync menu item for shell-managed synchronization.</summary>
        [Parameter] public bool ShowSync { get; set; } = true;

        /// <summary>Text for the Sync menu item. Defaults to the localized 'Menu.Sync' string.</summary>
        [Parameter] public string? SyncText { get; set; }

        /// <summary>
        /// Callback invoked when the user selects the Sync menu item.
        /// New overload-resolution style: prefer shell default behavior unless a custom sync surface is required.
        /// </summary>
        [Parameter] public EventCallback OnSyncOverride { get; set; }

        /// <summary>Whether to include the Switch User item when the identity service supports built-in user switching.</summary>
        [Parameter] public bool ShowSwitchUser { get; set; } = true;

        /// <summary>Text for the Switch User menu item.</summary>
        [Parameter] public string SwitchUserText { get; set; } = "Switch User";

        /// <summary>Optional switcher primary footer action text.</summary>
        [Parameter] public string? SwitcherFooterPrimaryActionText { get; set; }

        /// <summary>Optional switcher primary footer action callback.</summary>
        [Parameter] public EventCallback SwitcherFooterPrimaryAction { get; set; }

        /// <summary>Optional switcher secondary footer action text.</summary>
        [Parameter] public string? SwitcherFooterSecondaryActionText { get; set; }

        /// <summary>Optional switcher secondary footer action callback.</summary>
        [Parameter] public EventCallback SwitcherFooterSecondaryAction { get; set; }

        /// <summary>Optional switcher create-user request callback.</summary>
        [Parameter] public EventCallback OnCreateUserRequested { get; set; }

        /// <summary>Additional menu content rendered after the default menu items.</summary>
        [Parameter] public RenderFragment? MenuContent { get; set; }

        /// <summary>Whether to show the admin entry for the configured admin role.</summary>
        [Parameter] public bool ShowAdminEntry { get; set; } = true;

        /// <summary>Text for the admin menu item.</summary>
        [Parameter] public string AdminText { get; set; } = "Admin Console";

        /// <summary>Route for the admin menu item.</summary>
        [Parameter] public string AdminRoute { get; set; } = "/admin";

        /// <summary>Role name that unlocks the admin menu item.</summary>
        [Parameter] public string AdminRole { get; set; } = "admin";

        /// <summary>Whether to include the Settings menu item. Prefer the shell default for ordinary app-shell usage.</summary>
        [Parameter] public bool ShowSettings { get; set; } = true;

        /// <summary>
        /// Callback invoked when the user selects the Settings menu item.
        /// New overload-resolution style: prefer the semantic parameters.
        /// </summary>
        [Obsolete("Overriding the built-in Settings action can bypass default shell behavior. Prefer the default implementation, or use OnSettingsOverride if the override is intentional.")]
        [Parameter] public EventCallback OnSettings { get; set; }

        /// <summary>
        /// New overload-resolution style: explicit Settings override.
        /// Prefer the shell default for ordinary usage; use this only when overriding that default behavior is a deliberate choice.
        /// </summary>
        [Parameter] public EventCallback OnSettingsOverride { get; set; }

        /// <summary>Whether to include the quick Settings item.</summary>
        [Parameter] public bool ShowQuickSettings { get; set; }

        /// <summary>Whether to include the Logout menu item.</summary>
        [Parameter] public bool ShowLogout { get; set; } = true;

        /// <summary>Optional click callback for the trigger. If not set, falls back to the Profile action.</summary>
        [Parameter] public EventCallback OnUserClick { get; set; }

        /// <summary>Explicit display name override. Falls back to the current user's <see cref="ICurrentUser.DisplayName"/> if not set.</summary>
        [Parameter] public string? OverrideDisplayName { get; set; }

        /// <summary>Explicit subtitle / secondary text override. Falls back to the current user's <see cref="ICurrentUser.Email"/> if not set.</summary>
        [Parameter] public string? OverrideSubtitle { get; set; }

        /// <summary>Optional presence state shown on the user avatar.</summary>
        [Parameter] public AvatarPresence Presence { get; set; }

        /// <summary>Optional badge text shown on the user avatar, e.g. 'PRO', 'NEW', or '5'.</summary>
        [Parameter] public string? Badge { get; set; }

        /// <summary>Whether to apply glass design to the trigger avatar.</summary>
        [Parameter] public bool UseGlassEffect { get; set; } = true;

        /// <summary>Size of the avatar trigger following the standard size scale.</summary>
        [Parameter] public ControlSize AvatarSize { get; set; } = ControlSize.Medium;

        /// <summary>Placement direction of the popup menu relative to the avatar.</summary>
        [Parameter] public MenuPlacement Placement { get; set; } = MenuPlacement.Top;

        /// <summary>Appearance/color variant applied to the user badge. Defaults to Accent.</summary>
        [Parameter] public BadgeAppearance BadgeAppearance { get; set; } = BrinoRex.Blazor.Components.BadgeAppearance.Accent;

        /// <summary>Additional CSS class names applied to the component.</summary>
        [Parameter] public string? Class { get; set; }

        /// <summary>Inline CSS style applied to the component.</summary>
        [Parameter] public string? Style { get; set; }

        /// <summary>Element id applied to the component.</summary>
        [Parameter] public string? Id { get; set; }

        /// <summary>Cascaded app shell context supplying the default Profile, Diagnostics, Discovery, Sync, and Settings actions.</summary>
        [CascadingParameter]
        private SxAppShellContext? ShellContext { get; set; }

        // -- Injected services ---------------------------------------------------

        /// <summary>Injected <see cref="ICurrentUser"/> service that provides authentication state and user information.</summary>
        [Inject] private ICurrentUser User { get; set; } = default!;

        /// <summary>Injected <see cref="IServiceProvider"/> used to resolve the optional sync status service.</summary>
        [Inject] private IServiceProvider Services { get; set; } = default!;

        /// <summary>Injected <see cref="IIdentityService"/> used to determine whether built-in user switching is available and to log out.</summary>
        [Inject] private IIdentityService IdentityService { get; set; } = default!;

        /// <summary>Injected <see cref="IBrinoRexLocalizer"/> for resolving localized fallback labels.</summary>
        [Inject] private IBrinoRexLocalizer L { get; set; } = default!;

        /// <summary>Injected <see cref="NavigationManager"/> used to open the admin route.</summary>
        [Inject] private NavigationManager Nav { get; set; } = default!;

        // -- Computed ------------------------------------------------------------

        private string? DisplayName => OverrideDisplayName ?? (IsGuestUser ? L["UserBar.Guest"] : User.DisplayName ?? "User");

        private string? Subtitle => OverrideSubtitle ?? User.Email;

        private string? AvatarUrl => User.AvatarUrl;

        private string ComputedInitials => User.GetInitials();

        /// <summary>
        /// Discovery appears only when a click would do something, either through an override or
        /// through a shell action. The ShowDiscovery flag alone is not enough.
        /// </summary>
        private bool CanShowDiscovery => ShowDiscovery && (HasDiscoveryOverride || ShellContext?.OpenDiscovery is not null);

        /// <summary>
        /// Sync follows the same rule as Discovery: the flag plus either an override or a
        /// shell-provided OpenSync.
        /// </summary>
        private bool CanShowSync => ShowSync && (HasSyncOverride || ShellContext?.OpenSync is not null);

        /// <summary>
        /// This must match the conditions used inside the MenuContent fragment below, so SxUserBar
        /// knows whether any items precede the standard entries. If a new menu item is added there,
        /// its condition must be added here too.
        /// </summary>
        private bool HasMenuPrelude => ShowProfile || ShowDiagnostics || CanShowSync || MenuContent is not null || (ShowAdminEntry && IsAdmin);

        /// <summary>
        /// Blank or whitespace-only badge text is turned into null so that no empty badge is drawn
        /// on the avatar.
        /// </summary>
        private string? EffectiveBadge => string.IsNullOrWhiteSpace(Badge) ? null : Badge;

        private BadgeAppearance EffectiveBadgeAppearance => BadgeAppearance;

        private IReadOnlyList<AvatarStatusItem>? EffectiveAvatarStatuses => GetEffectiveAvatarStatuses();

        /// <summary>
        /// True only for BuiltinIdentityService. Together with the local check this decides whether
        /// Switch User and the switcher dialog exist at all.
        /// </summary>
        private bool IsMockMode => IdentityService is BuiltinIdentityService;

        private bool IsLocalMode => IdentityService is LocalIdentityService;

        private bool SupportsUserSwitching => IsMockMode || IsLocalMode;

        private bool IsAdmin => User.IsInRole(AdminRole);

        /// <summary>
        /// A user counts as a guest either by having the "guest" role or by having the user id
        /// "guest" in any letter case, for example "Guest".
        /// </summary>
        private bool IsGuestUser => User.IsInRole("guest") || string.Equals(User.UserId, "guest", StringComparison.OrdinalIgnoreCase);

        // -- Rendering -----------------------------------------------------------

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!User.IsAuthenticated)
            {
                // Sequence numbers are fixed literals and unique across the whole method,
                // including the fragments, because Blazor's diffing matches frames by them. Do not
                // compute or reuse them.
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "sx-identity-userbar-login");
                builder.AddAttribute(2, "brinorex-blazor");
                // In local mode there is no external sign-in, so the login button opens the user
                // switcher instead of rendering SxLoginButton.
                if (IsLocalMode)
                {
                    builder.OpenComponent<SxButton>(3);
                    builder.AddComponentParameter(4, "Appearance", LoginButtonAppearance);
                    builder.AddComponentParameter(5, "Size", LoginButtonSize);
                    builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenUserSwitcher));
                    builder.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
                    {
                        // The "Login" fallback applies only on this local-mode path. SxLoginButton
                        // receives LoginText as is, including null.
                        content.AddContent(8, LoginText ?? "Login");
                    }));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<SxLoginButton>(9);
                    builder.AddComponentParameter(10, "Text", LoginText);
                    builder.AddComponentParameter(11, "Appearance", LoginButtonAppearance);
                    builder.AddComponentParameter(12, "Size", LoginButtonSize);
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<SxUserBar>(13);
                builder.AddComponentParameter(14, "UserName", DisplayName);
                builder.AddComponentParameter(15, "UserInitials", ComputedInitials);
                builder.AddComponentParameter(16, "UserSubtitle", Subtitle);
                builder.AddComponentParameter(17, "UserAvatarUrl", AvatarUrl);
                builder.AddComponentParameter(18, "UserPresence", Presence);
                builder.AddComponentParameter(19, "UserStatuses", EffectiveAvatarStatuses);
                builder.AddComponentParameter(20, "UserBadge", EffectiveBadge);
                builder.AddComponentParameter(21, "UserBadgeAppearance", EffectiveBadgeAppearance);
                builder.AddComponentParameter(22, "HasMenuPrelude", HasMenuPrelude);
                builder.AddComponentParameter(23, "ShowDiscovery", CanShowDiscovery);
                builder.AddComponentParameter(24, "DiscoveryText", DiscoveryText);
                builder.AddComponentParameter(25, "ShowSettings", ShowSettings);
                builder.AddComponentParameter(26, "ShowQuickSettings", ShowQuickSettings);
                builder.AddComponentParameter(27, "ShowLogout", ShowLogout);
                builder.AddComponentParameter(28, "UseGlassEffect", UseGlassEffect);
                builder.AddComponentParameter(29, "AvatarSize", AvatarSize);
                builder.AddComponentParameter(30, "Placement", Placement);
                // Each menu action is routed through a local handler that applies the
                // override-or-shell-default rule, not passed straight to SxUserBar.
                builder.AddComponentParameter(31, "OnDiscovery", EventCallback.Factory.Create(this, HandleDiscovery));
                builder.AddComponentParameter(32, "OnLogout", EventCallback.Factory.Create(this, HandleLogout));
                builder.AddComponentParameter(33, "OnSettings", EventCallback.Factory.Create(this, HandleSettings));
                builder.AddComponentParameter(34, "OnUserClick", EventCallback.Factory.Create(this, HandleUserClick));
                builder.AddComponentParameter(35, "Class", Class);
                builder.AddComponentParameter(36, "Style", Style);
                builder.AddComponentParameter(37, "Id", Id);
                builder.AddAttribute(38, "MenuContent", (RenderFragment)(menu =>
                {
                    // Profile and Diagnostics are shown whenever their flags are set. With no
                    // override and no shell context, clicking them does nothing.
                    if (ShowProfile)
                    {
                        menu.OpenComponent<SxMenuItem>(39);
                        menu.AddComponentParameter(40, "Text", ProfileText ?? L["UserBar.Profile"]);
                        menu.AddComponentParameter(41, "Icon", "circle-user");
                        menu.AddComponentParameter(42, "OnClick", EventCallback.Factory.Create(this, HandleProfile));
                        menu.CloseComponent();
                    }
                    if (ShowDiagnostics)
                    {
                        menu.OpenComponent<SxMenuItem>(43);
                        menu.AddComponentParameter(44, "Text", DiagnosticsText ?? L["Settings.More.Diagnostics"]);
                        menu.AddComponentParameter(45, "Icon", "stethoscope");
                        menu.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create(this, HandleDiagnostics));
                        menu.CloseComponent();
                    }
                    if (CanShowSync)
                    {
                        menu.OpenComponent<SxMenuItem>(47);
                        menu.AddComponentParameter(48, "Text", SyncText ?? L["Menu.Sync"]);
                        menu.AddComponentParameter(49, "Icon", "arrows-rotate");
                        menu.AddComponentParameter(50, "OnClick", EventCallback.Factory.Create(this, HandleSync));
                        menu.CloseComponent();
                    }
                    // Caller-supplied items go after the built-in Profile, Diagnostics and Sync
                    // entries and before the admin entry.
                    menu.AddContent(51, MenuContent);
                    // The admin entry requires both the flag and membership in AdminRole, which is
                    // checked against the current user on each render.
                    if (ShowAdminEntry && IsAdmin)
                    {
                        menu.OpenComponent<SxMenuItem>(52);
                        menu.AddComponentParameter(53, "Text", AdminText);
                        menu.AddComponentParameter(54, "Icon", "shield-halved");
                        menu.AddComponentParameter(55, "OnClick", EventCallback.Factory.Create(this, NavigateToAdmin));
                        menu.CloseComponent();
                    }
                }));
                builder.AddAttribute(56, "FooterContent", (RenderFragment)(footer =>
                {
                    // Switch User sits in the footer and is shown only when both the flag allows
                    // it and the identity service supports switching.
                    if (ShowSwitchUser && SupportsUserSwitching)
                    {
                        footer.OpenComponent<SxMenuItem>(57);
                        footer.AddComponentParameter(58, "Text", SwitchUserText);
                        footer.AddComponentParameter(59, "Icon", "users");
                        footer.AddComponentParameter(60, "OnClick", EventCallback.Factory.Create(this, OpenUserSwitcher));
                        footer.AddComponentParameter(61, "aria-label", "sx-identity-user-bar-switch-user");
                        footer.CloseComponent();
                    }
                }));
                builder.CloseComponent();
            }

            // Rendered after, and outside, both authentication branches so one switcher instance
            // serves both entry points: the local-mode login button when signed out and the Switch
            // User footer item when signed in. It is never rendered for identity services that
            // cannot switch users, even if the flag is left set.
            if (SupportsUserSwitching && _switcherOpen)
            {
                builder.OpenComponent<SxUserSwitcher>(62);
                builder.AddComponentParameter(63, "Visible", true);
                builder.AddComponentParameter(64, "VisibleChanged", EventCallback.Factory.Create<bool>(this, HandleSwitcherVisibleChanged));
                builder.AddComponentParameter(65, "Title", SwitchUserText);
                builder.AddComponentParameter(66, "FooterPrimaryActionText", SwitcherFooterPrimaryActionText);
                builder.AddComponentParameter(67, "FooterPrimaryAction", EventCallback.Factory.Create(this, SwitcherFooterPrimaryAction));
                builder.AddComponentParameter(68, "FooterSecondaryActionText", SwitcherFooterSecondaryActionText);
                builder.AddComponentParameter(69, "FooterSecondaryAction", EventCallback.Factory.Create(this, SwitcherFooterSecondaryAction));
                builder.AddComponentParameter(70, "OnCreateUserRequested", EventCallback.Factory.Create(this, OnCreateUserRequested));
                builder.AddComponentParameter(71, "OnUserSwitched", EventCallback.Factory.Create(this, HandleUserSwitch));
                // The key changes on every open request, so Blazor discards the previous switcher
                // instance and builds a fresh one instead of reusing its search text, selection or
                // other internal state from an earlier opening.
                builder.SetKey(_switcherOpenRequestId);
                builder.CloseComponent();
            }
        }

        // -- Lifecycle -----------------------------------------------------------

        protected override void OnInitialized()
        {
            User.Changed += OnUserChanged;
            // The sync status service is optional. GetService returns null when it is not
            // registered, and the avatar then shows no sync status.
            _syncStatus = Services.GetService<ISyncStatusService>();
            if (_syncStatus is not null)
            {
                _syncStatus.StateChanged += OnSyncStatusChanged;
            }
        }

        private void OnUserChanged()
        {
            // Change events may be raised outside the renderer's synchronization context, so the
            // re-render is marshalled through InvokeAsync rather than calling StateHasChanged
            // directly.
            InvokeAsync(StateHasChanged);
        }

        private void OnSyncStatusChanged()
        {
            // Re-rendering recomputes the avatar status from the sync service on each change;
            // nothing is cached between renders.
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Both handlers are detached so the injected services, which can outlive this component,
        /// stop holding it and stop asking a disposed component to render.
        /// </summary>
        public void Dispose()
        {
            User.Changed -= OnUserChanged;
            if (_syncStatus is not null)
            {
                _syncStatus.StateChanged -= OnSyncStatusChanged;
            }
        }

        // -- Menu item handlers --------------------------------------------------

        private bool HasProfileOverride => OnProfileOverride.HasDelegate || OnProfile.HasDelegate;

        private bool HasDiagnosticsOverride => OnDiagnosticsOverride.HasDelegate || OnDiagnostics.HasDelegate;

        private bool HasDiscoveryOverride => OnDiscoveryOverride.HasDelegate || OnDiscovery.HasDelegate;

        private bool HasSettingsOverride => OnSettingsOverride.HasDelegate || OnSettings.HasDelegate;

        private bool HasSyncOverride => OnSyncOverride.HasDelegate;

        /// <summary>
        /// When both the new and the obsolete callback are supplied, the Override variant wins and
        /// the obsolete one is ignored.
        /// </summary>
        private EventCallback EffectiveProfileOverride => OnProfileOverride.HasDelegate ? OnProfileOverride : OnProfile;

        private EventCallback EffectiveDiagnosticsOverride => OnDiagnosticsOverride.HasDelegate ? OnDiagnosticsOverride : OnDiagnostics;

        private EventCallback EffectiveDiscoveryOverride => OnDiscoveryOverride.HasDelegate ? OnDiscoveryOverride : OnDiscovery;

        private EventCallback EffectiveSettingsOverride => OnSettingsOverride.HasDelegate ? OnSettingsOverride : OnSettings;

        private async Task OpenUserSwitcher()
        {
            // Bump the request id before setting the flag so the render that shows the switcher
            // already carries the new key. For example, a second open after a close moves the key
            // from 1 to 2 and forces a new instance.
            _switcherOpenRequestId++;
            _switcherOpen = true;
            await InvokeAsync(StateHasChanged);
        }

        private async Task HandleSwitcherVisibleChanged(bool visible)
        {
            // The switcher reports its own closing through VisibleChanged. Mirroring the value
            // here keeps the flag in step, so a later open request shows it again instead of
            // leaving a closed instance in the tree.
            _switcherOpen = visible;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// An explicit OnUserClick replaces the avatar click entirely. Otherwise the click behaves
        /// exactly like the Profile menu item.
        /// </summary>
        private async Task HandleUserClick()
        {
            if (OnUserClick.HasDelegate)
            {
                await OnUserClick.InvokeAsync();
            }
            else
            {
                await HandleProfile();
            }
        }

        /// <summary>
        /// An override takes precedence. Otherwise the shell's OpenProfile is used when available.
        /// With neither, nothing happens.
        /// </summary>
        private async Task HandleProfile()
        {
            if (HasProfileOverride)
            {
                await EffectiveProfileOverride.InvokeAsync();
            }
            else
            {
                if (ShellContext?.OpenProfile is not null)
                {
                    await ShellContext.OpenProfile();
                }
            }
        }

        /// <summary>
        /// Same precedence as Profile: override first, then the shell's OpenDiagnostics.
        /// </summary>
        private async Task HandleDiagnostics()
        {
            if (HasDiagnosticsOverride)
            {
                await EffectiveDiagnosticsOverride.InvokeAsync();
            }
            else
            {
                if (ShellContext?.OpenDiagnostics is not null)
                {
                    await ShellContext.OpenDiagnostics();
                }
            }
        }

        /// <summary>
        /// Same precedence as Profile, using the shell's OpenDiscovery.
        /// </summary>
        private async Task HandleDiscovery()
        {
            if (HasDiscoveryOverride)
            {
                await EffectiveDiscoveryOverride.InvokeAsync();
            }
            else
            {
                if (ShellContext?.OpenDiscovery is not null)
                {
                    await ShellContext.OpenDiscovery();
                }
            }
        }

        /// <summary>
        /// Sync has only the new-style override; there is no obsolete callback to fall back on.
        /// </summary>
        private async Task HandleSync()
        {
            if (HasSyncOverride)
            {
                await OnSyncOverride.InvokeAsync();
            }
            else
            {
                if (ShellContext?.OpenSync is not null)
                {
                    await ShellContext.OpenSync();
                }
            }
        }

        /// <summary>
        /// Settings uses the same override-then-shell precedence as the other menu actions.
        /// </summary>
        private async Task HandleSettings()
        {
            if (HasSettingsOverride)
            {
                await EffectiveSettingsOverride.InvokeAsync();
            }
            else
            {
                if (ShellContext?.OpenSettings is not null)
                {
                    await ShellContext.OpenSettings();
                }
            }
        }

        /// <summary>
        /// A completed switch only closes the dialog. The display of the new user is refreshed
        /// through the ICurrentUser.Changed subscription, not here.
        /// </summary>
        private Task HandleUserSwitch()
        {
            return HandleSwitcherVisibleChanged(false);
        }

        /// <summary>
        /// Logout only asks the identity service to sign out. The widget switches to the signed-out
        /// view when ICurrentUser raises Changed.
        /// </summary>
        private async Task HandleLogout()
        {
            if (IdentityService is not null)
            {
                await IdentityService.LogoutAsync();
            }
        }

        private void NavigateToAdmin()
        {
            // AdminRoute is used as given, so a relative value such as "/admin" resolves against
            // the app's base URI.
            Nav.NavigateTo(AdminRoute);
        }

        private IReadOnlyList<AvatarStatusItem>? GetEffectiveAvatarStatuses()
        {
            // The mapper receives the possibly null service. A null result means no status, and
            // the avatar gets no status list at all rather than an empty one.
            var syncStatus = SyncAvatarStatusMapper.ToAvatarStatus(_syncStatus, L);
            return syncStatus is not null ? new[] { syncStatus } : null;
        }
    }
}

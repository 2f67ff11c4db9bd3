/*
 * Renders a user bar with the current user's avatar, name and optional subtitle, plus a menu
 * button that opens a user menu. Which of two layouts is drawn depends on IsCollapsed, read from
 * the app shell cascade first, then the nav menu cascade, and otherwise false. Both layouts render
 * the same RenderMenuContent fragment, which stacks a header, caller items, optional quick
 * settings, built-in discovery and settings items, footer content and logout, with dividers
 * between groups. The SxMenuButton actually rendered is captured by reference, so a click on the
 * user area or the menu header can raise OnUserClick and then close the menu.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BrinoRex.Blazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components.App
{
    /// <summary>
    /// User Bar component - user information and logout.
    /// Supports both expanded and collapsed modes.
    /// </summary>
    public class SxUserBar : SxComponentBase
    {
        /// <summary>
        /// Emits one outer div carrying id, combined class, style, title and extra attributes.
        /// Inside it, the expanded branch lays out a clickable user area beside a chevron menu
        /// button, while the collapsed branch drops the name and subtitle and makes the avatar
        /// itself the menu trigger.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "id", this.Id);
            __builder.AddAttribute(2, "class", this.GetClass());
            __builder.AddAttribute(3, "style", CombineStyle());
            __builder.AddAttribute(4, "title", this.Title);
            // Written after id, class, style and title, so a same-named entry in
            // AdditionalAttributes replaces those values, because Blazor keeps the last of
            // duplicate attributes.
            __builder.AddMultipleAttributes(5, this.AdditionalAttributes);
            __builder.AddAttribute(6, "brinorex-blazor");
            // Expanded layout, used when neither the shell context nor the nav menu context
            // reports collapsed, including when neither cascade is present.
            if (!IsCollapsed)
            {
                __builder.OpenElement(7, "div");
                __builder.AddAttribute(8, "class", "sx-userbar-trigger");
                __builder.AddAttribute(9, "brinorex-blazor");
                __builder.OpenElement(10, "div");
                __builder.AddAttribute(11, "class", "sx-userbar-user-area");
                // Clicking the user area raises OnUserClick and then closes any captured menu
                // through HandleUserClick.
                __builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleUserClick));
                // Stops the click from bubbling to onclick handlers on ancestor elements in the
                // DOM.
                __builder.AddEventStopPropagationAttribute(13, "onclick", true);
                __builder.AddAttribute(14, "brinorex-blazor");
                // Bar avatar at AvatarSize (medium by default), carrying presence, status, badge
                // and badge appearance; the menu header avatar later omits the badge.
                __builder.OpenComponent<SxAvatar>(15);
                __builder.AddComponentParameter(16, "Name", ResolvedName);
                __builder.AddComponentParameter(17, "Initials", UserInitials);
                __builder.AddComponentParameter(18, "Src", ResolvedAvatarUrl);
                __builder.AddComponentParameter(19, "Size", AvatarSize);
                __builder.AddComponentParameter(20, "Presence", UserPresence);
                __builder.AddComponentParameter(21, "Status", UserStatus);
                __builder.AddComponentParameter(22, "Statuses", UserStatuses);
                __builder.AddComponentParameter(23, "Badge", UserBadge);
                __builder.AddComponentParameter(24, "BadgeAppearance", UserBadgeAppearance);
                __builder.AddComponentParameter(25, "Class", "sx-userbar-avatar");
                __builder.CloseComponent();
                __builder.AddMarkupContent(26, "\n                ");
                __builder.OpenElement(27, "div");
                __builder.AddAttribute(28, "class", "sx-userbar-info");
                __builder.AddAttribute(29, "brinorex-blazor");
                __builder.OpenElement(30, "span");
                __builder.AddAttribute(31, "class", "sx-userbar-name");
                __builder.AddAttribute(32, "aria-label", "sx-user-bar-username");
                __builder.AddAttribute(33, "brinorex-blazor");
                __builder.AddContent(34, ResolvedName);
                __builder.CloseElement();
                // ResolvedSubtitle passes UserSubtitle through unchanged, so both null and an
                // empty string leave out the subtitle span.
                if (!string.IsNullOrEmpty(ResolvedSubtitle))
                {
                    __builder.OpenElement(35, "span");
                    __builder.AddAttribute(36, "class", "sx-userbar-subtitle");
                    __builder.AddAttribute(37, "brinorex-blazor");
                    __builder.AddContent(38, ResolvedSubtitle);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(39, "\n\n            ");
                // In expanded mode the menu opens toward Placement (top by default) and is always
                // aligned to the end.
                __builder.OpenComponent<SxMenuButton>(40);
                __builder.AddComponentParameter(41, "Placement", Placement);
                __builder.AddComponentParameter(42, "Alignment", MenuAlignment.End);
                __builder.AddComponentParameter(43, "TriggerClass", "sx-user-bar-menu-trigger-btn");
                __builder.AddComponentParameter(44, "Class", "sx-userbar-menu-wrapper");
                __builder.AddAttribute(45, "Trigger", (RenderFragment)((__builder2) => {
                    __builder2.OpenElement(46, "div");
                    __builder2.AddAttribute(47, "class", "sx-userbar-chevron-btn");
                    __builder2.AddAttribute(48, "aria-label", "sx-user-bar-menu-trigger");
                    __builder2.AddAttribute(49, "brinorex-blazor");
                    __builder2.OpenComponent<SxIcon>(50);
                    __builder2.AddComponentParameter(51, "Name", "chevron-up");
                    __builder2.AddComponentParameter(52, "Class", "sx-userbar-chevron");
                    // The chevron's color key is built by SxIconColorKey.From from the raw
                    // UserName, the resolved name, the avatar URL and the fixed tag
                    // "userbar.menu".
                    __builder2.AddComponentParameter(53, "ColorKey", SxIconColorKey.From((object?)this.UserName, (object?)ResolvedName, (object?)UserAvatarUrl, (object?)"userbar.menu"));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }));
                // Same menu fragment as the collapsed branch, so both layouts offer identical menu
                // items.
                __builder.AddAttribute(54, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.AddContent(55, RenderMenuContent);
                }));
                // Stores the rendered button so CloseUserMenuAsync can close it after a user
                // click.
                __builder.AddComponentReferenceCapture(56, (__value) => this._expandedMenuButton = (__value as BrinoRex.Blazor.Components.SxMenuButton));
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            else
            {
                // Collapsed layout: the menu always opens to the right, whatever Placement says,
                // and the avatar at CollapsedAvatarSize is the only visible trigger.
                __builder.OpenComponent<SxMenuButton>(58);
                __builder.AddComponentParameter(59, "Placement", MenuPlacement.Right);
                __builder.AddComponentParameter(60, "Alignment", MenuAlignment.End);
                __builder.AddComponentParameter(61, "TriggerClass", "sx-userbar-collapsed-trigger-btn");
                __builder.AddComponentParameter(62, "Class", "sx-userbar-trigger sx-userbar-trigger--collapsed");
                __builder.AddAttribute(63, "Trigger", (RenderFragment)((__builder2) => {
                    __builder2.OpenComponent<SxAvatar>(64);
                    __builder2.AddComponentParameter(65, "Name", ResolvedName);
                    __builder2.AddComponentParameter(66, "Initials", UserInitials);
                    __builder2.AddComponentParameter(67, "Src", ResolvedAvatarUrl);
                    __builder2.AddComponentParameter(68, "Size", CollapsedAvatarSize);
                    __builder2.AddComponentParameter(69, "Presence", UserPresence);
                    __builder2.AddComponentParameter(70, "Status", UserStatus);
                    __builder2.AddComponentParameter(71, "Statuses", UserStatuses);
                    __builder2.AddComponentParameter(72, "Badge", UserBadge);
                    __builder2.AddComponentParameter(73, "BadgeAppearance", UserBadgeAppearance);
                    __builder2.AddComponentParameter(74, "Class", "sx-userbar-avatar sx-userbar-avatar--collapsed");
                    __builder2.CloseComponent();
                }));
                __builder.AddAttribute(75, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.AddContent(76, RenderMenuContent);
                }));
                // Captures the collapsed button into its own field, separate from the expanded
                // one.
                __builder.AddComponentReferenceCapture(77, (__value) => this._collapsedMenuButton = (__value as BrinoRex.Blazor.Components.SxMenuButton));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        }

        // ==================== Parameters ====================

        /// <summary>User display name</summary>
        [Parameter] public string? UserName { get; set; }

        /// <summary>User initials for avatar placeholder</summary>
        [Parameter] public string? UserInitials { get; set; }

        /// <summary>User role or subtitle</summary>
        [Parameter] public string? UserSubtitle { get; set; }

        /// <summary>User avatar image URL</summary>
        [Parameter] public string? UserAvatarUrl { get; set; }

        /// <summary>Avatar presence indicator</summary>
        [Parameter] public AvatarPresence UserPresence { get; set; }

        /// <summary>Avatar status badge</summary>
        [Parameter] public AvatarStatus UserStatus { get; set; }

        /// <summary>Multiple status indicators (dots at corners)</summary>
        [Parameter] public IReadOnlyList<AvatarStatusItem>? UserStatuses { get; set; }

        /// <summary>Avatar badge (notification count, etc.)</summary>
        [Parameter] public string? UserBadge { get; set; }

        /// <summary>Badge appearance style</summary>
        [Parameter] public BadgeAppearance UserBadgeAppearance { get; set; } = BadgeAppearance.Accent;

        /// <summary>Menu item content</summary>
        [Parameter] public RenderFragment? MenuContent { get; set; }

        /// <summary>Optional custom content rendered after the built-in settings block and before logout.</summary>
        [Parameter] public RenderFragment? FooterContent { get; set; }

        /// <summary>
        /// When true, a divider is rendered between <see cref="MenuContent"/> and the built-in
        /// global actions. When false (and quick settings are hidden), that divider is suppressed.
        /// </summary>
        [Parameter] public bool HasMenuPrelude { get; set; }

        /// <summary>Show discovery action in the built-in global block. Defaults to false.</summary>
        [Parameter] public bool ShowDiscovery { get; set; }

        /// <summary>Optional discovery action label surfaced in the built-in global block.</summary>
        [Parameter] public string? DiscoveryText { get; set; }

        /// <summary>Show quick settings in the user menu. Defaults to false.</summary>
        [Parameter] public bool ShowQuickSettings { get; set; }

        /// <summary>Show settings menu item. Defaults to true.</summary>
        [Parameter] public bool ShowSettings { get; set; } = true;

        /// <summary>Show logout menu item. Defaults to true.</summary>
        [Parameter] public bool ShowLogout { get; set; } = true;

        /// <summary>Event callback for discovery item click</summary>
        [Parameter] public EventCallback OnDiscovery { get; set; }

        /// <summary>Event callback for logout</summary>
        [Parameter] public EventCallback OnLogout { get; set; }

        /// <summary>Event callback for settings</summary>
        [Parameter] public EventCallback OnSettings { get; set; }

        /// <summary>Event callback for user info click</summary>
        [Parameter] public EventCallback OnUserClick { get; set; }

        /// <summary>
        /// Apply glass effect with backdrop blur. Default: true.
        /// </summary>
        [Parameter] public bool UseGlassEffect { get; set; } = true;

        /// <summary>User bar avatar size in expanded mode. Defaults to medium.</summary>
        [Parameter] public ControlSize AvatarSize { get; set; } = ControlSize.Medium;

        /// <summary>User bar avatar size in collapsed mode. Defaults to medium.</summary>
        [Parameter] public ControlSize CollapsedAvatarSize { get; set; } = ControlSize.Medium;

        /// <summary>User menu placement in expanded mode. Defaults to top.</summary>
        [Parameter] public MenuPlacement Placement { get; set; } = MenuPlacement.Top;

        // ==================== Cascading Parameters ====================

        [CascadingParameter]
        private SxAppShellContext? ShellContext { get; set; }

        /// <summary>
        /// Direct cascade from a parent <see cref="SxNavMenu"/> (e.g. when the user bar lives
        /// inside a host <see cref="SxSideNavigation"/>'s header content but is not nested
        /// under <c>SxAppShell</c>). Used as a fallback for the collapse state.
        /// </summary>
        [CascadingParameter]
        private SxNavMenuContext? NavMenuContext { get; set; }

        // ==================== Injectable Services ====================

        /// <summary>Framework localizer</summary>
        [Inject] private BrinoRex.Core.IBrinoRexLocalizer L { get; set; } = default!;

        /// <summary>Document-level direction/theme state.</summary>
        [Inject] private BrinoRex.Core.ILocaleState Locale { get; set; } = default!;

        // ==================== Private Fields ====================

        private string ResolvedName => UserName ?? "User";
        /// <summary>
        /// Unlike ResolvedName, which swaps a null UserName for "User" but keeps an empty string,
        /// these two pass their parameters through and may stay null.
        /// </summary>
        private string? ResolvedAvatarUrl => UserAvatarUrl;
        private string? ResolvedSubtitle => UserSubtitle;

        /// <summary>
        /// Resolved collapsed state either from the app shell context or from any parent
        /// <see cref="SxNavMenu"/> (used when the user bar lives inside
        /// <see cref="SxSideNavigation"/>'s header content, outside of SxAppShell).
        /// </summary>
        private bool IsCollapsed => ShellContext?.Collapsed ?? NavMenuContext?.IsCollapsed ?? false;

        /// <summary>
        /// Always includes sx-userbar, adds the glass modifier when UseGlassEffect is true (the
        /// default) and the collapsed modifier when IsCollapsed; a modifier that is off is passed
        /// to CombineClass as null.
        /// </summary>
        private string GetClass()
        {
            return CombineClass(
                "sx-userbar",
                UseGlassEffect ? "sx-userbar--glass" : null,
                IsCollapsed ? "sx-userbar--collapsed" : null
            );
        }

        // ==================== Event Handlers ====================

        private async Task HandleUserClick()
        {
            // The caller's callback is awaited first; if it throws, CloseUserMenuAsync is not
            // reached and the menu stays open.
            await OnUserClick.InvokeAsync();
            await CloseUserMenuAsync();
        }

        /// <summary>
        /// Filled by the reference captures in BuildRenderTree; each stays null until its layout
        /// has rendered at least once.
        /// </summary>
        private SxMenuButton? _expandedMenuButton;
        private SxMenuButton? _collapsedMenuButton;

        /// <summary>
        /// Closes whichever buttons have been captured. Neither field is cleared in this class, so
        /// once both layouts have rendered, both buttons are asked to close.
        /// </summary>
        private async Task CloseUserMenuAsync()
        {
            if (_expandedMenuButton is not null)
                await _expandedMenuButton.CloseMenuAsync();
            if (_collapsedMenuButton is not null)
                await _collapsedMenuButton.CloseMenuAsync();
        }

        /// <summary>
        /// Unlike HandleUserClick, the settings, discovery and logout handlers only raise their
        /// callbacks and do not call CloseUserMenuAsync themselves.
        /// </summary>
        private async Task HandleSettingsClick()
        {
            await OnSettings.InvokeAsync();
        }

        private async Task HandleDiscoveryClick()
        {
            await OnDiscovery.InvokeAsync();
        }

        private async Task HandleLogoutClick()
        {
            await OnLogout.InvokeAsync();
        }

        /// <summary>
        /// True when at least one built-in global item (discovery or settings) will render;
        /// settings is shown by default, so this is usually true.
        /// </summary>
        private bool ShowBuiltInGlobalActions => ShowDiscovery || ShowSettings;

        /// <summary>
        /// Adds the divider only when something sits above the block, which is signalled by
        /// HasMenuPrelude rather than by MenuContent being non-null. Example: with ShowSettings at
        /// its default true, HasMenuPrelude false and ShowQuickSettings false, no divider appears;
        /// setting HasMenuPrelude to true adds it.
        /// </summary>
        private bool ShowBuiltInGlobalActionsDivider => ShowBuiltInGlobalActions && (HasMenuPrelude || ShowQuickSettings);

        /// <summary>
        /// Fragment shared by both menu buttons. Order is fixed: header, MenuContent, quick
        /// settings, optional divider, discovery, settings, second divider, FooterContent, logout.
        /// Reordering these steps changes which groups the dividers separate.
        /// </summary>
        private RenderFragment RenderMenuContent => __builder =>
        {
            // User info header
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "sx-userbar-menu-header");
            // Header click raises OnUserClick and closes the menu in the same way as the bar's
            // user area, but without stopping propagation.
            __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleUserClick));
            __builder.AddAttribute(3, "brinorex-blazor");
            __builder.OpenComponent<SxAvatar>(4);
            __builder.AddComponentParameter(5, "Name", ResolvedName);
            __builder.AddComponentParameter(6, "Initials", this.UserInitials);
            __builder.AddComponentParameter(7, "Src", this.ResolvedAvatarUrl);
            // The header avatar is always large and gets no badge parameters, whatever AvatarSize
            // or UserBadge are set to.
            __builder.AddComponentParameter(8, "Size", ControlSize.Large);
            __builder.AddComponentParameter(9, "Presence", this.UserPresence);
            __builder.AddComponentParameter(10, "Status", this.UserStatus);
            __builder.AddComponentParameter(11, "Statuses", this.UserStatuses);
            __builder.CloseComponent();
            __builder.AddMarkupContent(12, "\n            ");
            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "sx-userbar-menu-header-info");
            __builder.AddAttribute(15, "brinorex-blazor");
            __builder.OpenElement(16, "span");
            __builder.AddAttribute(17, "class", "sx-userbar-menu-header-name");
            __builder.AddAttribute(18, "brinorex-blazor");
            __builder.AddContent(19, ResolvedName);
            __builder.CloseElement();
            // Same empty-or-null subtitle rule as in the bar itself.
            if (!string.IsNullOrEmpty(ResolvedSubtitle))
            {
                __builder.OpenElement(20, "span");
                __builder.AddAttribute(21, "class", "sx-userbar-menu-header-subtitle");
                __builder.AddAttribute(22, "brinorex-blazor");
                __builder.AddContent(23, ResolvedSubtitle);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();

            // Custom menu items
            __builder.AddContent(25, MenuContent);

            // Built-in quick settings (theme + RTL) - only rendered when explicitly enabled
            if (ShowQuickSettings)
            {
                // Rendered with no parameters, so the quick settings panel is the same for every
                // user bar.
                __builder.OpenComponent<SxUserBarQuickSettings>(26);
                __builder.CloseComponent();
            }

            // Built-in global block: Discovery + Settings share one divider and are always contiguous.
            if (ShowBuiltInGlobalActionsDivider)
            {
                // This divider separates MenuContent and quick settings from discovery and
                // settings. It is skipped when neither a prelude nor quick settings is present, so
                // the menu does not open with a stray line under the header.
                __builder.AddMarkupContent(27, "<div class=\"sx-userbar-menu-divider\" brinorex-blazor></div>");
            }

            if (ShowDiscovery)
            {
                __builder.OpenComponent<SxMenuItem>(28);
                // Only a null DiscoveryText falls back to the localized label; an empty string
                // yields an empty item text.
                __builder.AddComponentParameter(29, "Text", DiscoveryText ?? L["UserBar.Discovery"]);
                __builder.AddComponentParameter(30, "Icon", "compass");
                __builder.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create(this, HandleDiscoveryClick));
                __builder.CloseComponent();
            }

            if (ShowSettings)
            {
                __builder.OpenComponent<SxMenuItem>(32);
                // The settings label always comes from the localizer and has no override
                // parameter, unlike discovery.
                __builder.AddComponentParameter(33, "Text", L["UserBar.Settings"]);
                __builder.AddComponentParameter(34, "Icon", "gear");
                __builder.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create(this, HandleSettingsClick));
                __builder.CloseComponent();
            }

            // Security/session actions are intentionally separated from the global block.
            if (ShowLogout || FooterContent is not null)
            {
                // Shown whenever a logout item or footer content follows. Example: with ShowLogout
                // false and FooterContent null, the menu ends with the global block and no
                // trailing divider.
                __builder.AddMarkupContent(36, "<div class=\"sx-userbar-menu-divider\" brinorex-blazor></div>");
            }

            // Footer content sits after the second divider and before logout, so custom
            // session-related items appear next to logout.
            __builder.AddContent(37, FooterContent);

            if (ShowLogout)
            {
                __builder.OpenComponent<SxMenuItem>(38);
                __builder.AddComponentParameter(39, "Text", L["UserBar.Logout"]);
                __builder.AddComponentParameter(40, "Icon", "arrow-right-from-bracket");
                __builder.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create(this, HandleLogoutClick));
                __builder.AddComponentParameter(42, "aria-label", "sx-identity-user-bar-logout");
                __builder.CloseComponent();
            }
        };
    }
}

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Core.Services;
using System.Text.RegularExpressions;

namespace BrinoRex.Blazor.Components.App;

/// <summary>
/// The component writes its markup by hand in BuildRenderTree rather than through a template.
/// Because of that, every element carries the scope attribute explicitly, and every sequence number
/// is a fixed literal that Blazor's diffing relies on. If you add or reorder markup, give the new
/// frames fresh constant numbers. Do not compute the numbers at runtime.
/// </summary>
public class SxAppGlobalMenu : SxComponentBase, IDisposable
{
    /// <summary>
    /// This is the name of the valueless attribute placed on every element so that the component's
    /// scoped stylesheet matches it. Raw markup strings, such as DividerMarkup, repeat the same
    /// name inline because they bypass AddAttribute.
    /// </summary>
    private const string CssScope = "brinorex-blazor";
    /// <summary>
    /// This is the separator line, emitted as raw markup. It repeats the scope attribute literally,
    /// so changing CssScope also means editing this string and the sidebar divider markup further
    /// down.
    /// </summary>
    private const string DividerMarkup = "<div class=\"sx-menu-divider\" brinorex-blazor></div>";

    /// <summary>
    /// Holds the key of the one accordion section that is open: "color", "lang", "font", "density"
    /// or "style". An empty string means every section is collapsed. The value is persisted under
    /// "global_menu_expanded".
    /// </summary>
    private string _expandedSection = "";
    /// <summary>
    /// Controls whether the collapsible appearance block is open. It starts open, is overwritten
    /// from preferences in OnInitialized, and is persisted under "global_menu_theme_expanded".
    /// </summary>
    private bool _themeExpanded = true;
    /// <summary>
    /// This is the working text of the accent colour input. Typing updates it on every keystroke,
    /// but the theme only changes after Enter or blur passes validation. OnThemeChanged and
    /// OnInitialized overwrite it with the theme's current seed.
    /// </summary>
    private string _customBrandHex = "#F7630C";
    /// <summary>
    /// This is the working text of the background colour input. It is applied the same way as the
    /// accent text, and it is only refreshed from the theme when the theme's background seed is
    /// non-null.
    /// </summary>
    private string _customBgHex = "#FFFFF0";
    /// <summary>
    /// Guards the one-time reconciliation with async preferences in OnAfterRenderAsync, so later
    /// renders never reload or overwrite what the user has toggled since.
    /// </summary>
    private bool _persistedMenuStateLoaded;
    /// <summary>
    /// Holds the optional device emulation service, resolved once at initialisation. When it is
    /// null, the emulation switch is not rendered and both emulation handlers return early.
    /// </summary>
    private ISxDeviceEmulationController? _deviceEmulation;

    /// <summary>
    /// Lists the twelve background swatches as hex values paired with localizer keys. The
    /// background grid uses them for its buttons and tooltips, and GetBgColorName uses them as the
    /// candidate set when naming the current background.
    /// </summary>
    private static readonly (string hex, string nameKey)[] _backgroundPresets = new[] {
        ("#FFFFF0", "BgColor_Ivory"),
        ("#F0FFF0", "BgColor_Honeydew"),
        ("#E6E6FA", "BgColor_Lavender"),
        ("#FFDAB9", "BgColor_Peach"),
        ("#F0F8FF", "BgColor_AliceBlue"),
        ("#F5F5DC", "BgColor_Beige"),
        ("#2B2B2B", "BgColor_Graphite"),
        ("#1A1A2E", "BgColor_DeepBlue"),
        ("#1A2E1A", "BgColor_DeepForest"),
        ("#2E1A1A", "BgColor_DeepWine"),
        ("#2D1B69", "BgColor_DeepPurple"),
        ("#1B3D2F", "BgColor_InkGreen"),
    };

    /// <summary>
    /// An explicit navigation context. When set, it takes precedence over the cascaded one, as
    /// resolved in AppShellNavigation.
    /// </summary>
    [Parameter]
    public SxAppShellNavigationContext? Navigation { get; set; }

    /// <summary>
    /// Used only when a navigation context is present; it then decides whether back and home are
    /// shown. Without a context, the injected nav stack's own CanGoBack is used instead.
    /// </summary>
    [Parameter]
    public bool CanGoBack { get; set; }

    /// <summary>
    /// Caller-supplied entries rendered after the top navigation. A divider follows them only when
    /// this fragment is non-null.
    /// </summary>
    [Parameter]
    public RenderFragment? AdditionalMenuItems { get; set; }

    /// <summary>
    /// When this callback has a delegate, it wins over the shell context's OpenDiscovery. Its
    /// presence alone is also enough to show the discovery item.
    /// </summary>
    [Parameter]
    public EventCallback OnDiscovery { get; set; }

    [Parameter]
    public EventCallback OnSettings { get; set; }

    [Parameter]
    public EventCallback OnTaskOverview { get; set; }

    [Parameter]
    public EventCallback OnSync { get; set; }

    [Parameter]
    public EventCallback OnAbout { get; set; }

    /// <summary>
    /// Raised with "background" or "brand" after the enclosing menu has closed, so that the host
    /// can open a fuller colour picker for that target.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnOpenColorPicker { get; set; }

    /// <summary>
    /// A navigation context cascaded from an ancestor shell. It is consulted only when the
    /// Navigation parameter is null.
    /// </summary>
    [CascadingParameter]
    private SxAppShellNavigationContext? CascadedNavigation { get; set; }

    /// <summary>
    /// Supplies optional delegates for sync, discovery, task overview, settings and about, plus the
    /// sidebar setting. Every use tolerates it being null.
    /// </summary>
    [CascadingParameter]
    private SxAppShellContext? ShellContext { get; set; }

    /// <summary>
    /// The enclosing menu, when there is one. Every action awaits its Close afterwards, and when it
    /// is absent, closing is simply skipped.
    /// </summary>
    [CascadingParameter]
    private SxMenu? ParentMenu { get; set; }

    /// <summary>
    /// Used only to resolve the device emulation controller with GetService. GetService returns
    /// null rather than throwing when nothing is registered.
    /// </summary>
    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = default!;

    [Inject]
    private ISxWindowService WindowService { get; set; } = default!;

    [Inject]
    private IGlobalPageService GlobalPages { get; set; } = default!;

    [Inject]
    private ILanguageProvider LanguageProvider { get; set; } = default!;

    [Inject]
    private IBrinoRexLocalizer L { get; set; } = default!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private IAsyncUserPreferences AsyncPrefs { get; set; } = default!;

    [Inject]
    private IUserPreferences Prefs { get; set; } = default!;

    [Inject]
    private INavStackService Navigator { get; set; } = default!;

    [Inject]
    private ILocaleState Locale { get; set; } = default!;

    [Inject]
    private IAppSettingsService AppSettings { get; set; } = default!;

    [Inject]
    private IThemeState Theme { get; set; } = default!;

    /// <summary>
    /// The Navigation parameter takes priority over the cascaded context. When both are null,
    /// navigation falls back to the injected Navigator stack.
    /// </summary>
    private SxAppShellNavigationContext? AppShellNavigation => Navigation ?? CascadedNavigation;

    /// <summary>
    /// Mirrors the first two branches of HandleDiscovery, so the item appears exactly when that
    /// handler has something to invoke.
    /// </summary>
    private bool ShowDiscoveryAction =>
        OnDiscovery.HasDelegate || ShellContext?.OpenDiscovery is not null;

    /// <summary>
    /// Mirrors HandleTaskOverview: the item is shown when either the parameter callback or the
    /// shell delegate exists.
    /// </summary>
    private bool ShowTaskOverviewAction =>
        OnTaskOverview.HasDelegate || ShellContext?.OpenTaskOverview is not null;

    /// <summary>
    /// Mirrors HandleSync; with neither a callback nor a shell delegate, the sync item and its
    /// divider are omitted.
    /// </summary>
    private bool ShowSyncAction =>
        OnSync.HasDelegate || ShellContext?.OpenSync is not null;

    /// <summary>
    /// Without a shell navigation context, the nav stack decides. With a context, the CanGoBack
    /// parameter decides, and the context's own state is not queried.
    /// </summary>
    private bool ShowBackNav => AppShellNavigation is null ? Navigator.CanGoBack : CanGoBack;

    /// <summary>
    /// Emits the whole menu in a fixed order. The optional new-window item comes first. Next is
    /// either the global page tabs or back and home, followed by the caller's items and the
    /// appearance area. The emulation and sidebar switches follow, and the action items come last.
    /// Conditional blocks use disjoint sequence ranges, so the renderer can diff them when they
    /// appear or disappear.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The outer container merges the base component's id, title, extra classes, extra styles
        // and unmatched attributes with the fixed "sx-app-menu" class.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass(new[] { "sx-app-menu" }));
        builder.AddAttribute(3, "style", CombineStyle(Array.Empty<string>()));
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        // AddAttribute with only a name adds a valueless attribute, which the scoped CSS selectors
        // match on.
        builder.AddAttribute(6, CssScope);

        // Offered only when the window service supports new windows and the current URL is not the
        // bare root. For example, "/orders" shows the item, while "/" with no query hides it.
        if (WindowService.IsSupported && CanOpenCurrentInNewWindow())
        {
            builder.OpenComponent<SxMenuItem>(7);
            builder.AddComponentParameter(8, "Text", L["Menu.OpenInNewWindow"]);
            builder.AddComponentParameter(9, "Icon", "up-right-from-square");
            builder.AddComponentParameter(10, "Value", "app-menu.new-window");
            builder.AddComponentParameter(11, "Class", "sx-app-menu-item");
            builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create(this, HandleOpenInNewWindow));
            builder.AddComponentParameter(13, "aria-label", "sx-app-global-menu-open-in-new-window");
            builder.CloseComponent();
            // Markup content strings keep the literal whitespace between elements, so the inline
            // spacing matches a template layout.
            builder.AddMarkupContent(14, "\n        " + DividerMarkup);
        }

        // Page tabs replace back and home whenever global pages exist and solo mode is off. The
        // two blocks are mutually exclusive because of the else-if.
        if (GlobalPages.HasGlobalPages && !GlobalPages.IsSoloMode)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "sx-menu-top-nav");
            builder.AddAttribute(17, CssScope);
            // The foreach variable is a fresh variable on each iteration, so each tab's click and
            // close lambdas capture their own page. All tabs share sequence numbers 18 to 34,
            // which Blazor accepts inside loops.
            foreach (var page in GlobalPages.Pages)
            {
                builder.OpenComponent<SxMenuItem>(18);
                builder.AddComponentParameter(19, "Text", page.Title);
                // Pages without an icon name fall back to the "window-restore" icon, so every tab
                // still shows one.
                builder.AddComponentParameter(20, "Icon", string.IsNullOrEmpty(page.IconName) ? "window-restore" : page.IconName);
                builder.AddComponentParameter(21, "Value", page.Id);
                // A tab is marked selected by exact string equality between its id and the active
                // page id.
                builder.AddComponentParameter(22, "Selected", page.Id == GlobalPages.ActivePageId);
                builder.AddComponentParameter(23, "Class", "sx-app-menu-item sx-menu-page-item");
                // The tab click awaits the page switch before closing the menu; see SwitchPage.
                builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create(this, () => SwitchPage(page.Id)));
                // EndContent is passed as a RenderFragment, so the close button is built lazily
                // inside the menu item's own render. It therefore uses the separate endContent
                // builder.
                builder.AddAttribute(25, "EndContent", (RenderFragment)(endContent =>
                {
                    // The page with id "main" never gets a close button, so it cannot be closed
                    // from this menu. Every other page can be.
                    if (page.Id != "main")
                    {
                        endContent.OpenElement(26, "button");
                        endContent.AddAttribute(27, "type", "button");
                        endContent.AddAttribute(28, "class", "sx-menu-page-close");
                        endContent.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClosePageById(page.Id)));
                        endContent.AddAttribute(30, "aria-label", GetClosePageLabel(page.Title));
                        endContent.AddAttribute(31, CssScope);
                        endContent.OpenComponent<SxIcon>(32);
                        endContent.AddComponentParameter(33, "Name", "xmark");
                        // The close icon's colour key is derived from the page id, the title and a
                        // fixed tag, so tabs with different ids or titles get distinct keys.
                        endContent.AddComponentParameter(34, "ColorKey", SxIconColorKey.From(new object[] { page.Id, page.Title, "app-menu.global-page.close" }));
                        endContent.CloseComponent();
                        endContent.CloseElement();
                    }
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();
            // This divider is emitted only with the page strip. The back and home branch emits its
            // own divider, and neither branch leaves a stray separator when the other runs.
            builder.AddMarkupContent(35, "\n        " + DividerMarkup);
        }
        else if (ShowBackNav)
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "sx-menu-top-nav");
            builder.AddAttribute(38, CssScope);
            builder.OpenComponent<SxMenuItem>(39);
            builder.AddComponentParameter(40, "Text", L["Menu.Back"]);
            builder.AddComponentParameter(41, "Icon", "arrow-left");
            builder.AddComponentParameter(42, "Value", "app-menu.navigation.back");
            builder.AddComponentParameter(43, "Class", "sx-app-menu-item");
            builder.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create(this, GoBack));
            builder.CloseComponent();
            builder.AddMarkupContent(45, "\n            ");
            builder.OpenComponent<SxMenuItem>(46);
            builder.AddComponentParameter(47, "Text", L["Menu.Home"]);
            builder.AddComponentParameter(48, "Icon", "house");
            builder.AddComponentParameter(49, "Value", "app-menu.navigation.home");
            builder.AddComponentParameter(50, "Class", "sx-app-menu-item");
            builder.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create(this, GoHome));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(52, "\n        " + DividerMarkup);
        }

        // The caller's fragment is inserted as-is and followed by a divider. When there is no
        // fragment, neither appears.
        if (AdditionalMenuItems != null)
        {
            builder.AddContent(53, AdditionalMenuItems);
            builder.AddMarkupContent(54, DividerMarkup);
        }

        // Theme section header
        builder.OpenElement(55, "div");
        // Clicking anywhere on the header flips _themeExpanded. This only affects the collapsible
        // block further down; the mode panel below is always visible.
        builder.AddAttribute(56, "class", "sx-theme-section-header");
        // The handler persists the new state immediately through synchronous preferences.
        builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleThemeSection));
        builder.AddAttribute(58, CssScope);
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "sx-theme-section-title");
        builder.AddAttribute(61, CssScope);
        builder.OpenComponent<SxIcon>(62);
        builder.AddComponentParameter(63, "Name", "moon");
        builder.AddComponentParameter(64, "ColorKey", "app-menu.theme-mode");
        builder.CloseComponent();
        builder.AddMarkupContent(65, "\n            ");
        builder.OpenElement(66, "span");
        builder.AddAttribute(67, CssScope);
        builder.AddContent(68, L["Menu.ThemeMode"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(69, "\n        ");
        builder.OpenComponent<SxIcon>(70);
        // The chevron points up while the appearance block is expanded and down while it is
        // collapsed.
        builder.AddComponentParameter(71, "Name", _themeExpanded ? "chevron-up" : "chevron-down");
        builder.AddComponentParameter(72, "Size", IconSize.Size12);
        builder.AddComponentParameter(73, "Class", "sx-theme-toggle-icon");
        builder.AddComponentParameter(74, "ColorKey", "app-menu.theme-mode.toggle");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n\n    ");

        // Theme mode panel
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "sx-theme-mode-panel");
        builder.AddAttribute(78, CssScope);
        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "sx-app-menu-section sx-theme-mode-section");
        builder.AddAttribute(81, CssScope);
        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "sx-appearance-grid");
        builder.AddAttribute(84, CssScope);

        builder.OpenElement(85, "button");
        // Each mode button gets "active" only when Theme.Mode equals its mode. The four modes are
        // therefore mutually exclusive in the display, and a button that is not active keeps a
        // harmless trailing space in its class.
        builder.AddAttribute(86, "class", "sx-appearance-btn " + (Theme.Mode == ThemeMode.Light ? "active" : ""));
        builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Theme.SetMode(ThemeMode.Light)));
        builder.AddAttribute(88, CssScope);
        builder.OpenComponent<SxIcon>(89);
        builder.AddComponentParameter(90, "Name", "sun");
        builder.AddComponentParameter(91, "ColorKey", "app-menu.theme.light");
        builder.CloseComponent();
        builder.AddMarkupContent(92, "\n                    ");
        builder.OpenElement(93, "span");
        builder.AddAttribute(94, "class", "sx-label");
        builder.AddAttribute(95, CssScope);
        builder.AddContent(96, L["Menu.Light"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(97, "\n                ");

        builder.OpenElement(98, "button");
        builder.AddAttribute(99, "class", "sx-appearance-btn " + (Theme.Mode == ThemeMode.Dark ? "active" : ""));
        builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Theme.SetMode(ThemeMode.Dark)));
        builder.AddAttribute(101, CssScope);
        builder.OpenComponent<SxIcon>(102);
        builder.AddComponentParameter(103, "Name", "moon");
        builder.AddComponentParameter(104, "ColorKey", "app-menu.theme.dark");
        builder.CloseComponent();
        builder.AddMarkupContent(105, "\n                    ");
        builder.OpenElement(106, "span");
        builder.AddAttribute(107, "class", "sx-label");
        builder.AddAttribute(108, CssScope);
        builder.AddContent(109, L["Menu.Dark"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(110, "\n                ");

        builder.OpenElement(111, "button");
        builder.AddAttribute(112, "class", "sx-appearance-btn " + (Theme.Mode == ThemeMode.System ? "active" : ""));
        builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Theme.SetMode(ThemeMode.System)));
        builder.AddAttribute(114, CssScope);
        builder.OpenComponent<SxIcon>(115);
        builder.AddComponentParameter(116, "Name", "desktop");
        builder.AddComponentParameter(117, "ColorKey", "app-menu.theme.system");
        builder.CloseComponent();
        builder.AddMarkupContent(118, "\n                    ");
        builder.OpenElement(119, "span");
        builder.AddAttribute(120, "class", "sx-label");
        builder.AddAttribute(121, CssScope);
        builder.AddContent(122, L["Menu.Auto"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(123, "\n                ");

        builder.OpenElement(124, "button");
        builder.AddAttribute(125, "class", "sx-appearance-btn " + (Theme.Mode == ThemeMode.Custom ? "active" : ""));
        builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Theme.SetMode(ThemeMode.Custom)));
        builder.AddAttribute(127, CssScope);
        builder.OpenComponent<SxIcon>(128);
        builder.AddComponentParameter(129, "Name", "brush");
        builder.AddComponentParameter(130, "ColorKey", "app-menu.theme.custom");
        builder.CloseComponent();
        builder.AddMarkupContent(131, "\n                    ");
        builder.OpenElement(132, "span");
        builder.AddAttribute(133, "class", "sx-label");
        builder.AddAttribute(134, CssScope);
        builder.AddContent(135, L["Menu.Custom"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The background controls exist only in Custom mode. Switching to another mode removes
        // them from the tree entirely instead of hiding them.
        if (Theme.Mode == ThemeMode.Custom)
        {
            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "sx-app-menu-section sx-bg-section");
            builder.AddAttribute(138, CssScope);
            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "sx-bg-section-label");
            builder.AddAttribute(141, CssScope);
            builder.OpenComponent<SxIcon>(142);
            builder.AddComponentParameter(143, "Name", "fill-drip");
            builder.AddComponentParameter(144, "ColorKey", "app-menu.background");
            builder.CloseComponent();
            builder.AddMarkupContent(145, "\n                    ");
            builder.OpenElement(146, "span");
            builder.AddAttribute(147, CssScope);
            builder.AddContent(148, L["ThemeEditor_BackgroundColor"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(149, "\n                ");
            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "sx-bg-preset-grid");
            builder.AddAttribute(152, CssScope);
            // Each swatch's click lambda captures its own tuple. A swatch is highlighted when the
            // theme's background seed matches its hex, ignoring case.
            foreach (var bg in _backgroundPresets)
            {
                builder.OpenElement(153, "button");
                builder.AddAttribute(154, "class", "sx-color-btn " + (IsBgActive(bg.hex) ? "active" : ""));
                // Swatch hex values are constants, so they are inlined into the style without the
                // validation that user-typed colours go through.
                builder.AddAttribute(155, "style", "background-color: " + bg.hex);
                builder.AddAttribute(156, "title", L[bg.nameKey]);
                builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetBgColor(bg.hex)));
                builder.AddAttribute(158, CssScope);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(159, "\n                ");
            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "sx-bg-custom-row");
            builder.AddAttribute(162, CssScope);
            builder.OpenElement(163, "input");
            builder.AddAttribute(164, "type", "text");
            builder.AddAttribute(165, "class", "sx-bg-hex-input sx-bg-hex-preview");
            // The preview uses the typed text as the background only when it is a valid #RGB or
            // #RRGGBB value. While a value such as "#12" is half typed, it shows the neutral theme
            // background instead.
            builder.AddAttribute(166, "style", "background: " + GetSafeBgHex(_customBgHex) + "; color: " + GetContrastColor(_customBgHex));
            builder.AddAttribute(167, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnBgHexKeyDown));
            builder.AddAttribute(168, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, ApplyBgColor));
            builder.AddAttribute(169, "placeholder", "#RRGGBB");
            // The value and oninput pair forms a manual two-way binding. Each input event stores
            // the raw text in _customBgHex, and nothing reaches the theme until Enter or blur.
            builder.AddAttribute(170, "value", BindConverter.FormatValue(_customBgHex));
            builder.AddAttribute(171, "oninput", EventCallback.Factory.CreateBinder(this, value => _customBgHex = value, _customBgHex));
            // Tells the renderer that oninput updates the "value" attribute. The DOM value is then
            // treated as already current, and keystrokes in progress are not overwritten on
            // re-render.
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(172, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(173, "\n                    ");
            builder.OpenElement(174, "div");
            builder.AddAttribute(175, "class", "sx-bg-picker-wrap");
            builder.AddAttribute(176, CssScope);
            builder.OpenElement(177, "input");
            builder.AddAttribute(178, "type", "color");
            builder.AddAttribute(179, "class", "sx-bg-native-picker");
            // The native colour input gets the working text as its value. The picker writes back
            // through OnBgPickerChanged, not through the binder.
            builder.AddAttribute(180, "value", _customBgHex);
            builder.AddAttribute(181, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnBgPickerChanged));
            builder.AddAttribute(182, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(183, "\n                        ");
            builder.OpenElement(184, "div");
            builder.AddAttribute(185, "class", "sx-bg-picker-icon");
            builder.AddAttribute(186, CssScope);
            builder.OpenComponent<SxIcon>(187);
            builder.AddComponentParameter(188, "Name", "eye-dropper");
            builder.AddComponentParameter(189, "ColorKey", "app-menu.background.picker");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(190, "\n                    ");
            builder.OpenElement(191, "button");
            builder.AddAttribute(192, "type", "button");
            builder.AddAttribute(193, "class", "sx-btn-mini sx-bg-more-btn");
            // Closes the menu first and then asks the host to open a picker for the "background"
            // target.
            builder.AddAttribute(194, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenBgColorPicker));
            builder.AddAttribute(195, CssScope);
            builder.OpenComponent<SxIcon>(196);
            builder.AddComponentParameter(197, "Name", "ellipsis");
            builder.AddComponentParameter(198, "ColorKey", "app-menu.background.more");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(199, "\n                    ");
            builder.OpenElement(200, "span");
            builder.AddAttribute(201, "class", "sx-bg-color-name");
            builder.AddAttribute(202, CssScope);
            // Shows the localized name of the nearest background preset. The name is prefixed with
            // "≈" when the match is approximate and is empty when nothing matches.
            builder.AddContent(203, GetBgColorName());
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(204, "\n\n    ");

        // Collapsible theme section
        builder.OpenElement(205, "div");
        // The block is always rendered; only the "expanded" class changes. Collapsing therefore
        // keeps every control in the tree, and the stylesheet does the hiding.
        builder.AddAttribute(206, "class", "sx-theme-section-content " + (_themeExpanded ? "expanded" : ""));
        builder.AddAttribute(207, CssScope);
        builder.OpenElement(208, "div");
        builder.AddAttribute(209, "class", "sx-theme-section-inner");
        builder.AddAttribute(210, CssScope);

        // Theme color
        builder.OpenElement(211, "div");
        // Each accordion item is expanded when _expandedSection equals its key. Since the field
        // holds a single key, at most one item is open at a time.
        builder.AddAttribute(212, "class", "sx-accordion-item " + (IsExpanded("color") ? "expanded" : ""));
        builder.AddAttribute(213, CssScope);
        builder.OpenElement(214, "div");
        builder.AddAttribute(215, "class", "sx-accordion-header");
        builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSection("color")));
        builder.AddAttribute(217, CssScope);
        builder.OpenElement(218, "div");
        builder.AddAttribute(219, "class", "sx-accordion-title");
        builder.AddAttribute(220, CssScope);
        builder.OpenComponent<SxIcon>(221);
        builder.AddComponentParameter(222, "Name", "palette");
        builder.AddComponentParameter(223, "ColorKey", "app-menu.theme-color");
        builder.CloseComponent();
        builder.AddMarkupContent(224, "\n                    ");
        builder.OpenElement(225, "span");
        builder.AddAttribute(226, CssScope);
        builder.AddContent(227, L["Menu.ThemeColor"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(228, "\n                ");
        builder.OpenElement(229, "div");
        builder.AddAttribute(230, "class", "sx-accordion-extra");
        builder.AddAttribute(231, CssScope);
        builder.OpenElement(232, "span");
        builder.AddAttribute(233, "class", "sx-current-color-name");
        builder.AddAttribute(234, CssScope);
        // The header shows the name matched for the working accent text, not for
        // Theme.PrimarySeedHex. The two agree after OnThemeChanged, but they can differ while the
        // user is typing.
        builder.AddContent(235, GetCurrentColorName());
        builder.CloseElement();
        builder.AddMarkupContent(236, "\n                    ");
        builder.OpenElement(237, "div");
        builder.AddAttribute(238, "class", "sx-current-color-dot");
        // The colour dot uses the theme's active primary hex. This can differ from the seed that
        // the swatches compare against.
        builder.AddAttribute(239, "style", "background-color: " + Theme.PrimaryActiveHex);
        builder.AddAttribute(240, CssScope);
        builder.CloseElement();
        builder.AddMarkupContent(241, "\n                    ");
        builder.OpenElement(242, "span");
        builder.AddAttribute(243, "class", "sx-accordion-arrow");
        builder.AddAttribute(244, "aria-hidden", "true");
        builder.AddAttribute(245, CssScope);
        builder.OpenComponent<SxIcon>(246);
        builder.AddComponentParameter(247, "Name", "chevron-right");
        builder.AddComponentParameter(248, "Size", IconSize.Size12);
        builder.AddComponentParameter(249, "Class", "sx-accordion-arrow-icon");
        builder.AddComponentParameter(250, "ColorKey", "app-menu.theme-color.toggle");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(251, "\n            ");
        builder.OpenElement(252, "div");
        builder.AddAttribute(253, "class", "sx-accordion-content");
        builder.AddAttribute(254, CssScope);
        builder.OpenElement(255, "div");
        builder.AddAttribute(256, "class", "sx-color-grid");
        builder.AddAttribute(257, CssScope);
        // The accent swatches come from the shared basic palette. A click sets both the seed and
        // that palette entry's name key.
        foreach (var color in Core.SxPalettes.Basic)
        {
            builder.OpenElement(258, "button");
            builder.AddAttribute(259, "class", "sx-color-btn " + (IsColorActive(color.Hex) ? "active" : ""));
            builder.AddAttribute(260, "style", "background-color: " + color.Hex);
            builder.AddAttribute(261, "title", L[color.NameKey]);
            // Each lambda captures this iteration's palette entry. Passing true and the name key
            // is done in SetPresetThemeColor.
            builder.AddAttribute(262, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPresetThemeColor(color.Hex, color.NameKey)));
            builder.AddAttribute(263, CssScope);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(264, "\n                ");
        builder.OpenElement(265, "div");
        builder.AddAttribute(266, "class", "sx-brand-custom-row");
        builder.AddAttribute(267, CssScope);
        builder.OpenElement(268, "input");
        builder.AddAttribute(269, "type", "text");
        builder.AddAttribute(270, "class", "sx-bg-hex-input sx-bg-hex-preview");
        // The accent preview mirrors the background one: the typed hex is used when valid,
        // otherwise the neutral background, with a black or white foreground chosen by
        // GetContrastColor.
        builder.AddAttribute(271, "style", "background: " + GetSafeBgHex(_customBrandHex) + "; color: " + GetContrastColor(_customBrandHex));
        builder.AddAttribute(272, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnBrandHexKeyDown));
        builder.AddAttribute(273, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, ApplyBrandColor));
        builder.AddAttribute(274, "placeholder", "#RRGGBB");
        builder.AddAttribute(275, "value", BindConverter.FormatValue(_customBrandHex));
        // Typing only updates _customBrandHex. ApplyBrandColor on Enter or blur validates the text
        // and pushes it to the theme.
        builder.AddAttribute(276, "oninput", EventCallback.Factory.CreateBinder(this, value => _customBrandHex = value, _customBrandHex));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(277, CssScope);
        builder.CloseElement();
        builder.AddMarkupContent(278, "\n                    ");
        builder.OpenElement(279, "div");
        builder.AddAttribute(280, "class", "sx-bg-picker-wrap");
        builder.AddAttribute(281, CssScope);
        builder.OpenElement(282, "input");
        builder.AddAttribute(283, "type", "color");
        builder.AddAttribute(284, "class", "sx-bg-native-picker");
        builder.AddAttribute(285, "value", _customBrandHex);
        // The native picker routes through ApplyBrandColor. Picked values are therefore checked
        // against the same pattern as typed ones and labelled as the custom colour.
        builder.AddAttribute(286, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnBrandPickerChanged));
        builder.AddAttribute(287, CssScope);
        builder.CloseElement();
        builder.AddMarkupContent(288, "\n                        ");
        builder.OpenElement(289, "div");
        builder.AddAttribute(290, "class", "sx-bg-picker-icon");
        builder.AddAttribute(291, CssScope);
        builder.OpenComponent<SxIcon>(292);
        builder.AddComponentParameter(293, "Name", "eye-dropper");
        builder.AddComponentParameter(294, "ColorKey", "app-menu.theme-color.picker");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(295, "\n                    ");
        builder.OpenElement(296, "button");
        builder.AddAttribute(297, "type", "button");
        builder.AddAttribute(298, "class", "sx-btn-mini sx-bg-more-btn");
        builder.AddAttribute(299, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenBrandColorPicker));
        builder.AddAttribute(300, CssScope);
        builder.OpenComponent<SxIcon>(301);
        builder.AddComponentParameter(302, "Name", "ellipsis");
        builder.AddComponentParameter(303, "ColorKey", "app-menu.theme-color.more");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(304, "\n                    ");
        builder.OpenElement(305, "span");
        builder.AddAttribute(306, "class", "sx-bg-color-name");
        builder.AddAttribute(307, CssScope);
        // Shows the same name as the accordion header, and it updates live as the working accent
        // text changes.
        builder.AddContent(308, GetCurrentColorName());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(309, "\n\n        \n        ");

        // Language
        builder.OpenElement(310, "div");
        builder.AddAttribute(311, "class", "sx-accordion-item " + (IsExpanded("lang") ? "expanded" : ""));
        builder.AddAttribute(312, CssScope);
        builder.OpenElement(313, "div");
        builder.AddAttribute(314, "class", "sx-accordion-header");
        builder.AddAttribute(315, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSection("lang")));
        builder.AddAttribute(316, CssScope);
        builder.OpenElement(317, "div");
        builder.AddAttribute(318, "class", "sx-accordion-title");
        builder.AddAttribute(319, CssScope);
        builder.OpenComponent<SxIcon>(320);
        builder.AddComponentParameter(321, "Name", "language");
        builder.AddComponentParameter(322, "ColorKey", "app-menu.language");
        builder.CloseComponent();
        builder.AddMarkupContent(323, "\n                    ");
        builder.OpenElement(324, "span");
        builder.AddAttribute(325, CssScope);
        builder.AddContent(326, L["Menu.Language"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(327, "\n                ");
        builder.OpenElement(328, "span");
        builder.AddAttribute(329, "class", "sx-accordion-arrow");
        builder.AddAttribute(330, "aria-hidden", "true");
        builder.AddAttribute(331, CssScope);
        builder.OpenComponent<SxIcon>(332);
        builder.AddComponentParameter(333, "Name", "chevron-right");
        builder.AddComponentParameter(334, "Size", IconSize.Size12);
        builder.AddComponentParameter(335, "Class", "sx-accordion-arrow-icon");
        builder.AddComponentParameter(336, "ColorKey", "app-menu.language.toggle");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(337, "\n            ");
        builder.OpenElement(338, "div");
        builder.AddAttribute(339, "class", "sx-accordion-content");
        builder.AddAttribute(340, CssScope);
        builder.OpenElement(341, "div");
        builder.AddAttribute(342, "class", "sx-lang-list");
        builder.AddAttribute(343, CssScope);
        // One row per supported language. The row for the current culture, compared by exact
        // string, gets "active", and clicking a row sets that culture.
        foreach (var lang in LanguageProvider.GetSupportedLanguages())
        {
            builder.OpenElement(344, "div");
            // Culture names are compared with ordinal equality, so the provider's names must match
            // Locale.CultureName exactly, including case.
            builder.AddAttribute(345, "class", "sx-selectable-row " + (Locale.CultureName == lang.CultureName ? "active" : ""));
            // The click captures this iteration's language. Locale.SetCulture is expected to raise
            // Changed, which HandleLocaleChanged turns into a re-render.
            builder.AddAttribute(346, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Locale.SetCulture(lang.CultureName)));
            builder.AddAttribute(347, CssScope);
            builder.OpenElement(348, "div");
            builder.AddAttribute(349, "class", "sx-text-icon");
            builder.AddAttribute(350, CssScope);
            builder.AddContent(351, lang.TextIcon);
            builder.CloseElement();
            builder.AddMarkupContent(352, "\n                            ");
            builder.OpenElement(353, "span");
            builder.AddAttribute(354, "class", "sx-lang-text");
            builder.AddAttribute(355, CssScope);
            // The current language shows only its native name. The other languages show the native
            // name followed by a translation in the current locale when one exists.
            builder.AddContent(356, GetLangDisplayText(lang));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(357, "\n\n        \n        ");

        // Font size
        builder.OpenElement(358, "div");
        builder.AddAttribute(359, "class", "sx-accordion-item " + (IsExpanded("font") ? "expanded" : ""));
        builder.AddAttribute(360, CssScope);
        builder.OpenElement(361, "div");
        builder.AddAttribute(362, "class", "sx-accordion-header");
        builder.AddAttribute(363, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSection("font")));
        builder.AddAttribute(364, CssScope);
        builder.OpenElement(365, "div");
        builder.AddAttribute(366, "class", "sx-accordion-title");
        builder.AddAttribute(367, CssScope);
        builder.OpenComponent<SxIcon>(368);
        builder.AddComponentParameter(369, "Name", "text-height");
        builder.AddComponentParameter(370, "ColorKey", "app-menu.font-size");
        builder.CloseComponent();
        builder.AddMarkupContent(371, "\n                    ");
        builder.OpenElement(372, "span");
        builder.AddAttribute(373, CssScope);
        builder.AddContent(374, L["Menu.FontSize"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(375, "\n                ");
        builder.OpenElement(376, "span");
        builder.AddAttribute(377, "class", "sx-accordion-arrow");
        builder.AddAttribute(378, "aria-hidden", "true");
        builder.AddAttribute(379, CssScope);
        builder.OpenComponent<SxIcon>(380);
        builder.AddComponentParameter(381, "Name", "chevron-right");
        builder.AddComponentParameter(382, "Size", IconSize.Size12);
        builder.AddComponentParameter(383, "Class", "sx-accordion-arrow-icon");
        builder.AddComponentParameter(384, "ColorKey", "app-menu.font-size.toggle");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(385, "\n            ");
        builder.OpenElement(386, "div");
        builder.AddAttribute(387, "class", "sx-accordion-content");
        builder.AddAttribute(388, CssScope);
        builder.OpenElement(389, "div");
        builder.AddAttribute(390, "class", "sx-font-preset-grid");
        builder.AddAttribute(391, CssScope);
        builder.OpenElement(392, "button");
        // Preset buttons set fixed scales from 0.85 to 1.3. A button is active when the current
        // scale lies within 0.01 of its value, so a stepped value such as 0.9 highlights none of
        // them.
        builder.AddAttribute(393, "class", "sx-preset-btn " + (IsFontActive(0.85) ? "active" : ""));
        builder.AddAttribute(394, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetManualFontScale(0.85)));
        builder.AddAttribute(395, CssScope);
        builder.AddContent(396, "XS");
        builder.CloseElement();
        builder.AddMarkupContent(397, "\n                    ");
        builder.OpenElement(398, "button");
        builder.AddAttribute(399, "class", "sx-preset-btn " + (IsFontActive(0.925) ? "active" : ""));
        builder.AddAttribute(400, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetManualFontScale(0.925)));
        builder.AddAttribute(401, CssScope);
        builder.AddContent(402, "S");
        builder.CloseElement();
        builder.AddMarkupContent(403, "\n                    ");
        builder.OpenElement(404, "button");
        builder.AddAttribute(405, "class", "sx-preset-btn " + (IsFontActive(1.0) ? "active" : ""));
        builder.AddAttribute(406, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetManualFontScale(1.0)));
        builder.AddAttribute(407, CssScope);
        builder.AddContent(408, "M");
        builder.CloseElement();
        builder.AddMarkupContent(409, "\n                    ");
        builder.OpenElement(410, "button");
        builder.AddAttribute(411, "class", "sx-preset-btn " + (IsFontActive(1.15) ? "active" : ""));
        builder.AddAttribute(412, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetManualFontScale(1.15)));
        builder.AddAttribute(413, CssScope);
        builder.AddContent(414, "L");
        builder.CloseElement();
        builder.AddMarkupContent(415, "\n                    ");
        builder.OpenElement(416, "button");
        builder.AddAttribute(417, "class", "sx-preset-btn " + (IsFontActive(1.3) ? "active" : ""));
        builder.AddAttribute(418, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetManualFontScale(1.3)));
        builder.AddAttribute(419, CssScope);
        builder.AddContent(420, "XL");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(421, "\n\n                ");
        builder.OpenElement(422, "div");
        builder.AddAttribute(423, "class", "sx-stepper-row");
        builder.AddAttribute(424, CssScope);
        builder.OpenElement(425, "button");
        builder.AddAttribute(426, "class", "sx-stepper-btn");
        // The minus and plus buttons shift the scale by 0.05 from its current value. From 1.0, one
        // press of plus gives 1.05 and the readout shows 105%.
        builder.AddAttribute(427, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeManualFontScale(-0.05)));
        builder.AddAttribute(428, CssScope);
        builder.OpenComponent<SxIcon>(429);
        builder.AddComponentParameter(430, "Name", "minus");
        builder.AddComponentParameter(431, "ColorKey", "app-menu.font-size.decrease");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(432, "\n                    ");
        builder.OpenElement(433, "div");
        builder.AddAttribute(434, "class", "sx-stepper-value");
        builder.AddAttribute(435, CssScope);
        // The scale is shown as a whole percentage, so 1.0 renders as "100" followed by the
        // separate "%" content.
        builder.AddContent(436, Math.Round(Theme.FontScale * 100));
        builder.AddContent(437, "%");
        builder.CloseElement();
        builder.AddMarkupContent(438, "\n                    ");
        builder.OpenElement(439, "button");
        builder.AddAttribute(440, "class", "sx-stepper-btn");
        builder.AddAttribute(441, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeManualFontScale(0.05)));
        builder.AddAttribute(442, CssScope);
        builder.OpenComponent<SxIcon>(443);
        builder.AddComponentParameter(444, "Name", "plus");
        builder.AddComponentParameter(445, "ColorKey", "app-menu.font-size.increase");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(446, "\n\n        \n        ");

        // Density
        builder.OpenElement(447, "div");
        builder.AddAttribute(448, "class", "sx-accordion-item " + (IsExpanded("density") ? "expanded" : ""));
        builder.AddAttribute(449, CssScope);
        builder.OpenElement(450, "div");
        builder.AddAttribute(451, "class", "sx-accordion-header");
        builder.AddAttribute(452, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSection("density")));
        builder.AddAttribute(453, CssScope);
        builder.OpenElement(454, "div");
        builder.AddAttribute(455, "class", "sx-accordion-title");
        builder.AddAttribute(456, CssScope);
        builder.OpenComponent<SxIcon>(457);
        builder.AddComponentParameter(458, "Name", "grip-lines");
        builder.AddComponentParameter(459, "ColorKey", "app-menu.density");
        builder.CloseComponent();
        builder.AddMarkupContent(460, "\n                    ");
        builder.OpenElement(461, "span");
        builder.AddAttribute(462, CssScope);
        builder.AddContent(463, L["Menu.Density"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(464, "\n                ");
        builder.OpenElement(465, "span");
        builder.AddAttribute(466, "class", "sx-accordion-arrow");
        builder.AddAttribute(467, "aria-hidden", "true");
        builder.AddAttribute(468, CssScope);
        builder.OpenComponent<SxIcon>(469);
        builder.AddComponentParameter(470, "Name", "chevron-right");
        builder.AddComponentParameter(471, "Size", IconSize.Size12);
        builder.AddComponentParameter(472, "Class", "sx-accordion-arrow-icon");
        builder.AddComponentParameter(473, "ColorKey", "app-menu.density.toggle");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(474, "\n            ");
        builder.OpenElement(475, "div");
        builder.AddAttribute(476, "class", "sx-accordion-content");
        builder.AddAttribute(477, CssScope);
        builder.OpenElement(478, "div");
        builder.AddAttribute(479, "class", "sx-density-grid");
        builder.AddAttribute(480, CssScope);
        builder.OpenElement(481, "button");
        // Density presets run from 0.6 to 1.6. As with fonts, a button is active when the scale is
        // within 0.01 of its value; clicks set the value directly and do not touch the
        // auto-scaling flag.
        builder.AddAttribute(482, "class", "sx-density-btn " + (IsDensityActive(0.6) ? "active" : ""));
        builder.AddAttribute(483, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Theme.SetDensityScale(0.6)));
        builder.AddAttribute(484, "title", L["Density.ExtraCompact"]);
        builder.AddAttribute(485, CssScope);
        builder.OpenComponent<SxIcon>(486);
        builder.AddComponentParameter(487, "Name", "bars");
        builder.AddComponentParameter(488, "ColorKey", "app-menu.density.extra-compact");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(489, "\n                    ");
        builder.OpenElement(490, "button");
        builder.AddAttribute(491, "class", "sx-density-btn " + (IsDensityActive(0.8) ? "active" : ""));
        builder.AddAttribute(492, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Theme.SetDensityScale(0.8)));
        builder.AddAttribute(493, "title", L["Density.Compact"]);
        builder.AddAttribute(494, CssScope);
        builder.OpenComponent<SxIcon>(495);
        builder.AddComponentParameter(496, "Name", "list-ul");
        builder.AddComponentParameter(497, "ColorKey", "app-menu.density.compact");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(498, "\n                    ");
        builder.OpenElement(499, "button");
        builder.AddAttribute(500, "class", "sx-density-btn " + (IsDensityActive(1.0) ? "active" : ""));
        builder.AddAttribute(501, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Theme.SetDensityScale(1.0)));
        builder.AddAttribute(502, "title", L["Density.Comfortable"]);
        builder.AddAttribute(503, CssScope);
        builder.OpenComponent<SxIcon>(504);
        builder.AddComponentParameter(505, "Name", "list");
        builder.AddComponentParameter(506, "ColorKey", "app-menu.density.comfortable");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(507, "\n                    ");
        builder.OpenElement(508, "button");
        builder.AddAttribute(509, "class", "sx-density-btn " + (IsDensityActive(1.3) ? "active" : ""));
        builder.AddAttribute(510, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Theme.SetDensityScale(1.3)));
        builder.AddAttribute(511, "title", L["Density.Spacious"]);
        builder.AddAttribute(512, CssScope);
        builder.OpenComponent<SxIcon>(513);
        builder.AddComponentParameter(514, "Name", "align-justify");
        builder.AddComponentParameter(515, "ColorKey", "app-menu.density.spacious");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(516, "\n                    ");
        builder.OpenElement(517, "button");
        builder.AddAttribute(518, "class", "sx-density-btn " + (IsDensityActive(1.6) ? "active" : ""));
        builder.AddAttribute(519, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Theme.SetDensityScale(1.6)));
        builder.AddAttribute(520, "title", L["Density.ExtraSpacious"]);
        builder.AddAttribute(521, CssScope);
        builder.OpenComponent<SxIcon>(522);
        builder.AddComponentParameter(523, "Name", "align-center");
        builder.AddComponentParameter(524, "ColorKey", "app-menu.density.extra-spacious");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(525, "\n\n        \n        ");

        // Design style
        builder.OpenElement(526, "div");
        builder.AddAttribute(527, "class", "sx-accordion-item " + (IsExpanded("style") ? "expanded" : ""));
        builder.AddAttribute(528, CssScope);
        builder.OpenElement(529, "div");
        builder.AddAttribute(530, "class", "sx-accordion-header");
        builder.AddAttribute(531, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSection("style")));
        builder.AddAttribute(532, CssScope);
        builder.OpenElement(533, "div");
        builder.AddAttribute(534, "class", "sx-accordion-title");
        builder.AddAttribute(535, CssScope);
        builder.OpenComponent<SxIcon>(536);
        builder.AddComponentParameter(537, "Name", "wand-magic-sparkles");
        builder.AddComponentParameter(538, "ColorKey", "app-menu.design-style");
        builder.CloseComponent();
        builder.AddMarkupContent(539, "\n                    ");
        builder.OpenElement(540, "span");
        builder.AddAttribute(541, CssScope);
        builder.AddContent(542, L["Menu.DesignStyle"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(543, "\n                ");
        builder.OpenElement(544, "span");
        builder.AddAttribute(545, "class", "sx-accordion-arrow");
        builder.AddAttribute(546, "aria-hidden", "true");
        builder.AddAttribute(547, CssScope);
        builder.OpenComponent<SxIcon>(548);
        builder.AddComponentParameter(549, "Name", "chevron-right");
        builder.AddComponentParameter(550, "Size", IconSize.Size12);
        builder.AddComponentParameter(551, "Class", "sx-accordion-arrow-icon");
        builder.AddComponentParameter(552, "ColorKey", "app-menu.design-style.toggle");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(553, "\n            ");
        builder.OpenElement(554, "div");
        builder.AddAttribute(555, "class", "sx-accordion-content");
        builder.AddAttribute(556, CssScope);
        builder.OpenElement(557, "div");
        builder.AddAttribute(558, "class", "sx-style-grid");
        builder.AddAttribute(559, CssScope);
        builder.OpenElement(560, "button");
        builder.AddAttribute(561, "class", "sx-style-btn " + (Theme.DesignStyle == UIDesignStyle.Cupertino ? "active" : ""));
        builder.AddAttribute(562, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Theme.SetDesignStyle(UIDesignStyle.Cupertino)));
        builder.AddAttribute(563, "title", L["Style.Cupertino.Desc"]);
        builder.AddAttribute(564, CssScope);
        builder.OpenComponent<SxIcon>(565);
        builder.AddComponentParameter(566, "Name", "brands fa-apple");
        builder.AddComponentParameter(567, "ColorKey", "app-menu.design-style.cupertino");
        builder.CloseComponent();
        builder.AddMarkupContent(568, "\n                        ");
        builder.OpenElement(569, "span");
        builder.AddAttribute(570, "class", "sx-label");
        builder.AddAttribute(571, CssScope);
        builder.AddContent(572, L["Style.Cupertino"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(573, "\n                    ");
        builder.OpenElement(574, "button");
        builder.AddAttribute(575, "class", "sx-style-btn " + (Theme.DesignStyle == UIDesignStyle.Fluent ? "active" : ""));
        builder.AddAttribute(576, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Theme.SetDesignStyle(UIDesignStyle.Fluent)));
        builder.AddAttribute(577, "title", L["Style.Fluent.Desc"]);
        builder.AddAttribute(578, CssScope);
        builder.OpenComponent<SxIcon>(579);
        builder.AddComponentParameter(580, "Name", "brands fa-microsoft");
        builder.AddComponentParameter(581, "ColorKey", "app-menu.design-style.fluent");
        builder.CloseComponent();
        builder.AddMarkupContent(582, "\n                        ");
        builder.OpenElement(583, "span");
        builder.AddAttribute(584, "class", "sx-label");
        builder.AddAttribute(585, CssScope);
        builder.AddContent(586, L["Style.Fluent"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(587, "\n                    ");
        builder.OpenElement(588, "button");
        builder.AddAttribute(589, "class", "sx-style-btn " + (Theme.DesignStyle == UIDesignStyle.Classic ? "active" : ""));
        builder.AddAttribute(590, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Theme.SetDesignStyle(UIDesignStyle.Classic)));
        builder.AddAttribute(591, "title", L["Style.Classic.Desc"]);
        builder.AddAttribute(592, CssScope);
        builder.OpenComponent<SxIcon>(593);
        builder.AddComponentParameter(594, "Name", "display");
        builder.AddComponentParameter(595, "ColorKey", "app-menu.design-style.classic");
        builder.CloseComponent();
        builder.AddMarkupContent(596, "\n                        ");
        builder.OpenElement(597, "span");
        builder.AddAttribute(598, "class", "sx-label");
        builder.AddAttribute(599, CssScope);
        builder.AddContent(600, L["Style.Classic"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(601, "\n                    ");
        builder.OpenElement(602, "button");
        builder.AddAttribute(603, "class", "sx-style-btn " + (Theme.DesignStyle == UIDesignStyle.Futuristic ? "active" : ""));
        builder.AddAttribute(604, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Theme.SetDesignStyle(UIDesignStyle.Futuristic)));
        builder.AddAttribute(605, "title", L["Style.Futuristic.Desc"]);
        builder.AddAttribute(606, CssScope);
        builder.OpenComponent<SxIcon>(607);
        builder.AddComponentParameter(608, "Name", "rocket");
        builder.AddComponentParameter(609, "ColorKey", "app-menu.design-style.futuristic");
        builder.CloseComponent();
        builder.AddMarkupContent(610, "\n                        ");
        builder.OpenElement(611, "span");
        builder.AddAttribute(612, "class", "sx-label");
        builder.AddAttribute(613, CssScope);
        builder.AddContent(614, L["Style.Futuristic"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The switch appears only when a device emulation controller was resolved at
        // initialisation.
        if (_deviceEmulation != null)
        {
            // The click lambda captures this local rather than the field. The toggle target is
            // computed from IsEnabled at click time, not at render time.
            var deviceEmulation = _deviceEmulation;
            builder.OpenElement(615, "div");
            builder.AddAttribute(616, "class", "sx-menu-switch-item");
            builder.AddAttribute(617, "role", "switch");
            builder.AddAttribute(618, "aria-checked", deviceEmulation.IsEnabled ? "true" : "false");
            builder.AddAttribute(619, "tabindex", "0");
            // Clicking requests the opposite of the current state. Enable or Disable then raises
            // Changed, which triggers the re-render that updates aria-checked and the switch.
            builder.AddAttribute(620, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleDeviceEmulationToggle(!deviceEmulation.IsEnabled)));
            builder.AddAttribute(621, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnDeviceEmulationKeyDown));
            builder.AddAttribute(622, CssScope);
            builder.OpenComponent<SxIcon>(623);
            builder.AddComponentParameter(624, "Name", "mobile-screen");
            builder.AddComponentParameter(625, "ColorKey", "app-menu.device-emulation");
            builder.CloseComponent();
            builder.AddMarkupContent(626, "\n                ");
            builder.OpenElement(627, "span");
            builder.AddAttribute(628, "class", "sx-menu-switch-label");
            builder.AddAttribute(629, CssScope);
            builder.AddContent(630, L["Menu.DeviceEmulation"]);
            builder.CloseElement();
            builder.AddMarkupContent(631, "\n                ");
            builder.OpenComponent<SxSwitch>(632);
            // The switch control only displays the state. Toggling is handled by the surrounding
            // row's click and keydown handlers.
            builder.AddComponentParameter(633, "Value", deviceEmulation.IsEnabled);
            builder.AddComponentParameter(634, "Size", "ControlSize.Small");
            builder.AddComponentParameter(635, "Class", "sx-menu-switch-control");
            builder.CloseComponent();
            builder.CloseElement();
        }

        // This divider carries an extra class on top of the standard one and repeats the scope
        // attribute literally, since it is raw markup.
        builder.AddMarkupContent(636, "<div class=\"sx-menu-divider sx-theme-sidebar-divider\" brinorex-blazor></div>\n\n        \n        ");

        // Always show sidebar
        builder.OpenElement(637, "div");
        builder.AddAttribute(638, "class", "sx-menu-switch-item");
        builder.AddAttribute(639, "role", "switch");
        // Both the aria state and the switch read GetAlwaysShowSidebar. The shell context value
        // takes precedence over the stored preference.
        builder.AddAttribute(640, "aria-checked", GetAlwaysShowSidebar() ? "true" : "false");
        builder.AddAttribute(641, "tabindex", "0");
        // The new value is computed at click time, so the toggle flips whatever state is current
        // even if the menu has not re-rendered.
        builder.AddAttribute(642, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleAlwaysShowSidebarChanged(!GetAlwaysShowSidebar())));
        builder.AddAttribute(643, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnAlwaysShowSidebarKeyDown));
        builder.AddAttribute(644, CssScope);
        builder.OpenComponent<SxIcon>(645);
        builder.AddComponentParameter(646, "Name", "table-columns");
        builder.AddComponentParameter(647, "ColorKey", "app-menu.sidebar.always-show");
        builder.CloseComponent();
        builder.AddMarkupContent(648, "\n            ");
        builder.OpenElement(649, "span");
        builder.AddAttribute(650, "class", "sx-menu-switch-label");
        builder.AddAttribute(651, CssScope);
        builder.AddContent(652, L["Menu.AlwaysShowSidebar"]);
        builder.CloseElement();
        builder.AddMarkupContent(653, "\n            ");
        builder.OpenComponent<SxSwitch>(654);
        builder.AddComponentParameter(655, "Value", GetAlwaysShowSidebar());
        builder.AddComponentParameter(656, "Size", "ControlSize.Small");
        builder.AddComponentParameter(657, "Class", "sx-menu-switch-control");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // A divider always separates the switches from the action list, whether or not the sync
        // item follows.
        builder.AddMarkupContent(658, "\n\n    " + DividerMarkup);

        // The sync item carries its own trailing divider. When sync is unavailable, both are
        // omitted.
        if (ShowSyncAction)
        {
            builder.OpenComponent<SxMenuItem>(659);
            builder.AddComponentParameter(660, "Text", L["Menu.Sync"]);
            builder.AddComponentParameter(661, "Icon", "arrows-rotate");
            builder.AddComponentParameter(662, "Value", "app-menu.sync");
            builder.AddComponentParameter(663, "Class", "sx-app-menu-item");
            builder.AddComponentParameter(664, "OnClick", EventCallback.Factory.Create(this, HandleSync));
            builder.CloseComponent();
            builder.AddMarkupContent(665, DividerMarkup);
        }

        if (ShowDiscoveryAction)
        {
            builder.OpenComponent<SxMenuItem>(666);
            builder.AddComponentParameter(667, "Text", L["Menu.Discovery"]);
            builder.AddComponentParameter(668, "Icon", "compass");
            builder.AddComponentParameter(669, "Value", "app-menu.discovery");
            builder.AddComponentParameter(670, "Class", "sx-app-menu-item");
            builder.AddComponentParameter(671, "OnClick", EventCallback.Factory.Create(this, HandleDiscovery));
            builder.AddComponentParameter(672, "aria-label", "sx-app-global-menu-discovery");
            builder.CloseComponent();
        }

        if (ShowTaskOverviewAction)
        {
            builder.OpenComponent<SxMenuItem>(673);
            builder.AddComponentParameter(674, "Text", L["Menu.TaskOverview"]);
            builder.AddComponentParameter(675, "Icon", "window-stack");
            builder.AddComponentParameter(676, "IconSet", "bi");
            builder.AddComponentParameter(677, "Value", "app-menu.task-overview");
            builder.AddComponentParameter(678, "Class", "sx-app-menu-item");
            builder.AddComponentParameter(679, "OnClick", EventCallback.Factory.Create(this, HandleTaskOverview));
            builder.AddComponentParameter(680, "aria-label", "sx-app-global-menu-task-overview");
            builder.CloseComponent();
        }

        // Background Tasks and Settings are always shown. They do not depend on any callback,
        // because their handlers fall back to opening a global page.
        builder.OpenComponent<SxMenuItem>(681);
        builder.AddComponentParameter(682, "Text", L["Menu.BackgroundTasks"]);
        builder.AddComponentParameter(683, "Icon", "list-check");
        builder.AddComponentParameter(684, "Value", "app-menu.background-tasks");
        builder.AddComponentParameter(685, "Class", "sx-app-menu-item");
        builder.AddComponentParameter(686, "OnClick", EventCallback.Factory.Create(this, HandleBackgroundTasks));
        builder.AddComponentParameter(687, "aria-label", "sx-app-global-menu-background-tasks");
        builder.CloseComponent();
        builder.AddMarkupContent(688, "\n\n    ");

        builder.OpenComponent<SxMenuItem>(689);
        builder.AddComponentParameter(690, "Text", L["Menu.Settings"]);
        builder.AddComponentParameter(691, "Icon", "gear");
        builder.AddComponentParameter(692, "Value", "app-menu.settings");
        builder.AddComponentParameter(693, "Class", "sx-app-menu-item");
        builder.AddComponentParameter(694, "OnClick", EventCallback.Factory.Create(this, HandleSettings));
        builder.AddComponentParameter(695, "aria-label", "sx-app-global-menu-settings");
        builder.CloseComponent();
        builder.AddMarkupContent(696, "\n\n    " + DividerMarkup + "\n\n    ");

        builder.OpenComponent<SxMenuItem>(697);
        builder.AddComponentParameter(698, "Text", L["Menu.About"]);
        builder.AddComponentParameter(699, "Icon", "info-circle");
        builder.AddComponentParameter(700, "Value", "app-menu.about");
        builder.AddComponentParameter(701, "Class", "sx-app-menu-item");
        builder.AddComponentParameter(702, "OnClick", EventCallback.Factory.Create(this, HandleAbout));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Reads both expansion states from synchronous preferences before the first render, so the
    /// initial markup already reflects them. It then subscribes to every change source that affects
    /// the markup. Each subscription here must be matched in Dispose.
    /// </summary>
    protected override void OnInitialized()
    {
        _expandedSection = Prefs.Get("global_menu_expanded", "");
        _themeExpanded = Prefs.Get("global_menu_theme_expanded", true);
        Theme.Changed += OnThemeChanged;
        Locale.Changed += HandleLocaleChanged;
        L.Changed += HandleLocalizerChanged;
        GlobalPages.Changed += HandleGlobalPagesChanged;
        // GetService returns null when nothing is registered, and the type test also yields null
        // for a mismatched registration. In either case the switch stays hidden.
        _deviceEmulation = ServiceProvider.GetService(typeof(ISxDeviceEmulationController)) as ISxDeviceEmulationController;
        if (_deviceEmulation != null)
            _deviceEmulation.Changed += HandleDeviceEmulationChanged;
        // 初始化自定义颜色
        _customBrandHex = Theme.PrimarySeedHex;
        // The background text is taken from the theme only when a background seed exists.
        // Otherwise it keeps its field default.
        if (Theme.BackgroundSeedHex != null) _customBgHex = Theme.BackgroundSeedHex;
    }

    /// <summary>
    /// Runs once, after the first render, because async preference stores may be unavailable during
    /// prerendering. The values loaded synchronously serve as defaults, so a missing key leaves
    /// them unchanged.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || _persistedMenuStateLoaded || AsyncPrefs is null)
            return;

        // The flag is set before the awaits, so a second call during the awaits returns early
        // instead of loading twice.
        _persistedMenuStateLoaded = true;

        var persistedExpandedSection = await AsyncPrefs.GetAsync("global_menu_expanded", _expandedSection);
        var persistedThemeExpanded = await AsyncPrefs.GetAsync("global_menu_theme_expanded", _themeExpanded);

        // When both values match what is already displayed, the method returns without triggering
        // a redundant render.
        if (string.Equals(_expandedSection, persistedExpandedSection, StringComparison.Ordinal)
            && _themeExpanded == persistedThemeExpanded)
        {
            return;
        }

        _expandedSection = persistedExpandedSection;
        _themeExpanded = persistedThemeExpanded;
        // Goes through InvokeAsync so that the render request runs on the renderer's context after
        // the awaited preference reads.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Flips the appearance block and persists the result at once. For example, true becomes false,
    /// and "global_menu_theme_expanded" is stored as false.
    /// </summary>
    private void ToggleThemeSection() { _themeExpanded = !_themeExpanded; Prefs.Set("global_menu_theme_expanded", _themeExpanded); }

    /// <summary>
    /// When the shell context yields no value, the stored "always_show_sidebar" preference is used,
    /// and it defaults to false.
    /// </summary>
    private bool GetAlwaysShowSidebar()
        => ShellContext?.AlwaysShowSidebar ?? Prefs.Get("always_show_sidebar", false);

    /// <summary>
    /// The shell's setter owns the value when it exists. Only without one is the preference written
    /// directly, matching the read order in GetAlwaysShowSidebar.
    /// </summary>
    private void HandleAlwaysShowSidebarChanged(bool value)
    {
        if (ShellContext?.SetAlwaysShowSidebar is not null)
            ShellContext.SetAlwaysShowSidebar(value);
        else
            Prefs.Set("always_show_sidebar", value);
    }

    /// <summary>
    /// Removes exactly the handlers added in OnInitialized. Otherwise the long-lived services would
    /// keep this component alive and keep calling into it after disposal.
    /// </summary>
    public void Dispose()
    {
        Theme.Changed -= OnThemeChanged;
        Locale.Changed -= HandleLocaleChanged;
        L.Changed -= HandleLocalizerChanged;
        GlobalPages.Changed -= HandleGlobalPagesChanged;
        if (_deviceEmulation != null)
            _deviceEmulation.Changed -= HandleDeviceEmulationChanged;
    }

    /// <summary>
    /// Changed events can fire off the renderer's context, so the re-render is marshalled through
    /// InvokeAsync. The returned task is discarded on purpose.
    /// </summary>
    private void HandleDeviceEmulationChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Maps the requested state to the controller's Enable or Disable. It does nothing when no
    /// controller was resolved.
    /// </summary>
    private void HandleDeviceEmulationToggle(bool enabled)
    {
        if (_deviceEmulation == null) return;
        if (enabled)
            _deviceEmulation.Enable();
        else
            _deviceEmulation.Disable();
    }

    /// <summary>
    /// The keyboard counterpart of the emulation row's click handler, supporting the switch role's
    /// activation keys.
    /// </summary>
    private void OnDeviceEmulationKeyDown(KeyboardEventArgs e)
    {
        if (_deviceEmulation == null) return;
        // "Spacebar" is the legacy key value some older browsers report for the space key. It is
        // accepted alongside " " and Enter.
        if (e.Key is "Enter" or " " or "Spacebar")
            HandleDeviceEmulationToggle(!_deviceEmulation.IsEnabled);
    }

    /// <summary>
    /// Lets keyboard users toggle the sidebar row with Enter or space, flipping whichever value
    /// GetAlwaysShowSidebar currently returns.
    /// </summary>
    private void OnAlwaysShowSidebarKeyDown(KeyboardEventArgs e)
    {
        if (e.Key is "Enter" or " " or "Spacebar")
            HandleAlwaysShowSidebarChanged(!GetAlwaysShowSidebar());
    }

    /// <summary>
    /// Returns false only for the bare root path with no query string, or when the current URI
    /// cannot be parsed. For example, "/" gives false, "/?tab=2" gives true and "/reports" gives
    /// true.
    /// </summary>
    private bool CanOpenCurrentInNewWindow()
    {
        try
        {
            // NavigationManager.Uri is absolute, so the Uri constructor yields the path and query
            // separately for the check.
            var uri = new Uri(NavigationManager.Uri);
            return !(string.Equals(uri.AbsolutePath, "/", StringComparison.Ordinal)
                && string.IsNullOrEmpty(uri.Query));
        }
        catch
        {
            // Any parsing failure hides the new-window item rather than letting the render throw.
            return false;
        }
    }

    /// <summary>
    /// Opens the current path and query in a new window titled with the menu label. When the
    /// service reports success, this window navigates back to the root.
    /// </summary>
    private async Task HandleOpenInNewWindow()
    {
        try
        {
            var currentPath = new Uri(NavigationManager.Uri).PathAndQuery;
            var request = new SxNewWindowRequest(L["Menu.OpenInNewWindow"], currentPath);
            // Navigation happens only on a true result, so a refused or failed open leaves the
            // current page in place.
            if (await WindowService.OpenInNewWindowAsync(request))
                NavigationManager.NavigateTo("/", forceLoad: false, replace: false);
        }
        finally
        {
            // The finally block closes the menu even if building the URI or opening the window
            // throws.
            await CloseParentMenu();
        }
    }

    /// <summary>
    /// Compares by ordinary string equality against the single stored key, so only one section can
    /// report expanded.
    /// </summary>
    private bool IsExpanded(string section) => _expandedSection == section;

    /// <summary>
    /// Builds the close button's accessible label from the localized "close" word and the page
    /// title, for example "Close Reports".
    /// </summary>
    private string GetClosePageLabel(string title)
        => $"{L["Menu.Close"]} {title}";

    /// <summary>
    /// Clicking the open section collapses it to an empty string, and clicking another replaces it.
    /// The result is persisted under "global_menu_expanded" right away.
    /// </summary>
    private void ToggleSection(string section) { _expandedSection = _expandedSection == section ? "" : section; Prefs.Set("global_menu_expanded", _expandedSection); }

    /// <summary>
    /// The comparison ignores case, so "#f7630c" and "#F7630C" both mark the same swatch active.
    /// </summary>
    private bool IsColorActive(string hex) => string.Equals(Theme.PrimarySeedHex, hex, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The 0.01 tolerance absorbs floating-point drift, so a stored 0.8 still matches the 0.8
    /// preset after round trips.
    /// </summary>
    private bool IsDensityActive(double scale) => Math.Abs(Theme.DensityScale - scale) < 0.01;
    private bool IsFontActive(double scale) => Math.Abs(Theme.FontScale - scale) < 0.01;

	    /// <summary>
	    /// Every manual choice first clears AppSettings.AutoFontScale, so picking a preset also
	    /// switches automatic font scaling off.
	    /// </summary>
	    private void SetManualFontScale(double scale)
	    {
	        AppSettings.AutoFontScale = false;
	        Theme.SetFontScale(scale);
	    }

	    /// <summary>
	    /// Adds the delta to the current scale and applies it with no bound here. Any limit on the
	    /// result is left to Theme.SetFontScale.
	    /// </summary>
	    private void ChangeManualFontScale(double delta)
	    {
	        AppSettings.AutoFontScale = false;
	        Theme.SetFontScale(Theme.FontScale + delta);
	    }

    /// <summary>
    /// Every action handler ends here. With no enclosing menu it does nothing, so the component can
    /// also be hosted outside one.
    /// </summary>
    private async Task CloseParentMenu()
    {
        if (ParentMenu is not null)
        {
            await ParentMenu.Close();
        }
    }

    /// <summary>
    /// The menu is closed before the host is told to open the picker, so the picker does not open
    /// inside a menu that is still visible.
    /// </summary>
    private async Task OpenBgColorPicker()
    {
        await CloseParentMenu();
        await OnOpenColorPicker.InvokeAsync("background");
    }

    private async Task OpenBrandColorPicker()
    {
        await CloseParentMenu();
        await OnOpenColorPicker.InvokeAsync("brand");
    }

    /// <summary>
    /// Awaits the switch request before closing, so the menu stays open until the page service has
    /// handled the request.
    /// </summary>
    private async Task SwitchPage(string pageId)
    {
        await GlobalPages.RequestSwitchToAsync(pageId);
        await CloseParentMenu();
    }

    /// <summary>
    /// Closes whichever page is active at call time, then closes the menu.
    /// </summary>
    private async Task ClosePage()
    {
        await GlobalPages.RequestCloseAsync(GlobalPages.ActivePageId);
        await CloseParentMenu();
    }

    /// <summary>
    /// Used by each tab's close button. It closes the given page even when it is not the active
    /// one, then closes the menu.
    /// </summary>
    private async Task ClosePageById(string pageId)
    {
        await GlobalPages.RequestCloseAsync(pageId);
        await CloseParentMenu();
    }

    /// <summary>
    /// Prefers the shell context's async home navigation and falls back to the nav stack. Both
    /// paths close the menu afterwards.
    /// </summary>
    private async Task GoHome()
    {
        if (AppShellNavigation is not null)
        {
            await AppShellNavigation.GoHomeAsync();
            await CloseParentMenu();
        }
        else
        {
            Navigator.GoHome();
            await CloseParentMenu();
        }
    }

    /// <summary>
    /// Follows the same context-first rule as GoHome, so back and home always go through the same
    /// navigation source.
    /// </summary>
    private async Task GoBack()
    {
        if (AppShellNavigation is not null)
        {
            await AppShellNavigation.GoBackAsync();
            await CloseParentMenu();
        }
        else
        {
            Navigator.GoBack();
            await CloseParentMenu();
        }
    }

    /// <summary>
    /// Tries the explicit callback first and returns after it. Otherwise it runs the shell's
    /// OpenSync if one exists. With neither, it does nothing, but the finally block still closes
    /// the menu.
    /// </summary>
    private async Task HandleSync()
    {
        try
        {
            if (OnSync.HasDelegate)
            {
                await OnSync.InvokeAsync();
                return;
            }

            // This branch is reached only when no callback was bound. ShowSyncAction ensures at
            // least one of the two exists when the item is visible.
            if (ShellContext?.OpenSync is not null)
                await ShellContext.OpenSync();
        }
        finally
        {
            await CloseParentMenu();
        }
    }

    private async Task HandleDiscovery()
    {
        try
        {
            if (OnDiscovery.HasDelegate)
            {
                await OnDiscovery.InvokeAsync();
                return;
            }

            if (ShellContext?.OpenDiscovery is not null)
                await ShellContext.OpenDiscovery();
        }
        finally
        {
            await CloseParentMenu();
        }
    }

    /// <summary>
    /// Opens the background tasks global page with a fixed id, icon and route. There is no callback
    /// or shell override for this action.
    /// </summary>
    private async Task HandleBackgroundTasks()
    {
        try
        {
            // When the localizer yields null for the key, the literal English title is used
            // instead.
            GlobalPages.Open(new GlobalPageOpenRequest(
                "background-tasks",
                L?["Menu.BackgroundTasks"] ?? "Background Tasks",
                "list-check",
                "/background-tasks"));
        }
        finally
        {
            await CloseParentMenu();
        }
    }

    /// <summary>
    /// Uses a three-level fallback: the Settings callback, then the shell's OpenSettings, then
    /// opening a "settings" global page at "/settings". Each earlier level returns before the later
    /// ones run.
    /// </summary>
    private async Task HandleSettings()
    {
        try
        {
            if (OnSettings.HasDelegate)
            {
                await OnSettings.InvokeAsync();
                return;
            }

            if (ShellContext?.OpenSettings is not null)
            {
                await ShellContext.OpenSettings();
                return;
            }

            // This last fallback reuses the user bar's localized label, with a literal English
            // title if the lookup yields null.
            GlobalPages.Open(new GlobalPageOpenRequest(
                "settings",
                L?["UserBar.Settings"] ?? "Settings",
                "gear",
                "/settings"));
        }
        finally
        {
            await CloseParentMenu();
        }
    }

    /// <summary>
    /// Has the same shape as HandleSync: the callback, then the shell delegate, otherwise nothing
    /// beyond closing the menu.
    /// </summary>
    private async Task HandleTaskOverview()
    {
        try
        {
            if (OnTaskOverview.HasDelegate)
            {
                await OnTaskOverview.InvokeAsync();
                return;
            }

            if (ShellContext?.OpenTaskOverview is not null)
                await ShellContext.OpenTaskOverview();
        }
        finally
        {
            await CloseParentMenu();
        }
    }

    /// <summary>
    /// Has the same shape as HandleSettings, except that the final fallback navigates to "/about"
    /// rather than opening a global page.
    /// </summary>
    private async Task HandleAbout()
    {
        try
        {
            if (OnAbout.HasDelegate)
            {
                await OnAbout.InvokeAsync();
                return;
            }

            if (ShellContext?.OpenAbout is not null)
            {
                await ShellContext.OpenAbout();
                return;
            }

            // NavTo also closes the menu on its own, so on this path the menu close is requested
            // from both NavTo and the finally block.
            await NavTo("/about");
        }
        finally
        {
            await CloseParentMenu();
        }
    }

    /// <summary>
    /// Sends a shell navigation request with an automatic target when a context exists, and
    /// otherwise uses a plain nav stack navigation. The menu is closed after either one.
    /// </summary>
    private async Task NavTo(string path)
    {
        if (AppShellNavigation is not null)
        {
            await AppShellNavigation.NavigateAsync(new SxAppShellNavigateRequest
            {
                Href = path,
                Target = SxNavMenuNavigationTarget.Auto
            });
            await CloseParentMenu();
        }
        else
        {
            Navigator.NavigateTo(path, false, false);
            await CloseParentMenu();
        }
    }

    /// <summary>
    /// Case-insensitive match against the theme's background seed. A null seed matches no swatch.
    /// </summary>
    private bool IsBgActive(string hex) => string.Equals(Theme.BackgroundSeedHex, hex, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Updates the working text as well as the theme, so the hex input and picker show the chosen
    /// swatch immediately.
    /// </summary>
    private void SetBgColor(string hex) { _customBgHex = hex; Theme.SetBackgroundSeedHex(hex); }

    /// <summary>
    /// Pushes the typed background only when it matches #RGB or #RRGGBB. Invalid text such as
    /// "#12345" is ignored silently and left in the input.
    /// </summary>
    private void ApplyBgColor()
    {
        // The pattern is anchored at both ends, so "#FFFFF0" and "#fff" pass, while "FFFFF0",
        // without the hash, and "#FFFFF0 ", with a trailing space, fail.
        if (!string.IsNullOrWhiteSpace(_customBgHex) && Regex.IsMatch(_customBgHex, @"^#([A-Fa-f0-9]{6}|[A-Fa-f0-9]{3})$"))
        {
            Theme.SetBackgroundSeedHex(_customBgHex);
        }
    }

    /// <summary>
    /// Applies any non-empty value from the native picker directly, without the hex pattern check
    /// used for typed text.
    /// </summary>
    private void OnBgPickerChanged(ChangeEventArgs e)
    {
        var value = e.Value?.ToString();
        if (!string.IsNullOrEmpty(value)) { _customBgHex = value; Theme.SetBackgroundSeedHex(value); }
    }

    /// <summary>
    /// Resyncs both working colour texts from the theme after any theme change, including changes
    /// made elsewhere. Any text typed but not yet applied is replaced.
    /// </summary>
    private void OnThemeChanged()
    {
        // The update and the render run inside InvokeAsync, so the fields change on the renderer's
        // context. The task is discarded because event handlers here are synchronous.
        _ = InvokeAsync(() =>
        {
            _customBrandHex = Theme.PrimarySeedHex;
            if (Theme.BackgroundSeedHex != null) _customBgHex = Theme.BackgroundSeedHex;
            StateHasChanged();
        });
    }

    /// <summary>
    /// Locale changes alter text throughout the menu, so the whole component re-renders through the
    /// renderer's context.
    /// </summary>
    private void HandleLocaleChanged() => _ = InvokeAsync(StateHasChanged);

    private void HandleLocalizerChanged() => _ = InvokeAsync(StateHasChanged);

    private void HandleGlobalPagesChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Applies the preset hex with the same true flag that custom colours use, then records the
    /// palette's name key so that the theme holds a named colour.
    /// </summary>
    private void SetPresetThemeColor(string hex, string nameKey)
    {
        Theme.SetPrimarySeedHex(hex, true);
        Theme.SetPrimaryName(nameKey);
    }

    /// <summary>
    /// Only Enter applies the typed background. Blur also calls ApplyBgColor, so tabbing away
    /// commits the value too.
    /// </summary>
    private void OnBgHexKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            ApplyBgColor();
        }
    }

    private void OnBrandHexKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            ApplyBrandColor();
        }
    }

    /// <summary>
    /// After validation, sets the accent seed and records the fixed "Color_Name_Custom" key. This
    /// applies to typed entries and picker selections alike.
    /// </summary>
    private void ApplyBrandColor()
    {
        if (!string.IsNullOrWhiteSpace(_customBrandHex) && Regex.IsMatch(_customBrandHex, @"^#([A-Fa-f0-9]{6}|[A-Fa-f0-9]{3})$"))
        {
            Theme.SetPrimarySeedHex(_customBrandHex, true);
            Theme.SetPrimaryName("Color_Name_Custom");
        }
    }

    /// <summary>
    /// Stores the picked value and routes it through ApplyBrandColor. The pattern check and the
    /// custom name are therefore applied exactly as for typed input.
    /// </summary>
    private void OnBrandPickerChanged(ChangeEventArgs e)
    {
        var value = e.Value?.ToString();
        if (!string.IsNullOrEmpty(value))
        {
            _customBrandHex = value;
            ApplyBrandColor();
        }
    }

    /// <summary>
    /// Picks black or white text for a hex background using weighted luminance. For example,
    /// "#F7630C" gives (0.299·247 + 0.587·99 + 0.114·12)/255 ≈ 0.52, which is above 0.5, so the
    /// text is black. "#2B2B2B" gives about 0.17, so the text is white.
    /// </summary>
    private static string GetContrastColor(string hex)
    {
        // Anything shorter than seven characters or lacking the hash falls back to the theme
        // foreground. Valid three-digit forms such as "#fff" therefore get the default text colour
        // rather than a computed one.
        if (string.IsNullOrEmpty(hex) || !hex.StartsWith("#") || hex.Length < 7) return "var(--sx-color-neutral-foreground-1)";
        try
        {
            var cleanHex = hex.TrimStart('#');
            var r = int.Parse(cleanHex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            var g = int.Parse(cleanHex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            var b = int.Parse(cleanHex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
            
            // The channel weights 0.299, 0.587 and 0.114 sum to 1, so dividing by 255 maps the
            // result onto the range 0 to 1 before it is compared with the 0.5 threshold.
            var luminance = (0.299 * r + 0.587 * g + 0.114 * b) / 255;
            return luminance > 0.5 ? "#000000" : "#ffffff";
        }
        catch
        {
            // Seven or more characters that are not hex digits, such as "#GGGGGG", make int.Parse
            // throw. This branch turns that into the default foreground.
            return "var(--sx-color-neutral-foreground-1)";
        }
    }

    /// <summary>
    /// Returns the input unchanged only when it is a complete #RGB or #RRGGBB value. Otherwise it
    /// returns the theme's neutral background variable, so partial input never reaches the style
    /// attribute.
    /// </summary>
    private static string GetSafeBgHex(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex) || !Regex.IsMatch(hex, @"^#([A-Fa-f0-9]{6}|[A-Fa-f0-9]{3})$"))
            return "var(--sx-color-neutral-background-1)";
        return hex;
    }

    /// <summary>
    /// Names the working background text by matching it against the background presets only, not
    /// against the accent palette.
    /// </summary>
    private string GetBgColorName()
    {
        // Each tuple is turned into a palette colour with the name key first and the hex second,
        // which is the order the ThemeColor constructor takes.
        var bgPresets = _backgroundPresets.Select(p => new Core.SxPalettes.ThemeColor(p.nameKey, p.hex));
        var match = Core.SxPalettes.FindColorName(_customBgHex, bgPresets);
        if (match is null) return "";
        var label = L[match.NameKey];
        // An approximate match is prefixed with "≈", so a value near Ivory would display as "≈ "
        // followed by the localized Ivory name.
        return match.IsApproximate ? $"≈ {label}" : label;
    }

    /// <summary>
    /// Matches the working accent text against the palette's default candidates. An unmatched value
    /// yields an empty label rather than the raw hex.
    /// </summary>
    private string GetCurrentColorName()
    {
        var match = Core.SxPalettes.FindColorName(_customBrandHex);
        if (match is null) return "";
        var label = L[match.NameKey];
        return match.IsApproximate ? $"≈ {label}" : label;
    }

    /// <summary>
    /// For the active culture it returns just the native name. For the others it appends a
    /// translation looked up under "Lang." plus the culture name.
    /// </summary>
    private string GetLangDisplayText(LanguageOption lang)
    {
        if (Locale.CultureName == lang.CultureName)
        {
            return lang.NativeName;
        }

        // For a culture named "fr-FR", the lookup key is "Lang.fr-FR".
        var transKey = $"Lang.{lang.CultureName}";
        var transName = L[transKey];
        // Fallback check in case translation is missing (returning the key itself)
        if (transName == transKey) return lang.NativeName;

        // For example, when the active locale has a translation for another language, the row
        // reads as that language's native name followed by the translated name in parentheses.
        return $"{lang.NativeName} ({transName})";
    }
}

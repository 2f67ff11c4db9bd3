/*
 * Builds the render tree of the admin data browser. It is a page for picking a namespace and
 * table, filtering and sorting rows, reviewing table metadata and opening one row in a detail
 * dialog. The method only reads page state such as Loading, SelectedTable, SelectedTableInfo,
 * TableUsers, DataRows and SelectedRow, along with helper methods that format labels and cells.
 * Every user action leaves through a handler method or an EventCallback parameter such as
 * OnSearch, OnExport or OnViewRow. After such a callback the component renders again, and the
 * renderer compares the new tree with the previous one.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Blazor.Components.Admin.Pages;

public partial class SxAdminDataBrowserPage : LocalizedComponentBase
{
    /// <summary>
    /// Builds the whole data browser page as one render tree. While Loading is true only a progress
    /// row is shown. Otherwise it shows the toolbar, the optional filter and insights drawers, and
    /// the grid stage. The row-detail dialog is rendered after both branches, so it appears
    /// whenever SelectedRow is set, even while namespaces are loading.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Everything this method emits lives in this one div: either the loading row or the
        // workspace, and then the row dialog. The div is closed as the very last step, after the
        // dialog check. Each Open below must be matched by a Close inside the same branch, or
        // every later frame, the dialog included, would nest under the wrong parent.
        __builder.OpenElement(0, "div");
        // Class is appended after the fixed class, so callers can add styling but cannot remove
        // the base class.
        __builder.AddAttribute(1, "class", "sx-admin-data-browser " + Class);
        __builder.AddAttribute(2, "style", Style);
        // The valueless brinorex-blazor attribute is added to every plain element opened in this
        // method, so one attribute selector matches all of the page's own markup. Child components
        // such as SxStack or SxButton do not receive it from here, because it only follows
        // OpenElement and never OpenComponent.
        __builder.AddAttribute(3, "brinorex-blazor");
        // While namespaces load, nothing that depends on them is rendered: no toolbar, no drawers
        // and no grid.
        if (Loading)
        {
            // The loading branch uses sequence numbers 4 to 14, and the workspace branch starts at
            // 15. When Loading flips, the renderer therefore sees different frames and replaces
            // one subtree with the other, instead of patching the stack into the workspace div.
            __builder.OpenComponent<SxStack>(4);
            __builder.AddComponentParameter(5, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Horizontal));
            __builder.AddComponentParameter(6, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
            __builder.AddComponentParameter(7, "VerticalAlignment", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(VerticalAlignment.Center));
            // ChildContent is a RenderFragment lambda that SxStack invokes with its own builder,
            // named __builder2 here. The ring and the text are therefore produced inside the
            // stack, not in the outer div. The same shape repeats below, with __builder3,
            // __builder4 and deeper names for each further level of nesting.
            __builder.AddAttribute(8, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<SxProgressRing>(9);
                __builder2.AddComponentParameter(10, "Size", ("ControlSize.Small"));
                __builder2.CloseComponent();
                // Markup strings like this one hold only a newline and indentation. They become
                // whitespace text between two siblings, like whitespace between inline elements in
                // hand-written HTML, and carry no content of their own.
                __builder2.AddMarkupContent(11, "\n            ");
                __builder2.OpenComponent<SxTypography>(12);
                __builder2.AddAttribute(13, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.AddContent(14, L["Admin.DataBrowser.LoadingNamespaces"]);
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
        else
        {
            // The workspace div contains, in order: the chrome with title and controls, the
            // filters and insights drawers when shown, and the grid stage. It stays open until
            // just before the dialog check, so the drawers and the grid stage are its children.
            __builder.OpenElement(15, "div");
            // The workspace class comes from GetWorkspaceClass, so open drawers can change the
            // layout without restructuring this tree.
            __builder.AddAttribute(16, "class", GetWorkspaceClass());
            __builder.AddAttribute(17, "brinorex-blazor");
            // The chrome has two rows. The context row holds the table title and optional
            // subtitle. The controls row holds the row total, the user filter, the two drawer
            // buttons and the actions menu. Both rows are closed before any drawer is emitted.
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "class", "sx-admin-data-chrome");
            __builder.AddAttribute(20, "brinorex-blazor");
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "class", "sx-admin-data-context-row");
            __builder.AddAttribute(23, "brinorex-blazor");
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "sx-admin-data-context-line");
            __builder.AddAttribute(26, "brinorex-blazor");
            __builder.OpenComponent<SxTypography>(27);
            __builder.AddComponentParameter(28, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.BodyStrong));
            __builder.AddAttribute(29, "ChildContent", (RenderFragment)(__builder2 =>
            {
                // GetToolbarTitle is evaluated each time this fragment renders, so after a table
                // or namespace change the heading follows on the next render without a separate
                // field to keep in step.
                __builder2.AddContent(30, GetToolbarTitle());
            }));
            __builder.CloseComponent();
            // The subtitle line is left out entirely when there is nothing to show, so no empty
            // caption takes up vertical space.
            if (!string.IsNullOrWhiteSpace(GetToolbarSubtitle()))
            {
                __builder.OpenComponent<SxTypography>(31);
                __builder.AddComponentParameter(32, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                __builder.AddComponentParameter(33, "Class", ("sx-admin-text-muted sx-admin-data-toolbar-path"));
                __builder.AddAttribute(34, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    // GetToolbarSubtitle is called twice in one render, once for the visibility
                    // check and once here for the text, so it should return the same value both
                    // times. If it returned blank for the check and text here, the caption would
                    // be dropped.
                    __builder2.AddContent(35, GetToolbarSubtitle());
                }));
                __builder.CloseComponent();
            }
            // These two closes end the context-line div and then the context row. The markup and
            // the controls row that follow are therefore siblings of the context row inside the
            // chrome.
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(36, "\n\n                        ");
            // The controls row always has two children, in this order: the inline summary and the
            // controls cluster.
            __builder.OpenElement(37, "div");
            __builder.AddAttribute(38, "class", "sx-admin-data-controls-row");
            __builder.AddAttribute(39, "brinorex-blazor");
            __builder.OpenElement(40, "div");
            // The summary div is emitted even before the grid has loaded, when it is empty. The
            // controls row thus keeps the same two children in every render, and only the text
            // inside the summary comes and goes.
            __builder.AddAttribute(41, "class", "sx-admin-data-summary-inline");
            __builder.AddAttribute(42, "brinorex-blazor");
            // The row total appears only after the grid has loaded once. Before that,
            // _gridTotalCount has no meaningful value, and showing it would read as "0 rows".
            if (_gridHasLoaded)
            {
                __builder.OpenComponent<SxTypography>(43);
                __builder.AddComponentParameter(44, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                __builder.AddComponentParameter(45, "Class", ("sx-admin-text-muted"));
                __builder.AddAttribute(46, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    // The total is passed as the second index argument along with the
                    // TotalRowsInline key, so the number sits wherever that text places it rather
                    // than being appended as separate content.
                    __builder2.AddContent(47, L["Admin.DataBrowser.TotalRowsInline", (_gridTotalCount)]);
                }));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(48, "\n\n                            ");
            __builder.OpenElement(49, "div");
            __builder.AddAttribute(50, "class", "sx-admin-data-controls");
            __builder.AddAttribute(51, "brinorex-blazor");
            __builder.OpenElement(52, "div");
            __builder.AddAttribute(53, "class", "sx-admin-data-user-filter-shell");
            __builder.AddAttribute(54, "brinorex-blazor");
            // The autocomplete is typed on UserFilterSuggestion. Items, ItemTextFunc and
            // OptionTemplate deal in that type, while Value, ValueChanged and OnClear deal only in
            // text.
            __builder.OpenComponent<SxAutoComplete<UserFilterSuggestion>>(55);
            // Value is read from UserFilterText on every render and no local copy is kept. If
            // HandleUserFilterTextChanged does not store the new text, the next render passes the
            // old text again.
            __builder.AddComponentParameter(56, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(UserFilterText));
            // Each keystroke in the user filter goes to HandleUserFilterTextChanged, which is
            // expected to refresh UserFilterSuggestions.
            __builder.AddComponentParameter(57, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(((object)(this)), HandleUserFilterTextChanged)));
            // UserFilterSuggestions may be null. It is passed as a nullable sequence with no
            // fallback, so no empty list is allocated on each render.
            __builder.AddComponentParameter(58, "Items", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<BrinoRex.Identity.Admin.Models.UserFilterSuggestion>?>(UserFilterSuggestions));
            // GetUserSuggestionLabel sets the text written back into the input when a suggestion
            // is picked. OptionTemplate only controls how the option looks in the list.
            __builder.AddComponentParameter(59, "ItemTextFunc", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Func<BrinoRex.Identity.Admin.Models.UserFilterSuggestion, string>>(GetUserSuggestionLabel));
            // RenderUserSuggestion is passed as a value, not called here, so its cost is paid only
            // where the autocomplete renders an option with it.
            __builder.AddComponentParameter(60, "OptionTemplate", (object)RenderUserSuggestion);
            __builder.AddComponentParameter(61, "Placeholder", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.FilterUserPlaceholder"]));
            __builder.AddComponentParameter(62, "IconStart", ("user"));
            __builder.AddComponentParameter(63, "Clearable", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
            // Clearing the box raises OnClear, so the parent clears the applied user filter and
            // not just the typed text.
            __builder.AddComponentParameter(64, "OnClear", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(((object)(this)), () => OnClearUserFilter.InvokeAsync())));
            __builder.AddComponentParameter(65, "AriaLabel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.FilterUser"]));
            // At most 10 suggestions are shown at once, whatever the size of
            // UserFilterSuggestions.
            __builder.AddComponentParameter(66, "MaximumOptions", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(10));
            __builder.AddComponentParameter(67, "Class", ("sx-admin-data-user-filter-input"));
            __builder.CloseComponent();
            // The busy ring is drawn next to the autocomplete inside the same shell, so it appears
            // beside the input and does not replace it.
            if (UserFilterLoading)
            {
                // The busy div comes after the autocomplete, inside the shell, with its own
                // sequence numbers. When UserFilterLoading changes, only this div is added or
                // removed, and the autocomplete frame at 55 stays the same component.
                __builder.OpenElement(68, "div");
                __builder.AddAttribute(69, "class", "sx-admin-data-user-filter-busy");
                __builder.AddAttribute(70, "brinorex-blazor");
                __builder.OpenComponent<SxProgressRing>(71);
                __builder.AddComponentParameter(72, "Size", ("ControlSize.Small"));
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            // This close ends the user-filter shell. The Filters button, the Insights button and
            // the actions menu that follow are siblings of the shell inside the controls div.
            __builder.CloseElement();
            __builder.AddMarkupContent(73, "\n\n                                ");
            __builder.OpenComponent<SxButton>(74);
            // The button looks accented while its drawer is open, so the toggle state stays
            // visible.
            __builder.AddComponentParameter(75, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(IsDrawerOpen(SxAdminDataBrowserPage.DrawerKind.Filters) ? ButtonAppearance.Accent : ButtonAppearance.Outline));
            __builder.AddComponentParameter(76, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
            // Filters and Insights toggle separate drawer kinds, and each drawer block below
            // checks only its own kind. If both kinds report open, this markup renders both
            // drawers; whether opening one closes the other is decided in ToggleDrawer, not here.
            __builder.AddComponentParameter(77, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(((object)(this)), () => ToggleDrawer(SxAdminDataBrowserPage.DrawerKind.Filters))));
            __builder.AddAttribute(78, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<SxIcon>(79);
                __builder2.AddComponentParameter(80, "Name", ("sliders"));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(81, "\n                                    ");
                __builder2.AddContent(82, L["Admin.DataBrowser.Filters"]);
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(83, "\n                                ");
            __builder.OpenComponent<SxButton>(84);
            // Uses the same rule as the Filters button: accent while the Insights drawer is open,
            // outline otherwise.
            __builder.AddComponentParameter(85, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(IsDrawerOpen(SxAdminDataBrowserPage.DrawerKind.Insights) ? ButtonAppearance.Accent : ButtonAppearance.Outline));
            __builder.AddComponentParameter(86, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
            // Insights cannot be opened when there is no content. The drawer block below checks
            // HasInsightsContent again, so a drawer left open from an earlier table stays hidden.
            __builder.AddComponentParameter(87, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(!HasInsightsContent()));
            __builder.AddComponentParameter(88, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(((object)(this)), () => ToggleDrawer(SxAdminDataBrowserPage.DrawerKind.Insights))));
            __builder.AddAttribute(89, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<SxIcon>(90);
                __builder2.AddComponentParameter(91, "Name", ("circle-info"));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(92, "\n                                    ");
                __builder2.AddContent(93, L["Admin.DataBrowser.TableInsights"]);
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(94, "\n                                ");
            // The actions menu has an ellipsis icon trigger, outline and small like the buttons
            // beside it, aligned to the end and opening below. Its two items come from the
            // ChildContent fragment that follows.
            __builder.OpenComponent<SxMenuButton>(95);
            __builder.AddComponentParameter(96, "TriggerIcon", ("ellipsis-v"));
            __builder.AddComponentParameter(97, "TriggerAppearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ButtonAppearance.Outline));
            __builder.AddComponentParameter(98, "TriggerSize", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
            __builder.AddComponentParameter(99, "Alignment", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(MenuAlignment.End));
            __builder.AddComponentParameter(100, "Placement", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(MenuPlacement.Bottom));
            __builder.AddComponentParameter(101, "Title", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.Actions"]));
            __builder.AddComponentParameter(102, "Class", ("sx-admin-data-actions-menu"));
            __builder.AddAttribute(103, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<SxMenuItem>(104);
                __builder2.AddComponentParameter(105, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.CreateTable"]));
                __builder2.AddComponentParameter(106, "Icon", ("plus"));
                // Creating a table needs a target namespace. With no namespace from
                // GetCreateNamespace, the item is disabled rather than hidden, so the menu layout
                // does not change.
                __builder2.AddComponentParameter(107, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(string.IsNullOrWhiteSpace(GetCreateNamespace())));
                // OnCreateTable is raised with no argument, so the receiver gets no namespace from
                // the menu. GetCreateNamespace only decides whether the item is enabled.
                __builder2.AddComponentParameter(108, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(((object)(this)), () => OnCreateTable.InvokeAsync())));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(109, "\n                                ");
                __builder2.OpenComponent<SxMenuItem>(110);
                __builder2.AddComponentParameter(111, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.ManageTable"]));
                __builder2.AddComponentParameter(112, "Icon", ("pen-to-square"));
                // Managing only makes sense for a chosen table, so the item stays disabled until
                // SelectedTable holds a non-blank value.
                __builder2.AddComponentParameter(113, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(string.IsNullOrWhiteSpace(SelectedTable)));
                // OnManageTable is also raised without arguments, so the menu passes no table name
                // along. The item can only be used when SelectedTable is non-blank.
                __builder2.AddComponentParameter(114, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(((object)(this)), () => OnManageTable.InvokeAsync())));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
            // These three closes end, in order, the controls div, the controls row and the chrome.
            // The drawers that follow are siblings of the chrome inside the workspace.
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // The filter drawer is built only while it is open. Its inputs are bound to page
            // properties, not local state, so closing and reopening it keeps the entered values.
            if (IsDrawerOpen(SxAdminDataBrowserPage.DrawerKind.Filters))
            {
                // The filters drawer nests three divs: the drawer, a panel section and a filter
                // grid. The grid's children are one vertical stack per control, each with a muted
                // caption above it.
                __builder.OpenElement(115, "div");
                __builder.AddAttribute(116, "class", "sx-admin-data-drawer sx-admin-data-drawer--filters");
                __builder.AddAttribute(117, "brinorex-blazor");
                __builder.OpenElement(118, "div");
                __builder.AddAttribute(119, "class", "sx-admin-data-panel-section");
                __builder.AddAttribute(120, "brinorex-blazor");
                __builder.OpenElement(121, "div");
                __builder.AddAttribute(122, "class", "sx-admin-data-filter-grid");
                __builder.AddAttribute(123, "brinorex-blazor");
                __builder.OpenComponent<SxStack>(124);
                __builder.AddComponentParameter(125, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                __builder.AddComponentParameter(126, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                __builder.AddAttribute(127, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<SxTypography>(128);
                    __builder2.AddComponentParameter(129, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                    __builder2.AddComponentParameter(130, "Class", ("sx-admin-text-muted"));
                    __builder2.AddAttribute(131, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.AddContent(132, L["Admin.DataBrowser.Namespace"]);
                    }));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(133, "\n                                        ");
                    // The namespace select is typed on string. Value, Items and ValueChanged all
                    // carry plain namespace names, and with no label selector those names are also
                    // what the user reads.
                    __builder2.OpenComponent<SxSelect<string>>(134);
                    __builder2.AddComponentParameter(135, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(SelectedNamespace));
                    // OnNamespaceChanged receives the chosen namespace string. The table select
                    // below reads Tables and SelectedTable directly, so it reflects a new
                    // namespace only once the page replaces those values.
                    __builder2.AddComponentParameter(136, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnNamespaceChanged)));
                    __builder2.AddComponentParameter(137, "Placeholder", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.SelectNamespace"]));
                    global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __innerBuilder2 = __builder2;
                    int __seq61 = 138;
                    string __field61 = ("Items");
                    System.Collections.Generic.IEnumerable<string> __arg61;
                    // When Namespaces is null, Items is null too. The select then has no options
                    // and shows only its placeholder.
                    var __temp61 = Namespaces?.Select(n => n.Namespace);
                    __arg61 = __temp61;
                    // Items receives the lazy projection itself, not a copied list. Each time the
                    // select enumerates it, the Select runs over Namespaces again and sees
                    // whatever that list holds at that moment.
                    __innerBuilder2.AddComponentParameter(__seq61, __field61, (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(__arg61));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
                __builder.AddMarkupContent(139, "\n\n                                    ");
                __builder.OpenComponent<SxStack>(140);
                __builder.AddComponentParameter(141, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                __builder.AddComponentParameter(142, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                __builder.AddAttribute(143, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<SxTypography>(144);
                    __builder2.AddComponentParameter(145, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                    __builder2.AddComponentParameter(146, "Class", ("sx-admin-text-muted"));
                    __builder2.AddAttribute(147, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.AddContent(148, L["Admin.DataBrowser.Table"]);
                    }));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(149, "\n                                        ");
                    __builder2.OpenComponent<SxSelect<string>>(150);
                    __builder2.AddComponentParameter(151, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(SelectedTable));
                    // OnTableChanged receives the raw table name of the chosen option, the same
                    // string the Items projection yields for that table.
                    __builder2.AddComponentParameter(152, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnTableChanged)));
                    __builder2.AddComponentParameter(153, "Placeholder", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.SelectTable"]));
                    // With no tables loaded for the namespace, the table select is disabled, so an
                    // empty list cannot be opened.
                    __builder2.AddComponentParameter(154, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Tables == null || Tables.Count == 0));
                    global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __innerBuilder3 = __builder2;
                    // This local is named __seq61 again. That is allowed because it lives in a
                    // different lambda from the one used for the namespace Items.
                    int __seq61 = 155;
                    string __field61 = ("Items");
                    System.Collections.Generic.IEnumerable<string> __arg62;
                    // When Tables is null, this projection is null too. This matches the Disabled
                    // check above, so a null list both disables the select and gives it no
                    // options.
                    var __temp62 = Tables?.Select(t => t.TableName);
                    __arg62 = __temp62;
                    __innerBuilder3.AddComponentParameter(__seq61, __field61, (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(__arg62));
                    // Items are raw table names, so SelectedTable always holds the name.
                    // GetTableLabel changes only the displayed text.
                    __builder2.AddComponentParameter(156, "LabelSelector", (Func<string, string>)(t => GetTableLabel(t)));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
                __builder.AddMarkupContent(157, "\n\n                                    ");
                __builder.OpenComponent<SxStack>(158);
                __builder.AddComponentParameter(159, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                __builder.AddComponentParameter(160, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                __builder.AddAttribute(161, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<SxTypography>(162);
                    __builder2.AddComponentParameter(163, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                    __builder2.AddComponentParameter(164, "Class", ("sx-admin-text-muted"));
                    __builder2.AddAttribute(165, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.AddContent(166, L["Admin.DataBrowser.RowId"]);
                    }));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(167, "\n                                        ");
                    __builder2.OpenComponent<SxInput>(168);
                    // RowIdFilter is free text. OnRowIdFilterChanged receives what is typed as a
                    // string, with no parsing in this markup.
                    __builder2.AddComponentParameter(169, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(RowIdFilter));
                    __builder2.AddComponentParameter(170, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnRowIdFilterChanged)));
                    __builder2.AddComponentParameter(171, "Placeholder", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.EnterRowId"]));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
                __builder.AddMarkupContent(172, "\n\n                                    ");
                __builder.OpenComponent<SxStack>(173);
                __builder.AddComponentParameter(174, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                __builder.AddComponentParameter(175, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                __builder.AddAttribute(176, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<SxTypography>(177);
                    __builder2.AddComponentParameter(178, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                    __builder2.AddComponentParameter(179, "Class", ("sx-admin-text-muted"));
                    __builder2.AddAttribute(180, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.AddContent(181, L["Admin.DataBrowser.Source"]);
                    }));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(182, "\n                                        ");
                    __builder2.OpenComponent<SxSelect<string>>(183);
                    // SourceFilter holds a raw source value. SourceOptions, which may be null,
                    // lists the raw values to choose from.
                    __builder2.AddComponentParameter(184, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(SourceFilter));
                    __builder2.AddComponentParameter(185, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnSourceChanged)));
                    __builder2.AddComponentParameter(186, "Items", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<string>?>(SourceOptions));
                    // Source values pass through unchanged. GetSourceLabel maps each one to the
                    // text the user sees.
                    __builder2.AddComponentParameter(187, "LabelSelector", (Func<string, string>)(source => GetSourceLabel(source)));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
                __builder.AddMarkupContent(188, "\n\n                                    ");
                __builder.OpenComponent<SxStack>(189);
                __builder.AddComponentParameter(190, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                __builder.AddComponentParameter(191, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                __builder.AddAttribute(192, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<SxTypography>(193);
                    __builder2.AddComponentParameter(194, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                    __builder2.AddComponentParameter(195, "Class", ("sx-admin-text-muted"));
                    __builder2.AddAttribute(196, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.AddContent(197, L["Admin.DataBrowser.SearchText"]);
                    }));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(198, "\n                                        ");
                    __builder2.OpenComponent<SxInput>(199);
                    // SearchText is bound the same way as the row id input: the input shows the
                    // page property, and OnSearchTextChanged receives each change.
                    __builder2.AddComponentParameter(200, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(SearchText));
                    __builder2.AddComponentParameter(201, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnSearchTextChanged)));
                    __builder2.AddComponentParameter(202, "Placeholder", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.EnterSearchText"]));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
                // Field, operator and value inputs appear only when the table exposes at least one
                // filterable field. Otherwise the drawer shows only the generic filters.
                if (GetFilterableFields().Count > 0)
                {
                    // This stack starts the field, operator and value trio. These three stacks are
                    // added with no whitespace markup between them, unlike the generic filters
                    // around them.
                    __builder.OpenComponent<SxStack>(203);
                    __builder.AddComponentParameter(204, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                    __builder.AddComponentParameter(205, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                    __builder.AddAttribute(206, "ChildContent", (RenderFragment)(__builder2 =>
                    {
                        __builder2.OpenComponent<SxTypography>(207);
                        __builder2.AddComponentParameter(208, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                        __builder2.AddComponentParameter(209, "Class", ("sx-admin-text-muted"));
                        __builder2.AddAttribute(210, "ChildContent", (RenderFragment)(__builder3 =>
                        {
                            __builder3.AddContent(211, L["Admin.DataBrowser.Field"]);
                        }));
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(212, "\n                                            ");
                        __builder2.OpenComponent<SxSelect<string>>(213);
                        // StructuredField is passed as Value even when it names no filterable
                        // field. GetSelectedFilterField decides whether the key resolves, and that
                        // result enables or disables the operator and value inputs.
                        __builder2.AddComponentParameter(214, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StructuredField));
                        __builder2.AddComponentParameter(215, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnStructuredFieldChanged)));
                        __builder2.AddComponentParameter(216, "Placeholder", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.SelectField"]));
                        // The options are field keys, so StructuredField stores a key and not a
                        // label.
                        __builder2.AddComponentParameter(217, "Items", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<string>?>(GetFilterableFields().Select(x => x.FieldKey)));
                        // GetQueryableFieldLabel turns a field key into display text. The sort
                        // field select uses it too, so a field reads the same in both places.
                        __builder2.AddComponentParameter(218, "LabelSelector", (Func<string, string>)(field => GetQueryableFieldLabel(field)));
                        __builder2.CloseComponent();
                    }));
                    __builder.CloseComponent();
                    __builder.OpenComponent<SxStack>(219);
                    __builder.AddComponentParameter(220, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                    __builder.AddComponentParameter(221, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                    __builder.AddAttribute(222, "ChildContent", (RenderFragment)(__builder2 =>
                    {
                        __builder2.OpenComponent<SxTypography>(223);
                        __builder2.AddComponentParameter(224, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                        __builder2.AddComponentParameter(225, "Class", ("sx-admin-text-muted"));
                        __builder2.AddAttribute(226, "ChildContent", (RenderFragment)(__builder3 =>
                        {
                            __builder3.AddContent(227, L["Admin.DataBrowser.Operator"]);
                        }));
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(228, "\n                                            ");
                        __builder2.OpenComponent<SxSelect<string>>(229);
                        __builder2.AddComponentParameter(230, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StructuredOperator));
                        __builder2.AddComponentParameter(231, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnStructuredOperatorChanged)));
                        __builder2.AddComponentParameter(232, "Placeholder", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.SelectOperator"]));
                        // The operator and value inputs stay disabled until the chosen field
                        // resolves through GetSelectedFilterField. A key that does not match any
                        // filterable field also leaves them disabled.
                        __builder2.AddComponentParameter(233, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(GetSelectedFilterField() is null));
                        // Operator items come from GetOperatorItems. They can depend on the
                        // selected field, so changing the field can leave StructuredOperator set
                        // to a value no longer listed.
                        __builder2.AddComponentParameter(234, "Items", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<string>?>(GetOperatorItems()));
                        __builder2.AddComponentParameter(235, "LabelSelector", (Func<string, string>)(op => GetOperatorLabel(op)));
                        __builder2.CloseComponent();
                    }));
                    __builder.CloseComponent();
                    __builder.OpenComponent<SxStack>(236);
                    __builder.AddComponentParameter(237, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                    __builder.AddComponentParameter(238, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                    __builder.AddAttribute(239, "ChildContent", (RenderFragment)(__builder2 =>
                    {
                        __builder2.OpenComponent<SxTypography>(240);
                        __builder2.AddComponentParameter(241, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                        __builder2.AddComponentParameter(242, "Class", ("sx-admin-text-muted"));
                        __builder2.AddAttribute(243, "ChildContent", (RenderFragment)(__builder3 =>
                        {
                            __builder3.AddContent(244, L["Admin.DataBrowser.Value"]);
                        }));
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(245, "\n                                            ");
                        __builder2.OpenComponent<SxInput>(246);
                        // StructuredValue is plain text whatever the field's type. No conversion
                        // or validation happens in this markup, so OnStructuredValueChanged
                        // receives the raw string.
                        __builder2.AddComponentParameter(247, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StructuredValue));
                        __builder2.AddComponentParameter(248, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnStructuredValueChanged)));
                        __builder2.AddComponentParameter(249, "Placeholder", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.EnterValue"]));
                        __builder2.AddComponentParameter(250, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(GetSelectedFilterField() is null));
                        __builder2.CloseComponent();
                    }));
                    __builder.CloseComponent();
                }
                // Sort controls are hidden when no field can be sorted, so SortField is never set
                // from this page for such a table.
                if (GetSortableFields().Count > 0)
                {
                    // The sort field and direction pair is emitted only as a whole, so a table
                    // with no sortable fields shows neither control.
                    __builder.OpenComponent<SxStack>(251);
                    __builder.AddComponentParameter(252, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                    __builder.AddComponentParameter(253, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                    __builder.AddAttribute(254, "ChildContent", (RenderFragment)(__builder2 =>
                    {
                        __builder2.OpenComponent<SxTypography>(255);
                        __builder2.AddComponentParameter(256, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                        __builder2.AddComponentParameter(257, "Class", ("sx-admin-text-muted"));
                        __builder2.AddAttribute(258, "ChildContent", (RenderFragment)(__builder3 =>
                        {
                            __builder3.AddContent(259, L["Admin.DataBrowser.SortBy"]);
                        }));
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(260, "\n                                            ");
                        __builder2.OpenComponent<SxSelect<string>>(261);
                        // SortField holds a field key from GetSortableFields and is shown through
                        // the same label function as the structured filter field.
                        __builder2.AddComponentParameter(262, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(SortField));
                        __builder2.AddComponentParameter(263, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnSortFieldChanged)));
                        __builder2.AddComponentParameter(264, "Placeholder", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.SelectSortField"]));
                        __builder2.AddComponentParameter(265, "Items", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<string>?>(GetSortableFields().Select(x => x.FieldKey)));
                        __builder2.AddComponentParameter(266, "LabelSelector", (Func<string, string>)(field => GetQueryableFieldLabel(field)));
                        __builder2.CloseComponent();
                    }));
                    __builder.CloseComponent();
                    __builder.OpenComponent<SxStack>(267);
                    __builder.AddComponentParameter(268, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                    __builder.AddComponentParameter(269, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                    __builder.AddAttribute(270, "ChildContent", (RenderFragment)(__builder2 =>
                    {
                        __builder2.OpenComponent<SxTypography>(271);
                        __builder2.AddComponentParameter(272, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                        __builder2.AddComponentParameter(273, "Class", ("sx-admin-text-muted"));
                        __builder2.AddAttribute(274, "ChildContent", (RenderFragment)(__builder3 =>
                        {
                            __builder3.AddContent(275, L["Admin.DataBrowser.SortDirection"]);
                        }));
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(276, "\n                                            ");
                        __builder2.OpenComponent<SxSelect<string>>(277);
                        // SortDescending is a bool, but the select works with strings. True maps
                        // to "desc" and false to "asc", and OnSortDirectionChanged receives one of
                        // those two strings.
                        __builder2.AddComponentParameter(278, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(SortDescending ? "desc" : "asc"));
                        __builder2.AddComponentParameter(279, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnSortDirectionChanged)));
                        // Direction has no meaning without a sort field, so it is disabled until
                        // SortField is non-blank.
                        __builder2.AddComponentParameter(280, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(string.IsNullOrWhiteSpace(SortField)));
                        // The direction select always offers exactly asc and desc. These are the
                        // only two strings the Value mapping above can produce, so the current
                        // value is always one of the options.
                        __builder2.AddComponentParameter(281, "Items", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<string>?>(new[] { "asc", "desc" }));
                        // Any value other than "desc" is labelled Ascending.
                        __builder2.AddComponentParameter(282, "LabelSelector", (Func<string, string>)(value => value == "desc" ? L["Admin.DataBrowser.Descending"] : L["Admin.DataBrowser.Ascending"]));
                        __builder2.CloseComponent();
                    }));
                    __builder.CloseComponent();
                }
                // The deleted-rows block is emitted for every table, whatever its filterable or
                // sortable fields.
                __builder.OpenComponent<SxStack>(283);
                __builder.AddComponentParameter(284, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                __builder.AddComponentParameter(285, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                __builder.AddAttribute(286, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<SxTypography>(287);
                    __builder2.AddComponentParameter(288, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                    __builder2.AddComponentParameter(289, "Class", ("sx-admin-text-muted"));
                    __builder2.AddAttribute(290, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.AddContent(291, L["Admin.DataBrowser.DeletedRows"]);
                    }));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(292, "\n                                        ");
                    __builder2.OpenElement(293, "div");
                    __builder2.AddAttribute(294, "class", "sx-admin-data-checkbox-row");
                    __builder2.AddAttribute(295, "brinorex-blazor");
                    __builder2.OpenComponent<SxCheckbox>(296);
                    // IncludeDeleted is bound one way, and OnIncludeDeletedChanged receives the
                    // new bool. The checked state passed on the next render comes from
                    // IncludeDeleted, not from the click itself.
                    __builder2.AddComponentParameter(297, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(IncludeDeleted));
                    __builder2.AddComponentParameter(298, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, OnIncludeDeletedChanged)));
                    __builder2.AddComponentParameter(299, "Label", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.IncludeDeleted"]));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }));
                __builder.CloseComponent();
                __builder.AddMarkupContent(300, "\n\n                                    ");
                __builder.OpenComponent<SxStack>(301);
                __builder.AddComponentParameter(302, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                __builder.AddComponentParameter(303, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                __builder.AddAttribute(304, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<SxTypography>(305);
                    __builder2.AddComponentParameter(306, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                    __builder2.AddComponentParameter(307, "Class", ("sx-admin-text-muted"));
                    __builder2.AddAttribute(308, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        // A non-breaking space label gives this column the same height as the
                        // labelled fields, so the buttons line up with the inputs next to them.
                        __builder3.AddContent(309, "\u00A0");
                    }));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(310, "\n                                        ");
                    __builder2.OpenComponent<SxStack>(311);
                    __builder2.AddComponentParameter(312, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Horizontal));
                    __builder2.AddComponentParameter(313, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                    __builder2.AddAttribute(314, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.OpenComponent<SxButton>(315);
                        __builder3.AddComponentParameter(316, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ButtonAppearance.Accent));
                        // OnSearch carries no arguments. The button passes no criteria of its own;
                        // the inputs above hand their values over only through their own handlers.
                        __builder3.AddComponentParameter(317, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnSearch.InvokeAsync())));
                        // Search needs both a namespace and a table. This uses IsNullOrEmpty,
                        // while other checks on SelectedTable use IsNullOrWhiteSpace.
                        __builder3.AddComponentParameter(318, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(string.IsNullOrEmpty(SelectedNamespace) || string.IsNullOrEmpty(SelectedTable)));
                        __builder3.AddAttribute(319, "ChildContent", (RenderFragment)(__builder4 =>
                        {
                            __builder4.OpenComponent<SxIcon>(320);
                            __builder4.AddComponentParameter(321, "Name", ("magnifying-glass"));
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(322, "\n                                                ");
                            __builder4.AddContent(323, L["Admin.DataBrowser.Search"]);
                        }));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(324, "\n                                            ");
                        __builder3.OpenComponent<SxButton>(325);
                        __builder3.AddComponentParameter(326, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ButtonAppearance.Outline));
                        // OnExport also carries no arguments. Exporting is only read here, both
                        // for the disabled state and for the ring, and this markup never sets it.
                        __builder3.AddComponentParameter(327, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnExport.InvokeAsync())));
                        // Export is also disabled while Exporting is true, so a second export
                        // cannot start before the first one finishes.
                        __builder3.AddComponentParameter(328, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(string.IsNullOrEmpty(SelectedNamespace) || string.IsNullOrEmpty(SelectedTable) || Exporting));
                        __builder3.AddAttribute(329, "ChildContent", (RenderFragment)(__builder4 =>
                        {
                            // During an export the progress ring takes the icon's place, so the
                            // button keeps roughly the same width.
                            if (Exporting)
                            {
                                // The ring and the icon use different sequence numbers, 330 and
                                // 332. When Exporting changes, the renderer removes one component
                                // and adds the other instead of updating its parameters.
                                __builder4.OpenComponent<SxProgressRing>(330);
                                __builder4.AddComponentParameter(331, "Size", ("ControlSize.Small"));
                                __builder4.CloseComponent();
                            }
                            else
                            {
                                __builder4.OpenComponent<SxIcon>(332);
                                __builder4.AddComponentParameter(333, "Name", ("file-arrow-down"));
                                __builder4.CloseComponent();
                            }
                            // The Export text uses sequence 334 in both states, so the label is
                            // the same frame whether the ring or the icon comes before it.
                            __builder4.AddContent(334, L["Admin.DataBrowser.Export"]);
                        }));
                        __builder3.CloseComponent();
                    }));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
                // These three closes end the filter grid, the panel section and the filters
                // drawer.
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // Both conditions are needed. The drawer may still be marked open after the table
            // changes to one with no insights content.
            if (IsDrawerOpen(SxAdminDataBrowserPage.DrawerKind.Insights) && HasInsightsContent())
            {
                // The insights drawer follows the same shape as the filters drawer: a drawer div
                // with a panel section inside. It holds up to two blocks, the table details and
                // the users list, and each has its own condition.
                __builder.OpenElement(335, "div");
                __builder.AddAttribute(336, "class", "sx-admin-data-drawer sx-admin-data-drawer--insights");
                __builder.AddAttribute(337, "brinorex-blazor");
                __builder.OpenElement(338, "div");
                __builder.AddAttribute(339, "class", "sx-admin-data-panel-section");
                __builder.AddAttribute(340, "brinorex-blazor");
                // The details block reads SelectedTableInfo members directly, so it is rendered
                // only when the info object is present.
                if (!string.IsNullOrEmpty(SelectedTable) && SelectedTableInfo != null)
                {
                    // The details stack holds, in order: a header row, the description, the
                    // summary tiles, optional field tags, an optional schema hint and the optional
                    // table definition facts.
                    __builder.OpenComponent<SxStack>(341);
                    __builder.AddComponentParameter(342, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                    __builder.AddComponentParameter(343, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Medium));
                    __builder.AddAttribute(344, "ChildContent", (RenderFragment)(__builder2 =>
                    {
                        // The header row places the title and path first, then an SxSpacer, then
                        // the merge strategy badge and, for soft-delete tables, the soft-delete
                        // badge.
                        __builder2.OpenComponent<SxStack>(345);
                        __builder2.AddComponentParameter(346, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Horizontal));
                        __builder2.AddComponentParameter(347, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Medium));
                        __builder2.AddComponentParameter(348, "VerticalAlignment", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(VerticalAlignment.Center));
                        __builder2.AddAttribute(349, "ChildContent", (RenderFragment)(__builder3 =>
                        {
                            __builder3.OpenElement(350, "div");
                            __builder3.AddAttribute(351, "brinorex-blazor");
                            __builder3.OpenComponent<SxTypography>(352);
                            __builder3.AddComponentParameter(353, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.BodyStrong));
                            __builder3.AddAttribute(354, "ChildContent", (RenderFragment)(__builder4 =>
                            {
                                // GetSelectedTableTitle supplies the heading. The caption under it
                                // shows the raw namespace and table names.
                                __builder4.AddContent(355, GetSelectedTableTitle());
                            }));
                            __builder3.CloseComponent();
                            __builder3.AddMarkupContent(356, "\n                                                ");
                            __builder3.OpenComponent<SxTypography>(357);
                            __builder3.AddComponentParameter(358, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                            __builder3.AddComponentParameter(359, "Class", ("sx-admin-text-muted"));
                            __builder3.AddAttribute(360, "ChildContent", (RenderFragment)(__builder4 =>
                            {
                                // The caption reads namespace / table. For example, it shows app /
                                // orders when SelectedNamespace is app and TableName is orders.
                                __builder4.AddContent(361, SelectedNamespace);
                                __builder4.AddContent(362, " / ");
                                // The table part comes from SelectedTableInfo.TableName rather
                                // than SelectedTable, so the path shows the name carried by the
                                // info object.
                                __builder4.AddContent(363, SelectedTableInfo.TableName);
                                // The physical table part, with its bullet separator, is added
                                // only when a label exists. Otherwise the path ends at the table
                                // name.
                                if (!string.IsNullOrWhiteSpace(GetPhysicalTableLabel()))
                                {
                                    __builder4.OpenElement(364, "span");
                                    __builder4.AddAttribute(365, "brinorex-blazor");
                                    __builder4.AddMarkupContent(366, " • ");
                                    // GetPhysicalTableLabel is called once for the check and again
                                    // here for the text, so it should return the same value both
                                    // times within a render.
                                    __builder4.AddContent(367, GetPhysicalTableLabel());
                                    __builder4.CloseElement();
                                }
                            }));
                            __builder3.CloseComponent();
                            __builder3.CloseElement();
                            __builder3.AddMarkupContent(368, "\n                                            ");
                            __builder3.OpenComponent<SxSpacer>(369);
                            __builder3.CloseComponent();
                            __builder3.AddMarkupContent(370, "\n                                            ");
                            __builder3.OpenComponent<SxBadge>(371);
                            __builder3.AddComponentParameter(372, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(BadgeAppearance.Lightweight));
                            __builder3.AddAttribute(373, "ChildContent", (RenderFragment)(__builder4 =>
                            {
                                // MergeStrategy is shown as stored, with no label lookup.
                                // HistoryMode further down, by contrast, goes through
                                // GetHistoryModeLabel.
                                __builder4.AddContent(374, SelectedTableInfo.MergeStrategy);
                            }));
                            __builder3.CloseComponent();
                            // The soft-delete badge appears only for tables that keep deleted
                            // rows.
                            if (SelectedTableInfo.SoftDelete)
                            {
                                __builder3.OpenComponent<SxBadge>(375);
                                __builder3.AddComponentParameter(376, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(BadgeAppearance.Informational));
                                __builder3.AddAttribute(377, "ChildContent", (RenderFragment)(__builder4 =>
                                {
                                    __builder4.AddContent(378, L["Admin.DataBrowser.SoftDelete"]);
                                }));
                                __builder3.CloseComponent();
                            }
                        }));
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(379, "\n\n                                        ");
                        __builder2.OpenComponent<SxTypography>(380);
                        __builder2.AddComponentParameter(381, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Body));
                        __builder2.AddComponentParameter(382, "Class", ("sx-admin-data-description"));
                        __builder2.AddAttribute(383, "ChildContent", (RenderFragment)(__builder3 =>
                        {
                            // The description has no blank check, so this typography element is
                            // present even when GetSelectedTableDescription returns nothing.
                            __builder3.AddContent(384, GetSelectedTableDescription());
                        }));
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(385, "\n\n                                        ");
                        // The summary grid holds up to seven tiles. Total rows appears only once
                        // the grid has loaded. Users, user rows, app rows, last modified, clock
                        // protection and primary field are always present.
                        __builder2.OpenElement(386, "div");
                        __builder2.AddAttribute(387, "class", "sx-admin-data-summary-grid");
                        __builder2.AddAttribute(388, "brinorex-blazor");
                        // As in the toolbar, the total row count is left out until the grid has
                        // loaded.
                        if (_gridHasLoaded)
                        {
                            __builder2.OpenComponent<SxStack>(389);
                            __builder2.AddComponentParameter(390, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                            __builder2.AddComponentParameter(391, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.XSmall));
                            __builder2.AddComponentParameter(392, "Class", ("sx-admin-data-summary-item sx-admin-data-summary-item--total-rows"));
                            __builder2.AddAttribute(393, "ChildContent", (RenderFragment)(__builder3 =>
                            {
                                __builder3.OpenComponent<SxTypography>(394);
                                __builder3.AddComponentParameter(395, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                                __builder3.AddComponentParameter(396, "Class", ("sx-admin-text-muted"));
                                __builder3.AddAttribute(397, "ChildContent", (RenderFragment)(__builder4 =>
                                {
                                    __builder4.AddContent(398, L["Admin.DataBrowser.TotalRows"]);
                                }));
                                __builder3.CloseComponent();
                                __builder3.AddMarkupContent(399, "\n                                                    ");
                                __builder3.OpenComponent<SxTypography>(400);
                                __builder3.AddComponentParameter(401, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.BodyStrong));
                                __builder3.AddAttribute(402, "ChildContent", (RenderFragment)(__builder4 =>
                                {
                                    // Here the total is a bare number, while the toolbar passes
                                    // the same _gridTotalCount into the TotalRowsInline text.
                                    __builder4.AddContent(403, _gridTotalCount);
                                }));
                                __builder3.CloseComponent();
                            }));
                            __builder2.CloseComponent();
                        }
                        __builder2.OpenComponent<SxStack>(404);
                        __builder2.AddComponentParameter(405, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                        __builder2.AddComponentParameter(406, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.XSmall));
                        __builder2.AddAttribute(407, "ChildContent", (RenderFragment)(__builder3 =>
                        {
                            __builder3.OpenComponent<SxTypography>(408);
                            __builder3.AddComponentParameter(409, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                            __builder3.AddComponentParameter(410, "Class", ("sx-admin-text-muted"));
                            __builder3.AddAttribute(411, "ChildContent", (RenderFragment)(__builder4 =>
                            {
                                __builder4.AddContent(412, L["Admin.DataBrowser.Users"]);
                            }));
                            __builder3.CloseComponent();
                            __builder3.AddMarkupContent(413, "\n                                                ");
                            __builder3.OpenComponent<SxTypography>(414);
                            __builder3.AddComponentParameter(415, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.BodyStrong));
                            __builder3.AddAttribute(416, "ChildContent", (RenderFragment)(__builder4 =>
                            {
                                // UserCount, UserDataRows and AppDataRows are added directly as
                                // values from SelectedTableInfo, with no formatting helper.
                                __builder4.AddContent(417, SelectedTableInfo.UserCount);
                            }));
                            __builder3.CloseComponent();
                        }));
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(418, "\n                                            ");
                        __builder2.OpenComponent<SxStack>(419);
                        __builder2.AddComponentParameter(420, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                        __builder2.AddComponentParameter(421, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.XSmall));
                        __builder2.AddAttribute(422, "ChildContent", (RenderFragment)(__builder3 =>
                        {
                            __builder3.OpenComponent<SxTypography>(423);
                            __builder3.AddComponentParameter(424, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                            __builder3.AddComponentParameter(425, "Class", ("sx-admin-text-muted"));
                            __builder3.AddAttribute(426, "ChildContent", (RenderFragment)(__builder4 =>
                            {
                                __builder4.AddContent(427, L["Admin.DataBrowser.UserRows"]);
                            }));
                            __builder3.CloseComponent();
                            __builder3.AddMarkupContent(428, "\n                                                ");
                            __builder3.OpenComponent<SxTypography>(429);
                            __builder3.AddComponentParameter(430, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.BodyStrong));
                            __builder3.AddAttribute(431, "ChildContent", (RenderFragment)(__builder4 =>
                            {
                                __builder4.AddContent(432, SelectedTableInfo.UserDataRows);
                            }));
                            __builder3.CloseComponent();
                        }));
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(433, "\n                                            ");
                        __builder2.OpenComponent<SxStack>(434);
                        __builder2.AddComponentParameter(435, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                        __builder2.AddComponentParameter(436, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.XSmall));
                        __builder2.AddAttribute(437, "ChildContent", (RenderFragment)(__builder3 =>
                        {
                            __builder3.OpenComponent<SxTypography>(438);
                            __builder3.AddComponentParameter(439, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                            __builder3.AddComponentParameter(440, "Class", ("sx-admin-text-muted"));
                            __builder3.AddAttribute(441, "ChildContent", (RenderFragment)(__builder4 =>
                            {
                                __builder4.AddContent(442, L["Admin.DataBrowser.AppRows"]);
                            }));
                            __builder3.CloseComponent();
                            __builder3.AddMarkupContent(443, "\n                                                ");
                            __builder3.OpenComponent<SxTypography>(444);
                            __builder3.AddComponentParameter(445, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.BodyStrong));
                            __builder3.AddAttribute(446, "ChildContent", (RenderFragment)(__builder4 =>
                            {
                                __builder4.AddContent(447, SelectedTableInfo.AppDataRows);
                            }));
                            __builder3.CloseComponent();
                        }));
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(448, "\n                                            ");
                        __builder2.OpenComponent<SxStack>(449);
                        __builder2.AddComponentParameter(450, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                        __builder2.AddComponentParameter(451, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.XSmall));
                        __builder2.AddAttribute(452, "ChildContent", (RenderFragment)(__builder3 =>
                        {
                            __builder3.OpenComponent<SxTypography>(453);
                            __builder3.AddComponentParameter(454, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                            __builder3.AddComponentParameter(455, "Class", ("sx-admin-text-muted"));
                            __builder3.AddAttribute(456, "ChildContent", (RenderFragment)(__builder4 =>
                            {
                                __builder4.AddContent(457, L["Admin.DataBrowser.LastModified"]);
                            }));
                            __builder3.CloseComponent();
                            __builder3.AddMarkupContent(458, "\n                                                ");
                            __builder3.OpenComponent<SxTypography>(459);
                            __builder3.AddComponentParameter(460, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.BodyStrong));
                            __builder3.AddAttribute(461, "ChildContent", (RenderFragment)(__builder4 =>
                            {
                                // FormatDateTime turns LastModified into display text. The users
                                // list in this drawer uses the same helper for each user's
                                // LastModified, so both read alike.
                                __builder4.AddContent(462, FormatDateTime(SelectedTableInfo.LastModified));
                            }));
                            __builder3.CloseComponent();
                        }));
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(463, "\n                                            ");
                        __builder2.OpenComponent<SxStack>(464);
                        __builder2.AddComponentParameter(465, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                        __builder2.AddComponentParameter(466, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.XSmall));
                        __builder2.AddAttribute(467, "ChildContent", (RenderFragment)(__builder3 =>
                        {
                            __builder3.OpenComponent<SxTypography>(468);
                            __builder3.AddComponentParameter(469, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                            __builder3.AddComponentParameter(470, "Class", ("sx-admin-text-muted"));
                            __builder3.AddAttribute(471, "ChildContent", (RenderFragment)(__builder4 =>
                            {
                                __builder4.AddContent(472, L["Admin.DataBrowser.ClockProtection"]);
                            }));
                            __builder3.CloseComponent();
                            __builder3.AddMarkupContent(473, "\n                                                ");
                            __builder3.OpenComponent<SxTypography>(474);
                            __builder3.AddComponentParameter(475, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.BodyStrong));
                            __builder3.AddAttribute(476, "ChildContent", (RenderFragment)(__builder4 =>
                            {
                                // GetEnabledLabel maps the ClockProtection flag to display text
                                // instead of showing true or false.
                                __builder4.AddContent(477, GetEnabledLabel(SelectedTableInfo.ClockProtection));
                            }));
                            __builder3.CloseComponent();
                        }));
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(478, "\n                                            ");
                        __builder2.OpenComponent<SxStack>(479);
                        __builder2.AddComponentParameter(480, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                        __builder2.AddComponentParameter(481, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.XSmall));
                        __builder2.AddAttribute(482, "ChildContent", (RenderFragment)(__builder3 =>
                        {
                            __builder3.OpenComponent<SxTypography>(483);
                            __builder3.AddComponentParameter(484, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                            __builder3.AddComponentParameter(485, "Class", ("sx-admin-text-muted"));
                            __builder3.AddAttribute(486, "ChildContent", (RenderFragment)(__builder4 =>
                            {
                                __builder4.AddContent(487, L["Admin.DataBrowser.PrimaryField"]);
                            }));
                            __builder3.CloseComponent();
                            __builder3.AddMarkupContent(488, "\n                                                ");
                            __builder3.OpenComponent<SxTypography>(489);
                            __builder3.AddComponentParameter(490, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.BodyStrong));
                            __builder3.AddAttribute(491, "ChildContent", (RenderFragment)(__builder4 =>
                            {
                                // An empty or whitespace primary display field is shown as a dash,
                                // so the tile never looks blank.
                                __builder4.AddContent(492, !string.IsNullOrWhiteSpace(SelectedTableInfo.PrimaryDisplayField) ? SelectedTableInfo.PrimaryDisplayField : "—");
                            }));
                            __builder3.CloseComponent();
                        }));
                        __builder2.CloseComponent();
                        // This close ends the summary grid. The tags, schema hint and definition
                        // blocks follow as siblings inside the details stack.
                        __builder2.CloseElement();
                        // The tag block is rendered only when at least one of the three lists has
                        // entries, so no empty container is produced. SearchableFields and
                        // AdditiveFields may be null. ObservedFields is read directly and must not
                        // be null.
                        if ((SelectedTableInfo.SearchableFields?.Count > 0)
                            || (SelectedTableInfo.AdditiveFields?.Count > 0)
                            || ObservedFields.Count > 0)
                        {
                            __builder2.OpenElement(493, "div");
                            __builder2.AddAttribute(494, "class", "sx-admin-data-metadata-tags");
                            __builder2.AddAttribute(495, "brinorex-blazor");
                            // Each list gets a caption and then one badge per entry. The three
                            // lists use lightweight, informational and neutral badges, so they can
                            // be told apart inside the one tag container.
                            if (SelectedTableInfo.SearchableFields?.Count > 0)
                            {
                                __builder2.OpenComponent<SxTypography>(496);
                                __builder2.AddComponentParameter(497, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                                __builder2.AddComponentParameter(498, "Class", ("sx-admin-text-muted"));
                                __builder2.AddAttribute(499, "ChildContent", (RenderFragment)(__builder3 =>
                                {
                                    __builder3.AddContent(500, L["Admin.DataBrowser.SearchableFields"]);
                                }));
                                __builder2.CloseComponent();
                                // Badges in this loop reuse the same sequence numbers on every
                                // pass and carry no key, so between renders they are matched by
                                // position. Adding a field at the front updates the text of every
                                // badge after it, then appends one badge at the end.
                                foreach (var field in SelectedTableInfo.SearchableFields)
                                {
                                    __builder2.OpenComponent<SxBadge>(501);
                                    __builder2.AddComponentParameter(502, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(BadgeAppearance.Lightweight));
                                    __builder2.AddAttribute(503, "ChildContent", (RenderFragment)(__builder3 =>
                                    {
                                        __builder3.AddContent(504, field);
                                    }));
                                    __builder2.CloseComponent();
                                }
                            }
                            if (SelectedTableInfo.AdditiveFields?.Count > 0)
                            {
                                __builder2.OpenComponent<SxTypography>(505);
                                __builder2.AddComponentParameter(506, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                                __builder2.AddComponentParameter(507, "Class", ("sx-admin-text-muted"));
                                __builder2.AddAttribute(508, "ChildContent", (RenderFragment)(__builder3 =>
                                {
                                    __builder3.AddContent(509, L["Admin.DataBrowser.AdditiveFields"]);
                                }));
                                __builder2.CloseComponent();
                                foreach (var field in SelectedTableInfo.AdditiveFields)
                                {
                                    __builder2.OpenComponent<SxBadge>(510);
                                    __builder2.AddComponentParameter(511, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(BadgeAppearance.Informational));
                                    __builder2.AddAttribute(512, "ChildContent", (RenderFragment)(__builder3 =>
                                    {
                                        __builder3.AddContent(513, field);
                                    }));
                                    __builder2.CloseComponent();
                                }
                            }
                            if (ObservedFields.Count > 0)
                            {
                                __builder2.OpenComponent<SxTypography>(514);
                                __builder2.AddComponentParameter(515, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                                __builder2.AddComponentParameter(516, "Class", ("sx-admin-text-muted"));
                                __builder2.AddAttribute(517, "ChildContent", (RenderFragment)(__builder3 =>
                                {
                                    __builder3.AddContent(518, L["Admin.DataBrowser.ObservedFields"]);
                                }));
                                __builder2.CloseComponent();
                                // ObservedFields is a page member, not part of SelectedTableInfo.
                                // It can supply tags even when the info object lists no searchable
                                // or additive fields.
                                foreach (var field in ObservedFields)
                                {
                                    __builder2.OpenComponent<SxBadge>(519);
                                    __builder2.AddComponentParameter(520, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(BadgeAppearance.Neutral));
                                    __builder2.AddAttribute(521, "ChildContent", (RenderFragment)(__builder3 =>
                                    {
                                        __builder3.AddContent(522, field);
                                    }));
                                    __builder2.CloseComponent();
                                }
                            }
                            __builder2.CloseElement();
                        }
                        if (!string.IsNullOrWhiteSpace(SelectedTableInfo.SchemaHint))
                        {
                            __builder2.OpenComponent<SxStack>(523);
                            __builder2.AddComponentParameter(524, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                            __builder2.AddComponentParameter(525, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.XSmall));
                            __builder2.AddAttribute(526, "ChildContent", (RenderFragment)(__builder3 =>
                            {
                                __builder3.OpenComponent<SxTypography>(527);
                                __builder3.AddComponentParameter(528, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                                __builder3.AddComponentParameter(529, "Class", ("sx-admin-text-muted"));
                                __builder3.AddAttribute(530, "ChildContent", (RenderFragment)(__builder4 =>
                                {
                                    __builder4.AddContent(531, L["Admin.DataBrowser.SchemaHint"]);
                                }));
                                __builder3.CloseComponent();
                                __builder3.AddMarkupContent(532, "\n                                                ");
                                // The hint goes into a pre element, which keeps its line breaks
                                // and indentation as written.
                                __builder3.OpenElement(533, "pre");
                                __builder3.AddAttribute(534, "class", "sx-admin-data-json-block sx-admin-data-schema-block");
                                __builder3.AddAttribute(535, "brinorex-blazor");
                                __builder3.AddContent(536, SelectedTableInfo.SchemaHint);
                                __builder3.CloseElement();
                            }));
                            __builder2.CloseComponent();
                        }
                        // History mode and indexes come from the separate table definition. They
                        // are shown only when it is loaded, and do not depend on SelectedTableInfo
                        // having these values.
                        if (SelectedTableDefinition != null)
                        {
                            // The definition block reuses the metadata-tags container class from
                            // the field tags. It holds a history mode caption and badge, then an
                            // indexes caption and badges.
                            __builder2.OpenElement(537, "div");
                            __builder2.AddAttribute(538, "class", "sx-admin-data-metadata-tags");
                            __builder2.AddAttribute(539, "brinorex-blazor");
                            __builder2.OpenComponent<SxTypography>(540);
                            __builder2.AddComponentParameter(541, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                            __builder2.AddComponentParameter(542, "Class", ("sx-admin-text-muted"));
                            __builder2.AddAttribute(543, "ChildContent", (RenderFragment)(__builder3 =>
                            {
                                __builder3.AddContent(544, L["Admin.DataBrowser.HistoryMode"]);
                            }));
                            __builder2.CloseComponent();
                            __builder2.AddMarkupContent(545, "\n                                                ");
                            __builder2.OpenComponent<SxBadge>(546);
                            __builder2.AddComponentParameter(547, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(BadgeAppearance.Lightweight));
                            __builder2.AddAttribute(548, "ChildContent", (RenderFragment)(__builder3 =>
                            {
                                // GetHistoryModeLabel turns the definition's HistoryMode into
                                // badge text.
                                __builder3.AddContent(549, GetHistoryModeLabel(SelectedTableDefinition.HistoryMode));
                            }));
                            __builder2.CloseComponent();
                            __builder2.AddMarkupContent(550, "\n                                                ");
                            __builder2.OpenComponent<SxTypography>(551);
                            __builder2.AddComponentParameter(552, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                            __builder2.AddComponentParameter(553, "Class", ("sx-admin-text-muted"));
                            __builder2.AddAttribute(554, "ChildContent", (RenderFragment)(__builder3 =>
                            {
                                __builder3.AddContent(555, L["Admin.DataBrowser.Indexes"]);
                            }));
                            __builder2.CloseComponent();
                            // A null or empty index list shows a single "no indexes" badge instead
                            // of nothing.
                            if (SelectedTableDefinition.IndexDefinitions is { Count: > 0 } indexes)
                            {
                                foreach (var index in SelectedTableDefinition.IndexDefinitions)
                                {
                                    __builder2.OpenComponent<SxBadge>(556);
                                    __builder2.AddComponentParameter(557, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(BadgeAppearance.Informational));
                                    __builder2.AddAttribute(558, "ChildContent", (RenderFragment)(__builder3 =>
                                    {
                                        // Each index becomes one informational badge with text
                                        // from FormatIndexLabel. As with the field tags, these
                                        // badges are matched by position between renders.
                                        __builder3.AddContent(559, FormatIndexLabel(index));
                                    }));
                                    __builder2.CloseComponent();
                                }
                            }
                            else
                            {
                                __builder2.OpenComponent<SxBadge>(560);
                                __builder2.AddComponentParameter(561, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(BadgeAppearance.Neutral));
                                __builder2.AddAttribute(562, "ChildContent", (RenderFragment)(__builder3 =>
                                {
                                    __builder3.AddContent(563, L["Admin.DataBrowser.NoIndexes"]);
                                }));
                                __builder2.CloseComponent();
                            }
                            __builder2.CloseElement();
                        }
                    }));
                    __builder.CloseComponent();
                }
                // The users section needs only a selected table, so it can appear even when
                // SelectedTableInfo is null.
                if (!string.IsNullOrEmpty(SelectedTable))
                {
                    // The divider and the whitespace after it form a single markup string that
                    // separates the users section from the details above. It is added only
                    // together with the section.
                    __builder.AddMarkupContent(564, "<div class=\"sx-admin-data-panel-divider\" brinorex-blazor></div>\n                                    ");
                    __builder.OpenComponent<SxStack>(565);
                    __builder.AddComponentParameter(566, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                    __builder.AddComponentParameter(567, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Medium));
                    __builder.AddAttribute(568, "ChildContent", (RenderFragment)(__builder2 =>
                    {
                        __builder2.OpenComponent<SxStack>(569);
                        __builder2.AddComponentParameter(570, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Horizontal));
                        __builder2.AddComponentParameter(571, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                        __builder2.AddComponentParameter(572, "VerticalAlignment", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(VerticalAlignment.Center));
                        __builder2.AddAttribute(573, "ChildContent", (RenderFragment)(__builder3 =>
                        {
                            __builder3.OpenComponent<SxTypography>(574);
                            __builder3.AddComponentParameter(575, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.BodyStrong));
                            __builder3.AddAttribute(576, "ChildContent", (RenderFragment)(__builder4 =>
                            {
                                __builder4.AddContent(577, L["Admin.DataBrowser.UsersInTable"]);
                            }));
                            __builder3.CloseComponent();
                            // The count badge is shown only with at least one user. The empty case
                            // is covered by the message further down.
                            if (TableUsers?.Count > 0)
                            {
                                __builder3.OpenComponent<SxBadge>(578);
                                __builder3.AddComponentParameter(579, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(BadgeAppearance.Lightweight));
                                __builder3.AddAttribute(580, "ChildContent", (RenderFragment)(__builder4 =>
                                {
                                    // The badge text receives TableUsers.Count, the number of
                                    // entries in the list, not a row total.
                                    __builder4.AddContent(581, L["Admin.DataBrowser.UsersCountBadge", (TableUsers.Count)]);
                                }));
                                __builder3.CloseComponent();
                            }
                        }));
                        __builder2.CloseComponent();
                        // The loading state takes precedence. An earlier user list is not shown
                        // while a reload is running.
                        if (TableUsersLoading)
                        {
                            __builder2.OpenComponent<SxStack>(582);
                            __builder2.AddComponentParameter(583, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Horizontal));
                            __builder2.AddComponentParameter(584, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                            __builder2.AddComponentParameter(585, "VerticalAlignment", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(VerticalAlignment.Center));
                            __builder2.AddAttribute(586, "ChildContent", (RenderFragment)(__builder3 =>
                            {
                                __builder3.OpenComponent<SxProgressRing>(587);
                                __builder3.AddComponentParameter(588, "Size", ("ControlSize.Small"));
                                __builder3.CloseComponent();
                                __builder3.AddMarkupContent(589, "\n                                                ");
                                __builder3.OpenComponent<SxTypography>(590);
                                __builder3.AddAttribute(591, "ChildContent", (RenderFragment)(__builder4 =>
                                {
                                    __builder4.AddContent(592, L["Admin.DataBrowser.LoadingUsers"]);
                                }));
                                __builder3.CloseComponent();
                            }));
                            __builder2.CloseComponent();
                        }
                        else if (TableUsers == null || TableUsers.Count == 0)
                        {
                            __builder2.OpenComponent<SxTypography>(593);
                            __builder2.AddComponentParameter(594, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Body));
                            __builder2.AddComponentParameter(595, "Class", ("sx-admin-text-muted"));
                            __builder2.AddAttribute(596, "ChildContent", (RenderFragment)(__builder3 =>
                            {
                                __builder3.AddContent(597, L["Admin.DataBrowser.NoUsersForTable"]);
                            }));
                            __builder2.CloseComponent();
                        }
                        else
                        {
                            __builder2.OpenElement(598, "div");
                            __builder2.AddAttribute(599, "class", "sx-admin-data-user-list");
                            __builder2.AddAttribute(600, "brinorex-blazor");
                            // Users with the most rows come first. Ties are ordered by UserId, so
                            // the order stays stable between renders.
                            foreach (var user in TableUsers.OrderByDescending(x => x.RowCount).ThenBy(x => x.UserId))
                            {
                                // Each entry has a main part, with the user id button and the
                                // last-modified caption, and an actions part, with the rows badge
                                // and the filter button.
                                __builder2.OpenElement(601, "div");
                                __builder2.AddAttribute(602, "class", "sx-admin-data-user-list-item");
                                __builder2.AddAttribute(603, "brinorex-blazor");
                                __builder2.OpenElement(604, "div");
                                __builder2.AddAttribute(605, "class", "sx-admin-data-user-list-main");
                                __builder2.AddAttribute(606, "brinorex-blazor");
                                __builder2.OpenComponent<SxButton>(607);
                                __builder2.AddComponentParameter(608, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ButtonAppearance.Stealth));
                                __builder2.AddComponentParameter(609, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                                __builder2.AddComponentParameter(610, "Class", ("sx-admin-data-user-link"));
                                // Clicking the user id opens that user's summary. The separate
                                // button below filters the grid by the user instead.
                                __builder2.AddComponentParameter(611, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnNavigateToUserSummary.InvokeAsync(user.UserId))));
                                __builder2.AddAttribute(612, "ChildContent", (RenderFragment)(__builder3 =>
                                {
                                    __builder3.OpenElement(613, "span");
                                    __builder3.AddAttribute(614, "class", "sx-admin-data-user-text");
                                    __builder3.AddAttribute(615, "brinorex-blazor");
                                    // The full user id is shown here. The grid's user column shows
                                    // GetUserDisplayText instead.
                                    __builder3.AddContent(616, user.UserId);
                                    __builder3.CloseElement();
                                }));
                                __builder2.CloseComponent();
                                __builder2.AddMarkupContent(617, "\n                                                            ");
                                __builder2.OpenComponent<SxTypography>(618);
                                __builder2.AddComponentParameter(619, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                                __builder2.AddComponentParameter(620, "Class", ("sx-admin-text-muted"));
                                __builder2.AddAttribute(621, "ChildContent", (RenderFragment)(__builder3 =>
                                {
                                    __builder3.AddContent(622, FormatDateTime(user.LastModified));
                                }));
                                __builder2.CloseComponent();
                                __builder2.CloseElement();
                                __builder2.AddMarkupContent(623, "\n                                                        ");
                                __builder2.OpenElement(624, "div");
                                __builder2.AddAttribute(625, "class", "sx-admin-data-user-list-actions");
                                __builder2.AddAttribute(626, "brinorex-blazor");
                                __builder2.OpenComponent<SxBadge>(627);
                                __builder2.AddComponentParameter(628, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(BadgeAppearance.Lightweight));
                                __builder2.AddAttribute(629, "ChildContent", (RenderFragment)(__builder3 =>
                                {
                                    // The rows badge receives the user's RowCount, the same value
                                    // the list is sorted by.
                                    __builder3.AddContent(630, L["Admin.DataBrowser.RowsBadge", (user.RowCount)]);
                                }));
                                __builder2.CloseComponent();
                                __builder2.AddMarkupContent(631, "\n                                                            ");
                                __builder2.OpenComponent<SxButton>(632);
                                __builder2.AddComponentParameter(633, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ButtonAppearance.Outline));
                                __builder2.AddComponentParameter(634, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                                // This button passes the same UserId string as the summary link
                                // above. It raises OnFilterByUser, the same callback the grid's
                                // user menu uses.
                                __builder2.AddComponentParameter(635, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnFilterByUser.InvokeAsync(user.UserId))));
                                __builder2.AddAttribute(636, "ChildContent", (RenderFragment)(__builder3 =>
                                {
                                    __builder3.AddContent(637, L["Admin.DataBrowser.FilterByUser"]);
                                }));
                                __builder2.CloseComponent();
                                __builder2.CloseElement();
                                __builder2.CloseElement();
                            }
                            __builder2.CloseElement();
                        }
                    }));
                    __builder.CloseComponent();
                }
                // These closes end the panel section and the insights drawer.
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // The grid stage is emitted in every non-loading render, so its container exists
            // whether the grid or the placeholder card is shown inside it.
            __builder.OpenElement(638, "div");
            __builder.AddAttribute(639, "class", "sx-admin-data-grid-stage");
            __builder.AddAttribute(640, "brinorex-blazor");
            // Without a table there is nothing to query, so a placeholder card replaces the grid
            // and no grid component exists.
            if (string.IsNullOrWhiteSpace(SelectedTable))
            {
                // The placeholder card uses sequence 641 and the grid card uses 661. Choosing or
                // clearing a table therefore swaps the whole card, and a table chosen after none
                // always gets a new grid component.
                __builder.OpenComponent<SxCard>(641);
                __builder.AddComponentParameter(642, "Flat", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
                __builder.AddComponentParameter(643, "NoPadding", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
                __builder.AddComponentParameter(644, "Class", ("sx-admin-data-grid-card"));
                __builder.AddAttribute(645, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<SxStack>(646);
                    __builder2.AddComponentParameter(647, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                    __builder2.AddComponentParameter(648, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Medium));
                    __builder2.AddComponentParameter(649, "HorizontalAlignment", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(HorizontalAlignment.Center));
                    __builder2.AddComponentParameter(650, "Class", ("sx-admin-data-stage-state"));
                    __builder2.AddAttribute(651, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.OpenComponent<SxIcon>(652);
                        __builder3.AddComponentParameter(653, "Name", ("table-list"));
                        // The icon's size and colour are set inline, the colour through a CSS
                        // custom property.
                        __builder3.AddComponentParameter(654, "Style", ("font-size: 2.5rem; color: var(--sx-color-neutral-foreground-3);"));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(655, "\n                                        ");
                        __builder3.OpenComponent<SxTypography>(656);
                        __builder3.AddComponentParameter(657, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Body));
                        __builder3.AddComponentParameter(658, "Class", ("sx-admin-text-muted"));
                        __builder3.AddAttribute(659, "ChildContent", (RenderFragment)(__builder4 =>
                        {
                            __builder4.AddContent(660, L["Admin.DataBrowser.ToolbarPlaceholder"]);
                        }));
                        __builder3.CloseComponent();
                    }));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
            }
            else
            {
                __builder.OpenComponent<SxCard>(661);
                __builder.AddComponentParameter(662, "Flat", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
                __builder.AddComponentParameter(663, "NoPadding", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
                __builder.AddComponentParameter(664, "Class", ("sx-admin-data-grid-card"));
                __builder.AddAttribute(665, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenElement(666, "div");
                    __builder2.AddAttribute(667, "class", "sx-admin-data-grid-wrapper");
                    __builder2.AddAttribute(668, "brinorex-blazor");
                    // The grid is typed on DataRow. Its columns are declared in ChildContent in
                    // this order: row id, user when shown, one per DisplayColumns entry,
                    // timestamp, server timestamp when shown, source and actions.
                    __builder2.OpenComponent<SxDataGrid<DataRow>>(669);
                    __builder2.AddComponentParameter(670, "Class", ("sx-admin-data-grid"));
                    // Exactly one of Items and ItemsProvider is non-null. Without a provider the
                    // grid pages the in-memory DataRows, and a null DataRows becomes an empty
                    // list. With a provider, Items is null and each page is fetched through
                    // ProvideGridItemsAsync.
                    __builder2.AddComponentParameter(671, "Items", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.IQueryable<BrinoRex.Identity.Admin.Models.DataRow>?>(GridItemsProvider is null
                                        ? (DataRows ?? Array.Empty<DataRow>()).AsQueryable()
                                        : null));
                    // GridItemsProvider itself is not handed to the grid. A new lambda that calls
                    // ProvideGridItemsAsync is created on every render, so each page request goes
                    // through that page method.
                    __builder2.AddComponentParameter(672, "ItemsProvider", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck((GridItemsProvider != null
                                        ? (SxGridItemsProvider<DataRow>)((request) => ProvideGridItemsAsync(request))
                                        : null)));
                    // RowId is the identity used to match rows across renders, so rows are
                    // expected to have distinct, non-null RowIds.
                    __builder2.AddComponentParameter(673, "ItemKey", (Func<DataRow, object>)(row => row.RowId));
                    // VirtualizeGrid turns virtualization on or off. OverscanCount is passed in
                    // both cases.
                    __builder2.AddComponentParameter(674, "Virtualize", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(VirtualizeGrid));
                    // Eight extra rows are rendered beyond the visible area when virtualization is
                    // on, which softens gaps while scrolling.
                    __builder2.AddComponentParameter(675, "OverscanCount", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(8));
                    // Hover, striping, small rows and resizable columns are the same for every
                    // table.
                    __builder2.AddComponentParameter(676, "ShowHover", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
                    __builder2.AddComponentParameter(677, "Striped", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
                    __builder2.AddComponentParameter(678, "RowSize", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(DataGridRowSize.Small));
                    __builder2.AddComponentParameter(679, "ResizableColumns", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
                    __builder2.AddComponentParameter(680, "Sizing", ("DataGridSizing.FillContainer"));
                    // GridLoadingContent and GridEmptyContent are page fragments that this markup
                    // only passes through.
                    __builder2.AddComponentParameter(681, "LoadingContent", (object)GridLoadingContent);
                    __builder2.AddComponentParameter(682, "EmptyContent", (object)GridEmptyContent);
                    // RowClass is called per row and returns either one class name or null. Only
                    // whether DeletedTs has a value matters, not the time it holds.
                    __builder2.AddComponentParameter(683, "RowClass", (Func<DataRow, string?>)(item =>
                     {
                         // Rows with a deletion timestamp get the deleted style. All other rows
                         // get no extra class.
                         if (!item.DeletedTs.HasValue)
                             return null;
                         return "sx-admin-data-row-deleted";
                     }));
                    __builder2.AddAttribute(684, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        // The row id column is always first. It has a fixed 7.25rem width and the
                        // same id class on header and cells.
                        __builder3.OpenComponent<SxTemplateColumn<DataRow>>(685);
                        __builder3.AddComponentParameter(686, "Title", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.RowId"]));
                        __builder3.AddComponentParameter(687, "Width", ("7.25rem"));
                        __builder3.AddComponentParameter(688, "HeaderClass", ("sx-admin-data-grid-column-id"));
                        __builder3.AddComponentParameter(689, "CellClass", ("sx-admin-data-grid-column-id"));
                        // The column-level tooltip and the div's title both carry the full RowId,
                        // while the button inside shows the shortened form.
                        __builder3.AddComponentParameter(690, "CellTooltip", (Func<DataRow, string?>)(item => item.RowId));
                        __builder3.AddAttribute(691, "ChildContent", (RenderFragment<DataRow>)(context => (__builder4 =>
                        {
                            __builder4.OpenElement(692, "div");
                            __builder4.AddAttribute(693, "class", "sx-admin-data-id-cell");
                            __builder4.AddAttribute(694, "title", (context.RowId));
                            __builder4.AddAttribute(695, "brinorex-blazor");
                            // The id cell is a menu button. Trigger renders the shortened id as
                            // the button, and ChildContent supplies the single Copy item.
                            __builder4.OpenComponent<SxMenuButton>(696);
                            __builder4.AddComponentParameter(697, "Class", ("sx-admin-data-id-menu-trigger"));
                            __builder4.AddComponentParameter(698, "Alignment", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(MenuAlignment.End));
                            __builder4.AddAttribute(699, "Trigger", (RenderFragment)(__builder5 =>
                            {
                                __builder5.OpenComponent<SxButton>(700);
                                __builder5.AddComponentParameter(701, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ButtonAppearance.Stealth));
                                __builder5.AddComponentParameter(702, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                                __builder5.AddComponentParameter(703, "Class", ("sx-admin-data-id-trigger-button"));
                                __builder5.AddComponentParameter(704, "AriaLabel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.CopyId"]));
                                __builder5.AddAttribute(705, "ChildContent", (RenderFragment)(__builder6 =>
                                {
                                    __builder6.OpenElement(706, "span");
                                    __builder6.AddAttribute(707, "class", "sx-admin-data-grid-text sx-admin-data-grid-text--mono sx-admin-data-grid-text--id");
                                    __builder6.AddAttribute(708, "brinorex-blazor");
                                    // The cell shows a shortened id. The full value stays in the
                                    // title tooltip and is what Copy sends.
                                    __builder6.AddContent(709, AbbreviateIdentifier(context.RowId));
                                    __builder6.CloseElement();
                                }));
                                __builder5.CloseComponent();
                            }));
                            __builder4.AddAttribute(710, "ChildContent", (RenderFragment)(__builder5 =>
                            {
                                __builder5.OpenComponent<SxMenuItem>(711);
                                __builder5.AddComponentParameter(712, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.CopyId"]));
                                __builder5.AddComponentParameter(713, "Icon", ("copy"));
                                __builder5.AddComponentParameter(714, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => OnCopyValue.InvokeAsync(context.RowId))));
                                __builder5.CloseComponent();
                            }));
                            __builder4.CloseComponent();
                            __builder4.CloseElement();
                        })));
                        __builder3.CloseComponent();
                        // The user column is shown only for user-scoped tables, and only when no
                        // single user is filtered. With a filter, every row would show the same
                        // user.
                        if (IsUserScopedTable() && string.IsNullOrWhiteSpace(UserIdFilter))
                        {
                            __builder3.OpenComponent<SxTemplateColumn<DataRow>>(715);
                            __builder3.AddComponentParameter(716, "Title", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.UserId"]));
                            __builder3.AddComponentParameter(717, "Width", ("12rem"));
                            __builder3.AddComponentParameter(718, "HeaderClass", ("sx-admin-data-grid-column-id"));
                            __builder3.AddComponentParameter(719, "CellClass", ("sx-admin-data-grid-column-id"));
                            __builder3.AddComponentParameter(720, "CellTooltip", ((Func<DataRow, string?>)(item => item.UserId)));
                            __builder3.AddAttribute(721, "ChildContent", ((RenderFragment<DataRow>)(context => (__builder4 =>
                            {
                                // Rows without a user id show a dash and no menu, so Copy, Filter
                                // and View are never called with a blank id.
                                if (!string.IsNullOrWhiteSpace(context.UserId))
                                {
                                    __builder4.OpenElement(722, "div");
                                    __builder4.AddAttribute(723, "class", "sx-admin-data-id-cell");
                                    // GetUserCellTooltip is called twice per cell, for the div
                                    // title and for the button Title, so both show the same text.
                                    __builder4.AddAttribute(724, "title", (GetUserCellTooltip(context.UserId)));
                                    __builder4.AddAttribute(725, "brinorex-blazor");
                                    __builder4.OpenComponent<SxMenuButton>(726);
                                    __builder4.AddComponentParameter(727, "Class", ("sx-admin-data-id-menu-trigger"));
                                    __builder4.AddComponentParameter(728, "Alignment", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(MenuAlignment.End));
                                    __builder4.AddAttribute(729, "Trigger", (RenderFragment)(__builder5 =>
                                    {
                                        __builder5.OpenComponent<SxButton>(730);
                                        __builder5.AddComponentParameter(731, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ButtonAppearance.Stealth));
                                        __builder5.AddComponentParameter(732, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                                        __builder5.AddComponentParameter(733, "Class", ("sx-admin-data-id-trigger-button sx-admin-data-user-link"));
                                        __builder5.AddComponentParameter(734, "Title", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(GetUserCellTooltip(context.UserId)));
                                        __builder5.AddComponentParameter(735, "AriaLabel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.ViewUser"]));
                                        __builder5.AddAttribute(736, "ChildContent", (RenderFragment)(__builder6 =>
                                        {
                                            __builder6.OpenElement(737, "div");
                                            __builder6.AddAttribute(738, "class", "sx-admin-data-user-link-content");
                                            __builder6.AddAttribute(739, "brinorex-blazor");
                                            __builder6.OpenComponent<SxAvatar>(740);
                                            // GetUserAvatarName and GetUserAvatarUrl derive the
                                            // avatar's name and image source from the row's
                                            // UserId, so rows of the same user get the same avatar
                                            // inputs.
                                            __builder6.AddComponentParameter(741, "Name", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(this.GetUserAvatarName(context.UserId)));
                                            __builder6.AddComponentParameter(742, "Src", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(GetUserAvatarUrl(context.UserId)));
                                            __builder6.AddComponentParameter(743, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.XSmall));
                                            __builder6.AddComponentParameter(744, "Class", ("sx-admin-data-user-avatar"));
                                            __builder6.CloseComponent();
                                            __builder6.AddMarkupContent(745, "\n                                                                        ");
                                            __builder6.OpenElement(746, "div");
                                            __builder6.AddAttribute(747, "class", "sx-admin-data-user-text-block");
                                            __builder6.AddAttribute(748, "brinorex-blazor");
                                            __builder6.OpenElement(749, "span");
                                            // The text span's class comes from GetUserTextClass,
                                            // so the styling can vary by user id.
                                            __builder6.AddAttribute(750, "class", (GetUserTextClass(context.UserId)));
                                            __builder6.AddAttribute(751, "brinorex-blazor");
                                            // GetUserDisplayText decides what the cell shows in
                                            // place of the raw id. The menu items below still pass
                                            // the raw UserId.
                                            __builder6.AddContent(752, GetUserDisplayText(context.UserId));
                                            __builder6.CloseElement();
                                            __builder6.CloseElement();
                                            __builder6.CloseElement();
                                        }));
                                        __builder5.CloseComponent();
                                    }));
                                    __builder4.AddAttribute(753, "ChildContent", (RenderFragment)(__builder5 =>
                                    {
                                        __builder5.OpenComponent<SxMenuItem>(754);
                                        __builder5.AddComponentParameter(755, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.CopyId"]));
                                        __builder5.AddComponentParameter(756, "Icon", ("copy"));
                                        // Copy, Filter this user and View user all pass
                                        // context.UserId. Filter and View raise the same callbacks
                                        // as the users list in the insights drawer.
                                        __builder5.AddComponentParameter(757, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => OnCopyValue.InvokeAsync(context.UserId))));
                                        __builder5.CloseComponent();
                                        __builder5.AddMarkupContent(758, "\n                                                                ");
                                        __builder5.OpenComponent<SxMenuItem>(759);
                                        __builder5.AddComponentParameter(760, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.FilterThisUser"]));
                                        __builder5.AddComponentParameter(761, "Icon", ("filter"));
                                        __builder5.AddComponentParameter(762, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => OnFilterByUser.InvokeAsync(context.UserId))));
                                        __builder5.CloseComponent();
                                        __builder5.AddMarkupContent(763, "\n                                                                ");
                                        __builder5.OpenComponent<SxMenuItem>(764);
                                        __builder5.AddComponentParameter(765, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.ViewUser"]));
                                        __builder5.AddComponentParameter(766, "Icon", ("circle-user"));
                                        __builder5.AddComponentParameter(767, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => OnNavigateToUserSummary.InvokeAsync(context.UserId))));
                                        __builder5.CloseComponent();
                                    }));
                                    __builder4.CloseComponent();
                                    __builder4.CloseElement();
                                }
                                else
                                {
                                    // The dash for a missing user id is static markup in the same
                                    // mono id style, with no button or menu around it.
                                    __builder4.AddMarkupContent(768, "<span class=\"sx-admin-data-grid-text sx-admin-data-grid-text--mono sx-admin-data-grid-text--id\" brinorex-blazor>—</span>");
                                }
                            }))));
                            __builder3.CloseComponent();
                        }
                        // One template column is emitted per DisplayColumns entry, in list order.
                        // Every pass uses the same sequence numbers, so between renders the
                        // columns are matched by position. If the list changes from [a, b] to [b],
                        // the first column is updated to b and the second is removed.
                        foreach (var column in DisplayColumns)
                        {
                            // Each column's lambdas capture their own variable, so tooltip, width
                            // and cell content are bound to the column of this iteration.
                            var currentColumn = column;
                            __builder3.OpenComponent<SxTemplateColumn<DataRow>>(769);
                            __builder3.AddComponentParameter(770, "Title", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(GetTableColumnLabel(currentColumn)));
                            __builder3.AddComponentParameter(771, "CellTooltip", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck((Func<DataRow, string?>)(item => GetGridCellTooltip(item, currentColumn))));
                            // GetGridColumnWidth sets each data column's width, unlike the fixed
                            // rem widths of the other columns.
                            __builder3.AddComponentParameter(772, "Width", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(GetGridColumnWidth(currentColumn)));
                            __builder3.AddAttribute(773, "ChildContent", (RenderFragment<DataRow>)(context => (__builder4 =>
                            {
                                // The display is computed once per cell and used for the title,
                                // both class lookups and both text spans, so they stay consistent.
                                var display = BuildGridCellDisplay(context, currentColumn);
                                __builder4.OpenElement(774, "div");
                                // The container class depends on both the column and the computed
                                // display, so cells in one column can be styled differently by
                                // value.
                                __builder4.AddAttribute(775, "class", GetGridCellContainerClass(currentColumn, display));
                                __builder4.AddAttribute(776, "title", display.Tooltip);
                                __builder4.AddAttribute(777, "brinorex-blazor");
                                __builder4.OpenElement(778, "span");
                                __builder4.AddAttribute(779, "class", (GetGridCellPrimaryClass(currentColumn, display)));
                                __builder4.AddAttribute(780, "brinorex-blazor");
                                __builder4.AddContent(781, display.PrimaryText);
                                __builder4.CloseElement();
                                // The secondary line is added only when it has text, so
                                // single-line cells keep their height.
                                if (!string.IsNullOrWhiteSpace(display.SecondaryText))
                                {
                                    __builder4.OpenElement(782, "span");
                                    __builder4.AddAttribute(783, "class", "sx-admin-data-grid-text-secondary");
                                    __builder4.AddAttribute(784, "brinorex-blazor");
                                    __builder4.AddContent(785, display.SecondaryText);
                                    __builder4.CloseElement();
                                }
                                __builder4.CloseElement();
                            })));
                            __builder3.CloseComponent();
                        }
                        // The timestamp column is always present and 8.5rem wide. Its cell shows
                        // the primary text and the optional secondary text from
                        // BuildDateTimeDisplay.
                        __builder3.OpenComponent<SxTemplateColumn<DataRow>>(786);
                        __builder3.AddComponentParameter(787, "Title", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.Timestamp"]));
                        __builder3.AddComponentParameter(788, "Width", ("8.5rem"));
                        // The tooltip comes from a separate helper, so the column tooltip and the
                        // inner title may differ in format.
                        __builder3.AddComponentParameter(789, "CellTooltip", (Func<DataRow, string?>)(item => GetDateTimeTooltip(item.Ts)));
                        __builder3.AddAttribute(790, "ChildContent", (RenderFragment<DataRow>)(context => (__builder4 =>
                        {
                            // BuildDateTimeDisplay is called once per cell. Its three texts feed
                            // the div title, the primary span and the optional secondary span.
                            var display = BuildDateTimeDisplay(context.Ts);
                            __builder4.OpenElement(791, "div");
                            __builder4.AddAttribute(792, "class", "sx-admin-data-grid-text-block sx-admin-data-grid-text-block--time");
                            __builder4.AddAttribute(793, "title", display.Tooltip);
                            __builder4.AddAttribute(794, "brinorex-blazor");
                            __builder4.OpenElement(795, "span");
                            __builder4.AddAttribute(796, "class", "sx-admin-data-grid-text sx-admin-data-grid-text--compact");
                            __builder4.AddAttribute(797, "brinorex-blazor");
                            __builder4.AddContent(798, display.PrimaryText);
                            __builder4.CloseElement();
                            if (!string.IsNullOrWhiteSpace(display.SecondaryText))
                            {
                                __builder4.OpenElement(799, "span");
                                __builder4.AddAttribute(800, "class", "sx-admin-data-grid-text-secondary");
                                __builder4.AddAttribute(801, "brinorex-blazor");
                                __builder4.AddContent(802, display.SecondaryText);
                                __builder4.CloseElement();
                            }
                            __builder4.CloseElement();
                        })));
                        __builder3.CloseComponent();
                        // Server timestamps are shown only for user-scoped tables.
                        if (IsUserScopedTable())
                        {
                            __builder3.OpenComponent<SxTemplateColumn<DataRow>>(803);
                            __builder3.AddComponentParameter(804, "Title", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.ServerTimestamp"]));
                            __builder3.AddComponentParameter(805, "Width", ("8.5rem"));
                            __builder3.AddComponentParameter(806, "CellTooltip", (Func<DataRow, string?>)(item => GetDateTimeTooltip(item.ServerTs)));
                            __builder3.AddAttribute(807, "ChildContent", (RenderFragment<DataRow>)(context => (__builder4 =>
                            {
                                // This column has the same layout as the timestamp column but
                                // reads ServerTs, which may be null. What a null shows is decided
                                // by BuildDateTimeDisplay.
                                var display = BuildDateTimeDisplay(context.ServerTs);
                                __builder4.OpenElement(808, "div");
                                __builder4.AddAttribute(809, "class", "sx-admin-data-grid-text-block sx-admin-data-grid-text-block--time");
                                __builder4.AddAttribute(810, "title", display.Tooltip);
                                __builder4.AddAttribute(811, "brinorex-blazor");
                                __builder4.OpenElement(812, "span");
                                __builder4.AddAttribute(813, "class", "sx-admin-data-grid-text sx-admin-data-grid-text--compact");
                                __builder4.AddAttribute(814, "brinorex-blazor");
                                __builder4.AddContent(815, display.PrimaryText);
                                __builder4.CloseElement();
                                if (!string.IsNullOrWhiteSpace(display.SecondaryText))
                                {
                                    __builder4.OpenElement(816, "span");
                                    __builder4.AddAttribute(817, "class", "sx-admin-data-grid-text-secondary");
                                    __builder4.AddAttribute(818, "brinorex-blazor");
                                    __builder4.AddContent(819, display.SecondaryText);
                                    __builder4.CloseElement();
                                }
                                __builder4.CloseElement();
                            })));
                            __builder3.CloseComponent();
                        }
                        // The source column sets no tooltip. Its cell is a single badge, either
                        // Deleted or the row's source.
                        __builder3.OpenComponent<SxTemplateColumn<DataRow>>(820);
                        __builder3.AddComponentParameter(821, "Title", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.Source"]));
                        __builder3.AddComponentParameter(822, "Width", ("8rem"));
                        __builder3.AddAttribute(823, "ChildContent", (RenderFragment<DataRow>)(context => (__builder4 =>
                        {
                            // For deleted rows the Deleted badge replaces the source badge, so the
                            // source is not shown.
                            if (context.DeletedTs.HasValue)
                            {
                                __builder4.OpenComponent<SxBadge>(824);
                                __builder4.AddComponentParameter(825, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(BadgeAppearance.Danger));
                                __builder4.AddAttribute(826, "ChildContent", (RenderFragment)(__builder5 =>
                                {
                                    __builder5.AddContent(827, L["Admin.DataBrowser.Deleted"]);
                                }));
                                __builder4.CloseComponent();
                            }
                            else
                            {
                                __builder4.OpenComponent<SxBadge>(828);
                                // Only the source "app" gets the accent badge. Every other value,
                                // including null, gets the lightweight one.
                                __builder4.AddComponentParameter(829, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(context.Source == "app" ? BadgeAppearance.Accent : BadgeAppearance.Lightweight));
                                __builder4.AddAttribute(830, "ChildContent", (RenderFragment)(__builder5 =>
                                {
                                    // A null source is labelled as "all".
                                    __builder5.AddContent(831, GetSourceLabel(context.Source ?? "all"));
                                }));
                                __builder4.CloseComponent();
                            }
                        })));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(832, "\n\n                                        ");
                        __builder3.OpenComponent<SxTemplateColumn<DataRow>>(833);
                        __builder3.AddComponentParameter(834, "Title", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.Actions"]));
                        __builder3.AddComponentParameter(835, "Width", ("4rem"));
                        // The actions column is pinned to the end, so the view button stays
                        // reachable when other columns scroll sideways.
                        __builder3.AddComponentParameter(836, "PinEnd", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
                        __builder3.AddComponentParameter(837, "Align", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(DataGridAlign.Center));
                        __builder3.AddComponentParameter(838, "HeaderClass", ("sx-admin-data-grid-column-actions"));
                        __builder3.AddComponentParameter(839, "CellClass", ("sx-admin-data-grid-column-actions"));
                        __builder3.AddAttribute(840, "ChildContent", (RenderFragment<DataRow>)(context => (__builder4 =>
                        {
                            __builder4.OpenComponent<SxButton>(841);
                            __builder4.AddComponentParameter(842, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ButtonAppearance.Stealth));
                            __builder4.AddComponentParameter(843, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                            // The view button passes the whole DataRow to OnViewRow. The dialog at
                            // the end of this method renders whenever SelectedRow is non-null.
                            __builder4.AddComponentParameter(844, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnViewRow.InvokeAsync(context))));
                            __builder4.AddAttribute(845, "ChildContent", (RenderFragment)(__builder5 =>
                            {
                                __builder5.OpenComponent<SxIcon>(846);
                                __builder5.AddComponentParameter(847, "Name", ("eye"));
                                __builder5.CloseComponent();
                            }));
                            __builder4.CloseComponent();
                        })));
                        __builder3.CloseComponent();
                    }));
                    // The key makes the grid be recreated whenever GetGridStateKey returns a new
                    // value. That drops the grid's internal paging, scroll and loaded items,
                    // instead of reusing them for a different query.
                    __builder2.SetKey(GetGridStateKey());
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }));
                __builder.CloseComponent();
            }
            // These closes end the grid stage and the workspace. The dialog check that follows is
            // outside the Loading branch but still inside the outer div.
            __builder.CloseElement();
            __builder.CloseElement();
        }
        if (SelectedRow != null)
        {
            __builder.OpenComponent<SxDialog>(848);
            // Visible is always true. Whether the dialog exists at all is decided by the
            // SelectedRow check around it, so clearing SelectedRow removes the dialog from the
            // tree.
            __builder.AddComponentParameter(849, "Visible", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
            // The dialog does not hide itself. It asks the parent to close only when visibility
            // turns false, and stays visible until SelectedRow is cleared.
            __builder.AddComponentParameter(850, "VisibleChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, v => { if (!v) OnCloseDetail.InvokeAsync(); })));
            __builder.AddComponentParameter(851, "Title", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.RowDetail"]));
            // The dialog is fixed at 600px wide. Its body is a tab set, and its Footer is a
            // separate fragment holding the copy and close buttons.
            __builder.AddComponentParameter(852, "Width", ("600px"));
            __builder.AddAttribute(853, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<SxTabs>(854);
                __builder2.AddComponentParameter(855, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TabsAppearance.Standard));
                __builder2.AddComponentParameter(856, "ActiveTabId", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(_rowDetailTab));
                // The active tab is kept in _rowDetailTab through two-way binding, so it survives
                // re-renders while the dialog is open.
                __builder2.AddComponentParameter(857, "ActiveTabIdChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _rowDetailTab = __value, _rowDetailTab))));
                __builder2.AddAttribute(858, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    // The Data tab, with id data, is always emitted and always comes first.
                    __builder3.OpenComponent<SxTabPanel>(859);
                    __builder3.AddComponentParameter(860, "Id", ("data"));
                    __builder3.AddComponentParameter(861, "Label", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.Data"]));
                    __builder3.AddAttribute(862, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        __builder4.OpenComponent<SxStack>(863);
                        __builder4.AddComponentParameter(864, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                        __builder4.AddComponentParameter(865, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Medium));
                        __builder4.AddComponentParameter(866, "Style", ("padding: var(--sx-spacing-m);"));
                        __builder4.AddAttribute(867, "ChildContent", (RenderFragment)(__builder5 =>
                        {
                            // The detail grid holds four labelled values: row id, user id,
                            // timestamp and server timestamp. The deletion notice and the data
                            // block come after it.
                            __builder5.OpenElement(868, "div");
                            __builder5.AddAttribute(869, "class", "sx-admin-data-detail-grid");
                            __builder5.AddAttribute(870, "brinorex-blazor");
                            __builder5.OpenComponent<SxStack>(871);
                            __builder5.AddComponentParameter(872, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                            __builder5.AddComponentParameter(873, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                            __builder5.AddAttribute(874, "ChildContent", (RenderFragment)(__builder6 =>
                            {
                                __builder6.OpenComponent<SxTypography>(875);
                                __builder6.AddComponentParameter(876, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                                __builder6.AddComponentParameter(877, "Class", ("sx-admin-text-muted"));
                                __builder6.AddAttribute(878, "ChildContent", (RenderFragment)(__builder7 =>
                                {
                                    __builder7.AddContent(879, L["Admin.DataBrowser.RowId"]);
                                }));
                                __builder6.CloseComponent();
                                __builder6.AddMarkupContent(880, "\n                                    ");
                                __builder6.OpenComponent<SxTypography>(881);
                                __builder6.AddComponentParameter(882, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Code));
                                // The row id is shown in full in code style. Word-break lets a
                                // long id with no spaces wrap inside the 600px dialog.
                                __builder6.AddComponentParameter(883, "Style", ("word-break: break-all;"));
                                __builder6.AddAttribute(884, "ChildContent", (RenderFragment)(__builder7 =>
                                {
                                    __builder7.AddContent(885, SelectedRow.RowId);
                                }));
                                __builder6.CloseComponent();
                            }));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(886, "\n                                ");
                            __builder5.OpenComponent<SxStack>(887);
                            __builder5.AddComponentParameter(888, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                            __builder5.AddComponentParameter(889, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                            __builder5.AddAttribute(890, "ChildContent", (RenderFragment)(__builder6 =>
                            {
                                __builder6.OpenComponent<SxTypography>(891);
                                __builder6.AddComponentParameter(892, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                                __builder6.AddComponentParameter(893, "Class", ("sx-admin-text-muted"));
                                __builder6.AddAttribute(894, "ChildContent", (RenderFragment)(__builder7 =>
                                {
                                    __builder7.AddContent(895, L["Admin.DataBrowser.UserId"]);
                                }));
                                __builder6.CloseComponent();
                                __builder6.AddMarkupContent(896, "\n                                    ");
                                __builder6.OpenComponent<SxTypography>(897);
                                __builder6.AddComponentParameter(898, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Code));
                                __builder6.AddAttribute(899, "ChildContent", (RenderFragment)(__builder7 =>
                                {
                                    // A null UserId is shown as a dash, because app-level rows may
                                    // have no user.
                                    __builder7.AddContent(900, SelectedRow.UserId ?? "—");
                                }));
                                __builder6.CloseComponent();
                            }));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(901, "\n                                ");
                            __builder5.OpenComponent<SxStack>(902);
                            __builder5.AddComponentParameter(903, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                            __builder5.AddComponentParameter(904, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                            __builder5.AddAttribute(905, "ChildContent", (RenderFragment)(__builder6 =>
                            {
                                __builder6.OpenComponent<SxTypography>(906);
                                __builder6.AddComponentParameter(907, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                                __builder6.AddComponentParameter(908, "Class", ("sx-admin-text-muted"));
                                __builder6.AddAttribute(909, "ChildContent", (RenderFragment)(__builder7 =>
                                {
                                    __builder7.AddContent(910, L["Admin.DataBrowser.Timestamp"]);
                                }));
                                __builder6.CloseComponent();
                                __builder6.AddMarkupContent(911, "\n                                    ");
                                __builder6.OpenComponent<SxTypography>(912);
                                __builder6.AddComponentParameter(913, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Body));
                                __builder6.AddAttribute(914, "ChildContent", (RenderFragment)(__builder7 =>
                                {
                                    // The timestamp is formatted to the second with a 24-hour
                                    // clock. It uses the value as stored, without time-zone
                                    // conversion.
                                    __builder7.AddContent(915, SelectedRow.Ts.ToString("yyyy-MM-dd HH:mm:ss"));
                                }));
                                __builder6.CloseComponent();
                            }));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(916, "\n                                ");
                            __builder5.OpenComponent<SxStack>(917);
                            __builder5.AddComponentParameter(918, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                            __builder5.AddComponentParameter(919, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                            __builder5.AddAttribute(920, "ChildContent", (RenderFragment)(__builder6 =>
                            {
                                __builder6.OpenComponent<SxTypography>(921);
                                __builder6.AddComponentParameter(922, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                                __builder6.AddComponentParameter(923, "Class", ("sx-admin-text-muted"));
                                __builder6.AddAttribute(924, "ChildContent", (RenderFragment)(__builder7 =>
                                {
                                    __builder7.AddContent(925, L["Admin.DataBrowser.ServerTimestamp"]);
                                }));
                                __builder6.CloseComponent();
                                __builder6.AddMarkupContent(926, "\n                                    ");
                                __builder6.OpenComponent<SxTypography>(927);
                                __builder6.AddComponentParameter(928, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Body));
                                __builder6.AddAttribute(929, "ChildContent", (RenderFragment)(__builder7 =>
                                {
                                    // ServerTs is nullable and shows a dash when it is absent,
                                    // unlike Ts.
                                    __builder7.AddContent(930, SelectedRow.ServerTs?.ToString("yyyy-MM-dd HH:mm:ss") ?? "—");
                                }));
                                __builder6.CloseComponent();
                            }));
                            __builder5.CloseComponent();
                            __builder5.CloseElement();
                            // The deleted warning sits between the detail grid and the JSON block
                            // and appears only for rows with a DeletedTs.
                            if (SelectedRow.DeletedTs.HasValue)
                            {
                                __builder5.OpenComponent<SxMessageBar>(931);
                                __builder5.AddComponentParameter(932, "Intent", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(MessageIntent.Warning));
                                __builder5.AddAttribute(933, "ChildContent", (RenderFragment)(__builder6 =>
                                {
                                    __builder6.OpenComponent<SxIcon>(934);
                                    __builder6.AddComponentParameter(935, "Name", ("trash"));
                                    __builder6.CloseComponent();
                                    __builder6.AddMarkupContent(936, "\n                                    ");
                                    __builder6.AddContent(937, L["Admin.DataBrowser.Deleted"]);
                                    __builder6.AddContent(938, ": ");
                                    // .Value is read only inside the HasValue check.
                                    __builder6.AddContent(939, SelectedRow.DeletedTs.Value.ToString("yyyy-MM-dd HH:mm:ss"));
                                }));
                                __builder5.CloseComponent();
                            }
                            __builder5.OpenComponent<SxStack>(940);
                            __builder5.AddComponentParameter(941, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                            __builder5.AddComponentParameter(942, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                            __builder5.AddAttribute(943, "ChildContent", (RenderFragment)(__builder6 =>
                            {
                                __builder6.OpenComponent<SxTypography>(944);
                                __builder6.AddComponentParameter(945, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                                __builder6.AddComponentParameter(946, "Class", ("sx-admin-text-muted"));
                                __builder6.AddAttribute(947, "ChildContent", (RenderFragment)(__builder7 =>
                                {
                                    __builder7.AddContent(948, L["Admin.DataBrowser.Data"]);
                                }));
                                __builder6.CloseComponent();
                                __builder6.AddMarkupContent(949, "\n                                ");
                                __builder6.OpenElement(950, "pre");
                                __builder6.AddAttribute(951, "class", "sx-admin-data-json-block");
                                __builder6.AddAttribute(952, "brinorex-blazor");
                                // FormatJson turns DataJson into display text inside a pre
                                // element, which keeps the line breaks and indentation of its
                                // result.
                                __builder6.AddContent(953, FormatJson(SelectedRow.DataJson));
                                __builder6.CloseElement();
                            }));
                            __builder5.CloseComponent();
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    // The history tab exists only when SupportsRowHistory is true. If
                    // _rowDetailTab is still "history" from an earlier row, no panel has that id.
                    if (SupportsRowHistory())
                    {
                        __builder3.OpenComponent<SxTabPanel>(954);
                        __builder3.AddComponentParameter(955, "Id", ("history"));
                        __builder3.AddComponentParameter(956, "Label", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(L["Admin.DataBrowser.History"]));
                        __builder3.AddAttribute(957, "ChildContent", (RenderFragment)(__builder4 =>
                        {
                            __builder4.OpenComponent<SxStack>(958);
                            __builder4.AddComponentParameter(959, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                            __builder4.AddComponentParameter(960, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Medium));
                            __builder4.AddComponentParameter(961, "Style", ("padding: var(--sx-spacing-m);"));
                            __builder4.AddAttribute(962, "ChildContent", (RenderFragment)(__builder5 =>
                            {
                                // The order is loading, then error, then empty, then the list, so
                                // an earlier history list never shows under a new error or load.
                                if (RowHistoryLoading)
                                {
                                    __builder5.OpenComponent<SxStack>(963);
                                    __builder5.AddComponentParameter(964, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Horizontal));
                                    __builder5.AddComponentParameter(965, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                                    __builder5.AddComponentParameter(966, "VerticalAlignment", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(VerticalAlignment.Center));
                                    __builder5.AddAttribute(967, "ChildContent", (RenderFragment)(__builder6 =>
                                    {
                                        __builder6.OpenComponent<SxProgressRing>(968);
                                        __builder6.AddComponentParameter(969, "Size", ("ControlSize.Small"));
                                        __builder6.CloseComponent();
                                        __builder6.AddMarkupContent(970, "\n                                        ");
                                        __builder6.OpenComponent<SxTypography>(971);
                                        __builder6.AddAttribute(972, "ChildContent", (RenderFragment)(__builder7 =>
                                        {
                                            __builder7.AddContent(973, L["Admin.DataBrowser.LoadingHistory"]);
                                        }));
                                        __builder6.CloseComponent();
                                    }));
                                    __builder5.CloseComponent();
                                }
                                else if (!string.IsNullOrWhiteSpace(RowHistoryError))
                                {
                                    __builder5.OpenComponent<SxMessageBar>(974);
                                    __builder5.AddComponentParameter(975, "Intent", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(MessageIntent.Error));
                                    __builder5.AddAttribute(976, "ChildContent", (RenderFragment)(__builder6 =>
                                    {
                                        __builder6.OpenComponent<SxIcon>(977);
                                        __builder6.AddComponentParameter(978, "Name", ("circle-exclamation"));
                                        __builder6.CloseComponent();
                                        __builder6.AddMarkupContent(979, "\n                                        ");
                                        __builder6.AddContent(980, RowHistoryError);
                                    }));
                                    __builder5.CloseComponent();
                                }
                                else if (SelectedRowHistory is null || SelectedRowHistory.Count == 0)
                                {
                                    __builder5.OpenComponent<SxTypography>(981);
                                    __builder5.AddComponentParameter(982, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Body));
                                    __builder5.AddComponentParameter(983, "Class", ("sx-admin-text-muted"));
                                    __builder5.AddAttribute(984, "ChildContent", (RenderFragment)(__builder6 =>
                                    {
                                        __builder6.AddContent(985, L["Admin.DataBrowser.NoHistory"]);
                                    }));
                                    __builder5.CloseComponent();
                                }
                                else
                                {
                                    // History entries render in the order SelectedRowHistory holds
                                    // them, with no sorting here. Each entry becomes one flat
                                    // card.
                                    foreach (var historyRow in SelectedRowHistory)
                                    {
                                        __builder5.OpenComponent<SxCard>(986);
                                        __builder5.AddComponentParameter(987, "Flat", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
                                        __builder5.AddAttribute(988, "ChildContent", (RenderFragment)(__builder6 =>
                                        {
                                            __builder6.OpenComponent<SxStack>(989);
                                            __builder6.AddComponentParameter(990, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                                            __builder6.AddComponentParameter(991, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                                            __builder6.AddAttribute(992, "ChildContent", (RenderFragment)(__builder7 =>
                                            {
                                                __builder7.OpenComponent<SxStack>(993);
                                                __builder7.AddComponentParameter(994, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Horizontal));
                                                __builder7.AddComponentParameter(995, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                                                __builder7.AddComponentParameter(996, "VerticalAlignment", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(VerticalAlignment.Center));
                                                __builder7.AddAttribute(997, "ChildContent", (RenderFragment)(__builder8 =>
                                                {
                                                    __builder8.OpenComponent<SxBadge>(998);
                                                    __builder8.AddComponentParameter(999, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(BadgeAppearance.Lightweight));
                                                    __builder8.AddAttribute(1000, "ChildContent", (RenderFragment)(__builder9 =>
                                                    {
                                                        // Each card header shows the Operation badge, the
                                                        // server revision caption, a spacer and the recorded
                                                        // time.
                                                        __builder9.AddContent(1001, historyRow.Operation);
                                                    }));
                                                    __builder8.CloseComponent();
                                                    __builder8.AddMarkupContent(1002, "\n                                                        ");
                                                    __builder8.OpenComponent<SxTypography>(1003);
                                                    __builder8.AddComponentParameter(1004, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                                                    __builder8.AddComponentParameter(1005, "Class", ("sx-admin-text-muted"));
                                                    __builder8.AddAttribute(1006, "ChildContent", (RenderFragment)(__builder9 =>
                                                    {
                                                        // ServerRevision is passed as the argument of the
                                                        // ServerRevisionLabel text.
                                                        __builder9.AddContent(1007, L["Admin.DataBrowser.ServerRevisionLabel", (historyRow.ServerRevision)]);
                                                    }));
                                                    __builder8.CloseComponent();
                                                    __builder8.AddMarkupContent(1008, "\n                                                        ");
                                                    __builder8.OpenComponent<SxSpacer>(1009);
                                                    __builder8.CloseComponent();
                                                    __builder8.AddMarkupContent(1010, "\n                                                        ");
                                                    __builder8.OpenComponent<SxTypography>(1011);
                                                    __builder8.AddComponentParameter(1012, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                                                    __builder8.AddComponentParameter(1013, "Class", ("sx-admin-text-muted"));
                                                    __builder8.AddAttribute(1014, "ChildContent", (RenderFragment)(__builder9 =>
                                                    {
                                                        // The tooltip text of the date display is used here
                                                        // as the full timestamp label.
                                                        __builder9.AddContent(1015, BuildDateTimeDisplay(historyRow.RecordedAt).Tooltip);
                                                    }));
                                                    __builder8.CloseComponent();
                                                }));
                                                __builder7.CloseComponent();
                                                __builder7.AddMarkupContent(1016, "\n                                                    ");
                                                __builder7.OpenElement(1017, "div");
                                                __builder7.AddAttribute(1018, "class", "sx-admin-data-history-grid");
                                                __builder7.AddAttribute(1019, "brinorex-blazor");
                                                __builder7.OpenComponent<SxStack>(1020);
                                                __builder7.AddComponentParameter(1021, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                                                __builder7.AddComponentParameter(1022, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.XSmall));
                                                __builder7.AddAttribute(1023, "ChildContent", (RenderFragment)(__builder8 =>
                                                {
                                                    __builder8.OpenComponent<SxTypography>(1024);
                                                    __builder8.AddComponentParameter(1025, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                                                    __builder8.AddComponentParameter(1026, "Class", ("sx-admin-text-muted"));
                                                    __builder8.AddAttribute(1027, "ChildContent", (RenderFragment)(__builder9 =>
                                                    {
                                                        __builder9.AddContent(1028, L["Admin.DataBrowser.SyncVersion"]);
                                                    }));
                                                    __builder8.CloseComponent();
                                                    __builder8.AddMarkupContent(1029, "\n                                                            ");
                                                    __builder8.OpenComponent<SxTypography>(1030);
                                                    __builder8.AddComponentParameter(1031, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Code));
                                                    __builder8.AddAttribute(1032, "ChildContent", (RenderFragment)(__builder9 =>
                                                    {
                                                        // FormatSyncVersion turns SyncVersion into display
                                                        // text shown in code style.
                                                        __builder9.AddContent(1033, FormatSyncVersion(historyRow.SyncVersion));
                                                    }));
                                                    __builder8.CloseComponent();
                                                }));
                                                __builder7.CloseComponent();
                                                __builder7.AddMarkupContent(1034, "\n                                                        ");
                                                __builder7.OpenComponent<SxStack>(1035);
                                                __builder7.AddComponentParameter(1036, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Vertical));
                                                __builder7.AddComponentParameter(1037, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.XSmall));
                                                __builder7.AddAttribute(1038, "ChildContent", (RenderFragment)(__builder8 =>
                                                {
                                                    __builder8.OpenComponent<SxTypography>(1039);
                                                    __builder8.AddComponentParameter(1040, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Caption));
                                                    __builder8.AddComponentParameter(1041, "Class", ("sx-admin-text-muted"));
                                                    __builder8.AddAttribute(1042, "ChildContent", (RenderFragment)(__builder9 =>
                                                    {
                                                        __builder9.AddContent(1043, L["Admin.DataBrowser.ServerTimestamp"]);
                                                    }));
                                                    __builder8.CloseComponent();
                                                    __builder8.AddMarkupContent(1044, "\n                                                            ");
                                                    __builder8.OpenComponent<SxTypography>(1045);
                                                    __builder8.AddComponentParameter(1046, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(TypographyVariant.Body));
                                                    __builder8.AddAttribute(1047, "ChildContent", (RenderFragment)(__builder9 =>
                                                    {
                                                        // ServerTs on history rows is not nullable, so it is
                                                        // formatted directly, with the same pattern as the
                                                        // data tab.
                                                        __builder9.AddContent(1048, historyRow.ServerTs.ToString("yyyy-MM-dd HH:mm:ss"));
                                                    }));
                                                    __builder8.CloseComponent();
                                                }));
                                                __builder7.CloseComponent();
                                                __builder7.CloseElement();
                                                __builder7.AddMarkupContent(1049, "\n                                                    ");
                                                __builder7.OpenElement(1050, "pre");
                                                __builder7.AddAttribute(1051, "class", "sx-admin-data-json-block");
                                                __builder7.AddAttribute(1052, "brinorex-blazor");
                                                // Each card ends with the snapshot JSON, run through
                                                // the same FormatJson as the Data tab.
                                                __builder7.AddContent(1053, FormatJson(historyRow.SnapshotJson));
                                                __builder7.CloseElement();
                                            }));
                                            __builder6.CloseComponent();
                                        }));
                                        __builder5.CloseComponent();
                                    }
                                }
                            }));
                            __builder4.CloseComponent();
                        }));
                        __builder3.CloseComponent();
                    }
                }));
                __builder2.CloseComponent();
            }));
            // Footer is a separate fragment of the dialog holding Copy JSON, a spacer and Close,
            // in that order.
            __builder.AddAttribute(1054, "Footer", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<SxStack>(1055);
                __builder2.AddComponentParameter(1056, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(StackOrientation.Horizontal));
                __builder2.AddComponentParameter(1057, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ControlSize.Small));
                __builder2.AddAttribute(1058, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<SxButton>(1059);
                    __builder3.AddComponentParameter(1060, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ButtonAppearance.Outline));
                    // The dialog renders only while SelectedRow is non-null, so the row is present
                    // whenever this button can be clicked.
                    __builder3.AddComponentParameter(1061, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnCopyJson.InvokeAsync(SelectedRow.DataJson))));
                    __builder3.AddAttribute(1062, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        __builder4.OpenComponent<SxIcon>(1063);
                        __builder4.AddComponentParameter(1064, "Name", ("copy"));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(1065, "\n                        ");
                        __builder4.AddContent(1066, L["Admin.DataBrowser.CopyJson"]);
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(1067, "\n                    ");
                    __builder3.OpenComponent<SxSpacer>(1068);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(1069, "\n                    ");
                    __builder3.OpenComponent<SxButton>(1070);
                    __builder3.AddComponentParameter(1071, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ButtonAppearance.Accent));
                    // Close raises OnCloseDetail directly. This is the same callback that
                    // VisibleChanged raises when the dialog reports false.
                    __builder3.AddComponentParameter(1072, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnCloseDetail.InvokeAsync())));
                    __builder3.AddAttribute(1073, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        __builder4.AddContent(1074, L["Admin.DataBrowser.Close"]);
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
        __builder.CloseElement();
    }
}

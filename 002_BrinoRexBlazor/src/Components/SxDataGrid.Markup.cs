/*
 * Renders the data grid's markup as a render tree. A model host supplies the grid model. A
 * cascading value passes the shared grid context to the column definitions, which render inside a
 * hidden element. Visible output is a grid root holding an optional header row and a body. Header
 * cells are built from VisibleColumns and carry sort icons, filter toggles, column menus and
 * resize handles. The body shows exactly one of these states: loading, error, empty, virtualized
 * rows, grouped rows or plain rows, checked in that order. Every click handler routes back into
 * this component through EventCallback.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.AspNetCore.Localization;
using Microsoft.JSInterop;
using BrinoRex.AI.Abstractions;
using System.Diagnostics.CodeAnalysis;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.Blazor.Components;

public partial class SxDataGrid<TGridItem> : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The first argument of each builder call is a fixed sequence number that the renderer's diff
    /// uses to match frames between renders. Each source position must keep its own number, so a
    /// loop body reuses the same numbers on every iteration. Every Open call must be matched by a
    /// Close call in the same branch, or the tree becomes unbalanced.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Everything is wrapped in an SxModelHost that receives the Model parameter, the key from
        // EffectiveModelKey and CreateDataGridModel as a factory. Its ChildContent fragment is
        // handed a model instance, but the markup below reads this component's own members such as
        // _context, VisibleColumns and _loading.
        __builder.OpenComponent<SxModelHost<SxDataGridModel<TGridItem>>>(0);
        __builder.AddComponentParameter(1, "Model", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<SxDataGridModel<TGridItem>>(Model));
        __builder.AddComponentParameter(2, "ModelKey", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(EffectiveModelKey));
        __builder.AddComponentParameter(3, "ModelFactory", new System.Func<System.IServiceProvider, SxDataGridModel<TGridItem>>(CreateDataGridModel));
        __builder.AddAttribute(4, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<SxDataGridModel<TGridItem>>)((SxDataGridModel<TGridItem> dataGridModel) => (__builder2) => {
        // IsFixed true tells Blazor the cascaded _context will not change. Descendants therefore
        // receive it once and are not re-notified, so replacing the _context object later would
        // not reach them.
        __builder2.OpenComponent<CascadingValue<SxGridContext<TGridItem>>>(5);
        __builder2.AddComponentParameter(6, "Value", _context);
        __builder2.AddComponentParameter(7, "IsFixed", true);
        __builder2.AddAttribute(8, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
        // ChildContent is rendered inside a display:none div, so anything the caller places there
        // has no visible layout. It still takes part in rendering and can see the cascaded
        // context.
        __builder3.OpenElement(9, "div");
        __builder3.AddAttribute(10, "style", "display: none;");
        __builder3.AddAttribute(11, "brinorex-blazor");
        __builder3.AddContent(12, 
                        ChildContent
                    );
        __builder3.CloseElement();
         }));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(13, "\n\n        ");
        // This is the grid root. Its role and aria attributes describe the grid to assistive
        // technology. aria-colcount counts only visible columns.
        __builder2.OpenElement(14, "div");
        __builder2.AddAttribute(15, "id", Id);
        __builder2.AddAttribute(16, "class", GetClass());
        __builder2.AddAttribute(17, "style", GetStyle());
        __builder2.AddAttribute(18, "title", Title);
        __builder2.AddAttribute(19, "role", "grid");
        __builder2.AddAttribute(20, "aria-label", EffectiveAriaLabel);
        __builder2.AddAttribute(21, "aria-rowcount", GetAriaRowCount());
        __builder2.AddAttribute(22, "aria-colcount", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(VisibleColumns.Count));
        // AdditionalAttributes are added after the fixed attributes. In Blazor, a later attribute
        // with the same name wins, so a caller-supplied class, style or id replaces the values
        // from GetClass, GetStyle or Id.
        __builder2.AddMultipleAttributes(23, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object?>>>(AdditionalAttributes));
        __builder2.AddAttribute(24, "brinorex-blazor");
        // _gridRef is assigned when this element is rendered. It is not usable before the first
        // render has completed.
        __builder2.AddElementReferenceCapture(25, (__value) => {
_gridRef = __value;
        } );
        // The header is skipped when GenerateHeader holds the default value of its type, or when
        // no column is visible. An all-hidden grid therefore gets no empty header row.
        if (GenerateHeader != default && VisibleColumns.Count > 0)
        {
            __builder2.OpenElement(26, "div");
            __builder2.AddAttribute(27, "class", GetHeaderClass());
            __builder2.AddAttribute(28, "role", "rowgroup");
            __builder2.AddAttribute(29, "style", GetHeaderStyle());
            __builder2.AddAttribute(30, "brinorex-blazor");
            __builder2.OpenElement(31, "div");
            __builder2.AddAttribute(32, "class", "sx-datagrid-row sx-datagrid-header-row");
            __builder2.AddAttribute(33, "role", "row");
            // The header row is always row 1 for aria purposes. Body rows are not given an
            // aria-rowindex in this markup.
            __builder2.AddAttribute(34, "aria-rowindex", "1");
            __builder2.AddAttribute(35, "style", GetHeaderRowStyle());
            __builder2.AddAttribute(36, "brinorex-blazor");
            // In C#, each foreach iteration has its own column variable. The lambdas below
            // therefore capture the column of their own iteration, not the last one.
            foreach (var column in VisibleColumns)
            {
                // This branch makes the whole header cell the menu trigger. Clicking anywhere on
                // the cell toggles the column menu instead of sorting. The else branch below keeps
                // sort on the content and puts the menu behind a separate button.
                if (ShowColumnOptions)
                {
                    // The menu's open state is read and written per column.Index through
                    // GetColumnMenuIsOpen and SetColumnMenuIsOpen. When the menu closes itself,
                    // IsOpenChanged feeds the new value back into that state.
                    __builder2.OpenComponent<SxMenu>(37);
                    __builder2.AddComponentParameter(38, "IsOpen", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(GetColumnMenuIsOpen(column.Index)));
                    __builder2.AddComponentParameter(39, "IsOpenChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, value => SetColumnMenuIsOpen(column.Index, value))));
                    // This anchor id must equal the header cell id set below, or the menu cannot
                    // find its anchor. For example, with Id "orders" and column.Index 2, both are
                    // "sx-datagrid-header-orders-2".
                    __builder2.AddComponentParameter(40, "AnchorId", (string)($"sx-datagrid-header-{Id}-{column.Index}"));
                    __builder2.AddComponentParameter(41, "Placement", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.MenuPlacement>(global::BrinoRex.Blazor.Components.MenuPlacement.Auto));
                    __builder2.AddComponentParameter(42, "Alignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.MenuAlignment>(global::BrinoRex.Blazor.Components.MenuAlignment.Start));
                    __builder2.AddComponentParameter(43, "UseMenuService", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
                    __builder2.AddAttribute(44, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(45, RenderColumnMenu(column));
                    }));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(46, "\n                                ");
                    __builder2.OpenElement(47, "div");
                    __builder2.AddAttribute(48, "id", (string)($"sx-datagrid-header-{Id}-{column.Index}"));
                    __builder2.AddAttribute(49, "class", GetHeaderCellClass(column));
                    __builder2.AddAttribute(50, "role", "columnheader");
                    // aria-colindex is 1-based and the data attribute holds the raw value from
                    // GetVisibleColumnIndex. If that call returns 0, the cell gets aria-colindex 1
                    // and data-sx-datagrid-column-index 0.
                    __builder2.AddAttribute(51, "aria-colindex", (GetVisibleColumnIndex(column) + 1));
                    __builder2.AddAttribute(52, "data-sx-datagrid-column-index", GetVisibleColumnIndex(column));
                    __builder2.AddAttribute(53, "aria-sort", GetAriaSortValue(column));
                    // A pointer cursor is appended to the computed style because the whole cell is
                    // clickable in this layout.
                    __builder2.AddAttribute(54, "style", GetHeaderCellStyle(column) + "; cursor: pointer;");
                    __builder2.AddAttribute(55, "title", column.HeaderTooltip);
                    // An EventCallback created with this as receiver re-renders the grid after the
                    // handler runs. Toggling the menu state is therefore reflected immediately.
                    __builder2.AddAttribute(56, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                        () => ToggleColumnMenu(column.Index)
                                    ));
                    __builder2.AddAttribute(57, "brinorex-blazor");
                    __builder2.OpenElement(58, "div");
                    __builder2.AddAttribute(59, "class", "sx-datagrid-header-content-wrapper");
                    __builder2.AddAttribute(60, "brinorex-blazor");
                    __builder2.OpenElement(61, "div");
                    __builder2.AddAttribute(62, "class", "sx-datagrid-cell-content");
                    __builder2.AddAttribute(63, "brinorex-blazor");
                    __builder2.AddContent(64, RenderHeader(column));
                    __builder2.CloseElement();
                    // The two icon blocks never both render. An unsorted sortable column gets a
                    // hover-only up arrow. A sorted column gets an active arrow whose direction
                    // follows IsSortedAscending.
                    if (column.IsSortable && !column.IsSorted)
                    {
                        __builder2.OpenElement(65, "span");
                        __builder2.AddAttribute(66, "class", "sx-datagrid-sort-icon sx-datagrid-sort-icon--hover");
                        __builder2.AddAttribute(67, "brinorex-blazor");
                        __builder2.OpenComponent<SxIcon>(68);
                        __builder2.AddComponentParameter(69, "Name", "arrow-up-long");
                        __builder2.AddComponentParameter(70, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.IconSize>(global::BrinoRex.Blazor.Components.IconSize.Size12));
                        __builder2.AddComponentParameter(71, "ColorKey", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(GetColumnIconColorKey(column, "sort")));
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }
                    if (column.IsSorted)
                    {
                        __builder2.OpenElement(72, "span");
                        __builder2.AddAttribute(73, "class", "sx-datagrid-sort-icon sx-datagrid-sort-icon--active");
                        __builder2.AddAttribute(74, "brinorex-blazor");
                        __builder2.OpenComponent<SxIcon>(75);
                        __builder2.AddComponentParameter(76, "Name", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(column.IsSortedAscending ? "arrow-up-long" : "arrow-down-long"));
                        __builder2.AddComponentParameter(77, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.IconSize>(global::BrinoRex.Blazor.Components.IconSize.Size12));
                        __builder2.AddComponentParameter(78, "ColorKey", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(GetColumnIconColorKey(column, "sort")));
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                    // The filter toggle sits in its own actions div that stops click propagation.
                    // Clicking the filter button therefore does not also reach the header cell's
                    // onclick and toggle the column menu.
                    if (HasColumnFilter(column))
                    {
                        __builder2.OpenElement(79, "div");
                        __builder2.AddAttribute(80, "class", "sx-datagrid-column-actions");
                        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder2, 81, "onclick", true);
                        __builder2.AddAttribute(82, "brinorex-blazor");
                        __builder2.OpenComponent<SxButton>(83);
                        __builder2.AddComponentParameter(84, "IconStart", "filter");
                        // The button's appearance and its localized title and label both follow
                        // IsColumnFilterEnabled. It shows Secondary with the disable text while
                        // the filter is enabled, and Stealth with the enable text while it is not.
                        __builder2.AddComponentParameter(85, "Appearance", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.ButtonAppearance>(IsColumnFilterEnabled(column) ? global::BrinoRex.Blazor.Components.ButtonAppearance.Secondary : global::BrinoRex.Blazor.Components.ButtonAppearance.Stealth));
                        __builder2.AddComponentParameter(86, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.ControlSize>(global::BrinoRex.Blazor.Components.ControlSize.Small));
                        __builder2.AddComponentParameter(87, "Class", "sx-datagrid-filter-toggle");
                        __builder2.AddComponentParameter(88, "Title", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(IsColumnFilterEnabled(column) ? L["DataGrid.DisableFilter"] : L["DataGrid.EnableFilter"]));
                        __builder2.AddComponentParameter(89, "AriaLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(IsColumnFilterEnabled(column) ? L["DataGrid.DisableFilter"] : L["DataGrid.EnableFilter"]));
                        __builder2.AddComponentParameter(90, "AgentLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(GetFilterToggleAgentLabel(column)));
                        __builder2.AddComponentParameter(91, "Action", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(GetColumnIconColorKey(column, "filter")));
                        __builder2.AddComponentParameter(92, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                () => ToggleColumnFilter(column)
                                            ));
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }
                    // The resize handle stops pointerdown and click from propagating. Grabbing the
                    // handle therefore neither opens the column menu nor reaches other header
                    // handlers. Its own pointerdown sets _isResizing to true and, being an
                    // EventCallback, triggers a re-render.
                    if (ResizableColumns)
                    {
                        __builder2.OpenElement(93, "div");
                        __builder2.AddAttribute(94, "class", "sx-datagrid-resize-handle");
                        __builder2.AddAttribute(95, "role", "separator");
                        __builder2.AddAttribute(96, "aria-orientation", "vertical");
                        __builder2.AddAttribute(97, "aria-label", GetResizeHandleAriaLabel(column));
                        __builder2.AddAttribute(98, "tabindex", "0");
                        __builder2.AddAttribute(99, "onpointerdown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.PointerEventArgs>(this, 
                                            () => _isResizing = true
                                        ));
                        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder2, 100, "onpointerdown", true);
                        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder2, 101, "onclick", true);
                        __builder2.AddAttribute(102, "brinorex-blazor");
                        // The inner line is static markup, emitted as a single markup frame with
                        // no attributes computed per render.
                        __builder2.AddMarkupContent(103, "<div class=\"sx-datagrid-resize-line\" brinorex-blazor></div>");
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                }
                else
                {
                    // In this layout the header cell itself has no click handler. Only the content
                    // wrapper below reacts to clicks.
                    __builder2.OpenElement(104, "div");
                    __builder2.AddAttribute(105, "class", GetHeaderCellClass(column));
                    __builder2.AddAttribute(106, "role", "columnheader");
                    __builder2.AddAttribute(107, "aria-colindex", (GetVisibleColumnIndex(column) + 1));
                    __builder2.AddAttribute(108, "data-sx-datagrid-column-index", GetVisibleColumnIndex(column));
                    __builder2.AddAttribute(109, "aria-sort", GetAriaSortValue(column));
                    __builder2.AddAttribute(110, "style", GetHeaderCellStyle(column));
                    __builder2.AddAttribute(111, "title", column.HeaderTooltip);
                    __builder2.AddAttribute(112, "brinorex-blazor");
                    __builder2.OpenElement(113, "div");
                    // The sortable modifier class is appended only for sortable columns. Otherwise
                    // an empty string is concatenated, which leaves a trailing space in the class
                    // list.
                    __builder2.AddAttribute(114, "class", "sx-datagrid-header-content-wrapper " + (column.IsSortable ? "sx-datagrid-header-content-wrapper--sortable" : ""));
                    // Clicking the header content calls HandleHeaderClickAsync for this column.
                    // The actions div is a sibling, not a child, so its buttons do not trigger
                    // this handler.
                    __builder2.AddAttribute(115, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                        () => HandleHeaderClickAsync(column)
                                    ));
                    __builder2.AddAttribute(116, "brinorex-blazor");
                    __builder2.OpenElement(117, "div");
                    __builder2.AddAttribute(118, "class", "sx-datagrid-cell-content");
                    __builder2.AddAttribute(119, "brinorex-blazor");
                    __builder2.AddContent(120, RenderHeader(column));
                    __builder2.CloseElement();
                    if (column.IsSortable && !column.IsSorted)
                    {
                        __builder2.OpenElement(121, "span");
                        __builder2.AddAttribute(122, "class", "sx-datagrid-sort-icon sx-datagrid-sort-icon--hover");
                        __builder2.AddAttribute(123, "brinorex-blazor");
                        __builder2.OpenComponent<SxIcon>(124);
                        __builder2.AddComponentParameter(125, "Name", "arrow-up-long");
                        __builder2.AddComponentParameter(126, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.IconSize>(global::BrinoRex.Blazor.Components.IconSize.Size12));
                        __builder2.AddComponentParameter(127, "ColorKey", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(GetColumnIconColorKey(column, "sort")));
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }
                    if (column.IsSorted)
                    {
                        __builder2.OpenElement(128, "span");
                        __builder2.AddAttribute(129, "class", "sx-datagrid-sort-icon sx-datagrid-sort-icon--active");
                        __builder2.AddAttribute(130, "brinorex-blazor");
                        __builder2.OpenComponent<SxIcon>(131);
                        __builder2.AddComponentParameter(132, "Name", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(column.IsSortedAscending ? "arrow-up-long" : "arrow-down-long"));
                        __builder2.AddComponentParameter(133, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.IconSize>(global::BrinoRex.Blazor.Components.IconSize.Size12));
                        __builder2.AddComponentParameter(134, "ColorKey", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(GetColumnIconColorKey(column, "sort")));
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                    // The actions area appears if any one of three conditions holds: the column is
                    // sortable, resizing is on, or a filter property name is set. Inside it the
                    // filter button still depends on HasColumnFilter, while the menu and its
                    // trigger always render. A non-sortable column with ResizableColumns true thus
                    // still gets a menu trigger.
                    if (column.IsSortable || ResizableColumns || column.FilterPropertyName != null)
                    {
                        __builder2.OpenElement(135, "div");
                        __builder2.AddAttribute(136, "class", "sx-datagrid-column-actions");
                        // Stopping click propagation here keeps clicks on the filter and menu
                        // buttons inside the actions area.
                        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder2, 137, "onclick", true);
                        __builder2.AddAttribute(138, "brinorex-blazor");
                        if (HasColumnFilter(column))
                        {
                            __builder2.OpenComponent<SxButton>(139);
                            __builder2.AddComponentParameter(140, "IconStart", "filter");
                            __builder2.AddComponentParameter(141, "Appearance", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.ButtonAppearance>(IsColumnFilterEnabled(column) ? global::BrinoRex.Blazor.Components.ButtonAppearance.Secondary : global::BrinoRex.Blazor.Components.ButtonAppearance.Stealth));
                            __builder2.AddComponentParameter(142, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.ControlSize>(global::BrinoRex.Blazor.Components.ControlSize.Small));
                            __builder2.AddComponentParameter(143, "Class", "sx-datagrid-filter-toggle");
                            __builder2.AddComponentParameter(144, "Title", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(IsColumnFilterEnabled(column) ? L["DataGrid.DisableFilter"] : L["DataGrid.EnableFilter"]));
                            __builder2.AddComponentParameter(145, "AriaLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(IsColumnFilterEnabled(column) ? L["DataGrid.DisableFilter"] : L["DataGrid.EnableFilter"]));
                            __builder2.AddComponentParameter(146, "AgentLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(GetFilterToggleAgentLabel(column)));
                            __builder2.AddComponentParameter(147, "Action", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(GetColumnIconColorKey(column, "filter")));
                            __builder2.AddComponentParameter(148, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                    () => ToggleColumnFilter(column)
                                                ));
                            __builder2.CloseComponent();
                        }
                        // This menu is anchored to the trigger button, not the header cell, and
                        // aligns to its end. Its open state shares the same per-index storage as
                        // the header-cell variant.
                        __builder2.OpenComponent<SxMenu>(149);
                        __builder2.AddComponentParameter(150, "IsOpen", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(GetColumnMenuIsOpen(column.Index)));
                        __builder2.AddComponentParameter(151, "IsOpenChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, value => SetColumnMenuIsOpen(column.Index, value))));
                        // This id must match the Id given to the trigger button below. For
                        // example, Id "orders" and index 2 give
                        // "sx-datagrid-menu-trigger-orders-2" on both.
                        __builder2.AddComponentParameter(152, "AnchorId", (string)($"sx-datagrid-menu-trigger-{Id}-{column.Index}"));
                        __builder2.AddComponentParameter(153, "Placement", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.MenuPlacement>(global::BrinoRex.Blazor.Components.MenuPlacement.Auto));
                        __builder2.AddComponentParameter(154, "Alignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.MenuAlignment>(global::BrinoRex.Blazor.Components.MenuAlignment.End));
                        __builder2.AddComponentParameter(155, "UseMenuService", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
                        __builder2.AddAttribute(156, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            __builder3.AddContent(157, RenderColumnMenu(column));
                        }));
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(158, "\n                                            ");
                        // The trigger button toggles the same per-index open state that the menu
                        // reads. Opening from the button and closing from the menu stay in sync.
                        __builder2.OpenComponent<SxButton>(159);
                        __builder2.AddComponentParameter(160, "Id", (string)($"sx-datagrid-menu-trigger-{Id}-{column.Index}"));
                        __builder2.AddComponentParameter(161, "IconStart", "ellipsis-vertical");
                        __builder2.AddComponentParameter(162, "Appearance", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.ButtonAppearance>(global::BrinoRex.Blazor.Components.ButtonAppearance.Stealth));
                        __builder2.AddComponentParameter(163, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.ControlSize>(global::BrinoRex.Blazor.Components.ControlSize.Small));
                        __builder2.AddComponentParameter(164, "Class", "sx-datagrid-menu-trigger");
                        __builder2.AddComponentParameter(165, "AriaLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(GetColumnMenuAriaLabel(column)));
                        __builder2.AddComponentParameter(166, "AgentLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(GetColumnMenuAgentLabel(column)));
                        __builder2.AddComponentParameter(167, "Action", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(GetColumnIconColorKey(column, "menu")));
                        __builder2.AddComponentParameter(168, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                () => ToggleColumnMenu(column.Index)
                                            ));
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }
                    // The resize handle behaves exactly as in the other layout. It sets
                    // _isResizing on pointerdown and stops both pointerdown and click from
                    // reaching the header.
                    if (ResizableColumns)
                    {
                        __builder2.OpenElement(169, "div");
                        __builder2.AddAttribute(170, "class", "sx-datagrid-resize-handle");
                        __builder2.AddAttribute(171, "role", "separator");
                        __builder2.AddAttribute(172, "aria-orientation", "vertical");
                        __builder2.AddAttribute(173, "aria-label", GetResizeHandleAriaLabel(column));
                        __builder2.AddAttribute(174, "tabindex", "0");
                        __builder2.AddAttribute(175, "onpointerdown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.PointerEventArgs>(this, 
                                            () => _isResizing = true
                                        ));
                        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder2, 176, "onpointerdown", true);
                        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder2, 177, "onclick", true);
                        __builder2.AddAttribute(178, "brinorex-blazor");
                        __builder2.AddMarkupContent(179, "<div class=\"sx-datagrid-resize-line\" brinorex-blazor></div>");
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                }
            }
            // These two closes end the header row and the header rowgroup, matching the two
            // elements opened before the column loop.
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        // The body rowgroup is always rendered. It stays empty when the context has no columns.
        __builder2.OpenElement(180, "div");
        __builder2.AddAttribute(181, "class", GetBodyClass());
        __builder2.AddAttribute(182, "role", "rowgroup");
        __builder2.AddAttribute(183, "style", GetBodyStyle());
        __builder2.AddAttribute(184, "brinorex-blazor");
        // This checks _context.Columns, not VisibleColumns. A grid whose columns are all hidden
        // still enters the state selection below.
        if (_context.Columns.Count != 0)
        {
            // The body states are checked in a fixed order: loading, error, no items, virtualized,
            // grouped, then plain. If _loading is true while _error is also set, only the loading
            // row appears.
            if (_loading)
            {
                __builder2.OpenElement(185, "div");
                __builder2.AddAttribute(186, "class", "sx-datagrid-loading-row");
                __builder2.AddAttribute(187, "role", "row");
                __builder2.AddAttribute(188, "brinorex-blazor");
                __builder2.OpenElement(189, "div");
                __builder2.AddAttribute(190, "class", "sx-datagrid-loading-cell");
                __builder2.AddAttribute(191, "role", "gridcell");
                // The CSS grid-column "1 / -1" runs from the first to the last grid line, so this
                // single cell spans every column.
                __builder2.AddAttribute(192, "style", "grid-column: 1 / -1;");
                __builder2.AddAttribute(193, "brinorex-blazor");
                // A caller-supplied LoadingContent replaces the default spinner and localized
                // loading text entirely.
                if (LoadingContent != null)
                {
                    __builder2.AddContent(194, LoadingContent);
                }
                else
                {
                    __builder2.OpenElement(195, "div");
                    __builder2.AddAttribute(196, "class", "sx-datagrid-loading-default");
                    __builder2.AddAttribute(197, "brinorex-blazor");
                    __builder2.AddMarkupContent(198, "<span class=\"sx-spinner\" brinorex-blazor></span>\n                                    ");
                    __builder2.OpenElement(199, "span");
                    __builder2.AddAttribute(200, "brinorex-blazor");
                    __builder2.AddContent(201, L["DataGrid.Loading"]);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            else if (_error != null)
            {
                __builder2.OpenElement(202, "div");
                __builder2.AddAttribute(203, "class", "sx-datagrid-error-row");
                __builder2.AddAttribute(204, "role", "row");
                __builder2.AddAttribute(205, "brinorex-blazor");
                __builder2.OpenElement(206, "div");
                __builder2.AddAttribute(207, "class", "sx-datagrid-error-cell");
                __builder2.AddAttribute(208, "role", "gridcell");
                __builder2.AddAttribute(209, "style", "grid-column: 1 / -1;");
                __builder2.AddAttribute(210, "brinorex-blazor");
                // ErrorContent is a template that receives the caught exception. Without it, the
                // localized error text is shown, then a space, then the exception's Message.
                if (ErrorContent != null)
                {
                    __builder2.AddContent(211, ErrorContent(_error));
                }
                else
                {
                    __builder2.OpenElement(212, "div");
                    __builder2.AddAttribute(213, "class", "sx-datagrid-error-default");
                    __builder2.AddAttribute(214, "brinorex-blazor");
                    __builder2.OpenElement(215, "span");
                    __builder2.AddAttribute(216, "brinorex-blazor");
                    __builder2.AddContent(217, L["DataGrid.ErrorLoading"]);
                    __builder2.AddContent(218, " ");
                    __builder2.AddContent(219, _error.Message);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            else if (!_context.Items.Any())
            {
                __builder2.OpenElement(220, "div");
                __builder2.AddAttribute(221, "class", "sx-datagrid-empty-row");
                __builder2.AddAttribute(222, "role", "row");
                __builder2.AddAttribute(223, "brinorex-blazor");
                __builder2.OpenElement(224, "div");
                __builder2.AddAttribute(225, "class", "sx-datagrid-empty-cell");
                __builder2.AddAttribute(226, "role", "gridcell");
                __builder2.AddAttribute(227, "style", "grid-column: 1 / -1;");
                __builder2.AddAttribute(228, "brinorex-blazor");
                // A caller-supplied EmptyContent replaces the localized no-data message.
                if (EmptyContent != null)
                {
                    __builder2.AddContent(229, EmptyContent);
                }
                else
                {
                    __builder2.OpenElement(230, "div");
                    __builder2.AddAttribute(231, "class", "sx-datagrid-empty-default");
                    __builder2.AddAttribute(232, "brinorex-blazor");
                    __builder2.OpenElement(233, "span");
                    __builder2.AddAttribute(234, "brinorex-blazor");
                    __builder2.AddContent(235, L["DataGrid.NoData"]);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            else if (Virtualize)
            {
                // Virtualize asks ProvideVirtualizedItemsAsync for only the window of rows in
                // view, plus OverscanCount extra rows on each side. Rows outside that window are
                // not rendered.
                __builder2.OpenComponent<Virtualize<TGridItem>>(236);
                __builder2.AddComponentParameter(237, "ItemsProvider", (Microsoft.AspNetCore.Components.Web.Virtualization.ItemsProviderDelegate<TGridItem>)ProvideVirtualizedItemsAsync);
                // RowSize is converted to int and then to float, so its integer value becomes the
                // item height that Virtualize uses to estimate scroll extent and spacer sizes. An
                // integer value of 36 gives 36f.
                __builder2.AddComponentParameter(238, "ItemSize", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<float>((float)(int)RowSize));
                __builder2.AddComponentParameter(239, "OverscanCount", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(OverscanCount));
                __builder2.AddAttribute(240, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<TGridItem>)((TGridItem item) => (__builder3) => {
                    // Virtualized items arrive without their position, so GetRowIndex looks up the
                    // index for each item. The plain branch below uses a running counter instead.
                    __builder3.AddContent(241, RenderRowBlock(item, GetRowIndex(item)));
                }));
                // _virtualizeComponent holds the rendered Virtualize instance. It is set only
                // after this branch has rendered and is not updated when another body state is
                // shown.
                __builder2.AddComponentReferenceCapture(242, (__value) => {
_virtualizeComponent = (Microsoft.AspNetCore.Components.Web.Virtualization.Virtualize<TGridItem>)__value;
                } );
                __builder2.CloseComponent();
            }
            else if (HasActiveGrouping)
            {
                // Grouped rows are rendered by RenderGroupedRows. This is reached only when
                // virtualization is off, because the Virtualize branch is checked first.
                __builder2.AddContent(243, RenderGroupedRows());
            }
            else
            {
                // The index starts at 0 and is post-incremented, so the first item gets 0 and the
                // second 1. The counter restarts on every render, so indexes follow the current
                // order of _context.Items.
                var rowIndex = 0;
                foreach (var item in _context.Items)
                {
                    __builder2.AddContent(244, RenderRowBlock(item, rowIndex++));
                }
            }
        }
        // These two closes end the body rowgroup and the grid root.
        __builder2.CloseElement();
        __builder2.CloseElement();
         }));
        // This closes the SxModelHost opened at the top, which completes the render tree.
        __builder.CloseComponent();
    }
}

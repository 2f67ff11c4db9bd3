/*
 * Builds the pop-up menu for one grid column as a render fragment. The menu has a header with the
 * column title and a close button, then up to three sections: filtering, sorting and column width.
 * Each section shows only when the column or grid allows it. Filter and width inputs keep their
 * pending values in grid state: the checklist selection, the filter text, or the shared
 * _exactWidthInput field. Those values take effect only when the matching button calls the grid's
 * apply or confirm method. Buttons and inputs only route events to other grid methods
 * (CloseColumnMenu, ApplyFilter, SortByColumnAsync and others), so the grid re-renders this menu
 * after each event.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using BrinoRex.AI.Abstractions.Capabilities;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq.Expressions;

namespace BrinoRex.Blazor.Components;

public partial class SxDataGrid<TGridItem> : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Returns a delegate, so nothing is built until Blazor runs the fragment with a builder. Each
    /// call makes a fresh fragment closed over the given column, and every handler created inside
    /// it captures that same column instance.
    /// </summary>
    private RenderFragment RenderColumnMenu(SxColumnBase<TGridItem> column) => __builder =>
    {
        // The close handler captures this local, so it passes the index the column had when the
        // menu was rendered, not the value column.Index holds at click time.
        int columnIndex = column.Index;

        // Every call site has its own fixed sequence number, and the numbers rise in source order.
        // Blazor's diff matches frames across renders by these numbers, so a new frame needs a
        // number not used elsewhere. The branches below use separate ranges, so switching branch
        // replaces frames instead of patching mismatched ones.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "sx-datagrid-menu-header");
        // AddAttribute with only a name emits the bare attribute with no value. Each element
        // opened in this fragment carries it; the SxButton components do not.
        __builder.AddAttribute(2, "brinorex-blazor");
        __builder.OpenElement(3, "span");
        __builder.AddAttribute(4, "class", "sx-datagrid-menu-title");
        __builder.AddAttribute(5, "brinorex-blazor");
        // When Title is null, the header falls back to the localized "DataGrid.Column" text plus a
        // one-based index, so a column at Index 2 shows that text followed by 3.
        __builder.AddContent(6, column.Title ?? $"{L["DataGrid.Column"]} {column.Index + 1}");
        __builder.CloseElement();
        // A newline text node between the inline title span and the button renders as a space, as
        // whitespace in markup would.
        __builder.AddMarkupContent(7, "\n");
        __builder.OpenComponent<SxButton>(8);
        __builder.AddComponentParameter(9, "IconStart", "xmark");
        __builder.AddComponentParameter(10, "Appearance", ButtonAppearance.Stealth);
        __builder.AddComponentParameter(11, "Size", ControlSize.Small);
        __builder.AddComponentParameter(12, "Class", "sx-datagrid-menu-close");
        __builder.AddComponentParameter(13, "Title", L["DataGrid.Close"]);
        __builder.AddComponentParameter(14, "AriaLabel", L["DataGrid.Close"]);
        __builder.AddComponentParameter(15, "StopPropagation", true);
        // Creating the callback with this as receiver makes the grid re-render after
        // CloseColumnMenu runs.
        __builder.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseColumnMenu(columnIndex)));
        __builder.CloseComponent();
        __builder.CloseElement();

        // ColumnOptions takes priority: when it is set, its content replaces the built-in filter
        // UI even if FilterPropertyName is also set. The built-in filter appears only when
        // ColumnOptions is null and FilterPropertyName is non-null.
        if (column.ColumnOptions != null)
        {
            __builder.OpenElement(17, "div");
            __builder.AddAttribute(18, "class", "sx-datagrid-menu-section");
            __builder.AddAttribute(19, "brinorex-blazor");
            __builder.AddContent(20, column.ColumnOptions);
            __builder.CloseElement();
        }
        else if (column.FilterPropertyName != null)
        {
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "class", "sx-datagrid-menu-section");
            __builder.AddAttribute(23, "brinorex-blazor");
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "sx-datagrid-menu-section-label");
            __builder.AddAttribute(26, "brinorex-blazor");
            __builder.AddContent(27, L["DataGrid.Filter"]);
            __builder.CloseElement();

            // UseChecklistFilter picks between a list of checkboxes and a free-text input. Both
            // paths end with Apply and Clear buttons, and the outer section div is closed after
            // either path.
            if (UseChecklistFilter(column))
            {
                var filterOptions = GetChecklistFilterOptions(column);
                // Selection is resolved after the options are fetched, because
                // EnsureChecklistSelection receives them. Its result is only queried with Contains
                // per option key below.
                var selectedValues = EnsureChecklistSelection(column, filterOptions);

                __builder.OpenElement(28, "div");
                __builder.AddAttribute(29, "class", "sx-datagrid-menu-checklist");
                __builder.AddAttribute(30, "role", "group");
                __builder.AddAttribute(31, "aria-label", GetFilterInputAriaLabel(column));
                __builder.AddAttribute(32, "brinorex-blazor");
                // Each option is wrapped in a label element, so clicking the text also toggles its
                // checkbox. The loop reuses sequence numbers 33–44 on every pass and sets no @key,
                // so the diff matches options by their position in filterOptions.
                foreach (var option in filterOptions)
                {
                    // The key is computed once per option and captured by that option's onchange
                    // handler, so each checkbox reports its own key.
                    var optionKey = GetFilterOptionKey(option);
                    __builder.OpenElement(33, "label");
                    __builder.AddAttribute(34, "class", "sx-datagrid-menu-checklist__option");
                    __builder.AddAttribute(35, "brinorex-blazor");
                    __builder.OpenElement(36, "input");
                    __builder.AddAttribute(37, "type", "checkbox");
                    // The checked state is written one way from selectedValues on each render. The
                    // change handler calls only SetChecklistSelection with the parsed checked
                    // flag; ApplyChecklistFilter runs from the Apply button.
                    __builder.AddAttribute(38, "checked", selectedValues.Contains(optionKey));
                    __builder.AddAttribute(39, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => SetChecklistSelection(column, optionKey, IsChecked(e.Value))));
                    __builder.AddAttribute(40, "brinorex-blazor");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(41, "\n");
                    __builder.OpenElement(42, "span");
                    __builder.AddAttribute(43, "brinorex-blazor");
                    __builder.AddContent(44, option.Label);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(45, "\n");

                __builder.OpenElement(46, "div");
                __builder.AddAttribute(47, "class", "sx-datagrid-menu-actions");
                __builder.AddAttribute(48, "brinorex-blazor");
                __builder.OpenComponent<SxButton>(49);
                __builder.AddComponentParameter(50, "IconStart", "check");
                __builder.AddComponentParameter(51, "Size", ControlSize.Small);
                __builder.AddComponentParameter(52, "Appearance", ButtonAppearance.Accent);
                __builder.AddComponentParameter(53, "Title", L["DataGrid.ApplyFilter"]);
                __builder.AddComponentParameter(54, "AriaLabel", L["DataGrid.ApplyFilter"]);
                // The AgentLabel values come from per-column helpers, while Title and AriaLabel
                // use the shared localized strings.
                __builder.AddComponentParameter(55, "AgentLabel", GetApplyFilterAgentLabel(column));
                __builder.AddComponentParameter(56, "StopPropagation", true);
                __builder.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApplyChecklistFilter(column)));
                __builder.CloseComponent();
                __builder.AddMarkupContent(58, "\n");
                __builder.OpenComponent<SxButton>(59);
                __builder.AddComponentParameter(60, "IconStart", "xmark");
                __builder.AddComponentParameter(61, "Size", ControlSize.Small);
                __builder.AddComponentParameter(62, "Appearance", ButtonAppearance.Stealth);
                __builder.AddComponentParameter(63, "Title", L["DataGrid.ClearFilter"]);
                __builder.AddComponentParameter(64, "AriaLabel", L["DataGrid.ClearFilter"]);
                __builder.AddComponentParameter(65, "AgentLabel", GetClearFilterAgentLabel(column));
                // Clear stays disabled while IsColumnFiltered reports no active filter for this
                // column.
                __builder.AddComponentParameter(66, "Disabled", !IsColumnFiltered(column));
                __builder.AddComponentParameter(67, "StopPropagation", true);
                __builder.AddComponentParameter(68, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClearFilter(column)));
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(69, "div");
                __builder.AddAttribute(70, "class", "sx-datagrid-menu-actions");
                __builder.AddAttribute(71, "brinorex-blazor");
                __builder.OpenElement(72, "input");
                __builder.AddAttribute(73, "type", "text");
                // The displayed text is re-read from GetFilterInput on every render. Each oninput
                // stores the raw text through SetFilterInput, and a null event value is stored as
                // an empty string.
                __builder.AddAttribute(74, "value", GetFilterInput(column));
                __builder.AddAttribute(75, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => SetFilterInput(column, e.Value?.ToString() ?? "")));
                // Enter produces no input event, so ApplyFilter works with whatever text earlier
                // oninput calls stored. Every other key is ignored here.
                __builder.AddAttribute(76, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => { if (e.Key == "Enter") ApplyFilter(column); }));
                __builder.AddAttribute(77, "placeholder", GetFilterPlaceholder(column));
                __builder.AddAttribute(78, "aria-label", GetFilterInputAriaLabel(column));
                __builder.AddAttribute(79, "class", "sx-datagrid-menu-input");
                __builder.AddAttribute(80, "brinorex-blazor");
                __builder.CloseElement();
                __builder.AddMarkupContent(81, "\n");
                __builder.OpenComponent<SxButton>(82);
                __builder.AddComponentParameter(83, "IconStart", "check");
                __builder.AddComponentParameter(84, "Size", ControlSize.Small);
                __builder.AddComponentParameter(85, "Appearance", ButtonAppearance.Accent);
                __builder.AddComponentParameter(86, "Title", L["DataGrid.ApplyFilter"]);
                __builder.AddComponentParameter(87, "AriaLabel", L["DataGrid.ApplyFilter"]);
                __builder.AddComponentParameter(88, "AgentLabel", GetApplyFilterAgentLabel(column));
                __builder.AddComponentParameter(89, "StopPropagation", true);
                __builder.AddComponentParameter(90, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApplyFilter(column)));
                __builder.CloseComponent();
                __builder.AddMarkupContent(91, "\n");
                __builder.OpenComponent<SxButton>(92);
                __builder.AddComponentParameter(93, "IconStart", "xmark");
                __builder.AddComponentParameter(94, "Size", ControlSize.Small);
                __builder.AddComponentParameter(95, "Appearance", ButtonAppearance.Stealth);
                __builder.AddComponentParameter(96, "Title", L["DataGrid.ClearFilter"]);
                __builder.AddComponentParameter(97, "AriaLabel", L["DataGrid.ClearFilter"]);
                __builder.AddComponentParameter(98, "AgentLabel", GetClearFilterAgentLabel(column));
                __builder.AddComponentParameter(99, "Disabled", !IsColumnFiltered(column));
                __builder.AddComponentParameter(100, "StopPropagation", true);
                __builder.AddComponentParameter(101, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClearFilter(column)));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(102, "\n");
                __builder.OpenElement(103, "div");
                __builder.AddAttribute(104, "class", "sx-datagrid-menu-hint");
                __builder.AddAttribute(105, "brinorex-blazor");
                // The hint text comes from GetFilterHint and sits below the input row, inside the
                // same filter section.
                __builder.AddContent(106, GetFilterHint(column));
                __builder.CloseElement();
            }
            // Closes the filter section div that both the checklist and text paths render into.
            __builder.CloseElement();
        }

        // The sort row appears only for sortable columns, whether or not a filter section was
        // rendered above it.
        if (column.IsSortable)
        {
            __builder.OpenElement(107, "div");
            __builder.AddAttribute(108, "class", "sx-datagrid-menu-section sx-datagrid-menu-section--row");
            __builder.AddAttribute(109, "brinorex-blazor");
            __builder.OpenElement(110, "span");
            __builder.AddAttribute(111, "class", "sx-datagrid-menu-section-label");
            __builder.AddAttribute(112, "brinorex-blazor");
            __builder.AddContent(113, L["DataGrid.Sort"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(114, "\n");
            __builder.OpenComponent<SxButton>(115);
            __builder.AddComponentParameter(116, "IconStart", "arrow-up-long");
            __builder.AddComponentParameter(117, "Size", ControlSize.Small);
            __builder.AddComponentParameter(118, "Appearance", ButtonAppearance.Stealth);
            __builder.AddComponentParameter(119, "Title", L["DataGrid.SortAscending"]);
            __builder.AddComponentParameter(120, "AriaLabel", L["DataGrid.SortAscending"]);
            __builder.AddComponentParameter(121, "AgentLabel", GetSortAscendingAgentLabel(column));
            __builder.AddComponentParameter(122, "StopPropagation", true);
            // The ascending and descending buttons both call SortByColumnAsync with this column;
            // only the SortDirection value differs.
            __builder.AddComponentParameter(123, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortByColumnAsync(column, SortDirection.Ascending)));
            __builder.CloseComponent();
            __builder.AddMarkupContent(124, "\n");
            __builder.OpenComponent<SxButton>(125);
            __builder.AddComponentParameter(126, "IconStart", "arrow-down-long");
            __builder.AddComponentParameter(127, "Size", ControlSize.Small);
            __builder.AddComponentParameter(128, "Appearance", ButtonAppearance.Stealth);
            __builder.AddComponentParameter(129, "Title", L["DataGrid.SortDescending"]);
            __builder.AddComponentParameter(130, "AriaLabel", L["DataGrid.SortDescending"]);
            __builder.AddComponentParameter(131, "AgentLabel", GetSortDescendingAgentLabel(column));
            __builder.AddComponentParameter(132, "StopPropagation", true);
            __builder.AddComponentParameter(133, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortByColumnAsync(column, SortDirection.Descending)));
            __builder.CloseComponent();
            __builder.AddMarkupContent(134, "\n");
            __builder.OpenComponent<SxButton>(135);
            __builder.AddComponentParameter(136, "IconStart", "xmark");
            __builder.AddComponentParameter(137, "Size", ControlSize.Small);
            __builder.AddComponentParameter(138, "Appearance", ButtonAppearance.Stealth);
            __builder.AddComponentParameter(139, "Title", L["DataGrid.ClearSort"]);
            __builder.AddComponentParameter(140, "AriaLabel", L["DataGrid.ClearSort"]);
            __builder.AddComponentParameter(141, "AgentLabel", GetClearSortAgentLabel(column));
            // Clear sort is enabled only while this column reports IsSorted.
            __builder.AddComponentParameter(142, "Disabled", !column.IsSorted);
            __builder.AddComponentParameter(143, "StopPropagation", true);
            // ClearSortAsync is passed as a method group and takes no column argument, unlike the
            // other sort handlers.
            __builder.AddComponentParameter(144, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(ClearSortAsync)));
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        // Width controls appear only when ResizableColumns is on. DataGridResizeType.Exact gives a
        // numeric entry field; any other ResizeType gives fixed-step buttons.
        if (ResizableColumns)
        {
            if (ResizeType == DataGridResizeType.Exact)
            {
                __builder.OpenElement(145, "div");
                __builder.AddAttribute(146, "class", "sx-datagrid-menu-section");
                __builder.AddAttribute(147, "brinorex-blazor");
                __builder.OpenElement(148, "div");
                __builder.AddAttribute(149, "class", "sx-datagrid-menu-section-label");
                __builder.AddAttribute(150, "brinorex-blazor");
                __builder.AddContent(151, L["DataGrid.ColumnWidth"]);
                __builder.AddContent(152, " (px)");
                __builder.CloseElement();
                __builder.AddMarkupContent(153, "\n");
                __builder.OpenElement(154, "div");
                __builder.AddAttribute(155, "class", "sx-datagrid-menu-actions");
                __builder.AddAttribute(156, "brinorex-blazor");
                __builder.OpenElement(157, "input");
                __builder.AddAttribute(158, "type", "number");
                // min is a plain HTML attribute on the input; the binder below does not check the
                // typed number against it.
                __builder.AddAttribute(159, "min", "50");
                // The placeholder shows the current width from GetColumnWidth, so an empty field
                // still tells the user the existing size.
                __builder.AddAttribute(160, "placeholder", GetColumnWidth(column));
                __builder.AddAttribute(161, "aria-label", GetColumnWidthInputAriaLabel(column));
                __builder.AddAttribute(162, "class", "sx-datagrid-menu-input sx-datagrid-menu-input--number");
                // The value is formatted with the invariant culture, so the browser receives the
                // same digits regardless of the server culture. The binder on the next line parses
                // with the same culture.
                __builder.AddAttribute(163, "value", BindConverter.FormatValue(_exactWidthInput, CultureInfo.InvariantCulture));
                // The binder parses the typed text into int? and assigns it to _exactWidthInput;
                // empty text becomes null. That one field is shared by the menus of every column,
                // since nothing here keys it by column.
                __builder.AddAttribute(164, "oninput", EventCallback.Factory.CreateBinder(this, (int? value) => _exactWidthInput = value, _exactWidthInput, CultureInfo.InvariantCulture));
                // Tells the renderer that the input event changes the value attribute. The
                // renderer's stored copy then follows what the user typed, and the next diff
                // compares against it.
                __builder.SetUpdatesAttributeName("value");
                __builder.AddAttribute(165, "brinorex-blazor");
                __builder.CloseElement();
                __builder.AddMarkupContent(166, "\n");
                __builder.OpenComponent<SxButton>(167);
                __builder.AddComponentParameter(168, "IconStart", "check");
                __builder.AddComponentParameter(169, "Size", ControlSize.Small);
                __builder.AddComponentParameter(170, "Appearance", ButtonAppearance.Accent);
                __builder.AddComponentParameter(171, "AriaLabel", L["DataGrid.ApplyFilter"]);
                __builder.AddComponentParameter(172, "StopPropagation", true);
                // Confirm hands the column to ConfirmExactWidthAsync. The number itself is not
                // passed; it is read from the shared _exactWidthInput field set by the binder
                // above.
                __builder.AddComponentParameter(173, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmExactWidthAsync(column)));
                __builder.CloseComponent();
                __builder.AddMarkupContent(174, "\n");
                __builder.OpenComponent<SxButton>(175);
                __builder.AddComponentParameter(176, "IconStart", "xmark");
                __builder.AddComponentParameter(177, "Size", ControlSize.Small);
                __builder.AddComponentParameter(178, "Appearance", ButtonAppearance.Stealth);
                __builder.AddComponentParameter(179, "AriaLabel", L["DataGrid.Close"]);
                __builder.AddComponentParameter(180, "StopPropagation", true);
                // CancelExactWidth is wrapped as an Action and gets no column argument.
                __builder.AddComponentParameter(181, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(CancelExactWidth)));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(182, "div");
                __builder.AddAttribute(183, "class", "sx-datagrid-menu-section sx-datagrid-menu-section--row");
                __builder.AddAttribute(184, "brinorex-blazor");
                __builder.OpenElement(185, "span");
                __builder.AddAttribute(186, "class", "sx-datagrid-menu-section-label");
                __builder.AddAttribute(187, "brinorex-blazor");
                __builder.AddContent(188, L["DataGrid.ColumnWidth"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(189, "\n");
                __builder.OpenComponent<SxButton>(190);
                __builder.AddComponentParameter(191, "IconStart", "plus");
                __builder.AddComponentParameter(192, "Size", ControlSize.Small);
                __builder.AddComponentParameter(193, "Appearance", ButtonAppearance.Stealth);
                __builder.AddComponentParameter(194, "Title", L["DataGrid.IncreaseWidth"]);
                __builder.AddComponentParameter(195, "AriaLabel", L["DataGrid.IncreaseWidth"]);
                __builder.AddComponentParameter(196, "StopPropagation", true);
                // The increase and decrease buttons call AdjustColumnWidthAsync with a step of 20
                // and -20 respectively.
                __builder.AddComponentParameter(197, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AdjustColumnWidthAsync(column, 20)));
                __builder.CloseComponent();
                __builder.AddMarkupContent(198, "\n");
                __builder.OpenComponent<SxButton>(199);
                __builder.AddComponentParameter(200, "IconStart", "minus");
                __builder.AddComponentParameter(201, "Size", ControlSize.Small);
                __builder.AddComponentParameter(202, "Appearance", ButtonAppearance.Stealth);
                __builder.AddComponentParameter(203, "Title", L["DataGrid.DecreaseWidth"]);
                __builder.AddComponentParameter(204, "AriaLabel", L["DataGrid.DecreaseWidth"]);
                __builder.AddComponentParameter(205, "StopPropagation", true);
                __builder.AddComponentParameter(206, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AdjustColumnWidthAsync(column, -20)));
                __builder.CloseComponent();
                __builder.AddMarkupContent(207, "\n");
                __builder.OpenComponent<SxButton>(208);
                __builder.AddComponentParameter(209, "IconStart", "rotate-left");
                __builder.AddComponentParameter(210, "Size", ControlSize.Small);
                __builder.AddComponentParameter(211, "Appearance", ButtonAppearance.Stealth);
                __builder.AddComponentParameter(212, "Title", L["DataGrid.ResetWidth"]);
                __builder.AddComponentParameter(213, "AriaLabel", L["DataGrid.ResetWidth"]);
                __builder.AddComponentParameter(214, "StopPropagation", true);
                // Reset calls ResetColumnWidthAsync with this column and sets no Disabled state,
                // so it stays clickable even when the width was never changed.
                __builder.AddComponentParameter(215, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResetColumnWidthAsync(column)));
                __builder.CloseComponent();
                __builder.CloseElement();
            }
        }
    };
}

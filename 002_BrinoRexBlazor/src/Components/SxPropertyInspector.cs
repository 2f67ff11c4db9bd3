/*
 * Renders grouped property rows with editors for text, numbers, booleans, enum selections and
 * comma-separated lists, and sends each edit to the parent as an id/value pair through OnUpdate.
 * Before every render, OnParametersSet rewrites the incoming items in place. It forces
 * dictionary-like entries to the Dictionary type and, when label parsing is enabled, splits "Label
 * (Tooltip)" labels. After the first render the component registers with a JavaScript width
 * observer, which calls OnCompactChanged to switch between a two-column layout with a draggable
 * label/value splitter and a stacked compact layout. The splitter position is saved to
 * localStorage under a key built from Id. Clicking a dictionary value opens a dialog that hosts a
 * nested, read-only inspector built from the dictionary's entries.
 */
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;
/// <summary>
/// Implements IAsyncDisposable so that the JavaScript width observer registered in
/// OnAfterRenderAsync is removed and the .NET reference it holds is released when the component
/// leaves the tree.
/// </summary>
public class SxPropertyInspector : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Created on the first render and handed to the JavaScript observer so it can call
    /// OnCompactChanged back. It stays null if the component is disposed before rendering, which is
    /// why DisposeAsync uses a null-conditional dispose.
    /// </summary>
    private DotNetObjectReference<SxPropertyInspector>? _objRef;
    /// <summary>
    /// Written only by OnCompactChanged. Because it starts false, the first render always uses the
    /// two-column layout with the splitter.
    /// </summary>
    private bool _isCompact = false;
    private string? _splitStorageKey;
    /// <summary>
    /// Width of the label column as a percentage of the row; 33.33 gives the label one third. It is
    /// clamped to 0–100 whenever it is loaded or dragged, and is emitted as the
    /// --sx-inspector-label-width variable by GetHostStyle.
    /// </summary>
    private double _labelSplitPos = 33.33;
    /// <summary>
    /// Set from the clicked property's label by OpenDictionaryDialog.
    /// </summary>
    private string _dictDialogTitle = "";
    /// <summary>
    /// Drives both the dialog's Open parameter and whether the nested inspector is built at all.
    /// The dialog's OpenChanged callback writes it back.
    /// </summary>
    private bool _dictDialogOpen;
    /// <summary>
    /// Rebuilt on each dictionary link click and passed as Groups to the nested inspector inside
    /// the dialog.
    /// </summary>
    private List<PropertyResultGroup> _dictGroups = new();

    /// <summary>
    /// Emits a host div containing a body div with one block per group: a title, an optional
    /// splitter, and one row per property. A single dictionary dialog follows the body. Each call
    /// site has a fixed sequence number so Blazor's diff can match frames across renders;
    /// reordering or reusing those numbers would break the diff.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        #pragma warning disable CS0649, CS8019, CS8632
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        // The compact and disabled modifier classes are passed as null unless their flag is set.
        __builder.AddAttribute(2, "class", CombineClass(new[] { "sx-property-inspector", _isCompact ? "sx-inspector--compact" : null, IsDisabled ? "sx-is-disabled" : null }));
        // Supplies the CSS variables for label width and the minimum column sizes, followed by any
        // caller Style.
        __builder.AddAttribute(3, "style", GetHostStyle());
        __builder.AddAttribute(4, "title", Title);
        __builder.AddMultipleAttributes(5, AdditionalAttributes);
        // A valueless marker attribute, repeated on every element this component emits.
        __builder.AddAttribute(6, "brinorex-blazor");

        /* inspector-body */
        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "sx-inspector-body");
        __builder.AddAttribute(9, "brinorex-blazor");

        // Groups has already been normalized by OnParametersSet at this point, so dictionary rows
        // carry Type Dictionary.
        foreach (var group in Groups)
        {
            /* inspector-group */
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "sx-inspector-group");
            __builder.AddAttribute(12, "brinorex-blazor");

            /* group-title */
            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "sx-inspector-group-title");
            __builder.AddAttribute(15, "brinorex-blazor");
            __builder.AddContent(16, group.Title);
            __builder.CloseElement();

            // Whitespace text between the group title and its content.
            __builder.AddMarkupContent(17, "\n                ");

            /* group-content */
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "class", "sx-inspector-group-content");
            __builder.AddAttribute(20, "brinorex-blazor");

            // In compact mode labels sit above their values, so there is no label column to resize
            // and the splitter is omitted.
            if (!_isCompact)
            {
                /* resize-handle (wrapper for splitter col position) */
                __builder.OpenElement(21, "div");
                __builder.AddAttribute(22, "class", "sx-inspector-resize-handle");
                __builder.AddAttribute(23, "brinorex-blazor");

                /* the vertical splitter for label/value column resize */
                __builder.OpenComponent<SxSplitter>(24);
                __builder.AddComponentParameter(25, "Orientation", StackOrientation.Horizontal);
                __builder.AddComponentParameter(26, "Position", _labelSplitPos);
                // Each drag reports a new position, which is clamped, re-rendered and saved to
                // storage.
                __builder.AddComponentParameter(27, "PositionChanged", EventCallback.Factory.Create<double>(this, OnLabelSplitChanged));
                __builder.AddComponentParameter(28, "Panel1MinSize", LabelMinWidth);
                // Reserves room for the value column plus the column gap, e.g. "calc(2rem +
                // var(--sx-inspector-column-gap))" with the default ValueMinWidth.
                __builder.AddComponentParameter(29, "Panel2MinSize", GetValuePanelMinSize());
                __builder.AddComponentParameter(30, "Appearance", SplitterAppearance.Standard);
                __builder.AddComponentParameter(31, "Class", "sx-inspector-splitter");
                __builder.AddAttribute(32, "Panel1", (RenderFragment)(__builder2 => { }));
                __builder.AddAttribute(33, "Panel2", (RenderFragment)(__builder2 => { }));
                __builder.CloseComponent();

                /* close resize-handle */
                __builder.CloseElement();
            }

            foreach (var prop in group.Properties)
            {
                /* row */
                __builder.OpenElement(34, "div");
                // In compact mode the class varies by property kind; see GetRowClass.
                __builder.AddAttribute(35, "class", GetRowClass(prop));
                __builder.AddAttribute(36, "brinorex-blazor");

                // The stacked layout applies only to editable rows that are neither Boolean nor
                // dictionary. Boolean, read-only and dictionary rows fall through to the
                // side-by-side branch even in compact mode, where GetRowClass marks Boolean and
                // read-only rows as compact-toggle.
                if (_isCompact && prop.Type != PropertyType.Boolean && !prop.IsReadOnly && prop.Type != PropertyType.Dictionary && !IsDictionary(prop.Value))
                {
                    // Compact vertical layout
                    __builder.OpenElement(37, "div");
                    __builder.AddAttribute(38, "class", "sx-inspector-row--compact-vertical");
                    __builder.AddAttribute(39, "style", "display: flex; flex-direction: column; align-items: stretch; width: 100%; gap: var(--sx-spacing-xs);");
                    __builder.AddAttribute(40, "brinorex-blazor");

                    // Label
                    if (!string.IsNullOrWhiteSpace(prop.Tooltip))
                    {
                        __builder.OpenComponent<SxTooltip>(41);
                        __builder.AddComponentParameter(42, "Content", prop.Tooltip);
                        // 500 is passed as the tooltip's Delay.
                        __builder.AddComponentParameter(43, "Delay", 500);
                        __builder.AddComponentParameter(44, "MaxWidth", "18rem");
                        __builder.AddAttribute(45, "ChildContent", (RenderFragment)(__builder2 =>
                        {
                            /* label span with tooltip trigger */
                            __builder2.OpenElement(46, "span");
                            __builder2.AddAttribute(47, "class", "sx-inspector-label");
                            __builder2.AddAttribute(48, "style", "cursor: help; text-decoration: underline dashed 1px var(--sx-color-neutral-stroke-1); display: inline-block; max-width: 100%; white-space: nowrap; overflow: hidden; text-overflow: ellipsis;");
                            // tabindex 0 makes the label span focusable by keyboard.
                            __builder2.AddAttribute(49, "tabindex", "0");
                            __builder2.AddAttribute(50, "brinorex-blazor");
                            __builder2.AddContent(51, prop.Label);
                            __builder2.CloseElement();
                        }));
                        __builder.CloseComponent();
                    }
                    else
                    {
                        /* label span */
                        __builder.OpenElement(52, "span");
                        __builder.AddAttribute(53, "class", "sx-inspector-label");
                        __builder.AddAttribute(54, "brinorex-blazor");
                        __builder.AddContent(55, prop.Label);
                        __builder.CloseElement();
                    }

                    // Full width value
                    __builder.OpenElement(56, "div");
                    __builder.AddAttribute(57, "class", "sx-inspector-control sx-inspector-control--full");
                    __builder.AddAttribute(58, "brinorex-blazor");
                    // Only Text, Number, Enum and StringList have editors in this branch. TextArea
                    // and Date match no case, so their value area stays empty.
                    switch (prop.Type)
                    {
                        case PropertyType.Text:
                            __builder.OpenComponent<SxInput>(59);
                            __builder.AddComponentParameter(60, "Value", prop.Value?.ToString() ?? "");
                            // IsPropDisabled also covers read-only items, although read-only items
                            // never reach this branch.
                            __builder.AddComponentParameter(61, "Disabled", IsPropDisabled(prop));
                            __builder.AddComponentParameter(62, "AriaLabel", prop.Label);
                            __builder.AddComponentParameter(63, "Compact", true);
                            // The lambda captures this loop's prop, so each editor updates its own
                            // item.
                            __builder.AddComponentParameter(64, "ValueChanged", EventCallback.Factory.Create<string>(this, v => OnPropChanged(prop, v)));
                            __builder.CloseComponent();
                            break;
                        case PropertyType.Number:
                            __builder.OpenComponent<SxNumberInput<double>>(65);
                            __builder.AddComponentParameter(66, "Value", Convert.ToDouble(prop.Value));
                            __builder.AddComponentParameter(67, "Disabled", IsPropDisabled(prop));
                            __builder.AddComponentParameter(68, "Compact", true);
                            __builder.AddComponentParameter(69, "AriaLabel", prop.Label);
                            // The editor reports a double, and OnNumberChanged stores it through
                            // OnPropChanged, so the item's Value becomes a double even if it
                            // started as an int.
                            __builder.AddComponentParameter(70, "ValueChanged", EventCallback.Factory.Create<double>(this, v => OnNumberChanged(prop, v)));
                            __builder.CloseComponent();
                            break;
                        case PropertyType.Enum:
                            __builder.OpenComponent<SxSelect<string>>(71);
                            __builder.AddComponentParameter(72, "Options", prop.Options);
                            __builder.AddComponentParameter(73, "Value", prop.Value?.ToString() ?? "");
                            __builder.AddComponentParameter(74, "Disabled", IsPropDisabled(prop));
                            __builder.AddComponentParameter(75, "Compact", true);
                            __builder.AddComponentParameter(76, "AriaLabel", prop.Label);
                            __builder.AddComponentParameter(77, "ValueChanged", EventCallback.Factory.Create<string>(this, v => OnPropChanged(prop, v)));
                            __builder.CloseComponent();
                            break;
                        case PropertyType.StringList:
                            __builder.OpenComponent<SxInput>(78);
                            // A List<string> is shown joined with ", ", e.g. ["a","b"] becomes "a,
                            // b".
                            __builder.AddComponentParameter(79, "Value", ConvertListToString(prop.Value));
                            __builder.AddComponentParameter(80, "Disabled", IsPropDisabled(prop));
                            __builder.AddComponentParameter(81, "AriaLabel", prop.Label);
                            __builder.AddComponentParameter(82, "Compact", true);
                            __builder.AddComponentParameter(83, "Placeholder", L["Inspector.CommaSeparatedHint"]);
                            // Typed text is split back into a List<string> by OnListPropChanged.
                            __builder.AddComponentParameter(84, "ValueChanged", EventCallback.Factory.Create<string>(this, v => OnListPropChanged(prop, v)));
                            __builder.CloseComponent();
                            break;
                    }
                    __builder.CloseElement(); // value
                    __builder.CloseElement(); // compact-vertical
                }
                else
                {
                    /* label */
                    if (!string.IsNullOrWhiteSpace(prop.Tooltip))
                    {
                        __builder.OpenComponent<SxTooltip>(85);
                        __builder.AddComponentParameter(86, "Content", prop.Tooltip);
                        __builder.AddComponentParameter(87, "Delay", 500);
                        __builder.AddComponentParameter(88, "MaxWidth", "18rem");
                        __builder.AddAttribute(89, "ChildContent", (RenderFragment)(__builder2 =>
                        {
                            /* label span with tooltip trigger */
                            __builder2.OpenElement(90, "span");
                            __builder2.AddAttribute(91, "class", "sx-inspector-label");
                            __builder2.AddAttribute(92, "style", "cursor: help; text-decoration: underline dashed 1px var(--sx-color-neutral-stroke-1); display: inline-block; max-width: 100%; white-space: nowrap; overflow: hidden; text-overflow: ellipsis;");
                            __builder2.AddAttribute(93, "tabindex", "0");
                            __builder2.AddAttribute(94, "brinorex-blazor");
                            __builder2.AddContent(95, prop.Label);
                            __builder2.CloseElement();
                        }));
                        __builder.CloseComponent();
                    }
                    else
                    {
                        /* label span */
                        __builder.OpenElement(96, "span");
                        __builder.AddAttribute(97, "class", "sx-inspector-label");
                        __builder.AddAttribute(98, "brinorex-blazor");
                        __builder.AddContent(99, prop.Label);
                        __builder.CloseElement();
                    }

                    /* value area */
                    __builder.OpenElement(100, "div");
                    __builder.AddAttribute(101, "class", "sx-inspector-control");
                    __builder.AddAttribute(102, "brinorex-blazor");

                    // This check comes before IsReadOnly, so dictionaries always render as a link
                    // or as the empty marker, even when read-only. That is how nested dictionaries
                    // in the dialog stay clickable.
                    if (prop.Type == PropertyType.Dictionary || IsDictionary(prop.Value))
                    {
                        // If Type is Dictionary but Value is not an IDictionary (OnParametersSet
                        // keeps an ordinary non-empty string such as "abc"), dict is null and the
                        // empty marker is shown.
                        var dict = prop.Value as System.Collections.IDictionary;
                        if (dict != null && dict.Count > 0)
                        {
                            /* dictionary link */
                            __builder.OpenElement(103, "a");
                            __builder.AddAttribute(104, "class", "sx-inspector-dict-link");
                            // Opens the dialog with this property's entries, one read-only row per
                            // entry.
                            __builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDictionaryDialog(prop)));
                            __builder.AddAttribute(106, "role", "button");
                            __builder.AddAttribute(107, "tabindex", "0");
                            __builder.AddAttribute(108, "brinorex-blazor");
                            // Shows the entry count followed by a fixed suffix, e.g. 3 entries
                            // show "3" plus that suffix.
                            __builder.AddContent(109, $"{dict.Count} 项");
                            __builder.CloseElement();
                        }
                        else
                        {
                            /* empty dictionary */
                            __builder.AddMarkupContent(110, "<span style=\"color: var(--sx-color-neutral-foreground-4);\" brinorex-blazor>空</span>");
                        }
                    }
                    else if (prop.IsReadOnly)
                    {
                        /* readonly-value */
                        __builder.OpenElement(111, "div");
                        __builder.AddAttribute(112, "class", "sx-inspector-readonly");
                        __builder.AddAttribute(113, "brinorex-blazor");
                        // Read-only values are shown as their ToString text, with null shown as an
                        // empty string.
                        __builder.AddContent(114, GetReadonlyValue(prop));
                        __builder.CloseElement();
                    }
                    else
                    {
                        // As in the compact branch, TextArea and Date have no case here and leave
                        // the control empty.
                        switch (prop.Type)
                        {
                            case PropertyType.Text:
                                __builder.OpenElement(115, "div");
                                __builder.AddAttribute(116, "class", "sx-inspector-control sx-inspector-control--stretch");
                                __builder.AddAttribute(117, "brinorex-blazor");

                                __builder.OpenComponent<SxInput>(118);
                                __builder.AddComponentParameter(119, "Value", prop.Value?.ToString() ?? "");
                                __builder.AddComponentParameter(120, "Disabled", IsPropDisabled(prop));
                                __builder.AddComponentParameter(121, "Compact", true);
                                __builder.AddComponentParameter(122, "Borderless", true);
                                __builder.AddComponentParameter(123, "ValueChanged", EventCallback.Factory.Create<string>(this, v => OnPropChanged(prop, v)));
                                __builder.CloseComponent();

                                __builder.CloseElement();
                                break;
                            case PropertyType.Number:
                                __builder.OpenElement(124, "div");
                                // Numbers get an extra class for right alignment.
                                __builder.AddAttribute(125, "class", "sx-inspector-control sx-inspector-control--stretch sx-inspector-control--align-right");
                                __builder.AddAttribute(126, "brinorex-blazor");

                                __builder.OpenComponent<SxNumberInput<double>>(127);
                                __builder.AddComponentParameter(128, "Value", Convert.ToDouble(prop.Value));
                                __builder.AddComponentParameter(129, "Disabled", IsPropDisabled(prop));
                                __builder.AddComponentParameter(130, "Compact", true);
                                __builder.AddComponentParameter(131, "Borderless", true);
                                __builder.AddComponentParameter(132, "ValueChanged", EventCallback.Factory.Create<double>(this, v => OnNumberChanged(prop, v)));
                                __builder.CloseComponent();

                                __builder.CloseElement();
                                break;
                            case PropertyType.Boolean:
                                __builder.OpenComponent<SxSwitch>(133);
                                // Any Value that is not a boxed bool, such as the string "true" or
                                // null, shows the switch as off.
                                __builder.AddComponentParameter(134, "Value", prop.Value is bool b && b);
                                __builder.AddComponentParameter(135, "Disabled", IsPropDisabled(prop));
                                __builder.AddComponentParameter(136, "AriaLabel", prop.Label);
                                // The new bool is boxed and stored as the item's Value.
                                __builder.AddComponentParameter(137, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => OnPropChanged(prop, v)));
                                __builder.CloseComponent();
                                break;
                            case PropertyType.Enum:
                                __builder.OpenElement(138, "div");
                                __builder.AddAttribute(139, "class", "sx-inspector-control sx-inspector-control--stretch");
                                __builder.AddAttribute(140, "brinorex-blazor");

                                __builder.OpenComponent<SxSelect<string>>(141);
                                // The options come straight from the item. The current Value is
                                // matched by its ToString text.
                                __builder.AddComponentParameter(142, "Options", prop.Options);
                                __builder.AddComponentParameter(143, "Value", prop.Value?.ToString() ?? "");
                                __builder.AddComponentParameter(144, "Disabled", IsPropDisabled(prop));
                                __builder.AddComponentParameter(145, "Compact", true);
                                __builder.AddComponentParameter(146, "Borderless", true);
                                __builder.AddComponentParameter(147, "ValueChanged", EventCallback.Factory.Create<string>(this, v => OnPropChanged(prop, v)));
                                __builder.CloseComponent();

                                __builder.CloseElement();
                                break;
                            case PropertyType.StringList:
                                __builder.OpenElement(148, "div");
                                __builder.AddAttribute(149, "class", "sx-inspector-control sx-inspector-control--stretch");
                                __builder.AddAttribute(150, "brinorex-blazor");

                                __builder.OpenComponent<SxInput>(151);
                                __builder.AddComponentParameter(152, "Value", ConvertListToString(prop.Value));
                                __builder.AddComponentParameter(153, "Disabled", IsPropDisabled(prop));
                                __builder.AddComponentParameter(154, "Compact", true);
                                __builder.AddComponentParameter(155, "Borderless", true);
                                // The placeholder text comes from the localizer.
                                __builder.AddComponentParameter(156, "Placeholder", L["Inspector.CommaSeparatedHint"]);
                                __builder.AddComponentParameter(157, "ValueChanged", EventCallback.Factory.Create<string>(this, v => OnListPropChanged(prop, v)));
                                __builder.CloseComponent();

                                __builder.CloseElement();
                                break;
                        }
                    }

                    /* close control */
                    __builder.CloseElement();
                }

                // Description and hint appear under the row in both the compact and the
                // side-by-side layouts.
                if (!string.IsNullOrWhiteSpace(prop.Description))
                {
                    /* description */
                    __builder.OpenElement(158, "div");
                    __builder.AddAttribute(159, "class", "sx-inspector-description");
                    __builder.AddAttribute(160, "brinorex-blazor");
                    __builder.AddContent(161, prop.Description);
                    __builder.CloseElement();
                }

                if (!string.IsNullOrWhiteSpace(prop.Hint))
                {
                    /* hint */
                    __builder.OpenElement(162, "div");
                    __builder.AddAttribute(163, "class", "sx-inspector-hint");
                    __builder.AddAttribute(164, "brinorex-blazor");
                    __builder.AddContent(165, prop.Hint);
                    __builder.CloseElement();
                }

                /* close row */
                __builder.CloseElement();
            }

            /* close group-content */
            __builder.CloseElement();

            /* close inspector-group */
            __builder.CloseElement();
        }

        /* close inspector-body */
        __builder.CloseElement();

        __builder.AddMarkupContent(166, "\n\n    ");
        // There is a single dialog per inspector, placed after all groups and reused for every
        // dictionary link.
        __builder.OpenComponent<SxDialog>(167);
        __builder.AddComponentParameter(168, "Title", _dictDialogTitle);
        __builder.AddComponentParameter(169, "Width", "550px");
        __builder.AddComponentParameter(170, "Open", (bool?)_dictDialogOpen);
        // Lets the dialog close itself by writing false back into _dictDialogOpen.
        __builder.AddComponentParameter(171, "OpenChanged", EventCallback.Factory.Create<bool>(this, __value => _dictDialogOpen = __value));
        __builder.AddAttribute(172, "ChildContent", (RenderFragment)(__builder2 => {
            // The nested inspector exists only while the dialog is open, so closing it removes the
            // child from the tree and runs its DisposeAsync, which unregisters the child's width
            // observer.
            if(_dictDialogOpen) {
                __builder2.OpenElement(173, "div");
                __builder2.AddAttribute(174, "style", "padding: var(--sx-spacing-md) 0;");
                __builder2.AddAttribute(175, "brinorex-blazor");

                // No OnUpdate is passed and every generated item is read-only, so nothing in the
                // nested inspector can be edited or reported.
                __builder2.OpenComponent<SxPropertyInspector>(176);
                __builder2.AddComponentParameter(177, "Groups", _dictGroups);
                // Label parsing is turned off so dictionary keys are shown exactly as they are.
                __builder2.AddComponentParameter(178, "EnableLabelAutoParsing", false);
                __builder2.CloseComponent();

                __builder2.CloseElement(); // div
            }
        }));
        __builder.CloseComponent();

        /* close host */
        __builder.CloseElement();
        #pragma warning restore CS0649, CS8019, CS8632
    }

    /// <summary>
    /// Used for the list placeholder text and, through GetText, for the dialog group title.
    /// </summary>
    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Items are changed in place by OnParametersSet and by edits that assign prop.Value, so the
    /// caller's objects reflect the changes.
    /// </summary>
    [Parameter] public List<PropertyResultGroup> Groups { get; set; } = new();
    [Parameter] public EventCallback<PropertyUpdateArgs> OnUpdate { get; set; }
    /// <summary>
    /// When true, OnParametersSet splits "Label (Tooltip)" labels; see the second loop there.
    /// </summary>
    [Parameter] public bool EnableLabelAutoParsing { get; set; } = false;
    /// <summary>
    /// A CSS length passed to the JavaScript observer on the first render. Changing it later does
    /// not re-register the observer.
    /// </summary>
    [Parameter] public string CompactWidthThreshold { get; set; } = "16rem";
    /// <summary>
    /// Also used as the splitter's minimum size for the label panel.
    /// </summary>
    [Parameter] public string LabelMinWidth { get; set; } = "6rem";
    [Parameter] public string ValueMinWidth { get; set; } = "2rem";

    /// <summary>
    /// Runs on every parameter update. Both passes are safe to repeat: normalized dictionaries stay
    /// dictionaries, and label parsing skips any item that already has a Tooltip, which the first
    /// parse always sets.
    /// </summary>
    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        // A null Groups skips normalization entirely.
        if (Groups == null) return;

        // Treat AdditionalAttributes and dictionary values as dictionary properties
        foreach (var group in Groups)
        {
            if (group.Properties == null) continue;

            foreach (var prop in group.Properties)
            {
                if (prop == null) continue;

                // A row is treated as a dictionary when its Label is exactly
                // "AdditionalAttributes", its Id ends with that word (both case-insensitive), it
                // is already typed Dictionary, or its Value implements IDictionary.
                if ((prop.Label != null && prop.Label.Equals("AdditionalAttributes", StringComparison.OrdinalIgnoreCase)) ||
                    (prop.Id != null && prop.Id.EndsWith("AdditionalAttributes", StringComparison.OrdinalIgnoreCase)) ||
                    prop.Type == PropertyType.Dictionary || IsDictionary(prop.Value))
                {
                    prop.Type = PropertyType.Dictionary;
                    
                    // Removes a hint that contains either marker phrase, since the dictionary link
                    // replaces that notice.
                    if (prop.Hint != null && (prop.Hint.Contains("does not support") || prop.Hint.Contains("不支持")))
                    {
                        prop.Hint = null;
                    }

                    // Replaces a null Value, the text "Dictionary", blank text or text containing
                    // either marker phrase with an empty Dictionary<string, object>, which renders
                    // as the empty marker. Any other string value is kept as it is.
                    if (prop.Value == null || 
                        (prop.Value is string s && (s == "Dictionary" || string.IsNullOrWhiteSpace(s) || s.Contains("not support") || s.Contains("不支持"))))
                    {
                        prop.Value = new Dictionary<string, object>();
                    }
                }
            }
        }

        // Everything below runs only when label parsing is enabled.
        if (!EnableLabelAutoParsing) return;

        // Automatically split "Label (Tooltip)" into Label and Tooltip if the string contains parentheses.
        foreach (var group in Groups)
        {
            if (group.Properties != null)
            {
                foreach (var prop in group.Properties)
                {
                    // Items that already have a tooltip, or have a blank label, are left
                    // unchanged.
                    if (prop != null && string.IsNullOrWhiteSpace(prop.Tooltip) && !string.IsNullOrWhiteSpace(prop.Label))
                    {
                        var trimmedLabel = prop.Label.Trim();
                        // Captures a lazy prefix, then optional whitespace, an ASCII or full-width
                        // opening parenthesis, non-empty inner text and a closing parenthesis at
                        // the end. For example, "Width (px)" gives prefix "Width" and inner text
                        // "px". The two bracket kinds may be mixed.
                        var match = System.Text.RegularExpressions.Regex.Match(trimmedLabel, @"^(.*?)\s*[\(（](.+?)[\)）]\s*$");
                        if (match.Success)
                        {
                            var prefix = match.Groups[1].Value.Trim();
                            var inParen = match.Groups[2].Value.Trim();

                            // "Looks like an id" means the text consists only of ASCII letters,
                            // digits, underscore, dot, question mark, whitespace or hyphen. An
                            // empty prefix fails this test because of the +.
                            var inParenLooksLikeId = System.Text.RegularExpressions.Regex.IsMatch(inParen, @"^[a-zA-Z0-9_\.\?\s\-]+$");
                            var prefixLooksLikeId = System.Text.RegularExpressions.Regex.IsMatch(prefix, @"^[a-zA-Z0-9_\.\?\s\-]+$");

                            // For "Größe (size)", the prefix is not id-like because ö is outside
                            // the set, while "size" is, so the label becomes "size" and the
                            // tooltip "Größe".
                            if (inParenLooksLikeId && !prefixLooksLikeId)
                            {
                                prop.Label = inParen;
                                prop.Tooltip = prefix;
                            }
                            else if (prefixLooksLikeId && !inParenLooksLikeId)
                            {
                                prop.Label = prefix;
                                prop.Tooltip = inParen;
                            }
                            else
                            {
                                prop.Label = inParen;
                                prop.Tooltip = prefix;
                            }
                        }
                        else if (System.Text.RegularExpressions.Regex.IsMatch(trimmedLabel, @"[\u4e00-\u9fa5]"))
                        {
                            prop.Tooltip = trimmedLabel;
                            if (!string.IsNullOrWhiteSpace(prop.Id))
                            {
                                // Uppercases only the first character of the Id, e.g. "fontSize"
                                // becomes "FontSize". If the Id is blank, the original label is
                                // kept.
                                prop.Label = char.ToUpper(prop.Id[0]) + prop.Id.Substring(1);
                            }
                        }
                    }
                }
            }
        }
    }

    protected override void OnInitialized()
    {
        // Generates an Id when none is given: "sx-prop-" plus the first 8 hex characters of a new
        // GUID. The Id is needed as the host element's id for the JavaScript observer and for the
        // storage key.
        if (string.IsNullOrEmpty(Id))
        {
            Id = "sx-prop-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
        _splitStorageKey = $"sx-inspector-split-{Id}";
    }

    /// <summary>
    /// The JavaScript work runs only on the first render, when the host element with this Id exists
    /// in the DOM.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _objRef = DotNetObjectReference.Create(this);
            try
            {
                // The observer gets the element id, the threshold and a callback reference. Any
                // failure is ignored, and the component then stays in the two-column layout.
                await JS.InvokeVoidAsync("sx_layout.observeElementWidth", Id, CompactWidthThreshold, _objRef);
            }
            catch { }

            // Load saved split position
            if (!string.IsNullOrWhiteSpace(_splitStorageKey))
            {
                try
                {
                    // A missing key returns null, which fails TryParse and keeps the default of
                    // 33.33.
                    var saved = await JS.InvokeAsync<string>("localStorage.getItem", _splitStorageKey);
                    // Parsed with the invariant culture to match how OnLabelSplitChanged writes
                    // the value, e.g. "40.5".
                    if (double.TryParse(saved, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var val))
                    {
                        _labelSplitPos = Math.Clamp(val, 0.0, 100.0);
                        // A re-render is needed because the first render already used the default
                        // width.
                        StateHasChanged();
                    }
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Called from JavaScript when the host's width crosses the threshold. It re-renders only when
    /// the mode actually changes.
    /// </summary>
    [JSInvokable]
    public Task OnCompactChanged(bool isCompact)
    {
        if (_isCompact != isCompact)
        {
            _isCompact = isCompact;
            StateHasChanged();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The clamp keeps stray drag values inside 0–100. The re-render runs before the save, so the
    /// layout updates even if storage fails, and storage errors are ignored.
    /// </summary>
    private async Task OnLabelSplitChanged(double pos)
    {
        _labelSplitPos = Math.Clamp(pos, 0.0, 100.0);
        await InvokeAsync(StateHasChanged);
        
        if (!string.IsNullOrWhiteSpace(_splitStorageKey))
        {
            try
            {
                // Written with the invariant culture so 40.5 is stored as "40.5" and not "40,5",
                // matching the parse on load.
                await JS.InvokeVoidAsync("localStorage.setItem", _splitStorageKey, _labelSplitPos.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch { }
        }
    }

    private string GetHostStyle()
    {
        // For example, the defaults produce "--sx-inspector-label-width: 33.33%",
        // "--sx-inspector-label-min: 6rem" and "--sx-inspector-value-min: 2rem", followed by the
        // caller's Style.
        return CombineStyle(
            $"--sx-inspector-label-width: {_labelSplitPos.ToString(System.Globalization.CultureInfo.InvariantCulture)}%",
            $"--sx-inspector-label-min: {LabelMinWidth}",
            $"--sx-inspector-value-min: {ValueMinWidth}",
            Style
        );
    }

    /// <summary>
    /// Outside compact mode every row gets the base class. In compact mode, Boolean and read-only
    /// rows get the toggle variant, because they stay side by side, and all other rows get the
    /// compact variant.
    /// </summary>
    private string GetRowClass(PropertyItem prop)
    {
        if (_isCompact)
        {
            return prop.Type == PropertyType.Boolean || prop.IsReadOnly
                ? "sx-inspector-row sx-inspector-row--compact-toggle"
                : "sx-inspector-row sx-inspector-row--compact";
        }
        return "sx-inspector-row";
    }

    /// <summary>
    /// Ignores edits when the component or item is disabled or read-only. The value is stored on
    /// the item before OnUpdate is awaited, so the parent already sees the updated item.
    /// </summary>
    private async Task OnPropChanged(PropertyItem prop, object newValue)
    {
        if (IsPropDisabled(prop)) return;
        prop.Value = newValue;
        await OnUpdate.InvokeAsync(new PropertyUpdateArgs { Id = prop.Id, Value = newValue });
    }

    /// <summary>
    /// A cleared number input (null) is stored and reported as 0.
    /// </summary>
    private async Task OnNumberChanged(PropertyItem prop, double? newValue)
    {
        await OnPropChanged(prop, newValue ?? 0);
    }

    /// <summary>
    /// With PreserveEmptyListEntries, the text is split on commas only and empty entries are kept:
    /// "a, ,b" becomes ["a","","b"]. Otherwise it is split on commas and spaces with empties
    /// dropped: "a, b c" becomes ["a","b","c"], and "New York" becomes ["New","York"].
    /// </summary>
    private async Task OnListPropChanged(PropertyItem prop, string newValue)
    {
        if (IsPropDisabled(prop)) return;
        var list = prop.PreserveEmptyListEntries
            ? newValue.Split(',').Select(value => value.Trim()).ToList()
            : newValue.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                      .Select(value => value.Trim())
                      .ToList();
        prop.Value = list;
        // The new List<string> replaces the item's Value and is also what gets reported.
        await OnUpdate.InvokeAsync(new PropertyUpdateArgs { Id = prop.Id, Value = list });
    }

    private bool IsPropDisabled(PropertyItem prop)
    {
        // Read-only counts as disabled, so every change handler rejects edits to read-only items.
        return IsDisabled || prop.IsDisabled || prop.IsReadOnly;
    }

    private string GetReadonlyValue(PropertyItem prop)
    {
        if (prop.Value == null) return "";
        return prop.Value.ToString() ?? "";
    }

    /// <summary>
    /// Only List&lt;string&gt; is joined. Any other value, such as a string[], falls back to its
    /// ToString text, and null becomes an empty string.
    /// </summary>
    private string ConvertListToString(object? value)
    {
        if (value is List<string> list)
        {
            return string.Join(", ", list);
        }
        return value?.ToString() ?? "";
    }

    private string GetValuePanelMinSize()
    {
        return $"calc({ValueMinWidth} + var(--sx-inspector-column-gap))";
    }

    /// <summary>
    /// Any IDictionary counts, whatever its key and value types.
    /// </summary>
    private bool IsDictionary(object? value)
    {
        return value is System.Collections.IDictionary;
    }

    /// <summary>
    /// A localizer result equal to the key itself is treated as a missing translation, and the
    /// fallback text is used instead.
    /// </summary>
    private string GetText(string key, string fallback)
    {
        if (L == null) return fallback;
        var value = L[key];
        return string.Equals(value, key, StringComparison.Ordinal) ? fallback : value;
    }

    /// <summary>
    /// Builds one read-only item per entry. bool entries become Boolean; int, long, double, float
    /// and decimal become Number; nested dictionaries become Dictionary; everything else (strings,
    /// null, short, byte and so on) becomes Text. A null key becomes an empty Id and label.
    /// </summary>
    private void OpenDictionaryDialog(PropertyItem prop)
    {
        // Does nothing when the value is not a dictionary.
        if (prop.Value is System.Collections.IDictionary dict)
        {
            _dictDialogTitle = prop.Label;
            var subGroup = new List<PropertyItem>();
            
            foreach (System.Collections.DictionaryEntry entry in dict)
            {
                string keyStr = entry.Key?.ToString() ?? "";
                object? val = entry.Value;
                
                PropertyType type = PropertyType.Text;
                if (val is bool) type = PropertyType.Boolean;
                else if (val is int || val is long || val is double || val is float || val is decimal) type = PropertyType.Number;
                else if (IsDictionary(val)) type = PropertyType.Dictionary;
                
                subGroup.Add(new PropertyItem
                {
                    Id = keyStr,
                    Label = keyStr,
                    Type = type,
                    Value = val,
                    IsReadOnly = true
                });
            }
            
            // Entries are shown in the dictionary's enumeration order, all in one group.
            _dictGroups = new List<PropertyResultGroup>
            {
                new PropertyResultGroup
                {
                    Title = GetText("Inspector.DictionaryTitle", "字典内容"),
                    Properties = subGroup
                }
            };
            // Opens the dialog and re-renders so the nested inspector is built.
            _dictDialogOpen = true;
            StateHasChanged();
        }
    }

    /// <summary>
    /// TextArea and Date exist as values but have no editor in BuildRenderTree, so their rows
    /// render an empty control unless read-only or dictionary.
    /// </summary>
    public enum PropertyType { Text, Number, Boolean, Enum, StringList, TextArea, Date, Dictionary }

    /// <summary>
    /// A mutable item shared with the caller. Render, parameter normalization and edit handlers all
    /// read and write its fields directly.
    /// </summary>
    public class PropertyItem
    {
        public string Id { get; set; } = "";
        public string Label { get; set; } = "";
        public PropertyType Type { get; set; }
        public object? Value { get; set; }
        public List<string> Options { get; set; } = new();
        /// <summary>
        /// Both option dictionaries compare keys case-insensitively.
        /// </summary>
        public Dictionary<string, List<string>> OptionAliases { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> OptionDescriptions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public bool IsReadOnly { get; set; }
        public bool IsDisabled { get; set; }
        /// <summary>
        /// Chooses between the two splitting rules in OnListPropChanged.
        /// </summary>
        public bool PreserveEmptyListEntries { get; set; }
        /// <summary>
        /// Shown under the row when not blank. OnParametersSet clears it for dictionary rows that
        /// contain a marker phrase.
        /// </summary>
        public string? Hint { get; set; }
        /// <summary>
        /// When blank and label parsing is on, it may be filled from the label by OnParametersSet.
        /// </summary>
        public string? Tooltip { get; set; }
        public string? Description { get; set; }
    }

    public class PropertyResultGroup
    {
        public string Title { get; set; } = "";
        public List<PropertyItem> Properties { get; set; } = new();
    }

    /// <summary>
    /// Sent through OnUpdate. Value holds the stored object: a string, boxed bool, double or
    /// List&lt;string&gt;.
    /// </summary>
    public class PropertyUpdateArgs
    {
        public string Id { get; set; } = "";
        public object? Value { get; set; }
    }
    /// <summary>
    /// Unregisters the width observer by Id, ignoring errors, before disposing the reference so no
    /// JavaScript callback can target a released object.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await JS.InvokeVoidAsync("sx_layout.unobserveElementWidth", Id);
        }
        catch { }
        _objRef?.Dispose();
    }
}

/*
 * Renders a generic dropdown select: a combobox trigger that shows the current value, selected
 * capsules or a placeholder, and, while open, a listbox popup of options taken from Items or
 * Options. It supports single or multiple selection, filtering, grouping, virtualization and
 * reordering by drag or keyboard. OnParametersSet reconciles the parent's item list with a locally
 * held reordered copy, and BuildRenderTree reads the filtered view of that copy while keeping an
 * active-option index for keyboard navigation. After each render, OnAfterRenderAsync loads a
 * JavaScript module once, then registers or removes dismissal, reorder, portal and scroll handling
 * as the open state changes; that script calls back through the JSInvokable methods. Changes flow
 * back to the parent through the *Changed callbacks and ItemsReordered, and DisposeAsync releases
 * every registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components.Web.Virtualization;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Options are matched everywhere with EqualityComparer&lt;TValue&gt;.Default, so two equal items
/// count as the same option: index lookups return the first match, and selection, active
/// highlighting and reorder identity are shared between them. The component is async-disposable
/// because releasing its script registrations needs awaited interop calls.
/// </summary>
public class SxSelect<TValue> : SxComponentBase, IAsyncDisposable
{
    [Inject] private BrinoRex.Core.IBrinoRexLocalizer L { get; set; } = default!;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Captured from the combobox container div, which is the element FocusAsync moves focus to.
    /// </summary>
    private ElementReference _containerRef;

    // Stable IDs for portal positioning
    private readonly string _anchorId = $"sx-sel-anchor-{Guid.NewGuid():N}";
    /// <summary>
    /// Every script registration (dismiss, reorder, portal, scroll) is keyed by this popup ID, so
    /// registering and unregistering must pass the same value. The listbox ID below also prefixes
    /// each option element ID, which aria-controls and aria-activedescendant refer to.
    /// </summary>
    private readonly string _popupId = $"sx-sel-popup-{Guid.NewGuid():N}";
    private readonly string _listboxId = $"sx-sel-list-{Guid.NewGuid():N}";

    // Scoped style attribute applied to every rendered element
    private const string ScopeAttribute = "brinorex-blazor";

    /// <summary>
    /// Starts as the same in-flow absolute style as InitialPopupStyle. Each open resets it through
    /// GetInitialPopupStyle, and a successful position calculation replaces it with fixed pixel
    /// coordinates.
    /// </summary>
    private string _popupStyle = "position: absolute; top: calc(100% + var(--sx-spacing-xs)); left: 0; min-width: 100%; width: max-content; visibility: visible; opacity: 1; pointer-events: auto;";
    /// <summary>
    /// Written to data-sx-placement on the popup; reset on open and then set to the placement the
    /// position script returns.
    /// </summary>
    private string _popupPlacement = "bottom";

    /// <summary>
    /// Snapshot of the source list from the previous parameter pass. OnParametersSet compares
    /// against it to tell a real change from the parent apart from a re-render with the same items.
    /// </summary>
    private TValue[] _lastSourceItems = [];
    /// <summary>
    /// The displayed order while reordering is supported, so that a local move survives re-renders;
    /// null whenever reordering is off, in which case the source list is read directly.
    /// </summary>
    private IReadOnlyList<TValue>? _orderedItems;
    private bool _hasSourceItemsSnapshot;
    /// <summary>
    /// Set after ItemsReordered is raised to a bound handler. While it stays true, a parent that
    /// still sends the old list does not overwrite the local order; it clears once the parent sends
    /// the new order or a different list.
    /// </summary>
    private bool _awaitingExternalOrderConfirmation;
    /// <summary>
    /// Text placed in the polite live region after each reorder attempt, so screen readers hear the
    /// result.
    /// </summary>
    private string? _reorderAnnouncement;
    /// <summary>
    /// Maps items to generated identity strings. Lookup is a linear scan by equality, and new
    /// entries are appended the first time an item is seen.
    /// </summary>
    private readonly List<ReorderIdentityEntry> _reorderIdentityEntries = new();
    /// <summary>
    /// Index into the filtered list returned by GetItemsCollection, not the full list; -1 means no
    /// active option.
    /// </summary>
    private int _activeOptionIndex = -1;

    // Positioning State
    private bool _isDisposed;
    /// <summary>
    /// Limits position measurement to once per open; cleared on open and on close.
    /// </summary>
    private bool _isPositionCalculated;
    /// <summary>
    /// Open state as of the last OnAfterRenderAsync, used to catch the open and close transitions
    /// even when the parent changes Open directly.
    /// </summary>
    private bool _wasOpen;
    /// <summary>
    /// True after the popup element was moved into a portal; closing and disposing then ask the
    /// script to remove it again.
    /// </summary>
    private bool _movedToPortal;
    private bool _scrollWatcherRegistered;
    /// <summary>
    /// The dismiss registration records which reorder-guard setting it was made with (next field),
    /// so a change in that setting forces a new registration.
    /// </summary>
    private bool _dismissRegistered;
    private bool _dismissReorderGuardEnabled;
    private bool _reorderRegistered;
    /// <summary>
    /// These three fields let a click that follows a pointerdown on the same option be skipped, so
    /// one press does not select twice; the version number keeps an older reset timer from clearing
    /// a newer suppression.
    /// </summary>
    private bool _suppressNextOptionClick;
    private int _pointerSelectionVersion;
    private TValue? _lastPointerSelectedItem;

    /// <summary>
    /// Null until the dynamic import finishes. Every interop call is guarded by a null check, so
    /// the popup still opens without script support; it just keeps the initial CSS placement.
    /// </summary>
    private IJSObjectReference? _jsPositionModule;
    /// <summary>
    /// Created on first render, or lazily on open, and disposed at the end of DisposeAsync, after
    /// all registrations that received it have been removed.
    /// </summary>
    private DotNetObjectReference<SxSelect<TValue>>? _objRef; // 用于 JS 回调

    // Base Parameters
    [Parameter] public string? Label { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    /// <summary>
    /// Items wins when both are set; Options is read only when Items is null.
    /// </summary>
    [Parameter] public IEnumerable<TValue>? Options { get; set; }
    [Parameter] public IEnumerable<TValue>? Items { get; set; }
    /// <summary>
    /// Single-selection value. In multiple mode SelectedValues is used instead, and Value only
    /// feeds the agent hook registered on first render.
    /// </summary>
    [Parameter] public TValue? Value { get; set; }
    [Parameter] public EventCallback<TValue?> ValueChanged { get; set; }
    /// <summary>
    /// Alias of Value: the getter and setter go straight to Value, so binding either one drives the
    /// same state. A single selection raises both ValueChanged and SelectedOptionChanged.
    /// </summary>
    [Parameter]
    public TValue? SelectedOption
    {
        get => Value;
        set => Value = value;
    }
    [Parameter] public EventCallback<TValue?> SelectedOptionChanged { get; set; }
    /// <summary>
    /// Replaced with a new list on every toggle, remove or clear, and the component assigns the new
    /// list to this property itself before raising SelectedValuesChanged.
    /// </summary>
    [Parameter] public IEnumerable<TValue>? SelectedValues { get; set; }
    [Parameter] public EventCallback<IEnumerable<TValue>?> SelectedValuesChanged { get; set; }
    [Parameter] public bool Multiple { get; set; } = false;
    [Parameter] public bool ShowSelectedValueRemoveButton { get; set; } = true;
    [Parameter] public bool SingleLine { get; set; } = false;
    [Parameter] public bool AllowClear { get; set; } = false;
    /// <summary>
    /// When null, or when it returns null, GetLabel falls back to the item's ToString and then to
    /// an empty string.
    /// </summary>
    [Parameter] public Func<TValue, string>? LabelSelector { get; set; }
    [Parameter] public Func<TValue, string>? IconSelector { get; set; }
    [Parameter] public Func<TValue, string>? OptionStyleSelector { get; set; }
    [Parameter] public Func<TValue, string>? ValueStyleSelector { get; set; }
    [Parameter] public Func<TValue, bool>? DisabledOptionSelector { get; set; }
    /// <summary>
    /// When set, every non-virtualized option is wrapped in a host div keyed by this value, so the
    /// render diff follows items by key instead of by position.
    /// </summary>
    [Parameter] public Func<TValue, object>? OptionKeySelector { get; set; }
    [Parameter] public bool Reorderable { get; set; } = false;
    /// <summary>
    /// Checked per item after the component-wide conditions; a null selector treats every enabled
    /// option as movable.
    /// </summary>
    [Parameter] public Func<TValue, bool>? ReorderableOptionSelector { get; set; }
    [Parameter] public EventCallback<SxSelectItemsReorderedEventArgs<TValue>> ItemsReordered { get; set; }
    [Parameter] public bool Filterable { get; set; } = false;
    /// <summary>
    /// A non-null value overrides the internal filter text, so a parent that binds it fully
    /// controls what is filtered.
    /// </summary>
    [Parameter] public string? FilterText { get; set; }
    [Parameter] public EventCallback<string?> FilterTextChanged { get; set; }
    [Parameter] public string? FilterPlaceholder { get; set; }
    /// <summary>
    /// Replaces the default rule, which is a case-insensitive substring match on the label.
    /// </summary>
    [Parameter] public Func<TValue, string, bool>? FilterPredicate { get; set; }
    /// <summary>
    /// Setting a grouping function turns reordering off, and GetReorderDisabledReason reports it as
    /// grouped.
    /// </summary>
    [Parameter] public Func<TValue, string>? GroupSelector { get; set; }
    /// <summary>
    /// Both OptionText and ItemText read and write LabelSelector, so whichever of the three is
    /// assigned last decides the label.
    /// </summary>
    [Parameter]
    public Func<TValue, string>? OptionText
    {
        get => LabelSelector;
        set => LabelSelector = value;
    }

    [Parameter]
    public Func<TValue, string>? ItemText
    {
        get => LabelSelector;
        set => LabelSelector = value;
    }
    [Parameter] public SxInputAppearance Appearance { get; set; }
    [Parameter] public bool Compact { get; set; } = false;
    [Parameter] public bool Borderless { get; set; } = false;
    [Parameter] public bool Autofocus { get; set; } = false;
    [Parameter] public string? AriaLabel { get; set; }
    /// <summary>
    /// Two-way bindable, but the component also writes it itself when opening, closing, selecting
    /// or being dismissed by the script, and then raises OpenChanged.
    /// </summary>
    [Parameter] public bool Open { get; set; } = false;
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }
    [Parameter] public bool ReadOnly { get; set; } = false;
    [Parameter] public bool Required { get; set; } = false;
    /// <summary>
    /// Passed to the popup as the --sx-select-popup-max-height CSS variable instead of as a direct
    /// height.
    /// </summary>
    [Parameter] public string? Height { get; set; } = null;
    [Parameter] public string? Width { get; set; } = null;
    /// <summary>
    /// With AutoWidth on, the popup is not stretched to the anchor width, both in the initial style
    /// and in what the position script is asked to do.
    /// </summary>
    [Parameter] public bool AutoWidth { get; set; } = false;
    /// <summary>
    /// Virtualization takes precedence over grouping when rendering and also turns off reordering.
    /// </summary>
    [Parameter] public bool Virtualize { get; set; } = false;
    /// <summary>
    /// Estimated height of each option in pixels, required by <see cref="Virtualize"/>
    /// for stable scroll measurement. For single-line <see cref="SxIcon"/> content, keep
    /// this at or above the icon scaled box so the highlight height and Virtualize offsets
    /// match the rendered option.
    /// </summary>
    [Parameter] public float VirtualItemSize { get; set; } = 40f;
    /// <summary>
    /// Number of items rendered above and below the viewport when <see cref="Virtualize"/> is enabled.
    /// </summary>
    [Parameter] public int VirtualOverscanCount { get; set; } = 5;
    [Parameter] public RenderFragment? EmptyTemplate { get; set; }
    [Parameter] public RenderFragment? LoadingTemplate { get; set; }
    [Parameter] public RenderFragment<TValue>? OptionTemplate { get; set; }
    [Parameter] public RenderFragment<TValue>? ValueTemplate { get; set; }
    [Parameter] public RenderFragment<TValue>? SelectedValueTemplate { get; set; }
    /// <summary>
    /// Below and any value other than Above or Auto map to "bottom" in GetPreferredPlacement; Auto
    /// is sent to the position script as "auto".
    /// </summary>
    [Parameter]
    public SelectPosition Position { get; set; } = SelectPosition.Below;

    /// <summary>
    /// OnOpen and OnClose fire after OpenChanged, on every open and close path, including closes
    /// started by the script.
    /// </summary>
    [Parameter]
    public EventCallback OnOpen { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// The filtered items are computed once for the whole render, and EnsureActiveOption runs
    /// before any markup is produced so that aria-activedescendant and each option's active class
    /// read the same index. Sequence numbers are fixed per call site, which keeps the render diff
    /// stable across branches.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var items = GetItemsCollection();
        EnsureActiveOption(items);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetGroupClass());
        builder.AddAttribute(3, "style", GetWrapperStyle());
        builder.AddAttribute(4, "title", Title);
        // Emits "virtualized" or "grouped" when Reorderable is set but cannot take effect;
        // otherwise the attribute value is null.
        builder.AddAttribute(5, "data-sx-reorder-disabled-reason", GetReorderDisabledReason());
        builder.AddMultipleAttributes(6, AdditionalAttributes);
        // A name-only attribute that tags the element for the scoped styles; the same attribute is
        // added to every element rendered here.
        builder.AddAttribute(7, ScopeAttribute);

        // The live region is rendered only when reordering is active, and it holds the latest
        // reorder announcement.
        if (IsReorderConfigurationSupported)
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "sx-select-reorder-status");
            builder.AddAttribute(10, "role", "status");
            builder.AddAttribute(11, "aria-live", "polite");
            builder.AddAttribute(12, "aria-atomic", "true");
            builder.AddAttribute(13, ScopeAttribute);
            builder.AddContent(14, _reorderAnnouncement);
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(Label))
        {
            builder.OpenElement(15, "label");
            builder.AddAttribute(16, "class", "sx-select-label");
            builder.AddAttribute(17, "for", Id);
            builder.AddAttribute(18, ScopeAttribute);
            builder.AddContent(19, Label);
            builder.CloseElement();
        }

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "id", _anchorId);
        builder.AddAttribute(22, "class", CombineClass("sx-select-container", IsDisabled ? "sx-is-disabled" : null, ReadOnly ? "sx-is-readonly" : null));
        // Disabled removes the control from the tab order with -1; otherwise a null TabIndex
        // becomes 0.
        builder.AddAttribute(23, "tabindex", IsDisabled ? -1 : TabIndex.GetValueOrDefault());
        builder.AddAttribute(24, "accesskey", AccessKey);
        builder.AddAttribute(25, "autofocus", Autofocus);
        builder.AddAttribute(26, "role", "combobox");
        builder.AddAttribute(27, "aria-haspopup", "listbox");
        builder.AddAttribute(28, "aria-expanded", Open ? "true" : "false");
        builder.AddAttribute(29, "aria-controls", Open ? _listboxId : null);
        // Points at the active option's element ID only while the popup is open and the index is
        // within the filtered list.
        builder.AddAttribute(30, "aria-activedescendant",
            Open && _activeOptionIndex >= 0 && _activeOptionIndex < items.Count ? GetOptionElementId(items[_activeOptionIndex]) : null);
        builder.AddAttribute(31, "aria-label", AriaLabel);
        builder.AddAttribute(32, "aria-keyshortcuts", IsReorderConfigurationSupported ? "Alt+ArrowUp Alt+ArrowDown" : null);
        builder.AddAttribute(33, "aria-disabled", IsDisabled ? "true" : null);
        builder.AddAttribute(34, "aria-readonly", ReadOnly ? "true" : null);
        builder.AddAttribute(35, "aria-required", Required ? "true" : null);
        builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDropdown));
        // Stops the trigger click from bubbling to ancestor elements after ToggleDropdown runs.
        builder.AddEventStopPropagationAttribute(37, "onclick", true);
        builder.AddAttribute(38, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDownAsync));
        // Default key handling is prevented only while the popup is open, so arrow keys and space
        // move the highlight instead of scrolling the page; while closed, keys keep their default
        // behavior.
        builder.AddEventPreventDefaultAttribute(39, "onkeydown", Open);
        builder.AddAttribute(40, ScopeAttribute);
        builder.AddElementReferenceCapture(41, element => _containerRef = element);

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "sx-select-trigger");
        builder.AddAttribute(44, ScopeAttribute);
        // Display precedence: the loading indicator first, then capsules for a non-empty multiple
        // selection, then the single value, then the placeholder.
        if (Loading)
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "sx-select-loading");
            builder.AddAttribute(47, ScopeAttribute);
            if (LoadingTemplate is not null)
            {
                builder.AddContent(48, LoadingTemplate);
            }
            else
            {
                builder.AddMarkupContent(49, "<span class=\"sx-select-spinner\" brinorex-blazor></span>");
                builder.OpenElement(50, "span");
                builder.AddAttribute(51, ScopeAttribute);
                builder.AddContent(52, L["Select.Loading"]);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (Multiple && SelectedValues is not null && SelectedValues.Any())
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "sx-select-capsules");
            builder.AddAttribute(55, ScopeAttribute);
            foreach (var selected in SelectedValues)
            {
                builder.OpenElement(56, "div");
                builder.AddAttribute(57, "class", "sx-select-capsule");
                builder.AddAttribute(58, ScopeAttribute);
                if (SelectedValueTemplate is not null)
                {
                    builder.AddContent(59, SelectedValueTemplate(selected));
                }
                else
                {
                    var capsuleIcon = GetIcon(selected);
                    if (!string.IsNullOrEmpty(capsuleIcon))
                    {
                        builder.OpenComponent<SxIcon>(60);
                        builder.AddComponentParameter(61, "Name", capsuleIcon);
                        builder.AddComponentParameter(62, "Class", "sx-select-capsule-icon");
                        builder.AddComponentParameter(63, "ColorKey", GetItemColorKey(selected, capsuleIcon));
                        builder.CloseComponent();
                    }

                    builder.OpenElement(65, "span");
                    builder.AddAttribute(66, "class", "sx-select-capsule-label");
                    builder.AddAttribute(67, "style", GetValueStyle(selected));
                    builder.AddAttribute(68, ScopeAttribute);
                    builder.AddContent(69, GetLabel(selected));
                    builder.CloseElement();
                }

                if (ShowSelectedValueRemoveButton)
                {
                    builder.OpenElement(75, "span");
                    builder.AddAttribute(76, "class", "sx-select-capsule-remove-button");
                    // Each lambda captures its own loop variable, so every remove button removes
                    // its own capsule's item.
                    builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveValue(selected)));
                    builder.AddEventStopPropagationAttribute(78, "onclick", true);
                    builder.AddAttribute(79, ScopeAttribute);
                    builder.OpenComponent<SxIcon>(80);
                    builder.AddComponentParameter(81, "Name", "xmark");
                    builder.AddComponentParameter(82, "Class", "sx-select-capsule-remove");
                    builder.AddComponentParameter(83, "ColorKey", GetItemColorKey(selected, "remove"));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (!Multiple && Value is not null)
        {
            builder.OpenElement(84, "span");
            builder.AddAttribute(85, "class", "sx-select-value");
            builder.AddAttribute(86, ScopeAttribute);
            if (ValueTemplate is not null)
            {
                builder.AddContent(87, ValueTemplate(Value));
            }
            else
            {
                var valueIcon = GetIcon(Value);
                if (!string.IsNullOrEmpty(valueIcon))
                {
                    builder.OpenComponent<SxIcon>(88);
                    builder.AddComponentParameter(89, "Name", valueIcon);
                    builder.AddComponentParameter(90, "Class", "sx-select-value-icon");
                    builder.AddComponentParameter(91, "ColorKey", GetItemColorKey(Value, valueIcon));
                    builder.CloseComponent();
                }

                builder.OpenElement(93, "span");
                builder.AddAttribute(94, "class", "sx-select-value-text");
                builder.AddAttribute(95, "style", GetValueStyle(Value));
                builder.AddAttribute(96, ScopeAttribute);
                builder.AddContent(97, GetLabel(Value));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(103, "span");
            builder.AddAttribute(104, "class", "sx-select-placeholder");
            builder.AddAttribute(105, ScopeAttribute);
            builder.AddContent(106, EffectivePlaceholder);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", GetActionsClass());
        builder.AddAttribute(110, ScopeAttribute);
        // The same four conditions decide the clearable class in GetActionsClass, so the class and
        // the button appear together.
        if (AllowClear && HasValue && !IsDisabled && !ReadOnly)
        {
            builder.OpenElement(111, "span");
            builder.AddAttribute(112, "class", "sx-select-clear-button");
            builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
            builder.AddEventStopPropagationAttribute(114, "onclick", true);
            builder.AddAttribute(115, ScopeAttribute);
            builder.OpenComponent<SxIcon>(116);
            builder.AddComponentParameter(117, "Name", "circle-xmark");
            builder.AddComponentParameter(118, "Class", "sx-select-clear");
            builder.AddComponentParameter(119, "ColorKey", GetControlColorKey("clear"));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.OpenComponent<SxIcon>(120);
        builder.AddComponentParameter(121, "Name", "chevron-down");
        builder.AddComponentParameter(122, "Class", "sx-select-arrow " + (Open ? "sx-is-open" : ""));
        builder.AddComponentParameter(123, "ColorKey", GetControlColorKey("dropdown"));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // The popup and its listbox exist in the DOM only while Open is true. That is why the
        // script registrations that need the popup ID happen in OnAfterRenderAsync, after this
        // markup has rendered.
        if (Open)
        {
            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", GetPopupClass());
            builder.AddAttribute(126, "id", _popupId);
            builder.AddAttribute(127, "data-sx-placement", _popupPlacement);
            builder.AddAttribute(128, "style", GetPopupStyle());
            // Stops clicks inside the popup from bubbling to ancestor elements.
            builder.AddEventStopPropagationAttribute(129, "onclick", true);
            builder.AddAttribute(130, ScopeAttribute);

            builder.OpenElement(131, "div");
            builder.AddAttribute(132, "class", GetListClass());
            builder.AddAttribute(133, "role", "listbox");
            builder.AddAttribute(134, "id", _listboxId);
            builder.AddAttribute(135, "aria-multiselectable", Multiple ? "true" : null);
            builder.AddAttribute(136, ScopeAttribute);

            // The filter input is bound one way: its value comes from EffectiveFilterText, and
            // each keystroke goes through SetFilterTextAsync. Its click and keydown events stop at
            // the input.
            if (Filterable)
            {
                builder.OpenElement(137, "div");
                builder.AddAttribute(138, "class", "sx-select-filter");
                builder.AddAttribute(139, ScopeAttribute);
                builder.OpenElement(140, "input");
                builder.AddAttribute(141, "class", "sx-select-filter-input");
                builder.AddAttribute(142, "type", "text");
                builder.AddAttribute(143, "value", EffectiveFilterText);
                builder.AddAttribute(144, "placeholder", EffectiveFilterPlaceholder);
                builder.AddAttribute(145, "aria-label", EffectiveFilterPlaceholder);
                builder.AddAttribute(146, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SetFilterTextAsync));
                builder.AddEventStopPropagationAttribute(147, "onclick", true);
                builder.AddEventStopPropagationAttribute(148, "onkeydown", true);
                builder.AddAttribute(149, ScopeAttribute);
                builder.CloseElement();
                builder.CloseElement();
            }

            // With no items after filtering, EmptyTemplate replaces the default empty message; the
            // filter input above stays visible so the filter can be changed.
            if (items.Count == 0)
            {
                if (EmptyTemplate is not null)
                {
                    builder.AddContent(150, EmptyTemplate);
                }
                else
                {
                    builder.OpenElement(151, "div");
                    builder.AddAttribute(152, "class", "sx-select-empty");
                    builder.AddAttribute(153, ScopeAttribute);
                    builder.AddContent(154, L["Select.NoData"]);
                    builder.CloseElement();
                }
            }
            else if (Virtualize)
            {
                builder.OpenComponent<Virtualize<TValue>>(155);
                builder.AddComponentParameter(156, "Items", (ICollection<TValue>)items);
                builder.AddComponentParameter(157, "ItemSize", VirtualItemSize);
                builder.AddComponentParameter(158, "OverscanCount", VirtualOverscanCount);
                builder.AddAttribute(159, "ChildContent", (RenderFragment<TValue>)(opt => optionBuilder =>
                {
                    optionBuilder.AddContent(160, RenderOption(opt));
                }));
                builder.CloseComponent();
            }
            else if (GroupSelector is not null)
            {
                foreach (var group in GetGroupedItems(items))
                {
                    if (!string.IsNullOrWhiteSpace(group.Key))
                    {
                        builder.OpenElement(161, "div");
                        builder.AddAttribute(162, "class", "sx-select-group-header");
                        builder.AddAttribute(163, "role", "presentation");
                        builder.AddAttribute(164, ScopeAttribute);
                        builder.AddContent(165, group.Key);
                        builder.CloseElement();
                    }

                    foreach (var opt in group.Items)
                    {
                        if (OptionKeySelector is not null)
                        {
                            builder.OpenElement(166, "div");
                            builder.AddAttribute(167, "class", "sx-select-option-key-host");
                            builder.AddAttribute(168, "role", "presentation");
                            builder.AddAttribute(169, ScopeAttribute);
                            builder.SetKey(GetOptionKey(opt));
                            builder.AddContent(170, RenderOption(opt));
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.AddContent(171, RenderOption(opt));
                        }
                    }
                }
            }
            else
            {
                foreach (var opt in items)
                {
                    if (OptionKeySelector is not null)
                    {
                        builder.OpenElement(172, "div");
                        builder.AddAttribute(173, "class", "sx-select-option-key-host");
                        builder.AddAttribute(174, "role", "presentation");
                        builder.AddAttribute(175, ScopeAttribute);
                        builder.SetKey(GetOptionKey(opt));
                        builder.AddContent(176, RenderOption(opt));
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddContent(177, RenderOption(opt));
                    }
                }
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Same result as IsSelected further down: equality with Value in single mode, membership in
    /// SelectedValues in multiple mode.
    /// </summary>
    private bool IsOptionSelected(TValue opt)
        => !Multiple ? EqualityComparer<TValue>.Default.Equals(Value, opt) : SelectedValues?.Contains(opt) == true;
    /// <summary>
    /// In single mode this is always true for non-nullable value types; in multiple mode it needs
    /// at least one selected value.
    /// </summary>
    private bool HasValue
            => !Multiple ? Value is not null : SelectedValues?.Any() == true;
    private string EffectivePlaceholder => Placeholder ?? L["Select.Placeholder"];
    // Backing field for the filter text when no FilterTextChanged handler is bound
    private string? _internalFilterText;
    /// <summary>
    /// Which of the two sources is written to is decided in SetFilterTextAsync, depending on
    /// whether FilterTextChanged has a handler.
    /// </summary>
    private string? EffectiveFilterText => FilterText ?? _internalFilterText;
    private string EffectiveFilterPlaceholder => FilterPlaceholder ?? L["Select.FilterPlaceholder"];

    /// <summary>
    /// Fallback chain: selector result, then ToString, then an empty string, so a null item yields
    /// "".
    /// </summary>
    private string GetLabel(TValue item) => LabelSelector?.Invoke(item) ?? item?.ToString() ?? "";
    private string? GetOptionStyle(TValue item) => OptionStyleSelector?.Invoke(item);
    /// <summary>
    /// A value with no value-specific style falls back to its option style.
    /// </summary>
    private string? GetValueStyle(TValue item) => ValueStyleSelector?.Invoke(item) ?? GetOptionStyle(item);
    /// <summary>
    /// A blank or whitespace icon name counts as no icon, which switches option content to the
    /// checkbox icon.
    /// </summary>
    private string? GetIcon(TValue item)
        => IconSelector?.Invoke(item) is string icon && !string.IsNullOrWhiteSpace(icon)
            ? icon
            : null;
    private string GetItemColorKey(TValue item, string? iconName)
        => SxIconColorKey.From(GetLabel(item), item, iconName);
    private string GetControlColorKey(string iconName)
        => SxIconColorKey.From(Label, Placeholder, Id, iconName, AriaLabel);
    /// <summary>
    /// Selected items get a monochrome color context for their icon; unselected items get none.
    /// </summary>
    private SxIconColorfulContext? GetSelectedIconColorfulContext(TValue item)
        => IsSelected(item) ? SxIconColorfulContext.Monochrome : null;
    private string GetItemIconClass(TValue item)
        => CombineClass("sx-select-item-icon", IsSelected(item) ? "sx-is-selected" : null);

    /// <summary>
    /// Reconciles the parent's list with the local order. Example with reordering on: the source is
    /// [A,B,C] and the user moves C to the top, so the local order is [C,A,B] and confirmation is
    /// pending. If the parent re-renders still sending [A,B,C], that equals the snapshot and the
    /// local order is kept. If it sends [C,A,B], that equals the local order and the pending flag
    /// clears. If it sends [D], that differs from both, so [D] is adopted.
    /// </summary>
    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        var sourceItems = GetSourceItemsCollection();
        // With reordering off, the local order is dropped and only the snapshot is kept, so
        // turning reordering on later starts from a fresh comparison.
        if (!IsReorderConfigurationSupported)
        {
            _orderedItems = null;
            _lastSourceItems = sourceItems.ToArray();
            _hasSourceItemsSnapshot = true;
            _awaitingExternalOrderConfirmation = false;
            return;
        }

        // The first pass with reordering on copies the source into the local order.
        if (_orderedItems is null)
        {
            _orderedItems = sourceItems.ToArray();
        }
        else if (_awaitingExternalOrderConfirmation)
        {
            if (sourceItems.SequenceEqual(_orderedItems))
            {
                _awaitingExternalOrderConfirmation = false;
            }
            else if (!_hasSourceItemsSnapshot || !sourceItems.SequenceEqual(_lastSourceItems))
            {
                _orderedItems = sourceItems.ToArray();
                _awaitingExternalOrderConfirmation = false;
            }
        }
        else if (!_hasSourceItemsSnapshot || !sourceItems.SequenceEqual(_lastSourceItems))
        {
            if (!sourceItems.SequenceEqual(_orderedItems))
            {
                _orderedItems = sourceItems.ToArray();
            }
        }

        // The snapshot is refreshed on every pass, so the next comparison is always against the
        // parent's most recent list.
        _lastSourceItems = sourceItems.ToArray();
        _hasSourceItemsSnapshot = true;
    }

    /// <summary>
    /// Returns the full list unchanged when filtering is off or the text is blank; otherwise it
    /// returns a new filtered array. Indices such as _activeOptionIndex and option element IDs
    /// therefore refer to positions in the filtered view.
    /// </summary>
    private IList<TValue> GetItemsCollection()
    {
        var allItems = GetAllItemsCollection();
        var filterText = EffectiveFilterText;
        if (!Filterable || string.IsNullOrWhiteSpace(filterText))
            return allItems;

        return allItems.Where(item => MatchesFilter(item, filterText)).ToArray();
    }

    private IList<TValue> GetAllItemsCollection()
    {
        // While reordering is supported, the local order overrides the source. It is always
        // assigned an array, so the IList cast succeeds without copying.
        if (IsReorderConfigurationSupported && _orderedItems is not null)
        {
            return _orderedItems as IList<TValue> ?? _orderedItems.ToArray();
        }

        return GetSourceItemsCollection();
    }

    private IList<TValue> GetSourceItemsCollection()
    {
        // A source that is already an IList is returned as is; any other enumerable is
        // materialized once into an array.
        var sourceItems = Items ?? Options;

        if (sourceItems is null)
            return Array.Empty<TValue>();

        return sourceItems as IList<TValue> ?? sourceItems.ToArray();
    }
    /// <summary>
    /// Renders one option element, plus a hidden description span after it for options that cannot
    /// be moved. The reorder index and scope written here describe the item's position in the full,
    /// unfiltered order.
    /// </summary>
    private RenderFragment RenderOption(TValue opt) => builder =>
    {
        builder.OpenElement(179, "div");
        builder.AddAttribute(180, "id", GetOptionElementId(opt));
        builder.AddAttribute(181, "class", GetOptionItemClass(opt));
        builder.AddAttribute(182, "role", "option");
        builder.AddAttribute(183, "aria-selected", IsOptionSelected(opt) ? "true" : "false");
        builder.AddAttribute(184, "aria-disabled", IsOptionDisabled(opt));
        builder.AddAttribute(185, "aria-describedby", IsReorderConfigurationSupported && !CanReorderOption(opt) ? GetReorderDescriptionId(opt) : null);
        builder.AddAttribute(186, "data-sx-option-reorderable", CanReorderOption(opt) ? "true" : null);
        builder.AddAttribute(187, "data-sx-reorder-identity", IsReorderConfigurationSupported ? GetReorderIdentity(opt) : null);
        builder.AddAttribute(188, "data-sx-reorder-index", GetReorderIndex(opt));
        builder.AddAttribute(189, "data-sx-reorder-scope", GetReorderScope(opt));
        // Pointer presses select immediately, except touch presses, which wait for the click. The
        // default action is prevented only when reordering is off, so with reordering on, the
        // browser's default pointer handling stays in place on options.
        builder.AddAttribute(190, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, args => SelectOptionFromPointer(opt, args)));
        builder.AddEventPreventDefaultAttribute(191, "onpointerdown", !IsReorderConfigurationSupported);
        builder.AddEventStopPropagationAttribute(192, "onpointerdown", true);
        // The click path is a fallback; it is skipped when a pointerdown has just selected the
        // same item.
        builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectOptionFromClick(opt)));
        builder.AddEventStopPropagationAttribute(194, "onclick", true);
        builder.AddAttribute(195, ScopeAttribute);
        builder.AddContent(196, RenderOptionContent(opt));
        // Both the active and the disabled grip stop pointer and click events from reaching the
        // option, so pressing a grip never selects the option.
        if (IsReorderConfigurationSupported)
        {
            if (CanReorderOption(opt))
            {
                builder.OpenElement(197, "span");
                builder.AddAttribute(198, "class", "sx-select-reorder-handle");
                builder.AddAttribute(199, "aria-hidden", "true");
                builder.AddAttribute(200, "title", GetReorderHandleLabel(opt));
                builder.AddEventStopPropagationAttribute(201, "onpointerdown", true);
                builder.AddEventStopPropagationAttribute(202, "onpointerup", true);
                builder.AddEventPreventDefaultAttribute(203, "onclick", true);
                builder.AddEventStopPropagationAttribute(204, "onclick", true);
                builder.AddAttribute(205, ScopeAttribute);
                builder.OpenComponent<SxIcon>(206);
                builder.AddComponentParameter(207, "Name", "grip-vertical");
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(208, "span");
                builder.AddAttribute(209, "class", "sx-select-reorder-handle sx-is-disabled");
                builder.AddAttribute(210, "aria-hidden", "true");
                builder.AddEventStopPropagationAttribute(211, "onpointerdown", true);
                builder.AddEventStopPropagationAttribute(212, "onpointerup", true);
                builder.AddEventPreventDefaultAttribute(213, "onclick", true);
                builder.AddEventStopPropagationAttribute(214, "onclick", true);
                builder.AddAttribute(215, ScopeAttribute);
                builder.OpenComponent<SxIcon>(216);
                builder.AddComponentParameter(217, "Name", "grip-vertical");
                builder.CloseComponent();
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // Rendered after the option element with the ID that the option's aria-describedby points
        // at, so fixed options read out the fixed-position text.
        if (IsReorderConfigurationSupported && !CanReorderOption(opt))
        {
            builder.OpenElement(218, "span");
            builder.AddAttribute(219, "id", GetReorderDescriptionId(opt));
            builder.AddAttribute(220, "hidden");
            builder.AddAttribute(221, ScopeAttribute);
            builder.AddContent(222, L["Select.ReorderFixed"]);
            builder.CloseElement();
        }
    };

    /// <summary>
    /// OptionTemplate replaces the whole option content, both icon and label; the reorder grip is
    /// still added by RenderOption.
    /// </summary>
    private RenderFragment RenderOptionContent(TValue opt) => builder =>
    {
        if (OptionTemplate is not null)
        {
            builder.AddContent(223, OptionTemplate(opt));
            return;
        }

        var itemIcon = GetIcon(opt);

        // An item with an icon shows that icon, monochrome when selected. An item without one
        // shows a square or checked-square icon that reflects its selection state.
        if (!string.IsNullOrEmpty(itemIcon))
        {
            builder.OpenComponent<SxIconColorScope>(224);
            builder.AddComponentParameter(225, "Context", GetSelectedIconColorfulContext(opt));
            builder.AddAttribute(226, "ChildContent", (RenderFragment)(iconBuilder =>
            {
                iconBuilder.OpenComponent<SxIcon>(227);
                iconBuilder.AddComponentParameter(228, "Name", itemIcon);
                iconBuilder.AddComponentParameter(229, "Class", GetItemIconClass(opt));
                iconBuilder.AddComponentParameter(230, "ColorKey", GetItemColorKey(opt, itemIcon));
                iconBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<SxIconColorScope>(231);
            builder.AddComponentParameter(232, "Context", (SxIconColorfulContext?)SxIconColorfulContext.Monochrome);
            builder.AddAttribute(233, "ChildContent", (RenderFragment)(iconBuilder =>
            {
                iconBuilder.OpenComponent<SxIcon>(234);
                iconBuilder.AddComponentParameter(235, "Name", IsSelected(opt) ? "square-check" : "square");
                iconBuilder.AddComponentParameter(236, "IconStyle", IsSelected(opt) ? IconStyle.Solid : IconStyle.Regular);
                iconBuilder.AddComponentParameter(237, "Class", $"sx-select-item-check{(IsSelected(opt) ? " sx-is-active" : "")}");
                iconBuilder.AddComponentParameter(238, "ColorKey", GetItemColorKey(opt, "checked"));
                iconBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.OpenElement(239, "span");
        builder.AddAttribute(240, "class", "sx-select-item-text");
        builder.AddAttribute(241, "style", GetOptionStyle(opt));
        builder.AddAttribute(242, ScopeAttribute);
        builder.AddContent(243, GetLabel(opt));
        builder.CloseElement();
    };

    /// <summary>
    /// A custom predicate fully replaces the default match. Example: with the default rule, filter
    /// text "ap" matches a label "Apple" regardless of case.
    /// </summary>
    private bool MatchesFilter(TValue item, string filterText)
    {
        if (FilterPredicate is not null)
        {
            return FilterPredicate(item, filterText);
        }

        return GetLabel(item).Contains(filterText, StringComparison.OrdinalIgnoreCase);
    }

    private string GetOptionItemClass(TValue item)
        => CombineClass("sx-select-item", IsSelected(item) ? "sx-is-selected" : null, IsActiveOption(item) ? "sx-is-active" : null, IsOptionDisabled(item) ? "sx-is-disabled" : null);

    /// <summary>
    /// Reordering needs Reorderable set, no virtualization and no grouping; most reorder rendering
    /// and behavior checks this first.
    /// </summary>
    private bool IsReorderConfigurationSupported => Reorderable && !Virtualize && GroupSelector is null;

    /// <summary>
    /// A single option can move only when reordering is supported, the control is neither disabled
    /// nor read-only, the option itself is enabled, and ReorderableOptionSelector (if set) allows
    /// it.
    /// </summary>
    private bool CanReorderOption(TValue item)
        => IsReorderConfigurationSupported &&
           !IsDisabled &&
           !ReadOnly &&
           !IsOptionDisabled(item) &&
           (ReorderableOptionSelector?.Invoke(item) ?? true);

    /// <summary>
    /// When both apply, "virtualized" is reported instead of "grouped".
    /// </summary>
    private string? GetReorderDisabledReason()
    {
        if (!Reorderable)
        {
            return null;
        }

        if (Virtualize)
        {
            return "virtualized";
        }

        if (GroupSelector is not null)
        {
            return "grouped";
        }

        return null;
    }

    private string GetReorderHandleLabel(TValue item) => L["Select.ReorderHandle", GetLabel(item)];
    private string GetReorderDescriptionId(TValue item) => GetOptionElementId(item) + "-reorder-description";

    /// <summary>
    /// Gives each item an ID that stays the same across renders for as long as the component lives.
    /// Equal items share one ID, since the first matching entry is returned.
    /// </summary>
    private string GetReorderIdentity(TValue item)
    {
        foreach (var entry in _reorderIdentityEntries)
        {
            if (EqualityComparer<TValue>.Default.Equals(entry.Item, item))
            {
                return entry.Id;
            }
        }

        var id = Guid.NewGuid().ToString("N");
        _reorderIdentityEntries.Add(new ReorderIdentityEntry(item, id));
        return id;
    }

    /// <summary>
    /// Returns the position in the full order, ignoring the filter; an item not found yields "-1".
    /// </summary>
    private string? GetReorderIndex(TValue item)
    {
        if (!IsReorderConfigurationSupported)
        {
            return null;
        }

        var items = GetAllItemsCollection();
        var index = IndexOfOption(items, item);
        return index.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Counts the fixed options in front of the item, so options separated by a fixed one get
    /// different scopes. Example: in [A, B fixed, C, D], A gets "0", C and D get "1", and B gets
    /// null.
    /// </summary>
    private string? GetReorderScope(TValue item)
    {
        if (!CanReorderOption(item))
        {
            return null;
        }

        var items = GetAllItemsCollection();
        var itemIndex = IndexOfOption(items, item);
        if (itemIndex < 0)
        {
            return null;
        }

        var scope = 0;
        for (var i = 0; i < itemIndex; i++)
        {
            if (!CanReorderOption(items[i]))
            {
                scope++;
            }
        }

        return scope.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Recomputes the filtered list on every call, so the active index is always checked against
    /// the current filter.
    /// </summary>
    private bool IsActiveOption(TValue item)
    {
        var items = GetItemsCollection();
        return _activeOptionIndex >= 0 &&
               _activeOptionIndex < items.Count &&
               EqualityComparer<TValue>.Default.Equals(items[_activeOptionIndex], item);
    }

    /// <summary>
    /// Uses the position in the filtered list, so an option's ID changes when filtering or
    /// reordering moves it. A missing item maps to index 0, and equal items share an ID.
    /// </summary>
    private string GetOptionElementId(TValue item)
    {
        var items = GetItemsCollection();
        return $"{_listboxId}-option-{Math.Max(0, IndexOfOption(items, item))}";
    }

    private object? GetOptionKey(TValue item)
        => OptionKeySelector?.Invoke(item);

    /// <summary>
    /// Group keys are compared ordinally, and a null key becomes "". Each group's list is filled in
    /// place while the loop runs, so items keep their relative order within a group.
    /// </summary>
    private IEnumerable<SelectGroup> GetGroupedItems(IList<TValue> items)
    {
        var groups = new List<SelectGroup>();
        var lookup = new Dictionary<string, List<TValue>>(StringComparer.Ordinal);

        foreach (var item in items)
        {
            var key = GroupSelector?.Invoke(item) ?? "";
            if (!lookup.TryGetValue(key, out var groupItems))
            {
                groupItems = new List<TValue>();
                lookup[key] = groupItems;
                groups.Add(new SelectGroup(key, groupItems));
            }

            groupItems.Add(item);
        }

        return groups;
    }

    /// <summary>
    /// The appearance modifier is the enum name in lower case, for example sx-select--outlined for
    /// a value named Outlined.
    /// </summary>
    private string GetGroupClass()
        => CombineClass("sx-select-group",
                Multiple ? "sx-is-multiple" : null,
                SingleLine ? "sx-select--single-line" : null,
                IsDisabled ? "sx-is-disabled" : null,
                ReadOnly ? "sx-is-readonly" : null,
                $"sx-select--{Appearance.ToString().ToLower()}",
                AutoWidth ? "sx-select--auto-width" : null,
                Compact ? "sx-select--compact" : null,
                Borderless ? "sx-select--borderless" : null,
                IsReorderConfigurationSupported ? "sx-select--reorderable" : null);

    private string GetWrapperStyle()
        => CombineStyle(!string.IsNullOrEmpty(Width) ? $"width: {Width}" : null);

    private string GetPopupStyle()
        => CombineStyle(_popupStyle, !string.IsNullOrEmpty(Height) ? $"--sx-select-popup-max-height: {Height}" : null);

    private string GetPopupClass()
      => CombineClass("sx-select-popup", AutoWidth ? "sx-select-popup--auto-width" : null);

    private string GetListClass()
        => CombineClass("sx-select-list", Virtualize ? "sx-is-virtualized" : null);

    private string GetActionsClass()
    {
        var actions = new List<string> { "sx-select-actions" };
        if (AllowClear && HasValue && !IsDisabled && !ReadOnly)
        {
            actions.Add("sx-select-actions--clearable");
        }
        if (Open)
        {
            actions.Add("sx-select-actions--open");
        }
        return string.Join(" ", actions);
    }
    /// <summary>
    /// The auto-width variant below drops min-width and width so the popup sizes to its content
    /// instead of at least the trigger width.
    /// </summary>
    private const string InitialPopupStyle = "position: absolute; top: calc(100% + var(--sx-spacing-xs)); left: 0; min-width: 100%; width: max-content; visibility: visible; opacity: 1; pointer-events: auto;";
    private const string AutoWidthInitialPopupStyle = "position: absolute; top: calc(100% + var(--sx-spacing-xs)); left: 0; visibility: visible; opacity: 1; pointer-events: auto;";

    private string GetInitialPopupStyle()
    {
        return AutoWidth ? AutoWidthInitialPopupStyle : InitialPopupStyle;
    }

    /// <summary>
    /// Ignored after disposal and when the control is disabled or read-only.
    /// </summary>
    private async Task ToggleDropdown()
    {
        if (_isDisposed || IsDisabled || ReadOnly) return;

        if (Open)
        {
            await CloseDropdown();
        }
        else
        {
            await OpenDropdown();
        }
    }
    /// <summary>
    /// Resets the highlight, placement and style before setting Open, so the first open render
    /// shows the popup in its in-flow default position until the script has measured it.
    /// </summary>
    private async Task OpenDropdown()
    {
        ResetActiveOptionForOpen();
        _isPositionCalculated = false;
        _popupPlacement = GetInitialPlacement();
        _popupStyle = GetInitialPopupStyle();
        Open = true;
        await OpenChanged.InvokeAsync(Open);
        await OnOpen.InvokeAsync();
    }
    /// <summary>
    /// Open is cleared before the callbacks run; the cleanup of script registrations follows on the
    /// next OnAfterRenderAsync.
    /// </summary>
    private async Task CloseDropdown()
    {
        Open = false;
        await OpenChanged.InvokeAsync(Open);
        await OnClose.InvokeAsync();
    }
    /// <summary>
    /// On first render, a reference for script callbacks is created, the module import starts
    /// without being awaited, and an agent hook is registered that sets Value from a raw string
    /// through ConvertFromString and raises ValueChanged.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _objRef = DotNetObjectReference.Create(this);
            _ = InitializePositionModuleAsync();
            TryRegisterAgentSettable(async raw => { Value = ConvertFromString(raw); await ValueChanged.InvokeAsync(Value); }, () => Value?.ToString(), "sx-select");
        }
        // When the parent opens the popup by setting Open, OpenDropdown never ran. The
        // false-to-true transition of _wasOpen repeats its resets here so both paths start from
        // the same state.
        if (Open)
        {
            if (!_wasOpen)
            {
                ResetActiveOptionForOpen();
                _isPositionCalculated = false;
                _popupPlacement = GetInitialPlacement();
                _popupStyle = GetInitialPopupStyle();
            }
            _wasOpen = true;

            _objRef ??= DotNetObjectReference.Create(this);

            // If the reorder guard setting differs from the one the dismiss handler was registered
            // with, the old registration is removed so the block below registers again with the
            // current setting.
            var reorderGuardEnabled = IsReorderConfigurationSupported;
            if (_dismissRegistered &&
                _dismissReorderGuardEnabled != reorderGuardEnabled &&
                _jsPositionModule is not null)
            {
                try
                {
                    await _jsPositionModule.InvokeVoidAsync("unregisterPopupDismiss", _popupId);
                }
                catch
                {
                }

                _dismissRegistered = false;
            }

            // Interop failures are swallowed and the flag stays false, so registration is tried
            // again after the next render while the popup is open.
            if (!_dismissRegistered && _jsPositionModule is not null)
            {
                try
                {
                    await _jsPositionModule.InvokeVoidAsync(
                        "registerPopupDismiss",
                        _popupId,
                        _anchorId,
                        _objRef,
                        "HandleClickOutside",
                        "HandleEscapeKey",
                        new { reorderGuard = reorderGuardEnabled, anchorOutOfView = true });
                    _dismissRegistered = true;
                    _dismissReorderGuardEnabled = reorderGuardEnabled;
                }
                catch
                {
                }
            }

            // The pointer reorder handler is attached only while reordering is supported, and
            // detached if support is turned off while the popup stays open.
            if (IsReorderConfigurationSupported && !_reorderRegistered && _jsPositionModule is not null)
            {
                try
                {
                    await _jsPositionModule.InvokeVoidAsync(
                        "registerSelectReorder",
                        _popupId,
                        _objRef,
                        "HandlePointerReorderDrop");
                    _reorderRegistered = true;
                }
                catch
                {
                }
            }
            else if (!IsReorderConfigurationSupported && _reorderRegistered && _jsPositionModule is not null)
            {
                try
                {
                    await _jsPositionModule.InvokeVoidAsync("unregisterSelectReorder", _popupId);
                }
                catch
                {
                }

                _reorderRegistered = false;
            }

            // Measurement runs at most once per open, and only after the module has loaded;
            // InitializePositionModuleAsync triggers a re-render so this can run when the popup is
            // already open.
            if (!_isPositionCalculated && _jsPositionModule is not null)
            {
                await UpdatePopupPosition();
            }
        }
        else if (_wasOpen)
        {
            _wasOpen = false;
            _isPositionCalculated = false;

            if (_reorderRegistered && _jsPositionModule is not null)
            {
                try
                {
                    await _jsPositionModule.InvokeVoidAsync("unregisterSelectReorder", _popupId);
                }
                catch
                {
                }

                _reorderRegistered = false;
            }

            if (_dismissRegistered)
            {
                try
                {
                    // The module is non-null here because _dismissRegistered is set only after a
                    // call through the module has succeeded.
                    await _jsPositionModule!.InvokeVoidAsync("unregisterPopupDismiss", _popupId);
                }
                catch
                {
                }

                _dismissRegistered = false;
                _dismissReorderGuardEnabled = false;
            }

            if (_movedToPortal && _jsPositionModule is not null)
            {
                try
                {
                    await _jsPositionModule.InvokeVoidAsync("removeFromPortal", _popupId);
                }
                catch
                {
                }
                _movedToPortal = false;
            }

            if (_scrollWatcherRegistered && _jsPositionModule is not null)
            {
                try
                {
                    await _jsPositionModule.InvokeVoidAsync("unwatchAnchorScroll", _popupId);
                }
                catch
                {
                }

                _scrollWatcherRegistered = false;
            }
        }
    }
    /// <summary>
    /// Loads the positioning module through a dynamic import. On success it re-renders, unless
    /// disposed, so OnAfterRenderAsync can register against it; on failure it logs to the console,
    /// and every interop step stays skipped because the module reference remains null.
    /// </summary>
    private async Task InitializePositionModuleAsync()
    {
        try
        {
            var module = await JS.InvokeAsync<IJSObjectReference>(
                "import",
                BrinoRexJsModulePaths.MenuPositionForHost);

            _jsPositionModule = module;

            if (!_isDisposed)
                await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"SxSelect: Failed to load position JS module: {ex.Message}");
        }
    }
    /// <summary>
    /// If the popup sits inside a transformed container, it is first moved to a portal; that check
    /// failing is ignored. The measured coordinates are then written as a fixed-position style.
    /// Invariant formatting keeps a decimal point in the CSS, for example a top of 120.5 becomes
    /// "top: 120.5px" in any culture.
    /// </summary>
    private async Task UpdatePopupPosition()
    {
        if (_isDisposed || _jsPositionModule is null || !Open || _isPositionCalculated)
            return;

        try
        {
            if (!_movedToPortal)
            {
                try
                {
                    var inTransformedContainer = await _jsPositionModule.InvokeAsync<bool>(
                        "isInTransformedContainer",
                        _popupId);
                    if (inTransformedContainer)
                    {
                        await _jsPositionModule.InvokeVoidAsync(
                            "moveToPortal",
                            _popupId,
                            new
                            {
                                anchorId = _anchorId,
                                matchAnchorWidth = !AutoWidth
                            });
                        _movedToPortal = true;
                    }
                }
                catch
                {
                }
            }

            _objRef ??= DotNetObjectReference.Create(this);

            var position = await _jsPositionModule.InvokeAsync<PopupPosition>(
                "calculateMenuPosition",
                _anchorId,
                _popupId,
                new
                {
                    preferredPlacement = GetPreferredPlacement(),
                    preferredAlignment = "start",
                    offset = 4,
                    viewportPadding = 8,
                    dotNetRef = _objRef,
                    closeMethod = "HandleAnchorOutOfView",
                    matchAnchorWidth = !AutoWidth
                });

            // When the popup should match the trigger width and a positive anchor width came back,
            // the popup gets that width as its minimum but may grow to fit its content.
            var widthStyle = !AutoWidth && position.AnchorWidth > 0
                ? $"min-width: {position.AnchorWidth.ToString(System.Globalization.CultureInfo.InvariantCulture)}px; width: max-content; "
                : "";

            _popupPlacement = string.IsNullOrEmpty(position.Placement) ? GetInitialPlacement() : position.Placement;
            _popupStyle = $"top: {position.Top.ToString(System.Globalization.CultureInfo.InvariantCulture)}px; left: {position.Left.ToString(System.Globalization.CultureInfo.InvariantCulture)}px; {widthStyle}position: fixed; visibility: visible; opacity: 1; pointer-events: auto;";
            _isPositionCalculated = true;
            // Marked so that closing and disposing call unwatchAnchorScroll for this popup.
            _scrollWatcherRegistered = true;

            StateHasChanged();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"SxSelect positioning error: {ex.Message}");
            _popupPlacement = "bottom";
            _popupStyle = "position: fixed; top: 100px; left: 100px; visibility: visible; opacity: 1; pointer-events: auto;";
            _isPositionCalculated = true;
            StateHasChanged();
        }
    }
    private string GetPreferredPlacement()
        => Position switch
        {
            SelectPosition.Above => "top",
            SelectPosition.Auto => "auto",
            _ => "bottom"
        };
    /// <summary>
    /// Used before measurement and when the script returns no placement; Auto starts as "bottom".
    /// </summary>
    private string GetInitialPlacement()
        => Position == SelectPosition.Above ? "top" : "bottom";
    /// <summary>
    /// Called from script, outside the renderer's dispatcher, so only Open is changed
    /// synchronously. The callbacks and re-render are queued through InvokeAsync and not awaited.
    /// </summary>
    [JSInvokable]
    public void HandleAnchorOutOfView()
    {
        if (Open)
        {
            Open = false;
            _ = InvokeAsync(async () =>
            {
                await OpenChanged.InvokeAsync(Open);
                await OnClose.InvokeAsync(); // Trigger OnClose when auto-closed
                StateHasChanged();
            });
        }
    }
    // Called by the popup dismiss handler when the user clicks outside the select
    [JSInvokable]
    public void HandleClickOutside()
    {
        if (Open)
        {
            Open = false;
            _ = InvokeAsync(async () =>
            {
                await OpenChanged.InvokeAsync(Open);
                await OnClose.InvokeAsync();
                StateHasChanged();
            });
        }
    }
    // Called by the popup dismiss handler when the user presses ESC
    [JSInvokable]
    public void HandleEscapeKey()
    {
        if (Open)
        {
            Open = false;
            _ = InvokeAsync(async () =>
            {
                await OpenChanged.InvokeAsync(Open);
                await OnClose.InvokeAsync();
                StateHasChanged();
            });
        }
    }
    /// <summary>
    /// The disposed flag is set first, so a module import still in flight skips its re-render. Each
    /// registration is removed with its failure ignored; the module is disposed with only a
    /// disconnected circuit ignored, and the callback reference is released last, after the script
    /// no longer holds registrations that use it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _isDisposed = true;
        DisposeAgentSettable();

        if (_reorderRegistered && _jsPositionModule is not null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("unregisterSelectReorder", _popupId);
            }
            catch
            {
            }
        }

        if (_dismissRegistered && _jsPositionModule is not null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("unregisterPopupDismiss", _popupId);
            }
            catch
            {
            }
        }

        if (_movedToPortal && _jsPositionModule is not null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("removeFromPortal", _popupId);
            }
            catch
            {
            }
        }

        if (_scrollWatcherRegistered && _jsPositionModule is not null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("unwatchAnchorScroll", _popupId);
            }
            catch
            {
            }
        }

        if (_jsPositionModule is not null)
        {
            try
            {
                await _jsPositionModule.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
        }

        _objRef?.Dispose();
    }
    /// <summary>
    /// Multiple mode uses the sequence's Contains, which matches by default equality.
    /// </summary>
    private bool IsSelected(TValue item)
    {
        if (Multiple)
            return SelectedValues?.Contains(item) ?? false;
        return EqualityComparer<TValue>.Default.Equals(Value, item);
    }
    private bool IsOptionDisabled(TValue item)
        => DisabledOptionSelector?.Invoke(item) == true;

    /// <summary>
    /// The indices are positions in the full, unfiltered order. The work runs on the renderer's
    /// dispatcher and is ignored when the popup is closed, reordering is off or either index is out
    /// of range.
    /// </summary>
    [JSInvokable]
    public Task HandlePointerReorderDrop(int sourceIndex, int targetIndex)
    {
        return InvokeAsync(async () =>
        {
            if (!Open || !IsReorderConfigurationSupported)
            {
                return;
            }

            var items = GetAllItemsCollection();
            if (sourceIndex < 0 || sourceIndex >= items.Count || targetIndex < 0 || targetIndex >= items.Count)
            {
                return;
            }

            await ReorderOptionAsync(items[sourceIndex], targetIndex, isKeyboard: false);
            StateHasChanged();
        });
    }

    /// <summary>
    /// Moves by removing and inserting. Example: [A,B,C,D], moving D from 3 to 1 gives [A,B,C]
    /// after removal and [A,D,B,C] after insertion. The announcement uses 1-based positions, here
    /// position 2 of 4.
    /// </summary>
    private async Task ReorderOptionAsync(TValue item, int targetIndex, bool isKeyboard)
    {
        var items = GetAllItemsCollection();
        var oldIndex = IndexOfOption(items, item);
        if (oldIndex < 0 || targetIndex < 0 || targetIndex >= items.Count || oldIndex == targetIndex)
        {
            return;
        }

        // Both ends and every option between them must be movable, so an item never jumps across a
        // fixed option; a refused move only updates the announcement.
        if (!CanReorderOption(item) ||
            !CanReorderOption(items[targetIndex]) ||
            !CanReorderBetween(item, items[targetIndex]))
        {
            _reorderAnnouncement = L["Select.ReorderUnavailable", GetLabel(item)];
            return;
        }

        var list = items.ToList();
        list.RemoveAt(oldIndex);
        list.Insert(targetIndex, item);
        _orderedItems = list.ToArray();
        // The active index is looked up again in the filtered view, so the highlight follows the
        // moved item.
        _activeOptionIndex = IndexOfOption(GetItemsCollection(), item);
        _reorderAnnouncement = L["Select.ReorderStatus", GetLabel(item), targetIndex + 1, list.Count];

        var newOrder = Array.AsReadOnly(list.ToArray());
        // The pending flag is set before the event is raised, so a parent re-render triggered by
        // the event is handled by the confirmation branch of OnParametersSet.
        _awaitingExternalOrderConfirmation = ItemsReordered.HasDelegate;
        await ItemsReordered.InvokeAsync(new SxSelectItemsReorderedEventArgs<TValue>
        {
            Item = item,
            OldIndex = oldIndex,
            NewIndex = targetIndex,
            Items = newOrder,
            IsKeyboard = isKeyboard
        });
    }

    /// <summary>
    /// Scans the whole inclusive range between the two positions; an item not found in the list
    /// fails the check.
    /// </summary>
    private bool CanReorderBetween(TValue sourceItem, TValue targetItem)
    {
        var items = GetAllItemsCollection();
        var sourceIndex = IndexOfOption(items, sourceItem);
        var targetIndex = IndexOfOption(items, targetItem);
        if (sourceIndex < 0 || targetIndex < 0)
        {
            return false;
        }

        var min = Math.Min(sourceIndex, targetIndex);
        var max = Math.Max(sourceIndex, targetIndex);
        for (var i = min; i <= max; i++)
        {
            if (!CanReorderOption(items[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Multiple mode toggles the item in a copy of SelectedValues, and the popup stays open. Single
    /// mode closes the popup first and then assigns Value again, because raising OpenChanged can
    /// re-render the parent and pass its still-old Value back in. The yield lets that render finish
    /// before ValueChanged and SelectedOptionChanged report the new value.
    /// </summary>
    private async Task SelectOption(TValue item)
    {
        if (IsDisabled || ReadOnly || IsOptionDisabled(item)) return;

        if (Multiple)
        {
            var list = SelectedValues?.ToList() ?? new List<TValue>();
            if (list.Contains(item))
            {
                list.Remove(item);
            }
            else
            {
                list.Add(item);
            }
            SelectedValues = list;

            await SelectedValuesChanged.InvokeAsync(SelectedValues);
            StateHasChanged();
        }
        else
        {
            var selectedValue = item;
            Value = selectedValue;
            if (Open)
            {
                await CloseDropdown();
                Value = selectedValue;
                StateHasChanged();
                await Task.Yield();
            }
            await ValueChanged.InvokeAsync(selectedValue);
            await SelectedOptionChanged.InvokeAsync(selectedValue);
            StateHasChanged();
        }
    }

    /// <summary>
    /// Touch presses return early, so touch selection happens only through the click event. Any
    /// other pointer selects right away and marks the following click on the same item to be
    /// skipped.
    /// </summary>
    private async Task SelectOptionFromPointer(TValue item, PointerEventArgs args)
    {
        if (IsDisabled || ReadOnly || IsOptionDisabled(item)) return;
        if (string.Equals(args.PointerType, "touch", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        SuppressNextClickFor(item);
        await SelectOption(item);
    }

    private async Task SelectOptionFromClick(TValue item)
    {
        if (ShouldSuppressClickFor(item))
        {
            return;
        }

        await SelectOption(item);
    }

    /// <summary>
    /// Each pointer selection raises the version and starts a 750 ms timer; the timer clears the
    /// suppression only if no newer pointer selection happened. Example: a selection at version 3
    /// followed by one at version 4 means the version-3 timer finds 4 and leaves the suppression
    /// alone.
    /// </summary>
    private void SuppressNextClickFor(TValue item)
    {
        _suppressNextOptionClick = true;
        _lastPointerSelectedItem = item;
        var version = ++_pointerSelectionVersion;
        _ = ResetPointerClickSuppressionAsync(version);
    }

    /// <summary>
    /// Any click consumes the pending suppression, but only a click on the same item as the pointer
    /// selection is skipped.
    /// </summary>
    private bool ShouldSuppressClickFor(TValue item)
    {
        if (!_suppressNextOptionClick)
        {
            return false;
        }

        if (EqualityComparer<TValue>.Default.Equals(_lastPointerSelectedItem, item))
        {
            ClearPointerClickSuppression();
            return true;
        }

        ClearPointerClickSuppression();
        return false;
    }

    private async Task ResetPointerClickSuppressionAsync(int version)
    {
        await Task.Delay(750);
        if (_pointerSelectionVersion == version)
        {
            ClearPointerClickSuppression();
        }
    }

    private void ClearPointerClickSuppression()
    {
        _suppressNextOptionClick = false;
        _lastPointerSelectedItem = default!;
    }

    /// <summary>
    /// List.Remove removes only the first equal occurrence; removing an item that is not present
    /// leaves the list unchanged but still raises the callback.
    /// </summary>
    private async Task RemoveValue(TValue item)
    {
        if (IsDisabled || ReadOnly) return;
        var list = SelectedValues?.ToList() ?? new List<TValue>();
        list.Remove(item);
        SelectedValues = list;
        await SelectedValuesChanged.InvokeAsync(SelectedValues);
    }

    /// <summary>
    /// Multiple mode resets to an empty sequence rather than null; single mode resets Value to the
    /// type's default.
    /// </summary>
    private async Task Clear()
    {
        if (IsDisabled || ReadOnly) return;
        if (Multiple)
        {
            SelectedValues = Enumerable.Empty<TValue>();
            await SelectedValuesChanged.InvokeAsync(SelectedValues);
        }
        else
        {
            Value = default!;
            await ValueChanged.InvokeAsync(Value);
        }
    }

    /// <summary>
    /// With a bound handler the parent owns the text and the internal field is not touched.
    /// Afterwards the highlight stays where it is if that option is still in the new filtered list
    /// and enabled; otherwise it moves to the first enabled option rather than to the selected one.
    /// </summary>
    private async Task SetFilterTextAsync(ChangeEventArgs e)
    {
        var filterText = e.Value?.ToString();

        if (FilterTextChanged.HasDelegate)
        {
            await FilterTextChanged.InvokeAsync(filterText);
        }
        else
        {
            _internalFilterText = filterText;
        }

        EnsureActiveOption(GetItemsCollection(), preferSelected: false);
    }

    /// <summary>
    /// Alt+ArrowUp or Alt+ArrowDown moves the active option while the popup is open. The neighbor
    /// is found in the filtered list and then mapped to its full-list index. Example: [A,B,C]
    /// filtered to [A,C] with C active: Alt+Up targets A at full index 0, and CanReorderBetween
    /// then also checks the hidden B.
    /// </summary>
    private async Task HandleKeyDownAsync(KeyboardEventArgs e)
    {
        if (_isDisposed || IsDisabled || ReadOnly) return;

        var items = GetItemsCollection();
        if (IsReorderConfigurationSupported && Open && e.AltKey && _activeOptionIndex >= 0 && _activeOptionIndex < items.Count)
        {
            var direction = e.Key switch
            {
                "ArrowUp" => -1,
                "ArrowDown" => 1,
                _ => 0
            };

            if (direction != 0)
            {
                var item = items[_activeOptionIndex];
                if (_activeOptionIndex + direction < 0 || _activeOptionIndex + direction >= items.Count)
                {
                    _reorderAnnouncement = L["Select.ReorderUnavailable", GetLabel(item)];
                    return;
                }
                var target = items[_activeOptionIndex + direction];
                var targetIndex = IndexOfOption(GetAllItemsCollection(), target);
                await ReorderOptionAsync(item, targetIndex, isKeyboard: true);
                return;
            }
        }

        // Plain navigation keys; any other key falls through without effect.
        switch (e.Key)
        {
            case "ArrowDown":
                // When the popup is closed, the first arrow press only opens it and sets the
                // initial highlight without moving it.
                if (!Open)
                {
                    await OpenDropdown();
                    EnsureActiveOption(items);
                }
                else
                {
                    MoveActiveOption(items, 1);
                }
                break;
            case "ArrowUp":
                if (!Open)
                {
                    await OpenDropdown();
                    EnsureActiveOption(items);
                }
                else
                {
                    MoveActiveOption(items, -1);
                }
                break;
            case "Home":
                if (Open)
                {
                    // Home looks forward from the first option and End backward from the last,
                    // each stopping at the first enabled option.
                    SetActiveOption(items, 0, 1);
                }
                break;
            case "End":
                if (Open)
                {
                    SetActiveOption(items, items.Count - 1, -1);
                }
                break;
            case "Enter":
            case " ":
            // Both the current key value for the space bar and the older "Spacebar" name are
            // accepted.
            case "Spacebar":
                if (!Open)
                {
                    await OpenDropdown();
                    EnsureActiveOption(items);
                }
                else if (_activeOptionIndex >= 0 && _activeOptionIndex < items.Count)
                {
                    await SelectOption(items[_activeOptionIndex]);
                }
                break;
            case "Escape":
                if (Open)
                {
                    await CloseDropdown();
                }
                break;
        }
    }

    /// <summary>
    /// Keeps a still-valid, enabled active index. Otherwise it prefers the first selected and
    /// enabled option (when preferSelected is true), then the first enabled option, and sets -1
    /// when there are no items or all are disabled.
    /// </summary>
    private void EnsureActiveOption(IList<TValue> items, bool preferSelected = true)
    {
        if (items.Count == 0)
        {
            _activeOptionIndex = -1;
            return;
        }

        if (_activeOptionIndex >= 0 &&
            _activeOptionIndex < items.Count &&
            !IsOptionDisabled(items[_activeOptionIndex]))
        {
            return;
        }

        if (preferSelected)
        {
            var selectedIndex = FindOptionIndex(items, item => IsOptionSelected(item) && !IsOptionDisabled(item));
            if (selectedIndex >= 0)
            {
                _activeOptionIndex = selectedIndex;
                return;
            }
        }

        SetActiveOption(items, 0, 1);
    }

    /// <summary>
    /// Clearing the index first makes the selected option, rather than the previous highlight, the
    /// starting point on each open.
    /// </summary>
    private void ResetActiveOptionForOpen()
    {
        _activeOptionIndex = -1;
        EnsureActiveOption(GetItemsCollection());
    }

    /// <summary>
    /// Moves with wrap-around and skips disabled options. Example with 5 items: from 4 with +1,
    /// (4+1+5)%5 = 0; from 0 with -1, (0-1+5)%5 = 4. If every option is disabled, the index stays
    /// unchanged; with no active option, counting starts from 0.
    /// </summary>
    private void MoveActiveOption(IList<TValue> items, int delta)
    {
        if (items.Count == 0)
        {
            _activeOptionIndex = -1;
            return;
        }

        var startIndex = _activeOptionIndex < 0 ? 0 : _activeOptionIndex;
        for (var step = 1; step <= items.Count; step++)
        {
            var nextIndex = (startIndex + delta * step + items.Count) % items.Count;
            if (!IsOptionDisabled(items[nextIndex]))
            {
                _activeOptionIndex = nextIndex;
                return;
            }
        }
    }

    /// <summary>
    /// Clamps the start into range and scans in the given direction until it leaves the list,
    /// setting -1 when no enabled option is found.
    /// </summary>
    private void SetActiveOption(IList<TValue> items, int startIndex, int direction)
    {
        if (items.Count == 0)
        {
            _activeOptionIndex = -1;
            return;
        }

        for (var index = Math.Clamp(startIndex, 0, items.Count - 1); index >= 0 && index < items.Count; index += direction)
        {
            if (!IsOptionDisabled(items[index]))
            {
                _activeOptionIndex = index;
                return;
            }
        }

        _activeOptionIndex = -1;
    }

    private static int FindOptionIndex(IList<TValue> items, Func<TValue, bool> predicate)
    {
        for (var index = 0; index < items.Count; index++)
        {
            if (predicate(items[index]))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the first equal position, so for duplicate items only the first is ever found.
    /// </summary>
    private static int IndexOfOption(IList<TValue> items, TValue item)
    {
        for (var index = 0; index < items.Count; index++)
        {
            if (EqualityComparer<TValue>.Default.Equals(items[index], item))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Focuses the combobox container, which is focusable through its tabindex.
    /// </summary>
    public async ValueTask FocusAsync() => await _containerRef.FocusAsync();
    /// <summary>
    /// Strings are returned as given; enums are parsed ignoring case, for example "red" matches a
    /// member named Red; other IConvertible types are converted with invariant culture, so "3.5"
    /// parses to 3.5 in any locale. A parse failure, or a type that is neither, returns the current
    /// Value unchanged.
    /// </summary>
    private TValue ConvertFromString(string raw)
    {
        var type = Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue);
        if (type == typeof(string)) return (TValue)(object)raw;
        try
        {
            if (type.IsEnum) return (TValue)Enum.Parse(type, raw, true);
            if (typeof(IConvertible).IsAssignableFrom(type)) return (TValue)Convert.ChangeType(raw, type, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidCastException or OverflowException) { }
        return Value;
    }
    // Internal class for JS interop result
    private class PopupPosition
    {
        /// <summary>
        /// Filled from the result of calculateMenuPosition; coordinates are in pixels and are used
        /// as fixed-position offsets.
        /// </summary>
        public double Top { get; set; }
        public double Left { get; set; }
        public double AnchorWidth { get; set; }
        public string Placement { get; set; } = "";
        public string Alignment { get; set; } = "";
    }
    /// <summary>
    /// One entry per distinct item in the reorder identity list.
    /// </summary>
    private sealed record ReorderIdentityEntry(TValue Item, string Id);
    // Captures DOM measurements
    public class DOMRect
    {
        public double top { get; set; }
        public double left { get; set; }
        public double width { get; set; }
        public double height { get; set; }
        public double bottom { get; set; }
        public double right { get; set; }
    }
    /// <summary>
    /// Items is the same list that GetGroupedItems fills while grouping.
    /// </summary>
    private sealed record SelectGroup(string Key, IReadOnlyList<TValue> Items);
}

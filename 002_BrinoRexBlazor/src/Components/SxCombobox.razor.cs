/*
 * Renders a text input with a filterable popup list, generic over the item type, where items are
 * matched and shown through their label text. Typing, focus, AI-assist insertion and the toggle
 * button all refill the filtered list through FilterItems. The popup is drawn only while Open is
 * true and that list is non-empty. Positioning has two phases: a render first places the popup
 * absolutely under the input, then OnAfterRenderAsync asks a lazily imported JS module for fixed
 * coordinates and re-renders with them. Open-to-closed transitions seen in OnAfterRenderAsync, and
 * disposal, undo the JS registrations through CleanupPopupInterop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Components
{
    /// <summary>
    /// Combobox component with autocomplete functionality.
    /// Implements APG 1.2 combobox pattern with aria-expanded on the wrapper.
    /// </summary>
    public class SxCombobox<TValue> : SxComponentBase, IAsyncDisposable
    {
        private ElementReference _containerRef;
        /// <summary>
        /// Set first in DisposeAsync; CloseDropdown, SelectOption, ToggleDropdown,
        /// UpdatePopupPosition, the JS callbacks and OnAfterRenderAsync check it and return early.
        /// </summary>
        private bool _isDisposed;
        /// <summary>
        /// False from each opening until calculateMenuPosition returns or fails; OnAfterRenderAsync
        /// keeps calling UpdatePopupPosition while it is false and the module is loaded.
        /// </summary>
        private bool _isPositionCalculated;
        /// <summary>
        /// Whether the previous after-render saw the popup open with items; comparing it with the
        /// current state detects the opening and closing transitions.
        /// </summary>
        private bool _wasOpen;
        /// <summary>
        /// True only after moveToPortal succeeded, so CleanupPopupInterop knows to call
        /// removeFromPortal.
        /// </summary>
        private bool _movedToPortal;
        /// <summary>
        /// Null until the detached import in InitializePositionModuleAsync completes; every JS call
        /// is skipped while it is null.
        /// </summary>
        private IJSObjectReference? _jsPositionModule;
        /// <summary>
        /// Handed to JS as the target of the JSInvokable callbacks; created on first render or
        /// before use, and disposed in DisposeAsync.
        /// </summary>
        private DotNetObjectReference<SxCombobox<TValue>>? _objRef;

        // Initial styles before async positioning
        // Width:max-content overrides the input's width:100% so the popup expands to fit the longest option
        private const string InitialPopupStyle = "position: absolute; top: calc(100% + var(--sx-spacing-xs)); left: 0; min-width: 100%; width: max-content; visibility: visible; opacity: 1; pointer-events: auto;";
        /// <summary>
        /// Same as InitialPopupStyle without min-width and width, so in AutoWidth mode the popup is
        /// not tied to the input's width.
        /// </summary>
        private const string AutoWidthInitialPopupStyle = "position: absolute; top: calc(100% + var(--sx-spacing-xs)); left: 0; visibility: visible; opacity: 1; pointer-events: auto;";
        /// <summary>
        /// Replaced with a fixed-position style after positioning, and reset to the matching
        /// initial style on each opening.
        /// </summary>
        private string _popupStyle = InitialPopupStyle; // From JS interop after positioning
        /// <summary>
        /// Emitted as data-sx-placement; starts from GetInitialPlacement and then takes the
        /// placement JS reports.
        /// </summary>
        private string _popupPlacement = "bottom"; // From JS interop after positioning
        /// <summary>
        /// Set when calculateMenuPosition succeeds; tells CleanupPopupInterop to call
        /// unwatchAnchorScroll.
        /// </summary>
        private bool _scrollWatcherRegistered;
        /// <summary>
        /// Set once registerPopupDismiss succeeds; prevents a second registration in one open cycle
        /// and triggers unregisterPopupDismiss on close.
        /// </summary>
        private bool _dismissRegistered;

        // Stable unique IDs - preserved across renders to maintain Blazor element identity
        private readonly string _anchorId = $"sx-cb-anchor-{Guid.NewGuid():N}";
        private readonly string _inputId = $"sx-cb-input-{Guid.NewGuid():N}";
        private readonly string _labelId = $"sx-cb-label-{Guid.NewGuid():N}";
        private readonly string _popupId = $"sx-cb-popup-{Guid.NewGuid():N}";
        /// <summary>
        /// Referenced by aria-controls on the wrapper even while the listbox itself is not
        /// rendered.
        /// </summary>
        private readonly string _listboxId = $"sx-cb-list-{Guid.NewGuid():N}";

        [Inject] private IJSRuntime JS { get; set; } = default!;

        /// <summary>
        /// Holds the text in the input, not an item; an option counts as selected when its label
        /// equals this text ordinally.
        /// </summary>
        [Parameter]
        public string? Value { get; set; }

        [Parameter]
        public EventCallback<string?> ValueChanged { get; set; }

        /// <summary>
        /// Enumerated by FilterItems, GetSelectedIcon and SetParametersAsync, possibly several
        /// times per render.
        /// </summary>
        [Parameter]
        public IEnumerable<TValue>? Items { get; set; }

        [Parameter]
        public RenderFragment<TValue>? OptionTemplate { get; set; }

        [Parameter]
        public string? Label { get; set; }

        [Parameter]
        public string? Placeholder { get; set; }

        [Parameter]
        public SxInputAppearance Appearance { get; set; }

        [Parameter]
        public ComboboxAutocomplete Autocomplete { get; set; }

        [Parameter]
        public bool Autofocus { get; set; }

        [Parameter]
        public string? AriaLabel { get; set; }

        [Parameter]
        public bool Open { get; set; }

        [Parameter]
        public EventCallback<bool> OpenChanged { get; set; }

        [Parameter]
        public bool ReadOnly { get; set; }

        [Parameter]
        public bool Required { get; set; }

        [Parameter]
        public string? Height { get; set; }

        [Parameter]
        public string? Width { get; set; }

        [Parameter]
        public bool AutoWidth { get; set; }

        [Parameter]
        public SelectPosition Position { get; set; } = SelectPosition.Below;

        /// <summary>
        /// When null, GetLabel falls back to the item's ToString and then to an empty string.
        /// </summary>
        [Parameter]
        public Func<TValue, string?> LabelSelector { get; set; }

        /// <summary>
        /// A null, empty or whitespace result means the item shows no icon.
        /// </summary>
        [Parameter]
        public Func<TValue, string?> IconSelector { get; set; }

        [Parameter]
        public bool AiAssistEnabled { get; set; } = true;

        [Parameter]
        public string AiAssistAriaLabel { get; set; } = "Open AI input assistant";

        /// <summary>
        /// Precedence is AriaLabel, then Label, then Placeholder. Whitespace-only values are
        /// skipped, and the result is null when all three are blank; the input always receives this
        /// value.
        /// </summary>
        private string? EffectiveAriaLabel
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(AriaLabel))
                {
                    return AriaLabel;
                }

                if (!string.IsNullOrWhiteSpace(Label))
                {
                    return Label;
                }

                return string.IsNullOrWhiteSpace(Placeholder) ? null : Placeholder;
            }
        }

        private string? ComboboxLabelledBy
        {
            get
            {
                return string.IsNullOrWhiteSpace(Label) ? null : _labelId;
            }
        }

        /// <summary>
        /// With a visible label the wrapper is named through aria-labelledby alone. For example,
        /// Label "Fruit" gives aria-labelledby set to the label ID and no aria-label, while an
        /// empty Label with AriaLabel "Search" gives aria-label "Search".
        /// </summary>
        private string? ComboboxAriaLabel
        {
            get
            {
                if (ComboboxLabelledBy is not null)
                {
                    return null;
                }

                return EffectiveAriaLabel;
            }
        }

        // Internal state
        private List<TValue> _filteredItems = new();
        /// <summary>
        /// The last value reported or accepted; HandleBlur raises ValueChanged only when Value
        /// differs from it.
        /// </summary>
        private string? _lastCommittedValue;
        /// <summary>
        /// Open and non-empty Items as they stood before the latest parameter set, captured in
        /// SetParametersAsync.
        /// </summary>
        private bool _openWithItemsBeforeParameters;

        /// <summary>
        /// Builds the wrapper div, the optional label and the combobox container holding SxInput,
        /// then the overlay and popup list only while the popup is open with items.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", Id);
            builder.AddAttribute(2, "class", GetGroupClass());
            builder.AddAttribute(3, "style", GetWrapperStyle());
            builder.AddAttribute(4, "title", Title);
            builder.AddMultipleAttributes(5, AdditionalAttributes);

            if (!string.IsNullOrEmpty(Label))
            {
                builder.OpenElement(6, "label");
                builder.AddAttribute(7, "id", _labelId);
                builder.AddAttribute(8, "class", "sx-combobox-label");
                builder.AddAttribute(9, "for", _inputId);
                builder.AddContent(10, Label);
                builder.CloseElement();
            }

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "id", _anchorId);
            builder.AddAttribute(13, "class", "sx-combobox-container");
            builder.AddAttribute(14, "role", "combobox");
            builder.AddAttribute(15, "aria-haspopup", "listbox");
            // Uses the same condition as the popup block below, so aria-expanded is false while
            // Open is true but no item matches.
            builder.AddAttribute(16, "aria-expanded", Open && _filteredItems.Any() ? "true" : "false");
            builder.AddAttribute(17, "aria-controls", _listboxId);
            builder.AddAttribute(18, "aria-labelledby", ComboboxLabelledBy);
            builder.AddAttribute(19, "aria-label", ComboboxAriaLabel);
            builder.AddElementReferenceCapture(20, value => _containerRef = value);

            builder.OpenComponent<SxInput>(21);
            builder.AddComponentParameter(22, "Id", _inputId);
            builder.AddComponentParameter(23, "Placeholder", Placeholder);
            builder.AddComponentParameter(24, "Disabled", IsDisabled);
            builder.AddComponentParameter(25, "ReadOnly", ReadOnly);
            builder.AddComponentParameter(26, "Required", Required);
            builder.AddComponentParameter(27, "Autofocus", Autofocus);
            builder.AddComponentParameter(28, "AccessKey", AccessKey);
            builder.AddComponentParameter(29, "TabIndex", TabIndex);
            builder.AddComponentParameter(30, "AriaLabel", EffectiveAriaLabel);
            builder.AddComponentParameter(31, "Appearance", Appearance);
            builder.AddComponentParameter(32, "Immediate", true);
            builder.AddComponentParameter(33, "AiAssistEnabled", AiAssistEnabled);
            builder.AddComponentParameter(34, "AiAssistAriaLabel", AiAssistAriaLabel);
            // AI-assist insertions go through HandleAiAssistInserted, which filters the list but
            // does not open the popup.
            builder.AddComponentParameter(35, "OnAiAssistInserted", EventCallback.Factory.Create<string>(this, HandleAiAssistInserted));
            // The input's start icon mirrors the icon of the item whose label equals Value.
            builder.AddComponentParameter(36, "IconStart", GetSelectedIcon());
            builder.AddComponentParameter(37, "IconEndContent", DropdownToggle);
            builder.AddComponentParameter(38, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleInputKeyDown));
            builder.AddComponentParameter(39, "OnFocus", EventCallback.Factory.Create<FocusEventArgs>(this, HandleFocus));
            builder.AddComponentParameter(40, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, HandleBlur));
            builder.AddComponentParameter(41, "OnInput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleInput));
            builder.AddComponentParameter(42, "Value", Value);
            // Updates only the field. It neither raises this component's ValueChanged nor touches
            // _lastCommittedValue, so a change arriving this way is reported by HandleBlur.
            builder.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<string?>(this, value => Value = value));
            builder.CloseComponent();

            builder.CloseElement();

            // The overlay is rendered as a sibling before the popup; clicking it closes the
            // dropdown.
            if (Open && _filteredItems.Any())
            {
                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "sx-combobox-overlay");
                builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDropdown));
                builder.CloseElement();

                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", GetPopupClass());
                builder.AddAttribute(49, "id", _popupId);
                builder.AddAttribute(50, "data-sx-placement", _popupPlacement);
                builder.AddAttribute(51, "style", GetPopupStyle());
                // Stops clicks inside the popup from bubbling on to ancestor elements.
                builder.AddEventStopPropagationAttribute(52, "onclick", true);

                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "sx-combobox-list");
                builder.AddAttribute(55, "role", "listbox");
                builder.AddAttribute(56, "id", _listboxId);

                // Each option reuses sequence numbers 57 to 72, so Blazor's diff pairs options by
                // their position in _filteredItems.
                foreach (var option in _filteredItems)
                {
                    builder.OpenElement(57, "div");
                    builder.AddAttribute(58, "class", "sx-combobox-item " + (IsSelected(option) ? "sx-is-selected" : ""));
                    builder.AddAttribute(59, "role", "option");
                    builder.AddAttribute(60, "aria-selected", IsSelected(option) ? "true" : "false");
                    // Each lambda captures its own loop variable, so a click selects exactly that
                    // item.
                    builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectOption(option)));

                    // A template replaces the default icon and text entirely.
                    if (OptionTemplate is not null)
                    {
                        builder.AddContent(62, OptionTemplate(option));
                    }
                    else
                    {
                        var itemIcon = GetIcon(option);
                        if (!string.IsNullOrEmpty(itemIcon))
                        {
                            builder.OpenComponent<SxIconColorScope>(63);
                            // The selected item gets the Monochrome context; every other item gets
                            // null.
                            builder.AddComponentParameter(64, "Context", GetSelectedIconColorfulContext(option));
                            builder.AddAttribute(65, "ChildContent", (RenderFragment)(iconBuilder =>
                            {
                                iconBuilder.OpenComponent<SxIcon>(66);
                                iconBuilder.AddComponentParameter(67, "Name", itemIcon);
                                iconBuilder.AddComponentParameter(68, "Class", GetItemIconClass(option));
                                iconBuilder.AddComponentParameter(69, "ColorKey", GetItemColorKey(option, itemIcon));
                                iconBuilder.CloseComponent();
                            }));
                            builder.CloseComponent();
                        }

                        builder.OpenElement(70, "span");
                        builder.AddAttribute(71, "class", "sx-combobox-item-text");
                        builder.AddContent(72, GetLabel(option));
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        public override Task SetParametersAsync(ParameterView parameters)
        {
            // Kept so OnParametersSet can tell the parent opening the popup, or items arriving while
            // it is open, from a parent render while the list is already open with items (e.g.
            // after a keystroke through @bind-Value).
            _openWithItemsBeforeParameters = Open && Items?.Any() == true;
            // Open and Items are read before this call, while they still hold the previous
            // parameters; base.SetParametersAsync then assigns the new ones and runs
            // OnParametersSet.
            return base.SetParametersAsync(parameters);
        }

        protected override void OnParametersSet()
        {
            // Sync _lastCommittedValue with external Value parameter changes
            // This prevents spurious ValueChanged callbacks when Value is set directly
            _lastCommittedValue = Value;

            // Fills the list when the parent opens the popup through the Open parameter; without
            // this, Open would be true with no items and nothing would render. Only on that
            // opening or when the items arrive later: while the list is open with items, an empty
            // list is typed text matching no item.
            if (Open && !_openWithItemsBeforeParameters && Items is not null && !_filteredItems.Any())
            {
                // FilterItems with no arguments ignores Value and lists every item.
                FilterItems();
            }
        }

        /// <summary>
        /// Never returns null: a null selector result or a null item falls through to ToString or
        /// an empty string.
        /// </summary>
        private string GetLabel(TValue? item)
        {
            return LabelSelector?.Invoke(item) ?? (item?.ToString() ?? "");
        }

        private string? GetIcon(TValue? item)
        {
            var icon = IconSelector?.Invoke(item);
            return string.IsNullOrWhiteSpace(icon) ? null : icon;
        }

        private string? GetItemColorKey(TValue? item, string? iconName)
        {
            return SxIconColorKey.From(GetLabel(item), item, iconName);
        }

        private SxIconColorfulContext? GetSelectedIconColorfulContext(TValue? item)
        {
            return IsSelected(item) ? SxIconColorfulContext.Monochrome : null;
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, while filtering ignores case. With Value
        /// "apple", an item labelled "Apple" is listed but not marked selected.
        /// </summary>
        private bool IsSelected(TValue? item)
        {
            return string.Equals(Value, GetLabel(item), StringComparison.Ordinal);
        }

        private string? GetItemIconClass(TValue? item)
        {
            return CombineClass(
                "sx-combobox-item-icon",
                IsSelected(item) ? "sx-is-selected" : null);
        }

        /// <summary>
        /// Returns the icon of the first item whose label equals Value, or null when Value is
        /// empty, Items is null or nothing matches.
        /// </summary>
        private string? GetSelectedIcon()
        {
            if (string.IsNullOrEmpty(Value) || Items is null)
            {
                return null;
            }

            foreach (var option in Items)
            {
                if (IsSelected(option))
                {
                    return GetIcon(option);
                }
            }

            return null;
        }

        private string? GetGroupClass()
        {
            return CombineClass(
                "sx-combobox-group",
                IsDisabled ? "sx-is-disabled" : null,
                $"sx-combobox--{Appearance.ToString().ToLower()}",
                AutoWidth ? "sx-combobox--auto-width" : null,
                Class
            );
        }

        private string? GetWrapperStyle()
        {
            return CombineStyle(
                !string.IsNullOrEmpty(Width) ? $"width: {Width}" : null
            );
        }

        /// <summary>
        /// Height adds a scroll limit after the positioning style; for example, Height "300px"
        /// appends max-height: 300px; overflow-y: auto;.
        /// </summary>
        private string? GetPopupStyle()
        {
            return CombineStyle(
                _popupStyle,
                !string.IsNullOrEmpty(Height) ? $"max-height: {Height}; overflow-y: auto;" : null
            );
        }

        private string? GetPopupClass()
        {
            return CombineClass(
                "sx-combobox-popup",
                AutoWidth ? "sx-combobox-popup--auto-width" : null
            );
        }

        /// <summary>
        /// Used on every opening, so the popup first renders absolutely below the input until JS
        /// supplies fixed coordinates.
        /// </summary>
        private string GetInitialPopupStyle()
        {
            return AutoWidth ? AutoWidthInitialPopupStyle : InitialPopupStyle;
        }

        /// <summary>
        /// Stores the typed text, reports it at once, narrows the list by it, and opens the popup
        /// if it was closed and something matches.
        /// </summary>
        private async Task HandleInput(ChangeEventArgs e)
        {
            // A null event or event value gives a null Value.
            var inputValue = e?.Value?.ToString();
            Value = inputValue;

            // Track committed value for blur comparison
            _lastCommittedValue = Value;

            // The parent may re-render during this await, which is the case the flag saved in
            // SetParametersAsync tells apart.
            await ValueChanged.InvokeAsync(Value);

            // Filter items based on the typed value
            FilterItems(filterByValue: true, filterText: inputValue);

            // Open dropdown after filtering (not before) to ensure filtered items are populated
            if (!Open && _filteredItems.Any())
            {
                // Resets positioning the same way OpenDropdown does. When the popup is already
                // open this block is skipped even if nothing matches, leaving Open true with
                // nothing rendered.
                _isPositionCalculated = false;
                _popupPlacement = GetInitialPlacement();
                _popupStyle = GetInitialPopupStyle();
                Open = true;
                await OpenChanged.InvokeAsync(Open);
            }
        }

        /// <summary>
        /// Unlike HandleInput, this never opens the popup; a list that is already open is narrowed
        /// to the inserted text.
        /// </summary>
        private async Task HandleAiAssistInserted(string value)
        {
            Value = value;

            _lastCommittedValue = Value;
            await ValueChanged.InvokeAsync(Value);

            // Filter based on the inserted text
            FilterItems(filterByValue: true, filterText: Value);
        }

        /// <summary>
        /// Resets the list to every item without opening it; visibility still follows Open alone.
        /// </summary>
        private void HandleFocus(FocusEventArgs e)
        {
            FilterItems();
        }

        private async Task HandleBlur(FocusEventArgs e)
        {
            // Delay to allow click on option to fire first
            await Task.Delay(200);

            // Closing comes first. After that, a Value changed only through the input's own
            // ValueChanged callback is reported exactly once.
            await CloseDropdown();

            // Fire ValueChanged if the value has changed since last commit
            if (Value != _lastCommittedValue)
            {
                _lastCommittedValue = Value;
                await ValueChanged.InvokeAsync(Value);
            }
        }

        private async Task HandleInputKeyDown(KeyboardEventArgs e)
        {
            // Enter commits the current text and closes the popup. Because both values then match,
            // the following blur raises no ValueChanged; other keys are ignored.
            if (e.Key == "Enter")
            {
                _lastCommittedValue = Value;
                await CloseDropdown();
            }
        }


        /// <summary>
        /// Fills _filteredItems. Null Items gives an empty list, and no filtering or empty text
        /// gives every item. Otherwise it keeps items whose label contains the text, ignoring case:
        /// labels Apple, Grape and Pear with text "ap" keep Apple and Grape.
        /// </summary>
        private void FilterItems(bool filterByValue = false, string? filterText = null)
        {
            if (Items is null)
            {
                _filteredItems = new List<TValue>();
                return;
            }

            var text = filterText ?? Value;
            if (!filterByValue || string.IsNullOrEmpty(text))
            {
                _filteredItems = Items.ToList();
                return;
            }

            _filteredItems = Items
                .Where(i => GetLabel(i).Contains(text, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Bound to the chevron; ignored while disposed, disabled or read-only.
        /// </summary>
        private async Task ToggleDropdown()
        {
            if (_isDisposed || IsDisabled || ReadOnly)
            {
                return;
            }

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
        /// The only caller uses the default, so the toggle always shows the full list whatever text
        /// is typed. With no items the popup stays closed and OpenChanged is not raised.
        /// </summary>
        private async Task OpenDropdown(bool showAll = true)
        {
            // Filter items first to determine if popup should open
            FilterItems(filterByValue: !showAll);

            // Only open if there are filtered items to show
            if (!_filteredItems.Any())
            {
                return;
            }

            // Set opening state for async positioning
            _isPositionCalculated = false;
            _popupPlacement = GetInitialPlacement();
            _popupStyle = GetInitialPopupStyle();

            Open = true;
            await OpenChanged.InvokeAsync(Open);
        }

        /// <summary>
        /// Drives the JS side after each render. It loads the module on first render, registers
        /// dismissal and computes the position on the transition to open, and releases everything
        /// on the transition to closed.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (_isDisposed) return;

            if (firstRender)
            {
                // The import below is not awaited, so the first render completes before the module
                // exists.
                _objRef = DotNetObjectReference.Create(this);

                // First render - try to load JS module
                _ = InitializePositionModuleAsync();
            }

            if (Open && _filteredItems.Any())
            {
                // Popup is open - ensure positioning is done.
                if (!_wasOpen)
                {
                    // Just transitioned to open - reset state
                    _isPositionCalculated = false;
                    _popupPlacement = GetInitialPlacement();
                    _popupStyle = GetInitialPopupStyle();

                    if (_objRef is null)
                    {
                        _objRef = DotNetObjectReference.Create(this);
                    }

                    // Register scoped click-outside / Escape handling once per open cycle.
                    if (!_dismissRegistered && _jsPositionModule is not null)
                    {
                        // A failed registration is ignored. If the module is still loading at the
                        // opening transition, registration is skipped as well. Because this block
                        // runs only on that transition, neither case is retried until the next
                        // opening.
                        try
                        {
                            await _jsPositionModule.InvokeVoidAsync(
                                "registerPopupDismiss",
                                _popupId,
                                _anchorId,
                                _objRef,
                                "HandleClickOutside",
                                "HandleEscapeKey");
                            _dismissRegistered = true;
                        }
                        catch { }
                    }
                }
                _wasOpen = true;

                // Calculate position if needed (module might have loaded after initial render)
                if (!_isPositionCalculated && _jsPositionModule is not null)
                {
                    // UpdatePopupPosition calls StateHasChanged after setting
                    // _isPositionCalculated, so the follow-up after-render skips this call and the
                    // cycle ends.
                    await UpdatePopupPosition();
                }
            }
            else if (_wasOpen)
            {
                // Popup closed - reset ALL positioning state
                _wasOpen = false;
                // The next opening therefore recomputes the position, starting from the initial
                // style.
                _isPositionCalculated = false;
                await CleanupPopupInterop();
            }
        }

        /// <summary>
        /// Runs detached from OnAfterRenderAsync; once the module arrives it requests a render so
        /// that a popup already open can be positioned.
        /// </summary>
        private async Task InitializePositionModuleAsync()
        {
            try
            {
                var module = await JS.InvokeAsync<IJSObjectReference>("import", BrinoRexJsModulePaths.MenuPositionForHost);
                _jsPositionModule = module;
                if (!_isDisposed)
                {
                    // InvokeAsync dispatches StateHasChanged onto the renderer's context, since
                    // this continuation can resume outside it.
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (Exception ex)
            {
                // On failure the module stays null and the popup keeps its initial absolute style.
                Console.WriteLine($"SxCombobox: Failed to load position JS module: {ex.Message}");
            }
        }

        private async Task UpdatePopupPosition()
        {
            if (_isDisposed || _jsPositionModule is null || !Open || _isPositionCalculated) return;

            try
            {
                // Checked on each positioning attempt until a move succeeds; errors here are
                // ignored so the position is still calculated.
                if (!_movedToPortal)
                {
                    try
                    {
                        // Check if we're in a dialog/container with transform
                        var shouldMove = await _jsPositionModule.InvokeAsync<bool>("isInTransformedContainer", _popupId);
                        if (shouldMove)
                        {
                            await _jsPositionModule.InvokeVoidAsync("moveToPortal", _popupId, new Dictionary<string, object?>
                            {
                                { "anchorId", _anchorId },
                                { "matchAnchorWidth", !AutoWidth }
                            });
                            _movedToPortal = true; // Only mark true if move succeeded
                        }
                    }
                    catch { }
                }

                if (_objRef is null)
                {
                    _objRef = DotNetObjectReference.Create(this);
                }

                // Passes the preferred placement, start alignment, the .NET reference with the
                // name of HandleAnchorOutOfView, and matchAnchorWidth as the inverse of AutoWidth.
                var position = await _jsPositionModule.InvokeAsync<PopupPosition>(
                    "calculateMenuPosition",
                    _anchorId,
                    _popupId,
                    new Dictionary<string, object?>
                    {
                        { "preferredPlacement", GetPreferredPlacement() },
                        { "preferredAlignment", "start" },
                        { "offset", 4 },
                        { "viewportPadding", 8 },
                        { "dotNetRef", _objRef },
                        { "closeMethod", "HandleAnchorOutOfView" },
                        { "matchAnchorWidth", !AutoWidth }
                    });

                // Track anchor width for min-width style (only if anchor is valid)
                var minWidthStyle = !AutoWidth && position.AnchorWidth > 0
                    ? $"min-width: {position.AnchorWidth.ToString(System.Globalization.CultureInfo.InvariantCulture)}px; width: max-content; "
                    : "";

                // An empty placement from JS falls back to the default based on Position.
                _popupPlacement = string.IsNullOrEmpty(position.Placement) ? GetInitialPlacement() : position.Placement;
                // InvariantCulture keeps a decimal point in the numbers under any culture. Top
                // 120, Left 32.5 and AnchorWidth 240 without AutoWidth give "top: 120px; left:
                // 32.5px; min-width: 240px; width: max-content; position: fixed; ...", while an
                // AnchorWidth of 0 drops the min-width part.
                _popupStyle = $"top: {position.Top.ToString(System.Globalization.CultureInfo.InvariantCulture)}px; left: {position.Left.ToString(System.Globalization.CultureInfo.InvariantCulture)}px; {minWidthStyle}position: fixed; visibility: visible; opacity: 1; pointer-events: auto;";
                _isPositionCalculated = true;
                // Set on success so that CleanupPopupInterop later calls unwatchAnchorScroll.
                _scrollWatcherRegistered = true;
                StateHasChanged(); // Re-render with calculated position
            }
            catch (Exception ex)
            {
                Console.WriteLine($"SxCombobox positioning error: {ex.Message}");
                // The fallback uses bottom placement and a fixed spot regardless of Position.
                _popupPlacement = "bottom";
                _popupStyle = "position: fixed; top: 100px; left: 100px; visibility: visible; opacity: 1; pointer-events: auto;";
                _isPositionCalculated = true; // Mark as calculated to stop retrying
                StateHasChanged();
            }
        }

        /// <summary>
        /// Only sets Open and notifies the parent; the JS cleanup happens in the next
        /// OnAfterRenderAsync when it sees the open-to-closed transition.
        /// </summary>
        private async Task CloseDropdown()
        {
            if (_isDisposed)
            {
                return;
            }

            Open = false;
            await OpenChanged.InvokeAsync(Open);
        }

        /// <summary>
        /// The stored Value is the item's label, not the item, so the parent receives text.
        /// </summary>
        private async Task SelectOption(TValue? item)
        {
            if (_isDisposed)
            {
                return;
            }

            Value = GetLabel(item);

            // Track committed value for blur comparison
            _lastCommittedValue = Value;

            await ValueChanged.InvokeAsync(Value);
            await CloseDropdown();
        }

        /// <summary>
        /// The flag is raised first so that later handlers and after-render passes stop. JS
        /// registrations are undone before the module and the .NET reference are released.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            _isDisposed = true;

            await CleanupPopupInterop();

            if (_jsPositionModule is not null)
            {
                try
                {
                    await _jsPositionModule.DisposeAsync();
                }
                catch (JSDisconnectedException) { /* Circuit already disconnected */ }
            }

            _objRef?.Dispose();
        }

        /// <summary>
        /// Each step runs only if its flag is set, and clears the flag even when the JS call
        /// throws, so a later opening starts with no stale registrations. Called on close and from
        /// DisposeAsync.
        /// </summary>
        private async Task CleanupPopupInterop()
        {
            // Unregister scoped click-outside / Escape handling.
            if (_dismissRegistered && _jsPositionModule is not null)
            {
                try
                {
                    await _jsPositionModule.InvokeVoidAsync("unregisterPopupDismiss", _popupId);
                }
                catch { }
                _dismissRegistered = false;
            }

            // Restore popup from portal
            if (_movedToPortal && _jsPositionModule is not null)
            {
                try
                {
                    await _jsPositionModule.InvokeVoidAsync("removeFromPortal", _popupId);
                }
                catch { }
                _movedToPortal = false;
            }

            // Unwatch scroll
            if (_scrollWatcherRegistered && _jsPositionModule is not null)
            {
                try
                {
                    await _jsPositionModule.InvokeVoidAsync("unwatchAnchorScroll", _popupId);
                }
                catch { }
                _scrollWatcherRegistered = false;
            }
        }

        /// <summary>
        /// Auto is passed through to JS as "auto"; Below and any other value map to "bottom".
        /// </summary>
        private string GetPreferredPlacement()
        {
            return Position switch
            {
                SelectPosition.Above => "top",
                SelectPosition.Auto => "auto",
                _ => "bottom"
            };
        }

        /// <summary>
        /// Before JS reports a side, Auto is treated as bottom, so the initial style and data
        /// attribute distinguish only Above.
        /// </summary>
        private string GetInitialPlacement()
        {
            return Position == SelectPosition.Above ? "top" : "bottom";
        }

        // Dropdown toggle fragment shown at the end of the input
        private RenderFragment DropdownToggle => toggleBuilder =>
        {
            // This is a separate fragment, so its sequence numbers restart at 0 without clashing
            // with BuildRenderTree.
            toggleBuilder.OpenElement(0, "span");
            toggleBuilder.AddAttribute(1, "class", "sx-combobox-actions");
            toggleBuilder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDropdown));
            // Keeps the chevron click from bubbling to ancestor elements after it toggles the
            // popup.
            toggleBuilder.AddEventStopPropagationAttribute(3, "onclick", true);
            toggleBuilder.OpenComponent<SxIcon>(4);
            toggleBuilder.AddComponentParameter(5, "Name", "chevron-down");
            toggleBuilder.AddComponentParameter(6, "Class", "sx-combobox-arrow " + (Open ? "sx-is-open" : ""));
            toggleBuilder.AddComponentParameter(7, "ColorKey", SxIconColorKey.From(Label, Placeholder, Id, AriaLabel, "combobox.dropdown"));
            toggleBuilder.CloseComponent();
            toggleBuilder.CloseElement();
        };

        /// <summary>
        /// Called from JS outside the renderer. It sets Open false at once, then raises OpenChanged
        /// and re-renders through InvokeAsync; the task is discarded, so JS does not wait for the
        /// parent.
        /// </summary>
        [JSInvokable]
        public void HandleAnchorOutOfView()
        {
            if (_isDisposed || !Open)
            {
                return;
            }

            Open = false;
            _ = InvokeAsync(async () =>
            {
                await OpenChanged.InvokeAsync(Open);
                StateHasChanged();
            });
        }

        /// <summary>
        /// Same flow as HandleAnchorOutOfView; registered with JS by name in OnAfterRenderAsync
        /// together with HandleEscapeKey.
        /// </summary>
        [JSInvokable]
        public void HandleClickOutside()
        {
            if (_isDisposed || !Open)
            {
                return;
            }

            Open = false;
            _ = InvokeAsync(async () =>
            {
                await OpenChanged.InvokeAsync(Open);
                StateHasChanged();
            });
        }

        /// <summary>
        /// Returns early when already closed, so repeated Escape presses raise OpenChanged only
        /// once.
        /// </summary>
        [JSInvokable]
        public void HandleEscapeKey()
        {
            if (_isDisposed || !Open)
            {
                return;
            }

            Open = false;
            _ = InvokeAsync(async () =>
            {
                await OpenChanged.InvokeAsync(Open);
                StateHasChanged();
            });
        }

        // DTO for position result from JS
        private class PopupPosition
        {
            public double Top { get; set; }
            public double Left { get; set; }
            /// <summary>
            /// A value of zero or less leaves the min-width part out of the computed style.
            /// </summary>
            public double AnchorWidth { get; set; }
            /// <summary>
            /// Defaults to empty, so a placement missing from the JS result falls back when
            /// _popupPlacement is assigned.
            /// </summary>
            public string Placement { get; set; } = "";
        }
    }
}

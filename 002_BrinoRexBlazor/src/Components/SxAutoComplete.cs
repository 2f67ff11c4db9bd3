/*
 * Renders an autocomplete box: an SxInput sits inside an anchor div, and below it a listbox shows
 * at most MaximumOptions items whose text contains the typed value, ignoring case. The input,
 * focus, blur, clear and option-click handlers update _isOpen and _filteredItems, and the render
 * tree shows the popup only when both say so. After each render, OnAfterRenderAsync compares the
 * open state with _wasOpen to find the moment the popup opens or closes. On opening, it hides the
 * popup offscreen, registers JS dismissal, may move the popup to a portal and asks a JS module for
 * a fixed position, with a 500 ms fallback. On closing or disposal it undoes those JS
 * registrations, and JS closes the popup through the three JSInvokable callbacks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace BrinoRex.Blazor.Components
{
    public class SxAutoComplete<TItem> : SxComponentBase, IAsyncDisposable
    {
        [Inject] private IJSRuntime JS { get; set; } = default!;

        [Parameter]
        public string Value { get; set; } = "";

        [Parameter]
        public EventCallback<string> ValueChanged { get; set; }

        [Parameter]
        public IEnumerable<TItem> Items { get; set; } = Enumerable.Empty<TItem>();

        [Parameter]
        public RenderFragment<TItem>? OptionTemplate { get; set; }

        [Parameter]
        public string? Label { get; set; }

        [Parameter]
        public bool FloatingLabel { get; set; }

        [Parameter]
        public string? Placeholder { get; set; }

        [Parameter]
        public string? IconStart { get; set; }

        [Parameter]
        public string? IconEnd { get; set; }

        [Parameter]
        public bool Clearable { get; set; }

        [Parameter]
        public EventCallback OnClear { get; set; }

        [Parameter]
        public SxInputAppearance Appearance { get; set; }

        [Parameter]
        public bool Autofocus { get; set; }

        [Parameter]
        public string? AriaLabel { get; set; }

        [Parameter]
        public string? Height { get; set; }

        [Parameter]
        public string? Width { get; set; }

        [Parameter]
        public int MaximumOptions { get; set; } = 10;

        [Parameter]
        public Func<TItem, string>? ItemTextFunc { get; set; }

        [Parameter]
        public EventCallback<OptionsSearchEventArgs<TItem>> OnOptionsSearch { get; set; }

        private List<TItem> _filteredItems = new();
        private bool _isOpen;

        /// <summary>
        /// Each instance gets its own anchor and popup ids, so several autocompletes on one page
        /// don't collide; these ids are passed to every JS module call.
        /// </summary>
        private readonly string _anchorId = $"sx-ac-anchor-{Guid.NewGuid():N}";
        private readonly string _popupId = $"sx-ac-popup-{Guid.NewGuid():N}";

        /// <summary>
        /// Inline position style for the popup, filled first with the hidden offscreen placeholder,
        /// then with the computed or fallback coordinates.
        /// </summary>
        private string _popupStyle = "";
        private bool _isDisposed = false;
        /// <summary>
        /// Set once a position, or a fallback, has been applied; the positioning task, the 500 ms
        /// timer and UpdatePopupPosition all check it, so only the first of them changes the style.
        /// </summary>
        private bool _isPositionCalculated = false;
        /// <summary>
        /// Open state seen by the previous OnAfterRenderAsync, used to detect the open and close
        /// transitions.
        /// </summary>
        private bool _wasOpen = false;
        private bool _movedToPortal = false;
        private bool _scrollWatcherRegistered = false;

        private IJSObjectReference? _jsPositionModule;
        private DotNetObjectReference<SxAutoComplete<TItem>>? _objRef;

        private bool _dismissRegistered = false;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "id", Id);
            __builder.AddAttribute(2, "class", CombineClass("sx-autocomplete-wrapper", IsDisabled ? "sx-is-disabled" : null));
            __builder.AddAttribute(3, "style", GetWrapperStyle());
            __builder.AddAttribute(4, "title", Title);
            __builder.AddMultipleAttributes(5, RuntimeHelpers.TypeCheck(AdditionalAttributes));
            __builder.AddAttribute(6, "brinorex-blazor");

            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "id", _anchorId);
            __builder.AddAttribute(9, "role", "combobox");
            __builder.AddAttribute(10, "aria-haspopup", "listbox");
            // Uses the same condition as the popup block below, so aria-expanded is "true" only
            // when the listbox is actually in the DOM.
            __builder.AddAttribute(11, "aria-expanded", _isOpen && _filteredItems.Any() && !IsDisabled ? "true" : "false");
            __builder.AddAttribute(12, "aria-controls", _popupId);
            __builder.AddAttribute(13, "brinorex-blazor");

            __builder.OpenComponent<BrinoRex.Blazor.Components.SxInput>(14);
            __builder.AddComponentParameter(15, "Placeholder", RuntimeHelpers.TypeCheck(Placeholder));
            __builder.AddComponentParameter(16, "Label", RuntimeHelpers.TypeCheck(Label));
            __builder.AddComponentParameter(17, "FloatingLabel", RuntimeHelpers.TypeCheck(FloatingLabel));
            __builder.AddComponentParameter(18, "IconStart", RuntimeHelpers.TypeCheck(IconStart));
            __builder.AddComponentParameter(19, "IconEnd", RuntimeHelpers.TypeCheck(IconEnd));
            __builder.AddComponentParameter(20, "Clearable", RuntimeHelpers.TypeCheck(Clearable));
            __builder.AddComponentParameter(21, "OnClear", RuntimeHelpers.TypeCheck(EventCallback.Factory.Create(this, HandleClear)));
            __builder.AddComponentParameter(22, "Disabled", RuntimeHelpers.TypeCheck(IsDisabled));
            __builder.AddComponentParameter(23, "Autofocus", RuntimeHelpers.TypeCheck(Autofocus));
            __builder.AddComponentParameter(24, "AriaLabel", RuntimeHelpers.TypeCheck(AriaLabel));
            __builder.AddComponentParameter(25, "Appearance", RuntimeHelpers.TypeCheck(Appearance));
            __builder.AddComponentParameter(26, "Immediate", RuntimeHelpers.TypeCheck(true));
            __builder.AddComponentParameter(27, "OnInput", RuntimeHelpers.TypeCheck(EventCallback.Factory.Create<ChangeEventArgs>(this, HandleInput)));
            __builder.AddComponentParameter(28, "OnFocus", RuntimeHelpers.TypeCheck(EventCallback.Factory.Create<FocusEventArgs>(this, HandleFocus)));
            __builder.AddComponentParameter(29, "OnBlur", RuntimeHelpers.TypeCheck(EventCallback.Factory.Create<FocusEventArgs>(this, HandleBlur)));
            __builder.AddComponentParameter(30, "Value", RuntimeHelpers.TypeCheck(Value));
            // This binding only assigns the local Value; the parent's ValueChanged is raised from
            // HandleInput, SelectItem and HandleClear.
            __builder.AddComponentParameter(31, "ValueChanged", RuntimeHelpers.TypeCheck(EventCallback.Factory.Create<string>(this, RuntimeHelpers.CreateInferredEventCallback(this, __value => Value = __value, Value))));
            __builder.CloseComponent();

            __builder.CloseElement(); // anchor

            if (_isOpen && _filteredItems.Any() && !IsDisabled)
            {
                __builder.OpenElement(32, "div");
                __builder.AddAttribute(33, "class", "sx-autocomplete-dropdown");
                __builder.AddAttribute(34, "id", _popupId);
                __builder.AddAttribute(35, "role", "listbox");
                __builder.AddAttribute(36, "style", GetDropdownStyle());
                __builder.AddAttribute(37, "brinorex-blazor");

                // Only the first MaximumOptions matches, in Items order, are rendered; for
                // example, with 25 matches and the default 10, only the first 10 appear. A value
                // of 0 renders an empty listbox.
                var itemsToRender = _filteredItems.Take(MaximumOptions).ToList();
                foreach (var item in itemsToRender)
                {
                    var itemText = GetItemText(item);
                    // Selection uses exact ordinal equality, while filtering ignores case, so
                    // Value "apple" matches the item "Apple" but doesn't mark it selected.
                    var isSelected = string.Equals(itemText, Value, StringComparison.Ordinal);
                    
                    __builder.OpenElement(38, "div");
                    __builder.AddAttribute(39, "class", CombineClass("sx-autocomplete-option", isSelected ? "sx-is-selected" : null));
                    __builder.AddAttribute(40, "role", "option");
                    __builder.AddAttribute(41, "aria-selected", isSelected ? "true" : "false");
                    // The foreach variable is fresh on each pass, so every option's click handler
                    // selects its own item.
                    __builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectItem(item)));
                    __builder.AddAttribute(43, "brinorex-blazor");
                    
                    if (OptionTemplate != null)
                    {
                        __builder.AddContent(44, OptionTemplate(item));
                    }
                    else
                    {
                        __builder.AddContent(45, itemText);
                    }
                    __builder.CloseElement();
                }

                __builder.CloseElement(); // dropdown
            }

            __builder.CloseElement(); // wrapper
        }

        /// <summary>
        /// ItemTextFunc takes priority; if it is absent or returns null, the item's ToString is
        /// used, and a null item yields "".
        /// </summary>
        private string GetItemText(TItem item)
        {
            var text = ItemTextFunc?.Invoke(item);
            if (text == null)
            {
                text = item?.ToString() ?? "";
            }
            return text;
        }

        /// <summary>
        /// The parent is notified before refiltering, and the popup opens only when the new text
        /// has matches. A null event value leaves Value null, which FilterItems treats as empty and
        /// so matches all items.
        /// </summary>
        private async Task HandleInput(ChangeEventArgs e)
        {
            if (IsDisabled) return;
            Value = e.Value?.ToString();
            await ValueChanged.InvokeAsync(Value);
            
            FilterItems();
            _isOpen = _filteredItems.Any();
        }

        /// <summary>
        /// With an empty or null Value the whole Items list is copied; otherwise it keeps items
        /// whose text contains Value, ignoring case. If Items is null, the previous _filteredItems
        /// is left as it was.
        /// </summary>
        private void FilterItems()
        {
            if (Items == null) return;
            
            if (string.IsNullOrEmpty(Value))
            {
                _filteredItems = Items.ToList();
            }
            else
            {
                _filteredItems = Items.Where(i => GetItemText(i).Contains(Value, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            if (OnOptionsSearch.HasDelegate)
            {
                // Fired without awaiting, so filtering and rendering don't wait for the handler,
                // and its exceptions aren't observed here.
                _ = OnOptionsSearch.InvokeAsync(new OptionsSearchEventArgs<TItem>
                {
                    Text = Value,
                    Items = _filteredItems
                });
            }
        }

        /// <summary>
        /// Focus refilters with the current text and opens the popup only when something matches;
        /// it never closes it.
        /// </summary>
        private void HandleFocus(FocusEventArgs e)
        {
            if (IsDisabled) return;
            
            FilterItems();
            
            if (_filteredItems.Any())
            {
                _isOpen = true;
            }
        }

        private async Task HandleBlur(FocusEventArgs e)
        {
            // The delay gives a click on an option, which blurs the input first, time to reach
            // SelectItem before the popup is removed. The handler runs even when disabled.
            await Task.Delay(200);
            _isOpen = false;
            StateHasChanged();
        }

        private async Task SelectItem(TItem item)
        {
            if (IsDisabled) return;
            // The input shows the item's text as produced by GetItemText, not the OptionTemplate
            // markup.
            Value = GetItemText(item);
            await ValueChanged.InvokeAsync(Value);
            _isOpen = false;
        }

        /// <summary>
        /// Local state is reset before the awaits, so the popup is already closed whatever the
        /// parent's callbacks do.
        /// </summary>
        private async Task HandleClear()
        {
            Value = string.Empty;
            _filteredItems = new List<TItem>();
            _isOpen = false;
            await ValueChanged.InvokeAsync(Value);
            if (OnClear.HasDelegate)
            {
                await OnClear.InvokeAsync();
            }
        }

        private string GetWrapperStyle()
        {
            return CombineStyle(
                !string.IsNullOrEmpty(Width) ? $"width: {Width}" : null
            );
        }

        /// <summary>
        /// For example, Height "200px" with a computed style "top: 40px; left: 12px; ..." gives
        /// "top: 40px; left: 12px; ... max-height: 200px; overflow-y: auto;". Trim removes the
        /// stray space when either part is empty.
        /// </summary>
        private string GetDropdownStyle()
        {
            var heightStyle = !string.IsNullOrEmpty(Height) ? $"max-height: {Height}; overflow-y: auto;" : "";
            return $"{_popupStyle} {heightStyle}".Trim();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                _objRef = DotNetObjectReference.Create(this);
                try
                {
                    // If the import fails, the error is logged and _jsPositionModule stays null,
                    // so every later JS step is skipped.
                    _jsPositionModule = await JS.InvokeAsync<IJSObjectReference>("import", BrinoRexJsModulePaths.MenuPositionForHost);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("SxAutoComplete: Failed to load position JS module: " + ex.Message);
                }
            }

            // Mirrors the render condition, so this branch runs only when the popup element exists
            // in the DOM.
            if (_isOpen && _filteredItems.Any() && !IsDisabled)
            {
                if (!_wasOpen)
                {
                    _isPositionCalculated = false;
                    // The popup is rendered but kept invisible and unclickable offscreen until its
                    // real coordinates are known.
                    _popupStyle = "position: fixed; top: 0; left: -9999px; visibility: hidden; opacity: 0; pointer-events: none;";
                    _objRef ??= DotNetObjectReference.Create(this);
                    
                    if (!_dismissRegistered && _jsPositionModule != null)
                    {
                        try
                        {
                            // JS calls back HandleClickOutside and HandleEscapeKey by name through
                            // _objRef. If registration throws, the flag stays false and the next
                            // opening tries again.
                            await _jsPositionModule.InvokeVoidAsync("registerPopupDismiss", _popupId, _anchorId, _objRef, "HandleClickOutside", "HandleEscapeKey");
                            _dismissRegistered = true;
                        }
                        catch { }
                    }
                }
                _wasOpen = true;
                
                if (!_isPositionCalculated && _jsPositionModule != null)
                {
                    // Runs off the render call after a 10 ms pause, then returns to the renderer
                    // with InvokeAsync. State is checked again there because the popup may have
                    // closed, or the component may have been disposed, in the meantime.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(10);
                            if (_isDisposed) return;

                            await InvokeAsync(async () =>
                            {
                                if (_isDisposed || !_isOpen) return;

                                if (!_movedToPortal)
                                {
                                    try
                                    {
                                        // An element with position: fixed inside a transformed
                                        // ancestor is placed relative to that ancestor, not the
                                        // viewport, so in that case the popup is moved to the
                                        // portal once per opening.
                                        var isInTransform = await _jsPositionModule.InvokeAsync<bool>("isInTransformedContainer", _popupId);
                                        if (isInTransform)
                                        {
                                            await _jsPositionModule.InvokeVoidAsync("moveToPortal", _popupId);
                                            _movedToPortal = true;
                                        }
                                    }
                                    catch { }
                                }

                                if (_isOpen && !_isPositionCalculated)
                                {
                                    await UpdatePopupPosition();
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            // If the positioning task itself fails, the popup is shown at a fixed
                            // fallback spot, unless another path already placed it.
                            if (_isDisposed) return;
                            Console.WriteLine("SxAutoComplete position error: " + ex.Message);
                            await InvokeAsync(() =>
                            {
                                if (_isDisposed || !_isOpen || _isPositionCalculated) return;
                                _popupStyle = "position: fixed; top: 100px; left: 100px; visibility: visible; opacity: 1; pointer-events: auto;";
                                _isPositionCalculated = true;
                                StateHasChanged();
                            });
                        }
                    });

                    // Fallback timer: if no position has been applied 500 ms after opening, the
                    // popup is shown at top 100px, left 100px, so it never stays hidden.
                    _ = Task.Delay(500).ContinueWith(async _ =>
                    {
                        if (_isDisposed) return;
                        await InvokeAsync(() =>
                        {
                            if (_isDisposed || !_isOpen || _isPositionCalculated) return;
                            _popupStyle = "position: fixed; top: 100px; left: 100px; visibility: visible; opacity: 1; pointer-events: auto;";
                            _isPositionCalculated = true;
                            StateHasChanged();
                        });
                    }, TaskContinuationOptions.OnlyOnRanToCompletion);
                }
            }
            else if (_wasOpen)
            {
                _wasOpen = false;
                _isPositionCalculated = false;
                
                if (_dismissRegistered)
                {
                    // _dismissRegistered is only set after a call on a non-null module, so the
                    // module is present here.
                    try { await _jsPositionModule!.InvokeVoidAsync("unregisterPopupDismiss", _popupId); }
                    catch { }
                    _dismissRegistered = false;
                }

                if (_movedToPortal && _jsPositionModule != null)
                {
                    try { await _jsPositionModule.InvokeVoidAsync("removeFromPortal", _popupId); }
                    catch { }
                    _movedToPortal = false;
                }

                if (_scrollWatcherRegistered && _jsPositionModule != null)
                {
                    try { await _jsPositionModule.InvokeVoidAsync("unwatchAnchorScroll", _popupId); }
                    catch { }
                    _scrollWatcherRegistered = false;
                }
            }
        }

        /// <summary>
        /// Shape of the result returned by calculateMenuPosition; only Top and Left are used.
        /// </summary>
        private class PopupPosition
        {
            public double Top { get; set; }
            public double Left { get; set; }
            public string Placement { get; set; } = "";
            public string Alignment { get; set; } = "";
        }

        /// <summary>
        /// Returns early once a position is applied or the popup has closed, so duplicate calls
        /// don't recalculate. On failure it falls back to the same fixed spot as the timer.
        /// </summary>
        private async Task UpdatePopupPosition()
        {
            if (_jsPositionModule == null || !_isOpen || _isPositionCalculated) return;

            try
            {
                _objRef ??= DotNetObjectReference.Create(this);
                var options = new Dictionary<string, object>
                {
                    { "preferredPlacement", "bottom" },
                    { "preferredAlignment", "start" },
                    { "offset", 4 },
                    { "viewportPadding", 8 },
                    { "dotNetRef", _objRef },
                    { "closeMethod", "HandleAnchorOutOfView" }
                };

                var position = await _jsPositionModule.InvokeAsync<PopupPosition>(
                    "calculateMenuPosition",
                    _anchorId,
                    _popupId,
                    options
                );

                // Invariant formatting keeps a dot as the decimal separator, so a Top of 12.5
                // gives "12.5px" even under a culture that writes 12,5.
                _popupStyle = FormattableString.Invariant($"top: {position.Top}px; left: {position.Left}px; position: fixed; visibility: visible; opacity: 1; pointer-events: auto;");
                _isPositionCalculated = true;
                // Records that calculateMenuPosition was given the scroll callback, so
                // unwatchAnchorScroll must be called on closing or disposal.
                _scrollWatcherRegistered = true;
                StateHasChanged();
            }
            catch (Exception ex)
            {
                Console.WriteLine("SxAutoComplete positioning error: " + ex.Message);
                _popupStyle = "position: fixed; top: 100px; left: 100px; visibility: visible; opacity: 1; pointer-events: auto;";
                _isPositionCalculated = true;
                StateHasChanged();
            }
        }

        /// <summary>
        /// JS callbacks may not run on the renderer's context, so the re-render is queued through
        /// InvokeAsync. The next OnAfterRenderAsync then sees the closed state and removes the JS
        /// registrations.
        /// </summary>
        [JSInvokable]
        public void HandleAnchorOutOfView()
        {
            if (_isOpen)
            {
                _isOpen = false;
                InvokeAsync(StateHasChanged);
            }
        }

        [JSInvokable]
        public void HandleClickOutside()
        {
            if (_isOpen)
            {
                _isOpen = false;
                InvokeAsync(StateHasChanged);
            }
        }

        [JSInvokable]
        public void HandleEscapeKey()
        {
            if (_isOpen)
            {
                _isOpen = false;
                InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// _isDisposed is set first so that pending positioning tasks and the fallback timer exit.
        /// Each JS registration still active is removed before the module and _objRef are released.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            _isDisposed = true;
            if (_dismissRegistered && _jsPositionModule != null)
            {
                try { await _jsPositionModule.InvokeVoidAsync("unregisterPopupDismiss", _popupId); }
                catch { }
            }
            if (_movedToPortal && _jsPositionModule != null)
            {
                try { await _jsPositionModule.InvokeVoidAsync("removeFromPortal", _popupId); }
                catch { }
            }
            if (_scrollWatcherRegistered && _jsPositionModule != null)
            {
                try { await _jsPositionModule.InvokeVoidAsync("unwatchAnchorScroll", _popupId); }
                catch { }
            }
            if (_jsPositionModule != null)
            {
                await _jsPositionModule.DisposeAsync();
            }
            _objRef?.Dispose();
        }
    }
}

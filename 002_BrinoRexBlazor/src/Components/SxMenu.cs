using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Services;
using System.Globalization;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Represents a dropdown menu component that can be attached to a target element
/// </summary>
public class SxMenu : SxComponentBase, IAsyncDisposable, IMenuController
{
    /// <summary>
    /// Gets or sets the content inside the menu
    /// </summary>
    [Parameter]
    public RenderFragment ChildContent { get; set; }
    
    /// <summary>
    /// Event for when a menu item is selected
    /// </summary>
    [Parameter] public EventCallback<MenuChangeEventArgs> OnMenuChanged { get; set; }

    /// <summary>
    /// Gets or sets whether the menu is open
    /// </summary>
    [Parameter] public bool IsOpen { get; set; }

    /// <summary>
    /// Gets or sets whether the menu is open with two-way binding support
    /// </summary>
    [Parameter] public EventCallback<bool> IsOpenChanged { get; set; }

    /// <summary>
    /// Event that is called when the menu is opened
    /// </summary>
    [Parameter] public EventCallback OnOpen { get; set; }

    /// <summary>
    /// Event that is called when the menu is closed
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }
    
    /// <summary>
    /// Gets or sets the ID of the anchor element
    /// </summary>
    [Parameter] public string AnchorId { get; set; }
    
    /// <summary>
    /// Gets or sets the reference to the anchor element
    /// </summary>
    [Parameter] public ElementReference? AnchorElement { get; set; }
    
    /// <summary>
    /// Gets or sets the preferred placement of the menu relative to the anchor element
    /// </summary>
    [Parameter] public MenuPlacement Placement { get; set; }
    
    /// <summary>
    /// Gets or sets the alignment of the menu
    /// </summary>
    [Parameter] public MenuAlignment Alignment { get; set; }

    /// <summary>
    /// Gets or sets the surface mode for safe-container-safe treatment.
    /// </summary>
    [Parameter] public SxSafeSurfaceMode SafeSurfaceMode { get; set; }

    /// <summary>
    /// Gets or sets whether clicking the already selected item should still close the menu.
    /// </summary>
    [Parameter] public bool CloseOnSelectionReselect { get; set; }


    /// <summary>
    /// Gets or sets whether to use the menu service
    /// </summary>
    [Parameter] public bool UseMenuService { get; set; } = true;
    
    [Inject] private IServiceProvider Services { get; set; }
    [Inject] private IJSRuntime JSRuntime { get; set; }
    
    // JS modules, handlers and element references
    private IJSObjectReference _jsModule;
    private IJSObjectReference _jsPositionModule;
    private IJSObjectReference _jsHandler;
    private DotNetObjectReference<SxMenu> _objRef;
    private ElementReference _menuElement;

    // Internal state for tracking menu position and visibility
    private string _menuStyle = "";
    private string _actualPlacement = "bottom";
    private string _actualAlignment = "start";
    private bool _isPositionCalculated = false;
    private bool _wasOpen = false;
    private bool _isDisposed = false;
    private bool _movedToPortal = false;
    private bool _resizeListenerRegistered = false;
    private bool _scrollWatcherRegistered = false;
    private IJSObjectReference _clickOutsideHandler;
    private string _resolvedAnchorId;
    private string _triggerIdBeforePortal;
    private string _menuId = Guid.NewGuid().ToString("N");
    private IMenuService _menuService;
    private CancellationTokenSource _positioningCancellation;
    private SxMenuInteractionContext _interactionContext;
    
    // Helper property to check if we should use the menu service
    private bool _useService => UseMenuService && MenuService != null;
    
    // Get the menu service from DI
    private IMenuService MenuService => _menuService ??= Services.GetService<IMenuService>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (IsOpen)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", GetMenuId());
            builder.AddAttribute(2, "class", CombineClass(new[]
            {
                "sx-menu-dropdown",
                "sx-safe-surface",
                "sx-safe-surface--all-rounded",
                "sx-safe-surface__content",
                GetSafeSurfaceModeClass(SafeSurfaceMode)
            }));
            builder.AddAttribute(3, "style", CombineStyle(new[] { _menuStyle }));
            builder.AddAttribute(4, "data-placement", _actualPlacement);
            builder.AddAttribute(5, "data-alignment", _actualAlignment);
            builder.AddAttribute(6, "role", "menu");
            builder.AddEventStopPropagationAttribute(7, "onclick", true);
            builder.AddMultipleAttributes(8, AdditionalAttributes);
            builder.AddAttribute(9, "brinorex-blazor");
            builder.AddElementReferenceCapture(10, value => _menuElement = value);

            builder.OpenComponent<CascadingValue<SxMenu>>(11);
            builder.AddAttribute(12, "Value", this);
            builder.AddAttribute(13, "IsFixed", true);
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(menuBuilder =>
            {
                menuBuilder.OpenComponent<CascadingValue<SxMenuInteractionContext>>(15);
                menuBuilder.AddAttribute(16, "Value", _interactionContext);
                menuBuilder.AddAttribute(17, "IsFixed", false);
                menuBuilder.AddAttribute(18, "ChildContent", (RenderFragment)(contentBuilder =>
                {
                    contentBuilder.AddContent(19, ChildContent);
                }));
                menuBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }
    }
    
    // Generate a unique menu ID
    private string GetMenuId()
    {
        if (!string.IsNullOrEmpty(Id))
        {
            return Id;
        }
        
        return $"sx-menu-{_menuId}";
    }

    protected override void OnParametersSet()
    {
        _interactionContext = new SxMenuInteractionContext(Close, CloseOnSelectionReselect);
        
        // The first render after opening must start off-screen and hidden, so the menu can be
        // measured by the positioning script without flashing at the wrong spot; the check avoids
        // overwriting a style that Open or OpenAsync already prepared, which would also draw a
        // second z-index from the service.
        if (IsOpen && !_wasOpen && !_isPositionCalculated && !HasPreparedOpeningStyle())
        {
            PrepareOpeningStyle();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Initialize JS modules only in non-prerender context
        if (firstRender)
        {
            // Not awaited; the import finishes later and triggers a re-render through
            // StateHasChanged, which then starts positioning if the menu is open.
            InitializeModulesAsync();
            
            // Register this menu with the menu service if we're using it
            if (_useService)
            {
                MenuService.RegisterMenu(_menuId, this);
            }
        }
        
        // Handle menu visibility changes
        if (IsOpen)
        {
            if (!_wasOpen)
            {
                if (!HasPreparedOpeningStyle())
                {
                    PrepareOpeningStyle();
                }
                
                // Menu has just been opened - in interactive mode
                if (_useService)
                {
                    // Tell the service the menu is opened
                    await MenuService.NotifyMenuOpenedAsync(_menuId);
                }
            }
            
            _wasOpen = true;
            
            // When using the service, ensure the z-index is set
            if (_useService)
            {
                // Check if z-index is already in style
                if (string.IsNullOrEmpty(_menuStyle) || !_menuStyle.Contains("z-index"))
                {
                    var zIndex = MenuService.GetNextZIndex();
                    _menuStyle = $"z-index: {zIndex}; {_menuStyle}";
                }
            }
            
            // Register key handler when menu is opened (only once) - skip if using service
            if (_jsHandler == null && _jsModule != null && !_useService)
            {
                _objRef = DotNetObjectReference.Create(this);
                try
                {
                    var handler = await _jsModule.InvokeAsync<IJSObjectReference>("registerKeyDown", _objRef);
                    _jsHandler = handler;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to register key handler: " + ex.Message);
                }
            }
            
            // Calculate position when menu is opened (only once)
            if (!_isPositionCalculated && _jsPositionModule != null)
            {
                // Positioning is started as an observed background task instead of awaited here,
                // so the render cycle is not held up by the 10 ms delay and the browser calls.
                StartPositioningUpdate();
                // Safety net: if positioning has not finished within 500 ms, the menu is shown at
                // the default spot instead of staying hidden. It shares the positioning token, so
                // closing cancels both.
                StartObservedLifecycleTask(ShowMenuFallbackAfterDelayAsync(_positioningCancellation?.Token ?? CancellationToken.None));
            }
            // If JS module isn't available yet, use default top-left position and show the menu
            else if (!_isPositionCalculated && _jsPositionModule == null)
            {
                // Get z-index if present
                string zIndexPart = _useService ? $"z-index: {MenuService.GetNextZIndex()};" : "";
                
                // Set default position
                _menuStyle = $"{zIndexPart}top: 100px; left: 100px; position: fixed; visibility: visible; opacity: 1; pointer-events: auto;";
                _isPositionCalculated = true;
            }

            // Register resize listener (only once)
            if (!_resizeListenerRegistered)
            {
                if (_objRef == null)
                {
                    _objRef = DotNetObjectReference.Create(this);
                }

                try
                {
                    await JSRuntime.InvokeVoidAsync("sx_menu.watchResize", _objRef, nameof(OnWindowResize), GetMenuId());
                    _resizeListenerRegistered = true;
                }
                catch
                {
                    // Silently handle resize watcher registration errors
                }
            }

            // Register click-outside handler for non-service menus
            if (_clickOutsideHandler == null && _jsModule != null && !_useService)
            {
                if (_objRef == null)
                {
                    _objRef = DotNetObjectReference.Create(this);
                }

                try
                {
                    var handler = await _jsModule.InvokeAsync<IJSObjectReference>("registerClickOutside", GetMenuId(), _objRef);
                    _clickOutsideHandler = handler;
                }
                catch
                {
                    // Silently handle click-outside registration errors
                }
            }
        }
        else
        {
            // Cancelling first stops any in-flight positioning or fallback from making a closed
            // menu visible again.
            CancelPositioningUpdate();

            _wasOpen = false;
            // Reset so the next opening calculates the position anew.
            _isPositionCalculated = false;
            
            // Notify the menu service that the menu has been closed
            if (_useService)
            {
                MenuService.NotifyMenuClosed(_menuId);
            }

            // Restore portaled element back to its original position
            if (_movedToPortal && _jsPositionModule != null)
            {
                try
                {
                    await _jsPositionModule.InvokeVoidAsync("removeFromPortal", GetMenuId());
                }
                catch
                {
                    // Silently handle restore errors
                }
                _movedToPortal = false;
            }

            // Clean up key handler (only when not using service)
            if (_jsHandler != null && !_useService)
            {
                try
                {
                    await _jsHandler.InvokeVoidAsync("dispose");
                }
                catch
                {
                    // Silently handle disposal errors
                }
                _jsHandler = null;
            }

            // Clean up click-outside handler
            if (_clickOutsideHandler != null)
            {
                try
                {
                    await _clickOutsideHandler.InvokeVoidAsync("dispose");
                }
                catch
                {
                    // Silently handle disposal errors
                }
                _clickOutsideHandler = null;
            }

            // Unregister resize listener
            if (_resizeListenerRegistered)
            {
                try
                {
                    await JSRuntime.InvokeVoidAsync("sx_menu.unwatchResize", GetMenuId());
                }
                catch
                {
                    // Silently handle unwatch errors
                }
                _resizeListenerRegistered = false;
            }

            // Unregister scroll watcher in JS
            if (_scrollWatcherRegistered && _jsPositionModule != null)
            {
                try
                {
                    await _jsPositionModule.InvokeVoidAsync("unwatchAnchorScroll", GetMenuId());
                }
                catch
                {
                    // Silently handle unwatch errors
                }
                _scrollWatcherRegistered = false;
            }
        }
    }

    // Initialize JavaScript modules for key handling and positioning
    private async Task InitializeModulesAsync()
    {
        try
        {
            _jsModule = await JSRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-menu.js");
            _jsPositionModule = await JSRuntime.InvokeAsync<IJSObjectReference>("import", BrinoRexJsModulePaths.MenuPositionForHost);
            
            // Recalculate position after initialization if menu is open
            if (!_isDisposed)
            {
                if (IsOpen)
                {
                    // A default position may already have been applied while modules were missing;
                    // clearing the flag lets the real calculation replace it.
                    _isPositionCalculated = false; // Allow recalculation
                }
                // InvokeAsync is used because this continuation may not run on the renderer's
                // dispatcher.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Failed to load JavaScript modules: " + ex.Message);
        }
    }
    
    // Calculate and update menu position based on anchor element
    private async Task UpdateMenuPosition()
    {
        // Skip if disposed or modules not loaded
        if (_isDisposed || _jsPositionModule == null || !IsOpen)
        {
            // Fallback: if menu should be open but position couldn't be calculated, show with default position
            if (!_isDisposed && IsOpen && _menuStyle.Contains("visibility: hidden"))
            {
                _menuStyle = _menuStyle
                    .Replace("visibility: hidden", "visibility: visible")
                    .Replace("opacity: 0", "opacity: 1")
                    .Replace("pointer-events: none", "pointer-events: auto");
                _isPositionCalculated = true;
                StateHasChanged();
            }
            return;
        }
        
        if (_isPositionCalculated)
        {
            return;
        }
        
        try
        {
            var menuId = Id;
            // Same rule as GetMenuId: the Id parameter wins, otherwise the generated id.
            if (string.IsNullOrEmpty(menuId))
            {
                menuId = $"sx-menu-{_menuId}";
            }
            
            // Find anchor element ID (either from direct ID or AnchorElement)
            string anchorId = null;
            ElementReference? anchorRef = null;
            
            // Anchor lookup order: AnchorId, then AnchorElement, then a ".sx-menu-trigger" sibling
            // found through the menu's parent element. An empty result means no anchor.
            if (!string.IsNullOrEmpty(AnchorId))
            {
                // We have an ID, use it directly
                anchorId = AnchorId;
            }
            else if (AnchorElement.HasValue)
            {
                // We have an ElementReference, use it first
                anchorRef = AnchorElement.Value;

                // We need to get or create an ID for the element
                var fallbackAnchorId = $"sx-anchor-{_menuId}";

                // Try to get the ID from the element
                await JSRuntime.InvokeVoidAsync("eval", "window.__sxGetElId = window.__sxGetElId || function(el, fb) { if (!el) return ''; if (el.id) return el.id; el.id = fb; return fb; }");
                // Returns the element's existing id, the assigned fallback id, or an empty string
                // when the reference resolves to nothing.
                anchorId = await JSRuntime.InvokeAsync<string>("__sxGetElId", anchorRef.Value, fallbackAnchorId);
            }
            else
            {
                // For legacy support: try to find the anchor/trigger element; once the menu sits
                // in the portal, the trigger found in its original container is used.
                anchorId = _movedToPortal ? _triggerIdBeforePortal : await FindTriggerIdAsync(menuId);
            }
            
            _resolvedAnchorId = anchorId;
            
            var zIndexPart = "";
            // Preserve any existing z-index set by the menu service
            if (_menuStyle.Contains("z-index"))
            {
                // Same extraction as ExtractZIndexPart but case-sensitive; it keeps the
                // service-assigned z-index so the computed position does not drop the stacking
                // order.
                var zIndexStart = _menuStyle.IndexOf("z-index");
                var zIndexEnd = _menuStyle.IndexOf(";", zIndexStart);
                if (zIndexEnd > 0)
                {
                    // Includes the semicolon and adds a space so the next declaration can follow
                    // directly, e.g. "z-index: 1200; top: 40px; ...".
                    zIndexPart = _menuStyle.Substring(zIndexStart, zIndexEnd - zIndexStart + 1) + " ";
                }
            }
            
            // If we couldn't find an anchor element, use default position
            if (string.IsNullOrEmpty(anchorId))
            {
                // Default fallback
                Console.WriteLine("Menu positioning: Anchor element not found, using default position");
                _actualPlacement = "bottom";
                _menuStyle = $"{zIndexPart}top: 100px; left: 100px; position: fixed; visibility: visible; opacity: 1; pointer-events: auto;";
                _isPositionCalculated = true;
                StateHasChanged();
                return;
            }
            
            // Create object reference for JS callbacks
            if (_objRef == null)
            {
                _objRef = DotNetObjectReference.Create(this);
            }

            // Pass parameter object
            var positionResult = await _jsPositionModule.InvokeAsync<MenuPosition>(
                "calculateMenuPosition",
                anchorId,
                menuId, 
                new Dictionary<string, object>
                {
                    { "preferredPlacement", Placement.ToString().ToLower() },
                    { "preferredAlignment", Alignment.ToString().ToLower() },
                    { "offset", 4 },
                    { "viewportPadding", 8 },
                    { "dotNetRef", _objRef },
                    { "closeMethod", nameof(HandleAnchorOutOfView) }
                }
            );
            
            _actualPlacement = positionResult.Placement.ToLower();
            _actualAlignment = positionResult.Alignment.ToLower();
            
            // A positive MaxHeight caps the height and makes the content scroll; invariant culture
            // keeps a decimal point, e.g. 312.5 becomes "312.5px" rather than "312,5px".
            var maxHeightPart = positionResult.MaxHeight > 0
                ? $" max-height: {positionResult.MaxHeight.ToString("0.##", CultureInfo.InvariantCulture)}px; overflow-y: auto;"
                : string.Empty;
            _menuStyle = $"{zIndexPart}top: {positionResult.Top.ToString(CultureInfo.InvariantCulture)}px; left: {positionResult.Left.ToString(CultureInfo.InvariantCulture)}px; position: fixed; visibility: visible; opacity: 1; pointer-events: auto;{maxHeightPart}";
            _isPositionCalculated = true;
            // Marks the anchor scroll watcher as registered so closing and disposal call
            // unwatchAnchorScroll.
            _scrollWatcherRegistered = true;
            StateHasChanged();
        }
        catch (Exception ex)
        {
            // Teardown errors during disposal are dropped silently rather than replacing the style
            // of a component that is going away.
            if (_isDisposed || IsLifecycleTearDownException(ex))
            {
                return;
            }

            Console.WriteLine("Menu positioning error: " + ex.Message);
            
            // Simple fallback to default position
            var zIndexPart = "";
            if (_menuStyle.Contains("z-index"))
            {
                var zIndexStart = _menuStyle.IndexOf("z-index");
                var zIndexEnd = _menuStyle.IndexOf(";", zIndexStart);
                if (zIndexEnd > 0)
                {
                    zIndexPart = _menuStyle.Substring(zIndexStart, zIndexEnd - zIndexStart + 1) + " ";
                }
            }
            
            _actualPlacement = "bottom";
            _menuStyle = $"{zIndexPart}top: 100px; left: 100px; position: fixed; visibility: visible; opacity: 1; pointer-events: auto;";
            _isPositionCalculated = true;
            StateHasChanged();
        }
    }

    private void StartPositioningUpdate()
    {
        // Cancels any earlier run so two positioning tasks never race for the same opening.
        CancelPositioningUpdate();

        _positioningCancellation = new CancellationTokenSource();
        StartObservedLifecycleTask(RunPositioningUpdateAsync(_positioningCancellation.Token));
    }

    private void CancelPositioningUpdate()
    {
        var cancellation = _positioningCancellation;
        if (cancellation is null)
        {
            return;
        }

        _positioningCancellation = null;
        try
        {
            cancellation.Cancel();
        }
        catch
        {
            // The menu object is already being disposed.
        }
        finally
        {
            cancellation.Dispose();
        }
    }

    private void StartObservedLifecycleTask(Task task)
    {
        // Discarded deliberately; exceptions are observed and logged inside
        // ObserveLifecycleTaskAsync instead of surfacing as unobserved task errors.
        _ = ObserveLifecycleTaskAsync(task);
    }

    private async Task ObserveLifecycleTaskAsync(Task task)
    {
        try
        {
            await task;
        }
        catch (Exception ex) when (IsLifecycleTearDownException(ex) || _isDisposed)
        {
            // Worker teardown already may have destroyed the synchronization/runtime state
            // while a best-effort browser positioning task was in flight.
        }
        catch (Exception ex)
        {
            Console.WriteLine("Menu lifecycle task error: " + ex.Message);
        }
    }

    private async Task RunPositioningUpdateAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A short delay gives the browser time to lay out the newly rendered, still hidden
            // element before it is moved or measured.
            await Task.Delay(10, cancellationToken);
            if (_isDisposed || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            await InvokeAsync(async () =>
            {
                // Checked again on the dispatcher because the menu may have closed or been
                // disposed between the delay and this callback.
                if (_isDisposed || cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                if (!_movedToPortal && _jsPositionModule != null)
                {
                    try
                    {
                        var menuId = GetMenuId();
                        // With the service the menu always moves to the portal; otherwise only
                        // when the script reports a transformed ancestor, which would distort
                        // fixed positioning.
                        var shouldMoveToPortal = _useService || await _jsPositionModule.InvokeAsync<bool>(
                            "isInTransformedContainer",
                            menuId);

                        // Re-checked after the await because cancellation may have arrived while
                        // the script was running.
                        if (shouldMoveToPortal && !_movedToPortal && !cancellationToken.IsCancellationRequested)
                        {
                            if (string.IsNullOrEmpty(AnchorId) && !AnchorElement.HasValue)
                            {
                                _triggerIdBeforePortal = await FindTriggerIdAsync(menuId);
                            }
                            await _jsPositionModule.InvokeVoidAsync("moveToPortal", menuId, new Dictionary<string, object>
                            {
                                ["forceBody"] = _useService,
                                ["anchorId"] = AnchorId
                            });
                            _movedToPortal = true;
                        }
                    }
                    catch (Exception ex) when (IsLifecycleTearDownException(ex) || _isDisposed || cancellationToken.IsCancellationRequested)
                    {
                        // Worker teardown may outrun the browser-side portal operation.
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Portal move error: " + ex.Message);
                    }
                }

                if (IsOpen && !_isPositionCalculated && _jsPositionModule != null && !cancellationToken.IsCancellationRequested)
                {
                    await UpdateMenuPosition();
                }
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation is an expected outcome when the menu closes or is disposed.
        }
        catch (Exception ex) when (IsLifecycleTearDownException(ex) || _isDisposed || cancellationToken.IsCancellationRequested)
        {
            // Worker teardown may destroy the synchronization context before this task observes disposal.
        }
        catch (Exception ex)
        {
            Console.WriteLine("Menu position update error: " + ex.Message);
            // Any other failure still ends with the menu visible at the default spot, provided it
            // is open and not yet positioned.
            await ShowDefaultPositionIfStillOpenAsync();
        }
    }

    private async Task ShowDefaultPositionIfStillOpenAsync()
    {
        try
        {
            await InvokeAsync(() =>
            {
                if (_isDisposed)
                {
                    return;
                }

                if (IsOpen && !_isPositionCalculated)
                {
                    var zIndexPart = "";
                    if (_menuStyle.Contains("z-index"))
                    {
                        var zIndexStart = _menuStyle.IndexOf("z-index");
                        var zIndexEnd = _menuStyle.IndexOf(";", zIndexStart);
                        if (zIndexEnd > 0)
                        {
                            zIndexPart = _menuStyle.Substring(zIndexStart, zIndexEnd - zIndexStart + 1) + " ";
                        }
                    }

                    _actualPlacement = "bottom";
                    _menuStyle = $"{zIndexPart}top: 100px; left: 100px; position: fixed; visibility: visible; opacity: 1; pointer-events: auto;";
                    _isPositionCalculated = true;
                    StateHasChanged();
                }
            });
        }
        catch (Exception ex) when (IsLifecycleTearDownException(ex) || _isDisposed)
        {
            // Worker teardown can invalidate this fallback path before the dispatcher runs it.
        }
    }

    private async Task ShowMenuFallbackAfterDelayAsync(CancellationToken cancellationToken)
    {
        try
        {
            // 500 ms is the longest the menu stays hidden while waiting for a calculated position.
            await Task.Delay(500, cancellationToken);
            if (_isDisposed || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            await InvokeAsync(() =>
            {
                if (_isDisposed || cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                if (IsOpen && !_isPositionCalculated)
                {
                    var zIndexPart = "";
                    if (_menuStyle.Contains("z-index"))
                    {
                        var zIndexStart = _menuStyle.IndexOf("z-index");
                        var zIndexEnd = _menuStyle.IndexOf(";", zIndexStart);
                        if (zIndexEnd > 0)
                        {
                            zIndexPart = _menuStyle.Substring(zIndexStart, zIndexEnd - zIndexStart + 1) + " ";
                        }
                    }

                    _menuStyle = $"{zIndexPart}top: 100px; left: 100px; position: fixed; visibility: visible; opacity: 1; pointer-events: auto;";
                    _isPositionCalculated = true;
                    StateHasChanged();
                }
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation is an expected path when the menu closes.
        }
        catch (Exception ex)
        {
            if (!_isDisposed && !IsLifecycleTearDownException(ex))
            {
                Console.WriteLine("Menu fallback show error: " + ex.Message);
            }
        }
    }
    
    // Finds the ".sx-menu-trigger" beside the menu within its current parent element
    private async Task<string> FindTriggerIdAsync(string menuId)
    {
        await JSRuntime.InvokeVoidAsync("eval", "window.__sxFindTriggerId = window.__sxFindTriggerId || function(id) { return document.getElementById(id)?.parentElement?.querySelector('.sx-menu-trigger')?.id || ''; }");
        return await JSRuntime.InvokeAsync<string>("__sxFindTriggerId", menuId);
    }

    // Helper method to resolve the effective anchor/trigger element ID
    // Uses the JS-resolved ID first, then falls back to AnchorId
    private string GetEffectiveAnchorId()
    {
        // Priority: resolved ID > AnchorId
        if (!string.IsNullOrEmpty(_resolvedAnchorId))
        {
            return _resolvedAnchorId;
        }
        
        if (!string.IsNullOrEmpty(AnchorId))
        {
            return AnchorId;
        }
        
        // Cannot determine anchor from ElementReference (no Id property)
        return null;
    }

    /// <summary>
    /// Handles out-of-view click from JS visibility gating
    /// </summary>
    [JSInvokable]
    public async Task HandleAnchorOutOfView()
    {
        if (IsOpen)
        {
            await Close();
            StateHasChanged();
        }
    }

    /// <summary>
    /// Called when Escape key is pressed to close the menu.
    /// </summary>
    [JSInvokable]
    public async Task HandleEscape()
    {
        // With the service, Escape is left to the menu coordinator, and this menu never registers
        // its own key handler.
        if (_useService) return;

        await Close();
        StateHasChanged();
    }

    /// <summary>
    /// Called when a click occurs outside the menu to close it.
    /// </summary>
    /// <param name="source">The origin of the outside click.</param>
    [JSInvokable]
    public async Task HandleClickOutside(string source = null)
    {
        if (IsOpen)
        {
            await Close();
            StateHasChanged();
        }
    }

    /// <summary>
    /// Called when the window is resized to close the menu and avoid stale position.
    /// </summary>
    [JSInvokable]
    public async Task OnWindowResize()
    {
        if (IsOpen)
        {
            await Close();
            StateHasChanged();
        }
    }
    
    /// <summary>
    /// Opens the menu
    /// </summary>
    public async Task Open()
    {
        // Opening an open menu is ignored, so OnOpen and IsOpenChanged fire only once per opening.
        if (IsOpen)
            return;

        if (_useService)
        {
            // Include anchor info in the options
            var options = new MenuOptions
            {
                Placement = Placement,
                Alignment = Alignment,
                AnchorId = AnchorId,
                AnchorElement = AnchorElement
            };
            
            // With the service, the coordinator decides and later calls back into
            // IMenuController.OpenAsync, which sets IsOpen and raises the events.
            await MenuService.OpenMenuAsync(_menuId, options);
        }
        else
        {
            // The hidden off-screen style is set before IsOpen so the first open render never
            // shows the menu at a stale position.
            PrepareOpeningStyle();
            IsOpen = true;
            await IsOpenChanged.InvokeAsync(true);
            await OnOpen.InvokeAsync();
            StateHasChanged();
        }
    }
    
    /// <summary>
    /// Closes the menu
    /// </summary>
    public async Task Close()
    {
        // Closing a closed menu is ignored, so OnClose fires only once.
        if (!IsOpen)
            return;

        if (_useService)
        {
            // With the service, the state change and events happen when the coordinator calls
            // IMenuController.CloseAsync.
            await MenuService.CloseMenuAsync(_menuId);
        }
        else
        {
            IsOpen = false;
            await IsOpenChanged.InvokeAsync(false);
            await OnClose.InvokeAsync();
            StateHasChanged();
        }
    }
    
    /// <summary>
    /// Toggles the menu open/closed state
    /// </summary>
    public async Task Toggle()
    {
        if (IsOpen)
        {
            await Close();
        }
        else
        {
            await Open();
        }
    }

    
    // Event handlers
    internal async Task OnItemClicked(SxMenuItem item)
    {
        // Create the MenuChangeEventArgs with item information
        var args = new MenuChangeEventArgs
        {
            Id = item.Id,
            Text = item.Text,
            Value = item.Value
        };
        
        // Notify that an item was selected
        await OnMenuChanged.InvokeAsync(args);

        // The item decides whether activation closes the menu; OnMenuChanged is raised either way
        // and before the close.
        if (item.ShouldCloseMenuOnActivation)
        {
            await Close();
        }
    }
    
    // Properties to make SxMenu implement IMenuController
    string IMenuController.MenuId => _menuId;
    bool IMenuController.IsOpen => IsOpen;
    
    // Methods to implement IMenuController
    async Task IMenuController.OpenAsync(MenuOptions options)
    {
        // Apply the options
        if (options.AnchorId != null)
            AnchorId = options.AnchorId;
            
        if (options.AnchorElement.HasValue)
            AnchorElement = options.AnchorElement;
            
        Placement = options.Placement;
        Alignment = options.Alignment;
        
        // Open the menu
        PrepareOpeningStyle();
        IsOpen = true;
        await IsOpenChanged.InvokeAsync(true);
        await OnOpen.InvokeAsync();
        StateHasChanged();
    }
    
    async Task IMenuController.CloseAsync()
    {
        // No IsOpen guard here: the coordinator decides, so the close events fire on every call.
        IsOpen = false;
        await IsOpenChanged.InvokeAsync(false);
        await OnClose.InvokeAsync();
        StateHasChanged();
    }

    private void PrepareOpeningStyle()
    {
        _isPositionCalculated = false;
        _actualPlacement = GetInitialPlacement();
        _actualAlignment = Alignment.ToString().ToLower();

        // With the service each opening takes a fresh z-index so the newest menu stacks on top;
        // without it any z-index already in the style is kept.
        var zIndexPart = _useService ? $"z-index: {MenuService.GetNextZIndex()};" : ExtractZIndexPart(_menuStyle);
        // Off-screen, invisible and non-interactive until a position is calculated;
        // HasPreparedOpeningStyle looks for exactly "visibility: hidden" and "left: -9999px", so
        // changing either text here breaks that detection.
        _menuStyle = $"{zIndexPart} position: fixed; top: 0; left: -9999px; visibility: hidden; opacity: 0; pointer-events: none;";
    }

    private bool HasPreparedOpeningStyle()
    {
        // Both markers must be present; a style that only hides the menu, such as one built
        // elsewhere, does not count as prepared.
        return _menuStyle.Contains("visibility: hidden", StringComparison.OrdinalIgnoreCase) &&
               _menuStyle.Contains("left: -9999px", StringComparison.OrdinalIgnoreCase);
    }

    private string GetInitialPlacement() => Placement switch
    {
        MenuPlacement.Top => "top",
        MenuPlacement.Left => "left",
        MenuPlacement.Right => "right",
        _ => "bottom"
    };

    /// <summary>
    /// Returns the first "z-index: N;" declaration plus a trailing space, or an empty string when
    /// there is none or no semicolon follows. Example: "z-index: 1200; top: 0;" yields "z-index:
    /// 1200; ".
    /// </summary>
    private static string ExtractZIndexPart(string style)
    {
        if (!style.Contains("z-index", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        var zIndexStart = style.IndexOf("z-index", StringComparison.OrdinalIgnoreCase);
        var zIndexEnd = style.IndexOf(";", zIndexStart, StringComparison.Ordinal);
        return zIndexEnd > 0
            ? style.Substring(zIndexStart, zIndexEnd - zIndexStart + 1) + " "
            : "";
    }
    
    // Position information class for positioning results
    public class MenuPosition
    {
        public double Top { get; set; }
        public double Left { get; set; }
        public double MaxHeight { get; set; }
        public string Placement { get; set; } = "";
        public string Alignment { get; set; } = "";
    }
    
    public async ValueTask DisposeAsync()
    {
        // Set first so background tasks that resume during disposal see it and stop.
        _isDisposed = true;
        CancelPositioningUpdate();

        // Only a menu that looked the service up can have registered; looking it up here would
        // throw once the service container is gone (prerender teardown).
        if (UseMenuService && _menuService != null)
        {
            // Unregistered before browser cleanup so the coordinator stops addressing this menu
            // even if the calls below fail.
            MenuService.UnregisterMenu(_menuId);
        }

        // Every browser cleanup is attempted independently; a failure in one does not skip the
        // rest.
        if (_movedToPortal && _jsPositionModule != null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("removeFromPortal", GetMenuId());
            }
            catch
            {
                // Silently handle module disposal errors
            }
            _movedToPortal = false;
        }

        if (_resizeListenerRegistered)
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("sx_menu.unwatchResize", GetMenuId());
            }
            catch
            {
                // Silently handle unwatch errors
            }
        }

        if (_scrollWatcherRegistered && _jsPositionModule != null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("unwatchAnchorScroll", GetMenuId());
            }
            catch
            {
                // Silently handle unwatch errors
            }
        }

        if (_clickOutsideHandler != null)
        {
            try
            {
                await _clickOutsideHandler.InvokeVoidAsync("dispose");
            }
            catch
            {
                // Silently handle disposal errors
            }
        }

        if (_jsHandler != null)
        {
            try
            {
                await _jsHandler.InvokeVoidAsync("dispose");
            }
            catch
            {
                // Silently handle disposal errors
            }
        }

        if (_jsModule != null)
        {
            try
            {
                await _jsModule.DisposeAsync();
            }
            catch (TaskCanceledException)
            {
                // Worker was terminated, component is being disposed
            }
            catch (JSDisconnectedException)
            {
                // JS runtime already disconnected (Blazor Wasm enhanced navigation)
            }
            catch (ObjectDisposedException)
            {
                // Module already disposed by framework
            }
            catch (JSException)
            {
                // JS error during dispose (module already cleaned up)
            }
            catch (InvalidOperationException)
            {
                // Render context/dispatcher cleaned up (Blazor Web Worker termination)
            }
        }

        if (_jsPositionModule != null)
        {
            try
            {
                await _jsPositionModule.DisposeAsync();
            }
            catch (TaskCanceledException)
            {
                // Worker was terminated, component is being disposed
            }
            catch (JSDisconnectedException)
            {
                // JS runtime already disconnected (Blazor Wasm enhanced navigation)
            }
            catch (ObjectDisposedException)
            {
                // Module already disposed by framework
            }
            catch (JSException)
            {
                // JS error during dispose (module already cleaned up)
            }
            catch (InvalidOperationException)
            {
                // Render context/dispatcher cleaned up (Blazor Web Worker termination)
            }
        }

        // Disposed last, after every script that could call back into this object has been told to
        // stop.
        _objRef?.Dispose();
    }

    /// <summary>
    /// These exception types are treated as the runtime or dispatcher going away, and are swallowed
    /// instead of logged in the lifecycle tasks.
    /// </summary>
    private static bool IsLifecycleTearDownException(Exception ex) => ex is
        OperationCanceledException or
        InvalidOperationException or
        JSException or
        JSDisconnectedException;
}

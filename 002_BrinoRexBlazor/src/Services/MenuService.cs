using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Implementation of the menu service that manages the lifecycle of menu components
/// and handles global events via JavaScript interop.
/// </summary>
public class MenuService : IMenuService, IAsyncDisposable
{
    /// <summary>
    /// Stacking levels start above this so menus sit over ordinary page content; the first call to
    /// GetNextZIndex returns 100001.
    /// </summary>
    private const int BaseZIndex = 100000;
    
    private readonly Dictionary<string, IMenuController> _menus = [];
    private readonly List<string> _openMenus = [];
    /// <summary>
    /// Only ever increases while the service lives, so each caller gets a level above every earlier
    /// one.
    /// </summary>
    private int _zIndexCounter;
    private string? _activeMenuId;
    private IJSObjectReference? _jsModule;
    private readonly IJSRuntime _jsRuntime;
    private DotNetObjectReference<MenuService>? _objRef;
    private bool _isInitialized;
    private bool _disposed;
    private int _baseZIndex = BaseZIndex;

    /// <summary>
    /// Initializes a new instance of the <see cref="MenuService"/> class.
    /// </summary>
    /// <param name="jsRuntime">The JavaScript runtime.</param>
    public MenuService(IJSRuntime jsRuntime) => _jsRuntime = jsRuntime;

    /// <summary>
    /// Runs lazily on the first open so no JavaScript interop happens before a menu is used; after
    /// a failure the flag stays false and the next open tries again.
    /// </summary>
    private async Task InitializeAsync()
    {
        if (_isInitialized || _disposed)
        {
            return;
        }

        try
        {
            _jsModule = await _jsRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/BrinoRex.Blazor/js/sx-menu-service.js");

            // The JavaScript module keeps this reference to call the JSInvokable handlers below,
            // so it must exist before "initialize" runs.
            _objRef = DotNetObjectReference.Create(this);
            await _jsModule.InvokeVoidAsync("initialize", _objRef);
            
            _isInitialized = true;
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed so a menu still opens without the global Escape and
            // outside-click handlers.
            Console.WriteLine($"MenuService initialization error: {ex.Message}");
        }
    }

    /// <inheritdoc/>
    public void RegisterMenu(string menuId, IMenuController controller)
    {
        if (_disposed)
        {
            return;
        }

        if (string.IsNullOrEmpty(menuId))
        {
            throw new ArgumentException("Menu ID cannot be null or empty.", nameof(menuId));
        }

        ArgumentNullException.ThrowIfNull(controller);

        // Registering the same ID again replaces the earlier controller.
        _menus[menuId] = controller;
    }

    /// <inheritdoc/>
    public void UnregisterMenu(string menuId)
    {
        if (_disposed)
        {
            return;
        }

        if (_menus.ContainsKey(menuId))
        {
            _menus.Remove(menuId);
            // The ID is dropped from the open list even if the controller was never closed, so the
            // active menu falls back to the most recently opened one still listed.
            _openMenus.Remove(menuId);

            if (_activeMenuId == menuId)
            {
                _activeMenuId = _openMenus.LastOrDefault();
            }
        }
    }

    /// <inheritdoc/>
    public async Task OpenMenuAsync(string menuId, MenuOptions? options = null)
    {
        if (_disposed)
        {
            return;
        }

        // Unregistered IDs are ignored rather than raising an error.
        if (!_menus.TryGetValue(menuId, out var controller))
        {
            return;
        }

        await InitializeAsync();
        
        // Close any other open menus first (exclusive mode by default)
        await CloseAllMenusAsync();

        options ??= new MenuOptions();
        await controller.OpenAsync(options);

        // The guard keeps the open list free of duplicates, since NotifyMenuOpenedAsync may
        // already have added the ID.
        if (!_openMenus.Contains(menuId))
        {
            _openMenus.Add(menuId);
        }
        
        _activeMenuId = menuId;
    }

    /// <inheritdoc/>
    public async Task CloseMenuAsync(string menuId)
    {
        if (_disposed)
        {
            return;
        }

        if (!_menus.TryGetValue(menuId, out var controller))
        {
            return;
        }

        if (controller.IsOpen)
        {
            await controller.CloseAsync();
        }

        // The ID is removed even when the controller reports it is already closed, so the list
        // cannot keep stale entries.
        _openMenus.Remove(menuId);
        if (_activeMenuId == menuId)
        {
            _activeMenuId = _openMenus.LastOrDefault();
        }
    }

    /// <inheritdoc/>
    public async Task CloseAllMenusAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Create a copy of the list to avoid modification issues during mutation
        var menusToClose = _openMenus.ToList();
        
        foreach (var menuId in menusToClose)
        {
            await CloseMenuAsync(menuId);
        }
    }

    /// <inheritdoc/>
    public bool IsMenuOpen(string menuId) => 
        _menus.TryGetValue(menuId, out var controller) && controller.IsOpen;

    /// <inheritdoc/>
    public int GetNextZIndex()
    {
        _zIndexCounter++;
        return _baseZIndex + _zIndexCounter;
    }

    /// <summary>
    /// Gets the ID of the currently active menu.
    /// </summary>
    /// <returns>The active menu ID or null.</returns>
    public string? GetActiveMenuId() => _activeMenuId;

    /// <summary>
    /// Notification from a menu controller that it has opened.
    /// </summary>
    public async Task NotifyMenuOpenedAsync(string menuId)
    {
        if (_disposed)
        {
            return;
        }

        // A menu opened directly by its own component also sets up the global JavaScript handlers.
        await InitializeAsync();
        
        if (!_openMenus.Contains(menuId))
        {
            _openMenus.Add(menuId);
        }
        
        _activeMenuId = menuId;
    }

    /// <summary>
    /// Notification from a menu controller that it has closed.
    /// </summary>
    public void NotifyMenuClosed(string menuId)
    {
        if (_disposed)
        {
            return;
        }

        _openMenus.Remove(menuId);
        if (_activeMenuId == menuId)
        {
            _activeMenuId = _openMenus.LastOrDefault();
        }
    }

    /// <summary>
    /// Gets called from JavaScript runtime when the `Escape` key is pressed.
    /// </summary>
    [JSInvokable]
    public async Task HandleEscapeKeyAsync()
    {
        if (_disposed)
        {
            return;
        }

        if (_activeMenuId is not null)
        {
            // Escape closes only the active menu; the previous open menu, if any, becomes active.
            await CloseMenuAsync(_activeMenuId);
        }
    }

    /// <summary>
    /// Gets called from JavaScript runtime when a click occurs outside any menu.
    /// </summary>
    /// <param name="source">The component that detected the click-outside event.</param>
    [JSInvokable]
    public async Task HandleClickOutsideAsync(string? source = null)
    {
        if (_disposed)
        {
            return;
        }

        await CloseAllMenusAsync();
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Set before any await so calls that arrive during teardown return straight away.
        _disposed = true;
        
        _menus.Clear();
        _openMenus.Clear();
        _activeMenuId = null;

        if (_jsModule is not null)
        {
            // Call dispose method before disposing the module
            try
            {
                // Lets the script detach its listeners while the module is still usable.
                await _jsModule.InvokeVoidAsync("dispose");
            }
            catch { /* Ignore errors if circuit is already closed */ }

            try
            {
                await _jsModule.DisposeAsync();
            }
            catch (Exception ex) when (IsJsTearDownException(ex))
            {
                // Module may already be disposed during circuit teardown.
            }
        }
        
        _objRef?.Dispose();
    }

    private static bool IsJsTearDownException(Exception ex) =>
        ex is TaskCanceledException or InvalidOperationException or JSException or JSDisconnectedException;
}

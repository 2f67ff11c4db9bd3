/*
 * Coordinates menus. Controllers register under a menu id, and the service opens and closes menus
 * by that id, reports the active id, which may be null, and hands out z-indexes. OpenMenuAsync
 * accepts null options, but IMenuController.OpenAsync requires them, and the opened notification
 * is async while the closed one is synchronous.
 */
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Services
{
    public interface IMenuService
    {
        void RegisterMenu(string menuId, IMenuController controller);

        void UnregisterMenu(string menuId);

        Task OpenMenuAsync(
            string menuId,
            MenuOptions? options = null);

        Task CloseMenuAsync(string menuId);

        Task CloseAllMenusAsync();

        bool IsMenuOpen(string menuId);

        int GetNextZIndex();

        string? GetActiveMenuId();

        Task NotifyMenuOpenedAsync(string menuId);

        void NotifyMenuClosed(string menuId);
    }

    public interface IMenuController
    {
        string MenuId { get; }

        Task OpenAsync(MenuOptions options);

        Task CloseAsync();

        bool IsOpen { get; }
    }
}

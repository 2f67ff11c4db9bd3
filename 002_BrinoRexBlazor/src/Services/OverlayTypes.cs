namespace BrinoRex.Blazor.Services
{
    /// <summary>
    /// Strategy for handling overlay behavior during scroll events.
    /// </summary>
    public enum OverlayScrollStrategy
    {
        /// <summary>
        /// Close overlay when scrolling.
        /// </summary>
        DismissOnScroll,
        
        /// <summary>
        /// Prevent page scroll while overlay is open.
        /// </summary>
        LockScroll,
        
        /// <summary>
        /// Overlay follows trigger element on scroll.
        /// </summary>
        Follow,
        
        /// <summary>
        /// Overlay remains fixed at initial viewport position.
        /// </summary>
        Fixed,
        
        /// <summary>
        /// No special scroll handling.
        /// </summary>
        None
    }

    /// <summary>
    /// Types of overlay components (menus, dropdowns, tooltips, etc.).
    /// </summary>
    public enum OverlayType
    {
        /// <summary>Navigation or action menu (SxMenu).</summary>
        Menu,
        
        /// <summary>Selection dropdown (SxSelect).</summary>
        Select,
        
        /// <summary>Calendar picker (SxDatePicker).</summary>
        DatePicker,
        
        /// <summary>Modal dialog (SxDialog).</summary>
        Dialog,
        
        /// <summary>Sidebar drawer (SxDrawer).</summary>
        Drawer,
        
        /// <summary>Tooltip hint (SxTooltip).</summary>
        Tooltip,
        
        /// <summary>Popover info display (SxPopover).</summary>
        Popover,
        
        /// <summary>Toast notification (SxToast).</summary>
        Toast,

        /// <summary>Custom overlay type for user-defined components.</summary>
        Custom
    }
}

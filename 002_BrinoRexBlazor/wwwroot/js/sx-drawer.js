// SxDrawer's module: the drawer portal functions, shared with window.SxDrawerPortal (brinorex-interop.js).
const portal = () => window.SxDrawerPortal;

export function teleportToBody(container) { portal().teleportToBody(container); }
export function restoreFromBody(container) { portal().restoreFromBody(container); }
export function syncContainerAttrs(container, className, style) { portal().syncContainerAttrs(container, className, style); }
export function resetPanelTransition(container) { portal().resetPanelTransition(container); }
export function observeShellLayout(container, dotNetRef, methodName) { portal().observeShellLayout(container, dotNetRef, methodName); }
export function unobserveShellLayout(container) { portal().unobserveShellLayout(container); }

// SxDialog's module: the dialog portal functions, shared with window.SxDialogPortal (brinorex-interop.js).
const portal = () => window.SxDialogPortal;

export function teleportToBody(overlay) { portal().teleportToBody(overlay); }
export function restoreFromBody(overlay) { portal().restoreFromBody(overlay); }
export function syncAttrs(overlay, className, style) { portal().syncAttrs(overlay, className, style); }
export function syncDialogKeyboard(overlay, dotNetRef, isOpen, trapFocus, closeOnEscape) {
    portal().syncDialogKeyboard(overlay, dotNetRef, isOpen, trapFocus, closeOnEscape);
}
export function releaseDialogKeyboard(overlay) { portal().releaseDialogKeyboard(overlay); }

// Global menu events for MenuService: Escape closes the active menu, a pointer press outside any
// open menu closes all menus.

let dotnetRef = null;

function onKeyDown(e) {
    if (e.key === 'Escape' && dotnetRef) dotnetRef.invokeMethodAsync('HandleEscapeKeyAsync').catch(() => { });
}

function onPointerDown(e) {
    if (!dotnetRef) return;
    const target = e.target;
    if (target && target.closest && target.closest('.sx-menu, [role="menu"], [data-sx-menu-trigger]')) return;
    dotnetRef.invokeMethodAsync('HandleClickOutsideAsync', 'document').catch(() => { });
}

export function initialize(ref) {
    dispose();
    dotnetRef = ref;
    document.addEventListener('keydown', onKeyDown, true);
    document.addEventListener('pointerdown', onPointerDown, true);
}

export function dispose() {
    document.removeEventListener('keydown', onKeyDown, true);
    document.removeEventListener('pointerdown', onPointerDown, true);
    dotnetRef = null;
}

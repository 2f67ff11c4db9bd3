// SxMenu's listeners while a menu is open: Escape closes it (HandleEscape), and a pointer press outside the
// menu and its trigger closes it (HandleClickOutside). Each register call returns an object with dispose().

export function registerKeyDown(dotNetRef) {
    const onKey = (e) => {
        if (e.key === "Escape") dotNetRef.invokeMethodAsync("HandleEscape").catch(() => { });
    };
    document.addEventListener("keydown", onKey, true);
    return { dispose: () => document.removeEventListener("keydown", onKey, true) };
}

export function registerClickOutside(menuId, dotNetRef) {
    const onPointer = (e) => {
        const menu = document.getElementById(menuId);
        if (!menu || menu.contains(e.target)) return;
        const trigger = menu.parentElement?.querySelector(".sx-menu-trigger");
        if (trigger && trigger.contains(e.target)) return;
        dotNetRef.invokeMethodAsync("HandleClickOutside", "pointer").catch(() => { });
    };
    document.addEventListener("pointerdown", onPointer, true);
    return { dispose: () => document.removeEventListener("pointerdown", onPointer, true) };
}

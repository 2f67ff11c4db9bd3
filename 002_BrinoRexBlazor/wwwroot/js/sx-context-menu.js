// SxContextMenu: a right click (or the context-menu key) on the trigger opens the menu at the pointer
// through OpenAtPosition(x, y).

const registrations = new Map();

export function registerContextMenu(triggerId, dotNetRef) {
    unregisterContextMenu(triggerId);
    const trigger = document.getElementById(triggerId);
    if (!trigger) return;
    const onContext = (e) => {
        e.preventDefault();
        let x = e.clientX, y = e.clientY;
        if (!x && !y) {
            const r = trigger.getBoundingClientRect();
            x = r.left; y = r.bottom;
        }
        dotNetRef.invokeMethodAsync("OpenAtPosition", x, y).catch(() => { });
    };
    trigger.addEventListener("contextmenu", onContext);
    registrations.set(triggerId, { trigger, onContext });
}

export function unregisterContextMenu(triggerId) {
    const r = registrations.get(triggerId);
    if (!r) return;
    r.trigger.removeEventListener("contextmenu", r.onContext);
    registrations.delete(triggerId);
}

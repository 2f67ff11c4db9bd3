// SxAssistantDock: moves the floating/page assistant panel to <body>, drags and resizes it, keeps it in
// the viewport, animates open/close, and exposes a window bridge so host scripts can toggle it.

const MIN_WIDTH = 280;
const MIN_HEIGHT = 240;
const origins = new WeakMap();
const interactions = new WeakMap();

export function teleportToBody(root) {
    if (!root || root.parentElement === document.body) {
        return;
    }
    origins.set(root, { parent: root.parentNode, next: root.nextSibling });
    document.body.appendChild(root);
}

export function restoreFromBody(root) {
    const origin = root && origins.get(root);
    if (!origin) {
        return;
    }
    origins.delete(root);
    if (origin.parent?.isConnected) {
        origin.parent.insertBefore(root, origin.next?.parentNode === origin.parent ? origin.next : null);
    } else {
        root.remove();
    }
}

export function registerExternalBridge(dotNetRef) {
    window.sxAssistantBridge = {
        toggle: () => dotNetRef.invokeMethodAsync("ToggleFromExternal"),
        open: () => dotNetRef.invokeMethodAsync("OpenFromExternal"),
        close: () => dotNetRef.invokeMethodAsync("CloseFromExternal"),
        popOut: () => dotNetRef.invokeMethodAsync("PopOutFromExternal")
    };
}

export function unregisterExternalBridge() {
    delete window.sxAssistantBridge;
}

function reportGeometry(root, dotNetRef) {
    const rect = root.getBoundingClientRect();
    return dotNetRef.invokeMethodAsync("OnGeometryChanged", rect.left, rect.top, rect.width, rect.height);
}

function place(root, left, top, width, height) {
    root.style.left = `${left}px`;
    root.style.top = `${top}px`;
    root.style.width = `${width}px`;
    root.style.height = `${height}px`;
    root.style.right = "auto";
    root.style.bottom = "auto";
}

// A pointer on the drag handle moves the panel; a pointer on a resize grip ("n", "se" …) moves the
// edges it names. The final geometry goes back to .NET once the pointer is released.
export function attach(root, dotNetRef) {
    if (!root || interactions.has(root)) {
        return;
    }
    const onDown = event => {
        const grip = event.target.closest?.("[data-assistant-resize]");
        const handle = grip ? null : event.target.closest?.("[data-assistant-drag-handle='true']");
        if ((!grip && !handle) || event.target.closest("button") || event.button !== 0) {
            return;
        }
        event.preventDefault();
        const start = root.getBoundingClientRect();
        const direction = grip?.getAttribute("data-assistant-resize") ?? "";
        const x0 = event.clientX;
        const y0 = event.clientY;
        const onMove = move => {
            const dx = move.clientX - x0;
            const dy = move.clientY - y0;
            let { left, top, width, height } = start;
            if (!grip) {
                // A dragged panel stays inside the viewport, so its header can always be reached.
                left = Math.min(Math.max(0, left + dx), window.innerWidth - width);
                top = Math.min(Math.max(0, top + dy), window.innerHeight - height);
            } else {
                if (direction.includes("e")) width = Math.max(MIN_WIDTH, start.width + dx);
                if (direction.includes("s")) height = Math.max(MIN_HEIGHT, start.height + dy);
                if (direction.includes("w")) {
                    width = Math.max(MIN_WIDTH, start.width - dx);
                    left = start.right - width;
                }
                if (direction.includes("n")) {
                    height = Math.max(MIN_HEIGHT, start.height - dy);
                    top = start.bottom - height;
                }
            }
            place(root, left, top, width, height);
        };
        const onUp = () => {
            window.removeEventListener("pointermove", onMove);
            window.removeEventListener("pointerup", onUp);
            reportGeometry(root, dotNetRef);
        };
        window.addEventListener("pointermove", onMove);
        window.addEventListener("pointerup", onUp);
    };
    root.addEventListener("pointerdown", onDown);
    interactions.set(root, onDown);
}

export function detach(root) {
    const onDown = root && interactions.get(root);
    if (onDown) {
        root.removeEventListener("pointerdown", onDown);
        interactions.delete(root);
    }
}

// Pulls a panel that lies (partly) outside the viewport back in, shrinking it if it is larger.
export function clampIntoView(root, dotNetRef) {
    if (!root) {
        return;
    }
    const rect = root.getBoundingClientRect();
    const width = Math.min(rect.width, window.innerWidth);
    const height = Math.min(rect.height, window.innerHeight);
    const left = Math.min(Math.max(0, rect.left), window.innerWidth - width);
    const top = Math.min(Math.max(0, rect.top), window.innerHeight - height);
    if (left !== rect.left || top !== rect.top || width !== rect.width || height !== rect.height) {
        place(root, left, top, width, height);
        reportGeometry(root, dotNetRef);
    }
}

export function cancelAnimations(root) {
    root?.getAnimations?.().forEach(animation => animation.cancel());
}

export function playOpen(root) {
    root?.animate?.([{ opacity: 0, transform: "translateY(12px)" }, { opacity: 1, transform: "none" }], { duration: 180, easing: "ease-out" });
}

// Tells .NET when the slide-out has finished so it can hide the panel (it also has a timer of its own).
export function playClose(root, dotNetRef) {
    const animation = root?.animate?.([{ opacity: 1, transform: "none" }, { opacity: 0, transform: "translateY(12px)" }], { duration: 180, easing: "ease-in", fill: "forwards" });
    if (!animation) {
        dotNetRef.invokeMethodAsync("OnCloseAnimationDone");
        return;
    }
    // The faded-out end state stays until the next open cancels it (cancelAnimations).
    animation.onfinish = () => dotNetRef.invokeMethodAsync("OnCloseAnimationDone");
}

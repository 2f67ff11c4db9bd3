// Positions popups (menus, popovers, pickers, anchored regions) next to their anchor, moves them to a body
// portal when a transformed ancestor would break position: fixed, and dismisses them on outside click/Escape.

const scrollWatchers = new Map();
const dismissHandlers = new Map();
const portalOrigins = new Map();

function byId(id) {
    return typeof id === "string" && id ? document.getElementById(id) : null;
}

function placementOrder(preferred) {
    const order = { top: ["top", "bottom", "right", "left"], bottom: ["bottom", "top", "right", "left"],
        left: ["left", "right", "bottom", "top"], right: ["right", "left", "bottom", "top"] };
    return order[preferred] || order.bottom;
}

function place(a, w, h, placement, alignment, offset) {
    let top, left;
    if (placement === "top" || placement === "bottom") {
        top = placement === "top" ? a.top - h - offset : a.bottom + offset;
        left = alignment === "start" ? a.left : alignment === "end" ? a.right - w : a.left + (a.width - w) / 2;
    } else {
        left = placement === "left" ? a.left - w - offset : a.right + offset;
        top = alignment === "start" ? a.top : alignment === "end" ? a.bottom - h : a.top + (a.height - h) / 2;
    }
    return { top, left };
}

function fits(p, w, h, vw, vh, pad) {
    return p.top >= pad && p.left >= pad && p.top + h <= vh - pad && p.left + w <= vw - pad;
}

function watchAnchorScroll(anchor, floatingId, dotNetRef, closeMethod) {
    unwatchAnchorScroll(floatingId);
    const handler = () => {
        const r = anchor.getBoundingClientRect();
        const gone = !anchor.isConnected || r.bottom < 0 || r.top > window.innerHeight || r.right < 0 || r.left > window.innerWidth;
        if (gone) {
            unwatchAnchorScroll(floatingId);
            dotNetRef.invokeMethodAsync(closeMethod).catch(() => { });
        }
    };
    window.addEventListener("scroll", handler, true);
    scrollWatchers.set(floatingId, handler);
}

export function unwatchAnchorScroll(floatingId) {
    const handler = scrollWatchers.get(floatingId);
    if (handler) {
        window.removeEventListener("scroll", handler, true);
        scrollWatchers.delete(floatingId);
    }
}

export function calculateMenuPosition(anchorId, floatingId, options) {
    const o = options || {};
    const anchor = byId(anchorId);
    const floating = byId(floatingId);
    const preferred = String(o.preferredPlacement || "bottom").toLowerCase();
    const alignment = String(o.preferredAlignment || "start").toLowerCase();
    const offset = Number(o.offset ?? 4);
    const pad = Number(o.viewportPadding ?? 8);
    if (!anchor || !floating) {
        return { top: 0, left: 0, anchorWidth: 0, placement: preferred === "auto" ? "bottom" : preferred, alignment };
    }

    const a = anchor.getBoundingClientRect();
    if (o.matchAnchorWidth) {
        floating.style.minWidth = a.width + "px";
    }
    const f = floating.getBoundingClientRect();
    const w = f.width, h = f.height;
    const vw = window.innerWidth, vh = window.innerHeight;

    let chosen = null, pos = null;
    for (const p of placementOrder(preferred)) {
        const candidate = place(a, w, h, p, alignment, offset);
        if (fits(candidate, w, h, vw, vh, pad)) { chosen = p; pos = candidate; break; }
    }
    if (!chosen) {
        chosen = preferred === "auto" ? "bottom" : (placementOrder(preferred)[0]);
        pos = place(a, w, h, chosen, alignment, offset);
    }
    // Keep the popup on screen even when no side fits whole.
    pos.left = Math.min(Math.max(pos.left, pad), Math.max(pad, vw - w - pad));
    pos.top = Math.min(Math.max(pos.top, pad), Math.max(pad, vh - h - pad));

    if (o.dotNetRef && o.closeMethod) {
        watchAnchorScroll(anchor, floatingId, o.dotNetRef, o.closeMethod);
    }

    return { top: pos.top, left: pos.left, anchorWidth: a.width, placement: chosen, alignment };
}

export function isInTransformedContainer(elementId) {
    let node = byId(elementId)?.parentElement;
    while (node && node !== document.body) {
        const s = getComputedStyle(node);
        if (s.transform !== "none" || s.filter !== "none" || s.perspective !== "none" ||
            (s.contain || "").includes("paint") || (s.willChange || "").includes("transform")) {
            return true;
        }
        node = node.parentElement;
    }
    return false;
}

export function moveToPortal(elementId, options) {
    const el = byId(elementId);
    if (!el || portalOrigins.has(elementId)) return;
    portalOrigins.set(elementId, { parent: el.parentNode, next: el.nextSibling });
    document.body.appendChild(el);
    const anchor = byId(options?.anchorId);
    if (anchor && options?.matchAnchorWidth) {
        el.style.minWidth = anchor.getBoundingClientRect().width + "px";
    }
}

export function removeFromPortal(elementId) {
    const origin = portalOrigins.get(elementId);
    portalOrigins.delete(elementId);
    const el = byId(elementId);
    if (!el || !origin) return;
    if (origin.parent && origin.parent.isConnected) {
        origin.parent.insertBefore(el, origin.next && origin.next.parentNode === origin.parent ? origin.next : null);
    } else {
        el.remove();
    }
}

export function registerPopupDismiss(popupId, anchorId, dotNetRef, clickOutsideMethod, escapeMethod, options) {
    unregisterPopupDismiss(popupId);
    const insideSelectors = options?.insideSelectors || [];
    const inside = (target) => {
        const popup = byId(popupId), anchor = byId(anchorId);
        if (popup?.contains(target) || anchor?.contains(target)) return true;
        return insideSelectors.some(sel => { try { return !!target.closest?.(sel); } catch { return false; } });
    };
    const onPointer = (e) => {
        if (!inside(e.target)) dotNetRef.invokeMethodAsync(clickOutsideMethod).catch(() => { });
    };
    const onKey = (e) => {
        if (e.key === "Escape" && escapeMethod) dotNetRef.invokeMethodAsync(escapeMethod).catch(() => { });
    };
    const onBlur = () => dotNetRef.invokeMethodAsync(clickOutsideMethod).catch(() => { });
    document.addEventListener("pointerdown", onPointer, true);
    document.addEventListener("keydown", onKey, true);
    if (options?.closeOnWindowBlur) window.addEventListener("blur", onBlur);
    // The anchor is marked while its popup is open, so a dialog around it leaves this Escape to the popup.
    const anchor = byId(anchorId);
    anchor?.setAttribute("data-sx-popup-open", "");
    dismissHandlers.set(popupId, { onPointer, onKey, onBlur, anchor });
}

export function unregisterPopupDismiss(popupId) {
    const h = dismissHandlers.get(popupId);
    if (!h) return;
    document.removeEventListener("pointerdown", h.onPointer, true);
    document.removeEventListener("keydown", h.onKey, true);
    window.removeEventListener("blur", h.onBlur);
    h.anchor?.removeAttribute("data-sx-popup-open");
    dismissHandlers.delete(popupId);
}

// SxSelect pointer reordering: dragging a reorderable option (by its handle) onto another option of
// the same scope reports (source index, target index) — the data-sx-reorder-index values — to .NET.
const selectReorders = new Map();

function reorderOption(el) {
    return el && el.closest ? el.closest("[data-sx-option-reorderable='true']") : null;
}

export function registerSelectReorder(popupId, dotNetRef, dropMethod) {
    unregisterSelectReorder(popupId);
    const popup = byId(popupId);
    if (!popup) {
        return;
    }
    let source = null;
    const onDown = e => {
        const handle = e.target.closest ? e.target.closest(".sx-select-reorder-handle") : null;
        source = handle ? reorderOption(handle) : null;
    };
    const onUp = e => {
        const from = source;
        source = null;
        if (!from) {
            return;
        }
        const to = reorderOption(document.elementFromPoint(e.clientX, e.clientY));
        if (!to || to === from || !popup.contains(to)
            || to.getAttribute("data-sx-reorder-scope") !== from.getAttribute("data-sx-reorder-scope")) {
            return;
        }
        const sourceIndex = parseInt(from.getAttribute("data-sx-reorder-index"), 10);
        const targetIndex = parseInt(to.getAttribute("data-sx-reorder-index"), 10);
        if (Number.isInteger(sourceIndex) && Number.isInteger(targetIndex)) {
            dotNetRef.invokeMethodAsync(dropMethod, sourceIndex, targetIndex).catch(() => { });
        }
    };
    popup.addEventListener("pointerdown", onDown, true);
    document.addEventListener("pointerup", onUp, true);
    selectReorders.set(popupId, { popup, onDown, onUp });
}

export function unregisterSelectReorder(popupId) {
    const entry = selectReorders.get(popupId);
    if (entry) {
        entry.popup.removeEventListener("pointerdown", entry.onDown, true);
        document.removeEventListener("pointerup", entry.onUp, true);
        selectReorders.delete(popupId);
    }
}

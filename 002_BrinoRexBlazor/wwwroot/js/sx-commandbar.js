// SxCommandBar overflow: watches the bar's size and, when its items no longer fit, moves items into the
// overflow menu (last and lowest-priority first, never below minVisibleItems), reporting the result to .NET
// through ApplyAdaptiveLayout. Widths are remembered from when each item was last shown.

const bars = new Map();
const MORE_BUTTON = 40;

function mainSize(el, vertical) {
    const r = el.getBoundingClientRect();
    return vertical ? r.height : r.width;
}

export function init(containerId, dotNetRef, options) {
    dispose(containerId);
    const root = document.getElementById(containerId);
    if (!root) return;
    const o = options || {};
    const vertical = o.orientation === "vertical";
    const widths = new Map();
    let requestId = 0;
    let timer = null;

    const layout = async () => {
        timer = null;
        if (!root.isConnected) return;
        let info;
        try { info = await dotNetRef.invokeMethodAsync("GetItemInfo"); } catch { return; }
        for (const el of root.querySelectorAll("[data-sx-commandbar-item-id]")) {
            const size = mainSize(el, vertical);
            if (size > 0) widths.set(el.getAttribute("data-sx-commandbar-item-id"), size);
        }
        const available = mainSize(root, vertical);
        const items = (info || []).map(i => ({ ...i, size: widths.get(i.itemId) || 0 }));
        const overflowed = new Set(items.filter(i => i.overflowOnly).map(i => i.itemId));
        let used = items.filter(i => !overflowed.has(i.itemId)).reduce((s, i) => s + i.size, 0);
        // Lowest priority goes first; among equals the later item goes first.
        const candidates = items.filter(i => i.canOverflow && !i.overflowOnly)
            .sort((a, b) => (a.priority - b.priority) || (b.index - a.index));
        const minVisible = Math.max(0, o.minVisibleItems | 0);
        for (const item of candidates) {
            const reserve = overflowed.size > 0 || o.showOverflowTrigger ? MORE_BUTTON : 0;
            if (used + reserve <= available) break;
            if (items.length - overflowed.size <= minVisible) break;
            overflowed.add(item.itemId);
            used -= item.size;
        }
        const layouts = items.map(i => ({ itemId: i.itemId, presentationIndex: 0, isOverflowed: overflowed.has(i.itemId) }));
        dotNetRef.invokeMethodAsync("ApplyAdaptiveLayout", layouts, ++requestId, o.generation || 0).catch(() => { });
    };

    const schedule = () => {
        if (timer) cancelAnimationFrame(timer);
        timer = requestAnimationFrame(layout);
    };
    const observer = typeof ResizeObserver !== "undefined" ? new ResizeObserver(schedule) : null;
    observer?.observe(root);
    window.addEventListener("resize", schedule);
    bars.set(containerId, { observer, schedule, cancel: () => timer && cancelAnimationFrame(timer) });
    schedule();
}

export function dispose(containerId) {
    const bar = bars.get(containerId);
    if (!bar) return;
    bar.cancel();
    bar.observer?.disconnect();
    window.removeEventListener("resize", bar.schedule);
    bars.delete(containerId);
}

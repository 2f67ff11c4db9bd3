// SxSelectBar surface: moves the selection indicator over the selected item (animated selection)
// and keeps it there when the surface or its items resize.

const bars = new WeakMap();

function place(surface) {
    const indicator = surface.querySelector(".sx-select-bar__selection-indicator");
    if (!indicator) {
        return;
    }
    const selected = surface.querySelector("[data-sx-select-bar-item][data-sx-selected='true']");
    if (!selected || selected.offsetParent === null) {
        indicator.style.opacity = "0";
        return;
    }
    const box = surface.getBoundingClientRect();
    const item = selected.getBoundingClientRect();
    indicator.style.opacity = "1";
    indicator.style.width = `${item.width}px`;
    indicator.style.height = `${item.height}px`;
    indicator.style.transform = `translate(${item.left - box.left + surface.scrollLeft}px, ${item.top - box.top + surface.scrollTop}px)`;
}

export function initSelectBar(surface) {
    if (!surface || bars.has(surface)) {
        return;
    }
    const update = () => place(surface);
    const resize = new ResizeObserver(update);
    resize.observe(surface);
    surface.querySelectorAll("[data-sx-select-bar-item]").forEach(item => resize.observe(item));
    window.addEventListener("resize", update);
    bars.set(surface, { resize, update });
    update();
}

export function refreshSelectBar(surface) {
    const bar = surface ? bars.get(surface) : null;
    if (!bar) {
        initSelectBar(surface);
        return;
    }
    surface.querySelectorAll("[data-sx-select-bar-item]").forEach(item => bar.resize.observe(item));
    bar.update();
}

export function disposeSelectBar(surface) {
    const bar = surface ? bars.get(surface) : null;
    if (bar) {
        bar.resize.disconnect();
        window.removeEventListener("resize", bar.update);
        bars.delete(surface);
    }
}

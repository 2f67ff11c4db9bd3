// Widget visual lab: viewport size, canvas coordinates, edge auto-scroll and ruler ticks.
const rulers = new WeakMap();

export function measureViewport(el) {
    const rect = el ? el.getBoundingClientRect() : { width: 0, height: 0 };
    return { width: rect.width, height: rect.height, rootFontSize: parseFloat(getComputedStyle(document.documentElement).fontSize) || 16 };
}

export function measureCanvasPoint(canvas, clientX, clientY) {
    if (!canvas) return { x: 0, y: 0 };
    const rect = canvas.getBoundingClientRect();
    return { x: clientX - rect.left, y: clientY - rect.top };
}

export function autoScrollViewport(el, clientX, clientY) {
    if (!el) return;
    const rect = el.getBoundingClientRect();
    const edge = 48, step = 24;
    if (clientX < rect.left + edge) el.scrollLeft -= step; else if (clientX > rect.right - edge) el.scrollLeft += step;
    if (clientY < rect.top + edge) el.scrollTop -= step; else if (clientY > rect.bottom - edge) el.scrollTop += step;
}

// Keeps --sx-lab-scroll-x/y on the viewport so the rulers can follow the scroll position.
export function attachRulers(el) {
    if (!el || rulers.has(el)) return;
    const update = () => {
        el.style.setProperty('--sx-lab-scroll-x', -el.scrollLeft + 'px');
        el.style.setProperty('--sx-lab-scroll-y', -el.scrollTop + 'px');
    };
    el.addEventListener('scroll', update, { passive: true });
    rulers.set(el, update);
    update();
}

export function detachRulers(el) {
    const update = el && rulers.get(el);
    if (update) { el.removeEventListener('scroll', update); rulers.delete(el); }
}

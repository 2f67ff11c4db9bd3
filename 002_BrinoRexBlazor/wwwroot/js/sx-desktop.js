// Desktop surface helpers: viewport size reports, page flips, the rail splitter, and the
// widget grid's drag-to-move and FLIP animation.
const viewports = new WeakMap();
const pagers = new WeakMap();
const grids = new WeakMap();
const flips = new WeakMap();

function gapOf(el) {
    const style = getComputedStyle(el);
    const gap = parseFloat(style.getPropertyValue('--sx-desktop-gap')) || parseFloat(style.columnGap) || 0;
    return Number.isFinite(gap) ? gap : 0;
}

export function attachViewport(el, dotNetRef, withRoot) {
    if (!el || viewports.has(el)) return;
    const report = () => {
        // the layout size in the element's own CSS pixels, which an emulation stage's scale() leaves as it is
        const remPx = parseFloat(getComputedStyle(document.documentElement).fontSize) || 16;
        const args = withRoot
            ? [el.offsetWidth, el.offsetHeight, gapOf(el), document.documentElement.clientWidth, remPx]
            : [el.offsetWidth, el.offsetHeight, gapOf(el)];
        dotNetRef.invokeMethodAsync('OnViewportChanged', ...args).catch(() => { });
    };
    const observer = new ResizeObserver(report);
    observer.observe(el);
    viewports.set(el, observer);
    report();
}

export function detachViewport(el) {
    const observer = el && viewports.get(el);
    if (observer) { observer.disconnect(); viewports.delete(el); }
}

export function attachPaging(el, dotNetRef) {
    if (!el || pagers.has(el)) return;
    let last = 0;
    const onWheel = (e) => {
        const delta = Math.abs(e.deltaX) > Math.abs(e.deltaY) ? e.deltaX : e.deltaY;
        const now = Date.now();
        if (Math.abs(delta) < 30 || now - last < 400) return;
        last = now;
        dotNetRef.invokeMethodAsync('OnPageFlip', delta > 0 ? 1 : -1).catch(() => { });
    };
    const onKey = (e) => {
        if (e.key === 'PageDown') dotNetRef.invokeMethodAsync('OnPageFlip', 1).catch(() => { });
        else if (e.key === 'PageUp') dotNetRef.invokeMethodAsync('OnPageFlip', -1).catch(() => { });
    };
    el.addEventListener('wheel', onWheel, { passive: true });
    el.addEventListener('keydown', onKey);
    pagers.set(el, { onWheel, onKey });
}

export function detachPaging(el) {
    const h = el && pagers.get(el);
    if (!h) return;
    el.removeEventListener('wheel', h.onWheel);
    el.removeEventListener('keydown', h.onKey);
    pagers.delete(el);
}

export function attachSplitter(divider, root) {
    if (!divider || !root || divider.dataset.sxSplitter) return;
    divider.dataset.sxSplitter = '1';
    divider.addEventListener('pointerdown', (down) => {
        // data-side is read per drag (a rail moved from left to top keeps this element): a left or right
        // rail takes its width from the pointer's x, a top or bottom one its height from its y; the rail
        // grows as the divider moves away from it.
        const side = divider.dataset.side, across = side === 'top' || side === 'bottom';
        const name = across ? '--sx-desktop-rail-height' : '--sx-desktop-rail-width';
        const sign = side === 'right' || side === 'bottom' ? -1 : 1;
        const at = (e) => across ? e.clientY : e.clientX;
        const start = parseFloat(getComputedStyle(root).getPropertyValue(name)) || (across ? 160 : 280);
        divider.setPointerCapture(down.pointerId);
        const move = (e) => root.style.setProperty(name, Math.max(across ? 80 : 160, start + sign * (at(e) - at(down))) + 'px');
        const up = () => { divider.removeEventListener('pointermove', move); divider.removeEventListener('pointerup', up); };
        divider.addEventListener('pointermove', move);
        divider.addEventListener('pointerup', up);
    });
}

// Grid: a widget carries data-sx-widget-id; dragging it (edit mode: class sx-desktop-page--editing)
// reports the cell it lands on; a long press toggles edit mode.
export function attachGrid(grid, dotNetRef) {
    if (!grid || grids.has(grid)) return;
    let pressTimer = 0, pressAt = null;
    const cellOf = (e) => {
        const rect = grid.getBoundingClientRect();
        const style = getComputedStyle(grid);
        const columns = Math.max(1, style.gridTemplateColumns.split(' ').filter(Boolean).length);
        // The desktop may draw the grid under transform: scale, so sizes are scaled by k to screen pixels like rect; a
        // device's scroll layout scrolls the grid in itself, so its scrolled-off part and whole width count too.
        const k = rect.width / (grid.offsetWidth || rect.width);
        const columnWidth = grid.scrollWidth * k / columns;
        const rowHeight = parseFloat(style.gridAutoRows) * k || columnWidth;
        return [Math.max(0, Math.min(columns - 1, Math.floor((e.clientX - rect.left + grid.scrollLeft * k) / columnWidth))),
                Math.max(0, Math.floor((e.clientY - rect.top + grid.scrollTop * k) / rowHeight))];
    };
    const onDown = (e) => {
        const item = e.target.closest('[data-sx-widget-id]');
        clearTimeout(pressTimer);
        pressAt = e;
        pressTimer = setTimeout(() => dotNetRef.invokeMethodAsync('OnLongPress').catch(() => { }), 600);
        if (!item || !grid.classList.contains('sx-desktop-page--editing') || e.button !== 0) return;
        // No text selection or native drag, whose pointercancel would end the drag without a pointerup.
        e.preventDefault();
        const id = item.getAttribute('data-sx-widget-id');
        // The drag ends on a release anywhere (window); a release outside the grid moves nothing.
        const up = (u) => {
            clearTimeout(pressTimer);
            window.removeEventListener('pointerup', up);
            window.removeEventListener('pointercancel', up);
            const [column, row] = cellOf(u), rect = grid.getBoundingClientRect();
            const inside = u.clientX >= rect.left && u.clientX < rect.right && u.clientY >= rect.top && u.clientY < rect.bottom;
            if (u.type === 'pointerup' && inside && Math.hypot(u.clientX - e.clientX, u.clientY - e.clientY) > 6)
                dotNetRef.invokeMethodAsync('OnWidgetMoved', id, column, row).catch(() => { });
        };
        window.addEventListener('pointerup', up);
        window.addEventListener('pointercancel', up);
    };
    // A press that is released, cancelled or moved into a drag is no long press.
    const cancel = () => clearTimeout(pressTimer);
    grid.addEventListener('pointerdown', onDown);
    grid.addEventListener('pointermove', (e) => {
        if (e.buttons === 0 || (pressAt && Math.hypot(e.clientX - pressAt.clientX, e.clientY - pressAt.clientY) > 6)) cancel();
    });
    grid.addEventListener('pointerup', cancel);
    grid.addEventListener('pointercancel', cancel);
    grids.set(grid, { onDown, cancel });
}

export function detachGrid(grid) {
    const h = grid && grids.get(grid);
    if (!h) return;
    grid.removeEventListener('pointerdown', h.onDown);
    grid.removeEventListener('pointerup', h.cancel);
    grid.removeEventListener('pointercancel', h.cancel);
    grids.delete(grid);
}

export function flipCapture(grid) {
    if (!grid) return;
    const rects = new Map();
    grid.querySelectorAll('[data-sx-widget-id]').forEach(el => rects.set(el.getAttribute('data-sx-widget-id'), el.getBoundingClientRect()));
    flips.set(grid, rects);
}

export function flipPlay(grid, duration) {
    const rects = grid && flips.get(grid);
    if (!rects) return;
    flips.delete(grid);
    grid.querySelectorAll('[data-sx-widget-id]').forEach(el => {
        const before = rects.get(el.getAttribute('data-sx-widget-id'));
        if (!before || !el.animate) return;
        const after = el.getBoundingClientRect();
        const dx = before.left - after.left, dy = before.top - after.top;
        if (dx || dy) el.animate([{ transform: `translate(${dx}px, ${dy}px)` }, { transform: 'none' }], { duration, easing: 'ease-out' });
    });
}

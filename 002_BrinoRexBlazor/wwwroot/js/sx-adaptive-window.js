// SxAdaptiveFrame: drag the frame by its title bar, resize it by its edge/corner handles
// (data-resize-dir), and report the new geometry (unscaled px) to OnWindowGeometryChanged.
const frames = new WeakMap();
// The smallest window on each axis: the MinWindow of the models that own it (SxDesktopModel, SxDeviceViewModel).
const MinWindow = 240;

export function attach(frame, title, dotnetRef) {
    if (!frame || frames.has(frame)) return;
    const onDown = e => {
        const handle = e.target.closest('[data-resize-dir]');
        const dir = handle && handle.parentElement === frame ? handle.dataset.resizeDir : null;
        if (!dir && !(title && title.contains(e.target))) return;
        if (!dir && e.target.closest('button')) return;
        e.preventDefault();
        const scale = parseFloat(frame.dataset.scale) || 1;
        const body = frame.querySelector('.sx-adaptive-frame__body');
        const start = { px: e.clientX, py: e.clientY, x: frame.offsetLeft, y: frame.offsetTop, w: frame.offsetWidth, h: body ? body.offsetHeight : frame.offsetHeight };
        let g = { ...start };
        const onMove = m => {
            const dx = (m.clientX - start.px) / scale, dy = (m.clientY - start.py) / scale;
            g = { ...start };
            if (!dir) { g.x = start.x + dx * scale; g.y = start.y + dy * scale; }
            else {
                if (dir.includes('e')) g.w = Math.max(MinWindow, start.w + dx);
                if (dir.includes('s')) g.h = Math.max(MinWindow, start.h + dy);
                if (dir.includes('w')) { g.w = Math.max(MinWindow, start.w - dx); g.x = start.x + (start.w - g.w) * scale; }
                if (dir.includes('n')) { g.h = Math.max(MinWindow, start.h - dy); g.y = start.y + (start.h - g.h) * scale; }
            }
            frame.style.left = g.x + 'px'; frame.style.top = g.y + 'px'; frame.style.width = g.w + 'px';
            if (body) body.style.height = g.h + 'px';
        };
        const onUp = () => {
            window.removeEventListener('pointermove', onMove);
            window.removeEventListener('pointerup', onUp);
            dotnetRef.invokeMethodAsync('OnWindowGeometryChanged', g.x, g.y, g.w, g.h);
        };
        window.addEventListener('pointermove', onMove);
        window.addEventListener('pointerup', onUp);
    };
    frame.addEventListener('pointerdown', onDown);
    frames.set(frame, onDown);
}

export function detach(frame) {
    const onDown = frame && frames.get(frame);
    if (!onDown) return;
    frame.removeEventListener('pointerdown', onDown);
    frames.delete(frame);
}

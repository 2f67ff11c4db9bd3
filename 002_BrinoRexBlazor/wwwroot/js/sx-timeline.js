// Measures a horizontal SxTimeline: marks the root with sx-timeline--overflowing while its items
// do not fit the width, so the automatic flow can wrap them; re-measured on resize and refresh.
const observers = new WeakMap();

function measure(root) {
    if (!root) return;
    const overflowing = root.scrollWidth > root.clientWidth + 1;
    root.classList.toggle('sx-timeline--overflowing', overflowing);
    root.style.setProperty('--sx-timeline-width', `${root.clientWidth}px`);
}

export function initialize(root) {
    if (!root || observers.has(root)) return;
    const observer = typeof ResizeObserver !== 'undefined' ? new ResizeObserver(() => measure(root)) : null;
    if (observer) observer.observe(root);
    observers.set(root, observer);
    measure(root);
}

export function refresh(root) {
    measure(root);
}

export function dispose(root) {
    const observer = root && observers.get(root);
    if (observer) observer.disconnect();
    if (root) observers.delete(root);
}

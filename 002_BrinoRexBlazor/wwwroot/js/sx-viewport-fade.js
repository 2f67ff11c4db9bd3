// SxViewportFade with AutoDetect: shows an edge's fade only while content is scrolled past that edge.
// The scroller is the fade's content wrapper (or the root when content is not wrapped).

const attached = new WeakMap();

function scroller(root) {
    return root.querySelector(":scope > .sx-viewport-fade__content") || root;
}

function update(root) {
    const el = scroller(root);
    const eps = 1;
    root.classList.toggle("sx-viewport-fade--show-top", el.scrollTop > eps);
    root.classList.toggle("sx-viewport-fade--show-bottom", el.scrollTop + el.clientHeight < el.scrollHeight - eps);
    root.classList.toggle("sx-viewport-fade--show-left", el.scrollLeft > eps);
    root.classList.toggle("sx-viewport-fade--show-right", el.scrollLeft + el.clientWidth < el.scrollWidth - eps);
}

export function attach(root) {
    if (!root || attached.has(root)) return;
    const el = scroller(root);
    const onScroll = () => update(root);
    el.addEventListener("scroll", onScroll, { passive: true });
    const observer = typeof ResizeObserver !== "undefined" ? new ResizeObserver(onScroll) : null;
    observer?.observe(el);
    attached.set(root, { el, onScroll, observer });
    update(root);
}

export function detach(root) {
    const entry = root && attached.get(root);
    if (!entry) return;
    entry.el.removeEventListener("scroll", entry.onScroll);
    entry.observer?.disconnect();
    attached.delete(root);
}

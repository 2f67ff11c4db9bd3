// Task overview previews: each [data-sx-task-preview-target=KEY] inside the overview shows a
// scaled, inert copy of the live [data-sx-task-preview-source=KEY] element; without a source the
// target keeps its own fallback content.
function cssEscape(v) { return window.CSS && CSS.escape ? CSS.escape(v) : String(v).replace(/"/g, '\\"'); }

export function refresh(root) {
    if (!root) return;
    root.querySelectorAll('[data-sx-task-preview-target]').forEach(target => {
        const key = target.getAttribute('data-sx-task-preview-target');
        const source = key && document.querySelector(`[data-sx-task-preview-source="${cssEscape(key)}"]`);
        const old = target.querySelector(':scope > .sx-task-preview-capture');
        if (!source || root.contains(source)) { if (old) old.remove(); return; }
        const clone = source.cloneNode(true);
        clone.removeAttribute('id');
        clone.querySelectorAll('[id]').forEach(el => el.removeAttribute('id'));
        const wrap = document.createElement('div');
        wrap.className = 'sx-task-preview-capture';
        wrap.setAttribute('aria-hidden', 'true');
        wrap.inert = true;
        const sw = source.getBoundingClientRect().width || 1;
        const tw = target.getBoundingClientRect().width || sw;
        wrap.style.cssText = `position:absolute;inset:0;overflow:hidden;pointer-events:none;`;
        clone.style.transformOrigin = '0 0';
        clone.style.transform = `scale(${tw / sw})`;
        clone.style.width = sw + 'px';
        wrap.appendChild(clone);
        if (old) old.replaceWith(wrap); else target.appendChild(wrap);
        if (getComputedStyle(target).position === 'static') target.style.position = 'relative';
    });
}

export function attach(root) {
    let pending = 0;
    const observer = new ResizeObserver(() => { cancelAnimationFrame(pending); pending = requestAnimationFrame(() => refresh(root)); });
    if (root) observer.observe(root);
    return {
        dispose() {
            cancelAnimationFrame(pending);
            observer.disconnect();
            root?.querySelectorAll('.sx-task-preview-capture').forEach(el => el.remove());
        }
    };
}

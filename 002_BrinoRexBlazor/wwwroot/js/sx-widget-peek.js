// Widget peek dialog: takes focus when opened, keeps Tab inside it, and gives focus back on dispose.
const focusable = 'a[href],button:not([disabled]),input:not([disabled]),select:not([disabled]),textarea:not([disabled]),[tabindex]:not([tabindex="-1"])';

export function attach(el) {
    const previous = document.activeElement;
    const onKey = (e) => {
        if (e.key !== 'Tab' || !el) return;
        const items = [...el.querySelectorAll(focusable)];
        if (items.length === 0) { e.preventDefault(); return; }
        const first = items[0], last = items[items.length - 1];
        if (e.shiftKey && document.activeElement === first) { e.preventDefault(); last.focus(); }
        else if (!e.shiftKey && document.activeElement === last) { e.preventDefault(); first.focus(); }
    };
    el?.addEventListener('keydown', onKey);
    if (el && !el.contains(document.activeElement)) {
        if (!el.hasAttribute('tabindex')) el.setAttribute('tabindex', '-1');
        el.focus({ preventScroll: true });
    }
    return {
        dispose() {
            el?.removeEventListener('keydown', onKey);
            if (previous && previous.focus && document.contains(previous)) previous.focus({ preventScroll: true });
        }
    };
}

// Adaptive buttons: when the label no longer fits, the button switches to its compact form
// (icon only, or an abbreviation of the label when abbreviation is allowed).

const observers = new WeakMap();

function abbreviate(text) {
    const words = String(text || '').trim().split(/\s+/).filter(Boolean);
    if (words.length === 0) return '';
    if (words.length === 1) return words[0].slice(0, 2);
    return words.map(w => w[0]).join('').slice(0, 3).toUpperCase();
}

function measure(button) {
    if (!button) return;
    button.classList.remove('sx-btn--adaptive-compact');
    const content = button.querySelector('.sx-btn-content');
    const overflowing = button.scrollWidth > button.clientWidth + 1;
    if (!overflowing) return;
    button.classList.add('sx-btn--adaptive-compact');
    const fallback = button.querySelector('.sx-btn-adaptive-text');
    if (fallback) {
        fallback.textContent = button.getAttribute('data-sx-allow-text-abbreviation') === 'true'
            ? abbreviate(content ? content.textContent : '')
            : '';
    }
}

export function initAdaptive(button) {
    if (!button || observers.has(button)) return;
    const observer = new ResizeObserver(() => measure(button));
    observer.observe(button);
    if (button.parentElement) observer.observe(button.parentElement);
    observers.set(button, observer);
    measure(button);
}

export function refreshAdaptive(button) {
    measure(button);
}

export function disposeAdaptive(button) {
    const observer = button && observers.get(button);
    if (observer) observer.disconnect();
    if (button) {
        observers.delete(button);
        button.classList.remove('sx-btn--adaptive-compact');
    }
}

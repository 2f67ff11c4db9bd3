// Text selection helpers for SxInput: remembers the last caret/selection of an input (it is lost
// when focus moves to the AI assist popup), reports it, inserts text there and selects all text.

const lastSelection = new WeakMap();

function remember(element) {
    if (typeof element.selectionStart === "number") {
        lastSelection.set(element, [element.selectionStart, element.selectionEnd ?? element.selectionStart]);
    }
}

export function trackSelection(element) {
    if (!element || element.__sxSelectionTracked) {
        return;
    }
    element.__sxSelectionTracked = true;
    const update = () => remember(element);
    ["select", "keyup", "mouseup", "input", "focus"].forEach(name => element.addEventListener(name, update));
    document.addEventListener("selectionchange", () => {
        if (document.activeElement === element) {
            remember(element);
        }
    });
    remember(element);
}

export function getSelectionRange(element) {
    if (!element) {
        return null;
    }
    if (document.activeElement === element) {
        remember(element);
    }
    return lastSelection.get(element) ?? null;
}

// Splices text into value between start and end (clamped; null start appends), writes it to the
// element, puts the caret after the inserted text and returns the new value.
export function insertTextAt(element, text, value, start, end) {
    const source = value ?? "";
    const from = start == null ? source.length : Math.min(Math.max(start, 0), source.length);
    const to = end == null ? from : Math.min(Math.max(end, from), source.length);
    const next = source.slice(0, from) + text + source.slice(to);
    if (element) {
        element.value = next;
        const caret = from + text.length;
        if (typeof element.setSelectionRange === "function") {
            element.setSelectionRange(caret, caret);
        }
        lastSelection.set(element, [caret, caret]);
    }
    return next;
}

export function selectText(element) {
    if (element && typeof element.select === "function") {
        element.select();
    }
}

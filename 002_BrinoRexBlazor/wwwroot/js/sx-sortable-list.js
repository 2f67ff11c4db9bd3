// Drag-and-drop reordering for SxSortableList with native HTML5 drag events. Children with
// class "sx-sortable-item" are draggable; after a drop the DOM order is restored and the move is
// reported to .NET (OnJsUpdate), which re-renders the list in its new order.
const states = new WeakMap();

function items(container) {
    return Array.from(container.children).filter(el => el.classList.contains("sx-sortable-item"));
}

export function init(container, dotNetRef, options) {
    if (!container || states.has(container)) return;
    const opts = options || {};
    const state = { dragged: null, oldIndex: -1, handles: {} };

    const canStart = (event) => !opts.handle || (event.target instanceof Element && event.target.closest(opts.handle));

    state.handles.mousedown = (event) => {
        for (const el of items(container)) el.draggable = opts.sort !== false && !!canStart(event);
    };
    state.handles.dragstart = (event) => {
        const item = event.target instanceof Element ? event.target.closest(".sx-sortable-item") : null;
        if (!item || item.parentElement !== container) return;
        state.dragged = item;
        state.oldIndex = items(container).indexOf(item);
        item.classList.add("sx-sortable-dragging");
        if (event.dataTransfer) {
            event.dataTransfer.effectAllowed = "move";
            event.dataTransfer.setData("text/plain", item.dataset.id || "");
        }
    };
    state.handles.dragover = (event) => {
        if (!state.dragged) return;
        event.preventDefault();
        const over = event.target instanceof Element ? event.target.closest(".sx-sortable-item") : null;
        if (!over || over === state.dragged || over.parentElement !== container) return;
        const rect = over.getBoundingClientRect();
        const after = event.clientY > rect.top + rect.height / 2;
        container.insertBefore(state.dragged, after ? over.nextSibling : over);
    };
    state.handles.drop = (event) => {
        if (state.dragged) event.preventDefault();
    };
    state.handles.dragend = () => {
        const dragged = state.dragged;
        if (!dragged) return;
        dragged.classList.remove("sx-sortable-dragging");
        const newIndex = items(container).indexOf(dragged);
        const oldIndex = state.oldIndex;
        state.dragged = null;
        if (newIndex < 0 || newIndex === oldIndex) return;
        // Put the element back where Blazor last rendered it; the re-render applies the move.
        const siblings = items(container).filter(el => el !== dragged);
        container.insertBefore(dragged, siblings[oldIndex] || null);
        dotNetRef.invokeMethodAsync("OnJsUpdate", oldIndex, newIndex);
    };

    for (const [name, handler] of Object.entries(state.handles)) container.addEventListener(name, handler);
    states.set(container, state);
}

export function destroy(container) {
    const state = container && states.get(container);
    if (!state) return;
    for (const [name, handler] of Object.entries(state.handles)) container.removeEventListener(name, handler);
    states.delete(container);
}

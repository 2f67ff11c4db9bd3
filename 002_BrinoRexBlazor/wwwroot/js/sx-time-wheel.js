// Scroll-snapping wheel columns for SxTimeWheelPicker: when a column stops scrolling, the item
// nearest its centre is reported to .NET as (column index, item index).

const wheels = new Map();

function columns(root) {
    return Array.from(root.querySelectorAll(".sx-wheel-column"));
}

function centredIndex(column) {
    const items = Array.from(column.querySelectorAll(".sx-wheel-item"));
    if (items.length === 0) {
        return -1;
    }
    const middle = column.scrollTop + column.clientHeight / 2;
    let best = 0;
    let bestDistance = Infinity;
    items.forEach((item, index) => {
        const distance = Math.abs(item.offsetTop + item.offsetHeight / 2 - middle);
        if (distance < bestDistance) {
            best = index;
            bestDistance = distance;
        }
    });
    return best;
}

export function initialize(wheelId, dotNetRef) {
    destroy(wheelId);
    const root = document.getElementById(wheelId);
    if (!root) {
        return;
    }
    const handlers = [];
    columns(root).forEach((column, columnIndex) => {
        let timer = 0;
        let last = -1;
        const onScroll = () => {
            clearTimeout(timer);
            timer = setTimeout(() => {
                const index = centredIndex(column);
                if (index >= 0 && index !== last) {
                    last = index;
                    dotNetRef.invokeMethodAsync("HandleWheelScroll", columnIndex, index).catch(() => { });
                }
            }, 120);
        };
        column.addEventListener("scroll", onScroll, { passive: true });
        handlers.push({ column, onScroll, clear: () => clearTimeout(timer) });
    });
    wheels.set(wheelId, handlers);
}

export function scrollToValues(wheelId, ...indexes) {
    const root = document.getElementById(wheelId);
    if (!root) {
        return;
    }
    columns(root).forEach((column, columnIndex) => {
        const index = indexes[columnIndex];
        const item = index >= 0 ? column.querySelectorAll(".sx-wheel-item")[index] : null;
        if (item) {
            column.scrollTop = item.offsetTop - (column.clientHeight - item.offsetHeight) / 2;
        }
    });
}

export function destroy(wheelId) {
    const handlers = wheels.get(wheelId);
    if (handlers) {
        handlers.forEach(h => {
            h.clear();
            h.column.removeEventListener("scroll", h.onScroll);
        });
        wheels.delete(wheelId);
    }
}

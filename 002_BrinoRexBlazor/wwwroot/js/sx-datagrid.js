// Column layout and resizing for SxDataGrid. The grid's columns come from the CSS variable
// --sx-datagrid-columns (falling back to the configured template), so a resize only sets that
// variable and reports the final template back to .NET.
const MIN_COLUMN_WIDTH = 40;

function columnWidths(grid) {
    const template = getComputedStyle(grid).gridTemplateColumns || "";
    return template.split(/\s+/).filter(Boolean).map(part => parseFloat(part) || MIN_COLUMN_WIDTH);
}

function applyWidths(grid, widths) {
    const template = widths.map(w => `${Math.max(MIN_COLUMN_WIDTH, Math.round(w))}px`).join(" ");
    grid.style.setProperty("--sx-datagrid-columns", template);
    return template;
}

export function getComputedGridTemplateColumns(grid) {
    return grid ? getComputedStyle(grid).gridTemplateColumns || "" : "";
}

export function observeDataGridLayout(grid) {
    if (!grid) return { stop() { } };
    const update = () => grid.toggleAttribute("data-sx-overflow", grid.scrollWidth > grid.clientWidth);
    const observer = new ResizeObserver(update);
    observer.observe(grid);
    update();
    return { stop() { observer.disconnect(); } };
}

export function resizeColumnDiscrete(grid, columnIndex, delta) {
    const widths = columnWidths(grid);
    if (columnIndex < 0 || columnIndex >= widths.length) return getComputedGridTemplateColumns(grid);
    widths[columnIndex] += delta;
    return applyWidths(grid, widths);
}

export function resizeColumnExact(grid, columnIndex, width) {
    const widths = columnWidths(grid);
    if (columnIndex < 0 || columnIndex >= widths.length) return getComputedGridTemplateColumns(grid);
    widths[columnIndex] = width;
    return applyWidths(grid, widths);
}

export function resetColumnWidths(grid) {
    if (grid) grid.style.removeProperty("--sx-datagrid-columns");
}

export function enableColumnResizing(grid, resizeOnAllRows, resizeType, dotNetRef) {
    if (!grid) return { stop() { } };
    let drag = null;

    const onPointerDown = (event) => {
        const handle = event.target instanceof Element ? event.target.closest(".sx-datagrid-resize-handle") : null;
        if (!handle || !grid.contains(handle)) return;
        const header = handle.closest("[role=columnheader]");
        const headers = Array.from(grid.querySelectorAll("[role=columnheader]"));
        const index = headers.indexOf(header);
        if (index < 0) return;
        drag = { index, startX: event.clientX, widths: columnWidths(grid) };
        handle.setPointerCapture?.(event.pointerId);
        grid.classList.add("sx-datagrid--resizing");
        event.preventDefault();
    };
    const onPointerMove = (event) => {
        if (!drag) return;
        const widths = drag.widths.slice();
        widths[drag.index] += event.clientX - drag.startX;
        applyWidths(grid, widths);
    };
    const onPointerUp = () => {
        if (!drag) return;
        drag = null;
        grid.classList.remove("sx-datagrid--resizing");
        dotNetRef.invokeMethodAsync("OnColumnResizeCompletedAsync", grid.style.getPropertyValue("--sx-datagrid-columns"));
    };

    grid.addEventListener("pointerdown", onPointerDown);
    window.addEventListener("pointermove", onPointerMove);
    window.addEventListener("pointerup", onPointerUp);
    return {
        stop() {
            grid.removeEventListener("pointerdown", onPointerDown);
            window.removeEventListener("pointermove", onPointerMove);
            window.removeEventListener("pointerup", onPointerUp);
        }
    };
}

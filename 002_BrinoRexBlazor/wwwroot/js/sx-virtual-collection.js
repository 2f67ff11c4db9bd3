// Viewport metrics for SxVirtualCollectionViewport: reports scroll offset, client height and the
// grid column count (from the stage width, the minimum column width and the gap) to .NET.
const observers = new Map();

function remToPx(rem) {
    const size = parseFloat(getComputedStyle(document.documentElement).fontSize) || 16;
    return rem * size;
}

function columnsFor(stage, options) {
    const minWidth = remToPx(options.gridMinColumnWidthRem || 12);
    const gap = remToPx(options.gridGapRem || 0);
    const width = stage.clientWidth;
    let columns = Math.max(1, Math.floor((width + gap) / (minWidth + gap)));
    if (options.maxColumns > 0) columns = Math.min(columns, options.maxColumns);
    return columns;
}

export function observeSxVirtualCollectionViewport(selector, dotNetRef, methodName, options) {
    unobserveSxVirtualCollectionViewport(selector);
    const stage = document.querySelector(selector);
    if (!stage) return;
    const opts = options || {};
    let frame = 0;
    let settleTimer = 0;

    const report = (force) => {
        dotNetRef.invokeMethodAsync(methodName, stage.scrollTop, stage.clientHeight, columnsFor(stage, opts), !!force);
    };
    const onScroll = () => {
        if (frame) return;
        frame = requestAnimationFrame(() => { frame = 0; report(false); });
    };
    const resizeObserver = new ResizeObserver(() => {
        clearTimeout(settleTimer);
        settleTimer = setTimeout(() => report(true), Math.max(0, opts.resizeSettleDelayMs || 0));
    });

    stage.addEventListener("scroll", onScroll, { passive: true });
    resizeObserver.observe(stage);
    observers.set(selector, { stage, onScroll, resizeObserver, cancel: () => { cancelAnimationFrame(frame); clearTimeout(settleTimer); } });
    report(true);
}

export function unobserveSxVirtualCollectionViewport(selector) {
    const entry = observers.get(selector);
    if (!entry) return;
    entry.stage.removeEventListener("scroll", entry.onScroll);
    entry.resizeObserver.disconnect();
    entry.cancel();
    observers.delete(selector);
}

export function setSxVirtualCollectionScrollTop(selector, scrollTop) {
    const stage = document.querySelector(selector);
    if (stage) stage.scrollTop = scrollTop;
}

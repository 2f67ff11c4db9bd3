// SxResponsiveGrid: counts how many columns of at least --sx-responsive-grid-min-item-width fit the grid's
// width (with --sx-responsive-grid-gap between them) and reports the count to .NET when it settles.

function toPx(root, value) {
    const probe = document.createElement("div");
    probe.style.position = "absolute";
    probe.style.visibility = "hidden";
    probe.style.width = value;
    root.appendChild(probe);
    const px = probe.getBoundingClientRect().width;
    probe.remove();
    return px;
}

function measureColumns(root) {
    const style = getComputedStyle(root);
    const minWidth = toPx(root, style.getPropertyValue("--sx-responsive-grid-min-item-width").trim() || "200px") || 200;
    const gap = toPx(root, style.getPropertyValue("--sx-responsive-grid-gap").trim() || "0px") || 0;
    const width = root.clientWidth;
    return Math.max(1, Math.floor((width + gap) / (minWidth + gap)));
}

export function watchResponsiveGrid(root, dotNetRef, methodName, settleDelayMs) {
    let timer = null;
    let last = -1;
    const report = () => {
        timer = null;
        if (!root.isConnected) return;
        const columns = measureColumns(root);
        if (columns === last) return;
        last = columns;
        dotNetRef.invokeMethodAsync(methodName, columns).catch(() => { });
    };
    const schedule = () => {
        if (timer) clearTimeout(timer);
        timer = setTimeout(report, settleDelayMs || 0);
    };
    const observer = typeof ResizeObserver !== "undefined" ? new ResizeObserver(schedule) : null;
    observer?.observe(root);
    window.addEventListener("resize", schedule);
    return {
        refresh() { last = -1; report(); },
        stop() {
            if (timer) clearTimeout(timer);
            observer?.disconnect();
            window.removeEventListener("resize", schedule);
        }
    };
}

// Window globals the library's C# calls through IJSRuntime ("name.function"). Each part appends its block.

// ---- menus-overlays: splitters, tabs, horizontal scroll ----
(function () {
    // StackOrientation: 0 = Horizontal (panels side by side, drag along x), 1 = Vertical.
    const splitters = new Map();

    function pointerPos(e, horizontal) { return horizontal ? e.clientX : e.clientY; }

    function startDrag(onMove, onEnd) {
        const move = (e) => onMove(e);
        const up = (e) => {
            document.removeEventListener("pointermove", move);
            document.removeEventListener("pointerup", up);
            document.body.style.userSelect = "";
            onEnd(e);
        };
        document.body.style.userSelect = "none";
        document.addEventListener("pointermove", move);
        document.addEventListener("pointerup", up);
        return () => up(null);
    }

    window.sx_splitter = {
        init(id, dotNetRef, orientation, reverse) {
            window.sx_splitter.forceCleanup(id);
            const root = document.getElementById(id);
            const bar = root && root.querySelector(":scope > .sx-splitter-bar");
            if (!bar) return;
            const horizontal = orientation === 0;
            const state = { cancel: null };
            const onDown = (e) => {
                if (e.button !== 0) return;
                e.preventDefault();
                const rect = root.getBoundingClientRect();
                const start = horizontal ? rect.left : rect.top;
                const size = horizontal ? rect.width : rect.height;
                let last = null;
                state.cancel = startDrag((ev) => {
                    let pct = ((pointerPos(ev, horizontal) - start) / size) * 100;
                    if (reverse) pct = 100 - pct;
                    last = Math.min(100, Math.max(0, Math.round(pct * 100) / 100));
                    root.style.setProperty("--sx-splitter-pos", last + "%");
                }, () => {
                    state.cancel = null;
                    if (last === null) return;
                    const p1 = root.querySelector(":scope > .sx-splitter-panel-1");
                    const p2 = root.querySelector(":scope > .sx-splitter-panel-2");
                    const measure = (el) => el ? (horizontal ? el.getBoundingClientRect().width : el.getBoundingClientRect().height) : NaN;
                    dotNetRef.invokeMethodAsync("UpdatePosition", last, measure(p1), measure(p2)).catch(() => { });
                });
            };
            bar.addEventListener("pointerdown", onDown);
            splitters.set(id, { dispose: () => { bar.removeEventListener("pointerdown", onDown); state.cancel?.(); } });
        },
        clearSelection() {
            window.getSelection?.()?.removeAllRanges();
        },
        forceCleanup(id) {
            splitters.get(id)?.dispose();
            splitters.delete(id);
            document.body.style.userSelect = "";
        },
        multiInit(id, dotNetRef, orientation) {
            window.sx_splitter.multiForceCleanup(id);
            const root = document.getElementById(id);
            if (!root) return;
            const horizontal = orientation === 0;
            const panels = () => Array.from(root.querySelectorAll(":scope > [data-sx-multi-panel-index]"));
            const bars = Array.from(root.querySelectorAll(":scope > [data-sx-multi-bar-index]"));
            const state = { cancel: null };
            const size = (el) => horizontal ? el.getBoundingClientRect().width : el.getBoundingClientRect().height;
            const handlers = bars.map((bar) => {
                const index = Number(bar.getAttribute("data-sx-multi-bar-index"));
                const onDown = (e) => {
                    const list = panels();
                    const before = list[index], after = list[index + 1];
                    if (!before || !after || before.dataset.sxResizable === "false" || after.dataset.sxResizable === "false") return;
                    e.preventDefault();
                    const origin = pointerPos(e, horizontal);
                    const a0 = size(before), b0 = size(after);
                    state.cancel = startDrag((ev) => {
                        const delta = Math.max(-a0, Math.min(b0, pointerPos(ev, horizontal) - origin));
                        before.style.flex = `0 0 ${a0 + delta}px`;
                        after.style.flex = `0 0 ${b0 - delta}px`;
                    }, () => {
                        state.cancel = null;
                        const all = panels();
                        const total = all.reduce((sum, p) => sum + size(p), 0) || 1;
                        const positions = [];
                        let acc = 0;
                        for (let i = 0; i < all.length - 1; i++) {
                            acc += size(all[i]);
                            positions.push(Math.round((acc / total) * 10000) / 100);
                        }
                        dotNetRef.invokeMethodAsync("UpdatePositions", positions).catch(() => { });
                    });
                };
                bar.addEventListener("pointerdown", onDown);
                return () => bar.removeEventListener("pointerdown", onDown);
            });
            splitters.set(id, { dispose: () => { handlers.forEach(h => h()); state.cancel?.(); } });
        },
        multiApplyCollapse(id) {
            const root = document.getElementById(id);
            if (!root) return;
            // A collapsed panel gives its space to its neighbours: inline drag sizes on the others are dropped.
            const list = Array.from(root.querySelectorAll(":scope > [data-sx-multi-panel-index]"));
            if (list.some(p => p.dataset.sxCollapsed === "true")) {
                list.filter(p => p.dataset.sxCollapsed !== "true" && !p.dataset.sxSize).forEach(p => p.style.flex = "1 1 0");
            }
        },
        multiForceCleanup(id) {
            window.sx_splitter.forceCleanup(id);
        }
    };

    window.sx_tabs = {
        updateLayout(tabList, activeIndicator) {
            if (!tabList || !activeIndicator) return;
            const indicator = tabList.querySelector(".sx-tabs__indicator");
            const active = tabList.querySelector('[role="tab"][aria-selected="true"]');
            if (!indicator) return;
            if (!active) { indicator.style.width = "0px"; return; }
            indicator.style.position = "absolute";
            indicator.style.left = active.offsetLeft + "px";
            indicator.style.width = active.offsetWidth + "px";
        }
    };

    const easings = [
        t => t,
        t => t * t,
        t => t * (2 - t),
        t => t < 0.5 ? 2 * t * t : -1 + (4 - 2 * t) * t
    ];

    window.sx_layout = window.sx_layout || {};
    window.sx_layout.scrollHorizontal = function (container, distance, speed, easing) {
        if (!container) return;
        const from = container.scrollLeft;
        const to = Math.max(0, Math.min(container.scrollWidth - container.clientWidth, from + distance));
        const duration = Math.max(0, speed | 0);
        const ease = easings[easing] || easings[0];
        if (duration === 0) { container.scrollLeft = to; return; }
        const t0 = performance.now();
        const step = (now) => {
            const t = Math.min(1, (now - t0) / duration);
            container.scrollLeft = from + (to - from) * ease(t);
            if (t < 1) requestAnimationFrame(step);
        };
        requestAnimationFrame(step);
    };
})();
// Global functions the BrinoRex.Blazor C# code calls on window. Each part appends its block.

// ---- start: cookies, theme variables, icons, global error forwarding ----
(function () {
    window.BrinoRex = window.BrinoRex || {};

    // Writes a cookie for the whole site; the ASP.NET Core host reads it on the next request.
    window.BrinoRex.setCookie = function (name, value, days) {
        const maxAge = Math.max(0, Math.floor(Number(days) || 0)) * 86400;
        const secure = location.protocol === 'https:' ? '; Secure' : '';
        document.cookie = encodeURIComponent(name) + '=' + encodeURIComponent(value) +
            '; Max-Age=' + maxAge + '; Path=/; SameSite=Lax' + secure;
    };

    // Applies theme tokens to the document root; an empty value removes the override.
    window.sx_theme = window.sx_theme || {};
    window.sx_theme.setVars = function (vars, theme, style) {
        const root = document.documentElement;
        for (const [name, value] of Object.entries(vars || {})) {
            if (value === null || value === undefined || value === '') root.style.removeProperty(name);
            else root.style.setProperty(name, value);
        }
        if (theme) root.setAttribute('data-theme', theme);
        if (style) root.setAttribute('data-design-style', style);
    };

    // Fills an icon host with the Lucide SVG when the lucide script is on the page.
    window.sx_icons = window.sx_icons || {};
    window.sx_icons.renderLucide = function (host, name) {
        if (!host || !name) return;
        const lucide = window.lucide;
        if (!lucide || !lucide.icons || typeof lucide.createElement !== 'function') return;
        const key = String(name).replace(/(^|-)([a-z0-9])/g, (_, __, c) => c.toUpperCase());
        const icon = lucide.icons[key];
        if (!icon) return;
        host.replaceChildren(lucide.createElement(icon));
    };

    // Forwards uncaught errors and unhandled rejections to a .NET SxHostErrorService.
    window.sx_layout = window.sx_layout || {};
    const errorRegistrations = new Map();
    let nextErrorRegistration = 1;
    window.sx_layout.setupGlobalErrorHandling = function (dotnetRef) {
        const onError = (e) => {
            const stack = e.error && e.error.stack ? String(e.error.stack) : null;
            dotnetRef.invokeMethodAsync('HandleJsError', String(e.message || ''), String(e.filename || ''),
                e.lineno | 0, e.colno | 0, stack).catch(() => { });
        };
        const onRejection = (e) => {
            const reason = e.reason;
            const message = reason && reason.message ? String(reason.message) : String(reason);
            const stack = reason && reason.stack ? String(reason.stack) : null;
            dotnetRef.invokeMethodAsync('HandleUnhandledRejection', message, stack).catch(() => { });
        };
        window.addEventListener('error', onError);
        window.addEventListener('unhandledrejection', onRejection);
        const id = nextErrorRegistration++;
        errorRegistrations.set(id, { onError, onRejection });
        return id;
    };
    window.sx_layout.teardownGlobalErrorHandling = function (id) {
        const registration = errorRegistrations.get(id);
        if (!registration) return;
        window.removeEventListener('error', registration.onError);
        window.removeEventListener('unhandledrejection', registration.onRejection);
        errorRegistrations.delete(id);
    };
})();
// ---- end start ----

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

// ---- menus-overlays: dialog portal (SxDialog) ----
(function () {
    const keyboard = new WeakMap();
    const origins = new WeakMap();
    const focusable = 'a[href], button:not([disabled]), input:not([disabled]), select:not([disabled]), textarea:not([disabled]), [tabindex]:not([tabindex="-1"])';

    window.SxDialogPortal = {
        // Moves the overlay to <body> so no transformed or clipped ancestor can hide it.
        teleportToBody(overlay) {
            if (!overlay || overlay.parentNode === document.body) return;
            origins.set(overlay, { parent: overlay.parentNode, next: overlay.nextSibling });
            document.body.appendChild(overlay);
        },
        restoreFromBody(overlay) {
            const origin = overlay && origins.get(overlay);
            if (!origin) return;
            origins.delete(overlay);
            if (origin.parent && origin.parent.isConnected) {
                origin.parent.insertBefore(overlay, origin.next && origin.next.parentNode === origin.parent ? origin.next : null);
            } else {
                overlay.remove();
            }
        },
        // The overlay lives outside Blazor's tree once teleported, so its class/style are mirrored here.
        syncAttrs(overlay, className, style) {
            if (!overlay) return;
            overlay.className = className || "";
            if (style) overlay.setAttribute("style", style); else overlay.removeAttribute("style");
        },
        // Escape closes (through HandleEscapeAsync) unless a popup in the dialog is open (it closes only that);
        // Tab cycles inside the dialog when focus is trapped.
        syncDialogKeyboard(overlay, dotNetRef, isOpen, trapFocus, closeOnEscape) {
            window.SxDialogPortal.releaseDialogKeyboard(overlay);
            if (!overlay || !isOpen) return;
            const onKey = (e) => {
                if (e.key === "Escape" && closeOnEscape) {
                    if (overlay.querySelector("[data-sx-popup-open]")) return;
                    e.stopPropagation();
                    dotNetRef.invokeMethodAsync("HandleEscapeAsync").catch(() => { });
                } else if (e.key === "Tab" && trapFocus) {
                    const items = Array.from(overlay.querySelectorAll(focusable)).filter(el => el.offsetParent !== null);
                    if (items.length === 0) { e.preventDefault(); return; }
                    const first = items[0], last = items[items.length - 1];
                    if (e.shiftKey && document.activeElement === first) { e.preventDefault(); last.focus(); }
                    else if (!e.shiftKey && document.activeElement === last) { e.preventDefault(); first.focus(); }
                }
            };
            document.addEventListener("keydown", onKey, true);
            keyboard.set(overlay, onKey);
            if (trapFocus && !overlay.contains(document.activeElement)) {
                overlay.querySelector(focusable)?.focus();
            }
        },
        releaseDialogKeyboard(overlay) {
            const onKey = overlay && keyboard.get(overlay);
            if (!onKey) return;
            document.removeEventListener("keydown", onKey, true);
            keyboard.delete(overlay);
        }
    };
})();

// ---- menus-overlays: menu resize watch (SxMenu) ----
(function () {
    const watchers = new Map();
    window.sx_menu = window.sx_menu || {};
    // Tells an open menu the window was resized (OnWindowResize), at most once per animation frame.
    window.sx_menu.watchResize = function (dotNetRef, methodName, menuId) {
        window.sx_menu.unwatchResize(menuId);
        let pending = false;
        const onResize = () => {
            if (pending) return;
            pending = true;
            requestAnimationFrame(() => {
                pending = false;
                dotNetRef.invokeMethodAsync(methodName).catch(() => { });
            });
        };
        window.addEventListener("resize", onResize);
        watchers.set(menuId, onResize);
    };
    window.sx_menu.unwatchResize = function (menuId) {
        const onResize = watchers.get(menuId);
        if (!onResize) return;
        window.removeEventListener("resize", onResize);
        watchers.delete(menuId);
    };
})();

// ---- menus-overlays: drawer portal (SxDrawer) ----
(function () {
    const origins = new WeakMap();
    const observers = new WeakMap();

    window.SxDrawerPortal = {
        // Moves the drawer container to <body> so it overlays the whole app shell.
        teleportToBody(container) {
            if (!container || container.parentNode === document.body) return;
            origins.set(container, { parent: container.parentNode, next: container.nextSibling });
            document.body.appendChild(container);
        },
        restoreFromBody(container) {
            const origin = container && origins.get(container);
            if (!origin) return;
            origins.delete(container);
            if (origin.parent && origin.parent.isConnected) {
                origin.parent.insertBefore(container, origin.next && origin.next.parentNode === origin.parent ? origin.next : null);
            } else {
                container.remove();
            }
        },
        // Once teleported the container is outside Blazor's tree, so its class/style are mirrored here.
        syncContainerAttrs(container, className, style) {
            if (!container) return;
            container.className = className || "";
            if (style) container.setAttribute("style", style); else container.removeAttribute("style");
        },
        // A placement change must not animate from the old side: drop the transition for one frame.
        resetPanelTransition(container) {
            const panel = container?.querySelector("[role=dialog]");
            if (!panel) return;
            panel.style.transition = "none";
            void panel.offsetWidth;
            requestAnimationFrame(() => { panel.style.transition = ""; });
        },
        // Tells the drawer when the app shell's layout (header, side bars) changes size.
        observeShellLayout(container, dotNetRef, methodName) {
            window.SxDrawerPortal.unobserveShellLayout(container);
            const shell = document.querySelector(".sx-app-shell") || document.body;
            const notify = () => dotNetRef.invokeMethodAsync(methodName).catch(() => { });
            const observer = typeof ResizeObserver !== "undefined" ? new ResizeObserver(notify) : null;
            observer?.observe(shell);
            window.addEventListener("resize", notify);
            observers.set(container, { observer, notify });
        },
        unobserveShellLayout(container) {
            const o = container && observers.get(container);
            if (!o) return;
            o.observer?.disconnect();
            window.removeEventListener("resize", o.notify);
            observers.delete(container);
        }
    };
})();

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

// ---- inputs: SxAvatarEditor pan, crop and clipboard ----
(function () {
    // Per container: the pan offset as a fraction of the container size (normX, normY), applied
    // through the CSS translate property so the scale transform that Blazor renders stays intact.
    const editors = new WeakMap();

    function image(container) {
        return container ? container.querySelector(".sx-avatar-editor-image") : null;
    }

    function apply(container, state) {
        const img = image(container);
        if (img) {
            img.style.translate = `${state.normX * container.clientWidth}px ${state.normY * container.clientHeight}px`;
        }
    }

    window.sxAvatarEditorInit = function (container, dotNetRef, normX, normY) {
        if (!container) return;
        const state = { normX: normX || 0, normY: normY || 0, dragging: null };
        state.down = (e) => {
            if (!image(container) || e.button !== 0) return;
            state.dragging = { x: e.clientX, y: e.clientY, normX: state.normX, normY: state.normY };
            container.setPointerCapture(e.pointerId);
        };
        state.move = (e) => {
            const d = state.dragging;
            if (!d) return;
            state.normX = d.normX + (e.clientX - d.x) / Math.max(1, container.clientWidth);
            state.normY = d.normY + (e.clientY - d.y) / Math.max(1, container.clientHeight);
            apply(container, state);
        };
        state.up = () => {
            if (!state.dragging) return;
            state.dragging = null;
            dotNetRef.invokeMethodAsync("OnDragPositionChanged", state.normX, state.normY).catch(() => { });
        };
        container.addEventListener("pointerdown", state.down);
        container.addEventListener("pointermove", state.move);
        container.addEventListener("pointerup", state.up);
        container.addEventListener("pointercancel", state.up);
        state.observer = new MutationObserver(() => apply(container, state));
        state.observer.observe(container, { childList: true, subtree: true });
        editors.set(container, state);
        apply(container, state);
    };

    window.sxAvatarEditorForceUpdate = function (container, normX, normY) {
        const state = container ? editors.get(container) : null;
        if (!state) return;
        state.normX = normX;
        state.normY = normY;
        apply(container, state);
    };

    // Crops what the editor's circle shows (the container inset by padding px) into a size x size
    // PNG data URL, reading the image's on-screen box so pan and scale are taken as displayed.
    window.sxAvatarEditorCrop = async function (container, normX, normY, scale, padding, size) {
        const img = image(container);
        if (!img) return null;
        if (!img.complete) {
            await new Promise((resolve, reject) => { img.onload = resolve; img.onerror = reject; });
        }
        const box = container.getBoundingClientRect();
        const shown = img.getBoundingClientRect();
        if (!shown.width || !shown.height || !img.naturalWidth) return img.src;
        const pad = Math.max(0, padding || 0);
        const fx = img.naturalWidth / shown.width;
        const fy = img.naturalHeight / shown.height;
        const sx = (box.left + pad - shown.left) * fx;
        const sy = (box.top + pad - shown.top) * fy;
        const sw = (box.width - 2 * pad) * fx;
        const sh = (box.height - 2 * pad) * fy;
        const canvas = document.createElement("canvas");
        canvas.width = size;
        canvas.height = size;
        canvas.getContext("2d").drawImage(img, sx, sy, sw, sh, 0, 0, size, size);
        return canvas.toDataURL("image/png");
    };

    window.sxAvatarEditorPasteClipboard = async function () {
        if (!navigator.clipboard || !navigator.clipboard.read) return null;
        const items = await navigator.clipboard.read();
        for (const item of items) {
            const type = item.types.find(t => t.startsWith("image/"));
            if (type) {
                const blob = await item.getType(type);
                return await new Promise((resolve, reject) => {
                    const reader = new FileReader();
                    reader.onload = () => resolve(reader.result);
                    reader.onerror = () => reject(reader.error);
                    reader.readAsDataURL(blob);
                });
            }
        }
        return null;
    };

    window.sxAvatarEditorDestroy = function (container) {
        const state = container ? editors.get(container) : null;
        if (!state) return;
        container.removeEventListener("pointerdown", state.down);
        container.removeEventListener("pointermove", state.move);
        container.removeEventListener("pointerup", state.up);
        container.removeEventListener("pointercancel", state.up);
        state.observer.disconnect();
        editors.delete(container);
    };
})();
// ---- end inputs ----
// ---- desktop-app ----
// SxArtboard: sizes the frame to its default, lets its handles resize it (not below its minimum)
// and reports the frame's size and position to UpdateFrameBounds when they change.
(function () {
    const boards = new Map();
    let dragging = false;
    const frameOf = (el) => el.querySelector('[data-artboard-frame]') || el;
    const report = (selector) => {
        const state = boards.get(selector);
        const el = document.querySelector(selector);
        if (!state || !el || dragging) return;
        const r = frameOf(el).getBoundingClientRect();
        // Unchanged bounds are not sent again, so a re-render after OnResize does not report anew.
        const key = [r.width, r.height, r.left, r.top].join();
        if (key === state.last) return;
        state.last = key;
        state.ref.invokeMethodAsync('UpdateFrameBounds', r.width, r.height, r.left, r.top).catch(() => { });
    };
    const startDrag = (e) => {
        const dir = e.target.closest('[data-artboard-resize]')?.dataset.artboardResize;
        if (!dir) return;
        const board = e.currentTarget, frame = frameOf(board), d = frame.dataset, r = frame.getBoundingClientRect();
        const x0 = e.clientX, y0 = e.clientY;
        const move = (m) => {
            const dx = m.clientX - x0, dy = m.clientY - y0;
            if (dir.includes('left') || dir.includes('right'))
                frame.style.width = Math.max(+d.minWidth || 0, r.width + (dir.includes('left') ? -dx : dx)) + 'px';
            if (dir.includes('top') || dir.includes('bottom'))
                frame.style.height = Math.max(+d.minHeight || 0, r.height + (dir.includes('top') ? -dy : dy)) + 'px';
        };
        // The size is reported once, when the drag ends.
        const up = () => {
            window.removeEventListener('pointermove', move);
            window.removeEventListener('pointerup', up);
            dragging = false;
            report('#' + board.id);
        };
        window.addEventListener('pointermove', move);
        window.addEventListener('pointerup', up);
        dragging = true;
        e.preventDefault();
    };
    window.sx_artboard = {
        init(selector, dotNetRef) {
            const el = document.querySelector(selector);
            if (!el) return;
            const frame = frameOf(el);
            frame.style.width = (+frame.dataset.defaultWidth || 0) + 'px';
            frame.style.height = (+frame.dataset.defaultHeight || 0) + 'px';
            el.addEventListener('pointerdown', startDrag);
            const observer = new ResizeObserver(() => report(selector));
            observer.observe(frame);
            boards.set(selector, { ref: dotNetRef, observer });
            report(selector);
        },
        refresh(selector, dotNetRef) {
            const state = boards.get(selector);
            if (state) { state.ref = dotNetRef; report(selector); }
        },
        dispose(selector) {
            const state = boards.get(selector);
            if (state) { state.observer.disconnect(); boards.delete(selector); }
        }
    };
})();
// ---- end desktop-app ----
// ---- charts-media ----
// sx_layout.generateQRCode: encodes text as a QR code with the npm package `qrcode-generator` (byte mode,
// UTF-8, error correction level M, the smallest version that holds it) and draws it as SVG into the container.
(function () {
    window.sx_layout = window.sx_layout || {};
    const lib = new URL('../lib/qrcode.mjs', document.currentScript.src).href;
    let loading;

    window.sx_layout.generateQRCode = async function (container, text, size, foreground, background) {
        if (!container) return;
        loading ??= import(lib).then(m => Object.assign(m.default, { stringToBytes: s => Array.from(new TextEncoder().encode(s)) }));
        const qr = (await loading)(0, 'M');
        qr.addData(String(text ?? ''));
        qr.make();
        const count = qr.getModuleCount(), n = count + 8;
        let path = '';
        for (let y = 0; y < count; y++) for (let x = 0; x < count; x++) if (qr.isDark(y, x)) path += `M${x + 4},${y + 4}h1v1h-1z`;
        container.innerHTML = `<svg xmlns="http://www.w3.org/2000/svg" width="${size}" height="${size}" viewBox="0 0 ${n} ${n}" shape-rendering="crispEdges">` +
            `<rect width="${n}" height="${n}" fill="${background || '#fff'}"/><path d="${path}" fill="${foreground || '#000'}"/></svg>`;
    };
})();
// ---- end charts-media ----

// ---- start: app shell (sx_layout breakpoints, sidebar drag, bar heights, collapsed state) and nav bar (sx_navbar) ----
(function () {
    window.sx_layout = window.sx_layout || {};
    const shells = new Map();
    const shellOf = id => { if (!shells.has(id)) shells.set(id, {}); return shells.get(id); };
    const root = id => document.getElementById(id);
    // Minimum widths (px) of each breakpoint; a config value ("640" or "640px") replaces the default.
    const defaults = { sm: 576, md: 768, lg: 992, xl: 1200 };

    function resolveBreakpoint(width, config) {
        const min = k => { const v = parseFloat(config && config[k]); return isNaN(v) ? defaults[k] : v; };
        if (width >= min('xl')) return 'XL';
        if (width >= min('lg')) return 'LG';
        if (width >= min('md')) return 'MD';
        if (width >= min('sm')) return 'SM';
        return 'XS';
    }

    window.sx_layout.observeBreakpoints = function (shellId, dotnetRef, config, useContainer) {
        window.sx_layout.unobserveBreakpoints(shellId);
        const el = root(shellId);
        const state = shellOf(shellId);
        let last = null;
        const measure = () => {
            const target = useContainer && el && el.parentElement ? el.parentElement : null;
            const width = target ? target.getBoundingClientRect().width : window.innerWidth;
            const bp = resolveBreakpoint(width, config);
            if (bp !== last) { last = bp; dotnetRef.invokeMethodAsync('OnBreakpointChanged', bp).catch(() => { }); }
        };
        if (useContainer && el && el.parentElement && window.ResizeObserver) {
            state.bpObserver = new ResizeObserver(measure);
            state.bpObserver.observe(el.parentElement);
        } else {
            state.bpListener = measure;
            window.addEventListener('resize', measure);
        }
        measure();
    };

    window.sx_layout.unobserveBreakpoints = function (shellId) {
        const state = shells.get(shellId);
        if (!state) return;
        if (state.bpObserver) { state.bpObserver.disconnect(); state.bpObserver = null; }
        if (state.bpListener) { window.removeEventListener('resize', state.bpListener); state.bpListener = null; }
    };

    // Dragging the splitter sets the sidebar width on the shell; the final width goes back to .NET on release.
    window.sx_layout.initShellDragging = function (shellId, width, minWidth, maxWidth, dotnetRef) {
        const el = root(shellId);
        const splitter = el && el.querySelector('.sx-shell-splitter');
        if (!splitter || splitter.dataset.sxDragInit) return;
        splitter.dataset.sxDragInit = '1';
        let current = width;
        splitter.addEventListener('pointerdown', down => {
            down.preventDefault();
            const startX = down.clientX, startWidth = current;
            const move = e => {
                current = Math.max(minWidth, Math.min(maxWidth, startWidth + e.clientX - startX));
                el.style.setProperty('--sx-shell-sidebar-width', current + 'px');
            };
            const up = () => {
                window.removeEventListener('pointermove', move);
                window.removeEventListener('pointerup', up);
                if (dotnetRef) dotnetRef.invokeMethodAsync('OnSidebarWidthChanged', current).catch(() => { });
            };
            window.addEventListener('pointermove', move);
            window.addEventListener('pointerup', up);
        });
    };

    // The header (nav bar) and status bar heights are kept as CSS variables on the shell.
    function syncHeight(shellId, selector, variable) {
        const el = root(shellId);
        const bar = el && el.querySelector(selector);
        if (el) el.style.setProperty(variable, (bar ? bar.getBoundingClientRect().height : 0) + 'px');
    }
    function observeHeight(shellId, key, selector, variable) {
        const el = root(shellId);
        const bar = el && el.querySelector(selector);
        const state = shellOf(shellId);
        if (state[key]) state[key].disconnect();
        state[key] = null;
        if (bar && window.ResizeObserver) {
            state[key] = new ResizeObserver(() => syncHeight(shellId, selector, variable));
            state[key].observe(bar);
        }
        syncHeight(shellId, selector, variable);
    }
    function unobserveHeight(shellId, key) {
        const state = shells.get(shellId);
        if (state && state[key]) { state[key].disconnect(); state[key] = null; }
    }
    window.sx_layout.observeNavbarHeight = id => observeHeight(id, 'navbar', '.sx-shell-header', '--sx-shell-navbar-height');
    window.sx_layout.unobserveNavbarHeight = id => unobserveHeight(id, 'navbar');
    window.sx_layout.syncNavbarHeight = id => syncHeight(id, '.sx-shell-header', '--sx-shell-navbar-height');
    window.sx_layout.observeStatusBarHeight = id => observeHeight(id, 'status', '.sx-shell-status-host', '--sx-shell-status-bar-height');
    window.sx_layout.unobserveStatusBarHeight = id => unobserveHeight(id, 'status');
    window.sx_layout.syncStatusBarHeight = id => syncHeight(id, '.sx-shell-status-host', '--sx-shell-status-bar-height');

    // Sets the collapsed class at once, ahead of the render that follows.
    window.sx_layout.applyShellCollapsedState = function (shellId, collapsed) {
        const el = root(shellId);
        if (el) el.classList.toggle('sx-is-collapsed', !!collapsed);
    };

    // Nav bar: measures its wings and tells .NET how many trailing quick actions fit.
    window.sx_navbar = window.sx_navbar || {};
    const bars = new Map();
    function measureBar(el, dotnetRef) {
        const width = sel => { const w = el.querySelector(sel); return w ? w.getBoundingClientRect().width : 0; };
        const total = el.getBoundingClientRect().width;
        const items = Array.from(el.querySelectorAll('[data-sx-navbar-qa="1"]'));
        const minVisible = parseInt(el.dataset.sxNavbarQaMin || '0', 10) || 0;
        const left = width('.sx-navbar-wing--left');
        let right = width('.sx-navbar-wing--right');
        let visible = items.length;
        // Hidden items take no room; count them at the width of a shown one.
        const itemWidth = items.reduce((m, i) => Math.max(m, i.getBoundingClientRect().width), 0) || 32;
        right += items.filter(i => i.classList.contains('sx-navbar-qa-hidden')).length * itemWidth;
        while (visible > minVisible && left + right > total) { right -= itemWidth; visible--; }
        dotnetRef.invokeMethodAsync('OnLayoutUpdated', left, right, total, visible, items.length).catch(() => { });
    }
    window.sx_navbar.init = function (el, dotnetRef) {
        if (!el) return;
        const observer = window.ResizeObserver ? new ResizeObserver(() => measureBar(el, dotnetRef)) : null;
        if (observer) observer.observe(el);
        bars.set(el, { dotnetRef, observer });
        measureBar(el, dotnetRef);
    };
    window.sx_navbar.triggerUpdate = function (el) {
        const bar = el && bars.get(el);
        if (bar) measureBar(el, bar.dotnetRef);
    };
    window.sx_navbar.dispose = function (el) {
        const bar = el && bars.get(el);
        if (bar && bar.observer) bar.observer.disconnect();
        if (el) bars.delete(el);
    };
})();
// ---- end start ----

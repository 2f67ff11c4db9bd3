// Virtual input and interaction map for SxVirtualInputService and SxInteractionMapService.
// Events made here are untrusted DOM events dispatched inside the page.

const INTERACTIVE = 'a[href],button,input,select,textarea,summary,[role=button],[role=link],[role=menuitem],'
    + '[role=tab],[role=checkbox],[role=radio],[role=switch],[role=option],[role=combobox],[role=textbox],'
    + '[contenteditable=""],[contenteditable=true],[tabindex]:not([tabindex="-1"]),[data-sx-agent-action]';

const now = () => (typeof performance !== 'undefined' ? performance.now() : Date.now());
const sleep = ms => new Promise(resolve => setTimeout(resolve, Math.max(0, ms || 0)));
const text = value => (value || '').replace(/\s+/g, ' ').trim();

function isVisible(el) {
    if (!el || !el.isConnected) return false;
    const style = getComputedStyle(el);
    if (style.display === 'none' || style.visibility === 'hidden') return false;
    const rect = el.getBoundingClientRect();
    return rect.width > 0 && rect.height > 0;
}

function isDisabled(el) {
    return !!(el.disabled || el.getAttribute('aria-disabled') === 'true');
}

function labelOf(el) {
    const aria = el.getAttribute('aria-label');
    if (aria) return text(aria);
    const labelledBy = el.getAttribute('aria-labelledby');
    if (labelledBy) {
        const parts = labelledBy.split(/\s+/).map(id => document.getElementById(id)).filter(Boolean);
        if (parts.length) return text(parts.map(p => p.textContent).join(' '));
    }
    if (el.labels && el.labels.length) return text(el.labels[0].textContent);
    return text(el.getAttribute('placeholder') || el.getAttribute('title') || '');
}

function roleOf(el) {
    const role = el.getAttribute('role');
    if (role) return role;
    const tag = el.tagName.toLowerCase();
    if (tag === 'a') return 'link';
    if (tag === 'button' || tag === 'summary') return 'button';
    if (tag === 'select') return 'combobox';
    if (tag === 'textarea') return 'textbox';
    if (tag === 'input') {
        const type = (el.getAttribute('type') || 'text').toLowerCase();
        if (type === 'checkbox' || type === 'radio') return type;
        if (type === 'button' || type === 'submit' || type === 'reset') return 'button';
        return 'textbox';
    }
    return tag;
}

function cssPath(el) {
    if (el.id) return '#' + CSS.escape(el.id);
    const objectId = el.getAttribute('data-sx-object-id');
    if (objectId) return `[data-sx-object-id="${CSS.escape(objectId)}"]`;
    const parts = [];
    let node = el;
    while (node && node.nodeType === 1 && node !== document.body && parts.length < 6) {
        let part = node.tagName.toLowerCase();
        const parent = node.parentElement;
        if (parent) {
            const same = Array.from(parent.children).filter(c => c.tagName === node.tagName);
            if (same.length > 1) part += `:nth-of-type(${same.indexOf(node) + 1})`;
        }
        parts.unshift(part);
        node = parent;
    }
    return parts.join(' > ');
}

function rootOf(selector) {
    return (selector && document.querySelector(selector)) || document.body;
}

function candidates(root) {
    return Array.from(root.querySelectorAll(INTERACTIVE));
}

function resolveTarget(target, root) {
    const kind = (target && (target.kind || (target.selector ? 'selector' : target.objectId ? 'object' : (target.x != null && target.y != null ? 'point' : 'active')))) || 'active';
    const value = target ? target.value : null;
    const scope = root || document.body;
    let el = null;
    switch (kind) {
        case 'selector': {
            const selector = (target && target.selector) || value;
            el = selector ? document.querySelector(selector) : null;
            break;
        }
        case 'object': {
            const id = (target && target.objectId) || value;
            el = id ? document.querySelector(`[data-sx-object-id="${CSS.escape(id)}"]`) : null;
            break;
        }
        case 'point':
            el = document.elementFromPoint(Number(target.x), Number(target.y));
            break;
        case 'text': {
            const wanted = text(value).toLowerCase();
            const list = candidates(scope).filter(isVisible);
            el = list.find(c => text(c.textContent).toLowerCase() === wanted)
                || list.find(c => text(c.textContent).toLowerCase().includes(wanted)) || null;
            break;
        }
        case 'label': {
            const wanted = text(value).toLowerCase();
            el = candidates(scope).find(c => labelOf(c).toLowerCase() === wanted)
                || candidates(scope).find(c => labelOf(c).toLowerCase().includes(wanted)) || null;
            break;
        }
        case 'role':
            el = candidates(scope).find(c => roleOf(c) === value && isVisible(c)) || null;
            break;
        default:
            el = document.activeElement && document.activeElement !== document.body ? document.activeElement : null;
            break;
    }
    return { kind, el };
}

function center(el) {
    const rect = el.getBoundingClientRect();
    return { x: rect.left + rect.width / 2, y: rect.top + rect.height / 2 };
}

function pointer(el, type, point, extra) {
    const init = Object.assign({ bubbles: true, cancelable: true, composed: true, clientX: point.x, clientY: point.y, button: 0, buttons: 1, pointerId: 1, pointerType: 'mouse', isPrimary: true }, extra || {});
    const Ctor = type.startsWith('pointer') && typeof PointerEvent !== 'undefined' ? PointerEvent : MouseEvent;
    return el.dispatchEvent(new Ctor(type, init));
}

function click(el, extra) {
    const point = center(el);
    pointer(el, 'pointerdown', point, extra);
    pointer(el, 'mousedown', point, extra);
    if (typeof el.focus === 'function') el.focus();
    pointer(el, 'pointerup', point, Object.assign({ buttons: 0 }, extra));
    pointer(el, 'mouseup', point, Object.assign({ buttons: 0 }, extra));
    pointer(el, 'click', point, Object.assign({ buttons: 0 }, extra));
}

function setValue(el, value) {
    if (el.isContentEditable) {
        el.textContent = value;
    } else {
        const proto = el.tagName === 'TEXTAREA' ? HTMLTextAreaElement.prototype
            : el.tagName === 'SELECT' ? HTMLSelectElement.prototype : HTMLInputElement.prototype;
        const setter = Object.getOwnPropertyDescriptor(proto, 'value');
        if (setter && setter.set) setter.set.call(el, value); else el.value = value;
    }
    el.dispatchEvent(new Event('input', { bubbles: true }));
    el.dispatchEvent(new Event('change', { bubbles: true }));
}

function isEditable(el) {
    return el.isContentEditable || ['INPUT', 'TEXTAREA', 'SELECT'].includes(el.tagName);
}

async function run(request, el) {
    const type = request.type || 'click';
    const data = request.data || {};
    switch (type) {
        case 'click': click(el); return `Clicked ${describe(el)}.`;
        case 'doubleClick':
            click(el); click(el);
            pointer(el, 'dblclick', center(el));
            return `Double-clicked ${describe(el)}.`;
        case 'rightClick':
            click(el, { button: 2, buttons: 2 });
            pointer(el, 'contextmenu', center(el), { button: 2 });
            return `Right-clicked ${describe(el)}.`;
        case 'longPress': {
            const point = center(el);
            pointer(el, 'pointerdown', point);
            await sleep(Number(data.durationMs) || 600);
            pointer(el, 'pointerup', point, { buttons: 0 });
            return `Long-pressed ${describe(el)}.`;
        }
        case 'type': {
            if (!isEditable(el)) throw new Error(`${describe(el)} is not editable.`);
            if (typeof el.focus === 'function') el.focus();
            const value = request.text != null ? String(request.text) : data.text != null ? String(data.text) : '';
            setValue(el, data.append ? (el.value || '') + value : value);
            return `Typed ${value.length} character(s) into ${describe(el)}.`;
        }
        case 'key': {
            const key = request.key ? String(request.key) : data.key ? String(data.key) : '';
            if (!key) throw new Error('key is required.');
            const init = { key, bubbles: true, cancelable: true, ctrlKey: !!data.ctrlKey, shiftKey: !!data.shiftKey, altKey: !!data.altKey, metaKey: !!data.metaKey };
            el.dispatchEvent(new KeyboardEvent('keydown', init));
            el.dispatchEvent(new KeyboardEvent('keyup', init));
            return `Pressed ${key} on ${describe(el)}.`;
        }
        case 'selectText': {
            if (typeof el.select === 'function') el.select();
            return `Selected the text of ${describe(el)}.`;
        }
        case 'scroll':
        case 'wheel': {
            const dx = Number(data.deltaX) || 0;
            const dy = Number(data.deltaY) || 0;
            if (type === 'wheel') el.dispatchEvent(new WheelEvent('wheel', { bubbles: true, cancelable: true, deltaX: dx, deltaY: dy }));
            el.scrollBy(dx, dy);
            return `Scrolled ${describe(el)} by ${dx},${dy}.`;
        }
        case 'drag':
        case 'gesture':
        case 'touch':
        case 'drawText': {
            const start = center(el);
            // A drag to a destination target ends on its centre.
            const destination = request.to ? resolveTarget(request.to).el : null;
            const points = destination ? [center(destination)]
                : Array.isArray(data.points) && data.points.length ? data.points
                : [{ x: start.x + (Number(data.deltaX) || 0), y: start.y + (Number(data.deltaY) || 0) }];
            pointer(el, 'pointerdown', start, { pointerType: type === 'touch' ? 'touch' : 'mouse' });
            for (const point of points) pointer(el, 'pointermove', { x: Number(point.x), y: Number(point.y) });
            pointer(el, 'pointerup', points[points.length - 1], { buttons: 0 });
            return `Dispatched a ${type} path of ${points.length} point(s) on ${describe(el)}.`;
        }
        case 'pointer': {
            const event = data.event ? String(data.event) : 'pointermove';
            pointer(el, event, center(el));
            return `Dispatched ${event} on ${describe(el)}.`;
        }
        default:
            throw new Error(`Unknown virtual input action '${type}'.`);
    }
}

function describe(el) {
    const name = labelOf(el) || text(el.textContent).slice(0, 40);
    return name ? `${roleOf(el)} '${name}'` : roleOf(el);
}

async function waitUntil(request) {
    const data = request.data || {};
    const state = data.state || 'visible';
    const timeout = Number(data.timeoutMs) || 5000;
    const started = now();
    while (now() - started <= timeout) {
        const { el } = resolveTarget(request.target);
        const ok = state === 'exists' ? !!el
            : state === 'hidden' ? !el || !isVisible(el)
                : state === 'gone' ? !el
                    : !!el && isVisible(el);
        if (ok) return `Target is ${state}.`;
        await sleep(50);
    }
    throw new Error(`Target did not become ${state} within ${timeout} ms.`);
}

export async function execute(request) {
    const started = now();
    const actionType = (request && request.type) || 'click';
    const targetKind = request && request.target ? resolveTarget(request.target).kind : null;
    const result = (succeeded, summary, error, observation) => ({
        succeeded, actionType, targetKind, summary, error, observation,
        actionTiming: { durationMs: Math.round((now() - started) * 10) / 10 }
    });
    try {
        if (actionType === 'wait') {
            const ms = Number((request.data || {}).durationMs) || 0;
            await sleep(ms);
            return result(true, `Waited ${ms} ms.`, null, null);
        }
        if (actionType === 'waitUntil') {
            return result(true, await waitUntil(request), null, null);
        }
        // A drag names its source as target or as from.
        const { kind, el } = resolveTarget(request.target || request.from);
        if (!el) return result(false, null, `No element matches the ${kind} target.`, null);
        if (isDisabled(el) && !['scroll', 'wheel'].includes(actionType)) {
            return result(false, null, `${describe(el)} is disabled.`, null);
        }
        const summary = await run(request, el);
        return result(true, summary, null, {
            selector: cssPath(el),
            role: roleOf(el),
            label: labelOf(el) || null,
            value: 'value' in el ? String(el.value) : null
        });
    } catch (error) {
        return result(false, null, error && error.message ? error.message : String(error), null);
    }
}

export async function executeSequence(request) {
    const actions = (request && request.actions) || [];
    const results = [];
    for (let index = 0; index < actions.length; index++) {
        const delay = request.cooldownMs ?? request.defaultDelayMs;
        if (index > 0 && delay) await sleep(delay);
        const step = await execute(actions[index]);
        results.push(step);
        if (!step.succeeded && request.stopOnFailure !== false) break;
    }
    const failed = results.filter(step => !step.succeeded);
    return {
        succeeded: actions.length > 0 && failed.length === 0 && results.length === actions.length,
        results,
        error: actions.length === 0 ? 'The sequence has no actions.' : failed.length ? failed[0].error : null
    };
}

function fitToBudget(items, maxBytes) {
    if (!maxBytes) return { items, truncated: false };
    const kept = [];
    let size = 2;
    for (const item of items) {
        size += JSON.stringify(item).length + 1;
        if (size > maxBytes) return { items: kept, truncated: true };
        kept.push(item);
    }
    return { items: kept, truncated: false };
}

export function listTargets(request) {
    const root = rootOf(request && request.rootSelector);
    const query = text(request && request.query).toLowerCase();
    const max = (request && request.maxResults) || 50;
    const targets = candidates(root)
        .filter(isVisible)
        .filter(el => (request && request.includeDisabled) || !isDisabled(el))
        .map(el => {
            const point = center(el);
            return {
                kind: el.getAttribute('data-sx-object-id') ? 'object' : 'selector',
                value: cssPath(el),
                objectId: el.getAttribute('data-sx-object-id'),
                role: roleOf(el),
                label: labelOf(el) || null,
                text: text(el.textContent).slice(0, 120) || null,
                enabled: !isDisabled(el),
                x: Math.round(point.x),
                y: Math.round(point.y)
            };
        })
        .filter(t => !query || [t.label, t.text, t.role, t.objectId].some(v => v && v.toLowerCase().includes(query)));
    const limited = targets.slice(0, max);
    const fitted = fitToBudget(limited, request && request.maxPayloadBytes);
    return { succeeded: true, targets: fitted.items, truncated: fitted.truncated || targets.length > limited.length, error: null };
}

function routeOf(href) {
    try {
        const url = new URL(href, document.baseURI);
        if (url.origin !== location.origin) return null;
        const base = new URL(document.baseURI).pathname.replace(/\/$/, '');
        const path = url.pathname.startsWith(base) ? url.pathname.slice(base.length) : url.pathname;
        return '/' + path.replace(/^\//, '');
    } catch {
        return null;
    }
}

function controlInfo(el) {
    const rect = el.getBoundingClientRect();
    const aria = name => {
        const v = el.getAttribute('aria-' + name);
        return v == null ? null : v === 'true';
    };
    return {
        name: labelOf(el) || text(el.textContent).slice(0, 80) || null,
        text: text(el.textContent).slice(0, 160) || null,
        role: roleOf(el),
        kind: el.tagName.toLowerCase(),
        intent: el.getAttribute('data-sx-agent-action'),
        objectId: el.getAttribute('data-sx-object-id'),
        selector: cssPath(el),
        containerId: el.closest('[data-sx-object-id]') && el.closest('[data-sx-object-id]') !== el
            ? el.closest('[data-sx-object-id]').getAttribute('data-sx-object-id') : null,
        scope: el.closest('[role=dialog],dialog') ? 'dialog' : el.closest('form') ? 'form' : 'page',
        targetKind: el.getAttribute('data-sx-object-id') ? 'object' : 'selector',
        actions: isEditable(el) ? ['type', 'click'] : ['click'],
        metadata: null,
        state: {
            pressed: aria('pressed'), selected: aria('selected'), expanded: aria('expanded'),
            checked: 'checked' in el && (el.type === 'checkbox' || el.type === 'radio') ? !!el.checked : aria('checked'),
            current: el.getAttribute('aria-current') ? true : null, invalid: aria('invalid'),
            required: el.required ? true : aria('required'), readOnly: el.readOnly ? true : aria('readonly'),
            busy: aria('busy'), value: 'value' in el && el.value != null ? String(el.value).slice(0, 200) : null
        },
        rect: { x: Math.round(rect.left), y: Math.round(rect.top), width: Math.round(rect.width), height: Math.round(rect.height) },
        visible: isVisible(el),
        disabled: isDisabled(el)
    };
}

export function getInteractionMap(request) {
    request = request || {};
    const root = rootOf(request.rootSelector);
    const scanned = candidates(root).slice(0, request.maxScanElements || 1800);
    const visibleOnly = el => request.includeHidden || isVisible(el);

    const navLinks = Array.from(root.querySelectorAll('nav a[href],[role=navigation] a[href],[role=menuitem][href],a[data-sx-nav]'))
        .filter(visibleOnly);
    const navigation = navLinks.slice(0, request.maxNavigation ?? 60).map(a => ({
        name: labelOf(a) || text(a.textContent) || null,
        text: text(a.textContent) || null,
        group: a.closest('[aria-label]') ? a.closest('[aria-label]').getAttribute('aria-label') : null,
        route: routeOf(a.getAttribute('href')),
        href: a.getAttribute('href'),
        objectId: a.getAttribute('data-sx-object-id'),
        selector: cssPath(a),
        current: a.getAttribute('aria-current') === 'page' || routeOf(a.getAttribute('href')) === routeOf(location.href),
        visible: isVisible(a)
    }));

    const dialogs = Array.from(document.querySelectorAll('[role=dialog],[role=alertdialog],dialog[open]'))
        .filter(visibleOnly).slice(0, request.maxDialogs ?? 4).map(d => ({
            title: labelOf(d) || text((d.querySelector('h1,h2,h3,header') || {}).textContent) || null,
            objectId: d.getAttribute('data-sx-object-id'),
            fields: candidates(d).filter(isEditable).map(controlInfo),
            actions: candidates(d).filter(el => !isEditable(el)).map(controlInfo),
            visible: isVisible(d),
            modal: d.getAttribute('aria-modal') === 'true' || (d.tagName === 'DIALOG' && d.matches(':modal'))
        }));

    const forms = Array.from(root.querySelectorAll('form')).filter(visibleOnly).map(f => ({
        name: f.getAttribute('name') || labelOf(f) || f.id || null,
        objectId: f.getAttribute('data-sx-object-id'),
        fields: candidates(f).filter(isEditable).map(controlInfo),
        actions: candidates(f).filter(el => !isEditable(el)).map(controlInfo),
        visible: isVisible(f)
    }));

    // The open page's own controls (inside <main>) come before the shell's, so the budget cuts
    // the shell's chrome rather than the page.
    const main = root.querySelector('main');
    const pageFirst = main ? [...scanned.filter(el => main.contains(el)), ...scanned.filter(el => !main.contains(el))] : scanned;
    const controls = fitToBudget(
        pageFirst.filter(visibleOnly).slice(0, request.maxControls ?? 80).map(controlInfo),
        request.maxPayloadBytes ? Math.floor(request.maxPayloadBytes / 2) : 0).items;

    const staticPages = request.includeStaticPages === false ? [] : navigation
        .filter(item => item.route)
        .map(item => ({ route: item.route, displayName: item.name || item.route, source: 'dom-navigation' }));

    return {
        succeeded: true,
        page: { route: routeOf(location.href), title: document.title || null, url: location.href },
        navigation,
        dialogs,
        forms,
        controls,
        staticPages,
        error: null
    };
}

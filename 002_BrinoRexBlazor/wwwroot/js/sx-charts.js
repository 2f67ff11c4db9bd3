// Draws the chart options that SxChart and SxChartBase build (ECharts-shaped JSON) as plain SVG.
// Cartesian series (line, bar, scatter, candlestick, boxplot, pictorialBar, heatmap), pie, funnel,
// gauge, radar, parallel, liquidFill, node/link series (graph, sankey, lines) and hierarchical or
// named items (tree, treemap, sunburst, map, wordCloud, themeRiver, calendar) each get a simple form.
const NS = 'http://www.w3.org/2000/svg';
const PALETTE = ['#5470c6', '#91cc75', '#fac858', '#ee6666', '#73c0de', '#3ba272', '#fc8452', '#9a60b4', '#ea7ccc'];
const CARTESIAN = ['line', 'bar', 'scatter', 'effectScatter', 'candlestick', 'boxplot', 'pictorialBar'];
const charts = new WeakMap();

function el(parent, name, attrs, text) {
    const node = document.createElementNS(NS, name);
    for (const [k, v] of Object.entries(attrs || {})) if (v !== undefined && v !== null) node.setAttribute(k, v);
    if (text !== undefined) node.textContent = text;
    parent.appendChild(node);
    return node;
}

function tip(node, text) { el(node, 'title', {}, String(text)); return node; }

function num(v) {
    if (v === null || v === undefined) return NaN;
    if (typeof v === 'number') return v;
    if (Array.isArray(v)) return num(v[v.length - 1]);
    if (typeof v === 'object') return num(v.value ?? v.Value);
    const n = parseFloat(v);
    return Number.isFinite(n) ? n : NaN;
}

function itemName(d, i) {
    if (d && typeof d === 'object' && !Array.isArray(d)) return d.name ?? d.Name ?? `#${i + 1}`;
    return `#${i + 1}`;
}

function asArray(v) { return Array.isArray(v) ? v : (v === undefined || v === null ? [] : [v]); }

function flatten(items, out) {
    for (const d of asArray(items)) {
        if (d && typeof d === 'object' && Array.isArray(d.children) && d.children.length) flatten(d.children, out);
        else out.push(d);
    }
    return out;
}

function draw(container, state) {
    const options = state.options || {};
    container.innerHTML = '';
    const W = container.clientWidth || 600;
    const H = container.clientHeight || 300;
    const svg = el(container, 'svg', { width: '100%', height: '100%', viewBox: `0 0 ${W} ${H}`, class: 'sx-chart-svg', role: 'presentation' });
    const colors = options.color || PALETTE;
    const color = i => colors[i % colors.length];
    let top = 10;
    const title = options.title && (options.title.text || options.title.Text);
    if (title) { el(svg, 'text', { x: W / 2, y: 20, 'text-anchor': 'middle', 'font-weight': 'bold', 'font-size': 14 }, title); top = 32; }
    const series = asArray(options.series);
    const box = { x: 40, y: top, w: W - 60, h: H - top - 30 };
    const ctx = { svg, options, color, box, W, H };
    if (series.some(s => CARTESIAN.includes(s.type) || (s.type === 'heatmap' && s.coordinateSystem !== 'calendar') || (s.type === 'lines' && options.xAxis))) {
        drawCartesian(ctx, series);
    } else {
        series.forEach((s, i) => drawOther(ctx, s, i, series.length));
    }
    if (options.legend && options.legend.show !== false) {
        const names = series.length > 1 ? series.map((s, i) => s.name || `${s.type} ${i + 1}`) : asArray(series[0] && series[0].data).map(itemName);
        names.slice(0, 12).forEach((n, i) => {
            el(svg, 'rect', { x: 10 + i * 90, y: H - 14, width: 10, height: 10, fill: color(i) });
            el(svg, 'text', { x: 24 + i * 90, y: H - 5, 'font-size': 10 }, n);
        });
    }
}

function drawCartesian(ctx, series) {
    const { svg, options, color, box } = ctx;
    const xAxis = asArray(options.xAxis)[0] || {};
    const yAxis = asArray(options.yAxis)[0] || {};
    const horizontal = yAxis.type === 'category' && xAxis.type !== 'category';
    const catAxis = horizontal ? yAxis : xAxis;
    let cats = asArray(catAxis.data);
    const heat = series.find(s => s.type === 'heatmap');
    if (heat) return drawHeatmap(ctx, heat, asArray(xAxis.data), asArray(yAxis.data));
    const numericX = !cats.length && series.some(s => asArray(s.data).some(d => Array.isArray(d) && d.length === 2 || (d && d.coords)));
    if (!cats.length && !numericX) cats = asArray(series[0] && series[0].data).map((d, i) => itemName(d, i));
    let lo = Infinity, hi = -Infinity, xlo = Infinity, xhi = -Infinity;
    const valuesOf = (s, d) => {
        if (Array.isArray(d)) {
            if (numericX) return [num(d[1])];
            if (s.type === 'candlestick' || s.type === 'boxplot') return d.map(num);
            return [num(d[d.length - 1])];
        }
        if (d && d.coords) return d.coords.map(c => num(c[1]));
        return [num(d)];
    };
    for (const s of series) asArray(s.data).forEach(d => {
        for (const v of valuesOf(s, d)) if (Number.isFinite(v)) { lo = Math.min(lo, v); hi = Math.max(hi, v); }
        if (numericX) for (const x of (d && d.coords ? d.coords.map(c => num(c[0])) : [num(d[0])])) if (Number.isFinite(x)) { xlo = Math.min(xlo, x); xhi = Math.max(xhi, x); }
    });
    if (!Number.isFinite(lo)) { lo = 0; hi = 1; }
    if (lo > 0 && !yAxis.scale) lo = 0;
    if (hi === lo) hi = lo + 1;
    if (!Number.isFinite(xlo)) { xlo = 0; xhi = 1; }
    if (xhi === xlo) xhi = xlo + 1;
    const n = Math.max(cats.length, 1);
    const band = (horizontal ? box.h : box.w) / n;
    const catPos = i => (horizontal ? box.y : box.x) + band * (i + 0.5);
    const valPos = v => horizontal ? box.x + (v - lo) / (hi - lo) * box.w : box.y + box.h - (v - lo) / (hi - lo) * box.h;
    const xPos = x => box.x + (x - xlo) / (xhi - xlo) * box.w;
    el(svg, 'line', { x1: box.x, y1: box.y + box.h, x2: box.x + box.w, y2: box.y + box.h, stroke: '#999' });
    el(svg, 'line', { x1: box.x, y1: box.y, x2: box.x, y2: box.y + box.h, stroke: '#999' });
    const labelEvery = Math.ceil(n / 12);
    if (!numericX) cats.forEach((c, i) => {
        if (i % labelEvery) return;
        if (horizontal) el(svg, 'text', { x: box.x - 4, y: catPos(i) + 4, 'text-anchor': 'end', 'font-size': 10 }, c);
        else el(svg, 'text', { x: catPos(i), y: box.y + box.h + 14, 'text-anchor': 'middle', 'font-size': 10 }, c);
    });
    for (const v of [lo, (lo + hi) / 2, hi]) {
        const label = Math.round(v * 100) / 100;
        if (horizontal) el(svg, 'text', { x: valPos(v), y: box.y + box.h + 14, 'text-anchor': 'middle', 'font-size': 10 }, label);
        else el(svg, 'text', { x: box.x - 4, y: valPos(v) + 4, 'text-anchor': 'end', 'font-size': 10 }, label);
    }
    const bars = series.filter(s => s.type === 'bar' || s.type === 'pictorialBar');
    series.forEach((s, si) => {
        const data = asArray(s.data);
        const fill = color(si);
        const g = el(svg, 'g', { class: `sx-chart-series sx-chart-series--${s.type}`, 'data-series': si });
        const point = (d, i) => {
            if (numericX) return Array.isArray(d) ? [xPos(num(d[0])), valPos(num(d[1]))] : [xPos(i), valPos(num(d))];
            const v = valPos(num(d));
            return horizontal ? [v, catPos(i)] : [catPos(i), v];
        };
        if (s.type === 'bar' || s.type === 'pictorialBar') {
            const bi = bars.indexOf(s);
            const bw = band * 0.7 / bars.length;
            data.forEach((d, i) => {
                const v = num(d);
                if (!Number.isFinite(v)) return;
                const off = band * 0.15 + bw * bi - band / 2;
                const a = valPos(Math.max(lo, 0)), b = valPos(v);
                const r = horizontal
                    ? { x: Math.min(a, b), y: catPos(i) + off, width: Math.abs(b - a), height: bw }
                    : { x: catPos(i) + off, y: Math.min(a, b), width: bw, height: Math.abs(b - a) };
                tip(el(g, 'rect', { ...r, fill }), `${cats[i] ?? ''}: ${v}`);
            });
        } else if (s.type === 'candlestick' || s.type === 'boxplot') {
            data.forEach((d, i) => {
                const v = asArray(d).map(num);
                if (v.length < 4) return;
                const x = catPos(i), w = band * 0.5;
                if (s.type === 'candlestick') {
                    const [open, close, low, high] = v;
                    const up = close >= open;
                    el(g, 'line', { x1: x, x2: x, y1: valPos(low), y2: valPos(high), stroke: up ? '#ec0000' : '#00da3c' });
                    tip(el(g, 'rect', { x: x - w / 2, width: w, y: valPos(Math.max(open, close)), height: Math.max(1, Math.abs(valPos(open) - valPos(close))), fill: up ? '#ec0000' : '#00da3c' }), `${cats[i] ?? ''}: ${v.join(', ')}`);
                } else {
                    const [min, q1, med, q3, max] = v;
                    el(g, 'line', { x1: x, x2: x, y1: valPos(min), y2: valPos(max), stroke: fill });
                    tip(el(g, 'rect', { x: x - w / 2, width: w, y: valPos(q3), height: Math.abs(valPos(q1) - valPos(q3)), fill: 'none', stroke: fill }), `${cats[i] ?? ''}: ${v.join(', ')}`);
                    el(g, 'line', { x1: x - w / 2, x2: x + w / 2, y1: valPos(med), y2: valPos(med), stroke: fill });
                }
            });
        } else if (s.type === 'lines') {
            data.forEach(d => {
                const coords = asArray(d && d.coords);
                if (coords.length < 2) return;
                el(g, 'polyline', { points: coords.map(c => `${xPos(num(c[0]))},${valPos(num(c[1]))}`).join(' '), fill: 'none', stroke: fill });
            });
        } else {
            const pts = data.map((d, i) => [point(d, i), d, i]).filter(([p]) => Number.isFinite(p[0]) && Number.isFinite(p[1]));
            if (s.type === 'line' && pts.length) {
                const line = pts.map(([p]) => p.join(',')).join(' ');
                if (s.areaStyle) {
                    const base = valPos(Math.max(lo, 0));
                    el(g, 'polygon', { points: `${pts[0][0][0]},${base} ${line} ${pts[pts.length - 1][0][0]},${base}`, fill, 'fill-opacity': (s.areaStyle.opacity ?? 0.4) });
                }
                el(g, 'polyline', { points: line, fill: 'none', stroke: fill, 'stroke-width': (s.lineStyle && s.lineStyle.width) || 2 });
            }
            pts.forEach(([p, d, i]) => {
                const r = s.type === 'line' ? 3 : Math.max(2, Math.min(20, num(s.symbolSize) / 2 || 5));
                tip(el(g, 'circle', { cx: p[0], cy: p[1], r, fill }), `${numericX ? '' : (cats[i] ?? '') + ': '}${Array.isArray(d) ? d.join(', ') : num(d)}`);
            });
        }
    });
}

function drawHeatmap(ctx, s, xs, ys) {
    const { svg, box } = ctx;
    const data = asArray(s.data).map(d => asArray(d.value ?? d));
    const vals = data.map(d => num(d[2])).filter(Number.isFinite);
    const lo = Math.min(...vals, 0), hi = Math.max(...vals, 1);
    const nx = Math.max(xs.length, 1 + Math.max(0, ...data.map(d => num(d[0])).filter(Number.isFinite)));
    const ny = Math.max(ys.length, 1 + Math.max(0, ...data.map(d => num(d[1])).filter(Number.isFinite)));
    const cw = box.w / nx, ch = box.h / ny;
    const index = (v, list) => { const i = list.indexOf(v); return i >= 0 ? i : num(v); };
    const g = el(svg, 'g', { class: 'sx-chart-series sx-chart-series--heatmap' });
    data.forEach(d => {
        const x = index(d[0], xs), y = index(d[1], ys), v = num(d[2]);
        if (!Number.isFinite(x) || !Number.isFinite(y)) return;
        tip(el(g, 'rect', { x: box.x + x * cw, y: box.y + box.h - (y + 1) * ch, width: cw - 1, height: ch - 1, fill: ctx.color(0), 'fill-opacity': 0.15 + 0.85 * (v - lo) / (hi - lo || 1) }), `${xs[x] ?? x}, ${ys[y] ?? y}: ${v}`);
    });
}

function drawOther(ctx, s, si, count) {
    const { svg, options, color, box } = ctx;
    const cell = { x: box.x + box.w * si / count, y: box.y, w: box.w / count, h: box.h };
    const cx = cell.x + cell.w / 2, cy = cell.y + cell.h / 2, R = Math.max(10, Math.min(cell.w, cell.h) / 2 - 10);
    const g = el(svg, 'g', { class: `sx-chart-series sx-chart-series--${s.type}`, 'data-series': si });
    const data = asArray(s.data);
    switch (s.type) {
        case 'pie': {
            const items = data.map((d, i) => [itemName(d, i), num(d)]).filter(([, v]) => Number.isFinite(v) && v > 0);
            const total = items.reduce((a, [, v]) => a + v, 0) || 1;
            let a0 = -Math.PI / 2;
            const inner = Array.isArray(s.radius) ? R * (parseFloat(s.radius[0]) / (parseFloat(s.radius[1]) || 100)) : 0;
            items.forEach(([name, v], i) => {
                const a1 = a0 + v / total * Math.PI * 2;
                const large = a1 - a0 > Math.PI ? 1 : 0;
                const p = (r, a) => `${cx + r * Math.cos(a)},${cy + r * Math.sin(a)}`;
                const d = items.length === 1
                    ? `M${p(R, 0)} A${R},${R} 0 1 1 ${p(R, Math.PI)} A${R},${R} 0 1 1 ${p(R, 0)} Z`
                    : `M${p(inner, a0)} L${p(R, a0)} A${R},${R} 0 ${large} 1 ${p(R, a1)} L${p(inner, a1)} ${inner ? `A${inner},${inner} 0 ${large} 0 ${p(inner, a0)}` : ''} Z`;
                tip(el(g, 'path', { d, fill: color(i), stroke: '#fff' }), `${name}: ${v}`);
                if (!s.label || s.label.show !== false) {
                    const am = (a0 + a1) / 2;
                    el(g, 'text', { x: cx + (R + 8) * Math.cos(am), y: cy + (R + 8) * Math.sin(am), 'font-size': 10, 'text-anchor': Math.cos(am) >= 0 ? 'start' : 'end' }, name);
                }
                a0 = a1;
            });
            break;
        }
        case 'gauge': {
            const min = num(s.min) || 0, max = Number.isFinite(num(s.max)) ? num(s.max) : 100;
            const v = num(data[0]);
            const start = (num(s.startAngle) || 225) * Math.PI / 180, end = (Number.isFinite(num(s.endAngle)) ? num(s.endAngle) : -45) * Math.PI / 180;
            const at = t => start + (end - start) * t;
            const p = a => `${cx + R * Math.cos(a)},${cy - R * Math.sin(a)}`;
            const arc = (t0, t1, stroke) => el(g, 'path', { d: `M${p(at(t0))} A${R},${R} 0 ${Math.abs(at(t1) - at(t0)) > Math.PI ? 1 : 0} 1 ${p(at(t1))}`, fill: 'none', stroke, 'stroke-width': Math.min(20, R / 5) });
            arc(0, 1, '#e6ebf8');
            const t = Math.max(0, Math.min(1, (v - min) / (max - min || 1)));
            if (t > 0) arc(0, t, color(0));
            const fmt = (s.detail && s.detail.formatter) || '{value}';
            el(g, 'text', { x: cx, y: cy + 6, 'text-anchor': 'middle', 'font-size': 20, class: 'sx-chart-gauge-value' }, fmt.replace('{value}', Number.isFinite(v) ? v : ''));
            el(g, 'text', { x: cx, y: cy + 24, 'text-anchor': 'middle', 'font-size': 11 }, itemName(data[0], 0));
            break;
        }
        case 'radar': {
            const ind = asArray(options.radar && (options.radar.indicator || options.radar.Indicator));
            const n = ind.length || 1;
            const pt = (i, r) => [cx + r * Math.sin(i / n * Math.PI * 2), cy - r * Math.cos(i / n * Math.PI * 2)];
            el(g, 'polygon', { points: ind.map((_, i) => pt(i, R).join(',')).join(' '), fill: 'none', stroke: '#ccc' });
            ind.forEach((a, i) => { const [x, y] = pt(i, R + 10); el(g, 'text', { x, y, 'font-size': 10, 'text-anchor': 'middle' }, a.name); });
            data.forEach((d, di) => {
                const vals = asArray(d && typeof d === 'object' && !Array.isArray(d) ? d.value : d).map(num);
                const pts = vals.map((v, i) => pt(i, R * Math.max(0, Math.min(1, v / (num(ind[i] && ind[i].max) || 1)))).join(','));
                tip(el(g, 'polygon', { points: pts.join(' '), fill: color(di), 'fill-opacity': s.areaStyle ? 0.4 : 0, stroke: color(di) }), `${itemName(d, di)}: ${vals.join(', ')}`);
            });
            break;
        }
        case 'liquidFill': {
            const v = Math.max(0, Math.min(1, num(data[0]) || 0));
            el(g, 'circle', { cx, cy, r: R, fill: '#e6ebf8', stroke: color(0) });
            el(el(g, 'clipPath', { id: `sx-liquid-${si}` }), 'circle', { cx, cy, r: R });
            el(g, 'rect', { x: cx - R, y: cy + R - 2 * R * v, width: 2 * R, height: 2 * R * v, fill: color(0), 'clip-path': `url(#sx-liquid-${si})` });
            el(g, 'text', { x: cx, y: cy + 6, 'text-anchor': 'middle', 'font-size': 18 }, `${Math.round(v * 100)}%`);
            break;
        }
        case 'parallel': {
            const axes = asArray(options.parallelAxis);
            const n = Math.max(axes.length, 1);
            const ax = i => cell.x + cell.w * (i + 0.5) / n;
            const ranges = axes.map((a, i) => {
                const vals = data.map(d => num(asArray(d.value ?? d)[a.dim ?? i])).filter(Number.isFinite);
                const lo = Number.isFinite(num(a.min)) ? num(a.min) : Math.min(...vals, 0);
                const hi = Number.isFinite(num(a.max)) ? num(a.max) : Math.max(...vals, 1);
                return [lo, hi === lo ? lo + 1 : hi];
            });
            axes.forEach((a, i) => { el(g, 'line', { x1: ax(i), x2: ax(i), y1: cell.y, y2: cell.y + cell.h, stroke: '#999' }); el(g, 'text', { x: ax(i), y: cell.y + cell.h + 14, 'text-anchor': 'middle', 'font-size': 10 }, a.name); });
            data.forEach((d, di) => {
                const row = asArray(d.value ?? d);
                const pts = axes.map((a, i) => `${ax(i)},${cell.y + cell.h - (num(row[a.dim ?? i]) - ranges[i][0]) / (ranges[i][1] - ranges[i][0]) * cell.h}`);
                tip(el(g, 'polyline', { points: pts.join(' '), fill: 'none', stroke: color(di) }), row.join(', '));
            });
            break;
        }
        case 'graph':
        case 'sankey': {
            const nodes = asArray(s.data || s.nodes);
            const links = asArray(s.links || s.edges);
            const pos = new Map();
            const hasXY = nodes.every(n => Number.isFinite(num(n.x)) && Number.isFinite(num(n.y)));
            const xs = nodes.map(n => num(n.x)), ys = nodes.map(n => num(n.y));
            const [x0, x1, y0, y1] = [Math.min(...xs), Math.max(...xs), Math.min(...ys), Math.max(...ys)];
            nodes.forEach((n, i) => {
                const p = hasXY
                    ? [cell.x + 20 + (num(n.x) - x0) / (x1 - x0 || 1) * (cell.w - 40), cell.y + 20 + (num(n.y) - y0) / (y1 - y0 || 1) * (cell.h - 40)]
                    : [cx + R * Math.cos(i / nodes.length * Math.PI * 2), cy + R * Math.sin(i / nodes.length * Math.PI * 2)];
                pos.set(n.name, p); pos.set(i, p);
            });
            links.forEach(l => {
                const a = pos.get(l.source), b = pos.get(l.target);
                if (a && b) tip(el(g, 'line', { x1: a[0], y1: a[1], x2: b[0], y2: b[1], stroke: '#aaa', 'stroke-width': s.type === 'sankey' ? Math.max(1, Math.min(12, num(l.value) || 1)) : 1 }), `${l.source} → ${l.target}${l.value !== undefined ? ': ' + l.value : ''}`);
            });
            nodes.forEach((n, i) => {
                const [x, y] = pos.get(i);
                tip(el(g, 'circle', { cx: x, cy: y, r: 8, fill: color(num(n.category) || i) }), n.name);
                el(g, 'text', { x, y: y - 11, 'text-anchor': 'middle', 'font-size': 10 }, n.name);
            });
            break;
        }
        default: {
            // Funnel, tree, treemap, sunburst, map, wordCloud, themeRiver, calendar: named values as bars.
            let items;
            if (s.type === 'themeRiver') {
                const sums = new Map();
                data.forEach(d => { const r = asArray(d); sums.set(r[2], (sums.get(r[2]) || 0) + num(r[1])); });
                items = [...sums].map(([name, value]) => ({ name, value }));
            } else if (s.type === 'heatmap') {
                items = data.map(d => ({ name: asArray(d)[0], value: num(d) }));
            } else {
                items = flatten(data, []).map((d, i) => ({ name: itemName(d, i), value: Number.isFinite(num(d)) ? num(d) : 1 }));
            }
            if (s.type === 'funnel') items.sort((a, b) => b.value - a.value);
            const max = Math.max(...items.map(d => d.value), 1);
            const rh = Math.min(24, cell.h / Math.max(items.length, 1));
            items.forEach((d, i) => {
                const w = Math.max(1, d.value / max * (cell.w - 10));
                const x = s.type === 'funnel' ? cell.x + (cell.w - w) / 2 : cell.x;
                tip(el(g, 'rect', { x, y: cell.y + i * rh, width: w, height: rh - 2, fill: color(i) }), `${d.name}: ${d.value}`);
                if (rh >= 10) el(g, 'text', { x: x + 4, y: cell.y + i * rh + rh / 2 + 3, 'font-size': Math.min(11, rh - 4) }, `${d.name}`);
            });
        }
    }
}

export function renderChart(container, optionJson, theme) {
    if (!container) return;
    let state = charts.get(container);
    if (!state) {
        state = {};
        if (typeof ResizeObserver !== 'undefined') {
            state.observer = new ResizeObserver(() => draw(container, state));
            state.observer.observe(container);
        }
        charts.set(container, state);
    }
    state.options = typeof optionJson === 'string' ? JSON.parse(optionJson || '{}') : (optionJson || {});
    state.theme = theme;
    container.dataset.sxChartTheme = theme || '';
    draw(container, state);
}

export function disposeChart(container) {
    const state = container && charts.get(container);
    if (!state) return;
    if (state.observer) state.observer.disconnect();
    charts.delete(container);
    container.innerHTML = '';
}

// Theme runtime module imported by SxThemeProvider: keeps the document's theme attributes and
// CSS variables in step with the .NET theme state, and follows the OS colour scheme in System mode.

const root = () => document.documentElement;
let mode = 'system';
let backgroundHex = null;
let media = null;

function resolvedMode() {
    if (mode === 'light' || mode === 'dark') return mode;
    // Custom resolves by the background's lightness, light with no background (as ThemeState.ResolvedMode)
    if (mode === 'custom') return backgroundHex && !isLight(backgroundHex) ? 'dark' : 'light';
    return media && media.matches ? 'dark' : 'light';
}

function parseHex(hex) {
    let h = String(hex || '').trim().replace(/^#/, '');
    if (h.length === 3) h = h.split('').map(c => c + c).join('');
    if (!/^[0-9a-fA-F]{6}([0-9a-fA-F]{2})?$/.test(h)) return null;
    return [0, 2, 4].map(i => parseInt(h.slice(i, i + 2), 16));
}

function isLight(hex) {
    const rgb = parseHex(hex);
    if (!rgb) return true;
    const [r, g, b] = rgb.map(v => { v /= 255; return v <= 0.03928 ? v / 12.92 : Math.pow((v + 0.055) / 1.055, 2.4); });
    return 0.2126 * r + 0.7152 * g + 0.0722 * b > 0.179;
}

function mix(over, base, weight) {
    const a = parseHex(over), b = parseHex(base);
    if (!a || !b) return base;
    return '#' + a.map((v, i) => Math.round(v * weight + b[i] * (1 - weight)).toString(16).padStart(2, '0')).join('');
}

function applyMode() {
    root().setAttribute('data-theme', resolvedMode());
    root().setAttribute('data-theme-mode', mode);
    applyBackground();
}

function applyBackground() {
    const style = root().style;
    if (!backgroundHex || (mode !== 'system' && mode !== 'custom')) {
        style.removeProperty('--color-bg-page');
        style.removeProperty('--color-bg-surface');
        return;
    }
    const dark = resolvedMode() === 'dark';
    if (mode === 'custom') {
        // Custom: the page is the chosen colour itself, surfaces a small step toward the text colour
        style.setProperty('--color-bg-page', backgroundHex);
        style.setProperty('--color-bg-surface', mix(dark ? '#ffffff' : '#000000', backgroundHex, 0.04));
        return;
    }
    style.setProperty('--color-bg-page', mix(dark ? '#000000' : '#ffffff', backgroundHex, dark ? 0.88 : 0.92));
    style.setProperty('--color-bg-surface', mix(dark ? '#000000' : '#ffffff', backgroundHex, dark ? 0.80 : 0.96));
}

export const ThemeRuntime = {
    init() {
        if (!media && window.matchMedia) {
            media = window.matchMedia('(prefers-color-scheme: dark)');
            media.addEventListener('change', () => { if (mode === 'system') applyMode(); });
        }
        applyMode();
    },
    setPrimaryColor(hex) {
        if (!parseHex(hex)) return;
        root().style.setProperty('--sx-primary-seed', hex);
        root().style.setProperty('--sx-primary-500', hex);
        root().style.setProperty('--sx-color-on-brand', isLight(hex) ? '#000000' : '#FFFFFF');
    },
    setFontScale(scale) {
        root().style.setProperty('--sx-font-scale', String(scale));
    },
    setDensityScale(scale) {
        root().style.setProperty('--sx-density-scale', String(scale));
    },
    setThemeMode(value) {
        mode = String(value || 'system').toLowerCase();
        if (mode === 'auto') mode = 'system';
        applyMode();
    },
    setBackgroundColor(hex) {
        backgroundHex = parseHex(hex) ? hex : null;
        // Custom mode resolves light or dark from the background, so the mode is applied again
        applyMode();
    },
    setDesignStyle(style) {
        root().setAttribute('data-design-style', String(style || '').toLowerCase());
    },
    setLocale(culture) {
        const name = String(culture || '');
        root().setAttribute('lang', name);
        root().setAttribute('dir', /^(ar|he|fa|ur)(-|$)/i.test(name) ? 'rtl' : 'ltr');
    },
};

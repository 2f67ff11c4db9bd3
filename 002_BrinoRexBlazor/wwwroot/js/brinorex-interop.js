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

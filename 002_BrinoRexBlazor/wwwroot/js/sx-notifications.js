// Browser Notification API for BrowserNotificationPresenter.
let handler = null;

function supported() { return typeof window !== 'undefined' && 'Notification' in window; }

export function getPermissionState() {
    if (!supported()) return 'not-supported';
    return Notification.permission === 'default' ? 'unknown' : Notification.permission;
}

export async function requestPermission() {
    if (!supported()) return 'not-supported';
    const result = await Notification.requestPermission();
    return result === 'default' ? 'unknown' : result;
}

export function setActivationHandler(dotNetRef, methodName) {
    handler = dotNetRef && methodName ? { dotNetRef, methodName } : null;
}

export function showNotification(payload) {
    if (!supported() || Notification.permission !== 'granted') return;
    const n = new Notification(payload.title, { body: payload.message, tag: payload.id, data: payload.navigateTo });
    n.onclick = () => {
        window.focus();
        n.close();
        if (handler) handler.dotNetRef.invokeMethodAsync(handler.methodName, payload.activationArguments || {}).catch(() => { });
    };
}

// Clipboard paste for SxAdminSyncSchemaDialog: the paste button reads the clipboard text and hands it
// to .NET as the custom manifest JSON.
const handlers = new Map();

export function attachClipboardPaste(buttonId, textAreaId, dotNetRef) {
    detachClipboardPaste(buttonId);
    const button = document.getElementById(buttonId);
    if (!button) return;
    const handler = async event => {
        event.preventDefault();
        try {
            if (!navigator.clipboard || !navigator.clipboard.readText) {
                throw new Error("Clipboard reading is not available here.");
            }
            const text = await navigator.clipboard.readText();
            const textArea = document.getElementById(textAreaId);
            if (textArea && "value" in textArea) textArea.value = text;
            await dotNetRef.invokeMethodAsync("HandleClipboardManifestJsonAsync", text);
        } catch (error) {
            await dotNetRef.invokeMethodAsync("HandleClipboardManifestPasteErrorAsync", error && error.message ? error.message : null);
        }
    };
    button.addEventListener("click", handler);
    handlers.set(buttonId, { button, handler });
}

export function detachClipboardPaste(buttonId) {
    const entry = handlers.get(buttonId);
    if (!entry) return;
    entry.button.removeEventListener("click", entry.handler);
    handlers.delete(buttonId);
}

// SxAiMarkdownInput's module (also used by BrowserDictationService): stored preferences, the
// editor's Enter-to-submit and drag-to-resize, reading/clearing the editor text, and browser
// dictation through the Web Speech API (SpeechRecognition) with a microphone level meter.
// Dictation results go back through the .NET object's OnPlatformDictation* methods.

const keyboardHandlers = new WeakMap();
const resizeHandlers = new WeakMap();
const sessions = new Map();
let sessionCounter = 0;

function editorOf(root) {
    return root?.querySelector?.("textarea") ?? null;
}

function readStorage(key) {
    try {
        return window.localStorage.getItem(key);
    } catch {
        return null;
    }
}

function writeStorage(key, value) {
    try {
        window.localStorage.setItem(key, value);
    } catch {
        // Storage can be blocked (private mode, quota); the preference is then not kept.
    }
}

export function getBooleanPreference(key) {
    const value = readStorage(key);
    return value === "true" ? true : value === "false" ? false : null;
}

export function setBooleanPreference(key, value) {
    writeStorage(key, value ? "true" : "false");
}

export function getStringPreference(key) {
    return readStorage(key);
}

export function setStringPreference(key, value) {
    writeStorage(key, value ?? "");
}

export function getEditorValue(root) {
    const editor = editorOf(root);
    return editor ? editor.value : null;
}

export function setEditorValue(root, value) {
    const editor = editorOf(root);
    if (editor) {
        editor.value = value ?? "";
    }
}

// Enter submits; Shift+Enter (or any Enter in multiline mode, where Ctrl/Cmd+Enter submits) adds a
// line. IME composition is left alone.
export function configureEditorKeyboard(root, dotNetRef, options) {
    disposeEditorKeyboard(root);
    if (!root) {
        return;
    }
    const handler = event => {
        if (event.key !== "Enter" || event.isComposing || event.target?.tagName !== "TEXTAREA") {
            return;
        }
        if (!options?.enabled || options.disabled) {
            return;
        }
        const submit = options.multilineText ? (event.ctrlKey || event.metaKey) : !event.shiftKey;
        if (!submit) {
            return;
        }
        event.preventDefault();
        dotNetRef.invokeMethodAsync("OnEditorSubmitRequested");
    };
    root.addEventListener("keydown", handler);
    keyboardHandlers.set(root, handler);
}

export function disposeEditorKeyboard(root) {
    const handler = root ? keyboardHandlers.get(root) : null;
    if (handler) {
        root.removeEventListener("keydown", handler);
        keyboardHandlers.delete(root);
    }
}

// The handle sits above the editor: dragging it up makes the editor taller, down makes it shorter.
export function configureEditorResize(root, options) {
    disposeEditorResize(root);
    const handle = root?.querySelector?.(".sx-ai-markdown-input__resize-handle");
    if (!handle || !options?.enabled || options.disabled) {
        return;
    }
    const onDown = event => {
        const editor = editorOf(root);
        if (!editor) {
            return;
        }
        event.preventDefault();
        const startY = event.clientY;
        const startHeight = editor.getBoundingClientRect().height;
        const onMove = move => {
            editor.style.height = `${Math.max(40, startHeight + (startY - move.clientY))}px`;
        };
        const onUp = () => {
            window.removeEventListener("pointermove", onMove);
            window.removeEventListener("pointerup", onUp);
        };
        window.addEventListener("pointermove", onMove);
        window.addEventListener("pointerup", onUp);
    };
    handle.addEventListener("pointerdown", onDown);
    resizeHandlers.set(root, { handle, onDown });
}

export function disposeEditorResize(root) {
    const entry = root ? resizeHandlers.get(root) : null;
    if (entry) {
        entry.handle.removeEventListener("pointerdown", entry.onDown);
        resizeHandlers.delete(root);
    }
}

function recognitionType() {
    return window.SpeechRecognition ?? window.webkitSpeechRecognition ?? null;
}

export function isPlatformDictationSupported() {
    return recognitionType() !== null;
}

export async function enumerateAudioInputDevices() {
    if (!navigator.mediaDevices?.enumerateDevices) {
        return [];
    }
    const devices = await navigator.mediaDevices.enumerateDevices();
    return devices
        .filter(device => device.kind === "audioinput" && device.deviceId !== "default")
        .map((device, index) => ({
            id: device.deviceId || `audioinput-${index}`,
            name: device.label || `Microphone ${index + 1}`,
            // Without microphone permission the browser hides ids, and such an entry cannot be chosen.
            canSelect: !!device.deviceId
        }));
}

// Reports microphone levels (0..1, a few values per batch) while a session runs; best effort.
async function startLevelMeter(session, deviceId) {
    if (!navigator.mediaDevices?.getUserMedia || !(window.AudioContext ?? window.webkitAudioContext)) {
        return;
    }
    try {
        const stream = await navigator.mediaDevices.getUserMedia({
            audio: deviceId ? { deviceId: { exact: deviceId } } : true
        });
        if (session.stopped) {
            stream.getTracks().forEach(track => track.stop());
            return;
        }
        const context = new (window.AudioContext ?? window.webkitAudioContext)();
        const analyser = context.createAnalyser();
        analyser.fftSize = 512;
        context.createMediaStreamSource(stream).connect(analyser);
        const samples = new Uint8Array(analyser.fftSize);
        const levels = [];
        session.meterTimer = setInterval(() => {
            analyser.getByteTimeDomainData(samples);
            let sum = 0;
            for (const sample of samples) {
                const centered = (sample - 128) / 128;
                sum += centered * centered;
            }
            levels.push(Math.min(1, Math.sqrt(sum / samples.length) * 4));
            if (levels.length >= 4) {
                session.dotNetRef.invokeMethodAsync("OnPlatformDictationLevels", levels.splice(0));
            }
        }, 50);
        session.meterStop = () => {
            clearInterval(session.meterTimer);
            stream.getTracks().forEach(track => track.stop());
            context.close();
        };
    } catch (error) {
        session.dotNetRef.invokeMethodAsync("OnPlatformDictationEvent", "levels-unavailable", String(error?.message ?? error));
    }
}

function endSession(id) {
    const session = sessions.get(id);
    if (!session) {
        return null;
    }
    sessions.delete(id);
    session.stopped = true;
    session.meterStop?.();
    return session;
}

// Starts a recognition session and returns its id. Partial text is the whole transcript so far
// (final parts plus the current interim part); completion reports the final transcript.
export function startPlatformDictation(options, dotNetRef) {
    const Recognition = recognitionType();
    if (!Recognition) {
        throw new Error("Speech recognition is not supported in this browser.");
    }
    const id = `sx-dictation-${++sessionCounter}`;
    const recognition = new Recognition();
    recognition.continuous = options?.continuous ?? true;
    recognition.interimResults = options?.interimResults ?? true;
    if (options?.language && options.language !== options.autoLanguageValue) {
        recognition.lang = options.language;
    }
    const session = { recognition, dotNetRef, finalText: "", error: null, stopped: false };
    sessions.set(id, session);

    recognition.onstart = () => dotNetRef.invokeMethodAsync("OnPlatformDictationEvent", "start", recognition.lang || "auto");
    recognition.onresult = event => {
        let interim = "";
        for (let i = event.resultIndex; i < event.results.length; i++) {
            const text = event.results[i][0]?.transcript ?? "";
            if (event.results[i].isFinal) {
                session.finalText = (session.finalText + " " + text).trim();
            } else {
                interim += text;
            }
        }
        dotNetRef.invokeMethodAsync("OnPlatformDictationPartial", (session.finalText + " " + interim).trim());
    };
    recognition.onerror = event => {
        // "no-speech" and "aborted" end the session without text rather than failing it.
        if (event.error !== "no-speech" && event.error !== "aborted") {
            session.error = event.message || event.error || "Speech recognition failed.";
        }
    };
    recognition.onend = () => {
        endSession(id);
        if (session.error) {
            dotNetRef.invokeMethodAsync("OnPlatformDictationError", session.error);
        } else {
            dotNetRef.invokeMethodAsync("OnPlatformDictationCompleted", session.finalText);
        }
    };

    recognition.start();
    startLevelMeter(session, options?.audioInputDeviceId);
    return id;
}

// Asks the engine to finish; it still delivers its last result and then completes.
export function stopPlatformDictation(id) {
    const session = sessions.get(id);
    if (session) {
        session.meterStop?.();
        session.recognition.stop();
    }
}

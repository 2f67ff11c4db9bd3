// Time mask for SxTimePicker: the user types digits (and A/P in 12-hour form) into the text input;
// a complete time is sent to .NET as a 24-hour hour and a minute, an emptied field clears the value.

const masks = new Map();

function pad(n) {
    return String(n).padStart(2, "0");
}

function format(hour, minute, is12h) {
    if (!is12h) {
        return `${pad(hour)}:${pad(minute)}`;
    }
    const period = hour >= 12 ? "PM" : "AM";
    const h = hour % 12 === 0 ? 12 : hour % 12;
    return `${pad(h)}:${pad(minute)} ${period}`;
}

// Reads "930", "09:30", "9:30 pm", "21:30" … into { hour (0-23), minute } or null when incomplete.
function parse(text, is12h) {
    const digits = text.replace(/\D/g, "").slice(0, 4);
    if (digits.length < 3) {
        return null;
    }
    const hourDigits = digits.length === 3 ? digits.slice(0, 1) : digits.slice(0, 2);
    let hour = parseInt(hourDigits, 10);
    const minute = parseInt(digits.slice(hourDigits.length), 10);
    if (is12h) {
        const pm = /p/i.test(text);
        const am = /a/i.test(text);
        if (hour >= 1 && hour <= 12 && (pm || am)) {
            hour = pm ? (hour % 12) + 12 : hour % 12;
        }
    }
    return { hour, minute };
}

export function initializeMask(inputId, config, dotNetRef) {
    destroyMask(inputId);
    const input = document.getElementById(inputId);
    if (!input) {
        return;
    }
    const state = { input, is12h: !!(config && config.is12h), dotNetRef };

    state.onInput = () => {
        const text = input.value;
        if (text.trim() === "") {
            dotNetRef.invokeMethodAsync("HandleMaskSegmentCleared").catch(() => { });
            return;
        }
        const digits = text.replace(/\D/g, "");
        const complete = digits.length >= 4 && (!state.is12h || /[ap]/i.test(text));
        if (complete) {
            const value = parse(text, state.is12h);
            if (value) {
                dotNetRef.invokeMethodAsync("HandleMaskValueChanged", value.hour, value.minute).catch(() => { });
            }
        }
    };
    state.onBlur = () => {
        const value = parse(input.value, state.is12h);
        const run = value
            ? dotNetRef.invokeMethodAsync("HandleMaskValueChanged", value.hour, value.minute)
            : Promise.resolve();
        run.catch(() => { }).finally(() => dotNetRef.invokeMethodAsync("HandleMaskBlur").catch(() => { }));
    };

    input.addEventListener("input", state.onInput);
    input.addEventListener("blur", state.onBlur);
    masks.set(inputId, state);
}

export function setMaskValue(inputId, hour, minute) {
    const state = masks.get(inputId);
    if (state && document.activeElement !== state.input) {
        state.input.value = format(hour, minute, state.is12h);
    }
}

export function clearMask(inputId) {
    const state = masks.get(inputId);
    if (state && document.activeElement !== state.input) {
        state.input.value = "";
    }
}

export function destroyMask(inputId) {
    const state = masks.get(inputId);
    if (state) {
        state.input.removeEventListener("input", state.onInput);
        state.input.removeEventListener("blur", state.onBlur);
        masks.delete(inputId);
    }
}

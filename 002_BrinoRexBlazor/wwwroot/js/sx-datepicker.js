// Date mask for SxDatePicker: digits typed into the text input fill the culture's segments in the
// order given by config.order ("year", "month", "day") with config.separator between them. A complete
// date goes to .NET as (year, month, day); an emptied field clears the value.

const masks = new Map();

const widths = { year: 4, month: 2, day: 2 };

function format(state, year, month, day) {
    const parts = { year: String(year).padStart(4, "0"), month: String(month).padStart(2, "0"), day: String(day).padStart(2, "0") };
    return state.order.map(segment => parts[segment]).join(state.separator);
}

// Splits the typed text into segments: by the separator when the user typed it, else by width.
function read(state, text) {
    const pieces = text.split(/[^0-9]+/).filter(p => p !== "");
    const values = {};
    if (pieces.length >= state.order.length) {
        state.order.forEach((segment, i) => { values[segment] = pieces[i]; });
    } else {
        let digits = text.replace(/\D/g, "");
        for (const segment of state.order) {
            values[segment] = digits.slice(0, widths[segment]);
            digits = digits.slice(widths[segment]);
        }
    }
    const complete = state.order.every(segment => values[segment] && (segment !== "year" || values[segment].length === 4));
    return complete
        ? { year: parseInt(values.year, 10), month: parseInt(values.month, 10), day: parseInt(values.day, 10) }
        : null;
}

export function initializeMask(inputId, config, dotNetRef) {
    destroyMask(inputId);
    const input = document.getElementById(inputId);
    if (!input) {
        return;
    }
    const state = {
        input,
        dotNetRef,
        order: (config && config.order && config.order.length === 3) ? config.order : ["month", "day", "year"],
        separator: (config && config.separator) || "/"
    };
    if (config && config.placeholder && !input.placeholder) {
        input.placeholder = config.placeholder;
    }

    state.onInput = () => {
        if (input.value.trim() === "") {
            dotNetRef.invokeMethodAsync("HandleMaskSegmentCleared").catch(() => { });
            return;
        }
        const date = read(state, input.value);
        if (date) {
            dotNetRef.invokeMethodAsync("HandleMaskValueChanged", date.year, date.month, date.day).catch(() => { });
        }
    };
    state.onBlur = () => dotNetRef.invokeMethodAsync("HandleMaskBlur").catch(() => { });

    input.addEventListener("input", state.onInput);
    input.addEventListener("blur", state.onBlur);
    masks.set(inputId, state);
}

export function setMaskValue(inputId, year, month, day) {
    const state = masks.get(inputId);
    if (state) {
        state.input.value = format(state, year, month, day);
    }
}

export function clearMask(inputId) {
    const state = masks.get(inputId);
    if (state) {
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

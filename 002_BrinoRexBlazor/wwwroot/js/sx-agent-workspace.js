// Agent workspace: reports the workspace's width class to .NET and keeps the transcript pinned to
// its newest entry while the user is reading at the bottom (which also marks the conversation read).

const widthObservers = new WeakMap();
const transcripts = new WeakMap();
const bottomSlack = 48;

export function observeWidth(element, dotNetRef, threshold) {
    if (!element || widthObservers.has(element)) return;
    let narrow = null;
    const report = width => {
        const next = width < threshold;
        if (next === narrow) return;
        narrow = next;
        dotNetRef.invokeMethodAsync('SetNarrow', next);
    };
    const observer = new ResizeObserver(entries => report(entries[0].contentRect.width));
    observer.observe(element);
    widthObservers.set(element, observer);
    report(element.getBoundingClientRect().width);
}

export function disconnectWidth(element) {
    const observer = element && widthObservers.get(element);
    if (!observer) return;
    observer.disconnect();
    widthObservers.delete(element);
}

function atBottom(root) {
    return root.scrollHeight - root.scrollTop - root.clientHeight <= bottomSlack;
}

function markRead(state) {
    if (state.readKey) state.dotNetRef.invokeMethodAsync('MarkActiveConversationRead', state.readKey);
}

export function initTranscriptAutoScroll(root, dotNetRef, readKey) {
    if (!root || transcripts.has(root)) return;
    const state = { dotNetRef, readKey, follow: true };
    state.onScroll = () => {
        state.follow = atBottom(root);
        if (state.follow) markRead(state);
    };
    root.addEventListener('scroll', state.onScroll, { passive: true });
    transcripts.set(root, state);
}

export function syncTranscriptAutoScroll(root, dotNetRef, readKey) {
    const state = root && transcripts.get(root);
    if (!state) return;
    state.dotNetRef = dotNetRef;
    // Another conversation opened: start following it from its newest entry.
    if (state.readKey !== readKey) {
        state.readKey = readKey;
        state.follow = true;
    }
    if (state.follow) {
        root.scrollTop = root.scrollHeight;
        markRead(state);
    }
}

export function disposeTranscriptAutoScroll(root) {
    const state = root && transcripts.get(root);
    if (!state) return;
    root.removeEventListener('scroll', state.onScroll);
    transcripts.delete(root);
}

export function scrollTranscriptTo(root, edge) {
    if (!root) return;
    root.scrollTop = edge === 'top' ? 0 : root.scrollHeight;
}

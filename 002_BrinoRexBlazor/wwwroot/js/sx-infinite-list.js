// SxInfiniteList: tells .NET (HandleScroll) when the sentinel below the items scrolls into view.
const observers = new WeakMap();

export function observe(sentinel, dotNetRef) {
    if (!sentinel || observers.has(sentinel)) return;
    const observer = new IntersectionObserver(entries => {
        if (entries.some(e => e.isIntersecting)) dotNetRef.invokeMethodAsync("HandleScroll", {});
    });
    observer.observe(sentinel);
    observers.set(sentinel, observer);
}

export function unobserve(sentinel) {
    observers.get(sentinel)?.disconnect();
    observers.delete(sentinel);
}

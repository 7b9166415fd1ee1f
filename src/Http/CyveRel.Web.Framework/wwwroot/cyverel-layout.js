// The layout helpers the library pages call: width observers for their grid hosts, the grid's
// column count and the scroll position of a virtualized stage.
window.cyverelLayout = (() => {
    const observers = new Map();
    return {
        observeWidth(selector, dotNetRef, methodName) {
            const element = document.querySelector(selector);
            if (!element) return;
            observers.get(selector)?.disconnect();
            const observer = new ResizeObserver(entries =>
                dotNetRef.invokeMethodAsync(methodName, entries[0].contentRect.width));
            observer.observe(element);
            observers.set(selector, observer);
        },
        unobserveWidth(selector) {
            observers.get(selector)?.disconnect();
            observers.delete(selector);
        },
        // Agrees with the pages' own fallback: one column per 160 px, at least one.
        getGridColumns(selector, maxColumns = 10) {
            const element = document.querySelector(selector);
            const width = element ? element.clientWidth : 0;
            return Math.max(1, Math.min(maxColumns, Math.floor(width / 160)));
        },
        getScrollTop(selector) {
            return document.querySelector(selector)?.scrollTop ?? 0;
        },
        setScrollTop(selector, px) {
            const element = document.querySelector(selector);
            if (element) element.scrollTop = px;
        }
    };
})();

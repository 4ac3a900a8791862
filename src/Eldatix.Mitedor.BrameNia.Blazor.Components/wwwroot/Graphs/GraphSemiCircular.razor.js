// GraphSemiCircular: sizes the ring to the square that fits its container (times scale) and keeps it so on resize.
const observers = new Map();

export function InitiateCircularGraph(id, scale) {
    const container = document.getElementById(id);
    if (!container) {
        return;
    }
    const resize = () => {
        const limiter = document.getElementById(id + "_svgsizelimiter");
        const ring = document.getElementById(id + "_svgcontainer");
        if (!limiter || !ring) {
            return;
        }
        const size = Math.min(container.clientWidth, container.clientHeight || container.clientWidth) * scale;
        ring.style.width = size + "px";
        ring.style.height = size + "px";
        // The open quarter of the ring is at the bottom: the part below it is cut off.
        limiter.style.width = size + "px";
        limiter.style.height = size * 0.86 + "px";
        const wrapper = limiter.parentElement;
        wrapper.style.left = (container.clientWidth - size) / 2 + "px";
        wrapper.style.top = (container.clientHeight - size * 0.86) / 2 + "px";
    };
    const observer = new ResizeObserver(resize);
    observer.observe(container);
    observers.set(id, observer);
    resize();
}

export function DisposeCircularGraphResize(id) {
    observers.get(id)?.disconnect();
    observers.delete(id);
}

// NavMenu: tells the component how many menu items fit into the container, now and whenever its size changes.
export function setupObserver(dotNetRef, methodName, containerId) {
    const container = document.getElementById(containerId);
    if (!container) {
        return;
    }
    let last = -1;
    const update = () => {
        const item = container.querySelector(".eldatix-sidenav-item");
        const itemHeight = (item && item.offsetHeight) || 56;
        const count = Math.max(1, Math.floor(container.clientHeight / itemHeight));
        if (count !== last) {
            last = count;
            dotNetRef.invokeMethodAsync(methodName, count).catch(() => { });
        }
    };
    new ResizeObserver(update).observe(container);
    update();
}

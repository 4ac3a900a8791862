// Functions that the components of Eldatix.Mitedor.BrameNia.Blazor.Components call through IJSRuntime.
// The host page loads this file after blazor.server.js.
(function () {
    const assembly = "Eldatix.Mitedor.BrameNia.Blazor.Components";

    // Script errors go to the application's log (JSLogger). Once the connection is down a call fails as an unhandled
    // rejection, which would come back here: such failures are not sent (they could not be), so no call raises another.
    const log = (method, text) => text.includes("connection is not in the 'Connected' State")
        || DotNet.invokeMethodAsync(assembly, method, text).catch(() => { });
    window.addEventListener("error", e => log("JSLog_Error", String(e.message)));
    window.addEventListener("unhandledrejection", e => log("JSLog_Warning", String(e.reason)));

    // ScrollViewer, Help: size of the browser window.
    window.getWindowDimensions = () => ({ width: window.innerWidth, height: window.innerHeight });

    // Popover, status bar, report menus: calls methodName of dotNetRef once on the next click outside the element with the id
    // (and outside any .neverExit element).
    const clickOutsideHandlers = new Map();
    window.activateclickOutsideTrigger = (dotNetRef, methodName, id) => {
        const key = dotNetRef._id;
        const handler = e => {
            const element = document.getElementById(id);
            if ((element && element.contains(e.target)) || (e.target.closest && e.target.closest(".neverExit"))) {
                return;
            }
            document.removeEventListener("click", handler);
            clickOutsideHandlers.delete(key);
            dotNetRef.invokeMethodAsync(methodName).catch(() => { });
        };
        const previous = clickOutsideHandlers.get(key);
        if (previous) {
            document.removeEventListener("click", previous);
        }
        clickOutsideHandlers.set(key, handler);
        // Armed after the click that opened the element has passed
        setTimeout(() => { if (clickOutsideHandlers.get(key) === handler) document.addEventListener("click", handler); });
    };

    // A component is gone: its pending click-outside handler is dropped.
    window.addDisposedDotNetObject = dotNetRef => {
        const handler = clickOutsideHandlers.get(dotNetRef._id);
        if (handler) {
            document.removeEventListener("click", handler);
            clickOutsideHandlers.delete(dotNetRef._id);
        }
    };

    // Button_Verify: shows its confirmation popover; an .exit button or a click outside hides it.
    window.activateScPopover = id => {
        const popover = document.getElementById(id);
        if (!popover) {
            return;
        }
        const hide = () => {
            popover.classList.add("d-none");
            popover.classList.remove("show");
            document.removeEventListener("click", outside);
        };
        const outside = e => { if (!popover.contains(e.target)) hide(); };
        popover.classList.remove("d-none");
        popover.classList.add("show");
        popover.querySelectorAll(".exit").forEach(button => button.addEventListener("click", hide, { once: true }));
        setTimeout(() => document.addEventListener("click", outside));
    };

    // TooltipWrapper: shows the title of the element beside it (data-bs-placement: top, bottom, left, right) while the pointer is on it.
    window.initTooltip = id => {
        const element = document.getElementById(id);
        if (!element) {
            return;
        }
        let tip = null;
        element.addEventListener("mouseenter", () => {
            const text = element.getAttribute("title") || element.dataset.tooltip;
            if (!text) {
                return;
            }
            element.dataset.tooltip = text;
            element.removeAttribute("title");
            tip = document.createElement("div");
            tip.className = "sc-tooltip";
            tip.textContent = text;
            document.body.appendChild(tip);
            const r = element.getBoundingClientRect(), t = tip.getBoundingClientRect();
            const placement = element.dataset.bsPlacement || "top";
            let left = r.left + (r.width - t.width) / 2, top = r.top - t.height - 6;
            if (placement === "bottom") top = r.bottom + 6;
            if (placement === "left") { left = r.left - t.width - 6; top = r.top + (r.height - t.height) / 2; }
            if (placement === "right") { left = r.right + 6; top = r.top + (r.height - t.height) / 2; }
            tip.style.left = Math.max(0, left + window.scrollX) + "px";
            tip.style.top = Math.max(0, top + window.scrollY) + "px";
        });
        element.addEventListener("mouseleave", () => {
            if (tip) {
                tip.remove();
                tip = null;
            }
            if (element.dataset.tooltip) {
                element.setAttribute("title", element.dataset.tooltip);
            }
        });
    };

    // InfoScrollViewer: the wheel moves its scroll container by one page.
    let fullScroll = null;
    window.FullScrollInitiate = id => {
        window.FullScrollDispose();
        const parent = document.getElementById(id);
        const container = parent && parent.querySelector(".scroll-container");
        if (!container) {
            return;
        }
        const onWheel = e => {
            e.preventDefault();
            container.scrollBy({ top: Math.sign(e.deltaY) * container.clientHeight, behavior: "smooth" });
        };
        container.scrollTop = 0;
        container.addEventListener("wheel", onWheel, { passive: false });
        fullScroll = { container, onWheel };
    };
    window.FullScrollDispose = () => {
        if (fullScroll) {
            fullScroll.container.removeEventListener("wheel", fullScroll.onWheel);
            fullScroll = null;
        }
    };
})();

// Functions that the app's pages and layout call through IJSRuntime (the component library's are in its components.js).
(function () {
    // MainLayout: every click of the page goes to its HandleGeneralClick.
    window.activateClickTracker = dotNetRef => {
        document.addEventListener("click", e => dotNetRef.invokeMethodAsync("HandleGeneralClick", location.href,
            window.innerWidth, window.innerHeight, e.clientX, e.clientY).catch(() => { }));
    };

    // MyInputText, BackButton
    window.blazorFocus = element => element?.focus();
    window.goBack = () => history.back();

    // BrowserExportFileProvider: a download of each of several files (a navigation per file would replace the one before).
    window.downloadFile = uri => Object.assign(document.createElement("a"), { href: uri, download: "" }).click();

    // HistoryGraph: a line graph on a canvas of the data sets that the page appends (timestamps in milliseconds),
    // each scaled between its minimum and maximum, showing the last historySeconds, redrawn at most every frameTime ms.
    const graphs = new Map();
    const draw = graph => {
        const canvas = document.getElementById(graph.id);
        if (!canvas) return;
        const width = canvas.width = canvas.clientWidth || 600, height = canvas.height = canvas.clientHeight || 200;
        const context = canvas.getContext("2d");
        context.clearRect(0, 0, width, height);
        const last = Math.max(0, ...graph.sets.map(set => set.times.length ? set.times[set.times.length - 1] : 0));
        const first = last - graph.historySeconds * 1000;
        for (const set of graph.sets) {
            context.strokeStyle = getComputedStyle(document.documentElement).getPropertyValue(set.color).trim() || set.color;
            context.beginPath();
            set.times.forEach((time, i) => {
                const x = (time - first) / (last - first || 1) * width;
                const y = height - (set.values[i] - set.minimum) / (set.maximum - set.minimum || 1) * height;
                i ? context.lineTo(x, y) : context.moveTo(x, y);
            });
            context.stroke();
        }
    };
    window.RealtimeLineGraph_Initiate = (id, historySeconds, frameTime) =>
        graphs.set(id, { id, historySeconds, frameTime, sets: [], lastDraw: 0 });
    window.RealtimeLineGraph_AddChartDataSet = (id, label, color, minimum, maximum) => {
        const graph = graphs.get(id);
        return graph ? graph.sets.push({ label, color, minimum, maximum, times: [], values: [] }) - 1 : -1;
    };
    window.RealtimeLineGraph_Append = (id, setIndex, times, values) => {
        const graph = graphs.get(id), set = graph?.sets[setIndex];
        if (!set) return;
        set.times.push(...times);
        set.values.push(...values);
        const first = set.times[set.times.length - 1] - graph.historySeconds * 1000;
        while (set.times.length && set.times[0] < first) { set.times.shift(); set.values.shift(); }
        const now = performance.now();
        if (now - graph.lastDraw >= graph.frameTime) { graph.lastDraw = now; requestAnimationFrame(() => draw(graph)); }
    };
    window.RealtimeLineGraph_StartToDraw = id => { const graph = graphs.get(id); if (graph) draw(graph); };
    window.RealtimeLineGraph_Dispose = id => graphs.delete(id);

    // ToolStatusCheckerPage_Measure: methodName is called whenever the element with the id elementId changes size, and
    // reads the larger of the element's width and height (-1 without an element).
    window.observeContainerSize = (dotNetRef, methodName, elementId) => {
        const element = document.getElementById(elementId);
        if (element) new ResizeObserver(() => dotNetRef.invokeMethodAsync(methodName).catch(() => { })).observe(element);
    };
    window.getElementsWidestEdgeSizeByElementRef = element =>
        element ? Math.round(Math.max(element.clientWidth, element.clientHeight)) : -1;
})();

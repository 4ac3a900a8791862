// GraphLineUnstructured: a rolling line of the values added with AddDatapoint, zones (zoneStart/zoneEnd) shaded behind it.
const svgNs = "http://www.w3.org/2000/svg";
const graphs = {};
const maxPoints = 500;

export function initiate(title, elementId, r, g, b) {
    graphs[title] = { elementId, color: `rgb(${r},${g},${b})`, values: [], zones: [] };
    draw(title);
}

export function AddDatapoint(title, value) {
    const graph = graphs[title];
    if (!graph) return;
    graph.values.push(value);
    if (graph.values.length > maxPoints) {
        graph.values.shift();
        graph.zones.forEach(z => { z.start--; if (z.end !== null) z.end--; });
        graph.zones = graph.zones.filter(z => z.end === null || z.end >= 0);
    }
    draw(title);
}

export function zoneStart(title, type, id) {
    graphs[title]?.zones.push({ id, type, start: graphs[title].values.length, end: null });
}

export function zoneEnd(title, id) {
    const zone = graphs[title]?.zones.find(z => z.id === id);
    if (zone) zone.end = graphs[title].values.length;
}

function draw(title) {
    const graph = graphs[title];
    const host = document.getElementById(graph.elementId);
    if (!host) return;
    const width = host.clientWidth || 400, height = host.clientHeight || 150;
    const values = graph.values;
    const lo = Math.min(0, ...values), hi = Math.max(1, ...values);
    const x = i => i / (maxPoints - 1) * width;
    const y = v => height - (v - lo) / (hi - lo) * height;
    const svg = document.createElementNS(svgNs, "svg");
    svg.setAttribute("width", width);
    svg.setAttribute("height", height);
    graph.zones.forEach(z => {
        const rect = document.createElementNS(svgNs, "rect");
        const start = Math.max(0, z.start), end = z.end ?? values.length;
        rect.setAttribute("x", x(start));
        rect.setAttribute("width", Math.max(1, x(end) - x(start)));
        rect.setAttribute("height", height);
        rect.setAttribute("class", `zone ${z.type}`);
        rect.setAttribute("fill", "rgba(255,255,255,0.1)");
        svg.appendChild(rect);
    });
    const line = document.createElementNS(svgNs, "polyline");
    line.setAttribute("points", values.map((v, i) => `${x(i)},${y(v)}`).join(" "));
    line.setAttribute("fill", "none");
    line.setAttribute("stroke", graph.color);
    svg.appendChild(line);
    host.replaceChildren(svg);
}

// Compare graph of ReportCompareViewer: one SVG lane per data type, one line per data model on a shared time base.
const svgNs = "http://www.w3.org/2000/svg";
const ids = {};
const names = {}, units = {}, colors = {}, limits = {}, series = {}, inCut = {};
let times = [];
let selected = new Set(), highlighted = new Set(), removed = new Set(), outliers = new Set();
let drawing = false;

export const DotNetManager = { set: () => { } };
export const GraphIDManager = { setId: (name, id) => { ids[name] = id; } };
export const Length = { set: unit => { ids.length = unit; } };
export const Temperature = { set: unit => { ids.temperature = unit; } };
export const ToggleManager = { initialize: () => { } };
export const Dictionary = { set: () => { } };
export const ConfigManager = { initialize: () => { } };
export const TimeManager = { set: timeStamps => { times = timeStamps; } };
export const NameManager = { set: (dataTypeId, name) => { names[dataTypeId] = name; } };
export const UnitManager = { set: (dataTypeId, unit) => { units[dataTypeId] = unit; } };
export const ColorManager = { set: (dataTypeId, color) => { colors[dataTypeId] = color; } };
export const yLimit = { set: (dataTypeId, min, max) => { limits[dataTypeId] = [min, max]; } };
export const InCutManager = { set: (dataModelId, ms) => { inCut[dataModelId] = +ms; } };
export const TimeSeriesManager = {
    set: (dataTypeId, dataModelId, values) => { (series[dataTypeId] ??= {})[dataModelId] = values; redraw(); }
};
export const ActiveStates = {
    select: (...idList) => { selected = new Set(idList.flat()); redraw(); },
    highlight: id => { highlighted.add(id); redraw(); },
    unhighlight: id => { highlighted.delete(id); redraw(); },
    removeDataModel: idList => { idList.forEach(id => removed.add(id)); redraw(); },
    addDataModel: idList => { idList.forEach(id => removed.delete(id)); redraw(); }
};
export const OutlierManager = { set: idList => { outliers = new Set(idList); redraw(); } };
export const Canvas = { resetZoom: () => redraw() };

export function startDrawing() { drawing = true; redraw(); }

export function exit() {
    drawing = false;
    document.getElementById(`${ids.guid}_${ids.graph}`)?.replaceChildren();
}

function el(name, attrs, parent) {
    const e = document.createElementNS(svgNs, name);
    for (const [k, v] of Object.entries(attrs)) e.setAttribute(k, v);
    parent.appendChild(e);
    return e;
}

function redraw() {
    const host = document.getElementById(`${ids.guid}_${ids.graph}`);
    if (!drawing || !host) return;
    host.replaceChildren();
    const width = host.clientWidth || 800, height = 160;
    const x = i => i / Math.max(1, times.length - 1) * width;
    for (const [dataTypeId, models] of Object.entries(series)) {
        const [lo, hi] = limits[dataTypeId] ?? [0, 1];
        const y = v => height - 10 - (v - lo) / Math.max(1e-9, hi - lo) * (height - 20);
        const c = colors[dataTypeId] ?? { R: 255, G: 255, B: 255 };
        const svg = el("svg", { width, height }, host);
        el("text", { x: 4, y: 14, fill: `rgb(${c.R},${c.G},${c.B})`, "font-size": 12 }, svg).textContent = `${names[dataTypeId] ?? dataTypeId} (${units[dataTypeId] ?? ""})`;
        for (const [modelId, values] of Object.entries(models)) {
            if (removed.has(modelId)) continue;
            const strong = selected.has(modelId) || highlighted.has(modelId);
            el("polyline", {
                points: values.map((v, i) => `${x(i)},${y(v)}`).join(" "), fill: "none",
                stroke: `rgb(${c.R},${c.G},${c.B})`, "stroke-width": strong ? 3 : 1, opacity: strong || selected.size === 0 ? 1 : 0.35,
                "stroke-dasharray": outliers.has(modelId) ? "4 3" : "none"
            }, svg);
        }
    }
}

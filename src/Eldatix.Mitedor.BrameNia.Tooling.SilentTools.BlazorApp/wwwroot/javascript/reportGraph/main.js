// Report graph of ReportViewer: one SVG subplot per active data series, points of interest as vertical lines.
// Double click on a subplot adds a point of interest there (AddPOI), click on a marker opens it (OnPointOfInterestClicked).
const svgNs = "http://www.w3.org/2000/svg";
let dotNet = null;
const ids = {};
let meta = null;
let series = [];
let pois = [];
let zoom = 1;
const active = {};
const toggles = { autoScale: false, scaleIndividually: false, autoScaleToActiveArea: false, showReference: false };
let view = null; // [startMs, endMs] shown

export const DotNetManager = { set: ref => { dotNet = ref; } };
export const GraphIDManager = { setId: (name, id) => { ids[name] = id; } };
export const Length = { set: unit => { ids.length = unit; } };
export const Temperature = { set: unit => { ids.temperature = unit; } };
export const Subplot = { set: n => { zoom = n; draw(); } };

export const ToggleManager = {
    initialize: (autoScale, scaleIndividually, autoScaleToActiveArea, showReference) =>
        Object.assign(toggles, { autoScale, scaleIndividually, autoScaleToActiveArea, showReference }),
    toggle: name => { toggles[name] = !toggles[name]; draw(); return toggles[name]; }
};

export const ActiveStates = {
    toggle: key => { active[key] = active[key] === false; draw(); return active[key]; }
};

export const TimeManager = {
    getViewPortTimeSpan: () => { const [s, e] = view ?? fullSpan(); return [Math.round(s), Math.round(e)]; }
};

export const PoiManager = {
    add: (dataTypeId, id, timestamp, name, description) => { pois.push({ dataTypeId, id, timestamp, name, description }); draw(); },
    remove: (dataTypeId, id) => { pois = pois.filter(p => p.id !== id); draw(); },
    highlight: id => setPoiClass(id, true),
    unhighlight: id => setPoiClass(id, false)
};

async function readStream(streamRef) {
    return JSON.parse(new TextDecoder().decode(await streamRef.arrayBuffer()));
}

export async function beginIncrementalFromStream(metaRef) {
    meta = await readStream(metaRef);
    series = [];
    pois = meta.pointsOfInterest ? JSON.parse(meta.pointsOfInterest) : [];
    zoom = meta.zoomFactor || 1;
}

export async function pushDataSeriesFromStream(seriesRef) {
    series.push(await readStream(seriesRef));
}

export function finalizeIncrementalInitialization() {
    view = null;
    draw();
    return true;
}

export function exit() {
    const host = document.getElementById(ids.global);
    if (host) host.replaceChildren();
    dotNet = null;
}

function fullSpan() {
    const times = series.flatMap(s => s.dataPoints.map(p => p.time));
    return times.length ? [Math.min(...times), Math.max(...times)] : [0, 1];
}

function setPoiClass(id, on) {
    document.querySelectorAll(`[data-poi="${id}"]`).forEach(el => el.setAttribute("stroke-width", on ? 3 : 1));
}

function el(name, attrs, parent) {
    const e = document.createElementNS(svgNs, name);
    for (const [k, v] of Object.entries(attrs)) e.setAttribute(k, v);
    parent?.appendChild(e);
    return e;
}

function draw() {
    const host = document.getElementById(ids.global);
    if (!host) return;
    host.replaceChildren();
    const shown = series.filter(s => active[s.dataTypeId] !== false);
    const [t0, t1] = view ?? fullSpan();
    const width = host.clientWidth || 800, rowHeight = 160;
    const x = t => (t - t0) / Math.max(1, t1 - t0) * width;
    const values = shown.flatMap(s => s.dataPoints.map(p => p.value));
    const shared = [Math.min(...values), Math.max(...values)];

    shown.forEach(s => {
        const points = s.dataPoints.filter(p => p.time >= t0 && p.time <= t1);
        const own = points.length ? [Math.min(...points.map(p => p.value)), Math.max(...points.map(p => p.value))] : shared;
        const [lo, hi] = toggles.scaleIndividually ? own : shared;
        const y = v => rowHeight - 10 - (v - lo) / Math.max(1e-9, hi - lo) * (rowHeight - 20);
        const color = `rgba(${s.color.r},${s.color.g},${s.color.b},${s.color.a || 1})`;
        const svg = el("svg", { width, height: rowHeight, "data-series": s.dataTypeId }, host);
        el("text", { x: 4, y: 14, fill: color, "font-size": 12 }, svg).textContent = `${s.name} (${s.unitType})`;
        if (toggles.showReference && s.referenceData?.length) {
            const band = s.referenceData.map(r => `${x(r.time)},${y(r.upperBound)}`)
                .concat(s.referenceData.slice().reverse().map(r => `${x(r.time)},${y(r.lowerBound)}`));
            el("polygon", { points: band.join(" "), fill: color, opacity: 0.15 }, svg);
        }
        el("polyline", { points: points.map(p => `${x(p.time)},${y(p.value)}`).join(" "), fill: "none", stroke: color }, svg);
        pois.filter(p => !p.dataTypeId || s.dataTypeId.startsWith(p.dataTypeId)).forEach(p => {
            const line = el("line", { x1: x(+p.timestamp), x2: x(+p.timestamp), y1: 0, y2: rowHeight, stroke: "white", "stroke-width": 1, "data-poi": p.id, style: "cursor:pointer" }, svg);
            line.addEventListener("click", () => dotNet?.invokeMethodAsync("OnPointOfInterestClicked", p.id));
        });
        svg.addEventListener("dblclick", e => {
            const t = t0 + e.offsetX / width * (t1 - t0);
            dotNet?.invokeMethodAsync("AddPOI", Math.round(t), s.dataTypeId.substring(0, 36));
        });
    });
}

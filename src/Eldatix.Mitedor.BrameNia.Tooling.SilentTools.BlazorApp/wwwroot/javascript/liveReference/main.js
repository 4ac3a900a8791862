// Live reference graph of LiveReference: one row per data series on the page's canvas, the live values of the last
// minute, and while tracking the reference mean with its band (mean ± stdScale · std) laid from the tracking start.
// The wheel scrolls back in time (OnLiveStateChanged(false)); goLive follows the newest values again.
const windowSeconds = 60;
const ids = {};
const names = {}, units = {}, limits = {}, colors = {};
const history = {};
const references = {};
const settings = {};
let dotNet = null;
let tracking = { active: false, start: 0 };
let live = true;
let viewEnd = 0;
let pending = false;

export const GraphIDManager = {
    setCanvasId: id => { ids.canvas = id; listen(); },
    setHudCanvasId: id => { ids.hud = id; }
};

export const UIState = {
    initializeFromSettings: s => { Object.assign(settings, s); draw(); },
    updateSettings: s => { Object.assign(settings, s); draw(); },
    set: (name, value) => { settings[name] = value; draw(); }
};

export const Dictionary = { set: (id, name) => { names[id] = name; } };
export const UnitManager = { set: (id, unit) => { units[id] = unit; } };
export const yLimit = { set: (id, min, max) => { limits[id] = [min, max]; } };
export const ColorManager = { set: (id, [r, g, b, a]) => { colors[id] = `rgba(${r},${g},${b},${a ?? 1})`; } };
export const Canvas = { draw: () => draw() };

export const HistoryDataManager = {
    set: (id, t, v, mean, std, z) => { history[id] = { t: [...t], v: [...v], mean: [...mean], std: [...std], z: [...z] }; draw(); },
    append: (id, t, v, mean, std, z) => {
        const h = history[id] ??= { t: [], v: [], mean: [], std: [], z: [] };
        h.t.push(t); h.v.push(v); h.mean.push(mean); h.std.push(std); h.z.push(z);
        while (h.t.length && h.t[0] < t - 7200) Object.values(h).forEach(a => a.shift());
        draw();
    },
    reset: () => { Object.keys(history).forEach(k => delete history[k]); draw(); }
};

export const ReferenceDataManager = {
    set: (id, t, mean, std, firstInCut) => { references[id] = { t, mean, std, firstInCut }; draw(); },
    reset: () => { Object.keys(references).forEach(k => delete references[k]); draw(); }
};

export const TimeManager = {
    startTracking: start => { tracking = { active: true, start }; draw(); },
    stopTracking: () => { tracking = { active: false, start: 0 }; draw(); },
    syncTrackingState: async () => {
        if (!dotNet) return;
        const active = await dotNet.invokeMethodAsync("GetIsTracking");
        tracking = { active, start: active ? await dotNet.invokeMethodAsync("GetTrackingStartTime") : 0 };
        draw();
    },
    goLive: () => setLive(true),
    reset: () => { tracking = { active: false, start: 0 }; setLive(true); }
};

export function registerCallbacks(ref) {
    dotNet = ref;
}

export function exit() {
    const canvas = document.getElementById(ids.canvas);
    canvas?.removeEventListener("wheel", onWheel);
    dotNet = null;
}

function listen() {
    const canvas = document.getElementById(ids.canvas);
    canvas?.removeEventListener("wheel", onWheel);
    canvas?.addEventListener("wheel", onWheel, { passive: false });
}

function onWheel(e) {
    e.preventDefault();
    const end = live ? newest() : viewEnd;
    viewEnd = Math.min(newest(), end + e.deltaY / 100 * windowSeconds / 10);
    setLive(viewEnd >= newest());
}

function setLive(value) {
    if (live !== value) dotNet?.invokeMethodAsync("OnLiveStateChanged", value).catch(() => { });
    live = value;
    draw();
}

function newest() {
    return Math.max(0, ...Object.values(history).map(h => h.t[h.t.length - 1] ?? 0));
}

function draw() {
    if (pending) return;
    pending = true;
    requestAnimationFrame(() => { pending = false; render(); });
}

function fit(canvas) {
    canvas.width = canvas.clientWidth || 800;
    canvas.height = canvas.clientHeight || 400;
    const context = canvas.getContext("2d");
    context.clearRect(0, 0, canvas.width, canvas.height);
    return context;
}

function render() {
    const canvas = document.getElementById(ids.canvas), hud = document.getElementById(ids.hud);
    if (!canvas) return;
    const context = fit(canvas), hudContext = hud ? fit(hud) : context;
    const rows = Object.keys(names);
    if (!rows.length) return;
    const t1 = live ? newest() : viewEnd, t0 = t1 - windowSeconds;
    const width = canvas.width, rowHeight = canvas.height / rows.length;
    const x = t => (t - t0) / windowSeconds * width;
    const stdScale = settings.stdScale ?? 2;

    rows.forEach((id, row) => {
        const h = history[id] ?? { t: [], v: [] };
        const shown = h.t.map((t, i) => i).filter(i => h.t[i] >= t0 && h.t[i] <= t1);
        const reference = tracking.active ? references[id] : null;
        const band = reference ? reference.t.map((t, i) => [tracking.start + t, reference.mean[i], reference.std[i] * stdScale])
            .filter(([t]) => t >= t0 && t <= t1) : [];
        let [lo, hi] = limits[id] ?? [0, 1];
        if (settings.autoScale) {
            const values = shown.map(i => h.v[i]).concat(band.flatMap(([, m, s]) => [m - s, m + s]));
            if (values.length) [lo, hi] = [Math.min(...values), Math.max(...values)];
        }
        const top = row * rowHeight;
        const y = v => top + rowHeight - 4 - (v - lo) / Math.max(1e-9, hi - lo) * (rowHeight - 24);
        const color = colors[id] ?? "gray";

        if (band.length) {
            context.fillStyle = color;
            context.globalAlpha = 0.15;
            context.beginPath();
            band.forEach(([t, m, s], i) => i ? context.lineTo(x(t), y(m + s)) : context.moveTo(x(t), y(m + s)));
            band.slice().reverse().forEach(([t, m, s]) => context.lineTo(x(t), y(m - s)));
            context.fill();
            context.globalAlpha = 0.6;
            context.strokeStyle = color;
            context.setLineDash([4, 4]);
            context.beginPath();
            band.forEach(([t, m], i) => i ? context.lineTo(x(t), y(m)) : context.moveTo(x(t), y(m)));
            context.stroke();
            context.setLineDash([]);
            context.globalAlpha = 1;
        }

        context.strokeStyle = color;
        context.lineWidth = settings.lineWidth ?? 2;
        context.beginPath();
        shown.forEach((i, n) => n ? context.lineTo(x(h.t[i]), y(h.v[i])) : context.moveTo(x(h.t[i]), y(h.v[i])));
        context.stroke();
        if (settings.visualMode) {
            context.fillStyle = "red";
            shown.filter(i => h.z?.[i] != null && Math.abs(h.z[i]) > stdScale).forEach(i => context.fillRect(x(h.t[i]) - 2, y(h.v[i]) - 2, 4, 4));
        }

        const last = shown.length ? h.v[shown[shown.length - 1]] : null;
        hudContext.fillStyle = color;
        hudContext.font = "12px sans-serif";
        hudContext.fillText(`${names[id]}${last == null ? "" : ": " + last.toFixed(2)} (${units[id] ?? ""})`, 4, top + 14);
    });

    if (tracking.active && tracking.start >= t0) {
        hudContext.strokeStyle = "white";
        hudContext.beginPath();
        hudContext.moveTo(x(tracking.start), 0);
        hudContext.lineTo(x(tracking.start), canvas.height);
        hudContext.stroke();
    }
}

// VibrationLive: the FFT buckets as a filled area over frequency on a canvas, the held peak as a line while hold peak
// is on. The x axis is the buckets' frequencies (the bucket number when none are given) under the scale
// Linear / Logarithmic / Power and its factor; the y axis reaches at least the minimum Y domain value.
const graphs = {};
// What the component sets once and keeps across DisposeFFT and initiate (its reset when accelerance is toggled).
const kept = {};
const keptOf = graphName => kept[graphName] ??= { minYDomain: 0, holdPeak: true };

export function initiate(graphName, elementId, r, g, b, frequencies, isDisplacement, margin, scaleName, scaleFactor) {
    graphs[graphName] = {
        elementId, color: `rgb(${r},${g},${b})`, frequencies, title: isDisplacement ? "Displacement" : "Accelerance",
        margin, scaleName, scaleFactor, kept: keptOf(graphName), values: [], peak: []
    };
    draw(graphs[graphName]);
}

export function UpdateMinYGraphDomainValue(graphName, value) {
    keptOf(graphName).minYDomain = value;
    if (graphs[graphName]) draw(graphs[graphName]);
}

export function UpdateFFT(graphName, values) {
    const graph = graphs[graphName];
    if (!graph) return;
    graph.values = values;
    graph.peak = graph.kept.holdPeak ? values.map((v, i) => Math.max(v, graph.peak[i] ?? v)) : [];
    draw(graph);
}

export function ToggleHoldPeak(graphName, holdPeak) {
    keptOf(graphName).holdPeak = holdPeak;
    if (!graphs[graphName]) return;
    graphs[graphName].peak = [];
    draw(graphs[graphName]);
}

export function UpdateGraphScale(graphName, scaleName, scaleFactor) {
    if (!graphs[graphName]) return;
    Object.assign(graphs[graphName], { scaleName, scaleFactor });
    draw(graphs[graphName]);
}

export function DisposeFFT(graphName) {
    document.getElementById(graphs[graphName]?.elementId)?.replaceChildren();
    delete graphs[graphName];
}

// The graph's canvas, sized to its element (null while the element is not on the page).
export function canvasOf(graph) {
    const host = document.getElementById(graph.elementId);
    if (!host) return null;
    let canvas = host.querySelector("canvas");
    if (!canvas) {
        canvas = document.createElement("canvas");
        canvas.style.display = "block";
        host.replaceChildren(canvas);
    }
    const width = host.clientWidth || 400, height = host.clientHeight || 200;
    if (canvas.width !== width || canvas.height !== height) {
        canvas.width = width;
        canvas.height = height;
    }
    return canvas;
}

// Where bucket i lies across the width, 0 to 1, and back: the scales spread the low frequencies.
function frequencyOf(graph, i) {
    return graph.frequencies?.[i] ?? i;
}

function scaled(graph, t) {
    const factor = Math.max(1, graph.scaleFactor || 1);
    if (graph.scaleName === "Logarithmic") return Math.log1p(t * 10 ** factor) / Math.log1p(10 ** factor);
    if (graph.scaleName === "Power") return t ** (1 / factor);
    return t;
}

function unscaled(graph, s) {
    const factor = Math.max(1, graph.scaleFactor || 1);
    if (graph.scaleName === "Logarithmic") return Math.expm1(s * Math.log1p(10 ** factor)) / 10 ** factor;
    if (graph.scaleName === "Power") return s ** factor;
    return s;
}

// The x position of each of count buckets and the frequency axis under the plot (left, top, width, height).
export function frequencyAxis(graph, context, count, left, top, width, height) {
    const lowest = frequencyOf(graph, 0), highest = Math.max(frequencyOf(graph, count - 1), lowest + 1e-9);
    const positions = Array.from({ length: count }, (_, i) =>
        left + scaled(graph, (frequencyOf(graph, i) - lowest) / (highest - lowest)) * width);
    context.fillStyle = "#9a9a9a";
    context.textAlign = "center";
    context.textBaseline = "top";
    for (let k = 0; k <= 5 && count > 1; k++) {
        const frequency = lowest + unscaled(graph, k / 5) * (highest - lowest);
        context.fillText(`${Math.round(frequency)}${graph.frequencies ? " Hz" : ""}`, left + k / 5 * width, top + height + 4);
    }
    return positions;
}

function draw(graph) {
    const canvas = canvasOf(graph);
    if (!canvas) return;
    const context = canvas.getContext("2d");
    const margin = graph.margin, width = canvas.width - 2 * margin, height = canvas.height - 2 * margin;
    context.clearRect(0, 0, canvas.width, canvas.height);
    context.font = "11px sans-serif";
    const values = graph.values, peak = graph.peak;
    const top = Math.max(graph.kept.minYDomain, ...values, ...peak) || 1;
    const x = frequencyAxis(graph, context, values.length, margin, margin, width, height);
    const y = v => margin + height - Math.max(0, v) / top * height;
    context.textAlign = "right";
    context.textBaseline = "middle";
    [0, top / 2, top].forEach(v => context.fillText(v.toPrecision(3), margin - 2, y(v)));
    context.textAlign = "left";
    context.fillText(graph.title, margin + 4, margin + 8);
    context.strokeStyle = "#555";
    context.strokeRect(margin, margin, width, height);
    if (values.length < 2) return;
    context.beginPath();
    context.moveTo(x[0], y(0));
    values.forEach((v, i) => context.lineTo(x[i], y(v)));
    context.lineTo(x[values.length - 1], y(0));
    context.closePath();
    context.globalAlpha = 0.5;
    context.fillStyle = graph.color;
    context.fill();
    context.globalAlpha = 1;
    context.strokeStyle = graph.color;
    context.stroke();
    if (peak.length === values.length) {
        context.beginPath();
        peak.forEach((v, i) => context.lineTo(x[i], y(v)));
        context.strokeStyle = "#e0e0e0";
        context.stroke();
    }
}

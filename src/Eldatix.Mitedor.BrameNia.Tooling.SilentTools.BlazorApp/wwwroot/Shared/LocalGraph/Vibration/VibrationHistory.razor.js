// VibrationHistory: the FFT buckets over time on a canvas, the newest row on top, each bucket's value as the strength
// of the graph's colour up to the maximum colour domain value (UpdateMinYGraphDomainValue); while hold peak is on,
// each row shows the buckets' peaks. The frequency axis and its scales are VibrationLive's.
import { canvasOf, frequencyAxis } from './VibrationLive.razor.js';

const graphs = {};
// What the component sets once and keeps across DisposeFFT and initiate (its reset when accelerance is toggled).
const kept = {};
const keptOf = graphName => kept[graphName] ??= { maxColorDomain: 0, holdPeak: false };
const rowHeight = 2;

export function initiate(graphName, elementId, r, g, b, frequencies, isDisplacement, margin, scaleName, scaleFactor) {
    graphs[graphName] = {
        elementId, rgb: `${r},${g},${b}`, frequencies, title: isDisplacement ? "Displacement" : "Accelerance",
        margin, scaleName, scaleFactor, kept: keptOf(graphName), peak: [], rows: document.createElement("canvas")
    };
    draw(graphs[graphName], []);
}

export function UpdateMinYGraphDomainValue(graphName, value) {
    keptOf(graphName).maxColorDomain = value;
}

export function UpdateFFT(graphName, values) {
    const graph = graphs[graphName];
    if (!graph) return;
    graph.peak = graph.kept.holdPeak ? values.map((v, i) => Math.max(v, graph.peak[i] ?? v)) : [];
    draw(graph, graph.kept.holdPeak ? graph.peak : values);
}

export function ToggleHoldPeak(graphName, holdPeak) {
    keptOf(graphName).holdPeak = holdPeak;
    if (graphs[graphName]) graphs[graphName].peak = [];
}

export function UpdateGraphScale(graphName, scaleName, scaleFactor) {
    if (!graphs[graphName]) return;
    Object.assign(graphs[graphName], { scaleName, scaleFactor });
    graphs[graphName].rows.width = 0;
}

export function DisposeFFT(graphName) {
    document.getElementById(graphs[graphName]?.elementId)?.replaceChildren();
    delete graphs[graphName];
}

function draw(graph, values) {
    const canvas = canvasOf(graph);
    if (!canvas) return;
    const context = canvas.getContext("2d");
    const margin = graph.margin, width = canvas.width - 2 * margin, height = canvas.height - 2 * margin;
    if (width < 1 || height <= rowHeight) return;
    context.clearRect(0, 0, canvas.width, canvas.height);
    context.font = "11px sans-serif";
    const x = frequencyAxis(graph, context, values.length, margin, margin, width, height);
    const rows = graph.rows;
    if (rows.width !== width || rows.height !== height) {
        rows.width = width;
        rows.height = height;
    }
    const rowsContext = rows.getContext("2d");
    rowsContext.globalCompositeOperation = "copy";
    rowsContext.drawImage(rows, 0, 0, width, height - rowHeight, 0, rowHeight, width, height - rowHeight);
    rowsContext.globalCompositeOperation = "source-over";
    const top = graph.kept.maxColorDomain || Math.max(...values) || 1;
    values.forEach((v, i) => {
        rowsContext.fillStyle = `rgba(${graph.rgb},${Math.min(1, Math.max(0, v / top))})`;
        rowsContext.fillRect(x[i] - margin, 0, Math.max(1, (x[i + 1] ?? x[i] + 1) - x[i]), rowHeight);
    });
    context.drawImage(rows, margin, margin);
    context.textAlign = "left";
    context.textBaseline = "middle";
    context.fillText(`${graph.title}, newest on top`, margin + 4, margin + 8);
    context.strokeStyle = "#555";
    context.strokeRect(margin, margin, width, height);
}

// LiveDataJSHandler: the live data streams of the current tool, each drawn as a line in the element that shows it.
const streams = new Map();

function draw(stream) {
    const area = stream.targetId && document.getElementById(stream.targetId);
    if (!area) return;
    let canvas = area.querySelector("canvas");
    if (!canvas) { canvas = document.createElement("canvas"); canvas.style.width = "100%"; canvas.style.height = "100%"; area.appendChild(canvas); }
    const width = canvas.width = canvas.clientWidth || 600, height = canvas.height = canvas.clientHeight || 150;
    const context = canvas.getContext("2d");
    context.clearRect(0, 0, width, height);
    if (stream.points.length < 2) return;
    const first = stream.points[0][0], last = stream.points[stream.points.length - 1][0];
    const minimum = Math.min(...stream.points.map(p => p[1])), maximum = Math.max(...stream.points.map(p => p[1]));
    context.strokeStyle = stream.color;
    context.beginPath();
    stream.points.forEach(([time, value], i) => {
        const x = (time - first) / (last - first || 1) * width, y = height - (value - minimum) / (maximum - minimum || 1) * height;
        i ? context.lineTo(x, y) : context.moveTo(x, y);
    });
    context.stroke();
}

export function initiateNewDataStream(name, startTime, r, g, b) {
    streams.set(name, { startTime, color: `rgb(${r}, ${g}, ${b})`, points: [], targetId: streams.get(name)?.targetId });
}

export function initiateGraph(areaGraphId, name) {
    const stream = streams.get(name);
    if (stream) { stream.targetId = areaGraphId; draw(stream); }
}

export function AddDataPoint(name, time, value) {
    const stream = streams.get(name);
    if (!stream) return;
    stream.points.push([time, value]);
    if (stream.points.length > 3000) stream.points.shift();
    if (!stream.pending) { stream.pending = true; requestAnimationFrame(() => { stream.pending = false; draw(stream); }); }
}

export function disposeDataStreams() {
    streams.clear();
}

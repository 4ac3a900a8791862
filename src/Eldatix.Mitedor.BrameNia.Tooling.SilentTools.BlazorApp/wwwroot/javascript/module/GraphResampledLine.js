// GraphResampledLine: draws every data series of a ResampledLineData as an SVG line into the element outputId.
const svgNs = "http://www.w3.org/2000/svg";
const graphs = {};

export function getStarted(guid, json, outputId, isVerbose, isXTime, axisTicks) {
    const data = JSON.parse(json);
    const host = document.getElementById(outputId);
    if (!host) return;
    graphs[guid] = host;
    host.replaceChildren();
    const points = data.Dataset ?? [];
    const width = host.clientWidth || 400, height = host.clientHeight || 200;
    const values = points.flatMap(p => p.Data).filter(v => v !== null);
    const lo = Math.min(...values), hi = Math.max(...values);
    const t0 = points.length ? points[0].Time : 0, t1 = points.length ? points[points.length - 1].Time : 1;
    const x = t => (t - t0) / Math.max(1, t1 - t0) * width;
    const y = v => height - (v - lo) / Math.max(1e-9, hi - lo) * height;
    const svg = document.createElementNS(svgNs, "svg");
    svg.setAttribute("width", width);
    svg.setAttribute("height", height);
    (data.Metadata ?? []).forEach((meta, i) => {
        const line = document.createElementNS(svgNs, "polyline");
        line.setAttribute("points", points.filter(p => p.Data[i] !== null).map(p => `${x(p.Time)},${y(p.Data[i])}`).join(" "));
        line.setAttribute("fill", "none");
        line.setAttribute("stroke", `rgb(${meta.Color.R},${meta.Color.G},${meta.Color.B})`);
        svg.appendChild(line);
    });
    if (isVerbose) {
        svg.addEventListener("mousemove", e => {
            const output = document.getElementById(`ouputArea_${guid}`);
            const p = points[Math.round(e.offsetX / width * (points.length - 1))];
            if (output && p) output.textContent = (data.Metadata ?? []).map((m, i) => `${m.Name}: ${p.Data[i] ?? "-"}`).join("  ");
        });
    }
    host.appendChild(svg);
}

export function dispose(guid) {
    graphs[guid]?.replaceChildren();
    delete graphs[guid];
}

// CameraCapture: the cameras of the browser, a preview of the chosen one, a photo taken from it and sent in chunks.
const areas = new Map();

export function initiate(areaId) {
    const area = document.getElementById(areaId);
    if (!area || areas.has(areaId)) return;
    const video = Object.assign(document.createElement("video"), { autoplay: true, playsInline: true });
    const canvas = Object.assign(document.createElement("canvas"), { hidden: true });
    area.append(video, canvas);
    areas.set(areaId, { video, canvas });
}

export async function getCameraDeviceList(dotNetRef, listMethod, streamStateMethod, areaId) {
    initiate(areaId);
    areas.get(areaId).dotNetRef = dotNetRef;
    areas.get(areaId).streamStateMethod = streamStateMethod;
    await navigator.mediaDevices?.getUserMedia({ video: true }).then(s => s.getTracks().forEach(t => t.stop())).catch(() => { });
    const devices = (await navigator.mediaDevices?.enumerateDevices() ?? []).filter(d => d.kind === "videoinput");
    await dotNetRef.invokeMethodAsync(listMethod, devices.map((d, i) => [d.label || `Camera ${i + 1}`, d.deviceId]));
}

export async function startCameraStream(deviceId, areaId) {
    const area = areas.get(areaId);
    if (!area) return;
    area.video.srcObject?.getTracks().forEach(t => t.stop());
    try {
        area.video.srcObject = await navigator.mediaDevices.getUserMedia({ video: { deviceId: { exact: deviceId } } });
        await area.dotNetRef?.invokeMethodAsync(area.streamStateMethod, true);
    } catch {
        await area.dotNetRef?.invokeMethodAsync(area.streamStateMethod, false);
    }
}

export async function takePhoto(areaId, dotNetRef, method) {
    const area = areas.get(areaId);
    if (!area) return;
    area.canvas.width = area.video.videoWidth;
    area.canvas.height = area.video.videoHeight;
    area.canvas.getContext("2d").drawImage(area.video, 0, 0);
    area.video.hidden = true;
    area.canvas.hidden = false;
    await dotNetRef.invokeMethodAsync(method);
}

export function clearCapuredImgPreview(areaId) {
    const area = areas.get(areaId);
    if (!area) return;
    area.canvas.hidden = true;
    area.video.hidden = false;
}

export async function uploadPhoto(areaId, dotNetRef, method) {
    const area = areas.get(areaId);
    if (!area) return;
    setIsBusy(true, areaId);
    const image = area.canvas.toDataURL("image/jpeg").split(",")[1], size = 30000;
    for (let i = 0; i < image.length; i += size) {
        await dotNetRef.invokeMethodAsync(method, image.substring(i, i + size), i + size >= image.length);
    }
}

export function setIsBusy(isBusy, areaId) {
    document.getElementById(areaId)?.classList.toggle("opacity-50", isBusy);
}

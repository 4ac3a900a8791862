// Global helpers that the report pages call through IJSRuntime.
window.disposedDotNetObjects = window.disposedDotNetObjects || new Set();

// Remembers a .NET object reference that was disposed, so that no script calls it again.
window.addDisposedDotNetObject = window.addDisposedDotNetObject || function (dotNetObject) {
    window.disposedDotNetObjects.add(dotNetObject);
};

// Calls methodName on dotNetObject once the user clicks outside the element with the id elementId.
window.activateclickOutsideTrigger = function (dotNetObject, methodName, elementId) {
    const handler = event => {
        const element = document.getElementById(elementId);
        if (element && element.contains(event.target)) return;
        document.removeEventListener("click", handler, true);
        if (!window.disposedDotNetObjects.has(dotNetObject)) dotNetObject.invokeMethodAsync(methodName);
    };
    document.addEventListener("click", handler, true);
};

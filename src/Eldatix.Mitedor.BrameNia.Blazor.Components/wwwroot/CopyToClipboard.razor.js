// CopyToClipboard: copies the text of the element to the clipboard.
export async function copyTextContentToClipboard(element) {
    const text = element ? element.textContent.trim() : "";
    if (navigator.clipboard && window.isSecureContext) {
        await navigator.clipboard.writeText(text);
        return;
    }
    // Pages served over plain http have no navigator.clipboard
    const area = document.createElement("textarea");
    area.value = text;
    document.body.appendChild(area);
    area.select();
    document.execCommand("copy");
    area.remove();
}

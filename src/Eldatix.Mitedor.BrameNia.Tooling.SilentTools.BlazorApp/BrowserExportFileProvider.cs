using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.ClientBackend;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp
{
    /// <summary>
    /// Exports a file of the storage folders to the browser of the client: the browser downloads it from
    /// <see cref="Controllers.DownloadFileController"/> (the window's WpfExportFileProvider opens a save dialog).
    /// </summary>
    public class BrowserExportFileProvider : IExportFileProvider
    {
        private readonly NavigationManager navigationManager;
        private readonly IJSRuntime jsRuntime;

        public BrowserExportFileProvider(NavigationManager navigationManager, IJSRuntime jsRuntime)
        {
            this.navigationManager = navigationManager;
            this.jsRuntime = jsRuntime;
        }

        public static string GetDownloadUri(string sourcePath) =>
            "api/DownloadFile/" + string.Join("/", sourcePath.Split('/', '\\').Select(Uri.EscapeDataString));

        public Task ExportFileAsync(string sourcePath, bool openFolder = false)
        {
            navigationManager.NavigateTo(GetDownloadUri(sourcePath), forceLoad: true);
            return Task.CompletedTask;
        }

        public async Task ExportFilesAsync(IEnumerable<string> sourcePaths)
        {
            foreach (var sourcePath in sourcePaths)
            {
                await jsRuntime.InvokeVoidAsync("downloadFile", GetDownloadUri(sourcePath));
            }
        }
    }
}

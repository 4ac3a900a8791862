using Microsoft.Extensions.DependencyInjection;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp
{
    /// <summary>
    /// Imports files from the browser of the client: a notification to this client asks for them with a file input
    /// (the window's WpfImportFileProvider opens an open-file dialog).
    /// </summary>
    public class BrowserImportFileProvider : IImportFileProvider
    {
        private readonly INotificationService notificationService;
        private readonly ClientScope clientScope;

        public BrowserImportFileProvider([FromKeyedServices("Scoped")] INotificationService notificationService, ClientScope clientScope)
        {
            this.notificationService = notificationService;
            this.clientScope = clientScope;
        }

        public async Task<IEnumerable<KeyValuePair<string, Stream>>> ImportFilesAsNamedStreamsAsync(params string[] fileExtensions)
        {
            var files = await notificationService.NotifyRequestFileAsync(this, clientScope.ScopeIdString, "Common_Import", string.Empty, fileExtensions, isMultiFile: true);
            return files?.Select(file => new KeyValuePair<string, Stream>(file.FileName, file.FileStream)).ToList() ?? [];
        }
    }
}

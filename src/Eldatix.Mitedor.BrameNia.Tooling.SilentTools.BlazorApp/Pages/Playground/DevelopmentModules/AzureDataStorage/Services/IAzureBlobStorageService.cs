using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Services;

/// <summary>
/// Service interface for managing files in Azure Blob Storage.
/// </summary>
public interface IAzureBlobStorageService
{
    /// <summary>
    /// Gets whether the blob storage service is configured with valid credentials.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Ensures the container exists, creating it if necessary.
    /// </summary>
    Task EnsureContainerAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads a file to blob storage.
    /// </summary>
    /// <param name="localFilePath">Path to the local file.</param>
    /// <param name="destinationBlobPath">Destination path in blob storage, or null to use filename.</param>
    /// <param name="overwrite">Whether to overwrite if exists.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task UploadAsync(string localFilePath, string? destinationBlobPath = null, bool overwrite = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads a file from blob storage.
    /// </summary>
    /// <param name="blobName">Name of the blob in storage.</param>
    /// <param name="destinationPath">Local destination path.</param>
    /// <param name="overwrite">Whether to overwrite if exists.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task DownloadAsync(string blobName, string destinationPath, bool overwrite = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a blob from storage.
    /// </summary>
    /// <param name="blobName">Name of the blob to delete.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task DeleteAsync(string blobName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if a blob exists in storage.
    /// </summary>
    /// <param name="blobName">Name of the blob to check.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<bool> ExistsAsync(string blobName, CancellationToken cancellationToken = default);
}

/*
 * Wraps one blob container for uploading, downloading, deleting and checking files, and works only
 * when the combined cut file sync settings are enabled. The constructor builds a single container
 * client with exponential retry and the credential from the authentication service. When sync is
 * disabled, the constructor leaves that client null, and every public call then fails in
 * EnsureClient. Each public operation calls EnsureClient first and then a container check guarded
 * by the shared _containerVerified flag. The first check that succeeds, whether it created the
 * container or only confirmed it, lets later calls skip that round trip.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Services
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using Azure.Storage.Blobs.Specialized;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Options;
    using Azure;
    using Eldatix.Mitedor.BrameNia.ClientBackend.Configuration;
    using Eldatix.Mitedor.Common.Logging;

    internal sealed class AzureBlobStorageService : IAzureBlobStorageService
    {
        private readonly BlobContainerClient? _containerClient;
        /// <summary>
        /// Set once either EnsureContainerAsync or EnsureContainerExistsAsync succeeds, and never
        /// cleared afterwards.
        /// </summary>
        private bool _containerVerified;

        public bool IsConfigured { get; }

        /// <summary>
        /// Initializes an <see cref="AzureBlobStorageService"/>
        /// </summary>
        public AzureBlobStorageService(
            Eldatix.Mitedor.BrameNia.ClientBackend.ISettingsManager settingsManager,
            AzureAuthenticationService azureAuthenticationService)
        {
            AzureCutFileSyncSettings azureCutFileSyncSettings = settingsManager.GetCombinedReadOnlySettings<AzureCutFileSyncSettings>();

            // Only an explicit true enables the service; null and false both take the disabled
            // path.
            if (azureCutFileSyncSettings.IsEnabled is not true)
            {
                IsConfigured = false;
                if (Log.CheckLogLevel(LogLevel.Warning))
                {
                    Log.Write(LogLevel.Warning, $"Azure Blob Storage options are not configured. The Azure data storage dashboard will be disabled.");
                }
                return;
            }
            else
            {
                IsConfigured = true;
            }

            // Retries up to 5 times with exponential back-off, starting at 1 second and capped at
            // 30 seconds between attempts, against a pinned service API version.
            var clientOptions = new BlobClientOptions(BlobClientOptions.ServiceVersion.V2025_11_05)
            {
                Retry =
                {
                    Mode = Azure.Core.RetryMode.Exponential,
                    MaxRetries = 5,
                    Delay = TimeSpan.FromSeconds(1),
                    MaxDelay = TimeSpan.FromSeconds(30)
                }
            };

            // The endpoint comes from the sync settings as is, so a null or malformed value throws
            // here, during construction.
            var serviceClient = new BlobServiceClient(
                new Uri(azureCutFileSyncSettings.AzureBlobStorageBlobServiceEndpoint!),
                azureAuthenticationService.Credential,
                clientOptions);

            _containerClient = serviceClient.GetBlobContainerClient(azureCutFileSyncSettings.AzureBlobStorageContainerName);
        }

        public async Task EnsureContainerAsync(CancellationToken cancellationToken = default)
        {
            BlobContainerClient containerClient = EnsureClient();

            if (_containerVerified)
            {
                return;
            }

            // Creates the container with no anonymous access when it is missing, so an upload can
            // create the container while the other operations only confirm it.
            await containerClient.CreateIfNotExistsAsync(PublicAccessType.None, cancellationToken: cancellationToken).ConfigureAwait(false);
            _containerVerified = true;
        }

        public async Task UploadAsync(string localFilePath, string? destinationBlobPath = null, bool overwrite = false, CancellationToken cancellationToken = default)
        {
            var client = EnsureClient();
            await EnsureContainerAsync(cancellationToken).ConfigureAwait(false);

            // The file check runs after the container step, so on first use a missing file still
            // costs the container round trip.
            if (!File.Exists(localFilePath))
            {
                throw new FileNotFoundException($"File '{localFilePath}' was not found.", localFilePath);
            }

            // Example: destination "cuts\a\" with local file "x.bin" becomes blob "cuts/a/x.bin";
            // a null or blank destination gives just "x.bin".
            var blobPath = NormalizeBlobPath(destinationBlobPath, Path.GetFileName(localFilePath));
            var blobClient = client.GetBlobClient(blobPath);

            // The stream stays open until the upload finishes; with overwrite false the upload
            // fails if the blob already exists.
            await using FileStream readStream = File.OpenRead(localFilePath);
            await blobClient.UploadAsync(readStream, overwrite: overwrite, cancellationToken: cancellationToken).ConfigureAwait(false);

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, $"Uploaded {localFilePath} to blob {blobPath}.");
            }
        }

        public async Task DownloadAsync(string blobName, string destinationPath, bool overwrite = false, CancellationToken cancellationToken = default)
        {
            var client = EnsureClient();
            await EnsureContainerExistsAsync(cancellationToken).ConfigureAwait(false);

            var blobClient = client.GetBlobClient(blobName);

            // Checking first makes a missing blob fail with InvalidOperationException before any
            // local directory or file is touched.
            if (!await blobClient.ExistsAsync(cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException($"Blob '{blobName}' does not exist.");
            }

            var destinationFile = BuildDestinationFilePath(blobName, destinationPath);
            var directory = Path.GetDirectoryName(destinationFile);

            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // This runs after the parent directory is created, so a refused overwrite can still
            // leave a newly created empty directory behind.
            if (!overwrite && File.Exists(destinationFile))
            {
                throw new IOException($"Destination file '{destinationFile}' already exists.");
            }

            // FileMode.Create truncates an existing file, and that case is reached only when
            // overwrite is true.
            await using FileStream writeStream = File.Open(destinationFile, FileMode.Create, FileAccess.Write, FileShare.None);
            await blobClient.DownloadToAsync(writeStream, cancellationToken).ConfigureAwait(false);

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, $"Downloaded blob {blobName} to {destinationFile}.");
            }
        }

        public async Task DeleteAsync(string blobName, CancellationToken cancellationToken = default)
        {
            var client = EnsureClient();
            await EnsureContainerExistsAsync(cancellationToken).ConfigureAwait(false);

            var blobClient = client.GetBlobClient(blobName);
            // A missing blob is not an error here, and any snapshots are removed along with the
            // blob; the log line is written either way.
            await blobClient.DeleteIfExistsAsync(DeleteSnapshotsOption.IncludeSnapshots, cancellationToken: cancellationToken).ConfigureAwait(false);

            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, $"Deleted blob {blobName}.");
            }
        }

        public async Task<bool> ExistsAsync(string blobName, CancellationToken cancellationToken = default)
        {
            var client = EnsureClient();
            await EnsureContainerExistsAsync(cancellationToken).ConfigureAwait(false);

            var blobClient = client.GetBlobClient(blobName);
            var response = await blobClient.ExistsAsync(cancellationToken).ConfigureAwait(false);
            return response.Value;
        }

        private async Task EnsureContainerExistsAsync(CancellationToken cancellationToken)
        {
            var client = EnsureClient();

            if (_containerVerified)
            {
                return;
            }

            // Unlike EnsureContainerAsync this never creates the container; a missing one throws
            // with the container and account names.
            var exists = await client.ExistsAsync(cancellationToken).ConfigureAwait(false);
            if (!exists)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Container '{0}' does not exist in account '{1}'.", client.Name, client.AccountName));
            }

            _containerVerified = true;
        }

        private BlobContainerClient EnsureClient()
        {
            // Both conditions hold together when sync is disabled, since the constructor returns
            // before assigning the client.
            if (!IsConfigured || _containerClient is null)
            {
                throw new InvalidOperationException("Azure Blob Storage is not configured. Please update the AzureBlobStorage settings.");
            }

            return _containerClient;
        }

        private static string NormalizeBlobPath(string? candidate, string defaultFileName)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return defaultFileName;
            }

            var normalized = candidate.Replace('\\', '/');

            // A trailing slash marks a folder, so the default file name is appended; "cuts/" with
            // "x.bin" gives "cuts/x.bin", while "cuts/y.bin" stays as is.
            return normalized.EndsWith("/", StringComparison.Ordinal) ? normalized + defaultFileName : normalized;
        }

        private static string? NormalizePrefix(string? prefix)
        {
            if (string.IsNullOrWhiteSpace(prefix))
            {
                return null;
            }

            return prefix.Replace('\\', '/');
        }

        private static string BuildDestinationFilePath(string blobName, string destinationPath)
        {
            // Example: an existing directory "/data/out" with blob "cuts/x.bin" gives
            // "/data/out/x.bin"; only the blob's last segment is kept.
            if (Directory.Exists(destinationPath))
            {
                var fileName = Path.GetFileName(blobName);
                return Path.Combine(destinationPath, fileName);
            }

            // A trailing separator marks the path as a directory even when it does not exist yet,
            // so it is created first; any other path is used as the full file name.
            if (destinationPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ||
                destinationPath.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                Directory.CreateDirectory(destinationPath);
                var fileName = Path.GetFileName(blobName);
                return Path.Combine(destinationPath, fileName);
            }

            return destinationPath;
        }
    }
}

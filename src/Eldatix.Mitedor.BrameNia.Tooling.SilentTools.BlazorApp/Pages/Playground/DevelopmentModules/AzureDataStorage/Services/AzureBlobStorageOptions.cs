/*
 * Holds blob storage settings, with SectionName naming their configuration section, and derives
 * the blob service endpoint address from them.
 */
using System;
using Azure.Core;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Services
{
    internal sealed class AzureBlobStorageOptions
    {
        public const string SectionName = "AzureBlobStorage";

        public string? StorageAccountName { get; set; }
        public string? ContainerName { get; set; }
        public string? TenantId { get; set; }
        public string? ManagedIdentityClientId { get; set; }
        public string? BlobServiceEndpoint { get; set; }

        /// <summary>
        /// Only the account name and container name count here; an explicit BlobServiceEndpoint
        /// alone leaves this false even though GetEndpointUri would still succeed.
        /// </summary>
        public bool IsConfigured => !string.IsNullOrWhiteSpace(StorageAccountName) && !string.IsNullOrWhiteSpace(ContainerName);

        public Uri GetEndpointUri()
        {
            if (string.IsNullOrWhiteSpace(StorageAccountName) && string.IsNullOrWhiteSpace(BlobServiceEndpoint))
            {
                throw new InvalidOperationException("Storage account name or blob service endpoint must be provided.");
            }

            // An explicit endpoint takes precedence over the account name; it must be an absolute
            // URI or the Uri constructor throws.
            if (!string.IsNullOrWhiteSpace(BlobServiceEndpoint))
            {
                return new Uri(BlobServiceEndpoint!, UriKind.Absolute);
            }

            return new Uri($"https://{StorageAccountName}.blob.core.windows.net");
        }
    }
}

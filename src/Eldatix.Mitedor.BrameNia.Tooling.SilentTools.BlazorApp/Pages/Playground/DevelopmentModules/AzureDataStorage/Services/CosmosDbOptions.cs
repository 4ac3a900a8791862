/*
 * Holds Cosmos DB connection settings, with SectionName naming their configuration section, and
 * defaults of partition key path "/toolName", 3 retry attempts and a 30 second retry wait.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Services
{
    public class CosmosDbOptions
    {
        public const string SectionName = "CosmosDb";

        public string? Endpoint { get; set; }
        public string? DatabaseName { get; set; }
        public string? ContainerName { get; set; }
        public string PartitionKeyPath { get; set; } = "/toolName";
        public int MaxRetryAttempts { get; set; } = 3;
        public int MaxRetryWaitTimeSeconds { get; set; } = 30;
        /// <summary>
        /// Endpoint, database name and container name must all be non-blank.
        /// </summary>
        public bool IsConfigured => !string.IsNullOrWhiteSpace(Endpoint) && 
                                    !string.IsNullOrWhiteSpace(DatabaseName) && 
                                    !string.IsNullOrWhiteSpace(ContainerName);

        public Uri GetEndpointUri()
        {
            if (string.IsNullOrWhiteSpace(Endpoint))
            {
                throw new InvalidOperationException("Cosmos DB endpoint is not configured.");
            }
            // Only an absolute URI is accepted; a relative or malformed value throws
            // UriFormatException.
            return new Uri(Endpoint!, UriKind.Absolute);
        }
    }
}

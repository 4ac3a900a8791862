using System;
using System.Threading;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Services;

/// <summary>
/// Service interface for managing audit logging in CosmosDB.
/// </summary>
public interface IAuditService
{
    /// <summary>
    /// Ensures the underlying CosmosDB client and audit log container are initialized.
    /// </summary>
    Task EnsureInitializedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Logs an operation with audit metadata.
    /// Stores audit log in the Auditlogs container in CosmosDB.
    /// </summary>
    /// <param name="operationType">The type of operation (upload, download, delete).</param>
    /// <param name="targetType">Type of target (Recording, Service, etc.).</param>
    /// <param name="targetId">ID of the affected element.</param>
    /// <param name="targetName">Name of the affected element.</param>
    /// <param name="success">Whether the operation succeeded.</param>
    /// <param name="errorMessage">Error message if the operation failed.</param>
    /// <param name="durationMs">Time taken to complete the operation in milliseconds.</param>
    /// <param name="itemCount">Number of items affected (for batch operations).</param>
    /// <param name="isBatchSummary">Whether this is a batch operation summary log.</param>
    /// <param name="batchOperationId">Parent operation ID for batch individual logs.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task LogOperationAsync(
        string operationType,
        string? targetType = null,
        string? targetId = null,
        string? targetName = null,
        bool success = true,
        string? errorMessage = null,
        long? durationMs = null,
        int? itemCount = null,
        bool isBatchSummary = false,
        string? batchOperationId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the current audit metadata based on determined user identity.
    /// </summary>
    /// <param name="creationMethod">How the creation was initiated.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Audit metadata for the current operation.</returns>
    Task<AuditMetadata> GetAuditMetadataAsync(string creationMethod, CancellationToken cancellationToken = default);
}

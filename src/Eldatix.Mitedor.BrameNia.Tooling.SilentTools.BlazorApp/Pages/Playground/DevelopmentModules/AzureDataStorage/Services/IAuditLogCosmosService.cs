using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Services;

/// <summary>
/// Service interface for managing audit log documents in a dedicated CosmosDB container.
/// This is separate from ICosmosDbService to maintain separation of concerns.
/// </summary>
public interface IAuditLogCosmosService
{
    /// <summary>
    /// Gets whether the audit log service is configured with valid credentials.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Ensures the CosmosDB client and container are initialized.
    /// </summary>
    Task EnsureInitializedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates or updates an audit log entry in CosmosDB.
    /// </summary>
    /// <param name="auditLog">The audit log to persist.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<AuditLog> CreateAsync(AuditLog auditLog, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the audit logs of a user by the partition key (userId).
    /// </summary>
    /// <param name="userId">The partition key (user OID).</param>
    /// <param name="maxItemCount">Maximum number of logs to retrieve (default: 100).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<List<AuditLog>> GetByUserIdAsync(string userId, int maxItemCount = 100, CancellationToken cancellationToken = default);

    /// <summary>
    /// Queries audit logs with optional filters.
    /// </summary>
    /// <param name="userEmail">Filter by user email (optional).</param>
    /// <param name="operationType">Filter by operation type (optional).</param>
    /// <param name="targetId">Filter by target ID (optional).</param>
    /// <param name="startDate">Filter by start date (optional).</param>
    /// <param name="endDate">Filter by end date (optional).</param>
    /// <param name="maxItemCount">Maximum number of logs to retrieve (default: 100).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<List<AuditLog>> QueryAsync(
        string? userEmail = null,
        string? operationType = null,
        string? targetId = null,
        DateTime? startDate = null,
        DateTime? endDate = null,
        int maxItemCount = 100,
        CancellationToken cancellationToken = default);
}

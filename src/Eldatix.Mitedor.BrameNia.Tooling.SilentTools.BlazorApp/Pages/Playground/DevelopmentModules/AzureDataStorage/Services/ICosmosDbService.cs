using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Services;

/// <summary>
/// Service interface for managing recording documents in CosmosDB.
/// </summary>
public interface ICosmosDbService
{
    /// <summary>
    /// Gets whether the Cosmos DB service is configured with valid credentials.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Ensures the CosmosDB client, database, and container are initialized.
    /// </summary>
    Task EnsureInitializedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates or updates a recording document in CosmosDB.
    /// </summary>
    /// <param name="recording">The recording to persist.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<RemoteRecordingIndex> UpsertAsync(RemoteRecordingIndex recording, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a recording by its ID and partition key (toolName).
    /// </summary>
    /// <param name="id">The recording document ID.</param>
    /// <param name="toolName">The partition key (tool name).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<RemoteRecordingIndex?> GetByIdAsync(string id, string toolName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a recording by its ID and partition key.
    /// </summary>
    /// <param name="id">The recording document ID.</param>
    /// <param name="toolName">The partition key (tool name).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<bool> DeleteAsync(string id, string toolName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists all recordings with optional pagination.
    /// </summary>
    /// <param name="maxItemCount">Maximum items to retrieve per page.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<List<RemoteRecordingIndex>> ListAllAsync(int maxItemCount = 100, CancellationToken cancellationToken = default);

    /// <summary>
    /// Queries recordings with filters using LINQ.
    /// </summary>
    /// <param name="toolName">Filter by tool name (optional).</param>
    /// <param name="machineName">Filter by machine name (optional).</param>
    /// <param name="isReference">Filter by IsReference flag (optional).</param>
    /// <param name="nameContains">Filter by name containing substring (optional).</param>
    /// <param name="startDate">Filter by creation date range (optional).</param>
    /// <param name="endDate">Filter by creation date range (optional).</param>
    /// <param name="tags">Filter by tags (recordings must contain ALL specified tags) (optional).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<List<RemoteRecordingIndex>> SearchAsync(
        string? toolName = null,
        string? machineName = null,
        bool? isReference = null,
        string? nameContains = null,
        DateTime? startDate = null,
        DateTime? endDate = null,
        List<string>? tags = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Performs batch upsert operation for multiple recordings.
    /// </summary>
    /// <param name="recordings">The recordings to upsert.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<(int Successful, List<(RemoteRecordingIndex Recording, Exception Error)> Failures)> BatchUpsertAsync(
        IEnumerable<RemoteRecordingIndex> recordings,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Performs batch delete operation for multiple recordings.
    /// </summary>
    /// <param name="recordings">The recordings to delete (with their toolName partition keys).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<(int Successful, List<(string Id, string ToolName, Exception Error)> Failures)> BatchDeleteAsync(
        IEnumerable<(string Id, string ToolName)> recordings,
        CancellationToken cancellationToken = default);
}

using System.Net;
using Microsoft.Azure.Cosmos;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Configuration;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Services;

/// <summary>
/// Service for managing audit logs in Azure Cosmos DB.
/// </summary>
/// <remarks>
/// Uses the credential of the centralized Azure authentication service.
/// Audit logging is disabled when Azure sync is not enabled in the settings.
/// </remarks>
public class AuditLogCosmosService : IAuditLogCosmosService, IDisposable
{
    private readonly CosmosClient _client;
    private readonly ISettingsManager _settingsManager;
    private Container _container;
    private bool _initialized;

    private const string AuditLogContainerName = "AuditLog";
    private const string PartitionKeyPath = "/userId";

    /// <summary>
    /// Gets a value indicating whether audit logging is configured.
    /// </summary>
    public bool IsConfigured { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="AuditLogCosmosService"/> class.
    /// </summary>
    /// <param name="settingsManager">The centralized settings manager</param>
    /// <param name="azureAuthenticationService">The centralized Azure authentication service</param>
    public AuditLogCosmosService(
        ISettingsManager settingsManager,
        AzureAuthenticationService azureAuthenticationService)
    {
        ArgumentNullException.ThrowIfNull(settingsManager);

        _settingsManager = settingsManager;

        AzureCutFileSyncSettings settings = settingsManager.GetCombinedReadOnlySettings<AzureCutFileSyncSettings>();

        // Check if Azure sync is enabled
        if (settings.IsEnabled != true)
        {
            IsConfigured = false;

            if (Log.CheckLogLevel(LogLevel.Information))
                Log.Write(LogLevel.Information,
                    "Cosmos DB options are not configured. Audit logging will be disabled.");

            return;
        }

        IsConfigured = true;

        // Configure Cosmos client with performance and reliability optimizations
        CosmosClientOptions cosmosOptions = new CosmosClientOptions
        {
            MaxRetryAttemptsOnRateLimitedRequests = settings.CosmosDbMaxRetryAttempts ?? 3,
            MaxRetryWaitTimeOnRateLimitedRequests = TimeSpan.FromSeconds(settings.CosmosDbMaxRetryWaitTimeSeconds ?? 30),
            SerializerOptions = new CosmosSerializationOptions
            {
                PropertyNamingPolicy = CosmosPropertyNamingPolicy.CamelCase
            }
        };

        _client = new CosmosClient(
            settings.CosmosDbEndpoint!,
            azureAuthenticationService.Credential,
            cosmosOptions);

        if (Log.CheckLogLevel(LogLevel.Debug))
            Log.Write(LogLevel.Debug,
                $"AuditLogCosmosService initialized for {settings.CosmosDbDatabaseName}/{AuditLogContainerName}");
    }

    /// <summary>
    /// Ensures audit log container exists and creates it if needed.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token</param>
    public async Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        EnsureConfigured();

        // Skip if already initialized
        if (_initialized && _container != null)
            return;

        try
        {
            AzureCutFileSyncSettings settings = _settingsManager.GetCombinedReadOnlySettings<AzureCutFileSyncSettings>();

            // Ensure database and container exist
            Database database = (await _client.CreateDatabaseIfNotExistsAsync(
                    settings.CosmosDbDatabaseName!, cancellationToken: cancellationToken)
                .ConfigureAwait(false)).Database;

            ContainerResponse containerResponse = await database.CreateContainerIfNotExistsAsync(
                    new ContainerProperties
                    {
                        Id = AuditLogContainerName,
                        PartitionKeyPath = PartitionKeyPath
                    },
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            _container = containerResponse.Container;
            _initialized = true;

            if (Log.CheckLogLevel(LogLevel.Debug))
                Log.Write(LogLevel.Debug, "AuditLog container initialized successfully");
        }
        catch (Exception ex)
        {
            if (Log.CheckLogLevel(LogLevel.Warning))
                Log.Write(LogLevel.Warning, $"Failed to initialize AuditLog container: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Loads audit logs from Cosmos DB with optional filtering.
    /// </summary>
    /// <param name="isAuthenticated">Whether user is authenticated</param>
    /// <param name="userEmail">Optional user email filter</param>
    /// <param name="operationType">Optional operation type filter</param>
    /// <param name="targetId">Optional target ID filter</param>
    /// <param name="startDate">Optional start date filter</param>
    /// <param name="endDate">Optional end date filter</param>
    /// <returns>List of audit logs matching the criteria</returns>
    public async Task<List<AuditLog>> LoadAuditLogsAsync(
        bool isAuthenticated,
        string? userEmail,
        string? operationType,
        string? targetId,
        DateTime? startDate,
        DateTime? endDate)
    {
        if (!isAuthenticated || !IsConfigured)
        {
            return [];
        }

        try
        {
            return await QueryAsync(userEmail, operationType, targetId, startDate, endDate, 200).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Return empty list to prevent component crash
            return [];
        }
    }

    /// <summary>
    /// Creates a new audit log entry in Cosmos DB.
    /// </summary>
    /// <param name="auditLog">The audit log entry to create</param>
    /// <param name="cancellationToken">The cancellation token</param>
    /// <returns>The created audit log with assigned ID</returns>
    public async Task<AuditLog> CreateAsync(
        AuditLog auditLog,
        CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        await EnsureInitializedAsync(cancellationToken);

        ArgumentNullException.ThrowIfNull(auditLog);

        if (string.IsNullOrWhiteSpace(auditLog.UserId))
        {
            throw new ArgumentException("UserId cannot be null or empty", nameof(auditLog));
        }

        try
        {
            ItemResponse<AuditLog> response = await _container.CreateItemAsync(
                auditLog,
                new PartitionKey(auditLog.UserId),
                cancellationToken: cancellationToken).ConfigureAwait(false);

            if (Log.CheckLogLevel(LogLevel.Trace))
                Log.Write(LogLevel.Trace,
                    $"Created audit log: {auditLog.OperationType} by {auditLog.UserEmail} on {auditLog.TargetId}");

            return response.Resource;
        }
        catch (CosmosException cosmosEx) when (cosmosEx.StatusCode == HttpStatusCode.Conflict)
        {
            if (Log.CheckLogLevel(LogLevel.Information))
                Log.Write(LogLevel.Information, $"Audit log with ID {auditLog.Id} already exists");
            throw;
        }
        catch (Exception ex)
        {
            if (Log.CheckLogLevel(LogLevel.Warning))
                Log.Write(LogLevel.Warning, $"Failed to create audit log: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Gets all audit logs for a specific user by user ID, ordered by timestamp descending.
    /// More efficient than email query when you already have the user ID.
    /// </summary>
    /// <param name="userId">The user ID to query</param>
    /// <param name="maxItemCount">Maximum number of items to return per query</param>
    /// <param name="cancellationToken">The cancellation token</param>
    /// <returns>List of audit logs for the user</returns>
    public async Task<List<AuditLog>> GetByUserIdAsync(
        string userId,
        int maxItemCount = 100,
        CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        await EnsureInitializedAsync(cancellationToken);

        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new ArgumentException("UserId cannot be null or empty", nameof(userId));
        }

        try
        {
            QueryDefinition query = new QueryDefinition(
                    "SELECT * FROM c WHERE c.userId = @userId ORDER BY c.timestamp DESC")
                .WithParameter("@userId", userId);

            FeedIterator<AuditLog> iterator = _container.GetItemQueryIterator<AuditLog>(
                query,
                requestOptions: new QueryRequestOptions
                {
                    PartitionKey = new PartitionKey(userId),
                    MaxItemCount = maxItemCount
                });

            List<AuditLog> results = [];

            while (iterator.HasMoreResults)
            {
                FeedResponse<AuditLog> response = await iterator.ReadNextAsync(cancellationToken).ConfigureAwait(false);
                results.AddRange(response);

                if (results.Count >= maxItemCount)
                    break;
            }

            if (Log.CheckLogLevel(LogLevel.Trace))
                Log.Write(LogLevel.Trace, $"Retrieved {results.Count} audit logs for user {userId}");

            return results;
        }
        catch (Exception ex)
        {
            if (Log.CheckLogLevel(LogLevel.Warning))
                Log.Write(LogLevel.Warning, $"Failed to query audit logs: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Queries audit logs with filtering by user, operation type, target ID, and date range.
    /// </summary>
    /// <param name="userEmail">Optional user email filter</param>
    /// <param name="operationType">Optional operation type filter</param>
    /// <param name="targetId">Optional target ID filter</param>
    /// <param name="startDate">Optional start date filter</param>
    /// <param name="endDate">Optional end date filter</param>
    /// <param name="maxItemCount">Maximum number of items to return</param>
    /// <param name="cancellationToken">The cancellation token</param>
    /// <returns>List of audit logs matching the query criteria</returns>
    public async Task<List<AuditLog>> QueryAsync(
        string? userEmail = null,
        string? operationType = null,
        string? targetId = null,
        DateTime? startDate = null,
        DateTime? endDate = null,
        int maxItemCount = 100,
        CancellationToken cancellationToken = default)
    {
        EnsureConfigured();
        await EnsureInitializedAsync(cancellationToken);

        try
        {
            // Build query with filters
            List<string> conditions = [];
            QueryDefinition query = new QueryDefinition("SELECT * FROM c WHERE 1=1");

            if (!string.IsNullOrWhiteSpace(userEmail))
            {
                conditions.Add("c.userEmail = @userEmail");
                query = query.WithParameter("@userEmail", userEmail);
            }

            if (!string.IsNullOrWhiteSpace(operationType))
            {
                conditions.Add("c.operationType = @operationType");
                query = query.WithParameter("@operationType", operationType);
            }

            if (!string.IsNullOrWhiteSpace(targetId))
            {
                conditions.Add("c.targetId = @targetId");
                query = query.WithParameter("@targetId", targetId);
            }

            if (startDate.HasValue)
            {
                conditions.Add("c.timestamp >= @startDate");
                query = query.WithParameter("@startDate", startDate.Value);
            }

            if (endDate.HasValue)
            {
                conditions.Add("c.timestamp <= @endDate");
                query = query.WithParameter("@endDate", endDate.Value);
            }

            string whereClause = conditions.Count > 0
                ? string.Join(" AND ", conditions)
                : "1=1";

            // Rebuild query with proper WHERE clause
            query = new QueryDefinition($"SELECT * FROM c WHERE {whereClause} ORDER BY c.timestamp DESC");

            // Re-add parameters
            if (!string.IsNullOrWhiteSpace(userEmail))
                query = query.WithParameter("@userEmail", userEmail);
            if (!string.IsNullOrWhiteSpace(operationType))
                query = query.WithParameter("@operationType", operationType);
            if (!string.IsNullOrWhiteSpace(targetId))
                query = query.WithParameter("@targetId", targetId);
            if (startDate.HasValue)
                query = query.WithParameter("@startDate", startDate.Value);
            if (endDate.HasValue)
                query = query.WithParameter("@endDate", endDate.Value);

            QueryRequestOptions queryOptions = new QueryRequestOptions
            {
                MaxItemCount = maxItemCount
            };

            FeedIterator<AuditLog> iterator = _container.GetItemQueryIterator<AuditLog>(query, requestOptions: queryOptions);
            List<AuditLog> results = [];

            while (iterator.HasMoreResults)
            {
                FeedResponse<AuditLog> response = await iterator.ReadNextAsync(cancellationToken).ConfigureAwait(false);
                results.AddRange(response);

                // Stop after maxItemCount for performance
                if (results.Count >= maxItemCount)
                    break;
            }

            if (Log.CheckLogLevel(LogLevel.Trace))
                Log.Write(LogLevel.Trace, $"Query returned {results.Count} audit logs");

            return results;
        }
        catch (Exception ex)
        {
            if (Log.CheckLogLevel(LogLevel.Warning))
                Log.Write(LogLevel.Warning, $"Failed to query audit logs: {ex.Message}");
            throw;
        }
    }

    #region Helper Methods

    /// <summary>
    /// Ensures the service is configured before operations.
    /// </summary>
    private void EnsureConfigured()
    {
        if (!IsConfigured)
        {
            throw new InvalidOperationException(
                "AuditLogCosmosService is not configured");
        }
    }

    #endregion

    /// <summary>
    /// Disposes the Cosmos client.
    /// </summary>
    public void Dispose()
    {
        _client?.Dispose();
    }
}

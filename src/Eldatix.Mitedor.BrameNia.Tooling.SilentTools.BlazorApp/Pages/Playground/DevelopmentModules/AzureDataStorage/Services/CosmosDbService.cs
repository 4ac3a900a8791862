/*
 * Wraps a Cosmos DB container that stores RemoteRecordingIndex documents, offering single and
 * batch upsert, read, delete, listing and filtered search. The constructor reads
 * AzureCutFileSyncSettings once to decide whether the service is enabled and, if so, builds a
 * CosmosClient; when disabled no client exists and every operation throws
 * InvalidOperationException. Each public operation first checks configuration, then awaits
 * EnsureInitializedAsync, which creates the database and container on first use and caches the
 * container for later calls. Point operations address a document by id plus the tool name as
 * partition key value, and the batch methods loop over the single-item methods, collecting
 * per-item failures instead of stopping.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Services;

using System.Net;
using Microsoft.Azure.Cosmos;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Configuration;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;
using static Eldatix.Mitedor.Common.Logging.Log;

/// <summary>
/// Service for Azure Cosmos DB operations.<br />
/// Manages document CRUD operations for RemoteRecordingIndex.
/// </summary>
internal sealed class CosmosDbService : ICosmosDbService, IDisposable
{
 /// <summary>
 /// Stays null when the settings disable the service; EnsureConfigured treats a null client as not
 /// configured.
 /// </summary>
 private readonly CosmosClient? _client;
 private readonly ISettingsManager settingsManager;
 /// <summary>
 /// Set only by EnsureInitializedAsync after the container has been obtained; every data operation
 /// dereferences it after awaiting that method.
 /// </summary>
 private Container? _container;
 /// <summary>
 /// Set together with _container, so a failed initialization leaves it false and the next call
 /// tries again.
 /// </summary>
 private bool _initialized;

 /// <summary>
 /// Gets a value indicating whether Cosmos DB is configured and available.
 /// </summary>
 public bool IsConfigured { get; }

 /// <summary>
 /// Initializes a new instance of the <see cref="CosmosDbService"/> class.
 /// </summary>
 public CosmosDbService(ISettingsManager settingsManager, AzureAuthenticationService azureAuthenticationService)
 {
 this.settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));

 // Settings are read once here for enablement and client options; EnsureInitializedAsync reads
 // them again for the database, container and partition key names.
 var settings = settingsManager.GetCombinedReadOnlySettings<AzureCutFileSyncSettings>();

 // A null IsEnabled counts as disabled, so the service is only active when the setting is
 // explicitly true.
 if (!settings.IsEnabled.GetValueOrDefault())
 {
 IsConfigured = false;
 if (CheckLogLevel(Common.Logging.LogLevel.Warning))
 Write(Common.Logging.LogLevel.Warning, "Cosmos DB options are not configured. The Azure data storage will be disabled.");
 // Returning early leaves _client null, which makes EnsureConfigured throw on any later operation.
 return;
 }

 IsConfigured = true;

 // Unset retry settings fall back to 3 attempts and a 30 second total wait for throttled requests;
 // camelCase serialization makes stored field names match the query text used below, such as
 // c.toolName and c.creationTime.
 var clientOptions = new CosmosClientOptions
 {
 MaxRetryAttemptsOnRateLimitedRequests = settings.CosmosDbMaxRetryAttempts.GetValueOrDefault(3),
 MaxRetryWaitTimeOnRateLimitedRequests = TimeSpan.FromSeconds(settings.CosmosDbMaxRetryWaitTimeSeconds.GetValueOrDefault(30)),
 SerializerOptions = new CosmosSerializationOptions
 {
 PropertyNamingPolicy = CosmosPropertyNamingPolicy.CamelCase
 }
 };

 // Use AzureAuthenticationService's credential for consistent authentication
 _client = new CosmosClient(settings.CosmosDbEndpoint!, azureAuthenticationService.Credential, clientOptions);

 if (CheckLogLevel(Common.Logging.LogLevel.Information))
 Write(Common.Logging.LogLevel.Information, $"CosmosDbService initialized for {settings.CosmosDbDatabaseName}/{settings.CosmosDbContainerName}");
 }

 /// <summary>
 /// Ensures that the database and the container exist.
 /// </summary>
 public async Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
 {
 // Throws before any network call when the service is disabled.
 EnsureConfigured();

 // Fast path after the first success, so later calls skip the create-if-not-exists round trips.
 if (_initialized && _container != null)
 return;

 try
 {
 // Database name, container name and partition key path come from the current settings, not from
 // values captured by the constructor.
 var configuration = settingsManager.GetCombinedReadOnlySettings<AzureCutFileSyncSettings>();

 // Get or create database
 var databaseResponse = await this._client!.CreateDatabaseIfNotExistsAsync(
 configuration.CosmosDbDatabaseName!,
 cancellationToken: cancellationToken).ConfigureAwait(false);

 // Get or create container with the configured partition key path
 var containerProperties = new ContainerProperties
 {
 Id = configuration.CosmosDbContainerName!,
 PartitionKeyPath = configuration.CosmosDbPartitionKeyPath!
 };

 // An existing container is returned unchanged, so the configured partition key path only takes
 // effect when the container is first created.
 var containerResponse = await databaseResponse.Database.CreateContainerIfNotExistsAsync(
 containerProperties,
 cancellationToken: cancellationToken).ConfigureAwait(false);

 this._container = containerResponse.Container;
 _initialized = true;

 if (CheckLogLevel(Common.Logging.LogLevel.Information))
 Write(Common.Logging.LogLevel.Information, $"Cosmos DB container {configuration.CosmosDbContainerName} is ready");
 }
 catch (Exception ex)
 {
 if (CheckLogLevel(Common.Logging.LogLevel.Error))
 Write(Common.Logging.LogLevel.Error, $"Failed to initialize Cosmos DB: {ex.Message}");
 // The error is logged and rethrown; the flags stay unset, so callers see the failure and a later
 // call retries from scratch.
 throw;
 }
 }

 /// <summary>
 /// Upserts a recording (creates or updates).
 /// </summary>
 public async Task<RemoteRecordingIndex> UpsertAsync(RemoteRecordingIndex recording, CancellationToken cancellationToken = default)
 {
 EnsureConfigured();
 await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

 try
 {
 // The partition key value is the recording's ToolName, so the configured partition key path has
 // to resolve to that same value in the serialized document for Cosmos to accept the write.
 var response = await this._container!.UpsertItemAsync(
 recording,
 new PartitionKey(recording.ToolName),
 cancellationToken: cancellationToken).ConfigureAwait(false);

 if (CheckLogLevel(Common.Logging.LogLevel.Debug))
 Write(Common.Logging.LogLevel.Debug, $"Upserted recording {recording.Id} for tool {recording.ToolName}");

 // Returns the document as stored by Cosmos, not the instance that was passed in.
 return response.Resource;
 }
 catch (CosmosException ex)
 {
 // Only CosmosException is logged here; other exceptions propagate without a log entry.
 if (CheckLogLevel(Common.Logging.LogLevel.Error))
 Write(Common.Logging.LogLevel.Error, $"Failed to upsert recording {recording.Id}: {ex.Message}");
 throw;
 }
 }

 /// <summary>
 /// Gets a recording by ID and tool name.
 /// </summary>
 public async Task<RemoteRecordingIndex?> GetByIdAsync(string id, string toolName, CancellationToken cancellationToken = default)
 {
 EnsureConfigured();
 await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

 try
 {
 // A point read needs both the id and the partition key value; the same id under a different tool
 // name is a different document.
 var response = await this._container!.ReadItemAsync<RemoteRecordingIndex>(
 id,
 new PartitionKey(toolName),
 cancellationToken: cancellationToken).ConfigureAwait(false);

 return response.Resource;
 }
 catch (CosmosException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
 {
 if (CheckLogLevel(Common.Logging.LogLevel.Debug))
 Write(Common.Logging.LogLevel.Debug, $"Recording {id} not found for tool {toolName}");
 // A missing document is reported as null rather than an exception; any other status falls through
 // to the general handler and is rethrown.
 return null;
 }
 catch (Exception ex)
 {
 if (CheckLogLevel(Common.Logging.LogLevel.Error))
 Write(Common.Logging.LogLevel.Error, $"Failed to get recording {id}: {ex.Message}");
 throw;
 }
 }

 /// <summary>
 /// Deletes a recording by ID and tool name.
 /// </summary>
 public async Task<bool> DeleteAsync(string id, string toolName, CancellationToken cancellationToken = default)
 {
 EnsureConfigured();
 await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

 try
 {
 await this._container!.DeleteItemAsync<RemoteRecordingIndex>(
 id,
 new PartitionKey(toolName),
 cancellationToken: cancellationToken).ConfigureAwait(false);

 if (CheckLogLevel(Common.Logging.LogLevel.Information))
 Write(Common.Logging.LogLevel.Information, $"Deleted recording {id} from tool {toolName}");

 // True only when Cosmos confirmed the delete.
 return true;
 }
 catch (CosmosException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
 {
 if (CheckLogLevel(Common.Logging.LogLevel.Debug))
 Write(Common.Logging.LogLevel.Debug, $"Recording {id} not found for deletion");
 // Deleting a missing document is not an error: it yields false, which BatchDeleteAsync counts as
 // neither success nor failure.
 return false;
 }
 catch (Exception ex)
 {
 if (CheckLogLevel(Common.Logging.LogLevel.Error))
 Write(Common.Logging.LogLevel.Error, $"Failed to delete recording {id}: {ex.Message}");
 throw;
 }
 }

 /// <summary>
 /// Gets recordings, newest first, up to the given maximum item count.
 /// </summary>
 public async Task<List<RemoteRecordingIndex>> ListAllAsync(int maxItemCount = 100, CancellationToken cancellationToken = default)
 {
 EnsureConfigured();
 await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

 var results = new List<RemoteRecordingIndex>();

 try
 {
 // Newest first by creationTime, as the camelCase serializer writes it.
 var queryDefinition = new QueryDefinition("SELECT * FROM c ORDER BY c.creationTime DESC");
 // MaxItemCount limits each page, not the total; the loop below stops once the collected count
 // reaches maxItemCount.
 using (var iterator = this._container!.GetItemQueryIterator<RemoteRecordingIndex>(queryDefinition, requestOptions: new QueryRequestOptions { MaxItemCount = maxItemCount }))
 {
 while (iterator.HasMoreResults)
 {
 var response = await iterator.ReadNextAsync(cancellationToken).ConfigureAwait(false);
 results.AddRange(response);

 // Whole pages are added before this check, so the result can exceed the cap, e.g. with
 // maxItemCount 100 and pages of 60 and 60 items it returns 120.
 if (results.Count >= maxItemCount)
 break;
 }

 if (CheckLogLevel(Common.Logging.LogLevel.Debug))
 Write(Common.Logging.LogLevel.Debug, $"Retrieved {results.Count} recordings");

 return results;
 }
 }
 catch (Exception ex)
 {
 if (CheckLogLevel(Common.Logging.LogLevel.Error))
 Write(Common.Logging.LogLevel.Error, $"Failed to list recordings: {ex.Message}");
 throw;
 }
 }

 /// <summary>
 /// Searches recordings with optional filters.
 /// </summary>
 public async Task<List<RemoteRecordingIndex>> SearchAsync(string? toolName = null, string? machineName = null, bool? isReference = null, string? nameContains = null, DateTime? startDate = null, DateTime? endDate = null, List<string>? tags = null, CancellationToken cancellationToken = default)
 {
 EnsureConfigured();
 await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

 var results = new List<RemoteRecordingIndex>();

 try
 {
 // Build query conditions
 var conditions = new List<string>();
 // The 1=1 term lets every filter be appended uniformly with a leading AND; blank or
 // whitespace-only string filters count as absent.
 var queryDefinition = new QueryDefinition("SELECT * FROM c WHERE 1=1");

 if (!string.IsNullOrWhiteSpace(toolName))
 {
 conditions.Add("c.toolName = @toolName");
 queryDefinition = queryDefinition.WithParameter("@toolName", toolName);
 }

 if (!string.IsNullOrWhiteSpace(machineName))
 {
 conditions.Add("c.process.machineName = @machineName");
 queryDefinition = queryDefinition.WithParameter("@machineName", machineName);
 }

 if (isReference.HasValue)
 {
 conditions.Add("c.isReference = @isReference");
 queryDefinition = queryDefinition.WithParameter("@isReference", isReference.Value);
 }

 if (!string.IsNullOrWhiteSpace(nameContains))
 {
 // Both sides are lowercased, giving a case-insensitive substring match on the name.
 conditions.Add("CONTAINS(LOWER(c.name), @nameContains)");
 queryDefinition = queryDefinition.WithParameter("@nameContains", nameContains.ToLowerInvariant());
 }

 if (startDate.HasValue)
 {
 conditions.Add("c.creationTime >= @startDate");
 // Dates are converted to UTC before comparing, so a local 10:00 at UTC+2 is compared as 08:00
 // UTC; an unspecified Kind is treated as local.
 queryDefinition = queryDefinition.WithParameter("@startDate", startDate.Value.ToUniversalTime());
 }

 if (endDate.HasValue)
 {
 conditions.Add("c.creationTime <= @endDate");
 queryDefinition = queryDefinition.WithParameter("@endDate", endDate.Value.ToUniversalTime());
 }

 if (tags != null && tags.Count > 0)
 {
 // Each tag gets its own numbered parameter and condition joined with AND, so a document must
 // contain every listed tag: tags a and b give ARRAY_CONTAINS(c.tags, @tag0) AND
 // ARRAY_CONTAINS(c.tags, @tag1).
 for (var i = 0; i < tags.Count; i++)
 {
 conditions.Add($"ARRAY_CONTAINS(c.tags, @tag{i})");
 queryDefinition = queryDefinition.WithParameter($"@tag{i}", tags[i]);
 }
 }

 // Rebuild query with conditions
 if (conditions.Count > 0)
 {
 // Example: toolName X and isReference true give SELECT * FROM c WHERE 1=1 AND c.toolName =
 // @toolName AND c.isReference = @isReference ORDER BY c.creationTime DESC.
 var whereClause = " AND " + string.Join(" AND ", conditions);
 // A new QueryDefinition is built because the query text is fixed at construction; the parameters
 // attached earlier belonged to the replaced object, so each is added again below under the same
 // names and conditions.
 queryDefinition = new QueryDefinition("SELECT * FROM c WHERE 1=1" + whereClause + " ORDER BY c.creationTime DESC");

 if (!string.IsNullOrWhiteSpace(toolName))
 queryDefinition = queryDefinition.WithParameter("@toolName", toolName);
 if (!string.IsNullOrWhiteSpace(machineName))
 queryDefinition = queryDefinition.WithParameter("@machineName", machineName);
 if (isReference.HasValue)
 queryDefinition = queryDefinition.WithParameter("@isReference", isReference.Value);
 if (!string.IsNullOrWhiteSpace(nameContains))
 queryDefinition = queryDefinition.WithParameter("@nameContains", nameContains.ToLowerInvariant());
 if (startDate.HasValue)
 queryDefinition = queryDefinition.WithParameter("@startDate", startDate.Value.ToUniversalTime());
 if (endDate.HasValue)
 queryDefinition = queryDefinition.WithParameter("@endDate", endDate.Value.ToUniversalTime());
 if (tags != null)
 {
 for (var i = 0; i < tags.Count; i++)
 queryDefinition = queryDefinition.WithParameter($"@tag{i}", tags[i]);
 }
 }

 // With no filters the query keeps its original text without ORDER BY; every page is read, and no
 // item limit applies here.
 using var iterator = this._container!.GetItemQueryIterator<RemoteRecordingIndex>(queryDefinition);

 while (iterator.HasMoreResults)
 {
 var response = await iterator.ReadNextAsync(cancellationToken).ConfigureAwait(false);
 results.AddRange(response);
 }

 if (CheckLogLevel(Common.Logging.LogLevel.Debug))
 Write(Common.Logging.LogLevel.Debug, $"Search returned {results.Count} recordings");

 return results;
 }
 catch (Exception ex)
 {
 if (CheckLogLevel(Common.Logging.LogLevel.Error))
 Write(Common.Logging.LogLevel.Error, $"Failed to search recordings: {ex.Message}");
 throw;
 }
 }

 /// <summary>
 /// Batch upsert multiple recordings.
 /// </summary>
 public async Task<(int Successful, List<(RemoteRecordingIndex Recording, Exception Error)> Failures)> BatchUpsertAsync(IEnumerable<RemoteRecordingIndex> recordings, CancellationToken cancellationToken = default)
 {
 EnsureConfigured();
 await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

 var successCount = 0;
 var failures = new List<(RemoteRecordingIndex Recording, Exception Exception)>();

 foreach (var recording in recordings)
 {
 try
 {
 // Each item goes through UpsertAsync, which re-runs the configuration and initialization checks;
 // items are written one at a time in sequence.
 await UpsertAsync(recording, cancellationToken).ConfigureAwait(false);
 successCount++;
 }
 catch (Exception ex)
 {
 // The exception is kept with its recording so callers can retry or report each failure; the loop
 // continues with the next item.
 failures.Add((recording, ex));
 if (CheckLogLevel(Common.Logging.LogLevel.Warning))
 Write(Common.Logging.LogLevel.Warning, $"Failed to upsert recording {recording.Id}: {ex.Message}");
 }
 }

 if (CheckLogLevel(Common.Logging.LogLevel.Information))
 Write(Common.Logging.LogLevel.Information, $"Batch upsert completed: {successCount} succeeded, {failures.Count} failed");

 return (successCount, failures);
 }

 /// <summary>
 /// Batch delete multiple recordings.
 /// </summary>
 public async Task<(int Successful, List<(string Id, string ToolName, Exception Error)> Failures)> BatchDeleteAsync(IEnumerable<(string Id, string ToolName)> recordings, CancellationToken cancellationToken = default)
 {
 EnsureConfigured();
 await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

 var successCount = 0;
 var failures = new List<(string Id, string ToolName, Exception Exception)>();

 foreach (var (id, toolName) in recordings)
 {
 try
 {
 // Only confirmed deletions count; with three pairs where one is missing and one throws, the
 // result is one success and one failure entry.
 if (await DeleteAsync(id, toolName, cancellationToken).ConfigureAwait(false))
 successCount++;
 }
 catch (Exception ex)
 {
 failures.Add((id, toolName, ex));
 if (CheckLogLevel(Common.Logging.LogLevel.Warning))
 Write(Common.Logging.LogLevel.Warning, $"Failed to delete recording {id}: {ex.Message}");
 }
 }

 if (CheckLogLevel(Common.Logging.LogLevel.Information))
 Write(Common.Logging.LogLevel.Information, $"Batch delete completed: {successCount} succeeded, {failures.Count} failed");

 return (successCount, failures);
 }

 /// <summary>
 /// Guards every public operation; the message points at the settings because a disabled
 /// configuration is the only path that leaves the client null.
 /// </summary>
 private void EnsureConfigured()
 {
 if (!this.IsConfigured || this._client == null)
 {
 throw new InvalidOperationException("Cosmos DB is not configured. Please update the CosmosDb settings.");
 }
 }

 /// <summary>
 /// The client is null when the service is disabled, so the conditional call makes disposal a no-op
 /// in that case.
 /// </summary>
 public void Dispose() => this._client?.Dispose();
}

/// <summary>
/// Result of a batch operation.
/// </summary>
public class BatchOperationResult
{
 /// <summary>
 /// Gets or sets the number of successful operations.
 /// </summary>
 public int SuccessCount { get; set; }

 /// <summary>
 /// Gets or sets the number of failed operations.
 /// </summary>
 public int FailureCount { get; set; }

 /// <summary>
 /// Gets or sets Error messages for failed operations.
 /// </summary>
 public List<string> ErrorMessages { get; set; } = [];

 /// <summary>
 /// Gets or sets the successfully processed IDs.
 /// </summary>
 public List<string> SuccessItems { get; set; } = [];
}

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Represents metadata for a recording that can be stored in Azure Blob Storage.
/// Mirrors the RecordingIndex structure from BrameNia.ClientBackend.
/// </summary>
public class RemoteRecordingIndex
{
    /// <summary>
    /// Gets or sets the Cosmos DB document id.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Gets or sets the unique cut identifier.
    /// </summary>
    [JsonPropertyName("cutId")]
    public string CutId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the recording metadata version.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    /// <summary>
    /// Gets or sets the tool name.
    /// </summary>
    [JsonPropertyName("toolName")]
    public string ToolName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the display name.
    /// </summary>
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Gets or sets the description.
    /// </summary>
    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Gets or sets the creation timestamp in UTC.
    /// </summary>
    [JsonPropertyName("creationTime")]
    public DateTime CreationTime { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Gets or sets the recording duration, if known.
    /// </summary>
    [JsonPropertyName("duration")]
    public TimeSpan? Duration { get; set; }

    /// <summary>
    /// Gets or sets the recording tags.
    /// </summary>
    [JsonPropertyName("tags")]
    public List<string> Tags { get; set; } = new();

    /// <summary>
    /// Gets or sets process metadata.
    /// </summary>
    [JsonPropertyName("process")]
    public ProcessMetadata Process { get; set; } = new();

    /// <summary>
    /// Gets or sets tool metadata.
    /// </summary>
    [JsonPropertyName("tool")]
    public ToolMetadata Tool { get; set; } = new();

    /// <summary>
    /// Gets or sets system metadata.
    /// </summary>
    [JsonPropertyName("system")]
    public SystemMetadata System { get; set; } = new();

    /// <summary>
    /// Gets or sets audit metadata.
    /// </summary>
    [JsonPropertyName("audit")]
    public AuditMetadata Audit { get; set; } = new();

    #region RecordingIndex-specific fields

    /// <summary>
    /// Gets or sets a value indicating whether this recording is a reference cut.
    /// </summary>
    [JsonPropertyName("isReference")]
    public bool IsReference { get; set; }

    /// <summary>
    /// Gets or sets the ID of the reference data model used with this recording.
    /// </summary>
    [JsonPropertyName("referenceDataModelId")]
    public Guid? ReferenceDataModelId { get; set; }

    /// <summary>
    /// Gets or sets the ID of the purpose setting used with this recording.
    /// </summary>
    [JsonPropertyName("purposeId")]
    public Guid? PurposeId { get; set; }

    #endregion

    #region Blob storage fields

    /// <summary>
    /// Gets or sets the blob ETag used for optimistic concurrency control.
    /// </summary>
    [JsonPropertyName("_etag")]
    public string? ETag { get; set; }

    /// <summary>
    /// Gets or sets detailed file metadata including file system and blob storage details.
    /// </summary>
    [JsonPropertyName("fileMetadata")]
    public FileMetadata? FileMetadata { get; set; }

    #endregion
}

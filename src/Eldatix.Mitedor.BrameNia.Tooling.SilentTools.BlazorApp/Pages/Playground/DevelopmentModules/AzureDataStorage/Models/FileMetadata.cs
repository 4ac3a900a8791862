/*
 * Describes where an uploaded .cut file is stored in blob storage, using camelCase JSON names.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;

using System.Text.Json.Serialization;

/// <summary>
/// The uploaded .cut file and where it lies in blob storage.
/// </summary>
public class FileMetadata
{
    [JsonPropertyName("fileName")]
    public string? FileName { get; set; }

    [JsonPropertyName("blobPath")]
    public string? BlobPath { get; set; }

    [JsonPropertyName("blobUrl")]
    public string? BlobUrl { get; set; }

    /// <summary>
    /// Non-nullable, so an unset size reads as 0 rather than null.
    /// </summary>
    [JsonPropertyName("fileSizeBytes")]
    public long FileSizeBytes { get; set; }

    [JsonPropertyName("contentType")]
    public string? ContentType { get; set; }

    [JsonPropertyName("uploadedAt")]
    public DateTime? UploadedAt { get; set; }
}

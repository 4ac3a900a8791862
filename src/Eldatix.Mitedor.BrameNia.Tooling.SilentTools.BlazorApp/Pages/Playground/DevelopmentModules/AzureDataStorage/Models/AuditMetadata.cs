/*
 * Creation context that is serialized with camelCase JSON names alongside an entity stored in
 * Azure. Every field except CreatedAt is a nullable string, so unset context is simply left null.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Creation context of an entity (tool, record, ISO material) stored in Azure.
/// </summary>
public class AuditMetadata
{
    [JsonPropertyName("createdBy")]
    public string? CreatedBy { get; set; }

    [JsonPropertyName("createdByEmail")]
    public string? CreatedByEmail { get; set; }

    [JsonPropertyName("createdByUserId")]
    public string? CreatedByUserId { get; set; }

    /// <summary>
    /// Set to the UTC time at which this object is constructed. Deserialization replaces it with
    /// the stored value.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("createdFromIp")]
    public string? CreatedFromIp { get; set; }

    [JsonPropertyName("location")]
    public string? Location { get; set; }

    [JsonPropertyName("clientApplication")]
    public string? ClientApplication { get; set; }

    [JsonPropertyName("clientVersion")]
    public string? ClientVersion { get; set; }

    [JsonPropertyName("sessionId")]
    public string? SessionId { get; set; }

    [JsonPropertyName("organizationId")]
    public string? OrganizationId { get; set; }

    [JsonPropertyName("creationMethod")]
    public string? CreationMethod { get; set; }

    [JsonPropertyName("sourceSystem")]
    public string? SourceSystem { get; set; }
}

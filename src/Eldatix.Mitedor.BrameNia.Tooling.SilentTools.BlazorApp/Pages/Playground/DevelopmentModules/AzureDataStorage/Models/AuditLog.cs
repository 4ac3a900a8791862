/*
 * Holds the JSON shapes for audit logging. AuditLog is one stored entry whose camelCase property
 * names are fixed by JsonPropertyName. AuditLogFilters is a plain set of criteria for querying
 * entries. A new AuditLog gets a fresh Id, the current UTC time and Success = true, so a caller
 * fills in only who did what and any failure.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;

using System.Text.Json.Serialization;

/// <summary>
/// One user operation in the audit log container (partition key /userId).
/// </summary>
public class AuditLog
{
    /// <summary>
    /// A new GUID is generated on every construction. Deserialization then overwrites it with the
    /// stored id.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Defaults to "" and is used as the partition key.
    /// </summary>
    [JsonPropertyName("userId")]
    public string UserId { get; set; } = string.Empty;

    [JsonPropertyName("userEmail")]
    public string? UserEmail { get; set; }

    [JsonPropertyName("userName")]
    public string? UserName { get; set; }

    [JsonPropertyName("operationType")]
    public string OperationType { get; set; } = string.Empty;

    [JsonPropertyName("targetType")]
    public string? TargetType { get; set; }

    [JsonPropertyName("targetId")]
    public string? TargetId { get; set; }

    [JsonPropertyName("targetName")]
    public string? TargetName { get; set; }

    /// <summary>
    /// Taken from UtcNow when the object is constructed, not when it is saved.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Defaults to true, so a failed operation must set it to false explicitly.
    /// </summary>
    [JsonPropertyName("success")]
    public bool Success { get; set; } = true;

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }

    [JsonPropertyName("ipAddress")]
    public string? IpAddress { get; set; }

    [JsonPropertyName("sessionId")]
    public string? SessionId { get; set; }

    [JsonPropertyName("location")]
    public string? Location { get; set; }

    [JsonPropertyName("organizationId")]
    public string? OrganizationId { get; set; }

    [JsonPropertyName("clientApplication")]
    public string? ClientApplication { get; set; }

    [JsonPropertyName("clientVersion")]
    public string? ClientVersion { get; set; }

    [JsonPropertyName("durationMs")]
    public long? DurationMs { get; set; }

    [JsonPropertyName("itemCount")]
    public int? ItemCount { get; set; }

    [JsonPropertyName("isBatchSummary")]
    public bool IsBatchSummary { get; set; }

    [JsonPropertyName("batchOperationId")]
    public string? BatchOperationId { get; set; }
}

/// <summary>
/// Filters of the audit log view; null fields do not filter.
/// </summary>
public class AuditLogFilters
{
    public string? User { get; set; }

    public string? OperationType { get; set; }

    public string? Target { get; set; }

    public DateTime? StartDate { get; set; }

    public DateTime? EndDate { get; set; }
}

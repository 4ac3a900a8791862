/*
 * Holds the software and device fields from a .cut file's system layer as nullable strings with
 * camelCase JSON names. Any field may be null when it is not set.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;

using System.Text.Json.Serialization;

/// <summary>
/// System metadata from the .cut file system layer.
/// </summary>
public class SystemMetadata
{
    [JsonPropertyName("softwareVersion")]
    public string? SoftwareVersion { get; set; }

    [JsonPropertyName("operatingSystem")]
    public string? OperatingSystem { get; set; }

    [JsonPropertyName("deviceId")]
    public string? DeviceId { get; set; }

    [JsonPropertyName("softwareName")]
    public string? SoftwareName { get; set; }

    [JsonPropertyName("deviceName")]
    public string? DeviceName { get; set; }
}

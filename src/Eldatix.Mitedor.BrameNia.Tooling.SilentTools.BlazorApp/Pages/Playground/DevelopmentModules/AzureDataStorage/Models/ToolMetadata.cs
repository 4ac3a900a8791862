namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Metadata about the cutting tool.
/// </summary>
public class ToolMetadata
{
    /// <summary>
    /// Gets or sets the tool type ID.
    /// </summary>
    [JsonPropertyName("toolTypeId")]
    public Guid? ToolTypeId { get; set; }

    /// <summary>
    /// Gets or sets the serial number of the tool.
    /// </summary>
    [JsonPropertyName("serialNumber")]
    public string? SerialNumber { get; set; }

    /// <summary>
    /// Gets or sets the product code of the tool.
    /// </summary>
    [JsonPropertyName("productCode")]
    public string? ProductCode { get; set; }

    /// <summary>
    /// Gets or sets the production date of the tool.
    /// </summary>
    [JsonPropertyName("productionDate")]
    public DateTime? ProductionDate { get; set; }

    /// <summary>
    /// Gets or sets the tool/cutting tool name.
    /// </summary>
    [JsonPropertyName("toolName")]
    public string? ToolName { get; set; }

    /// <summary>
    /// Gets or sets the root node address.
    /// </summary>
    [JsonPropertyName("rootNodeAddress")]
    public int? RootNodeAddress { get; set; }
}

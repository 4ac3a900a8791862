namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Process metadata from the .cut file process layer.
/// </summary>
public class ProcessMetadata
{
    /// <summary>
    /// Gets or sets the start time of the process.
    /// </summary>
    [JsonPropertyName("startTime")]
    public DateTime? StartTime { get; set; }

    /// <summary>
    /// Gets or sets the end time of the process.
    /// </summary>
    [JsonPropertyName("endTime")]
    public DateTime? EndTime { get; set; }

    /// <summary>
    /// Gets or sets the part number.
    /// </summary>
    [JsonPropertyName("partNumber")]
    public string? PartNumber { get; set; }

    /// <summary>
    /// Gets or sets the operation ID.
    /// </summary>
    [JsonPropertyName("operationId")]
    public string? OperationId { get; set; }

    /// <summary>
    /// Gets or sets the batch number.
    /// </summary>
    [JsonPropertyName("batchNumber")]
    public string? BatchNumber { get; set; }

    /// <summary>
    /// Gets or sets the sub-operation number.
    /// </summary>
    [JsonPropertyName("subOperationNumber")]
    public int? SubOperationNumber { get; set; }

    /// <summary>
    /// Gets or sets the insert code.
    /// </summary>
    [JsonPropertyName("insertCode")]
    public string? InsertCode { get; set; }

    /// <summary>
    /// Gets or sets the program name.
    /// </summary>
    [JsonPropertyName("programName")]
    public string? ProgramName { get; set; }

    /// <summary>
    /// Gets or sets the company name.
    /// </summary>
    [JsonPropertyName("company")]
    public string? Company { get; set; }

    /// <summary>
    /// Gets or sets the location.
    /// </summary>
    [JsonPropertyName("location")]
    public string? Location { get; set; }

    /// <summary>
    /// Gets or sets the machine number.
    /// </summary>
    [JsonPropertyName("machineNumber")]
    public string? MachineNumber { get; set; }

    /// <summary>
    /// Gets or sets the machine name.
    /// </summary>
    [JsonPropertyName("machineName")]
    public string? MachineName { get; set; }

    /// <summary>
    /// Gets or sets the material being machined.
    /// </summary>
    [JsonPropertyName("material")]
    public string? Material { get; set; }

    /// <summary>
    /// Gets or sets the cutting speed.
    /// </summary>
    [JsonPropertyName("cuttingSpeed")]
    public string? CuttingSpeed { get; set; }

    /// <summary>
    /// Gets or sets the feed rate.
    /// </summary>
    [JsonPropertyName("feed")]
    public string? Feed { get; set; }

    /// <summary>
    /// Gets or sets the cutting depth.
    /// </summary>
    [JsonPropertyName("cuttingDepth")]
    public string? CuttingDepth { get; set; }

    /// <summary>
    /// Gets or sets the cut length.
    /// </summary>
    [JsonPropertyName("cutLength")]
    public string? CutLength { get; set; }

    /// <summary>
    /// Gets or sets a free-text comment.
    /// </summary>
    [JsonPropertyName("comment")]
    public string? Comment { get; set; }

    /// <summary>
    /// Gets or sets the component name.
    /// </summary>
    [JsonPropertyName("componentName")]
    public string? ComponentName { get; set; }

    /// <summary>
    /// Gets or sets the cutting head as reported by the machine (most recent value).
    /// </summary>
    [JsonPropertyName("cuttingHead")]
    public string? CuttingHead { get; set; }

    /// <summary>
    /// Gets or sets the customer tool name associated with this process.
    /// </summary>
    [JsonPropertyName("customerToolName")]
    public string? CustomerToolName { get; set; }

    /// <summary>
    /// Gets or sets the tool holder name applied by the machine (most recent value).
    /// </summary>
    [JsonPropertyName("customerHolderName")]
    public string? CustomerHolderName { get; set; }

    /// <summary>
    /// Gets or sets the tool overhang as reported by the machine in millimetres (most recent value).
    /// </summary>
    [JsonPropertyName("toolOverhangMm")]
    public float? ToolOverhangMm { get; set; }

    /// <summary>
    /// Gets or sets the tool diameter as reported by the machine in millimetres (most recent value).
    /// </summary>
    [JsonPropertyName("toolDiameterMm")]
    public float? ToolDiameterMm { get; set; }

    /// <summary>
    /// Gets or sets counter.
    /// </summary>
    [JsonPropertyName("counter")]
    public int? Counter { get; set; }

    /// <summary>
    /// Gets or sets customer tool identifiers. Refer to a tool configuration in the tool's tool database.
    /// </summary>
    [JsonPropertyName("customerToolId")]
    public int? CustomerToolId { get; set; }

    /// <summary>
    /// Gets or sets part serial number.
    /// </summary>
    [JsonPropertyName("partSerialNumber")]
    public string? PartSerialNumber { get; set; }

    /// <summary>
    /// Gets or sets process id / series id. Groups all measurements belonging to this process.
    /// </summary>
    [JsonPropertyName("processId")]
    public string? ProcessId { get; set; }

    /// <summary>
    /// Gets or sets additional custom metadata fields.
    /// </summary>
    [JsonPropertyName("customFields")]
    public Dictionary<string, string> CustomFields { get; set; } = new Dictionary<string, string>();
}

using LiteDB;

namespace Eldatix.Mitedor.BrameNia.ClientBackend;

/// <summary>
/// Describes a tool and should be inherited if needed
/// </summary>
public class ToolInformation
{
    /// <summary>
    /// Unique Id
    /// </summary>
    [BsonId]
    public string Id { get; set; }

    /// <summary>
    /// Boolean that determines whether or not to show this tool in a list of known tools visible to the user
    /// </summary>
    public bool? IsHidden { get; set; }

    /// <summary>
    /// Tool name, can be set by user
    /// </summary>
    public string? ToolName { get; set; }

    /// <summary>
    /// Time when the tool was last connected
    /// </summary>
    public DateTime? LastConnected { get; set; }

    /// <summary>
    /// Time when the tool was last seen
    /// </summary>
    public DateTime? LastSeen { get; set; }

    /// <summary>
    /// Time when the tool was first seen
    /// </summary>
    public DateTime? FirstDiscovered { get; set; }

    /// <summary>
    /// The tool's commom name
    /// </summary>
    public string? CommonName { get; set; }

    /// <summary>
    /// The tool's product name
    /// </summary>
    public string? ProductName { get; set; }

    /// <summary>
    /// The tool's serial number
    /// </summary>
    public string? SerialNumber { get; set; }

    /// <summary>
    /// List of firmware versions that the tool has had installed
    /// </summary>
    public List<FirmwareInformation>? FirmwareVersions { get; set; }

    /// <summary>
    /// The tool's location
    /// </summary>
    public string? ToolLocation { get; set; }

    /// <summary>
    /// A list of CNC tool ids linked to the tool in question
    /// </summary>
    public List<int> CncToolIds { get; set; } = [];

    [Obsolete("Use CncToolIds instead")]
    public int CncToolId { get; set; }

    /// <summary>
    /// Id of the tool type (See BrameNiaServices.Tooling Tool.cs implementations)
    /// </summary>
    public Guid? ToolTypeId { get; set; }
}

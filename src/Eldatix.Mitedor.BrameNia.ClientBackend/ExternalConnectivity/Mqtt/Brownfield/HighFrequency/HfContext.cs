using System.Text.Json.Serialization;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt.Brownfield.HighFrequency;

/// <summary>
/// Machine-control system context in which a high frequency data set was generated.
/// </summary>
public class HfContext
{
    /// <summary>
    /// The NC block line that the machining is in.
    /// </summary>
    [JsonPropertyName("ncLine")]
    public int NcLine { get; set; }
    /// <summary>
    /// The NC program path that is being executed on the machine logic.
    /// </summary>
    [JsonPropertyName("ncProg")]
    public string NcProg { get; set; }
}

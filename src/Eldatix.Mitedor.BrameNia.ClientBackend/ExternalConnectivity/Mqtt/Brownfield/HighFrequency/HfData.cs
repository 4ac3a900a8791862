using System.Text.Json.Serialization;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt.Brownfield.HighFrequency;

/// <summary>
/// A class of data representing the source's measurements.
/// </summary>
public class HfData
{
    /// <summary>
    /// The starting instance timestamp.
    /// </summary>
    [JsonPropertyName("timeOffset")]
    public double TimeOffset { get; set; }
    /// <summary>
    /// Extracted signal source measurements.
    /// </summary>
    [JsonPropertyName("values")]
    public double?[] Values { get; set; }
}

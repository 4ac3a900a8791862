using System.Text.Json.Serialization;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt.Brownfield.HighFrequency;

/// <summary>
/// A wrapper class for high-frequency MQTT DCS data.
/// </summary>
public class BfcHighFrequencyData
{
    /// <summary>
    /// The time when the high-frequency data set was created to the machine control system.
    /// </summary>
    [JsonPropertyName("time")]
    public string Time { get; set; }
    /// <summary>
    /// The HF data set's info.
    /// </summary>
    [JsonPropertyName("hfDataInfo")]
    public HfDataInfo HfDataInfo { get; set; }
    /// <summary>
    /// The resource that created the data.
    /// </summary>
    [JsonPropertyName("source")]
    public BfcSource Source { get; set; }
    /// <summary>
    /// The HF data points.
    /// </summary>
    [JsonPropertyName("data")]
    public HfData[] Data { get; set; } = [];
}

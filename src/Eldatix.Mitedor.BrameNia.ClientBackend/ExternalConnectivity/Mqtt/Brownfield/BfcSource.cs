using System.Text.Json.Serialization;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt.Brownfield;

/// <summary>
/// Describes the resource that publishes data onto the MQTT message broker.
/// </summary>
public class BfcSource
{
    /// <summary>
    /// The resource's type.
    /// </summary>
    [JsonPropertyName("applicationType")]
    public string ApplicationType { get; set; }
    /// <summary>
    /// The resource's client id.
    /// </summary>
    [JsonPropertyName("clientID")]
    public string ClientID { get; set; }
    /// <summary>
    /// The resource owner's id.
    /// </summary>
    [JsonPropertyName("ownerID")]
    public string OwnerID { get; set; }
}
